using System.Diagnostics;
using System.IO;
using Xunit;

public class FwUpdateTests
{
    [Fact]
    public void ForcesThunderboltPowerHighThenStartsTheUpdateTool()
    {
        using (Sandbox box = new Sandbox())
        {
            box.WriteIni(1);
            box.Environment["STUB_IO_MEMORY"] = box.PathOf("memory");
            using (Process fwUpdate = box.Start("mono", "FwUpdate.exe"))
            {
                // The tool it starts inherits its environment, and its output until the tool ends.
                Process tool = Sandbox.WaitForProcessWith("STUB_IO_MEMORY=" + box.PathOf("memory"), "FWUpdateTool.exe");
                Assert.NotNull(tool);
                // The tool holds the inherited output open, so FwUpdate's output ends, and
                // FwUpdate exits, only after the tool is killed.
                tool.Kill();
                tool.WaitForExit();

                Assert.Contains("Set TBT Force Power to High", fwUpdate.StandardOutput.ReadToEnd());
                Assert.True(fwUpdate.WaitForExit(10000));
                Assert.Equal(0, fwUpdate.ExitCode);
                Assert.Contains("FDAE04D8=00000001", File.ReadAllLines(box.PathOf("memory")));
            }
        }
    }
}
