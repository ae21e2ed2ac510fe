/*
 * Drives a device over a USB-to-UART bridge with a framed request/response protocol: it configures
 * the bridge, reads two version strings and sends a firmware image block by block. Requests are
 * built as C2UP_DataFrame objects and written to the USB interface. Incoming bytes pile up in
 * OnDataReceived, which cuts complete frames out of the stream and hands them to
 * TaskStateMessageHandler. That handler completes the one pending TaskCompletionSource armed by
 * SetupTaskCompletionSource, or the armed timeout completes it with null. Callers block on that
 * result and retry, so only one request can be outstanding at a time, since the expected attribute
 * and operation live in shared fields.
 */
using SolraFen.USB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Xamarin.Forms;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using System.Text;

namespace SolraFen.Devices
{
    class DeviceQuararixLtdUpdaterProtocol: IDeviceInterface
    {
        /// <summary>
        /// Maps the product name reported by the USB device to the UART baud rate used when the
        /// connection is opened.
        /// </summary>
        public class BusReportedDeviceDescription
        {
            /// <summary>
            /// Looks the name up in the dictionary, so a null name throws ArgumentNullException
            /// instead of returning false; an unknown name is logged to standard error.
            /// </summary>
            public static bool IsSupported(string reportedDeviceDescription)
            {
                if (DEVICE_DESCRIPTION_TO_BAUD_DIC.ContainsKey(reportedDeviceDescription))
                    return true;
                Console.Error.WriteLine("BUS_REPORTED_DEVICE_DESCRIPTION.IsSupported(): Error - Unknown device description.");
                return false;
            }

            /// <summary>
            /// Returns -1 for any name IsSupported rejects, and then the rejection is also logged.
            /// </summary>
            public static int GetBaud(string reportedDeviceDescription)
            {
                if (!IsSupported(reportedDeviceDescription))
                    return -1;
                return DEVICE_DESCRIPTION_TO_BAUD_DIC[reportedDeviceDescription];
            }

            public const string ELDERIX_M = "Elderix_M";
            /// <summary>
            /// Holds the only supported description; adding a device means adding its name and baud
            /// here.
            /// </summary>
            static Dictionary<string, int> DEVICE_DESCRIPTION_TO_BAUD_DIC = new Dictionary<string, int>() { { ELDERIX_M, 115200 } };
        } //End BUS_REPORTED_DEVICE_DESCRIPTION

        /// <summary>
        /// Values carried in byte 3 of a frame; incoming replies are matched against the expected
        /// attribute by this byte.
        /// </summary>
        enum ATTRIBUTE_ID : byte
        {
            UpdateFile = 0x03,
            BiosVersionString = 0x11,
            ApplicationVersionString = 0x12,
            StartFileTransfer = 0xFF
        }

        /// <summary>
        /// Values carried in the low nibble of byte 4; OperationId masks with 0x0F, so the high
        /// nibble of a received byte 4 is ignored when matching.
        /// </summary>
        enum OPERATION_ID : byte
        {
            SetParameters = 0b0000,
            GetParameters = 0b0001,
            SetAndGetParameters = 0b0010,
            ProcessTimeout = 0b0000_1011,
            ReturnParameters = 0b0000_1100,
            Fail = 0b0000_1111
        }

        enum FEATURE_ID : byte
        {
            UpdateUnit = 0x01,
        }

        /// <summary>
        /// Results of DataFrameIsOK, which checks in a fixed order (short header, SOF, short body,
        /// length check bits, checksum) and returns the first failure.
        /// </summary>
        enum DATA_FRAME_STATUS
        {
            OK = 0,
            DataIsNull = 1,
            FrameTooShort = 2,
            InvalidSOF = 3,
            InvalidLengthBytes = 4,
            InvalidCRC = 5
        }

        /// <summary>
        /// Both directions use the same two start bytes, so IsToInterface and IsFromInterface
        /// accept exactly the same frames, and the receive resync scan can look for one pair.
        /// </summary>
        const byte SOF1_ToInterface = 0x10;
        const byte SOF2_ToInterface = 0x03;
        const byte SOF1_FromInterface = 0x10;
        const byte SOF2_FromInterface = 0x03;
        private SolraFen.USB.IUsbInterface m_currentUsbInterface = null;
        private IEventManager m_eventManager = null;

        /// <summary>
        /// Takes the baud rate from the Android product name; when the interface is not an
        /// IUsbDeviceAndroid or the name is unknown it logs and returns early, leaving m_baudRate
        /// at 0.
        /// </summary>
        public DeviceQuararixLtdUpdaterProtocol(SolraFen.USB.IUsbInterface usbinterface, IEventManager eventManager)
        {
            m_currentUsbInterface = usbinterface;
            m_eventManager = eventManager;
            string productName;
            if (m_currentUsbInterface is SolraFen.USB.IUsbDeviceAndroid)
            {
                productName = (m_currentUsbInterface as SolraFen.USB.IUsbDeviceAndroid).ProductName;
            }
            else
            {
                Console.WriteLine("DeviceQuararixLtdBootloaderProtocol(): Error Initializing - Interface is not of type IUsbDeviceAndroid!");
                return;
            }

            if (!BusReportedDeviceDescription.IsSupported(productName))
            {
                Console.WriteLine("DeviceQuararixLtdBootloaderProtocol(): Error Initializing - Reported device bus description is unknown");
                return;
            }
            m_baudRate = BusReportedDeviceDescription.GetBaud(productName);
        }//End Constructor

        /// <summary>
        /// Passed to the CP210 bridge in Open; 0 when the constructor returned early.
        /// </summary>
        int m_baudRate;

