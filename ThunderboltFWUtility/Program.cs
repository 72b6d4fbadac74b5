namespace ThunderboltFWUtility
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// The program class
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The main entry point of the application
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Both settings must be applied before the first form is created, and the second
            // throws otherwise.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
