/*
 * Runs the page's USB commands against boards with many vendor and product ids and checks both
 * sides: the JS and TOAST lines the app sends to the page, and the bytes it writes or the control
 * transfers it makes on the board. Connect plugs a device in and waits for detection, UsbCommand
 * sends one usbCommand message, and Trace flattens the board's traffic into one string that
 * WaitForTrace polls. Firmware tests must discover the board, load the file from a TestServer and
 * only then start the update, the order UpdateDiscoveredBoard keeps. Errors reach the page through
 * HandleConnectionError and HandleFirmwareProgress.
 */
using System;
using System.Linq;
using System.Threading;
using Android.Hardware.Usb;
using StandIn;
using Xunit;

namespace BrisaTix.Tests
{
    /// <summary>The USB jobs, from MainActivity through ElderixDeviceHandler and the device classes to a stand-in board.</summary>
    public class UsbJobTests
    {
        /// <summary>
        /// The identify reply that many rule sets here reuse, and the SetBoard call the page must
        /// receive once that reply is parsed.
        /// </summary>
        internal const string Identity = "01 0F 10 1A 09 43 57 49 32 35 37 33 33 38 1B 03 31 2E 32 1C 03 33 2E 34 00 04";
        internal const string SetBoard = "JS: SetBoard({boardId: \"CWI257338\", bootVersion: \"120\", applicationVersion: \"340\", applicationBoardId: \"\"});";
        /// <summary>
        /// One rule per line: the identify answer, the ASWC read, two ASWC writes that differ only
        /// in AA or BB and get replies ending 01 04 or 00 04, and single-byte answers to frames
        /// starting FF FF or AA AA, the firmware bytes the update tests send.
        /// </summary>
        private const string RenvaVelBoard = "01 F0 10 03 A0 01 0F 58 04 => " + Identity + @"
            55 B0 09 01 F0 A0 => 55 A0 3C 01 0F A0 10 11 12 13 14 15 16 17 18 19 1A 1B 1C 1D 1E 1F 20 21 22 23 24 25 26 27 28 29 2A 2B 2C 2D 2E 2F 30 31 32 33 34 35 36 37 38 39 3A 3B 3C 3D 3E 3F 40 41 42 43 44 45 46 00 04 00
            55 B0 06 01 F0 A1 01 AA => 55 A0 05 01 0F A1 01 04
            55 B0 06 01 F0 A1 01 BB => 55 A0 05 01 0F A1 00 04
            01 F0 20 00 EB 04 => 01 0F 20 00 00 04
            FF FF => 38
            AA AA => 41";
        /// <summary>
        /// Kept separate from BootloaderBoard so that a test can leave this answer out; that test
        /// then sees empty and None fields.
        /// </summary>
        private const string BootloaderApplicationId = @"
            AA FF 08 => AA 55 08 00 3C 41 44 50 31 32 33 20 45 6C 64 65 72 69 78 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 02 07 25";
        private const string BootloaderBoard = @"
            AA FF 01 => AA 55 01 00 10 42 6F 6F 74 6C 6F 61 64 65 72 20 76 31 2E 30 35 76
            AA FF 0A => AA 55 0A 00 01 00 0B
            AA FF 05 => AA 55 05 00 01 01 07
            AA FF 02 => AA 55 02 00 00 02
            AA FF 03 => AA 55 03 00 00 03
            AA FF 07 => AA 55 07 00 00 07
            AA FF 04 => AA 55 04 00 00 04";

        private static AppRun Connect(UsbDevice device)
        {
            var app = new AppRun(device);
            app.Page("checkForDevices");
            app.WaitFor("UsbStateChange('detected'");
            return app;
        }

        /// <summary>
        /// buffer is inserted raw, so callers pass JSON text: null by default, or a number array.
        /// </summary>
        private static void UsbCommand(AppRun app, string command, string buffer = "null")
        {
            app.Page("usbCommand", $"{{\"cmd\": \"{command}\", \"buffer\": {buffer}}}");
        }