        /// <summary>
        /// Attempts per request, not retries after the first: the loops run with numberOfTries 0, 1
        /// and 2, so three sends at most.
        /// </summary>
        private int MaxNumberOfRetries = 3;
        object TaskCompletionLock = new object();
        /// <summary>
        /// Replaced on each request by SetupTaskCompletionSource and completed by
        /// TaskStateMessageHandler with a matching frame or with null on timeout.
        /// </summary>
        TaskCompletionSource<C2UP_DataFrame> m_currentTaskCompletionSource = null;
        private CancellationTokenSource m_TimeoutTaskCancellationSource = null;
        /// <summary>
        /// Attribute and operation the pending request waits for; frames that differ in either are
        /// logged and dropped.
        /// </summary>
        ATTRIBUTE_ID m_CurrentAttribute;
        OPERATION_ID m_CurrentOperation;

        /// <summary>
        /// Clearing databufferlength here discards partial bytes when the timeout calls in with
        /// null; on the receive path OnDataReceived sets the length again right after this returns.
        /// </summary>
        private void HandleCompletedDataFrame(C2UP_DataFrame dataFrame)
        {
            lock (TaskCompletionLock)
            {
                databufferlength = 0;
                TaskStateMessageHandler(dataFrame);
            }
        }

        /// <summary>
        /// Must run before the request is written, so a fast reply finds the expected attribute and
        /// a fresh completion source already in place.
        /// </summary>
        void SetupTaskCompletionSource(ATTRIBUTE_ID expectedAttribute, OPERATION_ID expectedResponse, int timeout_ms)
        {
            lock (TaskCompletionLock)
            {
                m_CurrentAttribute = expectedAttribute;
                m_CurrentOperation = expectedResponse;

                m_currentTaskCompletionSource = new TaskCompletionSource<C2UP_DataFrame>();
                CancellationTokenSource timeoutSource = m_TimeoutTaskCancellationSource = new CancellationTokenSource();
                // ContinueWith runs whether the delay finished or was cancelled; both locks are
                // taken in the same order as OnDataReceived then HandleCompletedDataFrame, which
                // keeps the two paths from deadlocking.
                Task.Delay(timeout_ms, timeoutSource.Token).ContinueWith((delayTask) =>
                {
                    // Only the current request's timeout may clear its source or complete it, and not while a frame is being received
                    lock (m_DataReceiveLock)
                    lock (TaskCompletionLock)
                    {
                        timeoutSource.Dispose();
                        if (m_TimeoutTaskCancellationSource != timeoutSource)
                            return;
                        m_TimeoutTaskCancellationSource = null;
                        if (!delayTask.IsCanceled)
                            HandleCompletedDataFrame(null);
                    }
                });
            }
        }

        /// <summary>
        /// A null frame means timeout; it and a matching frame both cancel the timer and complete
        /// the pending task, so the waiting caller wakes with the frame or null.
        /// </summary>
        private void TaskStateMessageHandler(C2UP_DataFrame dataFrame)
        {
            if (dataFrame == null ||
                (dataFrame.OperationId == m_CurrentOperation &&
                dataFrame.AttributeId == m_CurrentAttribute))
            {
                m_TimeoutTaskCancellationSource?.Cancel();
                // TrySetResult fails when the source was already completed, for example by a
                // second matching reply, which is logged as a relay fail.
                if (m_currentTaskCompletionSource != null && m_currentTaskCompletionSource.TrySetResult(dataFrame))
                {
                    m_eventManager.OnDebugOutput("TaskStateMessageHandler(): Message relay success.");
                }
                else
                {
                    m_eventManager.OnDebugOutput("TaskStateMessageHandler(): Message relay fail.");
                }
            }
            else
            {
                // A mismatched frame leaves the task pending, so the caller still waits for a
                // matching frame or the timeout.
                if (dataFrame.AttributeId != m_CurrentAttribute)
                {
                    m_eventManager.OnDebugOutput(String.Format("TaskStateMessageHandler(): Attribute Mismatch: Expected = {0}, Received = {1}", m_CurrentAttribute, dataFrame.AttributeId));
                }
                if (dataFrame.OperationId != m_CurrentOperation)
                {
                    m_eventManager.OnDebugOutput(String.Format("TaskStateMessageHandler(): Operation Mismatch: Expected = {0}, Received = {1}", m_CurrentOperation, dataFrame.OperationId));
                }

            }

        }

        /// <summary>
        /// Frame layout: bytes 0-1 start bytes, 2 feature, 3 attribute, 4 operation, 5-6 a 13-bit
        /// data length with three check bits in the top of byte 5, then the data, then a one-byte
        /// checksum, so a frame is always 8 plus data length bytes.
        /// </summary>
        class C2UP_DataFrame
        {
            private ArraySegment<byte> _FrameBufferSegment;
            public ArraySegment<byte> FrameBufferSegment
            {
                get
                {
                    return _FrameBufferSegment;
                }

                set
                {
                    _FrameBufferSegment = value;

                    // Below 8 bytes DataSegment keeps whatever value it had before.
                    if (_FrameBufferSegment.Count < 8)
                    {
                        return;
                    }
                    // Starts at absolute index 7 of the array and spans everything up to the last
                    // byte, so it matches the data only when the segment offset is 0 and the
                    // segment holds exactly one frame, which holds for every frame created here.
                    DataSegment = new ArraySegment<byte>(_FrameBufferSegment.Array, 7, _FrameBufferSegment.Count - 8);
                }
            }

            public IList<byte> FrameBuffer
            {
                get
                {
                    return _FrameBufferSegment;
                }
            }

            public ArraySegment<byte> DataSegment
            {
                get;
                private set;

            }

            public IList<byte> Data
            {
                get
                {
                    return DataSegment;
                }
            }

