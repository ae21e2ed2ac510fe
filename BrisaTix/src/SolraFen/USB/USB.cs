/*
 * Holds three USB helpers. The CP210 extension methods turn serial settings into host-to-device
 * control transfers, sent through the Android device interface with index 0. UsbInterfaces
 * collects the attached interfaces for the current platform and passes event subscriptions to the
 * platform's USB service, both found through DependencyService. UsbWrapper wraps another
 * interface: opening it starts a background loop that reads repeatedly and raises OnDataReceived
 * with each non-null result, and closing it cancels that loop before closing the wrapped
 * interface.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Threading;
using System.Threading.Tasks;
using SolraFen.Common;
using Newtonsoft.Json.Linq;

namespace SolraFen.USB
{
    public static class SiliconLabs_CP210_ControlTransfer
    {
        public const int CP210x_REQTYPE_HOST2DEVICE = 0x41;
        public const int CP210x_REQTYPE_DEVICE2HOST = 0xC1;
        public const int CP210x_IFC_ENABLE = 0x00;
        public const int CP210x_SET_BAUDDIV = 0x01;
        public const int CP210x_SET_LINE_CTL = 0x03;
        public const int CP210x_GET_LINE_CTL = 0x04;
        public const int CP210x_SET_MHS = 0x07;
        public const int CP210x_SET_BAUDRATE = 0x1E;
        public const int CP210x_SET_FLOW = 0x13;
        public const int CP210x_SET_XON = 0x09;
        public const int CP210x_SET_XOFF = 0x0A;
        public const int CP210x_SET_CHARS = 0x19;
        public const int CP210x_GET_MDMSTS = 0x08;
        public const int CP210x_GET_COMM_STATUS = 0x10;
        public const int CP210x_MHS_RTS_ON = 0x0202;
        public const int CP210x_MHS_RTS_OFF = 0x0200;
        public const int CP210x_MHS_DTR_ON = 0x0101;
        public const int CP210x_MHS_DTR_OFF = 0x0100;
        public const int CP210x_UART_ENABLE = 0x0001;
        public const int CP210x_UART_DISABLE = 0x0000;
        public const int CP210x_LINE_CTL_DEFAULT = (0x0800);
        public const int CP210x_MHS_DEFAULT = (0x0000);
        public const int CP210x_MHS_DTR = 0x01;
        public const int CP210x_MHS_RTS = 0x10;
        public const int CP210x_MHS_ALL = 0x11;
        public const int CP210x_XON = 0x00;
        public const int CP210x_XOFF = 0x00;

        /// <summary>
        /// Aliases two request codes under shorter names; the values are the same as the constants
        /// above.
        /// </summary>
        public static class RequestType
        {
            public const int SET_LINE_CTL = CP210x_SET_LINE_CTL;
            public const int SET_MHS = CP210x_SET_MHS;
        }

        /// <summary>
        /// The enable state is sent in the transfer's value field, with no data stage.
        /// </summary>
        public static bool CP210_SetUartEnabled(this IUsbInterface usbInterface, bool UartEnabled)
        {
            if (UartEnabled)
            {
                return CP210_ControlTransfer_HostToDevice_Internal(usbInterface, CP210x_IFC_ENABLE, CP210x_UART_ENABLE, null);
            }
            else
            {
                return CP210_ControlTransfer_HostToDevice_Internal(usbInterface, CP210x_IFC_ENABLE, CP210x_UART_DISABLE, null);
            }
        }
        /// <summary>
        /// The rate is sent as four little-endian bytes with a value field of 0: 9600, which is
        /// 0x2580, becomes 0x80, 0x25, 0x00, 0x00.
        /// </summary>
        public static bool CP210_SetBaudRate(this IUsbInterface usbInterface, int baudRate)
        {
            byte[] buffer = new byte[] {
                (byte)((baudRate >> 0) & 0x000000FF),
                (byte)((baudRate >> 8) & 0x000000FF),
                (byte)((baudRate >> 16) & 0x000000FF),
                (byte)((baudRate >> 24) & 0x000000FF),
            };
            return CP210_ControlTransfer_HostToDevice_Internal(usbInterface, CP210x_SET_BAUDRATE, 0, buffer);
        }
        public static bool CP210_SetFlowControl(this IUsbInterface usbInterface, int flowControl)
        {
            return false;
        }
        public static bool CP210_SetDataBits(this IUsbInterface usbInterface, int dataBits)
        {
            return false;
        }
        public static bool CP210_SetStopBits(this IUsbInterface usbInterface, int stopBits)
        {
            return false;
        }
        public static bool CP210_SetParity(this IUsbInterface usbInterface, int parity)
        {
            return false;
        }
        /// <summary>
        /// The MHS constants are sent as the value field; the ON and OFF values differ only in
        /// their low byte.
        /// </summary>
        public static bool CP210_SetDTR(this IUsbInterface usbInterface, bool enable)
        {
            if (enable)
            {
                return CP210_ControlTransfer_HostToDevice_Internal(usbInterface, CP210x_SET_MHS, CP210x_MHS_DTR_ON, null);
            }
            else
            {
                return CP210_ControlTransfer_HostToDevice_Internal(usbInterface, CP210x_SET_MHS, CP210x_MHS_DTR_OFF, null);
            }
        }
        public static bool CP210_SetRTS(this IUsbInterface usbInterface, bool enable)
        {
            if (enable)
            {
                return CP210_ControlTransfer_HostToDevice_Internal(usbInterface, CP210x_SET_MHS, CP210x_MHS_RTS_ON, null);
            }
            else
            {
                return CP210_ControlTransfer_HostToDevice_Internal(usbInterface, CP210x_SET_MHS, CP210x_MHS_RTS_OFF, null);
            }
        }
        /// <summary>
        /// Public entry for callers sending any request code. Data defaults to null, which gives a
        /// zero-length transfer.
        /// </summary>
        public static bool CP210_ControlTransfer_HostToDevice(this IUsbInterface usbInterface, int request, int value, byte[] data = null)
        {
            return CP210_ControlTransfer_HostToDevice_Internal(usbInterface, request, value, data);
        }
        private static bool CP210_ControlTransfer_HostToDevice_Internal(IUsbInterface usbInterface, int request, int value, byte[] data)
        {
            // Casts with as, so the interface passed must itself implement IUsbDeviceAndroid. The
            // index is 0 and the length follows the data array, or 0 when there is none.
            return (usbInterface as IUsbDeviceAndroid).ControlTransfer(CP210x_REQTYPE_HOST2DEVICE, request, value, 0, data, data != null ? data.Length : 0);
        }
        /// <summary>
        /// Reads two bytes from the device into a new buffer, which is returned whether or not the
        /// transfer succeeded.
        /// </summary>
        private static byte[] GetLineCtl(IUsbInterface usbInterface)
        {
            byte[] buffer = new byte[2];
            (usbInterface as IUsbDeviceAndroid).ControlTransfer(CP210x_REQTYPE_DEVICE2HOST, CP210x_GET_LINE_CTL, 0, 0, buffer, buffer.Length);
            return buffer;
        }
    }

    public class UsbInterfaces
    {
        /// <summary>
        /// On Android, accessories are listed before devices; on iOS only accessories are gathered;
        /// any other platform gets an empty list.
        /// </summary>
        public static List<IUsbInterface> GetAttachedDevices()
        {
            List<IUsbInterface> usbInterfaces = new List<IUsbInterface>();

            if ("Android" == Device.RuntimePlatform)
            {
                List<IUsbAccessoryAndroid> usbAccessories = DependencyService.Get<IUsbAccessoryAndroid>().GetAttachedAccessories();
                usbInterfaces.AddRange(usbAccessories);

                List<IUsbDeviceAndroid> usbDevices = DependencyService.Get<IUsbDeviceAndroid>().GetAttachedDevices();
                usbInterfaces.AddRange(usbDevices);
            }
            else if ("iOS" == Device.RuntimePlatform)
            {
                List<IUsbAccessoryApple> usbAccessories = DependencyService.Get<IUsbAccessoryApple>().GetAttachedAccessories();
                usbInterfaces.AddRange(usbAccessories);
            }
            return usbInterfaces;
        }
        /// <summary>
        /// Each subscription is passed straight to the platform's USB service; this helper keeps no
        /// record of the handlers.
        /// </summary>
        public static void SubscribeToOnDeviceAttached(Action OnDeviceAttaced)
        {
            DependencyService.Get<IStaticUsbServices>().SubscribeToOnDeviceAttached(OnDeviceAttaced);
        }
        public static void SubscribeToOnDeviceDetached(Action OnDeviceDetached)
        {
            DependencyService.Get<IStaticUsbServices>().SubscribeToOnDeviceDetached(OnDeviceDetached);
        }
        public static void SubscribeToOnPermissionGranted(Action<bool> OnPermissionGranted)
        {
            DependencyService.Get<IStaticUsbServices>().SubscribeToOnPermissionGranted(OnPermissionGranted);
        }
    }

    /// <summary>
    /// Adds a background read loop to another interface, while passing reads, writes and the open
    /// state through to it.
    /// </summary>
    internal class UsbWrapper : IUsbInterface
    {
        public IUsbInterface BaseInterface;
        public event Action<byte[]> OnDataReceived;
        public bool IsOpen
        {
            get
            {
                return BaseInterface.IsOpen;
            }
        }

        /// <summary>
        /// Ids come only from the Android device interface; other wrapped types report 0 for both.
        /// </summary>
        public int VendorId
        {
            get
            {
                return (BaseInterface is IUsbDeviceAndroid) ? ((IUsbDeviceAndroid)BaseInterface).VendorId : 0;
            }
        }
        public int ProductId
        {
            get
            {
                return (BaseInterface is IUsbDeviceAndroid) ? ((IUsbDeviceAndroid)BaseInterface).ProductId : 0;
            }
        }

        public UsbWrapper(IUsbInterface UsbInterface)
        {
            BaseInterface = UsbInterface;
        }
        /// <summary>
        /// The loop is cancelled before the wrapped interface is closed.
        /// </summary>
        public void Close()
        {
            StopReceiveDataTask();
            BaseInterface.Close();
        }
        public bool Open(IEventManager eventManager)
        {
            // The read loop starts only when the wrapped interface opened successfully.
            if (BaseInterface.Open(eventManager))
            {
                StartReceiveDataTask();
                return true;
            }
            else
            {
                return false;
            }
        }

        public Task<byte[]> ReadAsync()
        {
            return BaseInterface.ReadAsync();
        }
        public Task<bool> WriteAsync(byte[] data)
        {
            return BaseInterface.WriteAsync(data);
        }

        /// <summary>
        /// Returns false without sending anything when the wrapped interface is not an Android
        /// device.
        /// </summary>
        public bool ControlTransfer(byte requestType, int request, int value, int index, byte[] buffer, int length)
        {
            if (BaseInterface is IUsbDeviceAndroid)
            {
                return (BaseInterface as IUsbDeviceAndroid).ControlTransfer(requestType, request, value, index, buffer, length);
            }
            return false;
         }
        Task ReceiveDataWorkerTask;
        /// <summary>
        /// Non-null only while a loop is running. StartReceiveDataTask checks it to avoid a second
        /// loop, and StopReceiveDataTask nulls it so a later Open can start a new one.
        /// </summary>
        CancellationTokenSource cts = null;
        private void StartReceiveDataTask()
        {
            if (cts == null)
            {
                cts = new CancellationTokenSource();
                ReceiveDataWorkerTask = ReceiveDataWorker(cts);
            }
        }
        private void StopReceiveDataTask()
        {
            // The source is not disposed here because the worker still reads its token; the worker
            // disposes it after leaving its loop.
            cts?.Cancel();
            cts = null;
        }
        private Task ReceiveDataWorker(CancellationTokenSource source)
        {
            CancellationToken ct = source.Token;
            return Task.Run(async () =>
            {
                // Cancellation is checked only after a read completes. At least one read always
                // happens, and the loop stops only after the read in progress returns.
                do
                {
                    byte[] DataReceived = await this.ReadAsync();
                    // A null read is skipped and the loop reads again.
                    if (DataReceived != null)
                    {
                        try
                        {
                            // Handlers run on this worker thread, not the caller's. An exception
                            // from a handler is logged and the loop continues.
                            OnDataReceived?.Invoke(DataReceived);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine("Exception while executing OnDataReceived. Msg: {0}", ex.Message);
                        }
                    }
                } while (!ct.IsCancellationRequested);
                source.Dispose();
                return;
            });
        }
    }
}
