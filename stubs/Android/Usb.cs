// Stand-in for Mono.Android's Android.Hardware.Usb, Android.OS.ParcelFileDescriptor and the
// Java.IO streams an accessory is read through. The USB bus is the stand-in phone's: boards
// (StandIn.Board) plugged in by the host, answered by their reply rules. A permission request
// is answered through the pending intent's broadcast: granted, unless the host said no.
// Only the members that BrisaTix calls.
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using StandIn;

namespace Android.Hardware.Usb
{
    public class UsbManager
    {
        public const string ActionUsbAccessoryAttached = "android.hardware.usb.action.USB_ACCESSORY_ATTACHED";
        public const string ActionUsbAccessoryDetached = "android.hardware.usb.action.USB_ACCESSORY_DETACHED";
        public const string ActionUsbDeviceAttached = "android.hardware.usb.action.USB_DEVICE_ATTACHED";
        public const string ActionUsbDeviceDetached = "android.hardware.usb.action.USB_DEVICE_DETACHED";
        public const string ExtraPermissionGranted = "permission";

        internal static readonly UsbManager Instance = new UsbManager();

        private static readonly List<UsbDevice> s_Devices = new List<UsbDevice>();
        private static readonly List<UsbAccessory> s_Accessories = new List<UsbAccessory>();
        private static readonly HashSet<object> s_Permitted = new HashSet<object>();

        internal static void Reset()
        {
            lock (s_Permitted)
            {
                s_Devices.Clear();
                s_Accessories.Clear();
                s_Permitted.Clear();
            }
        }

        internal static void Attach(UsbDevice device)
        {
            lock (s_Permitted)
            {
                device.Board.SetAttached(true);
                s_Devices.Add(device);
            }
        }

        internal static void Attach(UsbAccessory accessory)
        {
            lock (s_Permitted)
            {
                accessory.Board.SetAttached(true);
                s_Accessories.Add(accessory);
            }
        }

        internal static void Detach(UsbDevice device)
        {
            lock (s_Permitted)
            {
                device.Board.SetAttached(false);
                s_Devices.Remove(device);
                s_Permitted.Remove(device);
            }
        }

        internal static void Detach(UsbAccessory accessory)
        {
            lock (s_Permitted)
            {
                accessory.Board.SetAttached(false);
                s_Accessories.Remove(accessory);
                s_Permitted.Remove(accessory);
            }
        }

        public IDictionary<string, UsbDevice> DeviceList
        {
            get
            {
                lock (s_Permitted)
                {
                    return s_Devices.ToDictionary(device => device.DeviceName);
                }
            }
        }

        public UsbAccessory[] GetAccessoryList()
        {
            lock (s_Permitted)
            {
                return s_Accessories.Count == 0 ? null : s_Accessories.ToArray();
            }
        }

        public bool HasPermission(UsbDevice device) => IsPermitted(device);
        public bool HasPermission(UsbAccessory accessory) => IsPermitted(accessory);
        /// <summary>
        /// No dialog is shown, unlike Android, which asks the user. The answer is posted to the
        /// phone's queue and is granted unless Phone.DenyPermission is set.
        /// </summary>
        public void RequestPermission(UsbDevice device, PendingIntent pi) => AnswerPermission(device, pi);
        public void RequestPermission(UsbAccessory accessory, PendingIntent pi) => AnswerPermission(accessory, pi);

        /// <summary>
        /// The device is opened without a permission check, unlike Android, which throws a
        /// SecurityException for a device the app may not use.
        /// </summary>
        public UsbDeviceConnection OpenDevice(UsbDevice device) => new UsbDeviceConnection(device.Board);

        public Android.OS.ParcelFileDescriptor OpenAccessory(UsbAccessory accessory)
        {
            return new Android.OS.ParcelFileDescriptor(new Java.IO.FileDescriptor(accessory.Board));
        }

        private static bool IsPermitted(object target)
        {
            lock (s_Permitted)
            {
                return s_Permitted.Contains(target);
            }
        }

        private static void AnswerPermission(object target, PendingIntent pi)
        {
            Phone.Post(() =>
            {
                bool granted = !Phone.DenyPermission;
                if (granted)
                {
                    lock (s_Permitted)
                    {
                        s_Permitted.Add(target);
                    }
                }
                // As on Android 12 and later, the answer can't be filled into an immutable intent
                Intent answer = new Intent(pi.Intent.Action);
                Application.Context.SendBroadcast((pi.Flags & PendingIntentFlags.Immutable) != 0 ? answer : answer.PutExtra(ExtraPermissionGranted, granted));
            });
        }
    }

    public class UsbDevice
    {
        private static int s_NextAddress = 1;
        private readonly UsbInterface m_Interface = new UsbInterface();

