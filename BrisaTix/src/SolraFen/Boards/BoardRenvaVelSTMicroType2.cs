/*
 * DeviceRenvaVel variant with no overrides, so it behaves exactly like the base driver.
 */
using SolraFen.USB;
using SolraFen.Devices;

namespace SolraFen.Boards
{
    internal class BoardRenvaVelSTMicroType2 : DeviceRenvaVel
    {
        public BoardRenvaVelSTMicroType2(IUsbInterface usbInterface, IEventManager eventManager, bool isAttachedThroughAXHUB = false)
            : base(usbInterface, eventManager, isAttachedThroughAXHUB)
        {
        }
    }
}