        private static void WaitForTrace(Board board, string expected)
        {
            // Polls up to 150 times, 20 ms apart (about three seconds), rebuilding the trace each
            // time; the final Assert shows the whole trace when the text never appears.
            for (int i = 0; i < 150 && !Trace(board).Contains(expected); i++)
            {
                Thread.Sleep(20);
            }
            Assert.Contains(expected, Trace(board));
        }

        private static string Trace(Board board)
        {
            // Each write becomes uppercase hex with no separators followed by |, and then the
            // control transfers are appended, joined by |. A 9-byte write therefore shows as
            // 01F01003A0010F5804|, while a padded write matches only its start, without the |.
            return string.Concat(board.Writes.ToArray().Select(write => Convert.ToHexString(write) + "|")) + string.Join("|", board.ControlTransfers.ToArray());
        }

        private static void LoadFirmware(AppRun app, TestServer server)
        {
            app.Page("ajax", $"{{\"url\": \"{server.Url}firmware.bin\", \"returnType\": \"firmwareFile\", \"cb\": \"Loaded\"}}");
            app.WaitFor("JS: Loaded({success: true, obj:null})");
        }

        /// <summary>Reads the board until its SetBoard shows, loads the firmware and starts the update, as the page's buttons do.</summary>
        private static void UpdateDiscoveredBoard(AppRun app, TestServer server)
        {
            // SetBoard is awaited so that loading and the update start only after discovery has
            // finished.
            UsbCommand(app, "deviceDiscovery");
            app.WaitFor(SetBoard);
            LoadFirmware(app, server);
            UsbCommand(app, "startFirmwareUpdate");
        }

        [Fact]
        public void CheckForDevicesWithNothingPluggedInIsE00()
        {
            using (var app = new AppRun())
            {
                // With no device attached, checkForDevices answers E00.
                app.Page("checkForDevices");
                app.WaitFor("JS: HandleConnectionError('E00');");
            }
        }

        [Fact]
        public void AnUnknownDeviceIsE03()
        {
            // These ids match no board class, so the page gets E03 and never an attached line.
            using (var app = new AppRun(AppRun.Device(0x1234, 0x5678, "")))
            {
                app.Page("checkForDevices");
                app.WaitFor("JS: HandleConnectionError('E03');");
                Assert.DoesNotContain(app.Lines, line => line.Contains("attached"));
            }
        }

        [Fact]
        public void ADeviceWithoutPermissionAsksForIt_IsE01_ThenOpensOnceGranted()
        {
            // Lines are read once detection shows; needpermission must come first, then E01, then
            // permissiongranted, and the failure message lists all lines. 0x04D8 is 1240 and
            // 0xF805 is 63493 in the detected line.
            using (var app = new AppRun(AppRun.Device(0x04D8, 0xF805, "")))
            {
                app.Page("checkForDevices");
                app.WaitFor("UsbStateChange('detected', {type: 'device', vid: 1240, pid: 63493});");
                string[] lines = app.Lines;
                int needPermission = Array.IndexOf(lines, "JS: UsbStateChange('needpermission');");
                int e01 = Array.IndexOf(lines, "JS: HandleConnectionError('E01');");
                int granted = Array.IndexOf(lines, "JS: UsbStateChange('permissiongranted');");
                Assert.True(needPermission >= 0 && needPermission < e01 && e01 < granted, string.Join("\n", lines));
            }
        }

        [Fact]
        public void AnUnknownDeviceAfterABoardThatIsNotOpenYetIsE03()
        {
            // The known board is detected, while the unknown one after it still gets E03 and no
            // line with its vid, 0x1234 = 4660.
            using (var app = new AppRun(AppRun.Device(0x04D8, 0xF805, ""), AppRun.Device(0x1234, 0x5678, "")))
            {
                app.Page("checkForDevices");
                app.WaitFor("UsbStateChange('detected', {type: 'device', vid: 1240, pid: 63493});");
                app.WaitFor("JS: HandleConnectionError('E03');");
                Assert.DoesNotContain(app.Lines, line => line.Contains("vid: 4660"));
            }
        }

