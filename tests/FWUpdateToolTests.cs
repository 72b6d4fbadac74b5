using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WT32L064_App;
using Xunit;

public class FWUpdateToolTests
{
    /// <summary>
    /// sectionMCU in the INI picks the sequence, 1 for NXP and 2 for Nordic, and the simulated
    /// device must be of the same kind.
    /// </summary>
    [Theory]
    [InlineData("nxp", 1, 1300)]
    [InlineData("nordic", 2, 1300)]
    [InlineData("nordic", 2, 100000)] // an image that fills the buffer: the last frame starts at its end
    public void SilentRunFlashesTheImageFromFW(string device, int sectionMCU, int imageLength)
    {
        using (Sandbox box = new Sandbox())
        {
            box.WriteIni(sectionMCU);
            box.WriteDevice(device);
            byte[] image = box.WriteImage(imageLength);
            Assert.Equal(0, box.RunTool("-s"));
            Assert.Equal(image, box.Flashed());
        }
    }

    /// <summary>
    /// Each failure has its own code: 3 with no device, 2 for a failed file check, missing
    /// bootloader or refused image, 5 when every frame is refused. Nothing is ever flashed.
    /// </summary>
    [Theory]
    [InlineData(null, 1, 1300, 3)]     // no device
    [InlineData("nordic", 1, 1300, 2)] // the NXP sequence waits for a bootloader that never comes
    [InlineData("nxp", 1, 0, 2)]       // an empty FW folder fails the file check, before the bootloader
    [InlineData("nxp", 1, -1, 2)]      // no FW folder: the embedded image, none here, fails it too
    [InlineData("nordic", 2, 0, 2)]    // an empty FW folder fails the file check
    [InlineData("nordic\nrefuse=0xAA", 2, 1300, 5)] // the device refuses every frame
    [InlineData("nordic\nrefuse=0xAC", 2, 1300, 2)] // the device refuses the image at the end
    public void SilentRunReportsWhereItFailed(string device, int sectionMCU, int imageLength, int expected)
    {
        using (Sandbox box = new Sandbox())
        {
            box.WriteIni(sectionMCU);
            if (device != null)
                box.WriteDevice(device);
            if (imageLength > 0)
                box.WriteImage(imageLength);
            // A length of -1 means no FW folder at all, not just an empty one.
            if (imageLength < 0)
                Directory.Delete(box.PathOf("FW"));
            Assert.Equal(expected, box.RunTool("-s"));
            Assert.Null(box.Flashed());
        }
    }

    [Fact]
    public void SecondInstanceExitsAtOnceWithParameterError()
    {
        using (Sandbox box = new Sandbox())
        {
            box.WriteIni(1);
            // Started without -s, the first instance stays up until it is killed.
            using (Process first = box.Start(box.PathOf("FWUpdateTool"), "FWUpdateTool.exe"))
            {
                try
                {
                    // Gives the first instance time to be running before the second one starts.
                    Thread.Sleep(3000);
                    Assert.False(first.HasExited);
                    Stopwatch watch = Stopwatch.StartNew();
                    Assert.Equal(1, box.RunTool("-s"));
                    // The second instance must not wait on the first: it must return 1 well inside
                    // ten seconds.
                    Assert.True(watch.ElapsedMilliseconds < 10000);
                }
                finally
                {
                    // Killing the first instance in finally keeps a failed assertion from leaving
                    // it running with the sandbox folder in use.
                    first.Kill();
                    first.WaitForExit();
                }
            }
        }
    }

    [Fact]
    public void SilentRunBroadcastsItsProgress()
    {
        using (Sandbox box = new Sandbox())
        {
            box.WriteIni(1);
            box.WriteDevice("nxp");
            box.WriteImage(700);
            box.Environment["STUB_MESSAGE_LOG"] = box.PathOf("messages");
            Assert.Equal(0, box.RunTool("-s"));

            string[][] posts = File.ReadAllLines(box.PathOf("messages")).Select(line => line.Split(' ')).ToArray();
            // 0xC000 and up is the range of registered window messages.
            Assert.True(uint.Parse(posts[0][0]) >= 0xC000);
            Assert.All(posts, post => Assert.Equal(posts[0][0], post[0]));
            int[] values = posts.Select(post => int.Parse(post[1])).ToArray();
            // One post for each step, posted asynchronously: all of them, in about rising order.
            Assert.Equal(Enumerable.Range(1, 100), values.Distinct().OrderBy(v => v));
            Assert.True(values.First() < values.Last());
        }
    }

    [Theory]
    [InlineData("nxp", 1300, "Completed")]
    [InlineData(null, 1300, "Failed")]
    [InlineData("nxp", 0, "Failed")]   // an empty FW folder fails the file check, before the bootloader
    public void StartButtonUpdatesAndShowsTheResult(string device, int imageLength, string expected)
    {
        using (Sandbox box = new Sandbox())
        {
            box.WriteIni(1);
            if (imageLength > 0)
                box.WriteImage(imageLength);
            if (device != null)
                box.WriteDevice(device);
            // The form runs in this process, so its static WorkingPath, current directory and
            // device variable are set here instead of in a child's environment, and put back in
            // finally.
            FieldInfo workingPath = typeof(MainForm).Assembly.GetType("WT32L064_App.Program").GetField("WorkingPath");
            string oldWorkingPath = (string)workingPath.GetValue(null);
            string oldDirectory = Environment.CurrentDirectory;
            workingPath.SetValue(null, box.Dir + "/");
            Environment.CurrentDirectory = box.Dir;
            Environment.SetEnvironmentVariable("STUB_HID_DEVICE", device != null ? box.PathOf("device") : null);
            try
            {
                UiThread ui = new UiThread(() => Application.Run(new MainForm()));
                Form form = ui.WaitForForm(f => f is MainForm);
                Button start = UiThread.Get<Button>(form, "btnStart");
                Label result = UiThread.Get<Label>(form, "lblResult");
                ui.Click(start);

                // Waits up to 10 s for the label to leave its initial "result" text. A run that
                // succeeds must show "Updating" while it works.
                for (int i = 0; i < 100 && ui.Read(form, () => result.Text) == "result"; i++)
                    Thread.Sleep(100);
                if (expected == "Completed")
                    Assert.Equal("Updating", ui.Read(form, () => result.Text));
                // Then waits up to 60 s for Start to be enabled again, which marks the end of the
                // update.
                for (int i = 0; i < 600 && !ui.Read(form, () => start.Enabled); i++)
                    Thread.Sleep(100);
                Assert.Equal(expected, ui.Read(form, () => result.Text));
                Assert.True(ui.Read(form, () => start.Enabled));
                // The device is back in, or never left, its application mode.
                if (device != null)
                    Assert.NotNull(MainForm.CheckMCU());

                // Closing the form on its own thread ends Application.Run, and with it the message
                // loop's thread.
                form.Invoke(new Action(form.Close));
                Assert.True(ui.Ended(10000));
            }
            finally
            {
                Environment.SetEnvironmentVariable("STUB_HID_DEVICE", null);
                Environment.CurrentDirectory = oldDirectory;
                workingPath.SetValue(null, oldWorkingPath);
            }
        }
    }

    [Theory]
    [InlineData(150, 100)]
    [InlineData(-5, 0)]
    public void ProgressHelperClampsTheTargetAndWaitReachesIt(int target, int expected)
    {
        // SetTarget clamps the target to 0..100, so 150 ends at 100 and -5 at 0.
        ProgressHelper progress = new ProgressHelper();
        progress.SetTarget(target, 100);
        progress.Wait(0);
        Assert.Equal(expected, progress.ProgressValue);
    }
}
