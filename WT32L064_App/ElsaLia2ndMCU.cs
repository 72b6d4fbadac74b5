using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.ComponentModel.Design.Serialization;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Json;
using Microsoft.Win32.SafeHandles;
using RawInputLibrary;
using System.Windows.Forms;
using System.Linq.Expressions;

namespace WT32L064_App
{
    /// <summary>
    /// ElsaLia 2nd MCU.
    /// </summary>
    public class ElsaLia2ndMCU : FWUpdateInterface
    {
        // INI file name
        string iniFileName;

        [DllImport("kernel32")]

        private static extern int GetPrivateProfileString(string section, string key, string def, byte[] retVal, int size, string filePath);
        /// <summary>
        /// status update event
        /// </summary>
        public event System.EventHandler StatusUpdate;

        /// <summary>
        /// This is the capacity of the firmware buffer in bytes. Firmware larger than this cannot
        /// be held.
        /// </summary>
        public const UInt32 FILE_LENGTH = 100000;

        public ushort APP_VID = 0x413C;
        public ushort APP_PID = 0x302A;
        public ushort BOOTLOADER_VID = 0x413C;
        public ushort BOOTLOADER_PID = 0x302C;

        // For USB, IsSupportExternalFWFile should be false.
        // FW content will embedded in AP execution file.
        public const bool IsSupportExternalFWFile = false;
        /// <summary>
        /// The firmware is read from the assembly's embedded resources under this exact name, not
        /// from disk.
        /// </summary>
        private const string EMBEDDED_RESOURCE_FW_FILE = "(09)AW320M_FW.bin";

        // File content temporary buffer
        private byte[] fileData;

        // File length
        private int fileDataLength;

        // File checksum
        private long fileDataSum;

        // Boot loader device handle
        private SafeFileHandle hidHandle;
        // Boot loader device HID device capability
        private HIDP_CAPS hidCaps;
        // Boot loader device HID device version
        private short hidVer;

        // Temporary write buffer.
        private byte[] writeReport;

        // Temporary read buffer.
        private byte[] readReport;

        // Following for OEM need work before launch bootloader 

        // App device handle
        private SafeFileHandle appHandle;
        // App device capability
        private HIDP_CAPS appCaps;

        public ElsaLia2ndMCU()
        {
            fileData = new byte[FILE_LENGTH];
            fileDataLength = 0;
            fileDataSum = 0;

            hidHandle = new SafeFileHandle(IntPtr.Zero, true);
            hidCaps = new HIDP_CAPS();
            hidVer = 0;
            writeReport = new byte[256];
            readReport = new byte[256];

            appHandle = new SafeFileHandle(IntPtr.Zero, true);
            appCaps = new HIDP_CAPS();
        }

        // Load INI file from current path
        //
        // File name: Default.ini
        // OEM could update these value before open HID device
        public int UpdateINIFile()
        {
            int sectionMCU = 0;

            iniFileName = "INI\\Default.ini";
            iniFileName = Path.GetFullPath(iniFileName);

            string deviceVIDStr = ReadValueFromIniFile("CIM", "deviceVID", "0x2000", iniFileName);
            // INI values may carry a "0x" prefix. It is stripped and the rest is parsed as hex,
            // for example "0x302A" gives 0x302A. A value that is not valid hex, or that is larger
            // than 0xFFFF, throws.
            APP_VID = ushort.Parse(deviceVIDStr.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);

            string devicePIDStr = ReadValueFromIniFile("CIM", "devicePID", "0x5000", iniFileName);
            APP_PID = ushort.Parse(devicePIDStr.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);

            string bootloaderVIDStr = ReadValueFromIniFile("CIM", "BootloaderVID", "0x0000", iniFileName);
            BOOTLOADER_VID = ushort.Parse(bootloaderVIDStr.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);

            string bootloaderPIDStr = ReadValueFromIniFile("CIM", "BootloaderPID", "0x0000", iniFileName);
            BOOTLOADER_PID = ushort.Parse(bootloaderPIDStr.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);

            string sectionMCUStr = ReadValueFromIniFile("CIM", "sectionMCU", "1", iniFileName);
            // Parsed as decimal. A non-numeric value throws.
            sectionMCU = ushort.Parse(sectionMCUStr);

            return sectionMCU;
        }

        public static string ReadValueFromIniFile(string section, string key, string def, string filePath)
        {
            byte[] buffer = new byte[1024];
            // The returned length is the number of characters copied, and the result is cut to
            // that length. A value that is missing or absent returns def. Values longer than the
            // buffer are truncated.
            int len = GetPrivateProfileString(section, key, def, buffer, buffer.Length, filePath);
            string value = System.Text.Encoding.UTF8.GetString(buffer, 0, len);

            return value;
        }

        // Log UI message
        private void LogMessage(string msg)
        {
            if (StatusUpdate != null)
            {
                StatusUpdate(msg, null);
            }
            Log.TimestampWriteLine(msg);
            System.Console.WriteLine(msg);
        }

        private bool CheckBldDevice()
        {
            if (hidHandle.IsInvalid || hidHandle.IsClosed)
            {
                // Reopen device
                OpenHidDevice();
            }
            if (hidHandle.IsInvalid)
            {
                LogMessage("Check device failed");
                return false; // failed
            }

            return true;
        }