        [Fact]
        public void ADeniedPermissionIsToldToThePage()
        {
            using (var app = new AppRun(AppRun.Device(0x04D8, 0xF805, "")))
            {
                // Set before checkForDevices so that the permission request is refused; the page
                // hears permissiondenied and the board is never reported as detected.
                Phone.DenyPermission = true;
                app.Page("checkForDevices");
                app.WaitFor("JS: UsbStateChange('permissiondenied');");
                Assert.DoesNotContain(app.Lines, line => line.Contains("'detected'"));
            }
        }

        /// <summary>
        /// Each row gives the ids and product name that select a board class, whether its first
        /// traffic waits for deviceDiscovery, and the text expected in Trace: hex ending in | is a
        /// whole write, hex without it is the start of a longer write, and spaced text is a control
        /// transfer.
        /// </summary>
        [Theory]
        [InlineData(0x04D8, 0xF805, "", true, "01F01003A0010F5804|")]
        [InlineData(0x04D8, 0x003C, "", true, "01F01003A0010F5804|")]
        [InlineData(0x0483, 0x572B, "", true, "01F01003A0010F5804|")]
        [InlineData(0x04D8, 0xF745, "", true, "55B00901F01003A0010F5804")]
        [InlineData(0x0483, 0x5750, "", true, "01F01003A0010F58040000")]
        [InlineData(0x045B, 0x2013, "", true, "01F01003A0010F58040000")]
        [InlineData(0x04D8, 0x00DF, "", true, "21 22 0002")]
        [InlineData(0x0310, 0x01A0, "", true, "21 22 0002")]
        [InlineData(0x0403, 0x6001, "", true, "40 03 001A")]
        [InlineData(0x0483, 0x572A, "Elderix_1", false, "41 1E 0000 0000 00960000")]
        [InlineData(0x10C4, 0xEA60, "Elderix_M", false, "41 1E 0000 0000 00C20100")]
        public void EachBoardIsPickedByItsIdsAndTalksItsOwnWay(int vendorId, int productId, string productName, bool discover, string expected)
        {
            // The rule text is empty, so the board answers nothing and only what the app sends is
            // checked.
            UsbDevice device = AppRun.Device(vendorId, productId, "", productName);
            using (var app = Connect(device))
            {
                // The ids appear in decimal in the attached line.
                app.WaitFor($"UsbStateChange('attached', {{type: 'device', vid: {vendorId}, pid: {productId}}});");
                if (discover)
                {
                    UsbCommand(app, "deviceDiscovery");
                }
                WaitForTrace(device.Board, expected);
            }
        }

        [Fact]
        public void DeviceDiscoveryOnARenvaVelBoardSetsTheBoardAndEnablesAswc()
        {
            using (var app = Connect(AppRun.Device(0x04D8, 0xF805, RenvaVelBoard)))
            {
                // On this board, discovery leads to SetBoard, the connected state and ASWC being
                // enabled.
                UsbCommand(app, "deviceDiscovery");
                app.WaitFor(SetBoard);
                app.WaitFor("JS: UsbStateChange('connected', { type: 'device'})");
                app.WaitFor("JS: SetASWCEnabled(true);");
            }
        }

        [Fact]
        public void AswcValuesReachThePage_WritesAreToldSavedOrFailed()
        {
            using (var app = Connect(AppRun.Device(0x04D8, 0xF805, RenvaVelBoard)))
            {
                UsbCommand(app, "requestAswcInfo");
                // The page gets the reply's bytes 0x10 through 0x46 as the decimals 16 to 70.
                app.WaitFor("JS: SetASWCEnabled(new Uint8Array([16,17,18,19,20,21,22,23,24,25,26,27,28,29,30,31,32,33,34,35,36,37,38,39,40,41,42,43,44,45,46,47,48,49,50,51,52,53,54,55,56,57,58,59,60,61,62,63,64,65,66,67,68,69,70]));");
                // 1, 240, 161, 1, 170 is 01 F0 A1 01 AA in hex and matches the rule whose reply
                // ends 01 04, which is toasted as saved; with 187 (BB) the reply ends 00 04 and
                // the toast reports failure.
                UsbCommand(app, "writeASWC", "[1, 240, 161, 1, 170, 0]");
                app.WaitFor("TOAST: ASWC Settings Saved");
                UsbCommand(app, "writeASWC", "[1, 240, 161, 1, 187, 0]");
                app.WaitFor("TOAST: ASWC Write Failed");
            }
        }

