/*
 * Holds what the USB device and accessory wrappers share: the USB manager, the permission pending
 * intent and a background read loop. The loop calls the subclass's ReadPacket and hands each
 * packet to OnDataReceived.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Hardware.Usb;

namespace SolraFen.USB.Droid
{
	/// <summary>
	/// What the Android USB device and accessory share: the USB manager, the permission request and the read loop.
	/// </summary>
	public abstract class UsbInterfaceAndroid
	{
		protected UsbManager m_UsbManager = (UsbManager)Application.Context.GetSystemService(Context.UsbService);
		private CancellationTokenSource m_ReadLoopCancellation;

		public event Action<byte[]> OnDataReceived;

		/// <summary>Reads one packet; null when none came in time.</summary>
		protected abstract byte[] ReadPacket();

		public Task<byte[]> ReadAsync()
		{
			// Reads one packet on the thread pool, separately from the read loop.
			return Task.Run(ReadPacket);
		}

		protected PendingIntent CreatePermissionIntent()
		{
			// The intent is mutable so the system can add the permission-granted extra, and its
			// action is the one UsbReceiverAndroid listens for.
			return PendingIntent.GetBroadcast(Application.Context, 0, new Intent(UsbReceiverAndroid.ACTION_USB_PERMISSION), PendingIntentFlags.Mutable);
		}

		protected void StartReadLoop()
		{
			// The thread keeps its own source, so StopReadLoop cancels only the latest loop.
			CancellationTokenSource cancellation = new CancellationTokenSource();
			m_ReadLoopCancellation = cancellation;
			new Thread(() =>
			{
				while (!cancellation.IsCancellationRequested)
				{
					byte[] dataReceived = ReadPacket();
					// A packet read after cancellation is dropped.
					if (dataReceived != null && !cancellation.IsCancellationRequested)
					{
						try
						{
							// Handler exceptions are logged, so the loop keeps running.
							OnDataReceived?.Invoke(dataReceived);
						}
						catch (Exception ex)
						{
							System.Diagnostics.Debug.WriteLine("Exception while executing OnDataReceived. Msg: {0}", ex.Message);
						}
					}
				}
			}) { IsBackground = true }.Start();
		}

		protected void StopReadLoop()
		{
			m_ReadLoopCancellation?.Cancel();
		}
	}
}
