/*
 * Drives a USB-attached board through a small request/response protocol. Commands are framed as
 * SOT, a direction byte, the command, a length, the payload, a checksum and EOT; they pass through
 * overridable wrap/unwrap hooks and are then written to the USB interface. Outgoing requests go
 * through a queue in which only the head runs. Its action is resent on a timer until
 * OnDataReceived recognises a matching reply and completes it, or until its retries run out and it
 * completes as failed. Replies are routed by their command byte and by the shared m_receiverState,
 * which each request sets just before writing. Opening starts a keep-alive timer that keeps asking
 * for identification, and a firmware update chains one queued request per block until the board
 * reports completion.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SolraFen.Boards;
using SolraFen.USB;

namespace SolraFen.Devices {
	abstract class DeviceRenvaVel : IDeviceInterface
	{
		//UART
		protected const byte SOT = 0x01;
		protected const byte EOT = 0x04;
		/// <summary>
		/// Second byte of a framed packet. It marks the direction, and IsUnwrappedPacketValid only
		/// accepts framed replies that carry FROM_BOARD here.
		/// </summary>
		private const byte FROM_PC = 0xf0;
		private const byte FROM_BOARD = 0x0F;
		/// <summary>
		/// Single-byte acknowledgements can arrive without SOT/EOT framing, so they fail
		/// IsUnwrappedPacketValid and are handled in the unframed branch of OnDataReceived.
		/// </summary>
		protected const byte ACK = 65;
		protected const byte FW_ACK = 57;
		protected const byte FW_DONE = 56;

		/// <summary>
		/// Shared by the request senders, which set it just before writing, and by OnDataReceived,
		/// which uses it to decide what an incoming reply means and what to report to the waiting
		/// queue request.
		/// </summary>
		public enum RECEIVER_STATE
		{
			IDLE,
			REQUESTING_DEVICE_INFORMATION,
			DEVICE_INFORMATION_RECEIVED,
			REQUESTING_ASWC_INFORMATION,
			ASWC_INFORMATION_RECEIVED,
			REQUESTING_BEGIN_DATA_UPDATE_TRANSFER,
			BEGIN_DATA_UPDATE_TRANSFER_OK_RECEIVED,
			REQUESTING_DELAY_TRANSFER,
			DELAY_TRANSFER_OK_RECEIVED,
			SEND_FIRMWARE_UPDATE_PACKET,
			FIRMWARE_UPDATE_PACKET_RESPONSE,
			FIRMWARE_UPDATE_PACKET_ACK,
			WAITING_FOR_ACK,
			FIRMWARE_UPDATE_COMPLETE,
		}
		/// <summary>
		/// Values of the third byte of a framed packet; OnDataReceived casts unwrappedPacket[2] to
		/// this type to route replies.
		/// </summary>
		public enum PACKET_COMMAND
		{
			REQUEST_UNIT_IDENTIFICATION = 0x10,
			REQUEST_BOARD_ADDITIONAL_ID_INFORMATION = 0x11,
			BEGIN_DATA_UPDATE_TRANSFER = 0x20,
			BEGIN_DATA_CHIME_UPDATE_TRANSFER = 0x21,
			BEGIN_EXTERNAL_DATA_UPDATE_TRANSFER = 0x22,
			DELAY_TRANSFER = 0x40,
			RETRIEVE_ASWC_INFO = 0xa0,
			WRITE_TO_ASWC = 0xa1,
		};

		/// <summary>
		/// Parses an identification reply into four strings. Fields that are never found stay
		/// empty, except applicationBoardId, which becomes "None" when it is not ASCII.
		/// </summary>
		public class BoardIdClass
		{
			/// <summary>
			/// Scans for tag bytes, each followed by a length byte and that many text bytes. For
			/// example, 0x1a 0x03 'A' 'B' 'C' sets boardId to "ABC": the tag switches the state,
			/// the next byte gives charLen 3, the text is read from i+1, and i += charLen lets the
			/// loop's ++i land just past the text. A 0x1c followed by 0x03 takes that 0x03 as its
			/// length, so the application version is three bytes.
			/// </summary>
			public BoardIdClass(byte[] buffer){
				var state = PARSE_ID_STATE.INIT;
				for(int i = 0; i < buffer.Length; ++i){
					switch(state){
						
						case PARSE_ID_STATE.INIT:
							if(buffer[i] == 0x1a){
								state = PARSE_ID_STATE.BOARD_ID;
							} else if(buffer[i] == 0x1b){
								state = PARSE_ID_STATE.BOOT_VERSION;
							} else if(buffer[i] == 0x1c &&
							          buffer.Length > i+1 &&
							          buffer[i+1] == 0x03){
								state = PARSE_ID_STATE.APPLICATION_VERSION;
							} else if(buffer[i] == 0x1c || buffer[i] == 0x1d){
								state = PARSE_ID_STATE.APPLICATION_BOARD_ID;
							}
							break;
						case PARSE_ID_STATE.BOARD_ID:{
							var charLen = buffer[i];
							boardId = System.Text.Encoding.UTF8.GetString(buffer, i+1, charLen).Trim();
							state = PARSE_ID_STATE.INIT;
							i += charLen;
							break;
						}
						case PARSE_ID_STATE.BOOT_VERSION:{
							var charLen = buffer[i];
							bootVersion = System.Text.Encoding.UTF8.GetString(buffer, i+1, charLen).Trim();
							state = PARSE_ID_STATE.INIT;
							i += charLen;
							break;
						}
						case PARSE_ID_STATE.APPLICATION_VERSION:{
							var charLen = buffer[i];
							applicationVersion = System.Text.Encoding.UTF8.GetString(buffer, i+1, charLen).Trim();
							state = PARSE_ID_STATE.INIT;
							i += charLen;
							break;
						}
						case PARSE_ID_STATE.APPLICATION_BOARD_ID:{
							var charLen = buffer[i];
							applicationBoardId = System.Text.Encoding.UTF8.GetString(buffer, i+1, charLen).Trim();
							// Fallback for replies whose application block holds fixed offsets
							// rather than separate tags. It only fills boot and application
							// versions that no earlier tag has set, and it overwrites the
							// applicationBoardId just read. Which offsets are used depends on
							// whether byte i+9 is zero.
							if (buffer[i+4] == 0 || buffer[i+4] == 255) {
								// Most boards
								if(buffer[i+1] != 0x00){
									if (bootVersion == "" && buffer[i+9] == 0) {
										bootVersion = System.Text.Encoding.UTF8.GetString(buffer, i+1, 3).Trim(); 
									}
									if (applicationVersion == "" && buffer[i+9] == 0) {
										applicationVersion = System.Text.Encoding.UTF8.GetString(buffer, i+6, 3).Trim();
										applicationBoardId = System.Text.Encoding.UTF8.GetString(buffer, i+11, 9).Trim();
									} else if (applicationVersion == "") {
										applicationVersion = System.Text.Encoding.UTF8.GetString(buffer, i+1, 3).Trim();
										applicationBoardId = System.Text.Encoding.UTF8.GetString(buffer, i+6, 9).Trim();
									}
								}
							}
							state = PARSE_ID_STATE.INIT;
							i += charLen;
							break;
						}
					}
				}
					
				// Strips a single trailing NUL left over from fixed-width text before the ASCII
				// check and reformatting.
				applicationVersion = System.Text.RegularExpressions.Regex.Replace(applicationVersion, @"\0$", "");

				if (!IsASCII(applicationVersion)){
					applicationVersion = "";
				}
				// Turns dotted versions into three digits, e.g. "1.5" becomes "150". Only the
				// first and third characters are kept, so "1.52" also becomes "150".
				if (applicationVersion.Length > 2 && applicationVersion[1] == '.') {
					applicationVersion = applicationVersion[0].ToString() + applicationVersion[2].ToString() + "0";
				}

				if(bootVersion.Length > 2 && bootVersion[1] == '.'){
					bootVersion = bootVersion[0].ToString() + bootVersion[2].ToString() + "0";
				}

				// A non-ASCII application board id becomes "None", whereas a non-ASCII application
				// version above becomes empty. OnDataReceived checks both the "None" and the
				// empty-string cases before enabling ASWC.
				if (!IsASCII(applicationBoardId)){
					applicationBoardId = "None";
				}
			}
			enum PARSE_ID_STATE
			{
				INIT,
				BOARD_ID,
				BOOT_VERSION,
				APPLICATION_VERSION,
				APPLICATION_BOARD_ID
			}
			public string boardId = "";
			public string bootVersion = "";
			public string applicationVersion = "";
			public string applicationBoardId = "";
		}
		/// <summary>
		/// Set by the first identification reply after opening, and cleared by Close. The firmware
		/// update reads boardId from it to choose the end-of-file handling and the delays between
		/// blocks.
		/// </summary>
		public BoardIdClass BoardId;
		/// <summary>
		/// Board ids for which the UI is told to enable ASWC, as long as an application version was
		/// parsed.
		/// </summary>
		string[] BOARDS_WITH_SWC = new string[] {
			"CWI257338",
			"CWI257359",
			"CWI257372",
			"CWI257410"
		};
		/// <summary>
		/// Holds the last ASWC block read from the board. While it is non-null, further ASWC
		/// replies are ignored; a successful ASWC write resets it to null so the next read is
		/// accepted.
		/// </summary>
		byte[] aswcValues;

		protected IEventManager m_eventManager;
		protected USB.IUsbInterface m_currentUsbInterface;

		/// <summary>
		/// Splits a firmware image into fixed-size blocks and tracks which block is to be sent
		/// next. The cursor only moves forward, through IncrementBlock.
		/// </summary>
		private class UsbFirmwareUpdateFile
		{
			public UsbFirmwareUpdateFile(byte[] firmwareFile, int _blockSize = 44)
			{
				CurrentBlock = 0;
				blockSize = _blockSize;
				buffer = firmwareFile;
				// Rounds up so a partial tail still gets a block, e.g. 1000 bytes at 44 per block
				// gives 22.7, so 23 blocks. An empty file gives 0 blocks.
				BlockCount = (int)Math.Ceiling((decimal)firmwareFile.Length / blockSize);
			}

			public int BlockCount { get; }
			public int CurrentBlock { get; private set; }

			public void IncrementBlock()
			{
				CurrentBlock++;
			}

			/// <summary>
			/// Always returns a full blockSize array, zero-padded. For the 1000-byte example, block
			/// 22 copies the last 32 bytes from offset 968 and leaves 12 zeros. Past the end of the
			/// file it returns all zeros.
			/// </summary>
			public byte[] GetNextBlock()
			{
				byte[] data = new byte[blockSize];
				if (buffer.Length > CurrentBlock * blockSize)
				{
					System.Buffer.BlockCopy(buffer, CurrentBlock * blockSize, data, 0, Math.Min(blockSize, buffer.Length - CurrentBlock * blockSize));
				}
				return data;
			}

			private byte[] buffer;
			private int blockSize;
		}



		UsbFirmwareUpdateFile m_usbFirmwareUpdateFile;

		protected TaskCompletionSource<RECEIVER_STATE> m_firmwareUpdateState;

		bool FWUpdateInProgress = false;

		/// <summary>
		/// One queued exchange. RequestAction sends (it may be null to only wait), and
		/// CompleteAction is called once with success and the receiver state. The action runs up to
		/// maxNumRetries + 1 times, retryDelay_ms apart.
		/// </summary>
		private class UsbReadRequest
		{
			public int numRetries = 0;
			public int maxNumRetries = 25;
			public int retryDelay_ms = 200;
			public Action RequestAction;
			public Action<bool, object> CompleteAction;
			public bool RequestInProgress = false;
			public bool HasCompleted = false;
			public CancellationTokenSource TimeoutTaskCancellation = null;
		}

		/// <summary>
		/// Only the head request runs. The queue object also serves as the lock for all queue and
		/// retry-timer changes.
		/// </summary>
		private Queue<UsbReadRequest> m_usbReadRequestQueue = new Queue<UsbReadRequest>();

		protected RECEIVER_STATE m_receiverState = RECEIVER_STATE.IDLE;


		// they say 150 ms is the USB connection timeout..
		private int KeepAliveInterval = 150;

		/// <summary>
		/// Keeps two identification replies, prompted by overlapping keep-alive requests, from both
		/// creating BoardId and announcing the connection twice.
		/// </summary>
		private object connectLock = new object();

		/// <summary>
		/// Subscribes to incoming data at once, so replies are handled as soon as the interface is
		/// opened.
		/// </summary>
		protected DeviceRenvaVel(USB.IUsbInterface usbInterface, IEventManager eventManager, bool isAttachedThroughAXHUB = false)
		{
			IsAttachedThroughAXHUB = isAttachedThroughAXHUB;
			m_currentUsbInterface = usbInterface;
			m_eventManager = eventManager;

			m_currentUsbInterface.OnDataReceived += this.OnDataReceived;
		}

		/// <summary>
		/// Block size used when a firmware file is received through InvokeWriteToUSB; subclasses
		/// may override it.
		/// </summary>
		virtual public byte UpdateBlockSize
		{
			get
			{
				return updateBlockSize;
			}
		}
		byte updateBlockSize = 44;

		public bool IsAttachedThroughAXHUB { get; }

		Timer KeepAliveTimer = null;
		protected bool SendKeepAlive = false;

		public bool Open()
		{
			if (m_currentUsbInterface.Open(m_eventManager))
			{
				// Fires first after 50 ms and then every KeepAliveInterval ms. Each tick sends an
				// identification request only while SendKeepAlive is true, which DeviceDiscovery
				// turns on and the ASWC and firmware commands turn off.
				KeepAliveTimer = new Timer(((object state) => {
					if(SendKeepAlive) {
						DiscoverDeviceInformation();
					}
				}), null, 50, KeepAliveInterval);

				return true;
			}
			return false;
		}

		/// <summary>
		/// Drops all pending queue requests without calling their CompleteAction and resets the
		/// receiver state. Clearing BoardId lets the next open parse identification again.
		/// </summary>
		virtual public void Close()
		{
			KeepAliveTimer?.Dispose();
			KeepAliveTimer = null;

			m_currentUsbInterface?.Close();
			lock (m_usbReadRequestQueue)
			{
				m_usbReadRequestQueue.Clear();
			}
			m_receiverState = RECEIVER_STATE.IDLE;

			// Cancel the firmware update task if it is open
			if (FWUpdateInProgress){
				// A firmware update that is still running is reported as failed, since its queued
				// block requests were just discarded.
				m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'CW01');");
			}
			BoardId = null;
		}

		/**
		 * Calculates the checksum required in the command packets by adding up the value of
		 * all of the elements in the input array, and calculating the value that would be needed
		 * to have a checksum equal to 256 (i.e. bit overflow)
		 */
		public byte CalculateCommandChecksum(byte[] input)
		{
			byte sum = 0;

			foreach (var b in input)
			{
				sum += b;
			}
			// The result makes the byte sum of the whole packet zero modulo 256. For
			// BEGIN_DATA_UPDATE_TRANSFER with no payload, 01+F0+20+00+00+04 sums to 277, which
			// wraps to 21 in a byte, so the checksum is 256-21 = 235 (0xEB). When the sum is
			// already 0, 256 casts back to 0.
			return (byte)(256 - sum);
		}

		/// <summary>
		/// Identity hooks that subclasses override to add or remove transport framing around a
		/// command packet.
		/// </summary>
		virtual public byte[] WrapPacket(byte[] packet)
		{
			return packet;
		}
		virtual public byte[] UnwrapPacket(byte[] packet)
		{
			return packet;
		}

		/// <summary>
		/// First-stage filter on raw data: accepts a framed packet (SOT first and an EOT anywhere)
		/// or one starting with any of the single-byte acknowledgement values. Anything else is
		/// retried through BoardASWC framing in OnDataReceived.
		/// </summary>
		virtual public bool IsPacketValid(byte[] packet)
		{
			if ((packet[0] == SOT && Array.IndexOf(packet, EOT) != -1) || 
			    packet[0] == ACK || (packet[0] == FW_ACK) || packet[0] == FW_DONE ||
				IsFwAckValid(packet)) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Recognises the acknowledgement shapes: a leading ACK, FW_ACK FW_ACK ACK, or FW_ACK ACK,
		/// the last only after a partial FW_ACK has moved the state to
		/// FIRMWARE_UPDATE_PACKET_RESPONSE. Later bytes are only read when the first byte is
		/// FW_ACK.
		/// </summary>
		virtual public bool IsFwAckValid(byte[] packet) {
			if (packet[0] == ACK ||
				(packet[0] == FW_ACK && packet[1] == FW_ACK && packet[2] == ACK) ||
				(m_receiverState == RECEIVER_STATE.FIRMWARE_UPDATE_PACKET_RESPONSE &&
				 packet[0] == FW_ACK && packet[1] == ACK)) {
				return true;
			}

			return false;
		}
		virtual public bool IsFwDoneValid(byte[] packet) {
			if(packet[0] == FW_DONE) {
				return true;
			}
			return false;
		}

		/**
		 * Checks if the received data from the board is a valid packet that we can read (we received all of the
		 * data ok, the data is correct, etc.)
		 */
		virtual public bool IsUnwrappedPacketValid(byte[] packet)
		{
			bool isValid = false;

			// Bare acknowledgements fail this because their first byte is not SOT, which sends
			// them to the unframed handling in OnDataReceived.
			if (packet[0] == SOT && packet[1] == FROM_BOARD && Array.IndexOf(packet, EOT) != -1) {
				isValid = true;
			}

			return isValid;
		}

		/// <summary>
		/// Layout: SOT, FROM_PC, command, length, length payload bytes, checksum, EOT. payloadData
		/// must hold at least length bytes.
		/// </summary>
		public byte[] CreateCommandPacket(byte command, byte length, byte[] payloadData)
		{
			List<byte> bytes = new List<byte>();

			bytes.Add(SOT);
			bytes.Add(FROM_PC);
			bytes.Add(command);
			bytes.Add(length);
			for (byte i = 0; i < length; i++)
			{
				bytes.Add(payloadData[i]);
			}

			bytes.Add(0x00); // Checksum char - set to default
			bytes.Add(EOT);

			// The checksum is computed with a zero placeholder in its slot, so the placeholder
			// adds nothing to the sum.
			var checksum = CalculateCommandChecksum(bytes.ToArray());
			// Identification requests carry a fixed checksum byte instead of the computed one.
			if (command == (byte)PACKET_COMMAND.REQUEST_UNIT_IDENTIFICATION) {
				bytes[bytes.Count - 2] = 0x58;
			} else {
				bytes[bytes.Count -2] = checksum;
			}

			return bytes.ToArray();
		}

		/// <summary>
		/// String commands from the UI. "firmwareFile" must arrive before "startFirmwareUpdate",
		/// which reads m_usbFirmwareUpdateFile.
		/// </summary>
		virtual public void InvokeWriteToUSB(string cmd, byte[] buffer)
		{
			switch (cmd)
			{
				case "deviceDiscovery":{
					DeviceDiscovery();
					break;
				} 
				case "requestAswcInfo":
					{
						SendKeepAlive = false;
						// Keep-alive is stopped so identification requests do not overwrite
						// m_receiverState while the ASWC request waits. With 30 retries at 1000
						// ms, the request is sent up to 31 times before failing.
						QueueReadRequest(DiscoverASWCInformation, (bool success, object request_state) =>
						{
							if(!success){
								m_eventManager.OnExecuteJavascript("console.log('###### ASWC INFORMATION COULD NOT BE READ');");
							}
						}, 30, 1000);
						break;
					}
				case "writeASWC":
					{
						byte[] byteArray = BoardASWC.WrapPacket(buffer);
						// Sent directly, not queued; the board's WRITE_TO_ASWC reply is handled in
						// OnDataReceived.
						m_currentUsbInterface.WriteAsync(byteArray);
						break;
					}
				case "firmwareFile":
					m_usbFirmwareUpdateFile = new UsbFirmwareUpdateFile(buffer, UpdateBlockSize);
					break;
				case "startFirmwareUpdate":
					// Runs on the thread pool; the update itself is driven by queue callbacks
					// rather than by awaiting inside this task.
					Task.Run(() => FirmwareUpdateTask());
					break;
			}
		}

		public void QueueReadRequest(Action requestAction, Action<bool, object> completeAction, int maxNumRetries, int retryDelay_ms)
		{
			UsbReadRequest usbRequest = new UsbReadRequest
			{
				RequestAction = requestAction,
				CompleteAction = completeAction,
				maxNumRetries = maxNumRetries,
				retryDelay_ms = retryDelay_ms,
			};
			this.QueueReadRequest(usbRequest);
		}

		/// <summary>
		/// Enqueues and starts the request at once only when it became the sole entry; otherwise it
		/// waits until the requests ahead complete. The lock is reentrant, so a CompleteAction that
		/// queues the next request from inside the queue lock does not deadlock.
		/// </summary>
		private void QueueReadRequest(UsbReadRequest currentReadRequest)
		{
			// Before queueing the request, lock the queue so stuff can't get messed up
			lock (m_usbReadRequestQueue)
			{
				m_usbReadRequestQueue.Enqueue(currentReadRequest);
				if (m_usbReadRequestQueue.Count == 1)
				{
					// If we are the first item that was added to the queue, execute
					// the action now
					CallReadQueueRequestAction(currentReadRequest);
				}
			}
		}

		/// <summary>
		/// Only enables the keep-alive timer, which then sends the identification requests.
		/// </summary>
		virtual public void DeviceDiscovery() {
			SendKeepAlive = true;
		}

		/// <summary>
		/// Each keep-alive tick overwrites m_receiverState with REQUESTING_DEVICE_INFORMATION,
		/// which is why firmware and ASWC work switches keep-alive off first.
		/// </summary>
		protected void DiscoverDeviceInformation()
		{
			// Cancel the request if device is no longer connected/open
			if (!m_currentUsbInterface.IsOpen)
			{
				m_receiverState = RECEIVER_STATE.IDLE;
				m_eventManager.OnExecuteJavascript("console.log('Stopping trying to find device information - device is no longer connected and open');");
				return;
			}

			byte[] data = { 0xa0, 0x01, 0x0F };
			byte[] command = CreateCommandPacket((byte)PACKET_COMMAND.REQUEST_UNIT_IDENTIFICATION, (byte)data.Length, data);
			byte[] packet = WrapPacket(command);
			m_receiverState = RECEIVER_STATE.REQUESTING_DEVICE_INFORMATION;
			m_currentUsbInterface.WriteAsync(packet);
		}

		/// <summary>
		/// Used as a queue action and resent on each retry. It sets REQUESTING_ASWC_INFORMATION so
		/// that OnDataReceived accepts the reply.
		/// </summary>
		void DiscoverASWCInformation()
		{
			// Cancel the request if device is no longer connected/open
			if (!m_currentUsbInterface.IsOpen)
			{
				m_receiverState = RECEIVER_STATE.IDLE;
				m_eventManager.OnExecuteJavascript("console.log('Stopping trying to find ASWC information - device is no longer connected and open');");
				return;
			}

			byte[] data = { 0x10, 0x01, 0x00 };
			byte[] command = CreateCommandPacket((byte)PACKET_COMMAND.RETRIEVE_ASWC_INFO, (byte)data.Length, data);
			byte[] packet = BoardASWC.WrapPacket(command);
			m_eventManager.OnExecuteJavascript("console.log('Requesting ASWC information');");
			m_receiverState = RECEIVER_STATE.REQUESTING_ASWC_INFORMATION;
			m_currentUsbInterface.WriteAsync(packet);
		}

		/// <summary>
		/// Sends a DELAY_TRANSFER command; a DELAY_TRANSFER reply completes the head queue request
		/// with IDLE.
		/// </summary>
		void RequestDelayTransfer()
		{

			// Cancel the request if device is no longer connected/open
			if (!m_currentUsbInterface.IsOpen)
			{
				m_receiverState = RECEIVER_STATE.IDLE;
				m_eventManager.OnExecuteJavascript("console.log('Stopping trying to request data update transfer - device is no longer open');");
				return;
			}

			byte[] data = new byte[0];
			byte[] command = CreateCommandPacket((byte)PACKET_COMMAND.DELAY_TRANSFER, (byte)data.Length, data);
			byte[] packet = WrapPacket(command);
			m_eventManager.OnExecuteJavascript("console.log('Requesting delay transfer');");
			m_receiverState = RECEIVER_STATE.REQUESTING_DELAY_TRANSFER;
			m_currentUsbInterface.WriteAsync(packet);
		}

		/// <summary>
		/// Queue action for step one of the firmware update. The BEGIN_DATA_UPDATE_TRANSFER reply
		/// is accepted only while this state is still set.
		/// </summary>
		void RequestDataUpdateTransfer()
		{
			// Cancel the request if device is no longer connected/open
			if (!m_currentUsbInterface.IsOpen)
			{
				m_receiverState = RECEIVER_STATE.IDLE;
				m_eventManager.OnExecuteJavascript("console.log('Stopping trying to request data update transfer - device is no longer open');");
				return;
			}

			byte[] data = new byte[0];
			byte[] command = CreateCommandPacket((byte)PACKET_COMMAND.BEGIN_DATA_UPDATE_TRANSFER, (byte)data.Length, data);
			byte[] packet = WrapPacket(command);
			m_eventManager.OnExecuteJavascript("console.log('Requesting data update transfer');");
			m_receiverState = RECEIVER_STATE.REQUESTING_BEGIN_DATA_UPDATE_TRANSFER;
			m_currentUsbInterface.WriteAsync(packet);
		}

		/// <summary>
		/// Chains queue requests: it asks for the update option, optionally waits for an ACK, then
		/// sends blocks one per queued request, each block queued from the previous one's
		/// CompleteAction. Locals such as the retry settings and counters are captured by the
		/// closures and shared across all blocks.
		/// </summary>
		async Task FirmwareUpdateTask()
		{
			FWUpdateInProgress = true;

			int lastProgressUpdate = -1;
			int currentProgressUpdate = 0;


			int firmwareUpdateRetryCount = 1;
			int firmwareUpdateRetryTimeout = 2000;
			int ackFailCount = 0;

			DeviceDiscovery();
			SendKeepAlive = false;

			//Notify UI
			m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('updateaccepted');");

			m_eventManager.OnDebugOutput("### 1. OBTAINING UPDATE OPTION");
			m_firmwareUpdateState = new TaskCompletionSource<RECEIVER_STATE>();
			// Sent up to nine times, 1000 ms apart. Any outcome other than
			// BEGIN_DATA_UPDATE_TRANSFER_OK_RECEIVED stops the update with CW02.
			QueueReadRequest(RequestDataUpdateTransfer, (bool success, object receiver_state) =>
			{
				if (!success || (receiver_state == null) || (RECEIVER_STATE)receiver_state != RECEIVER_STATE.BEGIN_DATA_UPDATE_TRANSFER_OK_RECEIVED)
				{
					FWUpdateInProgress = false;
					m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'CW02');");
					m_eventManager.OnDebugOutput("###### FIRMWARE UPDATE FAILED TO RECEIVE UPDATE OPTION");
					m_firmwareUpdateState?.TrySetResult(RECEIVER_STATE.IDLE);
				}
				else
				{
					// ## IF ATTACHED TROUGH AXHUB (CD/C), skip ACK and checks
					if(this is DeviceCDC && IsAttachedThroughAXHUB) {
						firmwareUpdateRetryCount = 4;
						firmwareUpdateRetryTimeout = 200;
						m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('updating');");
						m_eventManager.OnDebugOutput("### 3. BEGINNING TO SEND FIRMWARE PACKETS");
						SendNextFirmwareBlock();
					} else {
						var timeout = 1000;
						if(this is DeviceSerialAdapter) {
							timeout = 5000;
						}
						// A null action only waits: with one retry, it listens for up to two
						// windows (about 2 s, or 10 s for a serial adapter). Blocks start even
						// when no ACK arrives.
						QueueReadRequest(null, (bool success2, object receiver_state2) =>
						{
							if (!success2 || (receiver_state2 == null) || (RECEIVER_STATE)receiver_state2 != RECEIVER_STATE.FIRMWARE_UPDATE_PACKET_ACK)
							{
								m_eventManager.OnDebugOutput("###### DID NOT RECEIVE UPDATE OPTION ACK, BUT THIS IS PROBABLY OK.");
							}
							m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('updating');");
							m_eventManager.OnDebugOutput("### 3. BEGINNING TO SEND FIRMWARE PACKETS");

							SendNextFirmwareBlock();
						}, 1, timeout);
					}

				}
			}, 8, 1000);

			// Queues the current block. The action sends it; the completion decides whether to
			// advance, finish or fail, and queues the next call, so only one block is ever
			// outstanding.
			void SendNextFirmwareBlock()
			{
				QueueReadRequest(async () =>
				{
					m_receiverState = RECEIVER_STATE.SEND_FIRMWARE_UPDATE_PACKET;
					byte[] byteArray = WrapPacket(m_usbFirmwareUpdateFile.GetNextBlock());
					bool writeSuccess = false;
					int attempts = 0;
					// Up to five writes, waiting 100, 200, 300 and 400 ms between failures. After
					// the fifth failure, the update is marked failed.
					while (writeSuccess == false && attempts++ < 5)
					{
						writeSuccess = await m_currentUsbInterface.WriteAsync(byteArray);
						if (!writeSuccess)
						{
							await Task.Delay(100 * attempts);
						}
					}
					if (!writeSuccess)
					{
						FWUpdateInProgress = false;
						m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'CW03');");
						m_eventManager.OnDebugOutput("QueueReadRequest.requestAction Failed to write data!");
					}
				}, async (bool success, object receiver_state) =>
				 {
					 // Added this check to make sure we don't continue when the USB device was closed
					 if (!m_currentUsbInterface.IsOpen || !FWUpdateInProgress)
					 {
						 FWUpdateInProgress = false;
						 m_eventManager.OnDebugOutput("Firmware Update Failure! - Device is not open.");
						 return;
					 }

					 if (success)
					 {
						 // Progress is computed before incrementing, in whole percent; e.g. block
						 // 11 of 23 gives 1100/23 = 47. It is reported only when the value
						 // changes.
						 currentProgressUpdate = (m_usbFirmwareUpdateFile.CurrentBlock * 100) / m_usbFirmwareUpdateFile.BlockCount;
						 RECEIVER_STATE receiverState = (RECEIVER_STATE)receiver_state;

						 switch (receiverState)
						 {
							 case RECEIVER_STATE.FIRMWARE_UPDATE_PACKET_ACK:
								 {
									 ackFailCount = 0;
									 if (lastProgressUpdate != currentProgressUpdate)
									 {
										 m_eventManager.OnExecuteJavascript($"HandleFirmwareProgress({currentProgressUpdate});");
										 m_eventManager.OnDebugOutput($"### REPORTING UPDATE PERCENT {currentProgressUpdate}%");
										 lastProgressUpdate = currentProgressUpdate;
									 }
									 m_usbFirmwareUpdateFile.IncrementBlock();

									// Except for "CWI257348", an ACK for the last block without a
									// FW_DONE reply counts as a failure. The check below then
									// queues no more blocks.
									if(BoardId.boardId != "CWI257348" && m_usbFirmwareUpdateFile.CurrentBlock >= m_usbFirmwareUpdateFile.BlockCount) {
										FWUpdateInProgress = false;
										m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'CW04');");
										m_eventManager.OnDebugOutput($"Update Failure 4: Last block sent without Firmware Update Complete Response");
									}
									break;
								 }
							 case RECEIVER_STATE.FIRMWARE_UPDATE_COMPLETE:
								 {
									 FWUpdateInProgress = false;

									 // Both branches report 100 percent; only the debug text
									 // depends on whether the final block was the current one.
									 if (m_usbFirmwareUpdateFile.CurrentBlock + 1 == m_usbFirmwareUpdateFile.BlockCount)
									 {
										 m_eventManager.OnExecuteJavascript("HandleFirmwareProgress(100);");
										 m_eventManager.OnDebugOutput("###### FIRMWARE UPDATE COMPLETE!");
									 }
									 else
									 {
										 m_eventManager.OnExecuteJavascript("HandleFirmwareProgress(100);");
										 m_eventManager.OnDebugOutput("###### FIRMWARE UPDATE COMPLETE (BUT BEFORE LAST PACKET WAS SENT)!");
									 }
									 return;
								 }
							 default:
								 {
									 FWUpdateInProgress = false;
									 m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'CW05');");
									 m_eventManager.OnDebugOutput($"###### Update failure 3 on block {m_usbFirmwareUpdateFile.CurrentBlock}");
									 return;
								 }
						 }

							// Board-specific pause before queuing the next block: 12 ms for the
							// two listed boards, none for "CWI257343", and 5 ms otherwise.
							if(m_usbFirmwareUpdateFile.CurrentBlock < m_usbFirmwareUpdateFile.BlockCount)
							{
								// DELAY FOR PROBLEMATIC BOARDS - THEY NEED TIME TO WRITE DATA TO EXTERNAL FLASH DRIVE
								// IN ROUND 2 - THIS ONE REQUIRES MORE TIME
								if(BoardId.boardId == "CWI257374" || BoardId.boardId == "CWI257410") {
									await Task.Delay(12);
								} else if(BoardId.boardId != "CWI257343") {
									await Task.Delay(5);
								}

							 // Get the next block
							 SendNextFirmwareBlock();
							 }
					 }
					 else
					 {
						m_eventManager.OnDebugOutput($"###### FAILED TO RECEIVE ACK FOR BLOCK {m_usbFirmwareUpdateFile.CurrentBlock}");
							// The post-increment fails on the fifth consecutive miss (counts 0 to
							// 3 pass). Earlier misses move on to the next block, and any ACK
							// resets the count.
							if (ackFailCount++ > 3)
							{
								FWUpdateInProgress = false;
							 	m_eventManager.OnDebugOutput($"###### FIRMWARE UPDATE FAILED BECAUSE SEVERAL ACK PACKETS HAVE BEEN MISSED {m_usbFirmwareUpdateFile.CurrentBlock}");
							 	m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'CW06');");
							 	m_firmwareUpdateState?.TrySetResult(RECEIVER_STATE.IDLE);
							 	return;
							}
							else
							{
							 // Get the next block
							 m_usbFirmwareUpdateFile.IncrementBlock();
							 SendNextFirmwareBlock();
							}
					 }
				 }, firmwareUpdateRetryCount, firmwareUpdateRetryTimeout);
			}
		}

		/// <summary>
		/// Routes incoming data. Framed replies are dispatched by command, bare acknowledgements by
		/// m_receiverState, and other data is tried as BoardASWC framing. A matching reply
		/// completes the head queue request and the pending m_firmwareUpdateState.
		/// </summary>
		virtual public void OnDataReceived(byte[] receivePacket)
		{
			// We don't want to handle receive callbacks if there isn't a device connected/open
			if (!m_currentUsbInterface.IsOpen)
			{
				return;
			}

			if (IsPacketValid(receivePacket))
			{
				byte[] unwrappedPacket = UnwrapPacket(receivePacket);

				if(IsUnwrappedPacketValid(unwrappedPacket)) {
					PACKET_COMMAND packetCommand = (PACKET_COMMAND)unwrappedPacket[2];
					switch(packetCommand) {
						case PACKET_COMMAND.DELAY_TRANSFER: {
							// Completes the head request with IDLE, whatever state it was waiting
							// for.
							HandleSuccessfulQueueReadRequestFromOnReceive(RECEIVER_STATE.IDLE);
							break;
						}
						case PACKET_COMMAND.REQUEST_UNIT_IDENTIFICATION: {
							// Replies that arrive after another request has changed
							// m_receiverState are not parsed.
							if (m_receiverState == RECEIVER_STATE.REQUESTING_DEVICE_INFORMATION) {
								lock (connectLock) {
									// Parsed only once per open and not during a firmware update.
									// During an update, the reply resolves the pending update
									// state and returns early, leaving m_receiverState unchanged.
									if (BoardId == null && !FWUpdateInProgress) {
										BoardId = new BoardIdClass(unwrappedPacket);
										m_eventManager.OnExecuteJavascript($"SetBoard({{boardId: {JsonConvert.ToString(BoardId.boardId)}, bootVersion: {JsonConvert.ToString(BoardId.bootVersion)}, applicationVersion: {JsonConvert.ToString(BoardId.applicationVersion)}, applicationBoardId: {JsonConvert.ToString(BoardId.applicationBoardId)}}});");
										m_eventManager.OnExecuteJavascript($"UsbStateChange('connected', {{ type: 'device'}})");

										if (BoardId.applicationVersion != "None" && BoardId.applicationVersion.Length > 0) {
											if (Array.IndexOf(BOARDS_WITH_SWC, BoardId.boardId) > -1) {
												m_eventManager.OnExecuteJavascript("SetASWCEnabled(true);");
											} else {
												m_eventManager.OnExecuteJavascript("SetASWCEnabled(false);");
											} 
										} else {
											m_eventManager.OnExecuteJavascript("SetASWCEnabled(false);");
										}
									} else if (m_firmwareUpdateState != null && m_firmwareUpdateState.Task != null && m_firmwareUpdateState.Task.Status != TaskStatus.RanToCompletion) {
										m_firmwareUpdateState?.TrySetResult(RECEIVER_STATE.DEVICE_INFORMATION_RECEIVED);
										return;
									}
								}
							} 
							m_receiverState = RECEIVER_STATE.DEVICE_INFORMATION_RECEIVED;
							break;
						}
						case PACKET_COMMAND.RETRIEVE_ASWC_INFO: {
							// Copies the 55 bytes after the command byte, starting at offset 3,
							// and sends them to the UI. The reply needs at least 58 bytes.
							if (m_receiverState == RECEIVER_STATE.REQUESTING_ASWC_INFORMATION && aswcValues == null) {
								m_receiverState = RECEIVER_STATE.ASWC_INFORMATION_RECEIVED;
								HandleSuccessfulQueueReadRequestFromOnReceive(m_receiverState);
								aswcValues = new byte[55];
								Buffer.BlockCopy(unwrappedPacket, 3, aswcValues, 0, 55);
								m_eventManager.OnExecuteJavascript($"SetASWCEnabled(new Uint8Array([{string.Join(",", aswcValues)}]));");
							}
							break;
						}
						case PACKET_COMMAND.WRITE_TO_ASWC: {
							// The byte after the command is a status byte, where 1 means the write
							// succeeded.
							if (unwrappedPacket[3] == 1) {
								m_eventManager.OnToast("ASWC Settings Saved");
								m_eventManager.OnDebugOutput("ASWC Write Succeeded");
								aswcValues = null;
							} else {
								m_eventManager.OnToast("ASWC Write Failed");
								m_eventManager.OnDebugOutput("ASWC Write Failed");
							}
							break;
						}
						case PACKET_COMMAND.BEGIN_DATA_UPDATE_TRANSFER:
							{
								// Moves to WAITING_FOR_ACK so that the bare ACK that may follow is
								// matched by the unframed branch below.
								if (m_receiverState == RECEIVER_STATE.REQUESTING_BEGIN_DATA_UPDATE_TRANSFER)
								{
									m_receiverState = RECEIVER_STATE.WAITING_FOR_ACK;
									HandleSuccessfulQueueReadRequestFromOnReceive(RECEIVER_STATE.BEGIN_DATA_UPDATE_TRANSFER_OK_RECEIVED);
									m_firmwareUpdateState?.TrySetResult(RECEIVER_STATE.BEGIN_DATA_UPDATE_TRANSFER_OK_RECEIVED);
								}
							}
							break;
						default: {
							m_eventManager.OnDebugOutput($"Command received from board is not supported: [{string.Join(",", receivePacket)}]");
							break;
						}
					}
				} else {
					// Bare ACK or FW_ACK after the update option completes the null-action wait
					// request with FIRMWARE_UPDATE_PACKET_ACK.
					if(m_receiverState == RECEIVER_STATE.WAITING_FOR_ACK &&
					   (unwrappedPacket[0] == ACK || unwrappedPacket[0] == FW_ACK)) {
						m_receiverState = RECEIVER_STATE.FIRMWARE_UPDATE_PACKET_ACK;
						HandleSuccessfulQueueReadRequestFromOnReceive(m_receiverState);
						m_firmwareUpdateState?.TrySetResult(RECEIVER_STATE.FIRMWARE_UPDATE_PACKET_ACK);
					} else if(m_receiverState == RECEIVER_STATE.SEND_FIRMWARE_UPDATE_PACKET || m_receiverState == RECEIVER_STATE.FIRMWARE_UPDATE_PACKET_RESPONSE) {
						// FW_DONE is checked before the ACK shapes. It ends the block chain
						// through the FIRMWARE_UPDATE_COMPLETE case.
						if(IsFwDoneValid(unwrappedPacket)) {
							m_receiverState = RECEIVER_STATE.FIRMWARE_UPDATE_COMPLETE;
							HandleSuccessfulQueueReadRequestFromOnReceive(m_receiverState);
							m_firmwareUpdateState?.TrySetResult(RECEIVER_STATE.FIRMWARE_UPDATE_COMPLETE);
						}
						else if(IsFwAckValid(unwrappedPacket)) {
							// Well it is not complete
							m_receiverState = RECEIVER_STATE.FIRMWARE_UPDATE_PACKET_ACK;
							HandleSuccessfulQueueReadRequestFromOnReceive(m_receiverState);
							m_firmwareUpdateState?.TrySetResult(RECEIVER_STATE.FIRMWARE_UPDATE_PACKET_ACK);
						} else {
							// A FW_ACK whose follow-up bytes are zero, or not ACK, is treated as a
							// partial acknowledgement. The state moves to
							// FIRMWARE_UPDATE_PACKET_RESPONSE so that a later FW_ACK ACK is
							// accepted by IsFwAckValid, and the queue request keeps waiting.
							if(unwrappedPacket[0] == FW_ACK) {
								// NOTE: It never seems to end up here, but
								//       i was not completely convinved the other condition
								//       was true, since the error cases down here reset the
								//       state, which in the past did mislead me
								if(unwrappedPacket[1] == 0 || (unwrappedPacket[1] == FW_ACK && (unwrappedPacket[2] == 0 || unwrappedPacket[2] != ACK))) {
									// For the packet case, it works fine
									m_receiverState = RECEIVER_STATE.FIRMWARE_UPDATE_PACKET_RESPONSE;
								} else {
									// Completing with IDLE makes the block's CompleteAction take
									// its default case and fail the update with CW05.
									m_receiverState = RECEIVER_STATE.IDLE;
									HandleSuccessfulQueueReadRequestFromOnReceive(m_receiverState);
									m_firmwareUpdateState?.TrySetResult(RECEIVER_STATE.IDLE);
									m_eventManager.OnDebugOutput("### Invalid packet received during firmware update - expected ACK");
								}
							} else {
								m_receiverState = RECEIVER_STATE.IDLE;
								HandleSuccessfulQueueReadRequestFromOnReceive(m_receiverState);
								m_firmwareUpdateState?.TrySetResult(RECEIVER_STATE.IDLE);
								m_eventManager.OnDebugOutput("### Invalid packet received during firmware update - expected ACK");
							}
						}
					} else if(this is DeviceCDC && IsAttachedThroughAXHUB) {
						// There must be a special check here now if
						// it is a device attached through AXHUB (I made it the CDC type),
						// since there seems to be an extra FW_ACK FW_ACK ACK issue.
						// Unfortunately, this is embedded into the logic, since it is only
						// enough to catch the X_ACK AND ACK states, then it relies on further
						// states from AXHUB. Since AXHUB was receiving the X_ACKs in FIRMWARE_UPDATE_PACKET_ACK
						// state, it becomes necessary to deal with that edge case.
						if(m_receiverState == RECEIVER_STATE.REQUESTING_BEGIN_DATA_UPDATE_TRANSFER) {
							m_receiverState = RECEIVER_STATE.WAITING_FOR_ACK;
							HandleSuccessfulQueueReadRequestFromOnReceive(RECEIVER_STATE.BEGIN_DATA_UPDATE_TRANSFER_OK_RECEIVED);
							m_firmwareUpdateState?.TrySetResult(RECEIVER_STATE.BEGIN_DATA_UPDATE_TRANSFER_OK_RECEIVED);
						}
					} else {
						// Unframed data that matches no expected state resolves any pending update
						// state as IDLE, but does not complete the queue request.
						m_eventManager.OnDebugOutput($"Command received from board is invalid for current state: [{string.Join(", ", receivePacket)}]");
						m_firmwareUpdateState?.TrySetResult(RECEIVER_STATE.IDLE);
					}
				}
			} else {
				if(BoardASWC.IsPacketValid(receivePacket)) {
					// Recursion with the unwrapped bytes, so ASWC-framed replies go through the
					// same validation and dispatch.
					this.OnDataReceived(BoardASWC.UnwrapPacket(receivePacket));
				} else {
					m_eventManager.OnDebugOutput($"Invalid packet received: [{string.Join(", ", receivePacket)}]");
					m_firmwareUpdateState?.TrySetResult(RECEIVER_STATE.IDLE);
				}
			}
		}

		/// <summary>
		/// Completes the head request with success. The head's timer is cancelled first so that its
		/// retry continuation does not resend or fail it.
		/// </summary>
		private void HandleSuccessfulQueueReadRequestFromOnReceive(RECEIVER_STATE receiverState)
		{
			// We need to dequeue any USB queue read requests that have passed, so each request can run
			// Do all reads in a lock which we will do any message queue in, so the message
			// queue stays nice and un-corrupted
			lock (m_usbReadRequestQueue)
			{
				if (m_usbReadRequestQueue.Count > 0)
				{
					UsbReadRequest currentReadRequest = m_usbReadRequestQueue.Peek();

					currentReadRequest.TimeoutTaskCancellation?.Cancel();
					if (!currentReadRequest.HasCompleted)
					{
						// Dequeued before CompleteAction runs, so a request queued inside the
						// callback finds an empty queue and starts immediately.
						m_usbReadRequestQueue.Dequeue();
						currentReadRequest.HasCompleted = true;
						// Must make request in process false, or slower boards may quickly
						// hit a race condition. Moved things around just to be safe...
						currentReadRequest.RequestInProgress = false;
						try
						{
							currentReadRequest.CompleteAction?.Invoke(true, receiverState);
						}
						catch (System.Exception exc)
						{
							m_eventManager.OnDebugOutput($"CompleteAction threw an exception: {exc.Message}");
						}
					}
					if (m_usbReadRequestQueue.Count > 0)
					{
						// The RequestInProgress guard keeps a request that was already started
						// inside the CompleteAction from being sent twice.
						CallReadQueueRequestAction(m_usbReadRequestQueue.Peek());
					}
				}
			}
		}

		/// <summary>
		/// Runs the action once per attempt, then arms a retry timer. An exception from the action
		/// is logged and the timer is still armed, so it counts as an attempt.
		/// </summary>
		private void CallReadQueueRequestAction(UsbReadRequest request)
		{
			if (!request.RequestInProgress)
			{
				request.RequestInProgress = true;

				try
				{
					request.RequestAction?.Invoke();
				}
				catch (System.Exception exc)
				{
					m_eventManager.OnDebugOutput($"RequestAction threw an exception: {exc.Message}");
				}

				// A cancelled delay means a reply completed the request; an expired delay means a
				// retry or, once maxNumRetries is used up, a failure.
				request.TimeoutTaskCancellation = new CancellationTokenSource();
				// Use delay action to stall the UI thread a little bit in case the usb
				// thread is waiting on some data to process
				Task.Delay(request.retryDelay_ms, request.TimeoutTaskCancellation.Token)
					.ContinueWith((Task delayTask) =>
					{
						// We have to make sure to do dispose all of the delay tasks we have created otherwise we will stack overflow
						lock (m_usbReadRequestQueue)
						{
							request.TimeoutTaskCancellation.Dispose();
							request.TimeoutTaskCancellation = null;
						}
						if (!delayTask.IsCanceled)
						{
							// Do all of this retry queue nonsense with a queue lock, so the queue
							// doesn't get messed up
							lock (m_usbReadRequestQueue)
							{
								request.RequestInProgress = false;
								// Post-increment allows maxNumRetries resends after the first
								// send, e.g. 8 retries gives 9 sends.
								if (request.numRetries++ < request.maxNumRetries)
								{
									CallReadQueueRequestAction(request);
								}
								else
								{
									// Send fail cancel request and stop requesting actions
									m_eventManager.OnDebugOutput($"USB request item failed after {request.maxNumRetries} retries - moving on");

									// HasCompleted stops a request already completed by a reply
									// from also being failed here.
									if (!request.HasCompleted) {
										request.HasCompleted = true;
										try
										{
											request.CompleteAction?.Invoke(false, null);
										}
										catch (System.Exception exc)
										{
											m_eventManager.OnDebugOutput($"CompleteAction threw an exception: {exc.Message}");
										}
										// Must remove the item from the queue otherwise we will just try and make the same calls, but we
										// should not receive anymore OnDataReceived handles
										m_usbReadRequestQueue.Dequeue();
									}
									// Starts the next request so the queue does not stall after a
									// failure.
									if (m_usbReadRequestQueue.Count > 0)
									{
										CallReadQueueRequestAction(m_usbReadRequestQueue.Peek());
									}
								}
							}
						}
					});
			}
		}

		/// <summary>
		/// True only when every character encodes to a single UTF-8 byte, i.e. is below 0x80; an
		/// empty string counts as ASCII.
		/// </summary>
		public static bool IsASCII(string value)
		{
			// ASCII encoding replaces non-ascii with question marks, so we use UTF8 to see if multi-byte sequences are there
			return Encoding.UTF8.GetByteCount(value) == value.Length;
		}
	}
}
