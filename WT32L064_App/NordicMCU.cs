/*
 * Carries out the update steps for the NordicMCU device type over HID. It reads VID/PID settings
 * from INI\Default.ini, opens the application device, loads a firmware image, and sends erase,
 * programming and EnterBootloader commands as 65-byte output reports, each answered by a 65-byte
 * input report. CheckMCU calls UpdateINIFile and then OpenAppDevice, and every command method
 * writes to the handle that the open creates. ReadFWFile fills the shared fileData buffer, length
 * and CRC that CheckFWFile and Programming then use, and CRC32 supplies the checksum sent in the
 * first programming frame.
 */
using RawInputLibrary;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace WT32L064_App
{
    public class NordicMCU : FWUpdateInterface
    {
        // use INI file
        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string def, byte[] retVal, int size, string filePath);
        /// <summary>
        /// Raised by LogMessage with the message string as sender and null event args.
        /// </summary>
        public event EventHandler StatusUpdate;
        /// <summary>
        /// Application VID/PID used by OpenAppDevice. UpdateINIFile replaces these defaults with
        /// the INI values, whose own defaults are the same numbers.
        /// </summary>
        public ushort APP_VID = 0x2000;
        public ushort APP_PID = 0x5000;
        public ushort BOOTLOADER_VID = 0x0;
        public ushort BOOTLOADER_PID = 0x0;
        /// <summary>
        /// Absolute path of INI\Default.ini, resolved by Path.GetFullPath in UpdateINIFile against
        /// the current directory.
        /// </summary>
        string defaultFileName;
        /// <summary>
        /// fileData is allocated at this size in the constructor and cleared over this length in
        /// ReadFWFile.
        /// </summary>
        public const uint FILE_LENGTH = 100000;
        public const bool IsSupportExternalFWFile = false;
        private const string RESOURCE_NAME = "dev_hid_generic_bm_v02.bin";
        /// <summary>
        /// Image buffer shared by ReadFWFile and Programming. The first fileDataLength bytes are
        /// the image, and fileDataCRC is the CRC32 of exactly those bytes.
        /// </summary>
        byte[] fileData;
        int fileDataLength;
        uint fileDataCRC;
        long fileDataSum;
        RawInputLibrary.HIDP_CAPS hidCaps;
        Int16 hidVer;
        byte[] writeReport;
        byte[] readReport;
        /// <summary>
        /// Handle from OpenAppDevice that every command method uses. It starts as a zero handle,
        /// which SafeFileHandle reports through IsInvalid, so EnterBootloader refuses to run before
        /// an open.
        /// </summary>
        SafeFileHandle appHandle;
        RawInputLibrary.HIDP_CAPS appCaps;

        public NordicMCU()
        {
            fileData = new byte[FILE_LENGTH];
            fileDataLength = 0;
            fileDataSum = 0;
            hidCaps = new RawInputLibrary.HIDP_CAPS();
            hidVer = 0;
            writeReport = new byte[256];
            readReport = new byte[256];
            appHandle = new SafeFileHandle(IntPtr.Zero, true);
            appCaps = new RawInputLibrary.HIDP_CAPS();
            defaultFileName = "";
        }

        // Check ini file for different MCU
        public int UpdateINIFile()
        {
            int sectionMCU = 0;

            defaultFileName = "INI\\Default.ini";

            // Convert to absolute path
            defaultFileName = Path.GetFullPath(defaultFileName);

            // Each hex setting is read as text, stripped of a lowercase 0x prefix and parsed as
            // hex, so 0x2000 becomes 2000 and then 8192. A value with 0X or a non-hex character
            // makes ushort.Parse throw, and the exception leaves this method.
            string iniValue = ReadValueFromIniFile("CIM", "deviceVID", "0x2000", defaultFileName);
            APP_VID = ushort.Parse(iniValue.Replace("0x", ""), NumberStyles.HexNumber);

            iniValue = ReadValueFromIniFile("CIM", "devicePID", "0x5000", defaultFileName);
            APP_PID = ushort.Parse(iniValue.Replace("0x", ""), NumberStyles.HexNumber);

            iniValue = ReadValueFromIniFile("CIM", "BootloaderVID", "0x0000", defaultFileName);
            BOOTLOADER_VID = ushort.Parse(iniValue.Replace("0x", ""), NumberStyles.HexNumber);

            iniValue = ReadValueFromIniFile("CIM", "BootloaderPID", "0x0000", defaultFileName);
            BOOTLOADER_PID = ushort.Parse(iniValue.Replace("0x", ""), NumberStyles.HexNumber);

            // For check MCU type
            iniValue = ReadValueFromIniFile("CIM", "sectionMCU", "1", defaultFileName);
            // sectionMCU is parsed as decimal. CheckMCU ignores the value returned here and
            // decides on the NXPMCU's reading.
            sectionMCU = ushort.Parse(iniValue);

            return sectionMCU;
        }

        /// <summary>
        /// Sends the message to StatusUpdate subscribers, then to Log.TimestampWriteLine and the
        /// console. Subscribers run on the calling thread, which may be a task started by
        /// ExecuteWithTimeout.
        /// </summary>
        private void LogMessage(string msg)
        {
            StatusUpdate?.Invoke(msg, null);
            Log.TimestampWriteLine(msg);
            Console.WriteLine(msg);
        }
        private bool CheckBldDevice()
        {
            return true;
        }

        /// <summary>
        /// Runs operation on a pool task and blocks the caller until either it or a delay of
        /// timeout milliseconds finishes first. A timeout returns false but does not stop the task,
        /// which keeps running and may still send HID reports afterwards. An exception from the
        /// operation arrives through Result wrapped in an AggregateException, so the logged text is
        /// the wrapper's message.
        /// </summary>
        public bool ExecuteWithTimeout(Func<bool> operation, int timeout, string operationName)
        {
            try
            {
                // Run the operation in a task
                Task<bool> operationTask = Task.Run(operation);

                // Wait for either the task or the timeout
                if (Task.WhenAny(operationTask, Task.Delay(timeout)).Result == operationTask)
                {
                    // Operation completed within the timeout
                    return operationTask.Result;
                }
                else
                {
                    // Operation timed out
                    LogMessage(operationName + " timed out.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Handle any other exceptions
                LogMessage(operationName + " Unexpected Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens the application device and asks it for its status. Returns false if the open, the
        /// write or the read fails; otherwise it returns true only when byte 6 of the response is
        /// 0. Bytes 5 and 6 are logged as status and error.
        /// </summary>
        public bool OpenAppDevice()
        {
            bool retFlag = false;
            short hidVersion = 0;

            // A device opened by an earlier call is closed before it is looked for again.
            appHandle.Dispose();
            appHandle = new SafeFileHandle(IntPtr.Zero, true);
            appCaps = new RawInputLibrary.HIDP_CAPS();

            retFlag = RawInputLibrary.Win32.OpenHidDevice(APP_VID, APP_PID, 0xFFFF, 0x1, 0x41, 0x41, 0, ref hidVersion, ref appHandle, ref appCaps);
            if (!retFlag) return retFlag;

            // As in every report this class sends, byte 0 is 0 and the command bytes start at
            // index 1.
            byte[] cmd = new byte[65];
            cmd[0] = 0x00;
            cmd[1] = 0xA1;
            cmd[2] = 0x01;
            cmd[3] = 0x00;

            retFlag = RawInputLibrary.Win32.Hid_WriteOutput(appHandle, cmd, 65, 1000);
            Thread.Sleep(20);
            if (!retFlag) return retFlag;

            byte[] rsp = new byte[65];
            rsp[0] = 0x00;
            rsp[1] = 0xA1;
            rsp[2] = 0x01;
            rsp[3] = 0x02;
            rsp[4] = 0x00;

            // The response buffer is filled with leading bytes before the read; afterwards only
            // bytes 5 and 6 are examined.
            retFlag = RawInputLibrary.Win32.Hid_ReadInput(appHandle, ref rsp, 65, 1000);
            Thread.Sleep(20);
            if (!retFlag) return retFlag;
            LogMessage(string.Format("Device status:{0}, error:{1}", rsp[5], rsp[6]));
            return (rsp[6] == 0x00);
        }

        /// <summary>
        /// Loads the image, taking the first *.bin file in the FW folder under Program.WorkingPath
        /// over the embedded resource. It records the byte count in fileDataLength and the CRC32 of
        /// those bytes in fileDataCRC, then returns the count.
        /// </summary>
        public int ReadFWFile()
        {
            // Clears the whole buffer, so every byte starts as zero before any read.
            Array.Clear(fileData, 0, (int)FILE_LENGTH);
            int readLen = 0;

            readLen = Program.GetEmbeddedResource(RESOURCE_NAME, ref fileData);

            //
            // External FW file proc
            //
            string fwFolder = Program.WorkingPath + "FW\\";
            string[] filePaths = { };
            if (Directory.Exists(fwFolder))
                filePaths = Directory.GetFiles(fwFolder, "*.bin");
            // On the embedded path the CRC covers the embedded image as read.
            if (filePaths.Length == 0)
            {
                LogMessage(string.Format("Embedded file {0} bytes read", readLen));
                fileDataCRC = CRC32.Compute(fileData.Take(readLen).ToArray());
                fileDataLength = readLen;
                return readLen;
            }

            string fullPath = filePaths[0];

            readLen = 0;
            // Reads in a loop because FileStream.Read may return fewer bytes than asked. It stops
            // at end of file or when the buffer is full, so a longer file is cut to the buffer's
            // length.
            int left = fileData.Length;
            using (var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
            {
                while (left > 0)
                {
                    int bytesRead = fs.Read(fileData, readLen, left);
                    if (bytesRead == 0)
                    {
                        break; // End of file reached
                    }
                    readLen += bytesRead;
                    left -= bytesRead;
                }
            }

            // The bytes read, which are the ones Programming sends
            byte[] bytes = fileData.Take(readLen).ToArray();

            // Get the CRC32 checksum
            fileDataCRC = CRC32.Compute(bytes);
            LogMessage(string.Format("File {0} {1} bytes read, CRC:{2}", fullPath, readLen, fileDataCRC.ToString("X")));
            fileDataLength = readLen;
            return readLen;
        }

        /// <summary>
        /// Sums at most len bytes of array. The count is tested after each addition, so a len of 0
        /// or less still adds the first byte, and an empty sequence gives 0.
        /// </summary>
        long Accumulate(IEnumerable<byte> array, int len)
        {
            long result = 0;
            int cnt = 0;
            foreach (byte item in array)
            {
                result += item;
                cnt++;
                if (cnt >= len)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// The file is accepted only when its length is positive and its CRC is nonzero. For an
        /// accepted file it also sends the erase command, whose result is ignored.
        /// </summary>
        public bool CheckFWFile()
        {
            bool accepted = fileDataLength > 0 && fileDataCRC != 0;
            if (accepted)
                EraseFlash();
            LogMessage(string.Format("File data crc32: 0x{0:X04}", fileDataCRC));
            return accepted;
        }

        public bool EnterBootloader()
        {
            bool result = false;
            // This 5 s limit is applied inside the method; SequenceForConsole also wraps the call
            // in its own 30 s limit.
            int timeout = 5000;

            // The result is what ExecuteWithTimeout gives, so a late write to result from a task
            // that timed out cannot change it.
            return ExecuteWithTimeout(() =>
            {
                // Fails early when no application device is open, which covers both the initial
                // zero handle and a disposed one.
                if (appHandle.IsClosed || appHandle.IsInvalid)
                {
                    LogMessage("ERROR: Open app HID device first!");
                    return false;
                }

                result = false;

                byte[] cmd = new byte[65];
                cmd[0] = 0x00;
                cmd[1] = 0x40;
                cmd[2] = 0xAC;
                cmd[3] = 0x01;
                cmd[4] = 0x00;
                cmd[5] = 0x03;
                cmd[6] = 0x00;

                // The write result is replaced by the read result below, so the returned value
                // depends on the read and on the response bytes.
                result = RawInputLibrary.Win32.Hid_WriteOutput(appHandle, cmd, 65, 1000);
                Thread.Sleep(20);

                byte[] rsp = new byte[65];
                rsp[0] = 0x00;
                rsp[1] = 0x40;
                rsp[2] = 0xAC;
                rsp[3] = 0x03;
                rsp[4] = 0x00;

                result = RawInputLibrary.Win32.Hid_ReadInput(appHandle, ref rsp, 65, 1000);
                Thread.Sleep(20);
                // The response counts as refused only when byte 5 is not 0xEC and byte 6 is not
                // 0xAC; a match in either byte is enough.
                if (rsp[5] != 0xEC && rsp[6] != 0xAC) result = false;

                return result;
            }, timeout, "EnterBootloader");
        }


        /// <summary>
        /// Returns false without device I/O; the sequences for sectionMCU 2 do not call it.
        /// </summary>
        public bool OpenHidDevice()
        {
            return false;
        }

        private bool GetBLDState()
        {
            return false;
        }

        private bool GetState()
        {
            return false;
        }

        private bool APResetAndGetBLDState()
        {
            return false;
        }

        private bool BLDReset()
        {
            return false;
        }

        /// <summary>
        /// Sends the erase command on the open handle. A failed write returns false at once;
        /// otherwise the result is the read's, subject to the same either-byte check as
        /// EnterBootloader. CheckFWFile also calls this method.
        /// </summary>
        public bool EraseFlash()
        {
            bool result = false;

            byte[] cmd = new byte[65];
            cmd[0] = 0x00;
            cmd[1] = 0x40;
            cmd[2] = 0xAB;
            cmd[3] = 0x01;
            cmd[4] = 0x00;
            cmd[5] = 0x02;
            cmd[6] = 0x00;

            result = RawInputLibrary.Win32.Hid_WriteOutput(appHandle, cmd, 65, 1000);
            Thread.Sleep(20);
            if (!result) return result;

            byte[] rsp = new byte[65];
            rsp[0] = 0x00;
            rsp[1] = 0x40;
            rsp[2] = 0xAB;
            rsp[3] = 0x03;
            rsp[4] = 0x00;

            result = RawInputLibrary.Win32.Hid_ReadInput(appHandle, ref rsp, 65, 1000);
            Thread.Sleep(20);
            if (rsp[5] != 0xEC && rsp[6] != 0xAC) result = false;

            return result;
        }

        /// <summary>
        /// Sends the image as a header frame followed by 16-byte data frames, waiting for an
        /// acknowledgement after each. It needs fileDataLength above 0, so ReadFWFile must have run
        /// first, and it returns false on the first frame still unacknowledged after five resends.
        /// </summary>
        public bool Programming()
        {
            // Length and CRC are split into bytes in machine order, little-endian on Windows x86
            // and x64, for the header frame.
            byte[] fileLengthResult = BitConverter.GetBytes(fileDataLength);
            byte[] fileCRC32Result = BitConverter.GetBytes(fileDataCRC);

            if (fileDataLength == 0)
            {
                LogMessage("ERROR: ReadFWFile and CheckFWFile first");
                return false;
            }

            //Size In hexadecimal
            int size = 0x10;
            // The loop below runs from 0 to cnt inclusive, one header plus cnt data frames. For
            // 100 bytes, cnt is 100 / 16 + 1 = 7, and the 7 data frames cover offsets 0 to 111.
            // For 96 bytes, cnt is also 7, so the last frame starts at offset 96, past the image.
            int cnt = fileDataLength / size + 1;

            //Report struct 
            byte[] set_report = new byte[65];

            Stopwatch sw = new Stopwatch();
            sw.Start();
            bool ret = true;

            for (int loop = 0; loop <= cnt; loop++)
            {
                // The frame number goes into bytes 6 and 7 high byte first. On a little-endian
                // machine, reportIndex[1] holds bits 8 to 15 and reportIndex[0] bits 0 to 7, so
                // frame 300 (0x012C) sends 0x01 then 0x2C. A 100000-byte buffer gives at most 6251
                // data frames, so the upper bytes are never needed.
                byte[] reportIndex = BitConverter.GetBytes(loop);

                set_report[0] = 0x00;
                set_report[1] = 0x40;               // header 1
                set_report[2] = 0xAA;               // header 2
                set_report[3] = 0x14;
                set_report[4] = 0x00;
                set_report[5] = 0x88;
                set_report[6] = reportIndex[1];
                set_report[7] = reportIndex[0];
                // Byte 24 sits just after bytes 8 to 23, so neither the header fields nor the data
                // copy overwrite it.
                set_report[24] = 0x77;

                // The header frame puts the length in bytes 16 to 19 and the CRC in bytes 20 to
                // 23. Bytes 8 to 15 keep what set_report held, which on this first pass is zero.
                if (loop == 0)
                {
                    set_report[size] = fileLengthResult[0];
                    set_report[size + 1] = fileLengthResult[1];
                    set_report[size + 2] = fileLengthResult[2];
                    set_report[size + 3] = fileLengthResult[3];
                    set_report[size + 4] = fileCRC32Result[0];                                                 // header crc0
                    set_report[size + 5] = fileCRC32Result[1];                                                 // header crc1
                    set_report[size + 6] = fileCRC32Result[2];                                                 // header crc2
                    set_report[size + 7] = fileCRC32Result[3];                                                 // header crc3

                }
                else
                {
                    // The frame past the end of a full buffer carries zeros, as one past a
                    // shorter image does.
                    int count = Math.Min(size, fileData.Length - (loop - 1) * size);
                    // Copies from offset (loop - 1) × 16 into bytes 8 to 23. count stays between 0
                    // and 16 because the last offset, (cnt - 1) × 16, never exceeds
                    // fileDataLength.
                    Array.Copy(fileData, (loop - 1) * size, set_report, 8, count);
                    Array.Clear(set_report, 8 + count, size - count);
                }

                // Each frame's write and read have a 350 ms limit, shorter than the 1000 ms used
                // for single commands.
                ret = RawInputLibrary.Win32.Hid_WriteOutput(appHandle, set_report, 65, 350);
                sw.Restart();
                // Busy-waits at least 7 ms between write and read, holding the CPU rather than
                // sleeping.
                while (sw.ElapsedMilliseconds < 7)
                {
                }

                byte[] get_report = new byte[65];
                get_report[0] = 0x00;
                get_report[1] = 0x40;
                get_report[2] = 0xAA;
                get_report[3] = 0x03;
                get_report[4] = 0x00;

                ret = RawInputLibrary.Win32.Hid_ReadInput(appHandle, ref get_report, 65, 350);
                // A frame is accepted on a successful read whose response passes the same
                // either-byte rule as EraseFlash.
                if (!ret || (get_report[5] != 0xEC && get_report[6] != 0xAC))
                {
                    // Resends the same frame up to 5 times. The retry stops on an acknowledgement;
                    // a frame still refused after the last one fails programming.
                    for (int i = 0; i < 5; i++)
                    {
                        LogMessage("WARNING: set feature failed, retry");
                        ret = RawInputLibrary.Win32.Hid_WriteOutput(appHandle, set_report, 65, 350);
                        sw.Restart();
                        while (sw.ElapsedMilliseconds < 7)
                        {
                        }

                        get_report = new byte[65];                                                          //clear get_report
                        get_report[0] = 0x00;
                        get_report[1] = 0x40;
                        get_report[2] = 0xAA;
                        get_report[3] = 0x03;
                        get_report[4] = 0x00;

                        ret = RawInputLibrary.Win32.Hid_ReadInput(appHandle, ref get_report, 65, 350)
                              && (get_report[5] == 0xEC || get_report[6] == 0xAC);
                        if (get_report[5] == 0xEC && get_report[6] == 0xAC)
                        {
                            break;
                        }
                        if (ret)
                        {
                            break;
                        }
                    }
                }



                // A frame still refused after the resends ends programming at once, without the
                // closing pause or log line.
                if (!ret)
                {
                    return false;
                }

            }
            Thread.Sleep(500);

            LogMessage("Prog flash " + (ret ? "ok" : "fail"));

            sw.Stop();
            Array.Clear(set_report, 0, set_report.Length);
            return ret;
        }

        /// <summary>
        /// Returns true without reading anything back, so the verify step on this type always
        /// passes.
        /// </summary>
        public bool VerifyData()
        {
            return true;
        }

        public bool CheckCRC()
        {
            return false;
        }

        public bool CheckBuffer()
        {
            return false;
        }

        /// <summary>
        /// Returns true without device I/O.
        /// </summary>
        public bool ExitISPMode()
        {
            return true;
        }

        /// <summary>
        /// Returns hidVer, which this class sets only in its constructor, so the result is 0.
        /// </summary>
        public int GetVersion()
        {
            return hidVer;
        }

        /// <summary>
        /// Same INI reader as MainForm.ReadValueFromIniFile, bound to this class's own
        /// GetPrivateProfileString declaration.
        /// </summary>
        public static string ReadValueFromIniFile(string section, string key, string def, string filePath)
        {
            const int MAX_ENTRY = 4096;  // Enough for [appSettings] section ???
            byte[] buffer = new byte[MAX_ENTRY];
            var length = GetPrivateProfileString(section, key, def, buffer, MAX_ENTRY, filePath);
            var value = System.Text.Encoding.UTF8.GetString(buffer, 0, length);
            return value;
        }
    }

    /// <summary>
    /// Reflected CRC-32 with polynomial 0xEDB88320 and an initial value and final XOR of
    /// 0xFFFFFFFF, computed one byte at a time from a 256-entry table.
    /// </summary>
    public class CRC32
    {
        static uint[] table;
        static CRC32()
        {
            // Entry i is the CRC register after byte i has been shifted through eight bit steps.
            // For i = 1, the first step gives 0xEDB88320 and the seven steps after it give
            // 0x77073096.
            table = new uint[256];
            // This is the official polynomial used by
            // CRC-32 in PKZip, WinZip and Ethernet.
            uint poly = 0xedb88320;
            for (uint i = 0; i < table.Length; ++i)
            {
                uint temp = i;
                for (int j = 8; j > 0; --j)
                {
                    if ((temp & 1) == 1)
                    {
                        temp = (temp >> 1) ^ poly;
                    }
                    else
                    {
                        temp >>= 1;
                    }
                }
                table[i] = temp;
            }
        }

        /// <summary>
        /// Returns the CRC-32 of the whole buffer. The check string "123456789" gives 0xCBF43926,
        /// and an empty buffer gives ~0xFFFFFFFF = 0, a value CheckFWFile rejects.
        /// </summary>
        public static uint Compute(byte[] buffer)
        {
            // Initialize the checksum with 0xFFFFFFFF.
            uint crc = 0xffffffff;
            for (int i = 0; i < buffer.Length; ++i)
            {
                // Every byte of the buffer is then XORed 
                // with the bottom 8 bits of the checksum
                byte index = (byte)(((crc) & 0xff) ^ buffer[i]);
                // The lookup result is XORed with the rest of the checksum 
                // after that checksum has been shifted right by 8 bits.
                crc = (crc >> 8) ^ table[index];
            }
            return ~crc;
        }
    }
}
