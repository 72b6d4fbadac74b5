/*
 * Finds one HID interface by vendor and product ID plus a vendor usage page and 129-byte input and
 * output report sizes, keeps its handle and capabilities, and exchanges fixed test reports with
 * it. OpenHidDevice fills hidHandle and hidCaps, which ReadInput, WriteOutput and
 * TestFeatureReport then use. Of these three, only TestFeatureReport checks the handle and opens
 * the device itself when needed. Status text goes through LogMessage to the StatusUpdate event,
 * the timestamped log file and the console.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel.Design.Serialization;
using System.Runtime.Serialization.Json;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using RawInputLibrary;
using System.Windows.Forms;
using System.Linq.Expressions;

namespace WT32L064_App
{
    /// <summary>
    /// Debug HID device.
    /// </summary>
    public class DebugDevice
    {
        /// <summary>
        /// status update event
        /// </summary>
        public event System.EventHandler StatusUpdate;

        /// <summary>
        /// Vendor and product IDs that a device's attributes must equal to be picked. They are
        /// public fields, so a caller can change them before OpenHidDevice.
        /// </summary>
        public ushort APP_VID = 0x1B1C;
        public ushort APP_PID = 0x1BE7;
        private SafeFileHandle hidHandle;
        private HIDP_CAPS hidCaps;
        private byte[] writeReport;
        private byte[] readReport;

        /// <summary>
        /// Version number from the attributes of the last device whose IDs matched. It is set
        /// before that device's capabilities are checked, so it can belong to a device that was
        /// then rejected.
        /// </summary>
        public int HIDDVersion = 0;

        public DebugDevice()
        {
            // A zero handle counts as invalid for SafeFileHandle, so the check in
            // TestFeatureReport opens the device on first use.
            hidHandle = new SafeFileHandle(IntPtr.Zero, true);
            writeReport = new byte[256];
            readReport = new byte[256];
        }

        private void LogMessage(string msg)
        {
            // The message itself is passed as the event sender with null arguments, so subscribers
            // read the text from the sender.
            StatusUpdate?.Invoke(msg, null);

            Log.TimestampWriteLine(msg);
            Console.WriteLine(msg);
        }

        public bool OpenHidDevice()
        {
            // A handle from an earlier call is released before the search, so each call starts
            // without an open device.
            if (hidHandle != null)
            {
                if (!hidHandle.IsClosed)
                {
                    hidHandle.Close();
                    hidHandle.Dispose();
                }
            }

            bool bDeviceFound = false;
            Guid HidGuid = new Guid();
            int MemberIndex = -1;

            Win32.HidD_GetHidGuid(ref HidGuid);

            IntPtr DeviceInfoSet = Win32.SetupDiGetClassDevs(ref HidGuid,
                                                        null,
                                                        IntPtr.Zero,
                                                        DiGetClassFlags.DIGCF_PRESENT |
                                                        DiGetClassFlags.DIGCF_DEVICEINTERFACE);

            // Walks the present HID interfaces by index until the enumeration call fails, which
            // ends the list. The first interface that passes every check below stops the loop.
            while (true)
            {
                MemberIndex = MemberIndex + 1;

                SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
                deviceInterfaceData.cbSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA));

                bool Result = Win32.SetupDiEnumDeviceInterfaces(
                   DeviceInfoSet,
                   IntPtr.Zero,
                   ref HidGuid,
                   MemberIndex,
                   ref deviceInterfaceData);

                if (Result == false)
                {
                    // error or we reach the end of list
                    break;
                }

                SP_DEVINFO_DATA devData = new SP_DEVINFO_DATA();
                devData.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));

                SP_DEVICE_INTERFACE_DETAIL_DATA functionClassDeviceData = new SP_DEVICE_INTERFACE_DETAIL_DATA();

                // cbSize must give the size of the structure's fixed part, not of the buffer: 8
                // under 64-bit packing, and on 32-bit a 4-byte size plus one character, which is 4
                // + 2 = 6 with wide characters. Any other value makes the detail call fail, and
                // the interface is skipped.
                if (IntPtr.Size == 8) // for 64 bit operating systems
                    functionClassDeviceData.cbSize = 8;
                else
                    functionClassDeviceData.cbSize = 4 + Marshal.SystemDefaultCharSize;

                uint Required = 0;
                uint BufferSize = 256 * 8;

                if (!Win32.SetupDiGetDeviceInterfaceDetail(
                    DeviceInfoSet,
                    ref deviceInterfaceData,
                    ref functionClassDeviceData,
                    BufferSize,
                    ref Required,
                    ref devData))
                {
                    continue;
                }

                // open device

                SafeFileHandle handle = Win32.CreateFile(functionClassDeviceData.DevicePath,
                                                    EFileAccess.GenericRead | EFileAccess.GenericWrite,
                                                    EFileShare.Read | EFileShare.Write,
                                                    IntPtr.Zero,
                                                    ECreationDisposition.OpenExisting,
                                                    EFileAttributes.Device | EFileAttributes.Overlapped,
                                                    IntPtr.Zero);

                // Interfaces that cannot be opened for both read and write are skipped.
                if (handle.IsInvalid)
                {
                    continue;
                }

                HIDD_ATTRIBUTES Attributes = new HIDD_ATTRIBUTES();

                Result = Win32.Hid_GetAttributes(handle, ref Attributes);

                if (!Result)
                {
                    handle.Dispose();
                    continue;
                }

                // Each rejected handle is disposed before moving on, so only the chosen device
                // stays open.
                if (Attributes.VendorID != APP_VID || Attributes.ProductID != APP_PID)
                {
                    handle.Dispose();
                    continue;
                }

                // Get device version
                HIDDVersion = Attributes.VersionNumber;

                // Get device preparsed data

                IntPtr PreparsedData = new IntPtr();

                Result = Win32.Hid_GetPreparsedData(handle, ref PreparsedData);

                if (!Result)
                {
                    handle.Dispose();
                    continue;
                }

                HIDP_CAPS Capabilities = new HIDP_CAPS();

                uint status = Win32.HidP_GetCaps(PreparsedData, ref Capabilities);
                if (status != Win32.HIDP_STATUS_SUCCESS)
                {
                    Win32.HidD_FreePreparsedData(PreparsedData);
                    handle.Dispose();
                    continue;
                }
                // The capabilities are copied out, so the preparsed data is no longer needed.
                Win32.HidD_FreePreparsedData(PreparsedData);

                // Check Usage/Usage Page from device capabilities
                // No need to use GetProductString when InputReportBytelength/UsageID/UsagePage matchs
                if (Capabilities.UsagePage == 0xFF42 && Capabilities.Usage == 0x0001 && Capabilities.InputReportByteLength == 0x81 && Capabilities.OutputReportByteLength == 0x81)
                {
                    // found
                    hidHandle = handle;
                    // The matching handle becomes the device handle and is not disposed here; the
                    // report methods below depend on it staying open.
                    hidCaps = Capabilities;
                    bDeviceFound = true;
                }
                else
                {
                    handle.Dispose();
                }

                if (bDeviceFound)
                    break;
            }

            // The device information set is released once, after the enumeration ends.
            Win32.SetupDiDestroyDeviceInfoList(DeviceInfoSet);

            if (bDeviceFound)
            {
                Log.TimestampWriteLine($"VID:0x{APP_VID:X4} PID:0x{APP_PID:X4} REV:0x{HIDDVersion:X4}");
            }

            return bDeviceFound;
        }

        public bool ReadInput()
        {
            // A fresh buffer of the 129-byte input report length that the open step requires. Its
            // first three bytes are set before the read.
            readReport = new byte[0x81];

            readReport[0] = 0x00; // Report ID
            readReport[1] = 0x00; // Function ID
            readReport[2] = 0x02; // Length

            bool result = false;

            result = Win32.Hid_ReadInput(hidHandle, ref readReport, 0x81, 1000);
            if (result)
            {
                String szMessage = "reads: ";

                foreach(var b in readReport)
                {
                    szMessage += string.Format("{0:X02} ", b);
                }

                // Every received byte is shown as two hex digits and a space in a modal box, which
                // blocks this thread until the box is closed. 129 bytes give 387 characters after
                // the prefix.
                MessageBox.Show(szMessage);
            }

            return result;
        }

        public bool WriteOutput()
        {
            // Replaces the 256-byte buffer from the constructor with one of the 129-byte output
            // report length. Bytes 6 onward stay zero.
            writeReport = new byte[0x81];

            writeReport[0] = 0x00; // Report ID
            writeReport[1] = 0x08; // Function ID
            writeReport[2] = 0x02; // Length
            writeReport[3] = 0x12; // address
            writeReport[4] = 0x00;
            writeReport[5] = 0x00;

            bool result = false;

            result = Win32.Hid_WriteOutput(hidHandle, writeReport, 0x81, 1000);

            return result;
        }

        public bool TestFeatureReport()
        {
            // Opens the device only when no usable handle is held. The second check catches a
            // failed open, since OpenHidDevice then leaves the handle closed or invalid.
            if (hidHandle.IsInvalid || hidHandle.IsClosed)
                OpenHidDevice();
            
            if (hidHandle.IsInvalid || hidHandle.IsClosed)
            {
                LogMessage("Open device failed");
                return false; // failed
            }

            // Clears the whole buffer so that bytes after the three set below are zero. The buffer
            // holds 256 bytes, or 129 after WriteOutput, while the length sent comes from the
            // feature report size in the capabilities.
            Array.Clear(writeReport, 0, writeReport.Length);

            writeReport[0] = 0x11;
            writeReport[1] = 0x03;
            writeReport[2] = 0x18;

            bool bOk = Win32.Hid_SetFeature(hidHandle, writeReport, hidCaps.FeatureReportByteLength);
            // Short pause after the feature report before the handle is released.
            Thread.Sleep(10);

            LogMessage("Evvezo keyboard set LED " + (bOk ? "ok" : "fail"));

            // The handle is closed after each test, so the next call here finds it closed and
            // reopens the device.
            hidHandle.Close();
            hidHandle.Dispose();

            return bOk;
        }        
    }

}
