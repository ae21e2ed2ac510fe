/*
 * Picks a driver for the attached USB hardware, opens it, and reports each step to the event
 * manager, which turns events into JavaScript calls. Initialize subscribes once to the platform's
 * attach, detach and permission callbacks and then scans. Attach and permission-granted events
 * rescan, and detach closes the current driver. All scans and closes share one lock. A scan walks
 * the attached interfaces and builds a driver from an accessory's manufacturer and model or from
 * an Android device's vendor and product id. It stops at the first driver that opens, and reports
 * failures to the page as codes E00 to E03.
 */
using System;
using System.Collections.Generic;

using SolraFen.USB;
using SolraFen.Devices;
using SolraFen.Boards;
using Xamarin.Forms;
using Newtonsoft.Json;

namespace BrisaTix
{
    public class ElderixDeviceHandler
    {
        /// <summary>
        /// Receives every status event; in the app this is HybridWebViewPage.
        /// </summary>
        private SolraFen.IEventManager m_eventManager;
        /// <summary>
        /// Driver for the current hardware; null when nothing matched or before the first scan.
        /// </summary>
        private IDeviceInterface m_deviceInterface;
        /// <summary>
        /// Last interface examined by a scan, even if no driver matched it; the early-return test
        /// in GetElderixDeviceInterface checks this one.
        /// </summary>
        private IUsbInterface m_usbInterface;
        private bool m_initialized;
        /// <summary>
        /// Serializes scans and closes that can come from the UI thread (checkForDevices) and from
        /// platform USB callbacks.
        /// </summary>
        private Object m_DeviceInterfaceLock = new Object();

        public ElderixDeviceHandler(SolraFen.IEventManager eventManager)
        {
            m_eventManager = eventManager;
        }

        public void Initialize()
        {
            // The flag keeps repeated checkForDevices requests from subscribing the same handlers
            // again; every call after the first only rescans.
            if (!m_initialized)
            {
                UsbInterfaces.SubscribeToOnDeviceAttached(OnDeviceAttached);
                UsbInterfaces.SubscribeToOnDeviceDetached(OnDeviceDetached);
                UsbInterfaces.SubscribeToOnPermissionGranted(OnPermissionGranted);
                m_initialized = true;
            }

            lock (m_DeviceInterfaceLock)
            {
                GetElderixDeviceInterface();
            }
        }

