using System;

using SolraFen.USB;
using SolraFen.Boards;

namespace SolraFen.Devices
{
    internal class DeviceSerialAdapter : BoardRenvaVelDefault
    {
        private IUsbDeviceAndroid m_usbInterface;
        private int m_bufferOffset;
        private byte[] m_buffer = new byte[128];

        public DeviceSerialAdapter(IUsbInterface usbInterface, IEventManager eventManager)
            : base(usbInterface, eventManager)
        {
            // On this path m_usbInterface stays null, so the later IsOpen checks and the lock
            // throw.
            if (!(usbInterface is IUsbDeviceAndroid))
            {
                Console.WriteLine("DeviceSerialAdapter(): Error - Interface is not of type IUsbDeviceAndroid!");
                return;
            }
            m_usbInterface = usbInterface as IUsbDeviceAndroid;
        }

        public override void DeviceDiscovery()
        {
            FindDeviceAt115200Baud();
        }

        private void FindDeviceAt115200Baud()
        {
            if (m_usbInterface.IsOpen)
            {
                // Stop Keep Alive thread for now
                SendKeepAlive = false;

                /* The FTDI documentation (see pages 24,25,26 of AN_120_FTDI_Drivers_Installation_Guide_for_Android_Applications_v1.4.pdf) states:
                   "All FTDI devices will be configured at 9600 baud, 8 bits, 1 stop bit, no parity and no flow control" */
                m_usbInterface.ControlTransfer(0x40, 0x00, 0, 0, null, 0);  /* Reset the Device */
                // The device reset restores the 9600 baud defaults, so latency, data format and
                // baud must be set after it.
                m_usbInterface.ControlTransfer(0x40, 0x01, 0, 0, null, 0);  /* Reset the Receive Buffer */
                m_usbInterface.ControlTransfer(0x40, 0x02, 0, 0, null, 0);  /* Reset the Transmit Buffer */
                m_usbInterface.ControlTransfer(0x40, 0x09, 100, 0, null, 0);    /* Set Latency Timer to 100ms */
                m_usbInterface.ControlTransfer(0x40, 0x04, 8, 0, null, 0);  /* Set Data Characteristics to 8 Data Bits, No Parity, 1 Stop Bit */
                // 26 is 3,000,000 / 115200 rounded down (26.04).
                m_usbInterface.ControlTransfer(0x40, 0x03, 26, 0, null, 0);   /* Set Baud Rate to 115200 */

                // Restart Keep Alive thread for now
                SendKeepAlive = true;
            }
        }

        private void FindDeviceAt19200Baud()
        {
            if (m_usbInterface.IsOpen)
            {
                // Stop Keep Alive thread for now
                SendKeepAlive = false;

                /* The FTDI documentation (see pages 24,25,26 of AN_120_FTDI_Drivers_Installation_Guide_for_Android_Applications_v1.4.pdf) states:
                   "All FTDI devices will be configured at 9600 baud, 8 bits, 1 stop bit, no parity and no flow control" */
                m_usbInterface.ControlTransfer(0x40, 0x00, 0, 0, null, 0);  /* Reset the Device */
                m_usbInterface.ControlTransfer(0x40, 0x01, 0, 0, null, 0);  /* Reset the Receive Buffer */
                m_usbInterface.ControlTransfer(0x40, 0x02, 0, 0, null, 0);  /* Reset the Transmit Buffer */
                m_usbInterface.ControlTransfer(0x40, 0x09, 100, 0, null, 0);    /* Set Latency Timer to 100ms */
                m_usbInterface.ControlTransfer(0x40, 0x04, 8, 0, null, 0);  /* Set Data Characteristics to 8 Data Bits, No Parity, 1 Stop Bit */
                // 32924 is 0x809C. Its low part, 156, is 3,000,000 / 19200 rounded down, and the
                // high bit carries the remaining fraction.
                m_usbInterface.ControlTransfer(0x40, 0x03, 32924, 0, null, 0);   /* Set Baud Rate to 19200 */

                // Restart Keep Alive thread for now
                SendKeepAlive = true;
            }
        }

