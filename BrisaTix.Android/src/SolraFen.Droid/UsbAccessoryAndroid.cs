/*
 * Wraps one Android USB accessory for the SolraFen USB layer. The parameterless instance
 * registered with the dependency service lists the attached accessories, each wrapped in its own
 * instance. Without permission, Open asks the user and returns false, and the caller opens again
 * after the permission broadcast. With permission, it opens a file descriptor, makes input and
 * output streams on it and starts the base class's read loop, which calls ReadPacket and raises
 * OnDataReceived. Close stops the loop and closes the descriptor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Hardware.Usb;
using Android.OS;
using Java.IO;
using SolraFen.USB;
using SolraFen.USB.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(UsbAccessoryAndroid))]
namespace SolraFen.USB.Droid
{
	/// <summary>
	/// One Android USB accessory, read and written through its file descriptor's streams.
	/// </summary>
	public class UsbAccessoryAndroid : UsbInterfaceAndroid, IUsbAccessoryAndroid
	{
		private const int READ_BUFFER_SIZE = 16384;

		private UsbAccessory m_Accessory;
		private ParcelFileDescriptor m_FileDescriptor;
		private FileInputStream m_InputStream;
		private FileOutputStream m_OutputStream;

		public UsbAccessoryAndroid()
		{
		}

		public UsbAccessoryAndroid(UsbAccessory accessory)
		{
			m_Accessory = accessory;
		}

		public string Serial => m_Accessory.Serial;
		public string Manufacturer => m_Accessory.Manufacturer;
		public string Model => m_Accessory.Model;
		public bool IsOpen => m_FileDescriptor != null;

		public List<IUsbAccessoryAndroid> GetAttachedAccessories()
		{
			// GetAccessoryList gives null when nothing is attached, and that becomes an empty
			// list.
			UsbAccessory[] accessories = m_UsbManager.GetAccessoryList() ?? new UsbAccessory[0];
			return accessories.Select(accessory => (IUsbAccessoryAndroid)new UsbAccessoryAndroid(accessory)).ToList();
		}

		public bool Open(IEventManager eventManager)
		{
			if (IsOpen)
			{
				return true;
			}
			if (!m_UsbManager.HasPermission(m_Accessory))
			{
				eventManager.OnUserPermissionRequested();
				m_UsbManager.RequestPermission(m_Accessory, CreatePermissionIntent());
				return false;
			}

			m_FileDescriptor = m_UsbManager.OpenAccessory(m_Accessory);
			m_InputStream = new FileInputStream(m_FileDescriptor.FileDescriptor);
			m_OutputStream = new FileOutputStream(m_FileDescriptor.FileDescriptor);
			// The loop starts last because ReadPacket reads from m_InputStream.
			StartReadLoop();
			return true;
		}

		public void Close()
		{
			StopReadLoop();
			m_FileDescriptor?.Close();
			m_FileDescriptor = null;
		}

		protected override byte[] ReadPacket()
		{
			byte[] buffer = new byte[READ_BUFFER_SIZE];
			int length;
			try
			{
				length = m_InputStream.Read(buffer);
			}
			catch (IOException)
			{
				length = -1;
			}
			// A failed read or the end of the stream ends the loop. A read of zero bytes only
			// yields null, and the loop goes on.
			if (length < 0)
			{
				// The accessory is closed or gone: nothing more comes in until it is opened again
				StopReadLoop();
			}
			// The buffer is cut to what was read, so 12 bytes in gives a 12-byte array.
			return (length > 0) ? buffer.Take(length).ToArray() : null;
		}

		public Task<bool> WriteAsync(byte[] data)
		{
			FileOutputStream outputStream = m_OutputStream;
			return Task.Run(() =>
			{
				try
				{
					outputStream.Write(data);
					return true;
				}
				catch (IOException)
				{
					// A failed write gives false rather than an exception.
					return false;
				}
			});
		}
	}
}