        public void GetElderixDeviceInterface()
        {
            // If the last interface examined is still open, the scan is skipped entirely and no
            // events fire. For example, a second checkForDevices while connected does nothing.
            if ((m_usbInterface != null) &&
                m_usbInterface.IsOpen)
            {
                return;
            }

            // The previous driver is closed and dropped before the scan, so a scan that finds
            // nothing leaves no driver behind.
            if (m_deviceInterface != null)
            {
                m_deviceInterface.Close();
            }
            m_deviceInterface = null;

            List<IUsbInterface> availableDevicesList = SolraFen.USB.UsbInterfaces.GetAttachedDevices();

            // m_usbInterface and m_deviceInterface are reset for each candidate, so after the loop
            // they describe the device that opened or the last one tried.
            foreach (IUsbInterface usbInterface in availableDevicesList)
            {
                m_usbInterface = usbInterface;
                m_deviceInterface = null;

                // Android and Apple accessories are matched on exact manufacturer and model
                // strings, and both map to the same DeviceAXHUB driver.
                if ((usbInterface is IUsbAccessoryAndroid) ||
                    usbInterface is IUsbAccessoryApple)
                {
                    if (usbInterface is IUsbAccessoryAndroid)
                    {
                        IUsbAccessoryAndroid usbAccessory = (IUsbAccessoryAndroid)usbInterface;
                        if ((usbAccessory.Manufacturer == "Belvora Electronics") &&
                        (usbAccessory.Model == "AX-HUB"))
                        {
                            m_deviceInterface = new DeviceAXHUB(usbInterface, m_eventManager);
                        }
                    }
                    else if (usbInterface is IUsbAccessoryApple)
                    {
                        IUsbAccessoryApple usbAccessory = (IUsbAccessoryApple)usbInterface;
                        if ((usbAccessory.Manufacturer == "RenvaVel") &&
                        (usbAccessory.Model == "257336"))
                        {
                            m_deviceInterface = new DeviceAXHUB(usbInterface, m_eventManager);
                        }
                    }
                }
                else if (usbInterface is IUsbDeviceAndroid)
                {
                    IUsbDeviceAndroid usbDevice = (IUsbDeviceAndroid)usbInterface;
                    switch (usbDevice.VendorId)
                    {
                        case 0x04d8:
                            if ((usbDevice.ProductId == 0xF805) ||
                                (usbDevice.ProductId == 0x3C))
                            {
                                m_deviceInterface = new BoardRenvaVelDefault(usbInterface, m_eventManager);
                            }
                            else if (usbDevice.ProductId == 0xF745)
                            {
                                m_deviceInterface = new BoardRenvaVelMicrochipType2(usbInterface, m_eventManager);
                            }
                            else if (usbDevice.ProductId == 0xDF)
                            {
                                /* Interface with no bridge chip attached. Only used for internal QA */
                                m_deviceInterface = new DeviceCDC(usbInterface, m_eventManager, false);
                            }
                            break;

                        case 0x0310:
                            if (usbDevice.ProductId == 0x1A0)
                            {
                                /* Interface with no bridge chip attached. Only used for internal QA */
                                m_deviceInterface = new DeviceCDC(usbInterface, m_eventManager, false);
                            }
                            break;

                        case 0x0483:
                            if (usbDevice.ProductId == 0x5750)
                            {
                                m_deviceInterface = new BoardRenvaVelSTMicroType1(usbInterface, m_eventManager);
                            }
                            else if (usbDevice.ProductId == 0x572B)
                            {
                                m_deviceInterface = new BoardRenvaVelSTMicroType2(usbInterface, m_eventManager);
                            }
                            else if (usbDevice.ProductId == 0x572A)
                            {
                                // This pair gets its driver from the DeviceQuararix.Create factory
                                // instead of a constructor; the same factory serves the
                                // 0x10c4/0xEA60 pair below.
                                m_deviceInterface = DeviceQuararix.Create(usbInterface, m_eventManager);
                            }
                            break;

                        case 0x045B:    // Hitachi VID
                            if (usbDevice.ProductId == 0x2013)
                            {
                                m_deviceInterface = new BoardRenvaVelHitachi(usbInterface, m_eventManager);
                            }
                            break;

                        case 0x0403:    // FTDI VID
                            if (usbDevice.ProductId == 0x6001)  // FT230X
                            {
                                m_deviceInterface = new DeviceSerialAdapter(usbInterface, m_eventManager);
                            }
                            break;

                        case 0x10c4: // Silicon Labs VID
                            if (usbDevice.ProductId == 0xEA60)  // CP2103
                            {
                                m_deviceInterface = DeviceQuararix.Create(usbInterface, m_eventManager);
                            }
                            break;
                    }                    
                }

                // The attach event (toast and 'attached' JavaScript) fires before Open. On success
                // the loop breaks, so later devices are not examined. On failure E01 is sent, the
                // driver is closed and the next device is tried.
                if (m_deviceInterface != null)
                {
                    try
                    {
                        m_eventManager.OnDeviceAttached(usbInterface);

                        if (m_deviceInterface.Open())
                        {
                            m_eventManager.OnDeviceConnectionSuccess(usbInterface);
                            break;
                        }
                        else
                        {
                            m_eventManager.OnDeviceConnectionFailed(usbInterface);
                            m_eventManager.OnExecuteJavascript($"HandleConnectionError('E01');");
                            m_deviceInterface.Close();
                        }
                    }
                    catch (Exception)
                    {
                        m_eventManager.OnExecuteJavascript($"HandleConnectionError('E02');");
                        m_deviceInterface.Close();
                    }
                }
                else
                {
                    // Sent once for each attached interface with no matching driver, so two
                    // unknown devices produce two E03 calls.
                    m_eventManager.OnExecuteJavascript($"HandleConnectionError('E03');");
                }

            }

            // E00 is sent only for an empty device list; a list with no recognized devices yields
            // E03 calls but no E00.
            if (availableDevicesList.Count <= 0)
            {
                m_eventManager.OnExecuteJavascript($"HandleConnectionError('E00');");
            }
        }

        /// <summary>
        /// Does nothing when no driver is set. It does not take the lock, so it can run while a
        /// scan is replacing the driver.
        /// </summary>
        public void InvokeWriteToUSB(string cmd, byte[] buffer)
        {
            m_deviceInterface?.InvokeWriteToUSB(cmd, buffer);
        }

        /// <summary>
        /// Shares the lock with Initialize, so a platform attach event runs the same scan as a page
        /// request.
        /// </summary>
        private void OnDeviceAttached()
        {
            lock (m_DeviceInterfaceLock)
            {
                GetElderixDeviceInterface();
            }
        }

        /// <summary>
        /// The driver is closed but the reference is kept; the next scan calls Close on it again
        /// and clears it. Detach is reported without checking which device left.
        /// </summary>
        private void OnDeviceDetached()
        {
            lock (m_DeviceInterfaceLock)
            {
                m_deviceInterface?.Close();
                m_eventManager.OnDeviceDetached();
            }
        }

        /// <summary>
        /// A grant is reported first and then triggers a rescan through OnDeviceAttached; a denial
        /// is only reported.
        /// </summary>
        private void OnPermissionGranted(bool granted)
        {
            if (granted)
            {
                m_eventManager.OnUserPermissionGranted();
                OnDeviceAttached();
            }
            else
            {
                m_eventManager.OnUserPermissionDenied();
            }
        }
    }
}