        /// <summary>
        /// Executes the with timeout.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="operationName">The operation name used in log messages.</param>
        /// <returns><c>true</c> if the operation completed in time and succeeded, <c>false</c> otherwise</returns>
        public bool ExecuteWithTimeout(Func<bool> operation, int timeout, string operationName)
        {
            try
            {
                // The operation keeps running in the background after a timeout. Only the caller
                // stops waiting, so the device may still be in use when this returns false.
                var task = System.Threading.Tasks.Task.Run(operation);
                if (System.Threading.Tasks.Task.WhenAny(task, System.Threading.Tasks.Task.Delay(timeout)).Result == task)
                {
                    // Task completed, so return the result.
                    return task.Result;
                }
                else
                {
                    // Task did not complete within the timeout.
                    LogMessage($"{operationName} timed out.");
                    return false; // or handle as appropriate
                }
            }
            catch (Exception ex)
            {
                // Handle unexpected exceptions
                LogMessage($"{operationName} Unexpected Exception: " + ex.Message);
                return false; // or handle as appropriate            
            }
        }

        /// <summary>
        /// Opens the application device.
        /// Once updated INI file, use this function to access device.
        /// </summary>
        /// <returns><c>true</c> if the device is found and reports MCU 1, <c>false</c> otherwise</returns>
        public bool OpenAppDevice()
        {
            bool result = false;
            short hidver = 0;

            // A device opened by an earlier call is closed before it is looked for again.
            appHandle.Dispose();
            appHandle = new SafeFileHandle(IntPtr.Zero, true);
            appCaps = new HIDP_CAPS();

            // The app interface is matched on usage page 0xFFFF, usage 1 and 65-byte input and
            // output reports.
            result = Win32.OpenHidDevice(APP_VID, APP_PID, 0xFFFF, 0x0001, 65, 65, 0, ref hidver, ref appHandle, ref appCaps);

            if (!result)
                return result; // failed

            byte[] b = new byte[65]; // |ReportID|CmdType|CmdLen|CmdData...|

            b[0] = 0x00;
            b[1] = 0xC0;
            b[2] = 0x00;
            b[3] = 0x04;
            b[4] = 0x00;
            b[5] = 0x18;  // ID_DEVICE_INFO
            b[6] = 0x25;
            b[7] = 0x51;
            b[8] = 0x32;

            result = Win32.Hid_WriteOutput(appHandle, b, 65, 1000);
            // Short pause so the device can prepare the reply before the input report is read.
            Thread.Sleep(20);
            if (!result)
                return result;

            b = new byte[65];

            b[0] = 0; // 0 -> Report ID
            b[1] = 0xC0; // 1 -> Function ID
            b[2] = 0; // 2 -> len
            b[3] = 0x19; // 3 -> ID_DEVICE_INFO
            b[4] = 0x00;

            result = Win32.Hid_ReadInput(appHandle, ref b, 65, 1000);
            Thread.Sleep(20);
            if (!result)
                return result;

            // Byte offsets in the reply: 5 to 8 hold the firmware version, 9 and 10 hold the PID
            // in little-endian order, and 30 holds the MCU index.
            LogMessage($"Device found, FW:{b[5]}.{b[6]}.{b[7]}.{b[8]} PID:{b[10]:X}{b[9]:X} MCU:{b[30]}");

            // Only a device reporting MCU 1 counts as the target. Any other index returns false
            // even though the handle is open.
            return b[30] == 1;
        }

        // Read FW file
        public int ReadFWFile()
        {
            // Clear old content
            Array.Clear(fileData, 0, (int)FILE_LENGTH);

            // n becomes fileDataLength. Later steps rely on it being at most FILE_LENGTH.
            int n = Program.GetEmbeddedResource(EMBEDDED_RESOURCE_FW_FILE, ref fileData, null);

            string[] fileNames = System.IO.Directory.GetFiles(Program.WorkingPath, "*.bin");

            LogMessage($"Embedded file {n} bytes read");

            fileDataLength = n;

            return n;
        }

        private long Accumulate(IEnumerable<byte> array, int len)
        {
            long sum = 0;
            int count = 0;

            foreach (byte x in array)
            {
                sum += x;
                // Summing stops after len bytes. With len 0 the first byte is still added before
                // the check, so the sum is not always zero for an empty file.
                if (++count >= len)
                {
                    break;
                }
            }

            return sum;
        }

        // Check FW file
        public bool CheckFWFile()
        {
            // Data sum calc from index 0
            fileDataSum = Accumulate(fileData, fileDataLength);
            LogMessage($"File data sum: 0x{fileDataSum:X04}");

            // A file whose bytes sum to zero is rejected, as is an empty one.
            return (fileDataLength > 0 && fileDataSum > 0);
        }