        [Theory]
        [InlineData(44)]
        [InlineData(10)]
        public void FirmwareUpdateOfARenvaVelBoardRunsTo100(int lastBlockLength)
        {
            // 44 bytes of AA, then lastBlockLength bytes of FF: the second run is either as long
            // as the first or only 10 bytes, and both must reach 100 without a fail line.
            byte[] firmware = Enumerable.Repeat((byte)0xAA, 44).Concat(Enumerable.Repeat((byte)0xFF, lastBlockLength)).ToArray();
            using (var server = new TestServer(firmware))
            using (var app = Connect(AppRun.Device(0x04D8, 0xF805, RenvaVelBoard)))
            {
                UpdateDiscoveredBoard(app, server);
                app.WaitFor("JS: HandleFirmwareProgress('updateaccepted');");
                app.WaitFor("JS: HandleFirmwareProgress(100);", 10000);
                Assert.DoesNotContain(app.Lines, line => line.Contains("'fail'"));
            }
        }

        [Fact]
        public void FirmwareUpdateFailsWithCW01WhenTheBoardIsPulledOut()
        {
            // Empty rules, so the board answers nothing. The update is started without discovery
            // and is still accepted, which keeps it running until the unplug.
            UsbDevice device = AppRun.Device(0x04D8, 0xF805, "");
            using (var server = new TestServer(Enumerable.Repeat((byte)0xAA, 440).ToArray()))
            using (var app = Connect(device))
            {
                LoadFirmware(app, server);
                UsbCommand(app, "startFirmwareUpdate");
                app.WaitFor("JS: HandleFirmwareProgress('updateaccepted');");
                // Unplugging during the update must report CW01 and then detached.
                app.Unplug(device);
                app.WaitFor("JS: HandleFirmwareProgress('fail', 'CW01');");
                app.WaitFor("JS: UsbStateChange('detached', {type:'device'});");
            }
        }

        [Fact]
        public void FirmwareUpdateFailsWithCW01WhenTheBoardIsPulledOutDuringTheBlocks()
        {
            UsbDevice device = AppRun.Device(0x04D8, 0xF805, RenvaVelBoard);
            byte[] firmware = Enumerable.Repeat((byte)0xAA, 44).Concat(Enumerable.Repeat((byte)0xBB, 44)).ToArray();
            using (var server = new TestServer(firmware))
            using (var app = Connect(device))
            {
                UpdateDiscoveredBoard(app, server);
                // Progress 0 shows the update has reached its blocks; an unplug there must also
                // end in CW01.
                app.WaitFor("JS: HandleFirmwareProgress(0);", 10000);
                app.Unplug(device);
                app.WaitFor("JS: HandleFirmwareProgress('fail', 'CW01');");
            }
        }

        [Fact]
        public void MicrochipType2TalksInHidFrames()
        {
            // Frames to this board are wrapped as 55 B0 and a length, where 09 is the 9-byte
            // identify frame. The reply wraps Identity as 55 A0 1A, and 0x1A = 26 is Identity's
            // byte count.
            using (var app = Connect(AppRun.Device(0x04D8, 0xF745, "55 B0 09 01 F0 10 => 55 A0 1A " + Identity)))
            {
                UsbCommand(app, "deviceDiscovery");
                app.WaitFor(SetBoard);
            }
        }

        [Fact]
        public void STMicroType1PadsItsPacketsTo64Bytes()
        {
            // The rule includes zero bytes after the 9-byte frame, so it matches only a padded
            // write.
            using (var app = Connect(AppRun.Device(0x0483, 0x5750, "01 F0 10 03 A0 01 0F 58 04 00 00 00 => " + Identity)))
            {
                UsbCommand(app, "deviceDiscovery");
                app.WaitFor(SetBoard);
            }
        }

