/*
 * Drives a firmware update by running three batch scripts from the program's folder and turning
 * their exit codes into progress steps and message boxes. Form1_Load replaces the designer layout
 * with a fixed 800 by 500 window and fills in the welcome text. Continue_BTN_Click runs the
 * configuration and check scripts, lets the check result choose whether to quit or go on, then
 * runs the update script and closes the form on either outcome. ExecuteCommand is the only place a
 * process starts, and each script finishes before the handler moves on, so the steps always run in
 * order.
 */
namespace ThunderboltFWUtility
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Class for the main form of the launcher
    /// </summary>
    public partial class Form1 : Form
    {
        /// <summary>
        /// Set to true when Continue is pressed and back to false on every path that quits,
        /// finishes or fails.
        /// </summary>
        private bool _isFlash = false;
        /// <summary>
        /// Construct a new instance of the <see cref="Form1"/> form
        /// </summary>
        public Form1()
        {
            this.InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Equal minimum and maximum sizes pin the outer window at 800 by 500, which replaces
            // the designer's 768 by 412 client size and stops the user from resizing it.
            this.MinimumSize = new Size(800, 500);
            this.MaximumSize = new Size(800, 500);
            this.LogoBox.MinimumSize = new Size(100, 100);
            this.LogoBox.MaximumSize = new Size(100, 100);
            // These positions and sizes replace the designer values, so the layout seen at run
            // time comes from this method.
            this.LogoBox.Location = new Point(30, 20);
            this.LogoBox.SizeMode = PictureBoxSizeMode.Zoom;
            this.Utilitylabel.MinimumSize = new Size(610, 100);
            this.Utilitylabel.MaximumSize = new Size(610, 100);
            this.Utilitylabel.Location = new Point(160, 20);
            this.Utilitylabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.Utilitylabel.Text = "IXVEVO Thunderbolt™ Firmware Update Utility";
            this.WelcomeLabel.MinimumSize = new Size(720, 200);
            this.WelcomeLabel.MaximumSize = new Size(720, 200);
            this.WelcomeLabel.Location = new Point(30,140);
            this.WelcomeLabel.Text = "Weclome to the Thunderbolt™ firmware update utility.\r\n\r\n";
            this.WelcomeLabel.Text += "This utility will allow you to update Thunderbolt™ firmware on your OMEN Accelerator Shell. ";
            this.WelcomeLabel.Text += "Please connect your OMEN Accelerator Shell to your PC and make sure not to perform any actions related to OMEN Accelerator Shell.\r\n\r\n";
            this.WelcomeLabel.Text += "Important - please make sure your PC is connected to an AC power source and don't turn off the power during the update process. ";
            this.WelcomeLabel.Text += "The update may take several minutes to complete.\r\n\r\n";
            this.WelcomeLabel.Text += "Press Continue to proceed.\r\n";
            this.UpdateProgress.MinimumSize = new Size(720, 20);
            this.UpdateProgress.MaximumSize = new Size(720, 20);
            this.UpdateProgress.Location = new Point(30,370);
            this.Continue_BTN.MinimumSize = new Size(100, 40);
            this.Cancel_BTN.MinimumSize = new Size(100, 40);
            this.Continue_BTN.MaximumSize = new Size(80,40);
            this.Cancel_BTN.MaximumSize = new Size(80, 40);
            this.Continue_BTN.Location = new Point(530, 410);
            this.Cancel_BTN.Location = new Point(650, 410);
            // Focus is put on Continue so that pressing Enter starts the update.
            this.Continue_BTN.Focus();

            // Resets the bar so it starts empty before Continue sets the staged values.
            this.UpdateProgress.Value = 0;
        }

        private void Continue_BTN_Click(object sender, EventArgs e)
        {
            int returnvalue;
            bool isExit = false;
            // Cancel stays disabled while the scripts run, and each exit path enables it again
            // before quitting or closing.
            _isFlash = true;
            this.Cancel_BTN.Enabled = false;

            this.UpdateProgress.Value = 20;
            // This exit code is overwritten by the next call, so only the check script's code
            // picks the branch below.
            returnvalue = ExecuteCommand("00_Conf.cmd");
            this.UpdateProgress.Value = 30;
            returnvalue = ExecuteCommand("01_Check.cmd");
            this.UpdateProgress.Value = 40;


            // Check exit codes: 0 goes on quietly, 2 asks whether to go on anyway, and 1 or any
            // other code shows a message and sets isExit. For example, if check returns 2 and the
            // user picks Yes, the bar moves 20, 30, 40, 70, 70, 80, 80, 90 and then 100 on
            // success.
            switch (returnvalue)
            {
                case 1:

                    this.UpdateProgress.Value = 70;
                    string msg2 ="The firmware is not supported on this operating system.\r\n" +
                                "Press OK to quit update.";
                    string caption2= "Warning";
                    DialogResult result2 = MessageBox.Show(msg2, caption2,
                                                      MessageBoxButtons.OK,
                                                      MessageBoxIcon.Warning);
                    if (result2 == DialogResult.OK)
                    {
                        _isFlash = false;
                        this.Cancel_BTN.Enabled = true;
                        isExit = true;
                    }
                    break;
                // This is the only branch where the user chooses; No quits in the same way as the
                // warning and error branches.
                case 2:
                    this.UpdateProgress.Value = 70;
                    string msg3 = "The firmware is already the latest version.\r\n" +
                                "Press Yes to continue or No to quit update.";
                    string caption3 = "Caution";
                    DialogResult result3 = MessageBox.Show(msg3, caption3,
                                                      MessageBoxButtons.YesNo,
                                                      MessageBoxIcon.Question);
                    if (result3 == DialogResult.Yes)
                    {
                        this.UpdateProgress.Value = 70;
                    }
                    else
                    {
                        _isFlash = false;
                        this.Cancel_BTN.Enabled = true;
                        isExit = true;
                    }
                    break;
                // Leaves isExit false, so the update runs with the bar still at 40 until it is set
                // to 80 below.
                case 0:
                    break;
                default:
                    this.UpdateProgress.Value = 70;
                    string msg4 = "Please run again or contact IXVEVO support.\r\n" +
                                  "Press OK to quit update." ;
                    string caption4 = "Error";
                    DialogResult result4 = MessageBox.Show(msg4, caption4,
                                                      MessageBoxButtons.OK,
                                                      MessageBoxIcon.Error);
                    if (result4 == DialogResult.OK)
                    {
                        _isFlash = false;
                        this.Cancel_BTN.Enabled = true;
                        isExit = true;
                    }
                    break;
            }

            this.UpdateProgress.Value = 80;
            // Application.Exit ends the message loop, so after a failed check no update script is
            // started.
            if (isExit)
            {
                Application.Exit();
            }
            else
            {
                this.UpdateProgress.Value = 80;
                // Blocks the UI thread for two seconds, so the form cannot respond during that
                // pause before the update starts.
                System.Threading.Thread.Sleep(2000);

                // Cursor.Current shows a wait cursor while the update script blocks this thread,
                // and the next assignment puts a different cursor back once it returns.
                Cursor.Current = Cursors.WaitCursor;

                returnvalue = ExecuteCommand("02_Update.cmd");

                Cursor.Current = Cursors.AppStarting;
                this.UpdateProgress.Value = 90;

                // Update exit codes: 0 is success and any other is failure, and both show a
                // message and then close the form.
                switch (returnvalue)
                {
                    // Success is the only path that fills the bar to 100, and it is shown before
                    // the message box so the user sees a full bar behind it.
                    case 0:
                        this.UpdateProgress.Value = 100;
                        _isFlash = false;
                        this.Cancel_BTN.Enabled = true;
                        string msg5 = "You have successfully updated the firmware.\r\n"+
                                       "In order to complete the firmware update, you must disconnect and unplug the device.\r\n"+
                                       "Press OK to exit.";
                        string caption5 = "Finish";
                        DialogResult result5 = MessageBox.Show(msg5, caption5,
                                                          MessageBoxButtons.OK,
                                                          MessageBoxIcon.Information);
                        if (result5 == DialogResult.OK)
                        {
                            _isFlash = false;
                            this.Cancel_BTN.Enabled = true;
                            // Closing the main form that Application.Run was given ends the
                            // program, just as Application.Exit does on the other paths.
                            this.Close();
                        }
                        break;
                    // Exit code 1 shares the default branch, so every non-zero result gets the
                    // same failure message.
                    case 1:
                    default:
                        _isFlash = false;
                        this.Cancel_BTN.Enabled = true;
                        string msg6 = "The firmware is not updated successfully.\r\n"+
                                      "Please run again or contact IXVEVO support." +
                                      "Press OK to exit.";
                        string caption6 = "Error";
                        DialogResult result6 = MessageBox.Show(msg6, caption6,
                                                         MessageBoxButtons.OK,
                                                         MessageBoxIcon.Error);
                        if (result6 == DialogResult.OK)
                        {
                            _isFlash = false;
                            this.Cancel_BTN.Enabled = true;
                            this.Close();
                        }
                        break;
                }

            }
        }

        /// <summary>
        /// Cancel is disabled while an update runs, so this exit only happens before Continue or
        /// after a path has enabled it again.
        /// </summary>
        private void Cancel_BTN_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }


        /// <summary>
        /// Runs a script through cmd.exe with no window and returns its exit code. It runs in the
        /// program's own folder, where cmd.exe looks for the relative name before the PATH.
        /// </summary>
        private int ExecuteCommand(string command)
        { 
            // The /c switch makes cmd.exe run the script and then stop, so the process exit code
            // is the script's own. CreateNoWindow only takes effect when UseShellExecute is false.
            System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + command) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            // Blocks until the script ends, because ExitCode can only be read after the process
            // has exited.
            process.WaitForExit();
            int exitcode = process.ExitCode;
            // Close releases the process handle after the exit code has been copied into a local,
            // so the returned value is still available.
            process.Close();

            return exitcode;
        }
    }
}
