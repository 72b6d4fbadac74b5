/*
 * Starts the tool in one of two modes and shares a progress source with other windows. Main exits
 * with PARAMETER_ERROR if another process has this assembly's name. Otherwise it registers a
 * broadcast message and posts each progress value from AwccProgress to all top-level windows, then
 * runs either the console sequence (with -s) or the main form. GetEmbeddedResource fills a
 * caller's buffer from a resource in this assembly. ProgressHelper raises its value one step at a
 * time toward a target on a background task; Reset, Wait and SetTarget all share the cancellation
 * source that stops that task.
 */
using RawInputLibrary;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WT32L064_App
{
    static class Program
    {
        public static string WorkingPath = AppDomain.CurrentDomain.BaseDirectory;

        public static string[] GetEmbeddedResourceNames(string namespacename = null)
        {
            // Names are matched by prefix, so by default only resources under this namespace are
            // returned.
            if (namespacename == null) namespacename = typeof(Program).Namespace;
            Assembly assembly = Assembly.GetExecutingAssembly();
            var names = assembly.GetManifestResourceNames();
            return names.Where(n => n.StartsWith(namespacename)).ToArray();
        }
        public static int GetEmbeddedResource(string filename, ref byte[] hexData, string namespacename = null)
        {
            if (namespacename == null) namespacename = typeof(Program).Namespace;
            Assembly a = Assembly.GetExecutingAssembly();
            // For example, the name is "WT32L064_App.dev_hid_generic_bm_v02.bin" when called with
            // that file and the default namespace.
            string name = namespacename + "." + filename;
            int sizeToRead = hexData.Length;
            int length = 0;
            using (Stream stream = a.GetManifestResourceStream(name))
            {
                // A missing resource returns 0 and leaves the buffer as it was.
                if (stream == null) return 0;
                // Reading stops when the buffer is full or the stream ends. A longer resource is
                // cut at hexData.Length with no error, and buffer bytes past the returned length
                // keep their old contents.
                while (sizeToRead > 0)
                {
                    int n = stream.Read(hexData, length, sizeToRead);

                    // end of stream reached
                    if (n == 0)
                        break;

                    length += n;
                    sizeToRead -= n;
                }
            }
            return length;
        }

        /// <summary>
        /// These values end up in Environment.ExitCode. Main itself sets only SUCCEED and
        /// PARAMETER_ERROR, and the console path passes on the code that
        /// MainForm.SequenceForConsole returns.
        /// </summary>
        public const int SUCCEED = 0;
        public const int PARAMETER_ERROR = 1;
        public const int TIMEOUT = 2;
        public const int OPEN_FILE_FAIL = 3;
        public const int ERASING_FAIL = 4;
        public const int WRITTING_FAIL = 5;
        public const int VERIFY_FAIL = 6;
        public const int EXIT_BLD_FAIL = 7;

        internal static uint AwccBroadcastId = 0;
        internal static ProgressHelper AwccProgress = new ProgressHelper();

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        public static void Main()
        {
            foreach (Process p in Process.GetProcesses())
            {
                if (p.ProcessName == Assembly.GetExecutingAssembly().GetName().Name && p.Id != Process.GetCurrentProcess().Id)
                {
                    Environment.ExitCode = PARAMETER_ERROR;
                    return;
                }
            }

            AwccBroadcastId = Win32.RegisterWindowMessage("AW320M_BROADCAST");
            // Each progress value is passed as lParam with a zero wParam.
            AwccProgress.ValueUpdated += (object _, int obj) => Win32.PostMessage(Win32.HWND_BROADCAST, AwccBroadcastId, IntPtr.Zero, (IntPtr)obj);

            // The command line is split on single spaces, and "-s" must be a whole token, matched
            // in any case.
            var argv = Environment.CommandLine.Split(' ');
            if (argv.Where(a=>a.ToLowerInvariant().Equals("-s")).Count() > 0)
            {
                Environment.ExitCode = MainForm.SequenceForConsole();
                return;
            }
            else
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                // SUCCEED is set whenever the form closes, whatever happened inside it.
                Environment.ExitCode = SUCCEED;
            }
        }
    }



    /// <summary>
    /// 用于计算进度条增长速度
    /// </summary>
    public class ProgressHelper
    {
        /// <summary>
        /// Besides capping the step time, this also caps the target, and Wait uses a tenth of it
        /// (10 ms) as its step.
        /// </summary>
        public const int MAX_INTERVAL = 100;
        Task increasingTask;
        public int ProgressValue { get => progressValue; }

        public delegate void ValueChangedHandler(object sender, int progressValue);
        public event ValueChangedHandler ValueUpdated;

        public bool IsIncreasing {
            get {
                // A task that was created but not yet started, or that has finished, does not
                // count as rising.
                return increasingTask != null && increasingTask.Status == TaskStatus.Running;
            }
        }

        int progressValue = 0;
        int targetValue = 0;
        int increaseInterval = 50;
        
        System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();

        public ProgressHelper()
        {
            progressValue = 0;
            targetValue = 0;
        }

        /// <summary>
        /// 重置状态，如果有CST正在修改状态，它的意外中止是不可避免的
        /// </summary>
        public void Reset(int initValue = 0)
        {
            // The task is cancelled and given up to 200 ms to stop before progressValue is reset,
            // so a running task cannot raise it again.
            if (increasingTask != null && !cts.IsCancellationRequested)
            {
                cts.Cancel();
                increasingTask.Wait(200);
            }
            progressValue = initValue;
            targetValue = initValue;
            cts = new System.Threading.CancellationTokenSource();
        }

        /// <summary>
        /// 等待CST结束，用来等待进度条显示完毕
        /// </summary>
        /// <param name="timeout"></param>
        public void Wait(int timeout = 200)
        {
            if (progressValue < targetValue)
            {
                // With progress at 40 and target at 100, the 60 steps of 10 ms take about 600 ms.
                // That is more than the default 200 ms, so the forced write below jumps the value
                // to 100 and raises one event.
                increaseInterval = MAX_INTERVAL/10;
                increasingTask.Wait(timeout);
            }
            //如果仍有差值，则直接强制覆盖
            if (progressValue < targetValue)
            {
                progressValue = targetValue;
                ValueUpdated?.Invoke(this, progressValue);
            }
        }

        /// <summary>
        /// 更新当前进度值，如果距离目标值具有一定差距【MAX_INTERVAL*interval】，则启动CST增加该值
        /// 否则直接覆盖该值
        /// 调用对象事件ValueUpdated来传递当前进度值进度
        /// </summary>
        /// <param name="target">目标值，目标值大于0小于MAX_INTERVAL</param>
        /// <param name="interval">增长单位周期(毫秒)，如果target过小或interval过大，则立即覆盖目标值</param>
        public void SetTarget(int target, int interval = 50)
        {
            // A rise still in progress is sped up to 1 ms steps and given up to 200 ms before a
            // new one starts. A task still running after that is cancelled.
            if (IsIncreasing)
            {
                //如果还在呈上升状态，直接强制写入值
                increaseInterval = 1;
                increasingTask.Wait(200);
            }
            // The old source is cancelled, and each task watches the token it was started with.
            cts.Cancel();
            cts = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken token = cts.Token;

            // For example, SetTarget(150, 500) gives a target of 100 and a step time of 100 ms.
            targetValue = Math.Min(MAX_INTERVAL, Math.Max(0, target));
            increaseInterval = Math.Min(MAX_INTERVAL, interval);

            increasingTask = new Task(
                () =>
                {
                    // If the target is at or below the current value, the loop never runs and the
                    // value does not go down. Going from 0 to 100 at 50 ms per step takes about 5
                    // s.
                    while (progressValue < targetValue && !token.IsCancellationRequested)
                    {
                        progressValue++;
                        // Handlers are started asynchronously, so the loop sleeps without waiting
                        // for them to finish.
                        ValueUpdated?.BeginInvoke(this, progressValue, null, null);
                        System.Threading.Thread.Sleep(increaseInterval);
                    }
                },
                token,
                TaskCreationOptions.LongRunning);
            increasingTask.Start();
        }
    }
}
