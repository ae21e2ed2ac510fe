/*
 * Chooses a protocol handler for a USB device from its reported product name. Five bootloader
 * names get a bootloader-protocol handler, one name gets an updater-protocol handler, and anything
 * else returns null after logging.
 */
using System;
using SolraFen.USB;
namespace SolraFen.Devices
{
	
	internal class DeviceQuararix
	{
		public DeviceQuararix() { }
		public static IDeviceInterface Create( IUsbInterface usbinterface, IEventManager eventManager )
		{
			System.Console.WriteLine("DeviceQuararix(): Initializing");
			string name;
			// Only an IUsbDeviceAndroid exposes ProductName, so any other interface type returns
			// null before the switch.
			if (usbinterface is IUsbDeviceAndroid)
			{
				name = (usbinterface as IUsbDeviceAndroid).ProductName;
			}
			else
			{
				Console.Error.WriteLine("DeviceQuararix(): Error Initializing - Interface is not of type IUsbDeviceAndroid!");
				return null; //We Failed To Find A Device That Works, We Are Dead Outta Here.
			}
			switch (name)
			{
				case "Elderix_1":
				case "Elderix_2":
				case "Elderix_3":
				case "Elderix_4":
				case "Elderix_5":
					eventManager.OnDebugOutput("DeviceQuararix(): Device found using bootloader protocol: "+name);
					return new DeviceQuararixLtdBootloaderProtocol(usbinterface,eventManager,false);
				case "Elderix_M":
					eventManager.OnDebugOutput("DeviceQuararix(): Device found using updater protocol: "+name);
					return new DeviceQuararixLtdUpdaterProtocol(usbinterface,eventManager);
				// Names match exactly and are case-sensitive, so callers must null-check the
				// result.
				default:
					eventManager.OnDebugOutput("DeviceQuararix(): Error Initializing - Unknown bus description.");
					return null;
			}
		}
	}
}
