using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ThunderboltFWUtility;
using Xunit;

public class ThunderboltFWUtilityTests
{
    /// <summary>
    /// Starts the utility as its Program does, in a folder of its own, clicks Continue and answers
    /// each message box in turn; once the program has ended, returns the boxes' captions and the
    /// scripts that ran (the stand-in scripts, found through cmd.exe's stand-in on the PATH).
    /// </summary>
    static List<string> Continue(string checkExit, string updateExit, string[] answers, out string[] scripts)
    {
        using (Sandbox box = new Sandbox())
        {
            string oldDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = box.Dir;
            Environment.SetEnvironmentVariable("STUB_SCRIPT_LOG", box.PathOf("scripts"));
            Environment.SetEnvironmentVariable("STUB_CHECK_EXIT", checkExit);
            Environment.SetEnvironmentVariable("STUB_UPDATE_EXIT", updateExit);
            try
            {
                MethodInfo main = typeof(Form1).Assembly.GetType("ThunderboltFWUtility.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
                UiThread ui = new UiThread(() => main.Invoke(null, null));
                Form form = ui.WaitForForm(f => f is Form1);
                ui.Click(UiThread.Get<Button>(form, "Continue_BTN"));

                List<Form> boxes = new List<Form>();
                List<string> captions = new List<string>();
                foreach (string answer in answers)
                {
                    Form messageBox = ui.WaitForForm(f => !(f is Form1) && !boxes.Contains(f));
                    boxes.Add(messageBox);
                    captions.Add(ui.Read(messageBox, () => messageBox.Text));
                    ui.Answer(messageBox, answer);
                }
                Assert.True(ui.Ended(30000), "the utility is still running");
                scripts = File.ReadAllLines(box.PathOf("scripts"));
                return captions;
            }
            finally
            {
                Environment.SetEnvironmentVariable("STUB_SCRIPT_LOG", null);
                Environment.SetEnvironmentVariable("STUB_CHECK_EXIT", null);
                Environment.SetEnvironmentVariable("STUB_UPDATE_EXIT", null);
                Environment.CurrentDirectory = oldDirectory;
            }
        }
    }

    static readonly string[] AllScripts = { "00_Conf.cmd", "01_Check.cmd", "02_Update.cmd" };
    static readonly string[] NoUpdate = { "00_Conf.cmd", "01_Check.cmd" };

    [Fact]
    public void ContinueChecksThenUpdatesAndReportsSuccess()
    {
        string[] scripts;
        Assert.Equal(new[] { "Finish" }, Continue("0", "0", new[] { "OK" }, out scripts));
        Assert.Equal(AllScripts, scripts);
    }

    [Theory]
    [InlineData("1", "0", new[] { "OK" }, new[] { "Warning" }, false)]             // unsupported system: quits
    [InlineData("2", "0", new[] { "No" }, new[] { "Caution" }, false)]             // already the latest: No quits
    [InlineData("2", "0", new[] { "Yes", "OK" }, new[] { "Caution", "Finish" }, true)] // Yes updates all the same
    [InlineData("7", "0", new[] { "OK" }, new[] { "Error" }, false)]               // any other check result: error
    [InlineData("0", "1", new[] { "OK" }, new[] { "Error" }, true)]                // the update failed
    [InlineData("0", "3", new[] { "OK" }, new[] { "Error" }, true)]                // any other update result: failed too
    public void CheckAndUpdateResultsLeadTheirWay(string checkExit, string updateExit, string[] answers, string[] captions, bool updated)
    {
        string[] scripts;
        Assert.Equal(captions, Continue(checkExit, updateExit, answers, out scripts));
        Assert.Equal(updated ? AllScripts : NoUpdate, scripts);
    }
}
