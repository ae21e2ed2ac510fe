/*
 * DeviceRenvaVel variant whose firmware-update packets use a 62-byte block framed as 0x01, the
 * data and an additive checksum. Acknowledgements are checked against that stored checksum, and
 * other packets are only zero-padded to 64 bytes.
 */
using System;

using SolraFen.USB;
using SolraFen.Devices;

namespace SolraFen.Boards
{
    internal class BoardRenvaVelHitachi : DeviceRenvaVel
    {
        private byte lastCrc;
        private byte updateBlockSize = 62;
        /// <summary>
        /// 62 matches the data slots at offsets 1 to 62 between the 0x01 prefix and the checksum
        /// byte.
        /// </summary>
        public override byte UpdateBlockSize { get { return updateBlockSize; } }

        public BoardRenvaVelHitachi(IUsbInterface usbInterface, IEventManager eventManager, bool isAttachedThroughAXHUB = false)
            : base(usbInterface, eventManager, isAttachedThroughAXHUB)
        {
        }

        public override byte[] WrapPacket(byte[] packet)
        {
            byte[] buffer = new byte[64];

            // Only in the base class's firmware-send state is the frame prefixed and checksummed;
            // lastCrc keeps the checksum so IsFwAckValid can match the board's reply.
            if (m_receiverState == RECEIVER_STATE.SEND_FIRMWARE_UPDATE_PACKET)
            {
                buffer[0] = 0x01;
                Buffer.BlockCopy(packet, 0, buffer, 1, packet.Length);
                buffer[63] = CalculateHitachiChecksum(packet);
                lastCrc = buffer[63];
            }
            else
            {
                Buffer.BlockCopy(packet, 0, buffer, 0, packet.Length);
            }

            return buffer;
        }

        /// <summary>
        /// Byte sum that wraps modulo 256, taken over the payload only; e.g. {0x80, 0x90} sums to
        /// 0x110 and yields 0x10.
        /// </summary>
        public static byte CalculateHitachiChecksum(byte[] input)
        {
            byte crc = 0;
            foreach (byte b in input)
            {
                crc += b;
            }

            return crc;
        }

        /// <summary>
        /// A firmware acknowledgement is valid only if its first byte echoes the checksum of the
        /// last update packet sent.
        /// </summary>
        public override bool IsFwAckValid(byte[] packet)
        {
            if (packet[0] == lastCrc)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Completion is signaled by a first byte of zero.
        /// </summary>
        public override bool IsFwDoneValid(byte[] packet)
        {
            if (packet[0] == 0x00)
            {
                return true;
            }
            return false;
        }
    }
}