        public override void OnDataReceived(byte[] receivePacket)
        {
            // Locking on the interface object keeps m_buffer and m_bufferOffset consistent against
            // other code locking the same instance.
            lock (m_usbInterface)
            {
                if (!m_usbInterface.IsOpen)
                {
                    return;
                }

                if (receivePacket.Length > 2)
                {
                    // receivePacket[1] contains the USB status of the XRX chip
                    if ((receivePacket[1] & 0xE) > 0)
                    {
                        // Fault detected reset the read side the FT230X for now
                        m_usbInterface.ControlTransfer(0x40, 0x00, 0, 0, null, 0);  /* Reset the Device */
                        m_bufferOffset = 0;
                    }
                    else
                    {
                        // The first two bytes of each packet are status bytes, so the payload
                        // starts at index 2 and a packet of length 2 or less is ignored.
                        int dataLength = receivePacket.Length - 2;
                        // If a payload would overrun the 128-byte buffer, the partial data is
                        // dropped and collection starts again from index 0.
                        if (m_bufferOffset + dataLength > m_buffer.Length)
                        {
                            Array.Clear(m_buffer, 0, m_buffer.Length);
                            m_bufferOffset = 0;
                        }
                        Buffer.BlockCopy(receivePacket, 2, m_buffer, m_bufferOffset, dataLength);

                        // Scan to see if we have the full packet
                        int dataStartIndex = Array.IndexOf(m_buffer, SOT);
                        int dataEndIndex = Array.IndexOf(m_buffer, EOT);
                        // EOT must sit at index 4 or later. Because the buffer is zeroed past the
                        // write position, the search only sees bytes received since the last
                        // clear. For example, SOT at 0 and EOT at 6 give a 7-byte message.
                        if ((dataStartIndex >= 0) && (dataEndIndex >= 4))
                        {
                            // Full message received
                            byte[] fullMessage = new byte[dataEndIndex - dataStartIndex + 1];
                            Buffer.BlockCopy(m_buffer, dataStartIndex, fullMessage, 0, fullMessage.Length);
                            base.OnDataReceived(fullMessage);
                            Array.Clear(m_buffer, 0, m_buffer.Length);
                            m_bufferOffset = 0;
                            return;
                        }

                        // Packet is in response to a command request, which is normal for the serial adapter
                        // The response packet will be 1-3 bytes long

                        if ((dataLength == 1) && ((receivePacket[2] == ACK) || (receivePacket[2] == FW_DONE)))
                        {
                            Array.Clear(m_buffer, 0, m_buffer.Length);
                            m_bufferOffset = 0;
                            Buffer.BlockCopy(receivePacket, 2, m_buffer, m_bufferOffset, dataLength);
                            base.OnDataReceived(m_buffer);
                            Array.Clear(m_buffer, 0, m_buffer.Length);
                            m_bufferOffset = 0;
                            return;
                        }

                        // An FW_ACK reply can come split over two reads. The first part is stored,
                        // and the second is recognised by FW_ACK already at m_buffer[0], appended,
                        // and the whole buffer is passed up.
                        if (((dataLength == 1) || (dataLength == 2)) && ((receivePacket[2] == FW_ACK) || (m_buffer[0] == FW_ACK)))
                        {
                            if (m_bufferOffset == 0)
                            {
                                Buffer.BlockCopy(receivePacket, 2, m_buffer, m_bufferOffset, dataLength);
                                m_bufferOffset += dataLength;
                                return;
                            }

                            Buffer.BlockCopy(receivePacket, 2, m_buffer, m_bufferOffset, dataLength);
                            m_bufferOffset += dataLength;
                            base.OnDataReceived(m_buffer);
                            Array.Clear(m_buffer, 0, m_buffer.Length);
                            m_bufferOffset = 0;
                            return;
                        }

                        if ((dataLength == 3) && (receivePacket[2] == FW_ACK))
                        {
                            Buffer.BlockCopy(receivePacket, 2, m_buffer, m_bufferOffset, dataLength);
                            m_bufferOffset += dataLength;
                            base.OnDataReceived(m_buffer);
                            Array.Clear(m_buffer, 0, m_buffer.Length);
                            m_bufferOffset = 0;
                            return;
                        }

                        // Part of a message: keep it and wait for the rest
                        m_bufferOffset += dataLength;
                        return;
                    }

                    m_bufferOffset = 0;
                }
            }
        }
    }
}