        // Check application device present, ask device enter boot loader mode
        public bool EnterBootloader()
        {
            // OpenAppDevice must have succeeded before this call. Otherwise no command is sent.
            if (appHandle.IsClosed || appHandle.IsInvalid)
            {
                LogMessage("ERROR: Open app HID device first!");
                return false;
            }

            bool result = false;

            byte[] b = new byte[65]; // |ReportID|CmdType|CmdLen|CmdData...|

            b[0] = 0x00;
            b[1] = 0x40;
            b[2] = 0x6E;
            b[3] = 0x08;
            b[4] = 0x00;
            b[5] = 0xAA;   // Boot Loader's magic
            b[6] = 0xBB;
            b[7] = 0xCC;

            result = Win32.Hid_WriteOutput(appHandle, b, 65, 1000);
            // After this write the device leaves app mode and comes back with the bootloader IDs.
            // OpenHidDevice must be called after it re-enumerates.
            Thread.Sleep(20);
            if (!result)
                return result;

            return result;
        }

        // Open boot loader device
        public bool OpenHidDevice()
        {
            bool result = false;

            // Zero report lengths and usage 0xFFFF appear to act as wildcards here, so the
            // bootloader is matched mostly on its IDs.
            result = Win32.OpenHidDevice(BOOTLOADER_VID, BOOTLOADER_PID, 0xFFFF, 0xFFFF, 0, 0, 0x0808, ref hidVer, ref hidHandle, ref hidCaps);

            if (!result || hidHandle.IsInvalid)
            {
                LogMessage("Open device failed");
                return false; // failed
            }

            return true;
        }

        // No separate erase command, only checks the boot loader device
        public bool EraseFlash()
        {
            if (!CheckBldDevice())
                return false;

            return true; // OK
        }

        // Split FW file in 2KB packages.
        // Send package in sequence, the last package carries the checksum.
        public bool Programming()
        {
            if (fileDataLength == 0 || fileDataSum == 0)
            {
                LogMessage("ERROR: ReadFWFile and CheckFWFile first");
                return false;
            }

            if (!CheckBldDevice())
                return false;

            // pkgMax is the index of the last package, and the loop sends pkgMax + 1 packages. For
            // example, 5000 bytes gives pkgMax 2: packages 0, 1 and 2, where the last covers
            // offsets 4096 to 6143.
            int pkgMax = fileDataLength / 2048;

            // 8 header bytes followed by 2048 payload bytes, giving 2056.
            byte[] feature = new byte[2056];

            bool result = true;
            for (int i = 0; i <= pkgMax; ++i)
            {
                // [0] = Report ID
                feature[0] = 0x07;
                // [1] = Programming O.P Code, set feature
                feature[1] = 0x32;
                // [2] = Current pkage ID 
                feature[2] = (byte)i;
                // [3] = Total pkage ID
                feature[3] = ((byte)pkgMax);

                // Only the low 16 bits of the sum are sent, high byte first. For example, a sum of
                // 0x12345 sends 0x23 then 0x45.
                if (i == pkgMax)
                {
                    // Checksum in last one pkg
                    feature[4] = (byte)((fileDataSum >> 8) & 0xFF);
                    feature[5] = (byte)((fileDataSum >> 0) & 0xFF);
                }

                // Payload data
                int offset = i * 2048;
                // The payload is always 2048 bytes. Any bytes past fileDataLength in the last
                // package are zeros: those left in the cleared buffer, and past its end those
                // cleared here.
                int count = Math.Min(2048, fileData.Length - offset);
                Array.Copy(fileData, offset, feature, 8, count);
                Array.Clear(feature, 8 + count, 2048 - count);

                result = Win32.HidD_SetFeature(hidHandle, feature, 2056);
                Thread.Sleep(25);
                if (!result)
                {
                    // Each package gets up to 20 retries, 25 ms apart. If all fail, the update
                    // stops at that package with no rollback.
                    for (int j = 0; j < 20; j++)
                    {
                        LogMessage("WARNING: set feature failed, retry");
                        result = Win32.HidD_SetFeature(hidHandle, feature, 2056);
                        Thread.Sleep(25);
                        if (result == true)
                        {
                            break;
                        }
                    }
                }
                if (!result)
                    return result;
            }

            // device will recycle and need time do update FW, cost time
            Thread.Sleep(3000);

            LogMessage("Prog flash " + (result ? "ok" : "fail"));

            return result;
        }

        // Not support yet!
        // It could compare FW file content with device flash content
        public bool VerifyData()
        {
            if (!CheckBldDevice())
                return false;

            return true;
        }

        // Device restart and run new FW
        public bool ExitISPMode()
        {
            if (!CheckBldDevice())
                return false;

            byte[] feature = new byte[2056];

            feature[0] = 0x07;
            feature[1] = 0x30;

            bool result = Win32.HidD_SetFeature(hidHandle, feature, 2056);
            // Long wait so the device can restart into the new firmware before anything else
            // touches it.
            Thread.Sleep(5000);

            // A failed send still logs as "completed", because the device may drop off the bus
            // before acknowledging.
            LogMessage("Exit ISP mode " + (result ? "ok" : "completed"));

            return result;
        }

        // Get bootloader device verison
        public int GetVersion()
        {
            if (!CheckBldDevice())
            {
                Console.WriteLine("Get version failed");
                return -1;
            }

            return hidVer;
        }
    }

}
