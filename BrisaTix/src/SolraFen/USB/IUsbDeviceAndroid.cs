/*
 * Describes an Android USB device: identifying properties, a list of attached devices and control
 * transfers, on top of the open, close, read and write members of IUsbInterface.
 */
using System.Collections.Generic;

namespace SolraFen.USB
{
    public interface IUsbDeviceAndroid : IUsbInterface
    {
        int VendorId { get; }
        int ProductId { get; }
        string SerialNumber { get; }
        string ProductName { get; }
        string ManufacturerName { get; }
        List<IUsbDeviceAndroid> GetAttachedDevices();
        bool ControlTransfer(byte requestType, int request, int value, int index, byte[] buffer, int length);
    }
}