        [Fact]
        public void HitachiFirmwareBlocksCarryTheirChecksumWhichTheBoardEchoes()
        {
            // 62 x AA sums to 2C; the last block of zeros sums to 00, which the board answers when done
            const string hitachi = "01 F0 10 03 A0 01 0F 58 04 00 => " + Identity + @"
                01 F0 20 00 EB 04 00 => 01 0F 20 00 00 04
                01 AA => 2C
                01 00 => 00";
            // Two blocks: 62 bytes of AA are answered with 2C, because 62 × 0xAA = 10540 = 0x292C
            // and the low byte is 2C; 62 zero bytes are answered with 00.
            byte[] firmware = Enumerable.Repeat((byte)0xAA, 62).Concat(new byte[62]).ToArray();
            UsbDevice device = AppRun.Device(0x045B, 0x2013, hitachi);
            using (var server = new TestServer(firmware))
            using (var app = Connect(device))
            {
                UpdateDiscoveredBoard(app, server);
                app.WaitFor("JS: HandleFirmwareProgress(100);", 10000);
                // The block is written as 01, then the 62 AA bytes (124 hex characters), then 2C,
                // and the | shows that the checksum ends the write.
                Assert.Contains("01" + new string('A', 124) + "2C|", Trace(device.Board));
            }
        }

        [Fact]
        public void CdcRebuildsAReplyThatComesInTwoUsbPackets()
        {
            // Substring(9) drops the text 01 0F 10 so that 60 bytes of 20 sit between that header
            // and the rest: 3 + 60 + 23 = 86 bytes, which arrive in two packets.
            string longIdentity = "01 0F 10 " + string.Concat(Enumerable.Repeat("20 ", 60)) + Identity.Substring(9);
            using (var app = Connect(AppRun.Device(0x04D8, 0x00DF, "01 F0 10 03 A0 01 0F 58 04 => " + longIdentity)))
            {
                UsbCommand(app, "deviceDiscovery");
                app.WaitFor(SetBoard);
            }
        }

        [Fact]
        public void CdcJoinsAnAckSequenceThatComesInTwoUsbPackets()
        {
            // the 0x39 of the begin reply's second packet and the 39 41 of the first block's reply make one acknowledgement
            string cdc = "01 F0 10 03 A0 01 0F 58 04 => " + Identity + @"
                01 F0 20 00 EB 04 => 01 0F 20 00 00 04 " + string.Concat(Enumerable.Repeat("00 ", 58)) + @"39
                AA AA => 39 41
                FF FF => 38";
            // Two parts of 44 bytes, AA then FF; the begin reply above is 6 + 58 + 1 = 65 bytes,
            // so its final 39 spills into a later packet.
            byte[] firmware = Enumerable.Repeat((byte)0xAA, 44).Concat(Enumerable.Repeat((byte)0xFF, 44)).ToArray();
            using (var server = new TestServer(firmware))
            using (var app = Connect(AppRun.Device(0x04D8, 0x00DF, cdc)))
            {
                UpdateDiscoveredBoard(app, server);
                app.WaitFor("JS: HandleFirmwareProgress(100);", 10000);
                Assert.DoesNotContain(app.Lines, line => line.Contains("'fail'"));
            }
        }

        [Theory]
        [InlineData("01 60 " + Identity)]
        // noise before the reply, which goes on in the adapter's next packet after its own status bytes
        [InlineData("01 60 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 01 0F 10 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 20 01 60 20 20 20 20 20 20 20 20 20 20 1A 09 43 57 49 32 35 37 33 33 38 1B 03 31 2E 32 1C 03 33 2E 34 00 04")]
        public void FtdiSerialAdapterStripsItsStatusBytes(string reply)
        {
            // In both rows, the adapter's own bytes must be removed before the identity can be
            // parsed into SetBoard.
            using (var app = Connect(AppRun.Device(0x0403, 0x6001, "01 F0 10 03 A0 01 0F 58 04 => " + reply)))
            {
                UsbCommand(app, "deviceDiscovery");
                app.WaitFor(SetBoard);
            }
        }

