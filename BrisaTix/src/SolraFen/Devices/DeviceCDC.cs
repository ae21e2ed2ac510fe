/*
 * Adds reassembly of streamed serial data on top of the default board class. Incoming chunks are
 * appended to a 512-byte buffer. When the buffer holds a start marker followed by an end marker,
 * that span goes to the base class as one packet and the buffer is emptied. Single-byte
 * acknowledgements and short sequences beginning with a firmware acknowledgement are forwarded
 * outside that framing. Discovery first sets up the serial line through control transfers, then
 * turns on keep-alive.
 */
using System;
using SolraFen.USB;

namespace SolraFen.Devices
{
    class DeviceCDC : SolraFen.Boards.BoardRenvaVelDefault
    {
        IUsbInterface m_usbInterface;
        /// <summary>
        /// Accumulates partial packets between calls. m_bufferOffset is the count of valid bytes at
        /// its start, and every reset zeroes all 512 bytes.
        /// </summary>
        byte[] m_buffer = new byte[512];
        int m_bufferOffset = 0;

        public DeviceCDC(USB.IUsbInterface usbInterface, IEventManager eventManager, bool isAttachedThroughAXHUB = false):
            base(usbInterface, eventManager, isAttachedThroughAXHUB)
        {
            m_usbInterface = usbInterface;
            Array.Clear(m_buffer, 0, m_buffer.Length);
        }
        public override void DeviceDiscovery()
        {
            // Control transfers need the Android device interface. Without it only a debug message
            // is sent, but keep-alive is still turned on below.
            if(!(m_usbInterface is IUsbDeviceAndroid))
            {
                m_eventManager.OnDebugOutput("DeviceCDC(): Error - Interface is not of type IUsbDeviceAndroid to use Control Transfers.");
            }

            if (m_usbInterface is IUsbDeviceAndroid)
            {
                (m_usbInterface as IUsbDeviceAndroid).ControlTransfer(0x21, 0x22, 0x02, 0x0000, null, 0);//SET CONTROL RTS/DTR

                byte[] lineStateRequest = new byte[] { 0x00, 0xC2, 0x01, 0x00, 0x00, 0x00, 0x08 };
                (m_usbInterface as IUsbDeviceAndroid).ControlTransfer(0x21, 0x20 , 0x00, 0x00, lineStateRequest, lineStateRequest.Length);//LINE STATE REQUEST
                (m_usbInterface as IUsbDeviceAndroid).ControlTransfer(0x21, 0x22 , 0x03, 0x0000, null, 0);//SET CONTROL RTS/DTR
            }
            SendKeepAlive = true;
        }
        public override void OnDataReceived(byte[] receivePacket)
        {
            if(!m_usbInterface.IsOpen)
            {
                return;
            }
            if(receivePacket.Length == 0)
            {
                return;
            }
            else if(receivePacket.Length == 1 && receivePacket[0] == 0xff)
            {
                return;
            }

            // When a chunk does not fit in the free space, earlier bytes are dropped. With 500
            // bytes held, a 20-byte chunk exceeds the 12 bytes free, so the buffer restarts at 0.
            // A chunk over 512 bytes is discarded entirely.
            if (receivePacket.Length > m_buffer.Length - m_bufferOffset)
            {
                Array.Clear(m_buffer, 0, m_buffer.Length);
                m_bufferOffset = 0;
                if (receivePacket.Length > m_buffer.Length)
                {
                    return;
                }
            }

            Buffer.BlockCopy(receivePacket, 0, m_buffer, m_bufferOffset, receivePacket.Length);
            m_bufferOffset += receivePacket.Length;

            // IndexOf scans the whole array, not just the filled part, which is why resets zero
            // it: otherwise stale bytes past the offset would be found as markers. Only the first
            // start marker and the first end marker are considered.
            int startByteIndex = Array.IndexOf(m_buffer, SOT);
            int endByteIndex = Array.IndexOf(m_buffer, EOT);
            if (startByteIndex >= 0 && endByteIndex >= 4 && endByteIndex > startByteIndex)
            {
                // The span includes both markers: a start at 2 and an end at 9 give an 8-byte
                // packet. Any bytes after the end marker are lost when the buffer is cleared.
                byte[] validPacket = new byte[endByteIndex - startByteIndex + 1];
                Buffer.BlockCopy(m_buffer, startByteIndex, validPacket, 0, validPacket.Length);

                base.OnDataReceived(validPacket);

                Array.Clear(m_buffer, 0, m_buffer.Length);
                m_bufferOffset = 0;
                return;
            }
            // A lone ACK or FW_DONE byte clears any partial data and is delivered by itself.
            if(receivePacket.Length == 1)
            {
                if (receivePacket[0] == ACK || receivePacket[0] == FW_DONE)
                {
                    Array.Clear(m_buffer, 0, m_buffer.Length);
                    m_bufferOffset = 0;
                    base.OnDataReceived(receivePacket);
                    return;
                }
            }
            // A chunk of at most two bytes is treated as part of an acknowledgement sequence if it
            // starts with FW_ACK or the buffer does. Other chunks stay buffered until a frame
            // completes or an overflow reset.
            if (receivePacket.Length <= 2)
            {
                if (receivePacket[0] == FW_ACK || m_buffer[0] == FW_ACK)
                {
                    if (m_bufferOffset + receivePacket.Length > m_buffer.Length)
                    {
                        Array.Clear(m_buffer, 0, m_buffer.Length);
                        m_bufferOffset = 0;
                        return;
                    }
                    // Example: FW_ACK arrives alone, so the offset equals the chunk length of 1
                    // and the method waits. A following 1-byte chunk that is not ACK or FW_DONE
                    // makes the offset 2, and both bytes go to the base class together.
                    if (m_bufferOffset == receivePacket.Length)
                    {
                        // First part of the sequence: it is already in the buffer, wait for the rest
                    }
                    else
                    {
                        byte[] sequence = new byte[m_bufferOffset];
                        Buffer.BlockCopy(m_buffer, 0, sequence, 0, m_bufferOffset);
                        base.OnDataReceived(sequence);
                        Array.Clear(m_buffer, 0, m_buffer.Length);
                        m_bufferOffset = 0;
                    }
                    return;
                }
            }
        }
    }
}
