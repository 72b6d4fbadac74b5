using System.IO;
using Xunit;

public class FWUTests
{
    /// <summary>
    /// The wrapper passes the tool's exit code straight through: 0 when the image is flashed, 3
    /// when there is no device.
    /// </summary>
    [Theory]
    [InlineData("nxp", 0)]
    [InlineData(null, 3)]
    public void RunsTheToolAndMirrorsItsExitCode(string device, int expected)
    {
        using (Sandbox box = new Sandbox())
        {
            box.WriteIni(1);
            byte[] image = box.WriteImage(1300);
            if (device != null)
                box.WriteDevice(device);
            string output;
            Assert.Equal(expected, box.Run("mono", "FWU.exe -s", out output));
            Assert.Equal(device != null ? image : null, box.Flashed());
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ShowverPrintsTheToolsVersionFileWhenThereIsOne(bool versionFile)
    {
        using (Sandbox box = new Sandbox())
        {
            box.WriteIni(1);
            string temp = Directory.CreateDirectory(box.PathOf("tmp")).FullName;
            // The tool looks for its version file under TMPDIR, so pointing TMPDIR into the
            // sandbox gives each case only its own file.
            box.Environment["TMPDIR"] = temp;
            if (versionFile)
                File.WriteAllText(Path.Combine(temp, "ThinkPad_USB-C_Dock_Gen2_FW_Vers_tmp"), "Dock FW 1.2.3\nMCU 4.5\n");
            string output;
            // /showver exits 3 either way; only the output shows whether the file was there.
            Assert.Equal(3, box.Run("mono", "FWU.exe -s /showver", out output));
            Assert.Equal(versionFile ? "Dock FW 1.2.3\nMCU 4.5\n" : "", output);
        }
    }
}
