using Microsoft.Win32.SafeHandles;
using RawInputLibrary;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WT32L064_App
{
    /// <summary>
    /// This is an simple sample using C# .NET to update
    /// the firmware of nxp mcu, Please refer to the documents for further usage
    /// </summary>
    public class NXPMCU : FWUpdateInterface
    {
        //Define vid pid for app desire to update
        public ushort APP_VID = 0x2000;
        public ushort APP_PID = 0x5000;

        //Define vid pid for bootloader desire to update
        public ushort BOOTLOADER_VID = 0x0;
        public ushort BOOTLOADER_PID = 0x0;

        //Please define fileLength you expect to program
        // and be sure you file to program less than fileLength
        public const UInt32 FILE_LENGTH = 100000;

        public const Boolean IsSupportExternalFWFile = false;

        private const string RESOURCE_NAME = "dev_hid_generic_bm_v02.bin";

        string defaultFileName;
        public int UpdateINIFile()
        {
            int mappingSection = 0;
            // The path is relative, so it resolves against the current directory rather than the
            // executable folder.
            defaultFileName = "INI\\Default.ini";

            defaultFileName = Path.GetFullPath(defaultFileName);
            string deviceVIDStr = ReadValueFromIniFile("CIM", "deviceVID", "0x2000", defaultFileName);
            // Only a literal lowercase "0x" prefix is stripped. Input that is not hex, or that is
            // over 0xFFFF, throws FormatException or OverflowException.
            APP_VID = ushort.Parse(deviceVIDStr.Replace("0x", ""), NumberStyles.HexNumber);
            string devicePIDStr = ReadValueFromIniFile("CIM", "devicePID", "0x5000", defaultFileName);
            APP_PID = ushort.Parse(devicePIDStr.Replace("0x", ""), NumberStyles.HexNumber);


            string BootloaderVIDStr = ReadValueFromIniFile("CIM", "BootloaderVID", "0x0000", defaultFileName);
            BOOTLOADER_VID = ushort.Parse(BootloaderVIDStr.Replace("0x", ""), NumberStyles.HexNumber);
            string BootloaderPIDStr = ReadValueFromIniFile("CIM", "BootloaderPID", "0x0000", defaultFileName);
            BOOTLOADER_PID = ushort.Parse(BootloaderPIDStr.Replace("0x", ""), NumberStyles.HexNumber);

            string sectionMCUStr = ReadValueFromIniFile("CIM", "sectionMCU", "1", defaultFileName);
            // Convert.ToUInt16 throws on a value that is not numeric, negative, or above 65535.
            mappingSection = System.Convert.ToUInt16(sectionMCUStr);
            return mappingSection;
        }

        //Define to save the file and file length you read;
        private Byte[] fileData;
        private int fileDataLength;
        private UInt32 fileDataCRC;
        private Int64 fileDataSum;

        //Here is the handle to the opened HID
        private SafeFileHandle hidHandle;
        private HIDP_CAPS hidCaps;
        private short hidVer;
        private Byte[] writeReport;
        private Byte[] readReport;

        //Here is the handle to the opened HID
        private SafeFileHandle appHandle;
        private HIDP_CAPS appCaps;
        public event EventHandler StatusUpdate;

        #region for reading and wrting ini file
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(
            string section, string key, string def,
            byte[] retVal, int size, string filePath);
        #endregion

        #region CunstructFunctions
        /// <summary>
        /// Constructs the NXPMCU class object,
        /// Init the data buffer,
        /// </summary>
        public NXPMCU()
        {
            //Init fileData and length
            fileData = new Byte[FILE_LENGTH];  //Please change it if firmware bigger than FILE_LENGTH
            fileDataLength = 0;

            fileDataSum = 0;

            hidHandle = new SafeFileHandle(IntPtr.Zero, true);
            hidCaps = new HIDP_CAPS();
            hidVer = 0;
            writeReport = new Byte[256];
            readReport = new Byte[256];

            appHandle = new SafeFileHandle(IntPtr.Zero, true);
            appCaps = new HIDP_CAPS();

            defaultFileName = "";

        }

        #endregion

        #region Utility
        private void LogMessage(string msg)
        {
            StatusUpdate?.Invoke(msg, null);
            Log.TimestampWriteLine(msg);
            Console.WriteLine(msg);
        }

        /// <summary>
        /// The bootloader is reopened only when the handle is invalid or closed. A handle left from
        /// an earlier device that is no longer there still passes.
        /// </summary>
        private Boolean CheckBldDevice()
        {
            if (hidHandle.IsInvalid || hidHandle.IsClosed)
            {
                OpenHidDevice();
            }

            if (hidHandle.IsInvalid)
            {
                LogMessage("Check device failed");
                return false;
            }
            return true;
        }
        #endregion

        #region PublicInterfaceFunctions
        /// <summary>
        /// Open the device which you want update Firmware
        /// If many devices opened with the same VID PID,
        /// will return the one not opened,
        /// If you want to repeat opened ones,
        /// call function CloseHidDevice to realease the resource.
        /// </summary>
        /// <returns></returns>
        public Boolean OpenAppDevice()
        {
            Boolean returnValue = false;
            short HidVer = 0;

            // A device opened by an earlier call is closed before it is looked for again.
            appHandle.Dispose();
            appHandle = new SafeFileHandle(IntPtr.Zero, true);
            appCaps = new HIDP_CAPS();

            returnValue = Win32.OpenHidDevice(APP_VID, APP_PID, 0xFFFF, 0x01, 0x0041, 0x0041, 0, ref HidVer, ref appHandle, ref appCaps);
            if (!returnValue)
                return returnValue;

            Byte[] outputReport = new Byte[65];
            outputReport[0] = 0x00;
            outputReport[1] = 0xA1;
            outputReport[2] = 0x01;
            outputReport[3] = 0x00;
            returnValue = Win32.Hid_WriteOutput(appHandle, outputReport, 65, 1000);
            Thread.Sleep(20);
            if (!returnValue)
                return returnValue;


            Byte[] inputReport = new Byte[65];
            inputReport[0] = 0x00; //Report ID
            inputReport[1] = 0xA1;
            inputReport[2] = 0x01;
            inputReport[3] = 0x02;
            inputReport[4] = 0x00;    //Mapping Section ID
            returnValue = Win32.Hid_ReadInput(appHandle, ref inputReport, 65, 1000);
            Thread.Sleep(20);
            if (!returnValue)
                return returnValue;

            LogMessage(String.Format("Device status:{0}, error:{1}", inputReport[5], inputReport[6]));
            // Byte 5 is the device status and byte 6 the error. Only error 0 counts as success.
            return inputReport[6] == 0;
        }

        /// <summary>
        /// Read the file data which you want to program,
        /// Idealy, for every file you change VID PID or enviroment
        /// need to readFile firstly
        /// </summary>
        /// <returns>if successful, return file length indeed, else return 0</returns>
        public int ReadFWFile()
        {
            Array.Clear(fileData, 0, (int)FILE_LENGTH);
            var length = Program.GetEmbeddedResource(RESOURCE_NAME, ref fileData);
            // A missing FW folder counts as an empty one, so the embedded image is used.
            string fwFolder = Program.WorkingPath + "FW\\";
            var fileNames = Directory.Exists(fwFolder) ? Directory.GetFiles(fwFolder, "*.bin") : new string[0];
            // A .bin file in the FW folder takes priority over the embedded image. Only the first
            // name Directory.GetFiles returns is used, and that order is not guaranteed.
            if (fileNames.Length == 0)
            {
                LogMessage(String.Format("Embedded file {0} bytes read", length));
                // The CRC covers the embedded image as read, as it does a file's below.
                fileDataCRC = CRC32.Compute(fileData.Take(length).ToArray());
                this.fileDataLength = length;
                return length;
            }
            else
            {
                var fileName = fileNames[0];
                length = 0;
                int sizeToRead = fileData.Length;
                // Only the first FILE_LENGTH bytes of a larger file are kept, with no error. The
                // CRC below is computed over those bytes.
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    while (sizeToRead > 0)
                    {
                        int n = fs.Read(fileData, length, sizeToRead);

                        // end of stream reached
                        if (n == 0)
                            break;

                        length += n;
                        sizeToRead -= n;
                    }
                }
                byte[] data = fileData.Take(length).ToArray();
                // The CRC covers the bytes kept, and EnterBootloader sends it to the device
                // together with their length.
                fileDataCRC = CRC32.Compute(data);
                LogMessage(String.Format("File {0} {1} bytes read, CRC:{2}", fileName, length, fileDataCRC.ToString("X")));
                this.fileDataLength = length;
                return length;
            }

        }

        /// <summary>
        /// Accumulcate will add each number in the array indicated by opCode
        /// until reached the length
        /// </summary>
        /// <param name="array"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        private Int64 Accumulate(IEnumerable<Byte> array, Int32 len)
        {
            Int64 sum = 0;
            Int32 count = 0;
            foreach (Byte b in array)
            {
                sum += b;
                
                // At most len bytes are summed. A len of 0 or less still adds the first byte
                // before the loop stops.
                if (count >= len - 1)
                {
                    break;
                }
                count += 1;
            }

            return sum;
        }


        /// <summary>
        /// Check whether the file data valid
        /// </summary>
        /// <returns></returns>
        public Boolean CheckFWFile()
        {
            LogMessage(string.Format("File data crc32: 0x{0:X04}", fileDataCRC));
            // A CRC of exactly 0 is rejected even when the image is otherwise valid.
            return fileDataLength > 0 && fileDataCRC != 0;
        }

        /// <summary>
        /// Open the device which you want update Firmware
        /// If many devices opened with the same VID PID,
        /// will return the one not opened,
        /// If you want to repeat opened ones,
        /// call function CloseHidDevice to realease the resource.
        /// </summary>
        /// <returns></returns>
        public Boolean OpenHidDevice()
        {
            Boolean returnValue = false;

            returnValue = Win32.OpenHidDevice(BOOTLOADER_VID, BOOTLOADER_PID, 0xFF00, 0x01, 0x0011, 0x0205, 0, ref this.hidVer, ref this.hidHandle, ref this.hidCaps);
            if (returnValue == false || this.hidHandle.IsInvalid == true)
            {
                LogMessage("Open Bootloader device failed");
                return false;
            }
            return returnValue;
        }

        private Boolean GetBLDState()
        {
            Boolean returnValue = false;

            Byte[] outputReport = new Byte[517];
            outputReport[0] = 0x00;     //Report ID
            outputReport[1] = 0xA1;     //Command
            outputReport[2] = 0x01;     //Sub command
            outputReport[3] = 0x00;     //Size H
            outputReport[4] = 0x00;     //Size L
            returnValue = Win32.Hid_WriteOutput(this.hidHandle, outputReport, 517, 1000);
            Thread.Sleep(20);
            if (!returnValue)
                return returnValue;


            Byte[] inputReport = new Byte[17];
            inputReport[0] = 0x00; //Report ID
            inputReport[1] = 0xA1;
            inputReport[2] = 0x01;
            inputReport[3] = 0x02;
            inputReport[4] = 0x00;    //Size H
            inputReport[5] = 0x03;    //Size L
            returnValue = Win32.Hid_ReadInput(this.hidHandle, ref inputReport, 17, 1000);
            Thread.Sleep(20);

            // Byte 6 of the reply is the device's error code, and any value other than 0 counts as
            // failure. The check also runs after a failed read, when byte 6 still holds the 0 this
            // code set.
            if (inputReport[6] != 0)
                returnValue = false;

            return returnValue;
        }

        private Boolean GetState()
        {
            Boolean returnValue = false;

            Byte[] outputReport = new Byte[517];
            outputReport[0] = 0x00;     //Report ID
            outputReport[1] = 0xA1;     //Command
            outputReport[2] = 0x01;     //Sub command
            outputReport[3] = 0x00;     //Size H
            outputReport[4] = 0x00;     //Size L
            returnValue = Win32.Hid_WriteOutput(this.hidHandle, outputReport, 517, 2000);
            Thread.Sleep(20);
            if (!returnValue)
                return returnValue;


            Byte[] inputReport = new Byte[17];
            inputReport[0] = 0x00; //Report ID
            inputReport[1] = 0xA1;
            inputReport[2] = 0x01;
            inputReport[3] = 0x02;
            inputReport[4] = 0x00;    //Size H
            inputReport[5] = 0x07;    //Size L
            returnValue = Win32.Hid_ReadInput(this.hidHandle, ref inputReport, 17, 2000);
            Thread.Sleep(20);

            if (inputReport[6] != 0)
                returnValue = false;

            return returnValue;
        }

        private Boolean APResetAndGetBLDState()
        {
            Boolean returnValue = false;

            Byte[] outputReport = new Byte[65];

            outputReport[0] = 0x00; //Report ID
            outputReport[1] = 0xAB;
            outputReport[2] = 0x01;
            outputReport[3] = 0x00;
            outputReport[4] = 0x00;

            returnValue = Win32.Hid_WriteOutput(this.appHandle, outputReport, 65, 1000);
            Thread.Sleep(20);
            if (!returnValue)
                return returnValue;

            // The wait gives the device time to re-enumerate as the bootloader before
            // CheckBldDevice tries to open it.
            Thread.Sleep(300);

            if (!CheckBldDevice()) return false;

            returnValue = GetBLDState();

            return returnValue;
        }

        private Boolean BLDReset()
        {
            Boolean returnValue = false;

            Byte[] outputReport = new Byte[517];
            outputReport[0] = 0x00;     //Report ID
            outputReport[1] = 0xAB;     //Command
            outputReport[2] = 0x01;     //Sub command
            outputReport[3] = 0x00;     //Size H
            outputReport[4] = 0x00;     //Size L
            returnValue = Win32.Hid_WriteOutput(this.hidHandle, outputReport, 517, 1000);
            Thread.Sleep(20);
            if (!returnValue)
                return returnValue;

            Thread.Sleep(300);

            return returnValue;
        }

        public Boolean ExecuteWithTimeout(Func<bool> operation, int timeout, string operationName)
        {
            try
            {
                var task = Task.Run(operation);

                // The timed-out task is not cancelled and keeps running. Waiting on .Result blocks
                // the calling thread for up to timeout milliseconds.
                if (Task.WhenAny(task, Task.Delay(timeout)).Result == task)
                {
                    // Task completed within the timeout period
                    return task.Result;
                }
                else
                {
                    // Timed out
                    LogMessage(operationName + " timed out.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside operation arrive wrapped in an AggregateException
                // through task.Result. Only the outer message is logged.
                LogMessage(operationName + " Unexpected Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Programming the point file to the device which you detected,
        /// if file and device is ok, and the communication is successful.
        /// then it will programming the device.
        /// </summary>
        /// <returns></returns>
        public Boolean Programming()
        {
            if (fileDataLength == 0)
            {
                LogMessage("ERROR: ReadFWFile and CheckFWFile first");
                return false;
            }

            if(!CheckBldDevice()) return false;

            Byte[] outputReport;
            int len = fileDataLength / 512;
            outputReport = new Byte[517];

            Boolean returnValue = true;
            int timeout = 15000;
            // The loop runs len + 1 times, one extra for the remainder. For 1300 bytes, len = 2,
            // so the loop sends blocks of 512, 512 and 276. When the length is an exact multiple
            // of 512, the last pass sends a block whose size field is 0.
            for (int i = 0; i <= len; i++)
            {
                outputReport[0] = 0x0;
                outputReport[1] = 0xA3;
                outputReport[2] = 0x01;
                if (i < len)
                {
                    outputReport[3] = 0x00;
                    outputReport[4] = 0x02;
                }
                else
                {
                    // The remainder's size is written low byte first in [3] and high byte second
                    // in [4]. Full blocks instead write 0x00, 0x02, which reads as 512 only if [3]
                    // is the high byte. Example: 276 gives [3]=0x14, [4]=0x01.
                    int remainder = fileDataLength % 512;
                    outputReport[3] = (byte)(remainder % 256);
                    outputReport[4] = (byte)(remainder / 256);
                }

                // Every block copies a full 512 bytes, so the last, partial block carries the
                // stale bytes that follow the image. Near the end of fileData the last block
                // copies only what is left of it, which still covers the remainder's size.
                Array.Copy(fileData, i * 512, outputReport, 5, Math.Min(512, fileData.Length - i * 512));

                try
                {
                    // The timeout is applied twice, inside Hid_WriteOutput and by
                    // ExecuteWithTimeout. On timeout the background task keeps using hidHandle and
                    // outputReport while the loop goes on. The lambda captures outputReport, which
                    // the next pass overwrites.
                    returnValue = ExecuteWithTimeout(() => Win32.Hid_WriteOutput(this.hidHandle, outputReport, 517, timeout), timeout, "Hid_WriteOutput");
                    if (!returnValue)
                        return false;

                    Thread.Sleep(10);

                    var inputReport = new Byte[17];
                    inputReport[0] = 0x0;
                    inputReport[1] = 0xA3;
                    inputReport[2] = 0x01;
                    inputReport[3] = 0x02;
                    inputReport[4] = 0x0;
                    inputReport[5] = 0x05;
                    // inputReport is captured by reference, so the reply the task reads becomes
                    // visible here once the task completes.
                    returnValue = ExecuteWithTimeout(() => Win32.Hid_ReadInput(this.hidHandle, ref inputReport, 17, timeout), timeout, "Hid_ReadInput");
                    Thread.Sleep(20);
                    if (!returnValue)
                    {
                        // The block is written again and its reply read again, up to 10 times. A
                        // failed write ends programming at once; only a failed read is retried.
                        for (var j = 0; j < 10; j++)
                        {
                            LogMessage("WARNING: set feature failed, retry");
                            returnValue = ExecuteWithTimeout(() => Win32.Hid_WriteOutput(this.hidHandle, outputReport, 517, timeout), timeout, "Hid_WriteOutput");
                            if (!returnValue)
                                return false;

                            Thread.Sleep(25);

                            inputReport = new Byte[17];
                            inputReport[0] = 0x0;
                            inputReport[1] = 0xA3;
                            inputReport[2] = 0x01;
                            inputReport[3] = 0x02;
                            inputReport[4] = 0x0;
                            inputReport[5] = 0x05;

                            returnValue = ExecuteWithTimeout(() => Win32.Hid_ReadInput(this.hidHandle, ref inputReport, 17, timeout), timeout, "Hid_ReadInput");
                            if (returnValue)
                                break;
                        }

                    }
                    if (!returnValue)
                        return false;
                }
                catch (Exception ex)
                {
                    LogMessage("Exception: " + ex.Message);
                    return false;
                };
            }
            // The pause comes after the last block and before reporting the result, whatever that
            // result is.
            Thread.Sleep(1000);
            LogMessage("Prog flash " + (returnValue ? "ok" : "fail"));
            return returnValue;
        }

        /// <summary>
        /// Erase the Flash which you want update.
        /// Erase Flash is necessary before programming flash data
        /// And if the application flash is erased,
        /// then the APP mode will never setup
        /// unless the bootloader programming the application flash
        /// </summary>
        /// <returns></returns>
        public Boolean EraseFlash()
        {
            if (!CheckBldDevice()) return false;

            var timeout = 3000;
            return ExecuteWithTimeout(() =>
            {
                Byte[] outputReport;
                outputReport = new Byte[517];
                outputReport[0] = 0x0;
                outputReport[1] = 0xA2;
                outputReport[2] = 0x01;
                outputReport[3] = 0x00;
                outputReport[4] = 0x00;
                var result = Win32.Hid_WriteOutput(this.hidHandle, outputReport, 517, 2000);
                Thread.Sleep(20);
                if (!result)
                    return result;


                Byte[] inputReport = new Byte[17];
                inputReport[0] = 0x0;
                inputReport[1] = 0xA2;
                inputReport[2] = 0x01;
                inputReport[3] = 0x02;
                inputReport[4] = 0x0;
                inputReport[5] = 0x04;
                result = Win32.Hid_ReadInput(this.hidHandle, ref inputReport, 17, 2000);
                Thread.Sleep(20);
                if (inputReport[6] != 0)
                    result = false;

                return result;
            }, timeout, "EraseFlash");
        }
        /// <summary>
        /// Start to read Information from the device
        /// Open the device using VID
        /// </summary>
        /// <returns></returns>
        public Boolean EnterBootloader()
        {
            var returnValue = false;

            int timeout = 3000;
            // The result is what ExecuteWithTimeout gives, so a late write to returnValue from a
            // task that timed out cannot change it.
            return ExecuteWithTimeout(() =>
            {

                // This runs inside the timed task, so after 3000 ms the caller can return false
                // while the task is still sending.
                if (appHandle.IsClosed || appHandle.IsInvalid)
                {
                    LogMessage("ERROR: Open app HID device first!");
                    return false;
                }


                // BitConverter gives host byte order, which is little-endian on Windows x86/x64.
                // Length and CRC are therefore sent low byte first in [9..16].
                byte[] len = BitConverter.GetBytes(fileDataLength);
                byte[] crc = BitConverter.GetBytes(fileDataCRC);

                byte[] outputReport = new Byte[65];
                outputReport[0] = 0x00; //Report ID
                outputReport[1] = 0xA0;
                outputReport[2] = 0x01;     // Sub command
                outputReport[3] = 0x11;
                outputReport[4] = 0x09;     // Data length, for more data can enlarge
                outputReport[5] = 0x01;     //enter BLD
                outputReport[6] = 0x00;     //start address
                outputReport[7] = 0x00;     //start address
                outputReport[8] = 0x00;     //start address
                outputReport[9] = len[0];     //length
                outputReport[10] = len[1];     //length
                outputReport[11] = len[2];     //length
                outputReport[12] = len[3];     //length
                outputReport[13] = crc[0];     //crc
                outputReport[14] = crc[1];     //crc
                outputReport[15] = crc[2];     //crc
                outputReport[16] = crc[3];     //crc

                returnValue = Win32.Hid_WriteOutput(this.appHandle, outputReport, 65, timeout);
                Thread.Sleep(20);
                if (!returnValue)
                    return false;

                // This wait, together with the 20 ms before it and the 300 ms in
                // APResetAndGetBLDState, must all fit within the 3000 ms timeout. If the
                // bootloader needs longer to appear, EnterBootloader reports a timeout.
                Thread.Sleep(1000);

                // The reset is sent over the application handle, and the bootloader is then opened
                // by BOOTLOADER_VID/PID. Those IDs must be set, by UpdateINIFile or directly,
                // before this call.
                return APResetAndGetBLDState();
            }, timeout, "EnterBootloader");
        }

        /// <summary>
        ///  Before exit ISP mode and burn bit to invalid
        ///  we must check the CRC and the information read CRC
        /// </summary>
        /// <returns></returns>
        public Boolean VerifyData()
        {
            Boolean returnValue = false;
            int timeout = 5000;
            returnValue = ExecuteWithTimeout(CheckCRC, timeout, "CheckCRC");
            // CheckBuffer runs only after CheckCRC succeeds. Each one nests its own 5000 ms
            // timeout inside another 5000 ms timeout.
            if (returnValue) returnValue = ExecuteWithTimeout(CheckBuffer, timeout, "CheckBuffer");
            return returnValue;
        }

        public Boolean CheckCRC()
        {
            Boolean returnValue = false;
            int timeout = 5000;
            return ExecuteWithTimeout(() =>
            {
                Byte[] outputReport;
                outputReport = new Byte[517];
                outputReport[0] = 0x00;
                outputReport[1] = 0xA4;
                outputReport[2] = 0x01;     //Sub command
                outputReport[3] = 0x00;     //Address H
                outputReport[4] = 0x00;     //Address L
                // This assigns the outer returnValue from the background task. The method returns
                // what ExecuteWithTimeout gives, so a write after a timeout changes nothing.
                returnValue = Win32.Hid_WriteOutput(this.hidHandle, outputReport, 517, 2000);
                Thread.Sleep(20);
                if (!returnValue)
                    return false;


                Byte[] inputReport = new Byte[17];
                inputReport[0] = 0x00; //Report ID
                inputReport[1] = 0xA4;
                inputReport[2] = 0x01;
                inputReport[3] = 0x02;
                inputReport[4] = 0x00;    //Address H
                inputReport[5] = 0x06;    //Address L
                returnValue = Win32.Hid_ReadInput(this.hidHandle, ref inputReport, 17, 2000);
                Thread.Sleep(20);

                if (inputReport[6] != 0)
                    returnValue = false;

                return returnValue;
            }, timeout, "CheckCRC");
        }

        public Boolean CheckBuffer()
        {
            Boolean returnValue = false;
            int timeout = 5000;
            return ExecuteWithTimeout(() =>
            {
                Byte[] outputReport;
                outputReport = new Byte[517];

                outputReport[0] = 0x00;
                outputReport[1] = 0xA5;
                outputReport[2] = 0x01;

                outputReport[3] = 0x00;     //Address H
                outputReport[4] = 0x00;     //Address L
                returnValue = Win32.Hid_WriteOutput(this.hidHandle, outputReport, 517, 2000);
                Thread.Sleep(20);
                if (!returnValue)
                    return false;


                Byte[] inputReport = new Byte[17];
                inputReport[0] = 0x00; //Report ID
                inputReport[1] = 0xA5;
                inputReport[2] = 0x01;
                inputReport[3] = 0x02;
                inputReport[4] = 0x00;    //Address H
                inputReport[5] = 0x07;    //Address L
                returnValue = Win32.Hid_ReadInput(this.hidHandle, ref inputReport, 17, 2000);
                Thread.Sleep(20);

                if (inputReport[6] != 0)
                    returnValue = false;

                return returnValue;
            }, timeout, "CheckBuffer");
        }

        /// <summary>
        /// Exit from ISO command, if you exit without close the device
        /// next time may detect the same device again, because the VID
        /// PID never changed after firmware update. In order to release
        /// the resource, must need call API CloseHidDevice,to close
        /// every device you opened. And reset the stage information
        /// reopen it before next operation.
        /// </summary>
        /// <returns></returns>
        public Boolean ExitISPMode()
        {
            int timeout = 5000;
            return ExecuteWithTimeout(() =>
            {
                Boolean returnStatus = GetState();
                // A failed state query is logged as "completed", and then no reset is sent.
                LogMessage("Get state " + (returnStatus ? "ok" : "completed"));
                if (returnStatus) returnStatus = BLDReset();
                LogMessage("Reset " + (returnStatus ? "ok" : "completed"));
                return returnStatus;

            }, timeout, "ExitISPMode");
        }

        public int GetVersion()
        {

            // The query result is ignored. It runs before the device check, so with no device open
            // it sends on an invalid handle.
            GetBLDState();

            if (!CheckBldDevice())
            {
                Console.WriteLine("Get version failed");
                return -1;
            }
            else
                return this.hidVer;
        }

        #endregion

        public static string ReadValueFromIniFile(string section, string key, string def, string filePath)
        {
            Byte[] temp = new Byte[1024];
            // The size given is the buffer's, so a value longer than 1024 bytes is cut short.
            int length = GetPrivateProfileString(section, key, def, temp, temp.Length, filePath);
            string value = System.Text.Encoding.UTF8.GetString(temp, 0, length);
            return value;
        }
    }
}