            public FEATURE_ID FeatureId
            {
                get { return (FEATURE_ID)FrameBuffer[2]; }
            }

            public ATTRIBUTE_ID AttributeId
            {
                get { return (ATTRIBUTE_ID)FrameBuffer[3]; }
            }

            public OPERATION_ID OperationId
            {
                get { return (OPERATION_ID)(FrameBuffer[4] & 0x0F); }
            }

            /// <summary>
            /// 13 bit
            /// </summary>
            public UInt16 DataLength
            {
                get
                {
                    // Addition binds tighter than the mask, so the two bytes are joined first and
                    // the mask removes the check bits: byte5 0xE0 and byte6 0x05 give 0xE005 &
                    // 0x1FFF = 5.
                    return (UInt16)(((UInt16)FrameBuffer[5] << 8) + (UInt16)FrameBuffer[6] & 0b1_1111_1111_1111);
                }
            }

            //See c2up docs: Section 2.3
            public byte CheckBits
            {
                // CheckBits is the top three bits of byte 5; CheckBitsFromDataLength inverts the
                // low three bits of byte 6, and a frame is valid only when they agree, e.g. byte6
                // 0x05 gives ~5 & 7 = 2, so byte 5 must start with 0b010.
                get { return (byte)(FrameBuffer[5] >> 5); }
            }

            //See c2up docs: Section 2.3
            public byte CheckBitsFromDataLength
            {
                get { return (byte)(~(FrameBuffer[6]) & 0b111); }
            }


            /// <summary>
            /// Wraps the given array without copying and without validation; null leaves the
            /// segment at its default, which is how currentReceiveFrame starts.
            /// </summary>
            public C2UP_DataFrame(byte[] Data)
            {
                if (Data != null)
                {
                    FrameBufferSegment = new ArraySegment<byte>(Data);
                }

            }

            /// <summary>
            /// Builds a complete frame: with no data, a GetParameters request for BiosVersionString
            /// becomes 10 03 01 11 01 E0 00 F3, where E0 holds check bits 7 for length 0 and F3 is
            /// the checksum.
            /// </summary>
            public C2UP_DataFrame(FEATURE_ID FeatureId, ATTRIBUTE_ID AttributeId, OPERATION_ID OperationId, byte[] Data, bool ToInterface = true)
            {
                UInt16 DataLength = (UInt16)(Data == null ? 0 : Data.Length);

                //2 frame starter + 1 featureId + 1 attributeID + 1 OperationId + 2 data size + checksum
                UInt16 TotalLength = (UInt16)(2 + 1 + 1 + 1 + 2 + DataLength + 1);
                FrameBufferSegment = new ArraySegment<byte>(new byte[TotalLength]);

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


                FrameBuffer[2] = (byte)FeatureId;
                FrameBuffer[3] = (byte)AttributeId;
                FrameBuffer[4] = (byte)OperationId;
                // The high length byte is written first and then ORed with the check bits below,
                // so lengths must stay under 8192 to keep the two from overlapping.
                FrameBuffer[5] = (byte)(((DataLength >> 8) & 0xFF));
                FrameBuffer[6] = (byte)((DataLength & 0xFF));
                //See c2up docs: Section 2.3
                //Layout is crc has:
                //@ bit 0-4: DataLength high bits from above.... its wierd
                //@ bit 5-7: (~(DataLength low bits) & 0b111)
                FrameBuffer[5] = (byte)(FrameBuffer[5] | ((~(FrameBuffer[6]) & 0b111) << 5));

                if (DataLength > 0)
                    Buffer.BlockCopy(Data, 0, FrameBufferSegment.Array, 7 + FrameBufferSegment.Offset, DataLength);

                // The checksum covers bytes 2 through 6 plus the data, 5 + DataLength bytes, and
                // excludes the start bytes.
                FrameBuffer[FrameBufferSegment.Count - 1] = CalculateChecksum(FrameBufferSegment.Array, 2 + FrameBufferSegment.Offset, 5 + DataLength);


                return;
            }

            /// <summary>
            /// Plain byte sum that wraps modulo 256, e.g. 0x01 + 0x11 + 0x01 + 0xE0 + 0x00 = 0xF3;
            /// a negative Length means the whole array.
            /// </summary>
            byte CalculateChecksum(byte[] Data, int Start = 0, int Length = -1)
            {
                byte sum = 0;
                if (Length < 0)
                {
                    Length = Data.Length;
                }
                for (int i = Start; i < Start + Length; i++)
                {
                    sum += Data[i];
                }

                return sum;
            }

            /// <summary>
            /// Reads the stored checksum at index 7 + DataLength, so DataFrameIsOK checks the
            /// length first to keep this index inside the buffer.
            /// </summary>
            private bool IsCrcOK()
            {
                //See c2up docs: Section 2.3

                byte ActualCheckByte = FrameBuffer[7 + DataLength];
                byte CalculatedCheckByte = CalculateChecksum(FrameBufferSegment.Array, 2 + FrameBufferSegment.Offset, 5 + DataLength);
                return ActualCheckByte == CalculatedCheckByte;
            }

