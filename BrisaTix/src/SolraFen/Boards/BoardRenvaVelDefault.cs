/*
 * Board driver that adds nothing to DeviceRenvaVel, so framing and protocol come entirely from the
 * base class; the AX-HUB flag defaults to false.
 */
using SolraFen.USB;
using SolraFen.Devices;

namespace SolraFen.Boards
{
    class BoardRenvaVelDefault : DeviceRenvaVel
    {
        public BoardRenvaVelDefault(IUsbInterface usbInterface, IEventManager eventManager, bool isAttachedThroughAXHUB = false)
            : base(usbInterface, eventManager, isAttachedThroughAXHUB)
        {
        }
    }
}
