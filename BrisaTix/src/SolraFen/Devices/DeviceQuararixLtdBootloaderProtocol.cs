/*
 * Drives a serial bootloader on a USB device with framed request and reply commands, to read board
 * information and to program new application firmware. Requests are built as C2BL_DataFrame
 * objects and written to the USB interface. Incoming bytes arrive through OnDataReceived and are
 * buffered until they form a valid frame; that frame then completes the TaskCompletionSource the
 * waiting command method created with SetupTaskCompletionSource. Each command method blocks on
 * that task, which a timeout completes with null, and tries up to three times. DeviceDiscovery and
 * FirmwareUpdateTask run these commands in fixed sequences on background tasks, toggle DTR and RTS
 * to enter and leave the bootloader, and report to the page through JavaScript calls, after Open
 * has configured the line and attached the receive handler.
 */
using SolraFen.USB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SolraFen.Devices
{
	/// <summary>
	/// Holds one outstanding request at a time: the completion source, timeout source and receive
	/// buffer are shared by all command methods, so two commands running at once would replace each
	/// other's completion source.
	/// </summary>
	class DeviceQuararixLtdBootloaderProtocol : IDeviceInterface
	{
		/// <summary>
		/// Requests sent to the device begin AA FF and replies from it begin AA 55; OnDataReceived
		/// only completes a wait on the AA 55 form.
		/// </summary>
		const byte SOF1_ToInterface = 0xAA;
		const byte SOF2_ToInterface = 0xFF;
		const byte SOF1_FromInterface = 0xAA;
		const byte SOF2_FromInterface = 0x55;

		/// <summary>
		/// The command code sits in byte 2 of every frame, and a reply echoes the request's code;
		/// each command method counts any other code as a failed try. LastCommandBusy is handled
		/// only by GetApplicationCRCStatus.
		/// </summary>
		private enum PACKET_COMMAND : byte
		{
			LastCommandBusy = 0x00,
			BootloaderDescriptionString = 0x01,
			EnableFlashProgramming = 0x02,
			EraseFlash = 0x03,
			ProgramApplicationFlashBlock = 0x04,
			ApplicationCRC = 0x05,
			ResetProcessor = 0x06,
			ResetDecryptionCypher = 0x07,
			ApplicationIDData = 0x08,
			ProgramFlashBlock = 0x09,
			ResourceFileInformation = 0x0A,
			CheckSectionCRC = 0x0B
		};

		/// <summary>
		/// Read from the first data byte of an ApplicationCRC reply.
		/// </summary>
		private enum CRC_STATUS : byte
		{
			Fail = 0x00,
			OK = 0x01
		}

		/// <summary>
		/// EraseFlash sends no section byte for Application, and ProgramFlashBlock puts the section
		/// in payload byte 0.
		/// </summary>
		private enum SECTION : byte
		{
			Application = 0x00,
			ResourceFile = 0x01,
			Data = 0x02
		}

		/// <summary>
		/// Sent in payload byte 1 of ProgramFlashBlock.
		/// </summary>
		private enum ADDRESS_TYPE : byte
		{
			Absolute = 0x00,
			Relative = 0x01
		}

		const string EnableFlashProgrammingString = "Please Enable Flash Programming :)";
		/// <summary>
		/// Payload of the EnableFlashProgramming request: the UTF-8 bytes of the constant, rebuilt
		/// on each read.
		/// </summary>
		private byte[] EnableFlashProgrammingBytes { get { return Encoding.UTF8.GetBytes(EnableFlashProgrammingString); } }

		/// <summary>
		/// Maps the USB product name to the UART baud rate the device uses. Names outside the table
		/// are unsupported.
		/// </summary>
		public static class BusReportedDeviceDescription
		{
			public const string ELDERIX_1 = "Elderix_1";
			public const string ELDERIX_2 = "Elderix_2";
			public const string ELDERIX_3 = "Elderix_3";
			public const string ELDERIX_4 = "Elderix_4";
			public const string ELDERIX_5 = "Elderix_5";
			
			public static bool IsSupported(string reportedDeviceDescription)
			{
				if (DEVICE_DESCRIPTION_TO_BAUD_DIC.ContainsKey(reportedDeviceDescription))
					return true;
				Console.WriteLine("BUS_REPORTED_DEVICE_DESCRIPTION.IsSupported(): Error - Unknown device description.");
				return false;
			}
			/// <summary>
			/// Returns -1 for an unknown name, after IsSupported has logged it; the second entry,
			/// for example, gives 115200.
			/// </summary>
			public static int GetBaud(string reportedDeviceDescription)
			{
				if (!IsSupported(reportedDeviceDescription))
					return -1;
				return DEVICE_DESCRIPTION_TO_BAUD_DIC[reportedDeviceDescription];
			}
			static Dictionary<string, int> DEVICE_DESCRIPTION_TO_BAUD_DIC = new Dictionary<string, int>() {
				{ ELDERIX_1, 38400 },
				{ ELDERIX_2, 115200 },
				{ ELDERIX_3, 230400 },
				{ ELDERIX_4, 460800 },
				{ ELDERIX_5, 921600 }
			};
		}

		IUsbInterface m_currentUsbInterface;
		protected IEventManager m_eventManager;
		/// <summary>
		/// Set from the product name in the constructor and applied in Open; it stays 0 if the
		/// constructor returned early.
		/// </summary>
		int m_baudRate;

		/// <summary>
		/// Completion source for the reply to the command in flight. Every
		/// SetupTaskCompletionSource call replaces it, and it is completed with a frame, or with
		/// null on timeout.
		/// </summary>
		TaskCompletionSource<C2BL_DataFrame> m_currentTaskCompletionSource;
		/// <summary>
		/// Cancelled when a reply arrives. The timeout continuation compares itself against this
		/// field to tell whether it still belongs to the current command.
		/// </summary>
		System.Threading.CancellationTokenSource m_TimeoutTaskCancellationSource;
		/// <summary>
		/// Guards the completion source, the timeout source and the receive buffer, which the USB
		/// receive callback, the timeout continuations and the command methods all touch.
		/// </summary>
		object TaskCompletionLock = new object();

		/// <summary>
		/// The while conditions compare before incrementing, so each command makes at most three
		/// attempts.
		/// </summary>
		const int MaxNumberOfRetries = 3;

		/// <summary>
		/// Accumulates received chunks until they form a full frame. It is cleared only when a
		/// frame completes or a wait times out.
		/// </summary>
		byte[] databuffer = new byte[1500];
		int databufferlength = 0;
		C2BL_DataFrame currentReceiveFrame = new C2BL_DataFrame(null);



		/// <summary>
		/// Filled by DeviceDiscovery; FirmwareUpdateTask reads it for the board id to persist.
		/// </summary>
		C2_BlBoardInfo BoardInfo = null;

		public bool IsAttachedThroughAXHUB { get; }

		/// <summary>
		/// Takes the baud rate from the Android USB product name. When the interface is not an
		/// Android device, or the name is unknown, it logs and returns, leaving m_baudRate at 0 but
		/// keeping the interface and event manager.
		/// </summary>
		public DeviceQuararixLtdBootloaderProtocol(IUsbInterface usbinterface, IEventManager eventManager, bool isAttachedThroughAxHub = false)
		{
			IsAttachedThroughAXHUB = isAttachedThroughAxHub;
			m_currentUsbInterface = usbinterface;
			m_eventManager = eventManager;
			string reportedDeviceDescription;
			if (m_currentUsbInterface is IUsbDeviceAndroid androidDevice)
			{
				reportedDeviceDescription = androidDevice.ProductName;
			}
			else
			{
				Console.WriteLine("DeviceQuararixLtdBootloaderProtocol(): Error Initializing - Interface is not of type IUsbDeviceAndroid!");
				return;
			}
			if (!BusReportedDeviceDescription.IsSupported(reportedDeviceDescription))
			{
				Console.WriteLine("DeviceQuararixLtdBootloaderProtocol(): Error Initializing - Reported device bus description is unknown");
				return;
			}
			m_baudRate = BusReportedDeviceDescription.GetBaud(reportedDeviceDescription);
		}

		const string LAST_C2_DEVICE_IN_UPDATE_KEY = "LC2DU";
		/// <summary>
		/// Board id of the last device an update started on. It is kept in the app's persisted
		/// properties and is null until first set.
		/// </summary>
		public string LastC2DeviceInUpdateTask
		{
			get
			{
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(LAST_C2_DEVICE_IN_UPDATE_KEY))
					return (string)Xamarin.Forms.Application.Current.Properties[LAST_C2_DEVICE_IN_UPDATE_KEY];
				return null;
			}
			set
			{
				Xamarin.Forms.Application.Current.Properties[LAST_C2_DEVICE_IN_UPDATE_KEY] = value;
				// Saving is started but not awaited.
				Xamarin.Forms.Application.Current.SavePropertiesAsync();
			}
		}

		const string PREVIOUS_C2_UPDATE_SUCCESS_STATUS = "PC2USS";
		/// <summary>
		/// Defaults to true when never stored. FirmwareUpdateTask stores false at the start and
		/// true only after the CRC check passes, so an update that never reaches that point reads
		/// back false.
		/// </summary>
		public bool PreviousUpdateStatusSuccess
		{
			get
			{
				if (Xamarin.Forms.Application.Current.Properties.ContainsKey(PREVIOUS_C2_UPDATE_SUCCESS_STATUS))
					return (bool)Xamarin.Forms.Application.Current.Properties[PREVIOUS_C2_UPDATE_SUCCESS_STATUS];
				return true;
			}
			set
			{
				Xamarin.Forms.Application.Current.Properties[PREVIOUS_C2_UPDATE_SUCCESS_STATUS] = value;
				Xamarin.Forms.Application.Current.SavePropertiesAsync();
			}
		}

		/// <summary>
		/// Parses the application id reply: bytes 0 to 57 as UTF-8 text, byte 58 as the major
		/// version and byte 59 as the minor version. Input under 60 bytes logs and leaves the three
		/// properties at null and 0.
		/// </summary>
		public class ApplicationIDData
		{
			public string ApplicationDescriptionString { get; }
			public byte ApplicationMajorVersion { get; }
			public byte ApplicationMinorVersion { get; }
			public ApplicationIDData(byte[] data)
			{
				if (data.Length < 60)
				{
					Console.Error.WriteLine("ApplicationIDData(): Data length is too small!");
					return;
				}
				ApplicationDescriptionString = System.Text.Encoding.UTF8.GetString(data, 0, 58);
				ApplicationMajorVersion = data[58];
				ApplicationMinorVersion = data[59];
			}
		}
		/// <summary>
		/// Combines the four discovery replies and derives display strings from them.
		/// </summary>
		class C2_BlBoardInfo
		{
			/// <summary>
			/// Board id is the first prefix-plus-digits run in the application description, e.g.
			/// "STK12" inside a longer string.
			/// </summary>
			static Regex rx_boardId = new Regex(@"(ADP|STK|INF|CAN)(\d+)");
			/// <summary>
			/// Boot version is the first dotted number run in the bootloader description, e.g.
			/// "1.2.3" from "v1.2.3"; \d* also lets it start with a dot, as in ".5".
			/// </summary>
			static Regex rx_bootversion = new Regex(@"(\d*\.\d+)+");
			public string BoardId
			{
				get
				{
					if (AppIdData != null && AppIdData.ApplicationDescriptionString != null)
					{
						Match match = rx_boardId.Match(AppIdData.ApplicationDescriptionString);
						if (match.Success)
							return match.Value;
					}
					return null;
				}
			}
			public string BootVersion
			{
				get
				{
					if (AppIdData != null && BootloaderDescription != null)
					{
						Match match = rx_bootversion.Match(BootloaderDescription);
						if (match.Success)
							return match.Value;
					}
					return null;
				}
			}
			public string ApplicationVersion
			{
				get
				{
					// 0xFF in either byte means no version. Otherwise it is the major version
					// followed by the minor version padded to two digits, so major 3 and minor 5
					// give "305".
					if (AppIdData != null && AppIdData.ApplicationMajorVersion != 0xFF && AppIdData.ApplicationMinorVersion != 0xFF)
						return $"{AppIdData.ApplicationMajorVersion}{AppIdData.ApplicationMinorVersion.ToString().PadLeft(2, '0')}";
					return null;
				}
			}
			public string BootloaderDescription { get; }
			public ApplicationIDData AppIdData { get; }
			public CRC_STATUS CrcStatus { get; }
			public string ResourceFileInfo { get; }

			public C2_BlBoardInfo(string BootloaderDescription, ApplicationIDData AppIdData, CRC_STATUS CrcStatus, string ResourceFileInfo)
			{
				this.BootloaderDescription = BootloaderDescription;
				this.AppIdData = AppIdData;
				this.CrcStatus = CrcStatus;
				this.ResourceFileInfo = ResourceFileInfo;
			}
		}

		/// <summary>
		/// Views a frame laid out as SOF1, SOF2, command, data length high byte, data length low
		/// byte, data, then checksum. A frame is always 6 bytes longer than its data.
		/// </summary>
		class C2BL_DataFrame
		{
			private ArraySegment<byte> _FrameBufferSegment = new ArraySegment<byte>();
			public ArraySegment<byte> FrameBufferSegment
			{
				get
				{
					return _FrameBufferSegment;
				}
				set
				{
					_FrameBufferSegment = value;
					// Data starts after the 5 header bytes and stops before the checksum, so a
					// 9-byte frame has a 3-byte data segment at index 5. Frames under 6 bytes
					// leave DataSegment unset.
					if (_FrameBufferSegment != null && _FrameBufferSegment.Count >= 6)
						DataSegment = new ArraySegment<byte>(_FrameBufferSegment.Array, 5, _FrameBufferSegment.Count - 6);
				}
			}
			public IList<byte> FrameBuffer
			{
				get
				{
					return _FrameBufferSegment;
				}
			}
			public ArraySegment<byte> DataSegment { get; private set; }
			public IList<byte> Data
			{
				get
				{
					return DataSegment;
				}
			}
			public PACKET_COMMAND Command
			{
				get
				{
					return (PACKET_COMMAND)FrameBuffer[2];
				}
			}
			public ushort DataLength
			{
				get
				{
					// Big-endian 16-bit length from bytes 3 and 4; 0x01 0x08 gives 264.
					return (ushort)((FrameBuffer[3] << 8) + FrameBuffer[4]);
				}
			}

			/// <summary>
			/// Wraps an existing array without copying it; a null array leaves the segment empty.
			/// </summary>
			public C2BL_DataFrame(byte[] Data)
			{
				if (Data != null)
					FrameBufferSegment = new ArraySegment<byte>(Data);
			}

			/// <summary>
			/// Builds an outgoing frame. A request with 3 data bytes, for example, gets a 9-byte
			/// buffer with length bytes 00 03 and a checksum over indices 2 to 7.
			/// </summary>
			public C2BL_DataFrame(PACKET_COMMAND Command, byte[] Data, bool ToInterface = true)
			{
				ushort dataLength = (ushort)((Data == null) ? 0 : Data.Length);
				// 5 header bytes plus 1 checksum byte.
				ushort frameLength = (ushort)(5 + 1);
				frameLength += dataLength;
				FrameBufferSegment = new ArraySegment<byte>(new byte[frameLength]);
				
				if (ToInterface)
				{
					FrameBuffer[0] = SOF1_ToInterface;
					FrameBuffer[1] = SOF2_ToInterface;
				}
				else
				{
					FrameBuffer[0] = SOF1_FromInterface;
					FrameBuffer[1] = SOF2_FromInterface;
				}
				FrameBuffer[2] = (byte)Command;
				FrameBuffer[3] = (byte)((dataLength >> 8) & 0xFF);
				FrameBuffer[4] = (byte)(dataLength & 0xFF);
				if (dataLength > 0)
					Buffer.BlockCopy(Data, 0, FrameBufferSegment.Array, 5 + FrameBufferSegment.Offset, dataLength);
				// The checksum covers the command, both length bytes and the data (3 + dataLength
				// bytes from index 2) and goes in the last byte.
				FrameBuffer[FrameBufferSegment.Count - 1] = CalculateChecksum(FrameBufferSegment.Array, 2 + FrameBufferSegment.Offset, 3 + dataLength);
			}

			/// <summary>
			/// Adds the bytes into a byte, so the sum wraps modulo 256; 0xF0 + 0x20 gives 0x10. A
			/// negative Length uses Data.Length as the count.
			/// </summary>
			private byte CalculateChecksum(byte[] Data, int Start = 0, int Length = -1)
			{
				byte checksum = 0;
				if (Length < 0)
					Length = Data.Length;
				for (int i = Start; i < Start + Length; i++)
				{
					checksum += Data[i];
				}
				return checksum;
			}
			/// <summary>
			/// Recomputes over the same span the builder used: from index 2 through the byte before
			/// the checksum.
			/// </summary>
			private bool IsCrcOK()
			{
				byte frameCheckSum = FrameBuffer[FrameBuffer.Count - 1];
				byte calculatedCheckSum = CalculateChecksum(FrameBufferSegment.Array, 2 + FrameBufferSegment.Offset, FrameBuffer.Count - 3);

				return frameCheckSum == calculatedCheckSum;
			}
			/// <summary>
			/// Checks in order: presence, at least 6 bytes, a known SOF pair, a declared length
			/// matching the buffer, then the checksum. With onlyDisplayErrorsForCompleteFrames
			/// true, the too-short and length-mismatch cases stay silent, since OnDataReceived
			/// meets them on every partial frame. SOF and checksum errors are always logged.
			/// </summary>
			public bool DataFrameIsOK(bool onlyDisplayErrorsForCompleteFrames = false)
			{
				if (FrameBufferSegment == null)
					return false;
				if (FrameBufferSegment.Count < 6)
				{
					if (!onlyDisplayErrorsForCompleteFrames)
						Console.WriteLine("DataFrameIsOK(): Error - Frame length is too short!");
					return false;
				}
				if (!IsToInterface() && !IsFromInterface())
				{
					Console.WriteLine("DataFrameIsOK(): Error - SOF bytes are invalid!");
					return false;
				}
				if (DataLength + 6 != FrameBufferSegment.Count)
				{
					if (!onlyDisplayErrorsForCompleteFrames)
						Console.WriteLine("DataFrameIsOK(): Error - Formatted DataLength field does not match!");
					return false;
				}
				if (!IsCrcOK())
				{
					Console.WriteLine("DataFrameIsOK(): Error - CRC is bad!");
					return false;
				}
				return true;
			}
			public bool IsToInterface()
			{
				if (FrameBuffer[0] == SOF1_ToInterface && FrameBuffer[1] == SOF2_ToInterface)
					return true;
				return false;
			}
			public bool IsFromInterface()
			{
				if (FrameBuffer[0] == SOF1_FromInterface && FrameBuffer[1] == SOF2_FromInterface)
					return true;
				return false;
			}
		}

		/// <summary>
		/// Ends the current wait. It clears the receive buffer, stops the timeout and completes the
		/// waiting command with the frame, or with null when called from a timeout. TrySetResult
		/// turns a second completion into a no-op.
		/// </summary>
		private void HandleCompletedDataFrame(C2BL_DataFrame dataFrame)
		{
			lock (TaskCompletionLock)
			{
				databufferlength = 0;
				m_TimeoutTaskCancellationSource?.Cancel();
				m_currentTaskCompletionSource?.TrySetResult(dataFrame);
			}
		}
		/// <summary>
		/// Must run before the request is written, so a reply that arrives at once finds a fresh
		/// completion source rather than the previous command's finished one.
		/// </summary>
		private void SetupTaskCompletionSource(int timeout_ms)
		{
			lock (TaskCompletionLock)
			{
				m_currentTaskCompletionSource = new TaskCompletionSource<C2BL_DataFrame>();

				System.Threading.CancellationTokenSource timeoutSource = m_TimeoutTaskCancellationSource = new System.Threading.CancellationTokenSource();
				// The continuation runs both on expiry and on cancellation. Only an expiry that
				// still belongs to the current command completes the wait with null.
				Task.Delay(timeout_ms, timeoutSource.Token).ContinueWith((Task delayTask) =>
				{
					lock (TaskCompletionLock)
					{
						// Only the current command's timeout may clear its source or complete it
						timeoutSource.Dispose();
						if (m_TimeoutTaskCancellationSource != timeoutSource)
							return;
						// Cleared before HandleCompletedDataFrame runs, so its Cancel call does
						// not reach the source just disposed.
						m_TimeoutTaskCancellationSource = null;
						if (!delayTask.IsCanceled)
						{
							HandleCompletedDataFrame(null);
						}
					}
				});
			}
		}

		/// <summary>
		/// Requests the bootloader description and decodes all data bytes as UTF-8. Returns null
		/// once three tries have failed through a timeout, a wrong command or empty data.
		/// </summary>
		private string GetBootloaderDescriptionString()
		{
			C2BL_DataFrame sendFrame = new C2BL_DataFrame(PACKET_COMMAND.BootloaderDescriptionString, null);
			C2BL_DataFrame receiveFrame = null;
			int numberOfTries = 0;
			bool success = false;
			while (numberOfTries++ < MaxNumberOfRetries && !success)
			{
				receiveFrame = null;
				SetupTaskCompletionSource(500); // timeout of 500 ms
				m_currentUsbInterface.WriteAsync(sendFrame.FrameBuffer.ToArray());  // Send the request information packet...

				// And setup the task to wait for a completion event...
				receiveFrame = m_currentTaskCompletionSource.Task.Result;

				// Null means the 500 ms timeout fired before a valid reply arrived.
				if (receiveFrame == null)
				{
					m_eventManager.OnDebugOutput("GetBootloaderDescriptionString(): Failed to receive data frame.");
					continue;
				}
				if (receiveFrame.Command != PACKET_COMMAND.BootloaderDescriptionString)
				{
					m_eventManager.OnDebugOutput(string.Format("GetBootloaderDescriptionString(): Data frame with incorrect command received: {0}", receiveFrame.Command));
					continue;
				}
				if (receiveFrame.DataSegment.Count < 1)
				{
					m_eventManager.OnDebugOutput("GetBootloaderDescriptionString(): Data length is too small.");
					continue;
				}
				success = true;
			}
			if (success)
			{
				m_eventManager.OnDebugOutput("GetBootloaderDescriptionString(): Success!");
				byte length = (byte)receiveFrame.DataSegment.Count;
				return Encoding.UTF8.GetString(receiveFrame.DataSegment.Array, receiveFrame.DataSegment.Offset, length);
			}
			return null;
		}
		/// <summary>
		/// Same request and retry pattern. A reply needs at least 60 data bytes to pass, which
		/// ApplicationIDData then splits into text and version bytes.
		/// </summary>
		private ApplicationIDData GetApplicationIDData()
		{
			C2BL_DataFrame sendFrame = new C2BL_DataFrame(PACKET_COMMAND.ApplicationIDData, null);
			C2BL_DataFrame receiveFrame = null;
			int numberOfTries = 0;
			bool success = false;
			while (numberOfTries++ < MaxNumberOfRetries && !success)
			{
				receiveFrame = null;
				SetupTaskCompletionSource(500); // timeout of 500 ms
				m_currentUsbInterface.WriteAsync(sendFrame.FrameBuffer.ToArray());  // Send the request information packet...

				// And setup the task to wait for a completion event...
				receiveFrame = m_currentTaskCompletionSource.Task.Result;

				if (receiveFrame == null)
				{
					m_eventManager.OnDebugOutput("GetApplicationIDData(): Failed to receive data frame.");
					continue;
				}
				if (receiveFrame.Command != PACKET_COMMAND.ApplicationIDData)
				{
					m_eventManager.OnDebugOutput(string.Format("GetApplicationIDData(): Data frame with incorrect command received: {0}", receiveFrame.Command));
					continue;
				}
				if (receiveFrame.DataSegment.Count < 60)
				{
					m_eventManager.OnDebugOutput("GetApplicationIDData(): Data length is too small.");
					continue;
				}
				success = true;
			}
			if (success)
			{
				m_eventManager.OnDebugOutput("GetApplicationIDData(): Success!");
				return new ApplicationIDData(receiveFrame.Data.ToArray());
			}
			return null;
		}
		/// <summary>
		/// Asks for the application CRC result, waiting up to 1 second per try, and returns Fail
		/// once the tries run out.
		/// </summary>
		private CRC_STATUS GetApplicationCRCStatus()
		{
			C2BL_DataFrame sendFrame = new C2BL_DataFrame(PACKET_COMMAND.ApplicationCRC, null);
			C2BL_DataFrame receiveFrame = null;
			int numberOfTries = 0;
			bool success = false;
			bool sentCommand = false;
			while (numberOfTries++ < MaxNumberOfRetries && !success)
			{
				receiveFrame = null;
				SetupTaskCompletionSource(1000); // timeout of 1 second
				// After a busy reply the request is not resent; the next pass only waits again for
				// the real answer.
				if (!sentCommand)
					m_currentUsbInterface.WriteAsync(sendFrame.FrameBuffer.ToArray());  // Send the request information packet...
				sentCommand = false;

				// And setup the task to wait for a completion event...
				receiveFrame = m_currentTaskCompletionSource.Task.Result;

				if (receiveFrame == null)
				{
					m_eventManager.OnDebugOutput("GetApplicationCRCStatus(): Failed to receive data frame.");
					continue;
				}
				if (receiveFrame.Command == PACKET_COMMAND.LastCommandBusy)
				{
					sentCommand = true;
					// A busy reply gives back the try it used, so only timeouts, wrong commands
					// and empty data count toward the three.
					numberOfTries--;
					m_eventManager.OnDebugOutput("GetApplicationCRCStatus(): Last Command Busy.");
					continue;
				}
				if (receiveFrame.Command != PACKET_COMMAND.ApplicationCRC)
				{
					m_eventManager.OnDebugOutput(string.Format("GetApplicationCRCStatus(): Data frame with incorrect command received: {0}", receiveFrame.Command));
					continue;
				}
				if (receiveFrame.DataSegment.Count < 1)
				{
					m_eventManager.OnDebugOutput("GetApplicationCRCStatus(): Data length is too small.");
					continue;
				}
				success = true;
			}
			if (success)
			{
				m_eventManager.OnDebugOutput("GetApplicationCRCStatus(): Success!");
				// The first data byte is the status: 0x01 is OK and 0x00 is Fail.
				return (CRC_STATUS)receiveFrame.Data[0];
			}
			return CRC_STATUS.Fail;
		}
		private string GetResourceFileInformation()
		{
			C2BL_DataFrame sendFrame = new C2BL_DataFrame(PACKET_COMMAND.ResourceFileInformation, null);
			C2BL_DataFrame receiveFrame = null;
			int numberOfTries = 0;
			bool success = false;
			while (numberOfTries++ < MaxNumberOfRetries && !success)
			{
				receiveFrame = null;
				SetupTaskCompletionSource(500); // timeout of 500 ms
				m_currentUsbInterface.WriteAsync(sendFrame.FrameBuffer.ToArray());  // Send the request information packet...

				// And setup the task to wait for a completion event...
				receiveFrame = m_currentTaskCompletionSource.Task.Result;

				if (receiveFrame == null)
				{
					m_eventManager.OnDebugOutput("GetResourceFileInformation(): Failed to receive data frame.");
					continue;
				}
				if (receiveFrame.Command != PACKET_COMMAND.ResourceFileInformation)
				{
					m_eventManager.OnDebugOutput(string.Format("GetResourceFileInformation(): Data frame with incorrect command received: {0}", receiveFrame.Command));
					continue;
				}
				if (receiveFrame.DataSegment.Count < 1)
				{
					m_eventManager.OnDebugOutput("GetResourceFileInformation(): Data length is too small.");
					continue;
				}
				success = true;
			}
			if (success)
			{
				m_eventManager.OnDebugOutput("GetResourceFileInformation(): Success!");
				// Decodes every data byte except the last, so 5 data bytes give a 4-byte string.
				byte length = (byte)(receiveFrame.DataSegment.Count - 1);
				return Encoding.UTF8.GetString(receiveFrame.DataSegment.Array, receiveFrame.DataSegment.Offset, length);
			}
			return null;
		}
		/// <summary>
		/// Sends the fixed unlock string. Any reply carrying the EnableFlashProgramming command
		/// counts as success; its data is not read.
		/// </summary>
		private bool EnableFlashProgramming()
		{
			C2BL_DataFrame sendFrame = new C2BL_DataFrame(PACKET_COMMAND.EnableFlashProgramming, EnableFlashProgrammingBytes);
			C2BL_DataFrame receiveFrame = null;
			int numberOfTries = 0;
			bool success = false;
			while (numberOfTries++ < MaxNumberOfRetries && !success)
			{
				receiveFrame = null;
				SetupTaskCompletionSource(500); // timeout of 500 ms
				m_currentUsbInterface.WriteAsync(sendFrame.FrameBuffer.ToArray());  // Send the request information packet...

				// And setup the task to wait for a completion event...
				receiveFrame = m_currentTaskCompletionSource.Task.Result;

				if (receiveFrame == null)
				{
					m_eventManager.OnDebugOutput("GetResourceFileInformation(): Failed to receive data frame.");
					continue;
				}
				if (receiveFrame.Command != PACKET_COMMAND.EnableFlashProgramming)
				{
					m_eventManager.OnDebugOutput("GetResourceFileInformation(): Data frame with incorrect command received.");
					continue;
				}
				success = true;
			}
			if (success)
			{
				m_eventManager.OnDebugOutput("EnableFlashProgramming(): Success!");
				return true;
			}
			return false;
		}
		/// <summary>
		/// The default Application section sends no payload, and other sections send one byte with
		/// the section value. Each try waits up to 15 seconds.
		/// </summary>
		private bool EraseFlash(SECTION section = SECTION.Application)
		{
			C2BL_DataFrame sendFrame = new C2BL_DataFrame(PACKET_COMMAND.EraseFlash, (section == SECTION.Application) ? null : new byte[] { (byte)section });
			C2BL_DataFrame receiveFrame = null;
			int numberOfTries = 0;
			bool success = false;
			while (numberOfTries++ < MaxNumberOfRetries && !success)
			{
				receiveFrame = null;
				SetupTaskCompletionSource(15000); // timeout of 15 seconds
				m_currentUsbInterface.WriteAsync(sendFrame.FrameBuffer.ToArray());  // Send the request information packet...

				// And setup the task to wait for a completion event...
				receiveFrame = m_currentTaskCompletionSource.Task.Result;

				if (receiveFrame == null)
				{
					m_eventManager.OnDebugOutput("EraseFlash(): Failed to receive data frame.");
					continue;
				}
				if (receiveFrame.Command != PACKET_COMMAND.EraseFlash)
				{
					m_eventManager.OnDebugOutput("EraseFlash(): Data frame with incorrect command received.");
					continue;
				}
				success = true;
			}
			if (success)
			{
				m_eventManager.OnDebugOutput("EraseFlash(): Success!");
				return true;
			}
			return false;
		}
		/// <summary>
		/// Must succeed before FirmwareUpdateTask sends the first block; only the echoed command is
		/// checked.
		/// </summary>
		private bool ResetDecryptionCypher()
		{
			C2BL_DataFrame sendFrame = new C2BL_DataFrame(PACKET_COMMAND.ResetDecryptionCypher, null);
			C2BL_DataFrame receiveFrame = null;
			int numberOfTries = 0;
			bool success = false;
			while (numberOfTries++ < MaxNumberOfRetries && !success)
			{
				receiveFrame = null;
				SetupTaskCompletionSource(500); // timeout of 500 ms
				m_currentUsbInterface.WriteAsync(sendFrame.FrameBuffer.ToArray());  // Send the request information packet...

				// And setup the task to wait for a completion event...
				receiveFrame = m_currentTaskCompletionSource.Task.Result;

				if (receiveFrame == null)
				{
					m_eventManager.OnDebugOutput("ResetDecryptionCypher(): Failed to receive data frame.");
					continue;
				}
				if (receiveFrame.Command != PACKET_COMMAND.ResetDecryptionCypher)
				{
					m_eventManager.OnDebugOutput("ResetDecryptionCypher(): Data frame with incorrect command received.");
					continue;
				}
				success = true;
			}
			if (success)
			{
				m_eventManager.OnDebugOutput("ResetDecryptionCypher(): Success!");
				return true;
			}
			return false;
		}
		/// <summary>
		/// The payload is the block address and the block size, each as 4 bytes big-endian,
		/// followed by the data; address 0x00012300 becomes 00 01 23 00. With 256 data bytes the
		/// payload is 264 bytes and the frame 270.
		/// </summary>
		private bool ProgramApplicationFlashBlock(UInt32 blockAddress, UInt32 blockSize, byte[] dataToFlash)
		{
			byte[] packetAndData = new byte[dataToFlash.Length + 8];
			packetAndData[0] = (byte)((blockAddress >> 24) & 0xFF);
			packetAndData[1] = (byte)((blockAddress >> 16) & 0xFF);
			packetAndData[2] = (byte)((blockAddress >> 8) & 0xFF);
			packetAndData[3] = (byte)((blockAddress >> 0) & 0xFF);
			packetAndData[4] = (byte)((blockSize >> 24) & 0xFF);
			packetAndData[5] = (byte)((blockSize >> 16) & 0xFF);
			packetAndData[6] = (byte)((blockSize >> 8) & 0xFF);
			packetAndData[7] = (byte)((blockSize >> 0) & 0xFF);
			Buffer.BlockCopy(dataToFlash, 0, packetAndData, 8, dataToFlash.Length);
			
			C2BL_DataFrame sendFrame = new C2BL_DataFrame(PACKET_COMMAND.ProgramApplicationFlashBlock, packetAndData);
			C2BL_DataFrame receiveFrame = null;
			int numberOfTries = 0;
			bool success = false;
			while (numberOfTries++ < MaxNumberOfRetries && !success)
			{
				receiveFrame = null;
				SetupTaskCompletionSource(1 * 1000); // timeout of 1 second
				// Unlike the other commands, this one blocks until the write finishes before
				// waiting for the reply.
				_ = m_currentUsbInterface.WriteAsync(sendFrame.FrameBuffer.ToArray()).Result;  // Send the request information packet...

				// And setup the task to wait for a completion event...
				receiveFrame = m_currentTaskCompletionSource.Task.Result;

				if (receiveFrame == null)
				{
					m_eventManager.OnDebugOutput("ProgramApplicationFlashBlock(): Failed to receive data frame.");
					continue;
				}
				if (receiveFrame.Command != PACKET_COMMAND.ProgramApplicationFlashBlock)
				{
					m_eventManager.OnDebugOutput("ProgramApplicationFlashBlock(): Data frame with incorrect command received.");
					continue;
				}
				success = true;
			}
			if (success)
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Same layout as ProgramApplicationFlashBlock, with a section byte and an address type
		/// byte in front, giving a 10-byte header. An Application section is logged but still sent.
		/// </summary>
		private bool ProgramFlashBlock(SECTION section, ADDRESS_TYPE addressType, UInt32 blockAddress, UInt32 blockSize, byte[] dataToFlash)
		{
			if (section == SECTION.Application)
				m_eventManager.OnDebugOutput("ProgramFlashBlock() Error - SECTION.Application is not a valid option for this command.");
			byte[] packetAndData = new byte[dataToFlash.Length + 10];
			packetAndData[0] = (byte)section;
			packetAndData[1] = (byte)addressType;
			packetAndData[2] = (byte)((blockAddress >> 24) & 0xFF);
			packetAndData[3] = (byte)((blockAddress >> 16) & 0xFF);
			packetAndData[4] = (byte)((blockAddress >> 8) & 0xFF);
			packetAndData[5] = (byte)((blockAddress >> 0) & 0xFF);
			packetAndData[6] = (byte)((blockSize >> 24) & 0xFF);
			packetAndData[7] = (byte)((blockSize >> 16) & 0xFF);
			packetAndData[8] = (byte)((blockSize >> 8) & 0xFF);
			packetAndData[9] = (byte)((blockSize >> 0) & 0xFF);
			Buffer.BlockCopy(dataToFlash, 0, packetAndData, 10, dataToFlash.Length);

			C2BL_DataFrame sendFrame = new C2BL_DataFrame(PACKET_COMMAND.ProgramFlashBlock, packetAndData);
			C2BL_DataFrame receiveFrame = null;
			int numberOfTries = 0;
			bool success = false;
			while (numberOfTries++ < MaxNumberOfRetries && !success)
			{
				receiveFrame = null;
				SetupTaskCompletionSource(1 * 1000); // timeout of 1 second
				m_currentUsbInterface.WriteAsync(sendFrame.FrameBuffer.ToArray());  // Send the request information packet...

				// And setup the task to wait for a completion event...
				receiveFrame = m_currentTaskCompletionSource.Task.Result;

				if (receiveFrame == null)
				{
					m_eventManager.OnDebugOutput("ProgramFlashBlock(): Failed to receive data frame.");
					continue;
				}
				if (receiveFrame.Command != PACKET_COMMAND.ProgramFlashBlock)
				{
					m_eventManager.OnDebugOutput("ProgramFlashBlock(): Data frame with incorrect command received.");
					continue;
				}
				success = true;
			}
			if (success)
			{
				m_eventManager.OnDebugOutput("ProgramFlashBlock(): Success!");
				return true;
			}
			return false;
		}
		/// <summary>
		/// Returns true right after starting the write. There is no reply to wait for, so no
		/// completion source is set up.
		/// </summary>
		private bool ResetProcessor()
		{
			C2BL_DataFrame sendFrame = new C2BL_DataFrame(PACKET_COMMAND.ResetProcessor, null);
			// This command doesn't send a response...
			m_currentUsbInterface.WriteAsync(sendFrame.FrameBuffer.ToArray());  // Send the request information packet...
			return true;
		}

		/// <summary>
		/// Treats the given bytes as an existing frame and returns a copy of them, unchanged.
		/// </summary>
		public byte[] WrapPacket(byte[] packet)
		{
			C2BL_DataFrame frame = new C2BL_DataFrame(packet);
			return frame.FrameBuffer.ToArray();
		}

		/// <summary>
		/// Returns a copy of the bytes between the 5-byte header and the checksum.
		/// </summary>
		public byte[] UnwrapPacket(byte[] packet)
		{
			C2BL_DataFrame frame = new C2BL_DataFrame(packet);
			return frame.Data.ToArray();
		}

		/// <summary>
		/// Runs the full frame check, logging short-frame and length-mismatch errors too.
		/// </summary>
		public bool IsPacketValid(byte[] packet)
		{
			C2BL_DataFrame frame = new C2BL_DataFrame(packet);
			return frame.DataFrameIsOK(false);
		}

		public bool IsUnwrappedPacketValid(byte[] packet)
		{
			C2BL_DataFrame frame = new C2BL_DataFrame(packet);
			return frame.DataFrameIsOK(false);
		}

		/// <summary>
		/// Builds a frame from the command code and the payload; the frame's length field comes
		/// from the length of payloadData.
		/// </summary>
		public byte[] CreateCommandPacket(byte command, byte length, byte[] payloadData)
		{
			var frame = new C2BL_DataFrame((PACKET_COMMAND)command, payloadData);
			return frame.FrameBuffer.ToArray();
		}

		/// <summary>
		/// USB receive callback. It appends each chunk to databuffer and re-parses the whole
		/// buffer, so a frame split across chunks completes on the chunk that finishes it. For
		/// example, a 9-byte reply arriving as 4 + 5 bytes fails the length check silently after
		/// the first chunk and completes after the second.
		/// </summary>
		public void OnDataReceived(byte[] receivePacket)
		{
			lock (TaskCompletionLock)
			{
				Buffer.BlockCopy(receivePacket, 0, databuffer, databufferlength, receivePacket.Length);
				databufferlength += receivePacket.Length;

				currentReceiveFrame = new C2BL_DataFrame(databuffer.Take(databufferlength).ToArray());

				// Only the AA 55 reply form completes a wait; an AA FF frame in the buffer stays
				// there.
				if (currentReceiveFrame.IsFromInterface() && currentReceiveFrame.DataFrameIsOK(true))
				{
					HandleCompletedDataFrame(currentReceiveFrame);
				}
			}
		}

		#region Firmware Update

		/// <summary>
		/// Parses a firmware image. It checks the FLASHFILE signature, finds the FRAMEHDR marker,
		/// reads the start address and upload size after it, then hands out fixed-size blocks of
		/// the bytes that follow.
		/// </summary>
		class C2BL_FirmwareUpdateFile
		{
			byte[] buffer;
			const string CONST_FLASHFILE = "FLASHFILE";
			const string CONST_FRAMEHDR = "FRAMEHDR";
			const string CONST_SETINDHDR = "SETINHDR";
			UInt32 StartAddress = 0;

			public C2BL_FirmwareUpdateFile(byte[] firmwareFile, UInt32 _blockSize = 0x100)
			{
				for (int i = 0; i < CONST_FLASHFILE.Length; i++)
				{
					if (firmwareFile[i] != CONST_FLASHFILE[i])
					{
						throw new System.IO.InvalidDataException("DeviceQuararixLtdBootloaderProtocol.FirmwareUpdateFile Invalid File.");
					}
				}
				int frameHdrIndex = 0;
				bool success = false;
				// Walks the file keeping a count of the marker characters matched so far; a
				// mismatch resets the count to 0. frameHdrIndex ends on the marker's last
				// character.
				for (int fileInd = 0, ind = 0; fileInd < firmwareFile.Length; fileInd++)
				{
					if (firmwareFile[fileInd] == CONST_FRAMEHDR[ind])
						ind++;
					else
						ind = 0;
					if (ind == CONST_FRAMEHDR.Length)
					{
						frameHdrIndex = fileInd;
						success = true;
						break;
					}
				}
				if (!success)
				{
					throw new System.IO.InvalidDataException("DeviceQuararixLtdBootloaderProtocol.FirmwareUpdateFile Invalid File 2.");
				}
				// Skips two bytes after the marker. With the marker ending at index 100, the start
				// address comes big-endian from 103 to 106, the upload size from 107 to 110, and
				// the data begins at 111.
				StartAddress += ((UInt32)firmwareFile[frameHdrIndex + 3]) << 24;
				StartAddress += ((UInt32)firmwareFile[frameHdrIndex + 4]) << 16;
				StartAddress += ((UInt32)firmwareFile[frameHdrIndex + 5]) << 8;
				StartAddress += ((UInt32)firmwareFile[frameHdrIndex + 6]) << 0;
				UploadSize += ((UInt32)firmwareFile[frameHdrIndex + 7]) << 24;
				UploadSize += ((UInt32)firmwareFile[frameHdrIndex + 8]) << 16;
				UploadSize += ((UInt32)firmwareFile[frameHdrIndex + 9]) << 8;
				UploadSize += ((UInt32)firmwareFile[frameHdrIndex + 10]) << 0;

				DataStartIndex = (UInt32)frameHdrIndex + 11;

				CurrentBlock = 0;
				BlockSize = _blockSize;
				buffer = firmwareFile;

				// Rounds up so a partial last block is still sent; 1000 bytes in 256-byte blocks
				// give 4 blocks.
				BlockCount = (int)Math.Ceiling((decimal)UploadSize / BlockSize);
			}
			/// <summary>
			/// Field initializers run before the constructor body, so the += steps above start from
			/// 0.
			/// </summary>
			UInt32 UploadSize = 0;
			UInt32 DataStartIndex = 0;
			public UInt32 BlockSize { get; }
			public int BlockCount { get; }
			public UInt32 CurrentAddress
			{
				get
				{
					// Block 2 of 256-byte blocks from start address 0x8000, for example, is at
					// 0x8200.
					return CurrentBlock * BlockSize + StartAddress;
				}
			}
			public UInt32 CurrentBlock { get; private set; }

			/// <summary>
			/// Advances, then returns false once the block index reaches BlockCount, which ends the
			/// send loop.
			/// </summary>
			public bool IncrementBlock()
			{
				CurrentBlock = CurrentBlock + 1;
				if (CurrentBlock >= BlockCount)
					return false;
				return true;
			}
			public byte[] BlockData
			{
				get
				{
					// Always BlockSize long, and a short last block is padded with zeros. Block 3
					// of a 1000-byte upload copies 232 bytes and leaves 24 zero bytes. If the file
					// is too short for the block, every byte stays zero.
					byte[] result = new byte[BlockSize];
					UInt32 length = Math.Min(BlockSize, UploadSize - CurrentBlock * BlockSize);
					if (buffer.Length >= CurrentBlock * BlockSize + DataStartIndex + length)
					{
						Buffer.BlockCopy(buffer, (int)(CurrentBlock * BlockSize + DataStartIndex), result, 0, (int)length);
					}
					return result;
				}
			}
		}
		/// <summary>
		/// Set by the firmwareFile command and read by FirmwareUpdateTask.
		/// </summary>
		C2BL_FirmwareUpdateFile m_FirmwareUpdateFile = null;

		/// <summary>
		/// Dispatches string commands. startFirmwareUpdate starts the update without awaiting it,
		/// and the two ASWC commands do nothing here.
		/// </summary>
		public void InvokeWriteToUSB(string cmd, byte[] buffer)
		{
			switch (cmd)
			{
				case "firmwareFile":
					// A file that is not valid is not kept, nor the one before it
					m_FirmwareUpdateFile = null;
					m_FirmwareUpdateFile = new C2BL_FirmwareUpdateFile(buffer);
					break;
				case "startFirmwareUpdate":
					_ = FirmwareUpdateTask();
					break;
				case "deviceDiscovery":
					DeviceDiscovery();
					break;
				case "requestAswcInfo":
				case "writeASWC":
					break;
				default:
					break;
			}
		}
		/// <summary>
		/// Returns at once if the interface is closed, and otherwise queries the device on a
		/// background task. Through an AXHUB it only reports a placeholder board with zero versions
		/// and the boot version of any earlier BoardInfo. Otherwise it enters the bootloader, runs
		/// the four queries in order and stores BoardInfo. It then pushes the stored
		/// previous-update state and the board to the page and resets the processor. Exceptions are
		/// logged, not rethrown.
		/// </summary>
		public void DeviceDiscovery()
		{
			if (!m_currentUsbInterface.IsOpen)
			{
				m_eventManager.OnExecuteJavascript("console.log('Stopping trying to find device information - device is no longer connected and open');");
				return;
			}

			Task.Run(() =>
			{
				try
				{
					if (IsAttachedThroughAXHUB)
					{
						m_eventManager.OnExecuteJavascript("SetBoard({boardId: '', bootVersion: '" + BoardInfo?.BootVersion + "', applicationMajorVersion: '" + 0 + "', applicationMinorVersion: '" + 0 + "', isC2Device: 'true'});");
						m_eventManager.OnExecuteJavascript("SetASWCEnabled(false);");
						m_eventManager.OnExecuteJavascript("UsbStateChange('connected', { type: 'device'});");
						return;
					}

					EnterBootloader();
					var descriptionString = GetBootloaderDescriptionString();
					var applicationIDData = GetApplicationIDData();
					var crcStatus = GetApplicationCRCStatus();
					var resourceFileInfo = GetResourceFileInformation();

					BoardInfo = new C2_BlBoardInfo(descriptionString, applicationIDData, crcStatus, resourceFileInfo);

					m_eventManager.OnExecuteJavascript("SetPreviouslyConnectedC2Devices([\"" + LastC2DeviceInUpdateTask + "\"], " + (PreviousUpdateStatusSuccess ? "true" : "false") + ");");

					// Missing id data, or a value of 255, shows as "None"; the minor version is
					// padded to two digits, so 7 becomes "07".
					var majorVersion = BoardInfo.AppIdData == null || BoardInfo.AppIdData.ApplicationMajorVersion == 255 ? "None" : BoardInfo.AppIdData.ApplicationMajorVersion.ToString();
					var minorVersion = BoardInfo.AppIdData == null || BoardInfo.AppIdData.ApplicationMinorVersion == 255 ? "None" : BoardInfo.AppIdData.ApplicationMinorVersion.ToString().PadLeft(2, '0');

					m_eventManager.OnExecuteJavascript("SetBoard({boardId: '" + BoardInfo.BoardId + "', bootVersion: '" + BoardInfo.BootVersion + "', applicationMajorVersion: '" + majorVersion + "', applicationMinorVersion: '" + minorVersion + "', isC2Device: 'true'});");
					m_eventManager.OnExecuteJavascript("SetASWCEnabled(false);");
					m_eventManager.OnExecuteJavascript("UsbStateChange('connected', { type: 'device'});");

					ResetProcessor();
				}
				catch (Exception e)
				{
					m_eventManager.OnDebugOutput("DeviceQuararixLtdBootloaderProtocol.DeviceDiscovery Task threw an exception: " + e.Message);
				}
				return;
			});
		}
		/// <summary>
		/// Enters the bootloader, then enables programming, erases the application, resets the
		/// cypher, sends every block and checks the application CRC. The first failure reports its
		/// C20x code and skips the later steps. Reset and bootloader exit run on every path,
		/// including exceptions, which report C208. A null BoardInfo or m_FirmwareUpdateFile raises
		/// an exception that takes that C208 path.
		/// </summary>
		public Task FirmwareUpdateTask()
		{
			return Task.Run(() =>
			{
				try
				{
					if (BoardInfo.BoardId != null)
						LastC2DeviceInUpdateTask = BoardInfo.BoardId;

					// Stored as false first, so an update that never reaches the success branch
					// leaves a failed status for the next discovery to report.
					PreviousUpdateStatusSuccess = false;
					m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('updateaccepted');");
					int lastPercentComplete = 0;
					EnterBootloader();
					if (!EnableFlashProgramming())
					{
						m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'C201');");
						m_eventManager.OnDebugOutput("Update Failure C2_1: EnableFlashProgramming() Failed");
					}
					else if (!EraseFlash(SECTION.Application))
					{
						m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'C202');");
						m_eventManager.OnDebugOutput("Update Failure C2_2: EraseFlash() Failed");
					}
					else if (!ResetDecryptionCypher())
					{
						m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'C203');");
						m_eventManager.OnDebugOutput("Update Failure C2_3: ResetDecryptionCypher() Failed");
					}
					else
					{
						m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('updating');");
						bool areMoreBlocksToSend = true;
						bool blockFailed = false;
						while (areMoreBlocksToSend)
						{
							bool success = ProgramApplicationFlashBlock(m_FirmwareUpdateFile.CurrentAddress, m_FirmwareUpdateFile.BlockSize, m_FirmwareUpdateFile.BlockData);
							if (!success)
							{
								m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'C204');");
								m_eventManager.OnDebugOutput("Update Failure C2_4: ProgramApplicationFlashBlock() Failed");
								blockFailed = true;
								break;
							}
							// Computed before IncrementBlock, so with 4 blocks the reports are 25,
							// 50 and 75; 0 matches the starting value and is skipped. 100 is sent
							// only after the CRC check.
							int percentComplete = (int)(m_FirmwareUpdateFile.CurrentBlock * 100) / m_FirmwareUpdateFile.BlockCount;
							if (lastPercentComplete != percentComplete)
							{
								m_eventManager.OnExecuteJavascript($"HandleFirmwareProgress({percentComplete});");
								m_eventManager.OnDebugOutput($"### REPORTING UPDATE PERCENT {percentComplete}%");
								lastPercentComplete = percentComplete;
							}
							areMoreBlocksToSend = m_FirmwareUpdateFile.IncrementBlock();
							if (areMoreBlocksToSend)
								Task.Delay(1).Wait();
						}
						if (!blockFailed)
						{
							if (GetApplicationCRCStatus() != CRC_STATUS.OK)
							{
								m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'C205');");
								m_eventManager.OnDebugOutput("Update Failure C2_5: ProgramApplicationFlashBlock() Failed");
							}
							else
							{
								PreviousUpdateStatusSuccess = true;
								m_eventManager.OnExecuteJavascript("HandleFirmwareProgress(100);");
								m_eventManager.OnDebugOutput("###### FIRMWARE UPDATE COMPLETE!");
							}
						}
					}

					ResetProcessor();
					ExitBootloader();

				}
				catch (Exception e)
				{
					m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'C208');");
					m_eventManager.OnDebugOutput("DeviceQuararixLtdBootloaderProtocol.FirmwareUpdateTask Task threw an exception: " + e.Message);
					ResetProcessor();
					ExitBootloader();
				}
				return;
			});
		}
		#endregion

		#region IDeviceInterface Implementation

		/// <summary>
		/// Opens the USB link and configures the CP210x bridge in order: UART on, the baud rate
		/// from the constructor, the default line control, then the modem handshake lines. Returns
		/// false at the first failing step without undoing the earlier ones, and attaches the
		/// receive handler only after all of them succeed.
		/// </summary>
		public bool Open()
		{
			if (!m_currentUsbInterface.Open(m_eventManager))
			{
				m_eventManager.OnDebugOutput("DeviceQuararixLtdBootloaderProtocol.Open(): Error opening connection.");
				return false;
			}
			if (!SiliconLabs_CP210_ControlTransfer.CP210_SetUartEnabled(m_currentUsbInterface, true))
			{
				m_eventManager.OnDebugOutput("DeviceQuararixLtdBootloaderProtocol.Open(): Error setting control transfer UART enabled.");
				return false;
			}
			if (!SiliconLabs_CP210_ControlTransfer.CP210_SetBaudRate(m_currentUsbInterface, m_baudRate))
			{
				m_eventManager.OnDebugOutput("DeviceQuararixLtdBootloaderProtocol.Open(): Error setting control transfer BaudRate.");
				return false;
			}
			if (!SiliconLabs_CP210_ControlTransfer.CP210_ControlTransfer_HostToDevice(m_currentUsbInterface, SiliconLabs_CP210_ControlTransfer.RequestType.SET_LINE_CTL, SiliconLabs_CP210_ControlTransfer.CP210x_LINE_CTL_DEFAULT /* STOP_BIT_1 | PARITY_NONE | BITS_DATA_8 */))
			{
				m_eventManager.OnDebugOutput("DeviceQuararixLtdBootloaderProtocol.Open(): Error setting control transfer Line Control.");
				return false;
			}
			if (!SiliconLabs_CP210_ControlTransfer.CP210_ControlTransfer_HostToDevice(m_currentUsbInterface, SiliconLabs_CP210_ControlTransfer.RequestType.SET_MHS, SiliconLabs_CP210_ControlTransfer.CP210x_MHS_DEFAULT /* deassert DTR and RTS */))
			{
				m_eventManager.OnDebugOutput("DeviceQuararixLtdBootloaderProtocol.Open(): Error setting control transfer Line Control State.");
				return false;
			}
			// Setup RX events.
			m_currentUsbInterface.OnDataReceived += OnDataReceived;
			return true;
		}

		public void Close()
		{
			m_currentUsbInterface.Close();
			// Detaching the handler stops later bytes from reaching the receive buffer.
			m_currentUsbInterface.OnDataReceived -= OnDataReceived;
		}

		#region Debug Hardware Control
		/// <summary>
		/// DTR drives the reset line and RTS the bootloader select. Both are set true, followed by
		/// a 250 ms wait, then reset is set false and a further 1 s passes. The calling thread is
		/// blocked for about 1.25 s.
		/// </summary>
		private bool EnterBootloader()
		{
			// Ensure Reset is disabled and DTR is set high...
			if (!SetResetPin(true) || !SetBootloaderPin(true))
				return false;
			// Wait for 250ms...
			Task.Delay(250).Wait();
			// Activate Reset and wait for processor...
			if (!SetResetPin(false))
				return false;
			// Wait for 1000ms...
			Task.Delay(1000).Wait();

			return true;
		}
		/// <summary>
		/// Waits 1 s, sets reset true with the bootloader line false, waits 250 ms, then sets reset
		/// false, so the processor restarts with the bootloader line cleared.
		/// </summary>
		private bool ExitBootloader()
		{
			// Wait for 1000ms...
			Task.Delay(1000).Wait();
			// Activate Reset...
			if (!SetResetPin(true) || !SetBootloaderPin(false))
				return false;
			Task.Delay(250).Wait();
			// Disable Reset...
			if (!SetResetPin(false))
				return false;
			return true;
		}
		private bool SetResetPin(bool value)
		{
			return SiliconLabs_CP210_ControlTransfer.CP210_SetDTR(m_currentUsbInterface, value);
		}
		private bool SetBootloaderPin(bool value)
		{
			return SiliconLabs_CP210_ControlTransfer.CP210_SetRTS(m_currentUsbInterface, value);
		}
		#endregion
		#endregion
	}
}
