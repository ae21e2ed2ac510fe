/*
 * Wraps one Android USB device for the SolraFen USB layer and talks to it over bulk endpoints. The
 * dependency-service instance lists the attached devices, each wrapped in its own instance. When
 * permission is missing, Open asks for it and returns false. Otherwise it opens a connection,
 * claims every interface, keeps the bulk endpoints and starts the base class's read loop, which
 * then polls the IN endpoint with a short timeout. Writes and control transfers report success as
 * a bool.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Hardware.Usb;
using SolraFen.USB;
using SolraFen.USB.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(UsbDeviceAndroid))]
namespace SolraFen.USB.Droid
{
	/// <summary>
	/// One Android USB device, read and written through its bulk endpoints.
	/// </summary>
	public class UsbDeviceAndroid : UsbInterfaceAndroid, IUsbDeviceAndroid
	{
		/// <summary>
		/// This timeout, in milliseconds, applies to every bulk and control transfer, so an idle
		/// read loop comes back to its cancellation check this often.
		/// </summary>
		private const int TRANSFER_TIMEOUT = 100;

		private UsbDevice m_Device;
		private UsbDeviceConnection m_Connection;
		private UsbEndpoint m_EndpointIn;
		private UsbEndpoint m_EndpointOut;

		public UsbDeviceAndroid()
		{
		}

		public UsbDeviceAndroid(UsbDevice device)
		{
			m_Device = device;
		}

		public int VendorId => m_Device.VendorId;
		public int ProductId => m_Device.ProductId;
		public string SerialNumber => m_Device.SerialNumber;
		public string ProductName => m_Device.ProductName;
		public string ManufacturerName => m_Device.ManufacturerName;
		public bool IsOpen => m_Connection != null;

		public List<IUsbDeviceAndroid> GetAttachedDevices()
		{
			return m_UsbManager.DeviceList.Values.Select(device => (IUsbDeviceAndroid)new UsbDeviceAndroid(device)).ToList();
		}

		public bool Open(IEventManager eventManager)
		{
			if (IsOpen)
			{
				return true;
			}
			if (!m_UsbManager.HasPermission(m_Device))
			{
				eventManager.OnUserPermissionRequested();
				m_UsbManager.RequestPermission(m_Device, CreatePermissionIntent());
				return false;
			}

			m_Connection = m_UsbManager.OpenDevice(m_Device);
			for (int i = 0; i < m_Device.InterfaceCount; i++)
			{
				UsbInterface usbInterface = m_Device.GetInterface(i);
				// Passing true for force lets Android detach a kernel driver bound to the
				// interface.
				m_Connection.ClaimInterface(usbInterface, true);
				for (int j = 0; j < usbInterface.EndpointCount; j++)
				{
					UsbEndpoint endpoint = usbInterface.GetEndpoint(j);
					// Each later bulk endpoint overwrites the earlier one, so with two bulk IN
					// endpoints the last one found is used. Non-bulk endpoints are skipped.
					if (endpoint.Type == UsbAddressing.XferBulk)
					{
						if (endpoint.Direction == UsbAddressing.In)
						{
							m_EndpointIn = endpoint;
						}
						else
						{
							m_EndpointOut = endpoint;
						}
					}
				}
			}
			StartReadLoop();
			return true;
		}

		public void Close()
		{
			StopReadLoop();
			m_Connection?.Close();
			m_Connection = null;
		}

		protected override byte[] ReadPacket()
		{
			// The connection is read once, so a Close on another thread can't null it between the
			// check and the transfer.
			UsbDeviceConnection connection = m_Connection;
			byte[] buffer = new byte[m_EndpointIn.MaxPacketSize];
			// BulkTransfer gives the byte count, or a negative value on error or timeout. No
			// connection counts as -1.
			int length = (connection == null) ? -1 : connection.BulkTransfer(m_EndpointIn, buffer, buffer.Length, TRANSFER_TIMEOUT);
			return (length > 0) ? buffer.Take(length).ToArray() : null;
		}

		public Task<bool> WriteAsync(byte[] data)
		{
			UsbDeviceConnection connection = m_Connection;
			return Task.Run(() => connection != null && connection.BulkTransfer(m_EndpointOut, data, data.Length, TRANSFER_TIMEOUT) >= 0);
		}

		public bool ControlTransfer(byte requestType, int request, int value, int index, byte[] buffer, int length)
		{
			UsbDeviceConnection connection = m_Connection;
			// The byte is cast to the binding's enum without changing its value, so 0x40 stays
			// 0x40. Any non-negative count counts as success.
			return connection != null && connection.ControlTransfer((UsbAddressing)requestType, request, value, index, buffer, length, TRANSFER_TIMEOUT) >= 0;
		}
	}
}