            /// <summary>
            /// With onlyDisplayErrorsForCompleteFrames the receive loop stays quiet about frames
            /// that are still arriving; the checksum error is printed either way.
            /// </summary>
            public DATA_FRAME_STATUS DataFrameIsOK(bool onlyDisplayErrorsForCompleteFrames = false)
            {
                // Six bytes are enough to read the start bytes and byte 5; fewer means wait for
                // more data.
                if (FrameBufferSegment.Count < 6)
                {
                    if (!onlyDisplayErrorsForCompleteFrames)
                        Console.WriteLine("DataFrameIsOK(): Error - Frame length is too short!");
                    return DATA_FRAME_STATUS.FrameTooShort;
                }
                if (!IsToInterface() && !IsFromInterface())
                {
                    if (!onlyDisplayErrorsForCompleteFrames)
                        Console.WriteLine("DataFrameIsOK(): Error - SOF bytes are invalid! Msg Data: [" + String.Join(",", FrameBufferSegment) + "]");
                    return DATA_FRAME_STATUS.InvalidSOF;
                }
                // The header says how long the frame is, so a buffer shorter than 8 + DataLength
                // is reported as too short, not as bad, and the receive loop waits.
                if (FrameBufferSegment.Count < 8 || FrameBufferSegment.Count < 8 + DataLength)
                {
                    if (!onlyDisplayErrorsForCompleteFrames)
                        Console.WriteLine("DataFrameIsOK(): Error - Frame length is too short!");
                    return DATA_FRAME_STATUS.FrameTooShort;
                }
                if (CheckBitsFromDataLength != CheckBits)
                {
                    if (!onlyDisplayErrorsForCompleteFrames)
                        Console.WriteLine("DataFrameIsOK(): Error - DataLength Check Bits Error!");
                    return DATA_FRAME_STATUS.InvalidLengthBytes;
                }
                if (!IsCrcOK())
                {
                    Console.WriteLine("DataFrameIsOK(): Error - CRC is bad!");
                    return DATA_FRAME_STATUS.InvalidCRC;
                }

                return DATA_FRAME_STATUS.OK;
            }

            /// <summary>
            /// Only the first two bytes are checked; callers must ensure at least two bytes exist.
            /// </summary>
            public bool IsToInterface()
            {
                if (FrameBuffer[0] == SOF1_ToInterface && FrameBuffer[1] == SOF2_ToInterface)
                {
                    return true;
                }

                return false;
            }

            public bool IsFromInterface()
            {
                if (FrameBuffer[0] == SOF1_FromInterface && FrameBuffer[1] == SOF2_FromInterface)
                {
                    return true;
                }

                return false;
            }
        }//End DataFrame

        object m_DataReceiveLock = new object();

        /// <summary>
        /// Receive accumulator, 1500 bytes; databufferlength counts the valid bytes from index 0.
        /// </summary>
        byte[] databuffer = new byte[1500];
        int databufferlength = 0;

