/*
 * Contract for the drivers ElderixDeviceHandler creates. It covers framing helpers, the receive
 * callback, discovery, the write entry point used by the page, and the open/close lifecycle.
 */
namespace SolraFen.Devices
{
    public interface IDeviceInterface
    {
        bool IsAttachedThroughAXHUB { get; }

        byte[] WrapPacket(byte[] packet);

        byte[] UnwrapPacket(byte[] packet);

        bool IsPacketValid(byte[] packet);

        bool IsUnwrappedPacketValid(byte[] packet);

        byte[] CreateCommandPacket(byte command, byte length, byte[] payloadData);

        void OnDataReceived(byte[] receivePacket);

        void DeviceDiscovery();

        void InvokeWriteToUSB(string cmd, byte[] buffer);

        bool Open();

        void Close();
    }
}