        public UsbDevice(int vendorId, int productId, string productName, Board board)
        {
            VendorId = vendorId;
            ProductId = productId;
            ProductName = productName;
            Board = board;
            DeviceName = "/dev/bus/usb/001/" + (s_NextAddress++).ToString("D3");
        }

        public Board Board { get; }
        public string DeviceName { get; }
        public int VendorId { get; }
        public int ProductId { get; }
        public string ProductName { get; }
        /// <summary>
        /// The serial number and manufacturer name are always null in this stub.
        /// </summary>
        public string SerialNumber => null;
        public string ManufacturerName => null;
        /// <summary>
        /// There is always one interface, and GetInterface ignores the index, whereas Android
        /// throws for an index out of range. That interface has one bulk IN and one bulk OUT
        /// endpoint with 64-byte packets.
        /// </summary>
        public int InterfaceCount => 1;

        public UsbInterface GetInterface(int index) => m_Interface;
    }

    public class UsbInterface
    {
        private readonly UsbEndpoint[] m_Endpoints = { new UsbEndpoint(UsbAddressing.In), new UsbEndpoint(UsbAddressing.Out) };

        public int EndpointCount => m_Endpoints.Length;

        public UsbEndpoint GetEndpoint(int index) => m_Endpoints[index];
    }

    public class UsbEndpoint
    {
        internal UsbEndpoint(UsbAddressing direction)
        {
            Direction = direction;
        }

        public UsbAddressing Direction { get; }
        public UsbAddressing Type => UsbAddressing.XferBulk;
        public int MaxPacketSize => 64;
    }

    public enum UsbAddressing
    {
        Out = 0,
        XferBulk = 2,
        In = 0x80,
    }

    public class UsbDeviceConnection
    {
        private readonly Board m_Board;
        private bool m_Closed;

        internal UsbDeviceConnection(Board board)
        {
            m_Board = board;
        }

        /// <summary>
        /// Claiming always succeeds here.
        /// </summary>
        public bool ClaimInterface(UsbInterface usbInterface, bool force) => true;

        public int BulkTransfer(UsbEndpoint endpoint, byte[] buffer, int length, int timeout)
        {
            if (m_Closed)
            {
                return -1;
            }
            return endpoint.Direction == UsbAddressing.In ? m_Board.Read(buffer, length, timeout) : m_Board.Write(buffer, length);
        }

        public int ControlTransfer(UsbAddressing requestType, int request, int value, int index, byte[] buffer, int length, int timeout)
        {
            return (m_Closed || !m_Board.Attached) ? -1 : m_Board.ControlTransfer((int)requestType, request, value, index, buffer, length);
        }

        public void Close()
        {
            m_Closed = true;
        }
    }

    public class UsbAccessory
    {
        public UsbAccessory(string manufacturer, string model, Board board)
        {
            Manufacturer = manufacturer;
            Model = model;
            Board = board;
        }

        internal Board Board { get; }
        public string Manufacturer { get; }
        public string Model { get; }
        /// <summary>
        /// The serial is always null in this stub.
        /// </summary>
        public string Serial => null;
    }
}

namespace Android.OS
{
    public class ParcelFileDescriptor
    {
        internal ParcelFileDescriptor(Java.IO.FileDescriptor fileDescriptor)
        {
            FileDescriptor = fileDescriptor;
        }

        public Java.IO.FileDescriptor FileDescriptor { get; }

        public void Close()
        {
            FileDescriptor.Closed = true;
        }
    }
}

namespace Java.IO
{
    public class FileDescriptor
    {
        internal FileDescriptor(Board board)
        {
            Board = board;
        }

        internal Board Board { get; }
        internal bool Closed { get; set; }
    }

    public class FileInputStream
    {
        private readonly FileDescriptor m_FileDescriptor;

        public FileInputStream(FileDescriptor fileDescriptor)
        {
            m_FileDescriptor = fileDescriptor;
        }

        /// <summary>Blocks until a packet comes in; -1 once the descriptor is closed or the accessory pulled out.</summary>
        public int Read(byte[] buffer)
        {
            while (!m_FileDescriptor.Closed && m_FileDescriptor.Board.Attached)
            {
                int length = m_FileDescriptor.Board.Read(buffer, buffer.Length, 100);
                if (length > 0)
                {
                    return length;
                }
            }
            return -1;
        }
    }

    public class FileOutputStream
    {
        private readonly FileDescriptor m_FileDescriptor;

        public FileOutputStream(FileDescriptor fileDescriptor)
        {
            m_FileDescriptor = fileDescriptor;
        }

        public void Write(byte[] buffer)
        {
            if (m_FileDescriptor.Closed || m_FileDescriptor.Board.Write(buffer, buffer.Length) < 0)
            {
                throw new IOException();
            }
        }
    }

    public class IOException : System.Exception
    {
    }
}
