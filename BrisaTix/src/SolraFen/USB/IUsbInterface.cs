/*
 * Declares a USB connection: opening with an event manager, closing, asynchronous byte reads and
 * writes, and an event that carries received bytes.
 */
using System;
using System.Threading.Tasks;

namespace SolraFen.USB
{
    public interface IUsbInterface
    {
        bool IsOpen { get; }
        bool Open(IEventManager eventManager);
        void Close();
        Task<byte[]> ReadAsync();
        Task<bool> WriteAsync(byte[] data);
        event Action<byte[]> OnDataReceived;
    }
}