        /// <summary>
        /// Reused as a view over databuffer for validation only; frames handed on are fresh copies
        /// because databuffer is shifted right afterwards.
        /// </summary>
        C2UP_DataFrame currentReceiveFrame = new C2UP_DataFrame(null);
        /// <summary>
        /// Appends the packet and then takes as many complete frames as the buffer holds, resyncing
        /// on bad data, all under m_DataReceiveLock so the timeout cannot interleave.
        /// </summary>
        public void OnDataReceived(byte[] receivePacket)
        {
            lock (m_DataReceiveLock)
            {
                // When the new packet does not fit, the buffered bytes are dropped and the packet
                // starts a new buffer.
                if (databufferlength + receivePacket.Length > databuffer.Length)
                    databufferlength = 0;
                Buffer.BlockCopy(receivePacket, 0, databuffer, databufferlength, receivePacket.Length);
                databufferlength += receivePacket.Length;

                bool keepGoing = true;

                while (keepGoing)
                {
                    // The view is rebuilt each pass because the buffered length changes after
                    // every frame taken or bytes dropped.
                    currentReceiveFrame.FrameBufferSegment = new ArraySegment<byte>(databuffer, 0, databufferlength);
                    DATA_FRAME_STATUS frameTest = currentReceiveFrame.DataFrameIsOK(true);
                    switch (frameTest)
                    {
                        case DATA_FRAME_STATUS.OK://FRAME IS GOOD
                            // Copies exactly 8 + DataLength bytes into its own array before
                            // passing it on, then moves any trailing bytes to the front; when
                            // nothing is left the next pass reports too short and the loop stops.
                            byte[] fullMessage = new byte[8 + currentReceiveFrame.DataLength];
                            int nextFrameLength = databufferlength - fullMessage.Length;
                            Buffer.BlockCopy(databuffer, 0, fullMessage, 0, fullMessage.Length);
                            HandleCompletedDataFrame(new C2UP_DataFrame(fullMessage));
                            // Keep the bytes of the next frame
                            Buffer.BlockCopy(databuffer, fullMessage.Length, databuffer, 0, nextFrameLength);
                            databufferlength = nextFrameLength;
                            break;
                        // On bad start bytes, check bits or checksum, the buffer is advanced to
                        // the next start pair after index 0 and the loop tries again from there.
                        case DATA_FRAME_STATUS.InvalidSOF://WRONG BYTES
                        case DATA_FRAME_STATUS.InvalidLengthBytes://WRONG LENGTH CHECK BITS
                        case DATA_FRAME_STATUS.InvalidCRC://WRONG CRC
                                                          //Shift
                            bool didCorrectData = false;
                            // Stops one short of the end so i + 1 stays in range; a pair at index
                            // 5 in 20 bytes leaves 15 bytes starting with 10 03.
                            for (int i = 1; i < (databufferlength - 1); i++)
                            {
                                if (databuffer[i] == SOF1_ToInterface && databuffer[i + 1] == SOF2_ToInterface)
                                {
                                    didCorrectData = true;
                                    databufferlength -= i;
                                    byte[] newbuf = new byte[databufferlength];
                                    Buffer.BlockCopy(databuffer, i, newbuf, 0, databufferlength);
                                    Buffer.BlockCopy(newbuf, 0, databuffer, 0, databufferlength);

                                    break;
                                }
                            }
                            if (didCorrectData == false)
                            {
                                // A trailing 0x10 may be the first half of a start pair split
                                // across packets, so the buffer is kept; otherwise it is cleared.
                                if (databuffer[databufferlength - 1] != SOF1_ToInterface)
                                    databufferlength = 0;
                                keepGoing = false;
                            }
                            break;
                        // Only FrameTooShort reaches here.
                        default:
                            //not enough data yet, bail out.
                            keepGoing = false;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Asks for the BIOS version string and returns it decoded as UTF-8, or null after three
        /// attempts without a usable reply.
        /// </summary>
        private string GetBiosVersionString()
        {
            C2UP_DataFrame gettxframe = new C2UP_DataFrame(FEATURE_ID.UpdateUnit, ATTRIBUTE_ID.BiosVersionString, OPERATION_ID.GetParameters, null, true);
            C2UP_DataFrame rcvframe = null;

            int numberOfTries = 0;
            bool success = false;
            // The counter increments before the check, giving attempts with numberOfTries 0, 1 and
            // 2.
            while (numberOfTries++ < MaxNumberOfRetries && !success)
            {
                rcvframe = null;

                // Arms the 500 ms timeout before writing, so the timer covers both the write and
                // the reply.
                SetupTaskCompletionSource(ATTRIBUTE_ID.BiosVersionString, OPERATION_ID.ReturnParameters, 500);
                m_currentUsbInterface.WriteAsync(gettxframe.FrameBuffer.ToArray());

                // Blocks the calling thread until a matching frame or the timeout sets the result,
                // which is why DeviceDiscovery runs this on a pool thread.
                rcvframe = m_currentTaskCompletionSource.Task.Result;

                if (rcvframe == null)
                {
                    m_eventManager.OnDebugOutput("GetBiosVersionString(): Failed to receive data frame.");
                    continue;
                }

                if (rcvframe.OperationId != OPERATION_ID.ReturnParameters)
                {
                    m_eventManager.OnDebugOutput(String.Format("GetBiosVersionString(): Data frame with incorrect operation received: {0}", rcvframe.OperationId));
                    continue;
                }

                // An empty reply counts as a failed attempt and is retried.
                if (rcvframe.DataSegment.Count < 1)
                {
                    m_eventManager.OnDebugOutput("GetBiosVersionString(): Data length is too small.");
                    continue;
                }

                success = true;
            } //End While

            if (success)
            {
                m_eventManager.OnDebugOutput("GetBootloaderDescriptionString(): Success!");
                // The length is taken as a byte before decoding the data bytes as UTF-8.
                byte len = (byte)rcvframe.DataSegment.Count;
                return Encoding.UTF8.GetString(rcvframe.DataSegment.Array, rcvframe.DataSegment.Offset, len);
            }

            return null;

        }

        /// <summary>
        /// Same flow as GetBiosVersionString with the ApplicationVersionString attribute.
        /// </summary>
        private string GetApplicationVersionString()
        {
            C2UP_DataFrame gettxframe = new C2UP_DataFrame(FEATURE_ID.UpdateUnit, ATTRIBUTE_ID.ApplicationVersionString, OPERATION_ID.GetParameters, null, true);
            C2UP_DataFrame rcvframe = null;

            int numberOfTries = 0;
            bool success = false;
            while (numberOfTries++ < MaxNumberOfRetries && !success)
            {
                rcvframe = null;

                SetupTaskCompletionSource(ATTRIBUTE_ID.ApplicationVersionString, OPERATION_ID.ReturnParameters, 500);
                m_currentUsbInterface.WriteAsync(gettxframe.FrameBuffer.ToArray());

                rcvframe = m_currentTaskCompletionSource.Task.Result;
                if (rcvframe == null)
                {
                    m_eventManager.OnDebugOutput("GetApplicationVersionString(): Failed to receive data frame.");
                    continue;
                }

                if (rcvframe.OperationId != OPERATION_ID.ReturnParameters)
                {
                    m_eventManager.OnDebugOutput(String.Format("GetApplicationVersionString(): Data frame with incorrect operation received: {0}", rcvframe.OperationId));
                    continue;
                }

                if (rcvframe.DataSegment.Count < 1)
                {
                    m_eventManager.OnDebugOutput("GetApplicationVersionString(): Data length is too small.");
                    continue;
                }

                success = true;
            } //End While

            if (success)
            {
                m_eventManager.OnDebugOutput("GetApplicationVersionString(): Success!");
                byte len = (byte)rcvframe.DataSegment.Count;
                return Encoding.UTF8.GetString(rcvframe.DataSegment.Array, rcvframe.DataSegment.Offset, len);
            }

            return null;
        }

        /// <summary>
        /// Sends a SetAndGetParameters frame and reports success as soon as any ReturnParameters
        /// reply with the same attribute arrives; the reply's data is not inspected.
        /// </summary>
        private bool SetAndGetParameters(ATTRIBUTE_ID attributeId, byte[] data, int timeout_ms)
        {
            C2UP_DataFrame settxframe = new C2UP_DataFrame(FEATURE_ID.UpdateUnit, attributeId, OPERATION_ID.SetAndGetParameters, data, true);
            C2UP_DataFrame rcvframe = null;

            int numberOfTries = 0;
            bool success = false;
            while (numberOfTries++ < MaxNumberOfRetries && !success)
            {
                rcvframe = null;

                SetupTaskCompletionSource(attributeId, OPERATION_ID.ReturnParameters, timeout_ms);
                m_currentUsbInterface.WriteAsync(settxframe.FrameBuffer.ToArray());

                rcvframe = m_currentTaskCompletionSource.Task.Result;
                if (rcvframe == null)
                {
                    m_eventManager.OnDebugOutput(String.Format("SetAndGetParameters({0}): Failed to receive data frame.", attributeId));
                    continue;
                }

                success = true;
            } //End While

            return success;
        }

        #region Interface API Implementation

        /// <summary>
        /// Checks the port first, then reads both version strings off the caller's thread and
        /// reports them to the page as script calls.
        /// </summary>
        public void DeviceDiscovery()
        {
            if (!m_currentUsbInterface.IsOpen)
            {
                m_eventManager.OnExecuteJavascript("console.log('Stopping trying to find device information - device is no longer connected and open');");
                return;
            }
            // Each version read may block for up to three 500 ms timeouts.
            Task.Run(() =>
            {
                try
                {
                    string biosVersion = GetBiosVersionString();
                    string applicationVersion = GetApplicationVersionString();

                    // A null version string concatenates as empty, so a failed read shows as an
                    // empty field.
                    m_eventManager.OnExecuteJavascript("SetBoard({boardId: '', bootVersion: '" + biosVersion + "', applicationVersion: '" + applicationVersion + "', isC2Device: 'true'});");
                    m_eventManager.OnExecuteJavascript("SetASWCEnabled(false);");
                    m_eventManager.OnExecuteJavascript("UsbStateChange('connected', { type: 'device'});");
                }
                catch (Exception e)
                {
                    m_eventManager.OnDebugOutput("DeviceQuararixLtdBootloaderProtocol.DeviceDiscovery Task threw an exception: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Dispatches commands from the page; unknown commands are ignored.
        /// </summary>
        public void InvokeWriteToUSB(string cmd, byte[] buffer)
        {
            switch (cmd)
            {
                case "deviceDiscovery":
                    DeviceDiscovery();
                    break;

                // These two commands do nothing for this device.
                case "requestAswcInfo":
                case "writeASWC":
                    {
                        break;
                    }
                case "firmwareFile":
                    {
                        // A file that is not valid is not kept, nor the one before it
                        m_FirmwareUpdateFile = null;
                        // Any parse error thrown here reaches the caller, and m_FirmwareUpdateFile
                        // stays null; blocks are 1024 bytes.
                        m_FirmwareUpdateFile = new C2UP_FirmwareUpdateFile(buffer, 1024);
                        break;
                    }

                case "startFirmwareUpdate":
                    {
                        // The returned task is not awaited, so this call returns while the update
                        // is still running.
                        FirmwareUpdateTask();
                        break;
                    }

                default:
                    break;
            }
        }

        /// <summary>
        /// Opens a serial connection to the device
        /// </summary>
        /// <returns>Boolean of connection state.</returns>
        public bool Open()
        {
            // Opens the port, then configures the CP210 bridge in order: enable UART, set baud,
            // set line control, set modem handshake; any failure returns false with the port left
            // open.
            if (!m_currentUsbInterface.Open(m_eventManager))
            {
                m_eventManager.OnDebugOutput("DeviceQuararixLtdBootloaderProtocol.Open(): Error opening connection.");
                return false;
            }
            //Initialize CP210 and setup BaudRate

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
            if (!SiliconLabs_CP210_ControlTransfer.CP210_ControlTransfer_HostToDevice(m_currentUsbInterface, SiliconLabs_CP210_ControlTransfer.RequestType.SET_LINE_CTL, SiliconLabs_CP210_ControlTransfer.CP210x_LINE_CTL_DEFAULT, null))
            {
                m_eventManager.OnDebugOutput("DeviceQuararixLtdBootloaderProtocol.Open(): Error setting control transfer Line Control.");
                return false;
            }

            if (!SiliconLabs_CP210_ControlTransfer.CP210_ControlTransfer_HostToDevice(m_currentUsbInterface, SiliconLabs_CP210_ControlTransfer.RequestType.SET_MHS, SiliconLabs_CP210_ControlTransfer.CP210x_MHS_DEFAULT, null))
            {
                m_eventManager.OnDebugOutput("DeviceQuararixLtdBootloaderProtocol.Open(): Error setting control transfer Line Control State.");
                return false;
            }

            // Frames are handled only after the bridge is configured; calling Open twice adds the
            // handler twice.
            m_currentUsbInterface.OnDataReceived += OnDataReceived;

            return true;
        }

        /// <summary>
        /// Closes the proctol/device.
        /// </summary>
        public void Close()
        {
            // Closes the port and then stops receiving; the receive buffer is not cleared.
            m_currentUsbInterface.Close();
            m_currentUsbInterface.OnDataReceived -= OnDataReceived;
        }

        /// <summary>
        /// Get-only and never assigned in this class, so it is always false.
        /// </summary>
        public bool IsAttachedThroughAXHUB { get; }

        /// <summary>
        /// Treats the input as an already framed packet and returns a copy of the same bytes.
        /// </summary>
        public byte[] WrapPacket(byte[] packet)
        {
            C2UP_DataFrame frame = new C2UP_DataFrame(packet);
            return frame.FrameBuffer.ToArray();
        }

        /// <summary>
        /// Returns the bytes between the 7-byte header and the last byte, with no validation.
        /// </summary>
        public byte[] UnwrapPacket(byte[] packet)
        {
            C2UP_DataFrame frame = new C2UP_DataFrame(packet);
            return frame.Data.ToArray();
        }

        /// <summary>
        /// Runs the full frame check with error output; IsUnwrappedPacketValid does the same check.
        /// </summary>
        public bool IsPacketValid(byte[] packet)
        {
            C2UP_DataFrame frame = new C2UP_DataFrame(packet);
            return frame.DataFrameIsOK(false) == DATA_FRAME_STATUS.OK;
        }

        public bool IsUnwrappedPacketValid(byte[] packet)
        {
            C2UP_DataFrame frame = new C2UP_DataFrame(packet);
            return frame.DataFrameIsOK(false) == DATA_FRAME_STATUS.OK;
        }

        /// <summary>
        /// The command byte is used as the attribute and the frame length comes from payloadData.
        /// </summary>
        public byte[] CreateCommandPacket(byte command, byte length, byte[] payloadData)
        {
            C2UP_DataFrame frame = new C2UP_DataFrame(FEATURE_ID.UpdateUnit, (ATTRIBUTE_ID)command, OPERATION_ID.SetParameters, payloadData);
            return frame.FrameBuffer.ToArray();
        }
        /// <summary>
        /// Set by the firmwareFile command and read by FirmwareUpdateTask; null until a file
        /// parses.
        /// </summary>
        C2UP_FirmwareUpdateFile m_FirmwareUpdateFile = null;

        /// <summary>
        /// Runs the update on a pool thread: enter bootloader, open the transfer, send every block,
        /// leave the bootloader, and report progress and failures to the page.
        /// </summary>
        public Task FirmwareUpdateTask()
        {
            return Task.Run(() =>
            {
                try
                {
                    m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('updateaccepted');");
                    int lastPercentComplete = 0;
                    bool updateFailed = false;
                    // Its result is not checked; a failed pin change surfaces as a failed
                    // StartFileTransfer.
                    EnterBootloader();
                    if (!SetAndGetParameters(ATTRIBUTE_ID.StartFileTransfer, null, 500))
                    {
                        m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'C206');");
                        m_eventManager.OnDebugOutput("Update Failure C2_6: StartFileTransfer Failed");
                        updateFailed = true;
                    }
                    else
                    {
                        m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('updating');");
                    }

                    // Without a parsed file the first block access throws a
                    // NullReferenceException, which the catch reports as C208.
                    bool areMoreBlocksToSend = !updateFailed;
                    while (areMoreBlocksToSend)
                    {
                        uint blockAddress = m_FirmwareUpdateFile.CurrentAddress;
                        uint blockSize = m_FirmwareUpdateFile.BlockSize;
                        byte[] blockData = m_FirmwareUpdateFile.BlockData;
                        // Each block is sent as an 8-byte big-endian address and size followed by
                        // the data; start 0x1000, block 2, size 1024 gives 00 00 18 00 00 00 04
                        // 00.
                        byte[] packetAndData = new byte[blockData.Length + 8];
                        packetAndData[0] = (byte)((blockAddress >> 24) & 0xFF);
                        packetAndData[1] = (byte)((blockAddress >> 16) & 0xFF);
                        packetAndData[2] = (byte)((blockAddress >> 8) & 0xFF);
                        packetAndData[3] = (byte)((blockAddress >> 0) & 0xFF);
                        packetAndData[4] = (byte)((blockSize >> 24) & 0xFF);
                        packetAndData[5] = (byte)((blockSize >> 16) & 0xFF);
                        packetAndData[6] = (byte)((blockSize >> 8) & 0xFF);
                        packetAndData[7] = (byte)((blockSize >> 0) & 0xFF);
                        Buffer.BlockCopy(blockData, 0, packetAndData, 8, blockData.Length);

                        if (!SetAndGetParameters(ATTRIBUTE_ID.UpdateFile, packetAndData, 1000))
                        {
                            m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'C207');");
                            m_eventManager.OnDebugOutput("Update Failure C2_7: UpdateFile Failed");
                            updateFailed = true;
                            break;
                        }
                        // Computed before IncrementBlock, so with 3 blocks the values are 0, 33
                        // and 66; 0 is never sent since lastPercentComplete starts at 0, and 100
                        // is sent after the loop.
                        int percentComplete = (int)(m_FirmwareUpdateFile.CurrentBlock * 100) / m_FirmwareUpdateFile.BlockCount;
                        if (lastPercentComplete != percentComplete)
                        {
                            m_eventManager.OnExecuteJavascript($"HandleFirmwareProgress({percentComplete});");
                            m_eventManager.OnDebugOutput($"### REPORTING UPDATE PERCENT {percentComplete}%");
                            lastPercentComplete = percentComplete;
                        }
                        // Returns false after the last block; the 1 ms pause only runs between
                        // blocks.
                        areMoreBlocksToSend = m_FirmwareUpdateFile.IncrementBlock();
                        if (areMoreBlocksToSend)
                            Task.Delay(1).Wait();
                    }

                    // Runs after both success and failure, so the device is always told to leave
                    // the bootloader.
                    ExitBootloader();
                    if (!updateFailed)
                    {
                        m_eventManager.OnExecuteJavascript("HandleFirmwareProgress(100);");
                        m_eventManager.OnDebugOutput("###### FIRMWARE UPDATE COMPLETE!");
                    }
                }
                catch (Exception e)
                {
                    // Any exception also leaves the bootloader, but ExitBootloader itself may
                    // throw here.
                    m_eventManager.OnExecuteJavascript("HandleFirmwareProgress('fail', 'C208');");
                    m_eventManager.OnDebugOutput("DeviceQuararixLtdBootloaderProtocol.FirmwareUpdateTask Task threw an exception: " + e.Message);
                    ExitBootloader();
                }

            });
        }

        /// <summary>
        /// Parses a firmware file with a FLASHFILE prefix and a FRAMEHDR marker followed by a
        /// big-endian start address and size, and serves the image as fixed-size blocks.
        /// </summary>
        class C2UP_FirmwareUpdateFile
        {
            const string CONST_FLASHFILE = "FLASHFILE";
            //Used as a flag to determine where the single frame is located.
            const string CONST_FRAMEHDR = "FRAMEHDR";
            const string CONST_SETINDHDR = "SETINHDR";

            uint StartAddress = 0x00;
            uint UploadSize = 0x00;
            uint DataStartIndex = 0x00;
            byte[] buffer;
            public C2UP_FirmwareUpdateFile(byte[] firmwareFile, uint _blockSize = 256)
            {
                // The file must begin with the ASCII bytes of FLASHFILE, or the constructor
                // throws.
                for (int i = 0; i < CONST_FLASHFILE.Length; i++)
                {
                    if (firmwareFile[i] != CONST_FLASHFILE[i])
                    {
                        throw new InvalidDataException("DeviceQuararixLtdBootloaderProtocol.FirmwareUpdateFile Invalid File.");
                    }
                }

                int firmwareStartIndex = 0;

                bool foundHeader = false;
                int hdrCheckIndex = 0;
                // Counts consecutive bytes that match FRAMEHDR; firmwareStartIndex ends on the
                // marker's last byte.
                for (int i = 0; i < firmwareFile.Length; i++)
                {
                    if (firmwareFile[i] == CONST_FRAMEHDR[hdrCheckIndex])
                        hdrCheckIndex++;
                    else
                        hdrCheckIndex = 0;

                    if (hdrCheckIndex == CONST_FRAMEHDR.Length)
                    {
                        firmwareStartIndex = i;
                        foundHeader = true;
                        break;
                    }
                }
                if (!foundHeader)
                {
                    throw new InvalidDataException("DeviceQuararixLtdBootloaderProtocol.FirmwareUpdateFile Invalid File 2.");
                }

                // Skips the two bytes after the marker: with the marker ending at 40, the address
                // is read from 43-46, the size from 47-50, and data starts at 51.
                StartAddress += (uint)firmwareFile[firmwareStartIndex + 3] << 24;
                StartAddress += (uint)firmwareFile[firmwareStartIndex + 4] << 16;
                StartAddress += (uint)firmwareFile[firmwareStartIndex + 5] << 8;
                StartAddress += (uint)firmwareFile[firmwareStartIndex + 6] << 0;

                UploadSize += (uint)firmwareFile[firmwareStartIndex + 7] << 24;
                UploadSize += (uint)firmwareFile[firmwareStartIndex + 8] << 16;
                UploadSize += (uint)firmwareFile[firmwareStartIndex + 9] << 8;
                UploadSize += (uint)firmwareFile[firmwareStartIndex + 10] << 0;

                DataStartIndex = (uint)(firmwareStartIndex + 11);
                CurrentBlock = 0;

                BlockSize = _blockSize;

                buffer = firmwareFile;
                // Rounds up: an upload size of 2500 with 1024-byte blocks gives 3 blocks.
                BlockCount = (int)Math.Ceiling(((decimal)UploadSize / BlockSize));
                return;
            }

            public uint BlockSize
            {
                get; private set;
            }

            public int BlockCount
            {
                get; private set;
            }

            /// <summary>
            /// Block 2 with size 1024 and start 0x1000 gives 0x1800.
            /// </summary>
            public uint CurrentAddress
            {
                get { return (CurrentBlock * BlockSize) + StartAddress; }
            }

            public uint CurrentBlock
            {
                get; private set;
            }

            /// <summary>
            /// Moves to the next block and returns whether it is still within BlockCount.
            /// </summary>
            public bool IncrementBlock()
            {
                CurrentBlock++;
                return CurrentBlock < BlockCount;
            }
            /// <summary>
            /// Always returns BlockSize bytes; the last block is zero-padded, e.g. block 2 of 2500
            /// bytes copies 452 bytes. When the file is too short the copy is skipped and the block
            /// is all zeros.
            /// </summary>
            public byte[] BlockData
            {
                get
                {
                    byte[] blockData = new byte[BlockSize];
                    uint length = Math.Min(BlockSize, UploadSize - (CurrentBlock * BlockSize));
                    if (buffer.Length >= (CurrentBlock * BlockSize) + DataStartIndex + length)
                        Buffer.BlockCopy(buffer, (int)((CurrentBlock * BlockSize) + DataStartIndex), blockData, 0, (int)length);
                    return blockData;
                }
            }
        }//End C2UP_FirmwareUpdateFile

        /// <summary>
        /// Sets DTR and RTS, waits 250 ms, clears DTR and waits 1 s for the device to start; it
        /// returns false at the first failed control transfer and skips the later steps.
        /// </summary>
        private bool EnterBootloader()
        {
            if (!SetResetPin(true) || !SetBootloaderPin(true))
                return false;
            Task.Delay(250).Wait();
            if (!SetResetPin(false))
                return false;
            Task.Delay(1000).Wait();
            return true;
        }

        /// <summary>
        /// Waits 1 s, sets DTR and clears RTS, waits 250 ms, then clears DTR.
        /// </summary>
        private bool ExitBootloader()
        {
            Task.Delay(1000).Wait();
            if (!SetResetPin(true) || !SetBootloaderPin(false))
                return false;
            Task.Delay(250).Wait();
            if (!SetResetPin(false))
                return false;
            return true;
        }

        /// <summary>
        /// Drives the bridge's DTR line; SetBootloaderPin drives RTS.
        /// </summary>
        private bool SetResetPin(bool value)
        {
            return SiliconLabs_CP210_ControlTransfer.CP210_SetDTR(m_currentUsbInterface, value);
        }

        private bool SetBootloaderPin(bool value)
        {
            return SiliconLabs_CP210_ControlTransfer.CP210_SetRTS(m_currentUsbInterface, value);
        }

        #endregion Interface API Implementation





    }
}
