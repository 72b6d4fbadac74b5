using System.Collections.Generic;
using System.IO;
using Xunit;

public class GraphicCardDetectorTests
{
    static string Adapter(string compatibility, string driverVersion, bool active = true)
    {
        return "[Win32_VideoController]\nAdapterCompatibility=" + compatibility + "\nDriverVersion=" + driverVersion
            + "\nCurrentBitsPerPixel=32\n" + (active ? "CurrentHorizontalResolution=1920\n" : "");
    }

    static int Detect(string instances)
    {
        using (Sandbox box = new Sandbox())
        {
            File.WriteAllText(box.PathOf("instances"), instances);
            box.Environment["STUB_WMI_FILE"] = box.PathOf("instances");
            string output;
            return box.Run("mono", "GraphicCardDetector.exe", out output);
        }
    }

    [Fact]
    public void FlagsTheListedIntelDriver()
    {
        // The codes are 22 for a listed Intel driver, 21 when the first active adapter is not
        // Intel or none is active, and 0 for an unlisted Intel driver.
        Assert.Equal(22, Detect(Adapter("Intel Corporation", "27.20.100.9749")));
    }

    public static IEnumerable<object[]> Adapters()
    {
        yield return new object[] { Adapter("Intel Corporation", "27.20.100.9778"), 22 };
        yield return new object[] { Adapter("Intel Corporation", "27.20.100.8190"), 0 };
        yield return new object[] { Adapter("(Standard display types)", "10.0.19041.1"), 21 };
        yield return new object[] { Adapter("Intel Corporation", "27.20.100.9749", false), 21 };
        // Inactive adapters are skipped, so the next active one decides.
        yield return new object[] { Adapter("Intel Corporation", "27.20.100.9749", false) + Adapter("(Standard display types)", "10.0.19041.1"), 21 };
        yield return new object[] { Adapter("(Standard display types)", "10.0.19041.1", false) + Adapter("Intel Corporation", "27.20.100.9778"), 22 };
        // An active adapter that reports no driver version, or no vendor: neither rule fits.
        yield return new object[] { Adapter("Intel Corporation", "").Replace("DriverVersion=\n", ""), 0 };
        yield return new object[] { Adapter("", "27.20.100.9749").Replace("AdapterCompatibility=\n", ""), 0 };
    }

    [Theory]
    [MemberData(nameof(Adapters))]
    public void TheFirstActiveAdapterDecidesTheExitCode(string instances, int expected)
    {
        Assert.Equal(expected, Detect(instances));
    }
}
