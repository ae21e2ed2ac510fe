/*
 * Stands in for a device behind a hub until it learns what is plugged in, then hands control to a
 * matching device object. DeviceDiscovery sets a waiting flag and writes a three-byte request.
 * OnDataReceived, subscribed in the constructor, waits for a six-byte reply that starts with the
 * same two header bytes, reads a vendor id and product id from it, and builds the matching board
 * or device class with the same USB interface and event manager. Once a target is built, this
 * object unsubscribes, opens the target, starts its discovery, and from then on forwards commands
 * and packet operations to it.
 */
using SolraFen.USB;

namespace SolraFen.Devices
{
    class DeviceAXHUB : IDeviceInterface
    {
        /// <summary>
        /// Device chosen from the hub's reply. It is null until detection succeeds, and while it is
        /// null the packet methods using ?. return null.
        /// </summary>
        IDeviceInterface m_targetInterface;
        IUsbInterface m_usbInterface;
        IEventManager m_eventManager;

        public bool IsAttachedThroughAXHUB => true;
        /// <summary>
        /// Set by DeviceDiscovery and cleared only once a target is built, so replies arriving at
        /// other times are ignored, and an unrecognised id pair leaves it set for a later reply.
        /// </summary>
        bool m_waitingOnDeviceInfo = false;
        public DeviceAXHUB(IUsbInterface usbInterface, IEventManager eventManager)
        {
            this.m_usbInterface = usbInterface;
            this.m_eventManager = eventManager;
            m_usbInterface.OnDataReceived += OnDataReceived;
        }

        public void OnDataReceived(byte[] receivePacket)
        {
            if(m_waitingOnDeviceInfo && receivePacket.Length == 6 && receivePacket[0] == 0x5A && receivePacket[1] == 0xA5)
            {
                // The ids are big-endian: bytes 0x04 and 0xD8 at positions 2 and 3 give (0x04 <<
                // 8) + 0xD8 = 0x04D8.
                int VID = (receivePacket[2] << 8) + receivePacket[3];
                int PID = (receivePacket[4] << 8) + receivePacket[5];
                BrisaTix.DebugOutputOverlay.WriteLine("AXHUB DETECTED VID/PID " + VID.ToString() + "/" + PID.ToString());

                // Stays null for any id pair not listed, including a listed vendor id with an
                // unlisted product id; in that case no target is chosen and this object keeps
                // listening.
                IDeviceInterface targetDevice = null;
                switch (VID)
                {
                    case 0x04D8://plugged usb device VID
                        if (PID == 0xF805 || PID == 0x003C)//plugged usb device PID
                        {
                            targetDevice = new Boards.BoardRenvaVelDefault(m_usbInterface, m_eventManager, true);
                        }
                        else if (PID == 0xF745)//plugged usb device PID
                        {
                            targetDevice = new Boards.BoardRenvaVelMicrochipType2(m_usbInterface, m_eventManager, true);
                        }
                        else if(PID == 0xDF)
                        {
                            targetDevice = new DeviceCDC(m_usbInterface, m_eventManager, true);
                        }
                        break;
                    case 0x0310:
                        if(PID == 0x01A0)
                        {
                            targetDevice = new DeviceCDC(m_usbInterface, m_eventManager, true);
                        }
                        break;
                    case 0x0483:
                        if (PID == 0x5750)
                        {
                            targetDevice = new Boards.BoardRenvaVelSTMicroType1(m_usbInterface, m_eventManager, true);
                        }
                        else if (PID == 0x572B)//plugged usb device PID
                        {
                            targetDevice = new Boards.BoardRenvaVelSTMicroType2(m_usbInterface, m_eventManager, true);
                        }
                        else if (PID == 0x572A)
                        {
                            // This type is built through a factory method that takes no hub flag,
                            // unlike the board constructors in this switch.
                            targetDevice = DeviceQuararix.Create(m_usbInterface, m_eventManager);
                        }
                        break;
                    case 0x045B:
                        if(PID == 0x2013)
                        {
                            targetDevice = new SolraFen.Boards.BoardRenvaVelHitachi(m_usbInterface, m_eventManager, true);
                        }
                        break;
                    case 0x10C4:
                        if(PID == 0xEA60)
                        {
                            targetDevice = DeviceQuararix.Create(m_usbInterface, m_eventManager);
                        }
                        break;
                }

                if(targetDevice != null)
                {
                    // After this, received data no longer reaches this method, so the reply check
                    // cannot run again once a target exists.
                    m_usbInterface.OnDataReceived -= OnDataReceived;
                    // The target is opened and its discovery started before it is stored. If
                    // either call throws, the target is not stored and the waiting flag stays set.
                    targetDevice.Open();
                    targetDevice.DeviceDiscovery();
                    m_targetInterface = targetDevice;
                    m_waitingOnDeviceInfo = false;
                }
            }
        }

        public void DeviceDiscovery()
        {
            m_waitingOnDeviceInfo = true;
            byte[] waitForChip = new byte[] { 0x5A, 0xA5, 0x01 };
            m_usbInterface.WriteAsync(waitForChip);
        }
        /// <summary>
        /// Before a target exists, only the deviceDiscovery command has an effect and every other
        /// command is dropped; afterwards every command passes straight to the target.
        /// </summary>
        public void InvokeWriteToUSB(string cmd, byte[] buffer)
        {
            if(m_targetInterface == null)
            {
                if(cmd == "deviceDiscovery")
                {
                    DeviceDiscovery();
                }
            }
            else
            {
                m_targetInterface.InvokeWriteToUSB(cmd, buffer);
            }
        }
        /// <summary>
        /// Opens only the shared USB interface; the target is opened separately once it is
        /// detected.
        /// </summary>
        public bool Open()
        {
            if(m_usbInterface.Open(m_eventManager))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Closes the shared USB interface directly rather than through the target.
        /// </summary>
        public void Close()
        {
            m_usbInterface?.Close();
        }
        public byte[] WrapPacket(byte[] packet)
        {
            return m_targetInterface?.WrapPacket(packet);
        }
        public byte[] UnwrapPacket(byte[] packet)
        {
            return m_targetInterface?.UnwrapPacket(packet);
        }
        /// <summary>
        /// Calls the target without a null check, so this method and the next one need detection to
        /// have completed.
        /// </summary>
        public bool IsPacketValid(byte[] packet)
        {
            return m_targetInterface.IsPacketValid(packet);
        }
        public bool IsUnwrappedPacketValid(byte[] packet)
        {
            return m_targetInterface.IsUnwrappedPacketValid(packet);
        }
        public byte[] CreateCommandPacket(byte command, byte length, byte[] payloadData)
        {
            return m_targetInterface?.CreateCommandPacket(command, length, payloadData);
        }
    }
}
