/*
 * Declares the winusb.dll imports used to talk to a USB device, together with the USB request
 * constants and the interop structures those imports fill or consume. A device handle goes to
 * WinUsb_Initialize, which yields the interface handle that every other import takes, and
 * WinUsb_Free releases it. Pipes are found with WinUsb_QueryInterfaceSettings and
 * WinUsb_QueryPipe, then used by PipeId in the read, write, policy, abort and reset calls. Control
 * requests are built as a WINUSB_SETUP_PACKET from the bm, b and wValue constants. Every import
 * sets SetLastError and returns bool, so after a false result Marshal.GetLastWin32Error gives the
 * cause.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace PRIVIVAN.API.WinUsb
{
    public static class WinUsbApi
    {
        #region Constants

        #region bmRequestType Constants

        /// <summary>
        /// These values are the three fields of a setup packet's bmRequestType byte, combined with
        /// |: direction in bit 7, type in bits 6–5, recipient in bits 4–0. For example,
        /// bmDeviceToHost | bmVendor | bmInterface gives 0x80 | 0x40 | 0x01 = 0xC1.
        /// </summary>
        public const byte bmHostToDevice = 0x00;
        public const byte bmDeviceToHost = 0x80;

        public const byte bmStandard = 0x00;
        public const byte bmClass = 0x20;
        public const byte bmVendor = 0x40;

        public const byte bmDevice = 0x00;
        public const byte bmInterface = 0x01;
        public const byte bmEndPoint = 0x02;
        public const byte bmOther = 0x03;

        #endregion

        #region bRequest Constants

        /// <summary>
        /// These are the USB standard bRequest codes for WINUSB_SETUP_PACKET.Request. They apply
        /// when the type bits are bmStandard; class and vendor requests use their own codes.
        /// </summary>
        public const byte bGet_Status = 0x00;
        public const byte bClear_Feature = 0x01;
        public const byte bSet_Feature = 0x03;
        public const byte bSet_Address = 0x05;
        public const byte bGet_Descriptor = 0x06;
        public const byte bSet_Descriptor = 0x07;
        public const byte bGet_Configuration = 0x08;
        public const byte bSet_Configuration = 0x09;
        public const byte bGet_Interface = 0x0A;
        public const byte bSet_Interface = 0x0B;
        public const byte bSynch_Frame = 0x0C;

        #endregion

        #region wValue

        /// <summary>
        /// For bGet_Descriptor, the descriptor type goes in the high byte of Value and the
        /// descriptor index in the low byte, so these are OR'd with an index. For example, string
        /// descriptor 2 is STRING | 2 = 0x0302, and the device descriptor is DEVICE with index 0.
        /// </summary>
        public const ushort DEVICE = 0x0100;
        public const ushort CONFIGURATION = 0x0200;
        public const ushort STRING = 0x0300;
        public const ushort INTERFACE = 0x0400;
        public const ushort ENDPOINT = 0x0500;
        public const ushort DEVICE_QUALIFIER = 0x0600;
        public const ushort OTHER_SPEED_CONFIGURATION = 0x0700;
        public const ushort INTERFACE_POWER = 0x0800;

        #endregion

        #endregion

        #region Structures

        /// <summary>
        /// Holds one opened device: the file handle that WinUsb_Initialize turns into WinUsbHandle,
        /// plus a pipe ID for each direction and transfer type. Being a struct, a copy shares the
        /// same SafeFileHandle object but carries its own Connected flag and pipe IDs.
        /// </summary>
        public struct Connection_Info
        {
            public SafeFileHandle DeviceHandle;
            public bool Connected;
            public IntPtr WinUsbHandle;
            /// <summary>
            /// Pipe IDs are USB endpoint addresses as reported in WINUSB_PIPE_INFORMATION.PipeId;
            /// bit 7 set marks an IN endpoint, so the in-pipe IDs are 0x80 or above.
            /// </summary>
            public byte InterruptInPipe;
            public byte InterruptOutPipe;
            public byte BulkInPipe;
            public byte BulkOutPipe;
            public string DevicePath;
        }

        /// <summary>
        /// No import in this class takes this struct, so its field order has no interop effect
        /// here.
        /// </summary>
        public struct Device_Info
        {
            // Device Descriptors
            public ushort VID;
            public ushort PID;
            public byte bManufacturer;
            public byte bProduct;
            public byte bSerialNum;

            // String Descriptors
            public string sManufacturer;
            public string sProduct;
            public string sSerialNum;

            // Device Speed
            public UInt32 DeviceSpeed;
        }

        /// <summary>
        /// Members take the values 0 to 3 in declared order, which must line up with the native
        /// numbering that WinUsb_QueryPipe writes into PipeType. Inserting or reordering members
        /// would misreport every pipe.
        /// </summary>
        public enum USBD_PIPE_TYPE
        {
            UsbdPipeTypeControl,
            UsbdPipeTypeIsochronous,
            UsbdPipeTypeBulk,
            UsbdPipeTypeInterrupt
        }

        /// <summary>
        /// Mirrors the 9-byte standard interface descriptor field for field. All fields are bytes,
        /// so sequential layout adds no padding. Pipe indexes 0 to bNumEndpoints − 1 are the ones
        /// to pass to WinUsb_QueryPipe.
        /// </summary>
        public struct USB_INTERFACE_DESCRIPTOR
        {
            public byte bLength;
            public byte bDescriptorType;
            public byte bInterfaceNumber;
            public byte bAlternateSetting;
            public byte bNumEndpoints;
            public byte bInterfaceClass;
            public byte bInterfaceSubClass;
            public byte bInterfaceProtocol;
            public byte iInterface;
        }

        /// <summary>
        /// Keeps the native field order (an int-sized enum, byte, ushort, byte), so default packing
        /// pads it the same way the native struct is padded.
        /// </summary>
        public struct WINUSB_PIPE_INFORMATION
        {
            public USBD_PIPE_TYPE PipeType;
            public byte PipeId;
            public ushort MaximumPacketSize;
            public byte Interval;
        }

        /// <summary>
        /// Pack = 1 and this field order make the struct exactly 8 bytes (1 + 1 + 2 + 2 + 2), the
        /// USB setup packet layout. A device-descriptor read, for example, uses RequestType 0x80,
        /// Request bGet_Descriptor, Value DEVICE, Index 0 and Length 18.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WINUSB_SETUP_PACKET
        {
            public byte RequestType;
            public byte Request;
            public ushort Value;
            public ushort Index;
            public ushort Length;
        }

        #endregion

        #region API functions

        // Issue a control request to the device.
        [DllImport("winusb.dll",
            EntryPoint = "WinUsb_ControlTransfer",
            SetLastError = true)]
        public static extern bool WinUsb_ControlTransfer(IntPtr InterfaceHandle,
            WINUSB_SETUP_PACKET SetupPacket,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 2)]byte[] Buffer,
            UInt32 BufferLength,
            ref UInt32 LengthTransferred,
            IntPtr Overlapped);

        // Free an open WinUSB handle.
        [DllImport("winusb.dll",
            EntryPoint = "WinUsb_Free",
            SetLastError = true)]
        public static extern bool WinUsb_Free(IntPtr InterfaceHandle);

        // Initialize the support for a claimed USB device.
        [DllImport("winusb.dll",
            EntryPoint = "WinUsb_Initialize",
            SetLastError = true)]
        public static extern bool WinUsb_Initialize(SafeFileHandle DeviceHandle,
                ref IntPtr InterfaceHandle);

        // Retrieve information about the physical device.
        [DllImport("winusb.dll",
            EntryPoint = "WinUsb_QueryDeviceInformation",
            SetLastError = true)]
        public static extern bool WinUsb_QueryDeviceInformation(IntPtr InterfaceHandle,
            UInt32 InformationType,
            ref UInt32 BufferLength,
            ref byte Buffer);

        // Retrieve the settings for a device interface.
        [DllImport("winusb.dll",
            EntryPoint = "WinUsb_QueryInterfaceSettings",
            SetLastError = true)]
        public static extern bool WinUsb_QueryInterfaceSettings(IntPtr InterfaceHandle,
            byte AlternateInterfaceNumber,
            ref USB_INTERFACE_DESCRIPTOR UsbAltInterfaceDescriptor);

        // Retrieve information about an endpoint.
        [DllImport("winusb.dll",
            EntryPoint = "WinUsb_QueryPipe", SetLastError = true)]
        public static extern bool WinUsb_QueryPipe(IntPtr InterfaceHandle,
            byte AlternateInterfaceNumber,
            byte PipeIndex,
            ref WINUSB_PIPE_INFORMATION PipeInformation);

        // Read data from a pipe.
        [DllImport("winusb.dll",
            EntryPoint = "WinUsb_ReadPipe",
            SetLastError = true)]
        public static extern bool WinUsb_ReadPipe(IntPtr InterfaceHandle,
            byte PipeID,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 2)]byte[] Buffer,
            UInt32 BufferLength,
            ref UInt32 LengthTransferred,
            IntPtr Overlapped);

        /// <summary>
        /// Overlapped form of the same export, picked by C# from the IntPtr, int and ref
        /// NativeOverlapped argument types. If it returns false with a pending status, the read
        /// goes on after the call returns. Both the buffer and the overlapped structure must then
        /// stay at fixed addresses until WinUsb_GetOverlappedResult reports completion.
        /// </summary>
        [DllImport("winusb.dll", EntryPoint = "WinUsb_ReadPipe", SetLastError = true)]
        public static extern bool WinUsb_ReadPipe(IntPtr InterfaceHandle, byte PipeID, IntPtr Buffer, int BufferLength, ref int LengthTransferred, [In, Out]ref NativeOverlapped Overlapped);

        #region Continuous Reader Functions

        /// <summary>
        /// ValueLength arrives by value and is passed to the native call by ref, so the length
        /// winusb.dll writes back is discarded. Value is a single byte, so this wrapper suits only
        /// one-byte policies, with a ValueLength of 1.
        /// </summary>
        public static bool WinUsb_GetPipePolicy(IntPtr InterfaceHandle, byte PipeID, UInt32 PolicyType, UInt32 ValueLength, out Byte Value)
        {
            return WinUsb_GetPipePolicyNative(InterfaceHandle, PipeID, PolicyType, ref ValueLength, out Value);
        }

        [DllImport("winusb.dll", EntryPoint = "WinUsb_GetPipePolicy", SetLastError = true)]
        private static extern bool WinUsb_GetPipePolicyNative(IntPtr InterfaceHandle, byte PipeID, UInt32 PolicyType, ref UInt32 ValueLength, out Byte Value);

        /// <summary>
        /// Byte overload for one-byte policies: winusb.dll reads ValueLength bytes from the ref, so
        /// pass 1.
        /// </summary>
        [DllImport("winusb.dll", EntryPoint = "WinUsb_SetPipePolicy", SetLastError = true)]
        public static extern bool WinUsb_SetPipePolicy(IntPtr InterfaceHandle, byte PipeID, UInt32 PolicyType, UInt32 ValueLength, ref Byte Value);

		/// <summary>
		/// Same export bound again with a ref UInt32 for four-byte policies, so pass a ValueLength
		/// of 4. C# chooses between the two overloads by the type of the last argument.
		/// </summary>
		[DllImport("winusb.dll", EntryPoint = "WinUsb_SetPipePolicy", SetLastError = true)]
		public static extern bool WinUsb_SetPipePolicy(IntPtr InterfaceHandle, byte PipeID, UInt32 PolicyType, UInt32 ValueLength, ref UInt32 Value);
		
		#endregion
		
		// Transmit data to a USB device.
        [DllImport("winusb.dll", EntryPoint = "WinUsb_WritePipe", SetLastError = true)]
        public static extern bool WinUsb_WritePipe(IntPtr InterfaceHandle,
            byte PipeID,
            [MarshalAs(UnmanagedType.LPArray, 
                ArraySubType = UnmanagedType.U1, SizeParamIndex = 2)]byte[] Buffer,
            UInt32 BufferLength,
            ref UInt32 LengthTransferred,
            IntPtr Overlapped);

        // Retrieve the results of an overlapped operation.
        [DllImport("winusb.dll",
            EntryPoint = "WinUsb_GetOverlappedResult",
            SetLastError = true)]
        public static extern bool WinUsb_GetOverlappedResult(IntPtr InterfaceHandle,
            [In] ref NativeOverlapped lpOverlapped,
            out UInt32 lpNumberOfBytesTransferred, bool bWait);

        // Abort outstanding transfers on this pipe.
        [DllImport("winusb.dll",
            EntryPoint = "WinUsb_AbortPipe",
            SetLastError = true)]
        public static extern bool WinUsb_AbortPipe(IntPtr InterfaceHandle,
            byte PipeID);

        // Reset the data toggle and clear the stall condition on a pipe.
        [DllImport("winusb.dll",
            EntryPoint = "WinUsb_ResetPipe",
            SetLastError = true)]
        public static extern bool WinUsb_ResetPipe(IntPtr InterfaceHandle,
            byte PipeID);

        #endregion
    }
}
