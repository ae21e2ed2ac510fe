/*
 * Callbacks through which drivers and the device handler report USB lifecycle, permission and
 * connection results, and ask the host to run JavaScript, toast or log.
 */
using SolraFen.USB;

namespace SolraFen
{
    public interface IEventManager
    {
        void OnDeviceAttached(IUsbInterface usbInterface);

        void OnDeviceDetached();

        void OnUserPermissionRequested();

        void OnUserPermissionGranted();

        void OnUserPermissionDenied();

        void OnDeviceConnectionSuccess(IUsbInterface usbInterface);

        void OnDeviceConnectionFailed(IUsbInterface usbInterface);

        void OnExecuteJavascript(string javascript);

        void OnToast(string toastText);

        void OnDebugOutput(string message);
    }
}
