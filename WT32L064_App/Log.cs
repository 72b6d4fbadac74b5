/*
 * Writes plain and timestamped lines to a per-day text file under the user's application data
 * folder. It also appends CSV, report and per-serial result files at paths the caller gives. Every
 * write opens the file, appends and closes it again, so no stream stays open between calls.
 * Failures in the two log writers are swallowed silently, while the other savers record the stack
 * trace through TimestampWriteLine instead of throwing. It also stores and reloads a single count
 * in a fixed text file on drive D.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;

namespace WT32L064_App
{
    public static class Log
    {
        /// <summary>
        /// File name prefix. The current date as yyyyMMdd and .txt are appended on each call, so
        /// lines written on different days go to different files.
        /// </summary>
        private static string filePathInitial = "WT32Log_";
        private static string folderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\LiteOn\Refs";

        public static void WriteLine(string context)
        {
            // A failure creating the folder is ignored here. The write below then fails and is
            // ignored too, so logging never throws to the caller.
            try
            {
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
            }
            catch (Exception)
            {
            }
            
            string path = filePathInitial + DateTime.Now.ToString("yyyyMMdd") + ".txt";
            
            try
            {
                using (var fileStream = new StreamWriter(folderPath + "//" + path, true))
                {
                    fileStream.WriteLine(context);
                    fileStream.Flush();
                }
            }
            catch (Exception)
            {
            }
        }
        // log tool file
        public static void TimestampWriteLine(string message)
        {
            try
            {
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
            }
            catch (Exception)
            {
            }
            string path = filePathInitial + DateTime.Now.ToString("yyyyMMdd") + ".txt";
            int i = Thread.CurrentThread.ManagedThreadId;

            try
            {
                using (var fileStream = new StreamWriter(folderPath + "//" + path, true))
                {
                    // Each line carries the time to milliseconds and the managed thread ID padded
                    // to two digits. For example, thread 7 at 14:03:22.105 gives
                    // [14:03:22.105][T:07] message -.
                    fileStream.WriteLine($"[{DateTime.Now.ToString("HH:mm:ss.fff")}][T:{i:D2}] {message} -");
                    fileStream.Flush();
                }
            }
            catch (Exception)
            {
            }
        }

        public static void SaveCSVFile(string csvPath, Dictionary<string, string> data)
        {
            if (string.IsNullOrWhiteSpace(csvPath)) return;

            try
            {
                // The header row is written only when the file does not exist yet, using the keys
                // of that call. Later calls with other keys add rows under the old header.
                string parentDir = Path.GetDirectoryName(csvPath);
                if (!Directory.Exists(parentDir)) Directory.CreateDirectory(parentDir);

                // CSV header
                if (!File.Exists(csvPath))
                {
                    using (StreamWriter fileStream = new StreamWriter(csvPath, true))
                    {
                        string str = String.Join(", ", data.Keys);
                        fileStream.WriteLine(str);
                        fileStream.Flush();
                    }
                }

                using (StreamWriter fileStream = new StreamWriter(csvPath, true))
                {
                    // The keys and values of one dictionary enumerate in the same order, so on the
                    // call that writes the header each value lands under its own column.
                    string str = String.Join(", ", data.Values);
                    fileStream.WriteLine(str);
                    fileStream.Flush();
                }
            }
            catch (Exception ex)
            {
                Log.TimestampWriteLine(ex.StackTrace);
            }
        }

        public static void SaveReportFile(string reportPath, string no, string sn, string timestamp, string result, string elapsed, Dictionary<string, string> reports)
        {
            if (string.IsNullOrWhiteSpace(reportPath)) return;

            try
            {
                string parentDir = Path.GetDirectoryName(reportPath);
                if (!Directory.Exists(parentDir)) Directory.CreateDirectory(parentDir);

                if (!File.Exists(reportPath))
                {
                    using (StreamWriter fileStream = new StreamWriter(reportPath, true))
                    {
                        string str = String.Join(", ", reports.Keys);
                        // Five fixed columns come first, and the report keys follow only when
                        // there are any. An empty dictionary gives a header without a trailing
                        // comma.
                        fileStream.WriteLine("No, SN, Time, Result, Elapsed" + (str.Length > 0 ? ", " + str : ""));
                        fileStream.Flush();
                    }
                }

                using (StreamWriter fileStream = new StreamWriter(reportPath, true))
                {
                    string str = String.Join(", ", reports.Values);
                    fileStream.WriteLine(no + ", " + sn + ", " + timestamp + ", " + result + ", " + elapsed + (str.Length > 0 ? ", " + str : ""));
                    fileStream.Flush();
                }
            }
            catch (Exception ex)
            {
                Log.TimestampWriteLine(ex.StackTrace);
            }
        }

        public static void SaveSFCFile(string sfcDirPath, string result, string sn, string info, string appName, string appVer, List<string> logs)
        {
            if (string.IsNullOrWhiteSpace(sfcDirPath)) return;

            // Nothing is written without a serial number, since the serial names the file.
            if (string.IsNullOrWhiteSpace(sn)) return;

            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(sfcDirPath);
                if (!dirInfo.Exists) dirInfo.Create();

                // The file name is the serial followed by the current time to the second, so two
                // saves for one serial within the same second append to the same file.
                string path = sfcDirPath + "\\" + sn + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
                using (StreamWriter fileStream = new StreamWriter(path, true))
                {
                    fileStream.Write(result + "\r\n" + sn + "\r\n");

                    // The info line is added only for a result of f in either case, and it sits
                    // between the serial and the application name.
                    if (!string.IsNullOrWhiteSpace(info) && result.ToLowerInvariant().Equals("f"))
                        fileStream.Write(info + "\r\n");

                    fileStream.Write(appName + "\r\n" + appVer + "\r\n");

                    foreach (string str in logs)
                        fileStream.WriteLine(str);
                }
            }
            catch (Exception ex)
            {
                Log.TimestampWriteLine(ex.StackTrace);
            }
        }

        // Save USB remain times to text file
        public static bool SaveUsbRemainTimes(int times)
        {
            try
            {
                // Without drive D the count is not saved and false is returned.
                if (!Directory.Exists("d:\\")) // something error
                    return false;

                string path = "d:\\usbext.txt";

                // The file is opened without append, so it holds only the latest count.
                using (StreamWriter sw = new StreamWriter(path, false))
                {
                    sw.WriteLine(times.ToString());
                }
            }
            catch (Exception ex)
            {
                Log.TimestampWriteLine(ex.StackTrace);

                MessageBox.Show("Can not write USB ext times !!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }

            return true;
        }

        public static int LoadUsbRemainTimes(int defTimes = 0)
        {
            string path = "d:\\usbext.txt";

            // A missing drive or file returns the caller's default unchanged.
            if (!Directory.Exists("d:\\") || !File.Exists(path))
                return defTimes;

            try
            {
                using (StreamReader sr = new StreamReader(path))
                {
                    string line = sr.ReadToEnd();
                    line = line.Trim();

                    // The stored count replaces the caller's default only when it parses, so a
                    // corrupt file yields the default.
                    if (int.TryParse(line, out int times))
                    {
                        defTimes = times;
                        Console.WriteLine("load usb times ok");
                    }
                    else
                        Log.TimestampWriteLine("Load USB ext times failed from " + path);
                }
            }
            catch (Exception ex)
            {
                // A read failure is logged and the caller's default is returned.
                Log.TimestampWriteLine(ex.StackTrace);
            }

            return defTimes;
        }
    }
}
