/*
 * Builds and checks the 64-byte HID frames used by BoardRenvaVelMicrochipType2. An outgoing frame
 * holds a header byte, a direction byte, a payload length, the payload, and an XOR checksum in the
 * last byte. Incoming frames are accepted by header and direction only, and unwrapping copies out
 * the number of bytes given by the length byte.
 */
using System;

using SolraFen.USB;
using SolraFen.Devices;

namespace SolraFen.Boards
{
    internal class BoardASWC
    {
        // Constants
        private const byte HID_HEADER = 0x55;
        private const byte HID_FROM_PC = 0xB0;
        private const byte HID_FROM_BOARD = 0xA0;
        private const byte HID_EOT = 0x04;

        /// <summary>
        /// The payload fills bytes 3 to 62, so it can hold at most 60 bytes; a longer payload makes
        /// BlockCopy throw. Byte 63 is still zero when the XOR runs, so the checksum covers bytes 0
        /// to 62. For payload {0x01}: 0x55 ^ 0xB0 ^ 0x01 ^ 0x01 = 0xE5.
        /// </summary>
        public static byte[] WrapPacket(byte[] packet)
        {
            byte[] buffer = new byte[64];
            buffer[0] = HID_HEADER;
            buffer[1] = HID_FROM_PC;
            buffer[2] = (byte)packet.Length;
            Buffer.BlockCopy(packet, 0, buffer, 3, packet.Length);
            buffer[63] = CalculateXorChecksum(buffer);

            return buffer;
        }

        /// <summary>
        /// Copies packet[2] bytes, starting at offset 3, into a zeroed 64-byte buffer; the checksum
        /// byte is not examined.
        /// </summary>
        public static byte[] UnwrapPacket(byte[] packet)
        {
            byte[] buffer = new byte[64];
            Buffer.BlockCopy(packet, 3, buffer, 0, packet[2]);

            return buffer;
        }

        /// <summary>
        /// Checks only the header byte and the board-to-host direction byte.
        /// </summary>
        public static bool IsPacketValid(byte[] packet)
        {
            bool result = false;

            if ((packet.Length != 0) &&
                (packet[0] == HID_HEADER) &&
                (packet[1] == HID_FROM_BOARD))
            {
                result = true;
            }

            return result;
        }

        public static byte CalculateXorChecksum(byte[] input)
        {
            byte crc = 0;
            for (int i = 0; i < input.Length; i++)
            {
                crc ^= input[i];
            }

            return crc;
        }
    }
}
