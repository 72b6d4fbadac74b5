/*
 * Reports on the graphics adapter through the process exit code, with no console window. Main
 * queries WMI for video controllers and checks only the first one that reports both color depth
 * and horizontal resolution. It exits with 22 for an Intel adapter on either listed driver
 * version, 21 for a standard display type or when no adapter qualifies, and 0 otherwise.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

namespace GraphicCardDetector
{
    class Program
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern bool AllocConsole();

        static void Main(string[] args)
        {
            // Detaches the process from any console it inherited, so nothing stays on screen.
            FreeConsole();

            // Stays 0 when the qualifying adapter matches neither rule.
            int driverFlag = 0;
            bool found = false;

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");

            string DriverVersion = String.Empty;
            string AdapterCompatibility = String.Empty;

            foreach (ManagementObject mo in searcher.Get())
            {
                if (mo["CurrentBitsPerPixel"] != null && mo["CurrentHorizontalResolution"] != null)
                {
                    found = true;
                    // A property the adapter does not report reads as empty, which matches no rule.
                    DriverVersion = Convert.ToString(mo["DriverVersion"]);
                    AdapterCompatibility = Convert.ToString(mo["AdapterCompatibility"]);

                    if (DriverVersion.Equals("27.20.100.9749") || DriverVersion.Equals("27.20.100.9778"))
                    {
                        if (AdapterCompatibility.Equals("Intel Corporation"))
                        {
                            driverFlag = 22;
                            break;
                        }
                    }

                    if (AdapterCompatibility.Equals("(Standard display types)"))
                    {
                        driverFlag = 21;
                        break;
                    }
                    // Any further adapters are never examined, whatever this one matched.
                    break;
                }
            }

            if (found)
            {
                Environment.Exit(driverFlag);
            }
            else
            {
                // No qualifying adapter gives the same code as the standard display type.
                Environment.Exit(21);
            }
        }
    }
}
