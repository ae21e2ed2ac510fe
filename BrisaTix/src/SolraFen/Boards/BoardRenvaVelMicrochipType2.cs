/*
 * DeviceRenvaVel variant that hands wrapping, unwrapping and validation of HID frames to
 * BoardASWC.
 */
using SolraFen.USB;
using SolraFen.Devices;

namespace SolraFen.Boards
{
    internal class BoardRenvaVelMicrochipType2 : DeviceRenvaVel
    {
        // Constants
        private const byte HID_HEADER = 0x55;
        private const byte HID_FROM_PC = 0xB0;
        private const byte HID_FROM_BOARD = 0xA0;

        public BoardRenvaVelMicrochipType2(IUsbInterface usbInterface, IEventManager eventManager, bool isAttachedThroughAXHUB = false)
            : base(usbInterface, eventManager, isAttachedThroughAXHUB)
        {
        }

        public override byte[] WrapPacket(byte[] packet)
        {
            return BoardASWC.WrapPacket(packet);
        }

        public override byte[] UnwrapPacket(byte[] packet)
        {
            return BoardASWC.UnwrapPacket(packet);
        }

        public override bool IsPacketValid(byte[] packet)
        {
            return BoardASWC.IsPacketValid(packet);
        }
    }
}
