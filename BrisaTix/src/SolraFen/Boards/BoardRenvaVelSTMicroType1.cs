/*
 * DeviceRenvaVel variant that sends packets zero-padded to 64 bytes with no header. A packet
 * longer than 64 bytes makes the copy throw.
 */
using System;

using SolraFen.USB;
using SolraFen.Devices;

namespace SolraFen.Boards
{
    internal class BoardRenvaVelSTMicroType1 : DeviceRenvaVel
    {
        public BoardRenvaVelSTMicroType1(IUsbInterface usbInterface, IEventManager eventManager, bool isAttachedThroughAXHUB = false)
            : base(usbInterface, eventManager, isAttachedThroughAXHUB)
        {
        }

        public override byte[] WrapPacket(byte[] packet)
        {
            byte[] buffer = new byte[64];
            Buffer.BlockCopy(packet, 0, buffer, 0, packet.Length);

            return buffer;
        }
    }
}
