/*
 * Android USB accessory identified by serial, manufacturer and model; ElderixDeviceHandler matches
 * manufacturer and model to choose a driver.
 */
using System.Collections.Generic;

namespace SolraFen.USB
{
    public interface IUsbAccessoryAndroid : IUsbInterface
    {
        string Serial { get; }

        string Manufacturer { get; }

        string Model { get; }

        // returns a list of IUsbAccessory interfaces
        List<IUsbAccessoryAndroid> GetAttachedAccessories();
    }
}
