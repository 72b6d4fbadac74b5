using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The tests share the stand-ins' process-wide state (environment, simulated device): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh folder with a copy of bin/ (the programs and the stand-ins), where a test writes its own
/// INI, FW image, device file and the rest, and starts the programs as the README does.
/// </summary>
sealed class Sandbox : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "fwupdate-test-" + Guid.NewGuid().ToString("N"));
    public readonly Dictionary<string, string> Environment = new Dictionary<string, string> { { "MONO_IOMAP", "all" } };

    public Sandbox()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "INI"));
        Directory.CreateDirectory(Path.Combine(Dir, "FW"));
        foreach (string file in Directory.GetFiles(Bin))
            File.Copy(file, PathOf(Path.GetFileName(file)));
    }

    public string PathOf(string name)
    {
        return Path.Combine(Dir, name);
    }

    public void WriteIni(int sectionMCU)
    {
        File.WriteAllText(PathOf("INI/Default.ini"), "[CIM]\ndeviceVID=0x2000\ndevicePID=0x5000\nBootloaderVID=0x2001\nBootloaderPID=0x5001\nsectionMCU=" + sectionMCU + "\n");
    }

    /// <summary>A simulated device of this kind (nxp or nordic) at the INI's ids.</summary>
    public void WriteDevice(string kind)
    {
        File.WriteAllText(PathOf("device"), "kind=" + kind + "\nvid=0x2000\npid=0x5000\nbootloader_vid=0x2001\nbootloader_pid=0x5001\n");
        Environment["STUB_HID_DEVICE"] = PathOf("device");
    }

    public byte[] WriteImage(int length)
    {
        byte[] image = new byte[length];
        new Random(length).NextBytes(image);
        File.WriteAllBytes(PathOf("FW/image.bin"), image);
        return image;
    }

    /// <summary>What the simulated device last flashed, or null.</summary>
    public byte[] Flashed()
    {
        return File.Exists(PathOf("device.flashed")) ? File.ReadAllBytes(PathOf("device.flashed")) : null;
    }

    public Process Start(string program, string arguments)
    {
        ProcessStartInfo info = new ProcessStartInfo(program, arguments)
        {
            WorkingDirectory = Dir,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (KeyValuePair<string, string> pair in Environment)
            info.EnvironmentVariables[pair.Key] = pair.Value;
        return Process.Start(info);
    }

    /// <summary>Runs a program to its end and returns its exit code.</summary>
    public int Run(string program, string arguments, out string output)
    {
        using (Process process = Start(program, arguments))
        {
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginErrorReadLine();
            output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(120000), program + " " + arguments + " did not end");
            return process.ExitCode;
        }
    }

    /// <summary>FWUpdateTool as the README starts it.</summary>
    public int RunTool(string arguments)
    {
        string output;
        return Run(PathOf("FWUpdateTool"), "FWUpdateTool.exe " + arguments, out output);
    }

    /// <summary>
    /// Waits for a process that runs this program and whose environment holds this variable, as a
    /// child started from here inherits it.
    /// </summary>
    public static Process WaitForProcessWith(string variable, string program)
    {
        for (int i = 0; i < 100; i++)
        {
            foreach (string dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                try
                {
                    if (File.ReadAllText(Path.Combine(dir, "environ")).Split('\0').Contains(variable)
                        && File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0').Contains(program))
                        return Process.GetProcessById(int.Parse(Path.GetFileName(dir)));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
                {
                }
            }
            Thread.Sleep(100);
        }
        return null;
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Dir, true);
        }
        catch (IOException)
        {
        }
    }
}
