/*
 * Subscription points for platform USB attach, detach and permission events; the permission
 * callback receives whether access was granted.
 */
using System;

namespace SolraFen.USB
{
    public interface IStaticUsbServices
    {
        void SubscribeToOnDeviceAttached(Action OnDeviceAttaced);
        void SubscribeToOnDeviceDetached(Action OnDeviceDetached);
        void SubscribeToOnPermissionGranted(Action<bool> OnPermissionGranted);
    }
}
