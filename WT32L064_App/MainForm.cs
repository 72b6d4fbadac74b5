/*
 * Drives a firmware update of a HID-attached MCU, either through this Windows Forms window or
 * through SequenceForConsole, which touches none of the form's controls. The CIM/sectionMCU key of
 * INI\Default.ini picks the sequence. A value of 1 runs read, check, bootloader entry, a
 * reopen-and-erase retry loop, programming, verify and exit. A value of 2 runs the shorter erase,
 * program and EnterBootloader order. CheckMCU builds the device object that every sequence works
 * through and stores it in the static mcu field; UI runs execute on a worker task and send results
 * back with Invoke, while WndProc moves the bar when the registered broadcast message arrives.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using RawInputLibrary;
using System.Linq;
using System.Threading.Tasks;

namespace WT32L064_App
{
    public class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Step counter shown on btnTestLed; this_UpdateProgress increments it and btnStart_Click
        /// resets it to 0 before each run. Being static, it is shared by every MainForm instance.
        /// </summary>
        public static int StepCount = 0;
        /// <summary>
        /// Device object from the most recent CheckMCU call. SequenceForConsole, SequenceForUI and
        /// SequenceForUINordic each overwrite it at their start, and it is null after a failed
        /// open.
        /// </summary>
        public static FWUpdateInterface mcu;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Button btnTestLed;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.ProgressBar pgbStatus;
        private System.Windows.Forms.Label lblResult;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.ComponentModel.IContainer components = null;

        public MainForm()
        {
            this.InitializeComponent();
            lblStatus.Text = "";
            lblStatus.Visible = false;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            btnTestLed.Visible = false;
            // Steps AwccProgress from 10 to 100 in tens. It runs on the UI thread, so the ten 50
            // ms sleeps block the window's message loop for about half a second.
            btnTestLed.Click += new System.EventHandler((sender, e) =>
            {
                lblStatus.Text = "";
                Program.AwccProgress.Reset(0);
                for (int i = 1; i <= 10; i++)
                {
                    Program.AwccProgress.SetTarget(i * 10, 5);
                    Thread.Sleep(50);
                }
            });

            button1.Click += new System.EventHandler((sender,e) =>
            {
            });

            button2.Click += new System.EventHandler((sender, e) =>
            {
            });
        }


        protected override void WndProc(ref Message m)
        {
            
            // An AwccBroadcastId of 0 means no message id is set, and the check keeps message 0
            // from matching. LParam is treated as a percentage and mapped onto the bar's Maximum.
            if (Program.AwccBroadcastId != 0 && m.Msg == Program.AwccBroadcastId)
            {
                int nVal = m.LParam.ToInt32();
                pgbStatus.BeginInvoke(new Action(() =>
                {
                    // With the designer's Maximum of 8, unit is 12.5, so an LParam of 50 gives 50
                    // / 12.5 = 4 and 100 gives 8. The cast truncates, so 60 gives 4.8, shown as 4,
                    // and Value is only assigned when that step changes.
                    double unit = 100.0/ pgbStatus.Maximum;
                    if ((int)(nVal / unit) != pgbStatus.Value)
                        pgbStatus.Value = (int)(nVal / unit);
                }));
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Builds an NXPMCU first and lets its UpdateINIFile report the configured MCU section.
        /// That object's OpenAppDevice is always called; when the section is 2, its result is
        /// discarded and a NordicMCU is configured and opened instead. Returns null if the chosen
        /// object's open fails, so callers must test for null before any other step.
        /// </summary>
        public static FWUpdateInterface CheckMCU()
        {
            FWUpdateInterface mcu =new NXPMCU();

            int sectionMCU = mcu.UpdateINIFile();

            // Check device status
            bool result = mcu.OpenAppDevice();

            // MCU differ, use Nordic
            if (sectionMCU == 2)
            {
                mcu = new NordicMCU();
                mcu.UpdateINIFile();
                result = mcu.OpenAppDevice();
            }

            return result ? mcu : null;
        }

        // this will not call ui event, can be standalone console
        // INI file define mcu work
        public static int SequenceForConsole()
        {
            // Returns one of the Program result codes. Any exception, including a sectionMCU value
            // that ushort.Parse rejects, is printed and mapped to PARAMETER_ERROR.
            try
            {
                // The relative path resolves against the process's current directory, not the
                // executable's folder.
                string filePath = "INI\\Default.ini";
                string fullPath = Path.GetFullPath(filePath);
                string sMCUvalue = MainForm.ReadValueFromIniFile("CIM", "sectionMCU", "1", fullPath);
                ushort mcuType = ushort.Parse(sMCUvalue);
                // In sequence 1, every device call after the file check goes through
                // ExecuteWithTimeout with a 30 s limit, and each failing step returns its own
                // code, for example WRITTING_FAIL for Programming and VERIFY_FAIL for VerifyData.
                if (mcuType == 1)
                {
                    mcu = MainForm.CheckMCU();
                    if (mcu == null) return Program.OPEN_FILE_FAIL;
                    // Holds the code returned if the file check fails or the open/erase loop gives
                    // up. It stays TIMEOUT when the device never reopens and becomes ERASING_FAIL once
                    // an erase has failed after a successful open.
                    int failCode = Program.TIMEOUT;
                    bool result = false;

                    // The result of ReadFWFile is not used; only CheckFWFile's result can stop the
                    // run at this point.
                    mcu.ReadFWFile();
                    Program.AwccProgress.SetTarget(13, 50);
                    result = mcu.CheckFWFile();
                    Program.AwccProgress.SetTarget(25, 50);
                    if (!result) return failCode;

                    int timeOut = 30000;
                    result = mcu.ExecuteWithTimeout(() => mcu.EnterBootloader(), timeOut, "EnterBootloader");
                    
                    if (!result) return failCode;
                    Program.AwccProgress.SetTarget(38, 50);

                    // Each pass waits 1 s, then reopens the device through OpenHidDevice and
                    // erases it. A failed erase does not end the loop; the next pass reopens and
                    // tries again.
                    int retry = 0;
                    result = false;
                    while (!result)
                    {
                        retry++;
                        Thread.Sleep(1000);
                        result = mcu.ExecuteWithTimeout(() => mcu.OpenHidDevice(), timeOut, "OpenHidDevice");
                        if (result)
                        {
                            Program.AwccProgress.SetTarget(50, 50);
                            result = mcu.ExecuteWithTimeout(() => mcu.EraseFlash(), timeOut, "EraseFlash");
                            if (!result)
                                failCode = Program.ERASING_FAIL;
                            else
                                break;
                        }
                        // retry is raised before this test, so the loop gives up after the 11th
                        // pass. With a 1 s sleep and up to 30 s each for open and erase, that
                        // bounds the loop at about 11 × 61 s.
                        if (retry > 10)
                        {
                            break;
                        }
                    }
                    if (!result)
                        return failCode;

                    // The progress targets 13, 25, 38, 50, 63, 75, 88, 98 and 100 mark the steps
                    // in order, the same values SequenceForUI uses.
                    Program.AwccProgress.SetTarget(63, 50);
                    result = mcu.ExecuteWithTimeout(() => mcu.Programming(), timeOut, "Programming");
                    if (!result) return Program.WRITTING_FAIL;

                    Program.AwccProgress.SetTarget(75, 50);
                    result = mcu.ExecuteWithTimeout(() => mcu.VerifyData(), timeOut, "VerifyData");
                    if (!result) return Program.VERIFY_FAIL;

                    Program.AwccProgress.SetTarget(88, 50);
                    result = mcu.ExecuteWithTimeout(() => mcu.ExitISPMode(), timeOut, "ExitISPMode");
                    if (!result) return Program.EXIT_BLD_FAIL;

                    Program.AwccProgress.SetTarget(98, 50);
                    Thread.Sleep(1500);
                    Program.AwccProgress.SetTarget(100, 50);
                    Thread.Sleep(500);
                    Program.AwccProgress.Wait(200);
                    Thread.Sleep(500);
                }
                else if (mcuType == 2)
                {
                    // Sequence 2 calls the device methods directly, without ExecuteWithTimeout,
                    // and sends EnterBootloader as the last device step, after programming.
                    mcu = MainForm.CheckMCU();
                    if (mcu == null) return Program.OPEN_FILE_FAIL;

                    int failCode = Program.TIMEOUT;
                    bool result = false;

                    mcu.ReadFWFile();
                    Program.AwccProgress.SetTarget(25, 50);
                    Program.AwccProgress.Wait(200);

                    result = mcu.CheckFWFile();
                    Program.AwccProgress.SetTarget(38, 100);
                    Program.AwccProgress.Wait(200);

                    if (!result)
                        return failCode;

                    // When mcu is a NordicMCU, this is the second erase command, since its
                    // CheckFWFile already sent one for an accepted file.
                    result = mcu.EraseFlash();

                    if (!result)
                        return Program.ERASING_FAIL;

                    Thread.Sleep(2000);
                    if (result)
                    {
                        Program.AwccProgress.SetTarget(65, 50);
                        result = mcu.Programming();
                        if (!result) return Program.WRITTING_FAIL;
                    }
                    if (result)
                    {
                        Program.AwccProgress.SetTarget(65, 50);
                        // A failed EnterBootloader here is reported as TIMEOUT, the same code as a
                        // failed file check.
                        result = mcu.EnterBootloader();
                        if (!result) return Program.TIMEOUT;
                    }
                    if (result)
                    {
                        Program.AwccProgress.SetTarget(98, 50);
                        Thread.Sleep(500);
                        Program.AwccProgress.SetTarget(100, 50);

                    }

                    Thread.Sleep(300);
                    Program.AwccProgress.Wait(200);
                    Thread.Sleep(300);
                }
                return Program.SUCCEED;

            }
            catch (Exception ex)
            {
                Console.WriteLine("An unexpected error occurred: " + ex.Message);
                return Program.PARAMETER_ERROR;
            }
        }

        /// <summary>
        /// Runs on a worker task started by btnStart_Click, so the sleeps block only that thread.
        /// A firmware file that fails CheckFWFile ends the run before the bootloader is entered.
        /// The results of ReadFWFile and EnterBootloader are not checked; the open/erase loop and
        /// the later steps decide the returned value.
        /// </summary>
        public bool SequenceForUI()
        {
            Program.AwccProgress.Reset(0);
            mcu = MainForm.CheckMCU();
            if (mcu == null) return false;

            Thread.Sleep(100);

            // Each run gets a new object from CheckMCU, so the handler is attached once per
            // object. Messages raised through StatusUpdate are appended to lblStatus by
            // Wt32l064_StatusUpdate.
            mcu.StatusUpdate += new System.EventHandler(this.Wt32l064_StatusUpdate);
            mcu.ReadFWFile();
            Program.AwccProgress.SetTarget(13, 50);
            Program.AwccProgress.Wait(200);
            if (!mcu.CheckFWFile()) return false;
            Program.AwccProgress.SetTarget(25, 50);
            Program.AwccProgress.Wait(200);
            mcu.EnterBootloader();
            Program.AwccProgress.SetTarget(38, 100);
            Program.AwccProgress.Wait(200);
            // Same reopen-and-erase loop as the console sequence, but with direct calls instead of
            // ExecuteWithTimeout; it also gives up after 11 passes.
            int retry = 0;
            bool result = false;
            while (!result)
            {
                retry++;
                Thread.Sleep(1000);
                result = mcu.OpenHidDevice();
                if (result)
                {
                    Program.AwccProgress.SetTarget(50, 50);
                    Program.AwccProgress.Wait(200);
                    result = mcu.EraseFlash();
                    if (result) break;
                }
                else
                {
                    // The text is passed as the sender, the same form NordicMCU's LogMessage uses,
                    // which is where Wt32l064_StatusUpdate reads the message.
                    Wt32l064_StatusUpdate("Device not found, retry...", null);
                }
                if (retry > 10)
                {
                    break;
                }
            }
            // Each later step runs only while result is still true, so the first failure skips the
            // rest and becomes the return value; the closing sleeps run either way.
            if (result)
            {
                Program.AwccProgress.SetTarget(63, 50);
                result = mcu.Programming();
            }
            if (result)
            {
                Program.AwccProgress.SetTarget(75, 50);
                result = mcu.VerifyData();
            }
            if (result)
            {
                Program.AwccProgress.SetTarget(88, 50);
                result = mcu.ExitISPMode();
            }
            if (result)
            {
                Program.AwccProgress.SetTarget(98, 50);
                Thread.Sleep(500);
                Program.AwccProgress.SetTarget(100, 50);

            }

            Thread.Sleep(300);
            Program.AwccProgress.Wait(200);
            Thread.Sleep(300);

            return result;
        }

        /// <summary>
        /// Sequence for sectionMCU 2. It has no OpenHidDevice loop, since NordicMCU's OpenHidDevice
        /// returns false and such a loop could never pass, and it sends EnterBootloader after
        /// programming rather than before erasing. A failed step is not mapped to a code; only the
        /// bool goes back to btnStart_Click.
        /// </summary>
        public bool SequenceForUINordic()
        {
            Program.AwccProgress.Reset(0);
            mcu = MainForm.CheckMCU();
            if (mcu == null) return false;

            Thread.Sleep(100);

            mcu.StatusUpdate += new System.EventHandler(this.Wt32l064_StatusUpdate);
            mcu.ReadFWFile();
            Program.AwccProgress.SetTarget(25, 50);
            Program.AwccProgress.Wait(200);

            if (!mcu.CheckFWFile()) return false;
            Program.AwccProgress.SetTarget(38, 100);
            Program.AwccProgress.Wait(200);


            bool result = false;


            result = mcu.EraseFlash();
            Thread.Sleep(2000);
            if (result)
            {
                Program.AwccProgress.SetTarget(65, 50);
                result = mcu.Programming();
            }
            if (result)
            {
                // The target stays at 65, as set before Programming.
                Program.AwccProgress.SetTarget(65, 50);
                result = mcu.EnterBootloader();
            }
            if (result)
            {
                Program.AwccProgress.SetTarget(98, 50);
                Thread.Sleep(500);
                Program.AwccProgress.SetTarget(100, 50);

            }

            Thread.Sleep(300);
            Program.AwccProgress.Wait(200);
            Thread.Sleep(300);

            return result;
        }
        /// <summary>
        /// Reads sectionMCU on the UI thread, then starts the matching sequence on a task. Start
        /// stays disabled until the task's continuation enables it again, so no second run starts
        /// from this button while one is active.
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e)
        {
            btnStart.Enabled = false;
            
            string filePath = "INI\\Default.ini";
            string fullPath = Path.GetFullPath(filePath);
            string sMCUvalue = MainForm.ReadValueFromIniFile("CIM", "sectionMCU", "1", fullPath);
            // An unparsable sectionMCU leaves mcuType at 0, which, like any value other than 1 or
            // 2, shows Failed and gives Start back.
            ushort.TryParse(sMCUvalue, out ushort mcuType);
            // Resets the counter, bar and labels on the UI thread before the worker starts.
            StepCount = 0;
            pgbStatus.Value = StepCount;
            lblStatus.Text = "";
            lblResult.Text = "Updating";
            lblResult.ForeColor = Color.Black;
            if (mcuType == 1)
            {
                Func<bool> functionAct = this.SequenceForUI;
                // The continuation runs on a pool thread, so every control change is sent back
                // through Invoke; act.Result is the bool the sequence returned.
                Task.Factory.StartNew(functionAct).ContinueWith((act) =>
                {
                    pgbStatus.Invoke(new Action(() =>
                    {
                        // On success the bar jumps to Maximum (8); on failure it keeps the value
                        // it had reached, which shows how far the run got.
                        pgbStatus.Value = act.Result ? pgbStatus.Maximum : pgbStatus.Value;
                        lblResult.ForeColor = act.Result ? Color.DarkGreen : Color.Red;
                        lblResult.Text = act.Result ? "Completed" : "Failed";
                    }));
                    // The 500 ms pause runs on the pool thread, so Start remains disabled briefly
                    // after the result is shown.
                    Thread.Sleep(500);
                    btnStart.Invoke(new Action(() =>
                    {
                        btnStart.Enabled = true;
                        btnTestLed.Enabled = true;
                    }));
                });

            }
            else if (mcuType == 2)
            {
                Func<bool> functionAct = this.SequenceForUINordic;
                Task.Factory.StartNew(functionAct).ContinueWith((act) =>
                {
                    pgbStatus.Invoke(new Action(() =>
                    {
                        pgbStatus.Value = act.Result ? pgbStatus.Maximum : pgbStatus.Value;
                        lblResult.ForeColor = act.Result ? Color.DarkGreen : Color.Red;
                        lblResult.Text = act.Result ? "Completed" : "Failed";
                    }));
                    Thread.Sleep(500);
                    btnStart.Invoke(new Action(() =>
                    {
                        btnStart.Enabled = true;
                        btnTestLed.Enabled = true;
                    }));
                });
            }
            else
            {
                lblResult.ForeColor = Color.Red;
                lblResult.Text = "Failed";
                btnStart.Enabled = true;
            }
        }


        // use INI file
        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string def, byte[] retVal, int size, string filePath);
        /// <summary>
        /// Returns the value of key in section, or def when the key or file is missing.
        /// GetPrivateProfileString is declared with the default ANSI marshalling, so it fills
        /// buffer with single-byte characters and returns their count without the terminator.
        /// Decoding exactly that many bytes drops the trailing zero, and a value longer than 4095
        /// characters is cut to fit the buffer.
        /// </summary>
        public static string ReadValueFromIniFile(string section, string key, string def, string filePath)
        {
            const int MAX_ENTRY = 4096;  // Enough for [appSettings] section ???
            byte[] buffer = new byte[MAX_ENTRY];    // Or whatever you like
            var length = GetPrivateProfileString(section, key, def, buffer, MAX_ENTRY, filePath);
            var value = System.Text.Encoding.UTF8.GetString(buffer, 0, length);
            return value;
        }

        /// <summary>
        /// Handler for StatusUpdate, in which sender carries the message text. It is called from
        /// worker threads, so both updates go through Invoke, which also blocks the caller until
        /// the UI thread has applied them.
        /// </summary>
        private void Wt32l064_StatusUpdate(object sender, EventArgs e)
        {
            btnTestLed.Invoke(new Action(() =>
            {
                btnTestLed.Text = string.Format("{0}", StepCount);
            }));

            lblStatus.Invoke(new Action(() =>
            {
                // Appends rather than replaces, so lblStatus keeps a running log of one message
                // per line until btnStart_Click clears it.
                lblStatus.Text += string.Format("{0}\r\n", sender);
            }));
        }

        /// <summary>
        /// Adds one to StepCount and shows the new count on the bar and on btnTestLed.
        /// </summary>
        private void this_UpdateProgress(object sender, EventArgs e)
        {
            StepCount++;
            pgbStatus.Invoke(new Action(() =>
            {
            // Capped at Maximum because ProgressBar.Value rejects larger values; a ninth step on
            // the 8-step bar stays at 8.
            pgbStatus.Value = Math.Min(StepCount, pgbStatus.Maximum);
            }));

            btnTestLed.Invoke(new Action(() =>
            {
                btnTestLed.Text = string.Format("{0}", StepCount);
            }));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.lblStatus = new System.Windows.Forms.Label();
            this.btnTestLed = new System.Windows.Forms.Button();
            this.btnStart = new System.Windows.Forms.Button();
            this.pgbStatus = new System.Windows.Forms.ProgressBar();
            this.lblResult = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(103, 42);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(41, 14);
            this.lblStatus.TabIndex = 0;
            this.lblStatus.Text = "status";
            // 
            // btnTestLed
            // 
            this.btnTestLed.Location = new System.Drawing.Point(197, 100);
            this.btnTestLed.Name = "btnTestLed";
            this.btnTestLed.Size = new System.Drawing.Size(75, 23);
            this.btnTestLed.TabIndex = 1;
            this.btnTestLed.Text = "dont push";
            this.btnTestLed.UseVisualStyleBackColor = true;
            this.btnTestLed.Visible = false;
            // 
            // btnStart
            // 
            this.btnStart.Font = new System.Drawing.Font("Calibri", 9.75F);
            this.btnStart.Location = new System.Drawing.Point(12, 42);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(75, 23);
            this.btnStart.TabIndex = 2;
            this.btnStart.Text = "Start";
            this.btnStart.UseVisualStyleBackColor = true;
            // 
            // pgbStatus
            // 
            this.pgbStatus.Location = new System.Drawing.Point(12, 12);
            this.pgbStatus.Maximum = 8;
            this.pgbStatus.Name = "pgbStatus";
            this.pgbStatus.Size = new System.Drawing.Size(200, 23);
            this.pgbStatus.Step = 1;
            this.pgbStatus.TabIndex = 3;
            // 
            // lblResult
            // 
            this.lblResult.AutoSize = true;
            this.lblResult.Font = new System.Drawing.Font("Calibri", 14.25F);
            this.lblResult.Location = new System.Drawing.Point(218, 12);
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size(54, 23);
            this.lblResult.TabIndex = 4;
            this.lblResult.Text = "result";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(12, 100);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 5;
            this.button1.Text = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Visible = false;
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(115, 100);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 6;
            this.button2.Text = "button2";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Visible = false;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(334, 128);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.lblResult);
            this.Controls.Add(this.pgbStatus);
            this.Controls.Add(this.btnStart);
            this.Controls.Add(this.btnTestLed);
            this.Controls.Add(this.lblStatus);
            this.Font = new System.Drawing.Font("Calibri", 9F);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.Text = "FWUpdateTool - PELVONEX";
            this.ResumeLayout(false);
            this.PerformLayout();

        }


        /// <summary>
        /// Opens a fresh DebugDevice 1000 times at one-second intervals, writes an output report,
        /// reads an input report and posts the iteration number and both results to lblStatus. It
        /// blocks its calling thread for about 1000 s.
        /// </summary>
        private void TestDebugDevice()
        {
            for(int i = 0; i < 1000; i++)
            {
                string s = string.Empty;
                DebugDevice debugDevice = new DebugDevice();
                debugDevice.OpenHidDevice();

                bool retOut = debugDevice.WriteOutput();
                byte[] bufReport = new byte[129] ;
                bool retIn = debugDevice.ReadInput();
                s = string.Format("{0} {1} {2} ", i, retOut, retIn) + string.Join<byte>(" ", bufReport);
                // BeginInvoke queues the update with the formatted string as its argument, so the
                // loop does not wait for the UI thread.
                lblStatus.BeginInvoke(new Action<object>((obj) =>
                {
                    lblStatus.Text = (string)obj;
                }), s);
                System.Threading.Thread.Sleep(1000);
            }
        }
    }

}
