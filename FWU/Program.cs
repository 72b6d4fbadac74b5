using System;
using System.Diagnostics;
using System.IO;

namespace FWU
{
    static class Program
    {
        static string ENVPATH = System.AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// GetTempPath ends with a separator, so plain concatenation forms a valid path.
        /// </summary>
        static string ShowverSTR = Path.GetTempPath() + "ThinkPad_USB-C_Dock_Gen2_FW_Vers_tmp";

        /// <summary>
        /// 應用程式的主進入點。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string args_str = "";
            if (args.Length != 0)
            {
                foreach (string a in args)
                {
                    // Arguments are rejoined with single spaces; one containing spaces is quoted,
                    // so that it reaches the tool whole.
                    args_str = args_str + " " + (a.Contains(" ") ? "\"" + a + "\"" : a);
                }
            }

            var exe = new Process();
            exe.StartInfo.WorkingDirectory = ENVPATH;
            exe.StartInfo.FileName = ENVPATH + "FWUpdateTool.exe";
            exe.StartInfo.Arguments = (args.Length != 0) ? args_str : "";
            exe.StartInfo.CreateNoWindow = true;
            exe.StartInfo.ErrorDialog = false;
            exe.StartInfo.RedirectStandardError = true;
            exe.StartInfo.UseShellExecute = false;
            exe.StartInfo.RedirectStandardOutput = true;
            exe.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Verb only takes effect with UseShellExecute true, so here it has no effect.
            exe.StartInfo.Verb = "runas";
            exe.Start();
            exe.BeginErrorReadLine();

            // Standard output is drained before waiting so a full pipe cannot block the tool and
            // stall WaitForExit; standard error is read, and dropped, as it comes for the same
            // reason.
            exe.StandardOutput.ReadToEnd();
            exe.WaitForExit();

            if (args_str.ToLower().Contains("/showver") && File.Exists(ShowverSTR))
            {
                StreamReader sr = new StreamReader(ShowverSTR, System.Text.Encoding.Default);
                string ss;
                while ((ss = sr.ReadLine()) != null)
                {
                    Console.WriteLine(ss);
                }
            }

            // The launcher's exit code mirrors the tool's.
            Environment.Exit(exe.ExitCode);
            
        }
        
    }
}
