using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RawInputLibrary
{
    /// <summary>
    /// Explicit layout lets both members share the same bytes, so only the one matching NodeType in
    /// USB_NODE_INFORMATION holds meaningful data.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct UsbNodeUnion
    {
        [FieldOffset(0)]
        public USB_HUB_INFORMATION HubInformation;

        /// <summary>
        /// Offset zero overlaps HubInformation; reading this field after a hub reply reinterprets
        /// hub descriptor bytes.
        /// </summary>
        [FieldOffset(0)]
        public USB_MI_PARENT_INFORMATION MiParentInformation;
    }

    //
    // Return codes for USB device connection status
    //
    public enum USB_CONNECTION_STATUS : uint
    {
        /// <summary>
        /// Values are sequential from zero and must keep this order to match the connection status
        /// codes the hub driver returns.
        /// </summary>
        NoDeviceConnected = 0,
        DeviceConnected,
        DeviceFailedEnumeration,
        DeviceGeneralFailure,
        DeviceCausedOvercurrent,
        DeviceNotEnoughPower,
        DeviceNotEnoughBandwidth,
        DeviceHubNestedTooDeeply,
        DeviceInLegacyHub,
        DeviceEnumerating,
        DeviceReset
    }

    //
    // Node type returned with acquiring node information
    //
    public enum USB_HUB_NODE : uint
    {
        /// <summary>
        /// NodeType selects which UsbNodeUnion member is valid.
        /// </summary>
        UsbHub = 0,
        UsbMIParent = 1
    }

    //
    // Structure for sending request to get USB device string descriptors
    //
    [StructLayout(LayoutKind.Sequential)]
    public struct USB_DESCRIPTOR_REQUEST
    {
        public Int32 ConnectionIndex;
        /// <summary>
        /// Field order must stay as declared, since sequential layout fixes the byte positions sent
        /// to the hub driver.
        /// </summary>
        public USB_SETUP_PACKET SetupPacket;
    }

    //
    // Structure returned when hub information request is successful
    //
    [StructLayout(LayoutKind.Sequential)]
    public struct USB_HUB_INFORMATION
    {
        public USB_HUB_DESCRIPTOR HubDescriptor;
        public Byte HubIsBusPowered;
    }

    //
    // Structure for information related to a node
    //
    [StructLayout(LayoutKind.Sequential)]
    public struct USB_NODE_INFORMATION
    {
        public USB_HUB_NODE NodeType;
        public UsbNodeUnion u;
    }

    //
    // Structure used to configure the details of a multi-interface USB device
    //
    // Containing the node information for a multi-interface device parent 
    //
    [StructLayout(LayoutKind.Sequential)]
    public struct USB_MI_PARENT_INFORMATION
    {
        public UInt32 NumberOfInterfaces;
    }

    //
    // Structures for sending commands via ioctls to the hub driver
    //
    [StructLayout(LayoutKind.Sequential)]
    public struct USB_SETUP_PACKET
    {
        public byte bmRequest;
        public byte bRequest;
        /// <summary>
        /// Two-byte fields keep the setup packet at eight bytes.
        /// </summary>
        public short wValue;
        public short wIndex;
        public short wLength;
    }
}