        [Fact]
        public void AxHubHandsOverToTheBoardBehindIt()
        {
            // The hub is an accessory, not a device. Its rule answers 5A A5 01 with 04 D8 F8 05,
            // the ids of the board behind it, which the debug label shows as 1240/63493; the
            // identify frame then reaches that board.
            var hub = new UsbAccessory("Belvora Electronics", "AX-HUB", new Board("5A A5 01 => 5A A5 04 D8 F8 05\n01 F0 10 03 A0 01 0F 58 04 => " + Identity));
            using (var app = new AppRun(hub))
            {
                app.Page("checkForDevices");
                app.WaitFor("JS: UsbStateChange('detected', {type: 'accessory'});");
                UsbCommand(app, "deviceDiscovery");
                app.WaitFor(SetBoard);
                Assert.Contains("AXHUB DETECTED VID/PID 1240/63493", HybridWebViewPage.debugoutputlabel.Text);
            }
        }

        [Theory]
        [InlineData(512, 50)]
        [InlineData(640, 66)]
        public void QuararixBootloaderBoardIsIdentifiedAndUpdated_ThenRemembered(int size, int lastProgress)
        {
            // The header's last two bytes hold the size, high byte first: 512 gives 02 00 and 640
            // gives 02 80, followed by that many zero bytes.
            byte[] firmware = System.Text.Encoding.ASCII.GetBytes("FLASHFILEFRAMEHDR").Concat(new byte[] { 0, 0, 0, 0, 0x10, 0, 0, 0, (byte)(size >> 8), (byte)size }).Concat(new byte[size]).ToArray();
            UsbDevice device = AppRun.Device(0x10C4, 0xEA60, BootloaderBoard + BootloaderApplicationId, "Elderix_2");
            using (var server = new TestServer(firmware))
            using (var app = Connect(device))
            {
                // This control transfer is made on connect, before any command is sent.
                Assert.Contains("41 1E 0000 0000 00C20100", Trace(device.Board));
                UsbCommand(app, "deviceDiscovery");
                app.WaitFor("JS: SetBoard({boardId: 'ADP123', bootVersion: '1.05', applicationMajorVersion: '2', applicationMinorVersion: '07', isC2Device: 'true'});", 10000);
                LoadFirmware(app, server);
                UsbCommand(app, "startFirmwareUpdate");
                // 512 bytes report 50 and 640 bytes report 66 before 100.
                app.WaitFor($"JS: HandleFirmwareProgress({lastProgress});", 10000);
                app.WaitFor("JS: HandleFirmwareProgress(100);", 10000);
                // After the update, a second discovery lists ADP123 as a previously connected
                // device.
                UsbCommand(app, "deviceDiscovery");
                app.WaitFor("JS: SetPreviouslyConnectedC2Devices([\"ADP123\"], true);", 10000);
            }
        }

        [Fact]
        public void QuararixBootloaderBoardWithoutApplicationIdIsStillShownAndReset()
        {
            // Without BootloaderApplicationId's rule, that query gets no answer; the board is
            // still shown, with empty or None fields, and AAFF06000006 is written to it.
            UsbDevice device = AppRun.Device(0x10C4, 0xEA60, BootloaderBoard, "Elderix_2");
            using (var app = Connect(device))
            {
                UsbCommand(app, "deviceDiscovery");
                app.WaitFor("JS: SetBoard({boardId: '', bootVersion: '', applicationMajorVersion: 'None', applicationMinorVersion: 'None', isC2Device: 'true'});", 10000);
                WaitForTrace(device.Board, "AAFF06000006|");
            }
        }

        [Fact]
        public void PullingOutTheBoardClosesItAndTellsThePage()
        {
            UsbDevice device = AppRun.Device(0x04D8, 0xF805, RenvaVelBoard);
            using (var app = Connect(device))
            {
                // The unplug closes the board: a toast and the detached line follow,
                // checkForDevices then finds nothing (E00), and plugging the same device back in
                // gives a second detected line.
                app.Unplug(device);
                app.WaitFor("TOAST: Device detached");
                app.WaitFor("JS: UsbStateChange('detached', {type:'device'});");
                app.Page("checkForDevices");
                app.WaitFor("JS: HandleConnectionError('E00');");
                app.Plug(device);
                app.WaitFor("JS: UsbStateChange('detected'", count: 2);
            }
        }
    }
}
