/*
 * Drives the firmware updater of a board with vendor 0x0483, product 0x572A and product name
 * Elderix_M, from the page's ajax and usbCommand calls down to a board that answers written frames
 * according to rule text. Connect plugs the board in and waits for detection. Update loads a
 * firmware file from a TestServer and only then starts the update. Each test passes by waiting for
 * the JS lines the app sends back: progress percentages, 100, or a failure code when the file is
 * refused or a frame gets no answer.
 */
using System.Linq;
using Android.Hardware.Usb;
using Xunit;

namespace BrisaTix.Tests
{
    /// <summary>The Quararix updater protocol (Elderix_M), from MainActivity to a stand-in board answering its frames.</summary>
    public class UpdaterJobTests
    {
        /// <summary>
        /// Each rule line pairs the bytes written to the board with the reply it sends back; the
        /// discovery test relies on these two answers alone.
        /// </summary>
        private const string Versions = @"
            10 03 01 11 => 10 03 01 11 0C 60 04 56 31 2E 32 69
            10 03 01 12 => 10 03 01 12 0C 60 04 32 2E 30 37 4A";
        /// <summary>
        /// Without these two answers, as in the C206 test, the transfer is never answered.
        /// </summary>
        private const string Updates = @"
            10 03 01 FF => 10 03 01 FF 0C E0 00 EC
            10 03 01 03 => 10 03 01 03 0C E0 00 F0";

        // FLASHFILE header, start address 0x1000, 2048 bytes: two blocks of 1024
        private static readonly byte[] Firmware = System.Text.Encoding.ASCII.GetBytes("FLASHFILEFRAMEHDR")
            .Concat(new byte[] { 0, 0, 0, 0, 0x10, 0, 0, 0, 0x08, 0 }).Concat(new byte[2048]).ToArray();

        // the same header, 3072 bytes: three blocks; the rules answer the blocks at 0x1000 and 0x1400 only
        private static readonly byte[] ThreeBlockFirmware = System.Text.Encoding.ASCII.GetBytes("FLASHFILEFRAMEHDR")
            .Concat(new byte[] { 0, 0, 0, 0, 0x10, 0, 0, 0, 0x0C, 0 }).Concat(new byte[3072]).ToArray();
        /// <summary>
        /// Block frames carry their address: 0x1000 for the first block and 0x1000 + 1024 = 0x1400
        /// for the second, while a third block at 0x1800 has no rule here.
        /// </summary>
        private const string FirstTwoBlocks = @"
            10 03 01 FF => 10 03 01 FF 0C E0 00 EC
            10 03 01 03 02 E4 08 00 00 10 00 => 10 03 01 03 0C E0 00 F0
            10 03 01 03 02 E4 08 00 00 14 00 => 10 03 01 03 0C E0 00 F0";

        // the same header, 2304 bytes: two blocks of 1024 and a last one of 256 bytes of 5A
        private static readonly byte[] PartialBlockFirmware = System.Text.Encoding.ASCII.GetBytes("FLASHFILEFRAMEHDR")
            .Concat(new byte[] { 0, 0, 0, 0, 0x10, 0, 0, 0, 0x09, 0 }).Concat(new byte[2048]).Concat(Enumerable.Repeat((byte)0x5A, 256)).ToArray();
        /// <summary>
        /// Covers the frame for the block at 0x1800, whose data is 5A; together with FirstTwoBlocks
        /// it answers all three blocks of PartialBlockFirmware.
        /// </summary>
        private const string LastPartialBlock = @"
            10 03 01 03 02 E4 08 00 00 18 00 00 00 04 00 5A => 10 03 01 03 0C E0 00 F0";

        private static AppRun Connect(string rules)
        {
            // The rule text is given to the board, checkForDevices starts the search, and the
            // partial match accepts any detected line.
            var app = new AppRun(AppRun.Device(0x0483, 0x572A, rules, "Elderix_M"));
            app.Page("checkForDevices");
            app.WaitFor("UsbStateChange('detected'");
            return app;
        }

        private static void Update(AppRun app, TestServer server)
        {
            // The JSON is built by interpolation, so server.Url is used as it stands with
            // firmware.bin appended; the load must be reported as successful before
            // startFirmwareUpdate is sent.
            app.Page("ajax", $"{{\"url\": \"{server.Url}firmware.bin\", \"returnType\": \"firmwareFile\", \"cb\": \"Loaded\"}}");
            app.WaitFor("JS: Loaded({success: true, obj:null})");
            app.Page("usbCommand", "{\"cmd\": \"startFirmwareUpdate\", \"buffer\": null}");
        }

        [Fact]
        public void DiscoveryReportsTheBiosAndApplicationVersions()
        {
            using (var app = Connect(Versions))
            {
                app.Page("usbCommand", "{\"cmd\": \"deviceDiscovery\", \"buffer\": null}");
                // This board is reported with ASWC disabled, after its versions are set from the
                // Versions replies.
                app.WaitFor("JS: SetBoard({boardId: '', bootVersion: 'V1.2', applicationVersion: '2.07', isC2Device: 'true'});");
                app.WaitFor("JS: SetASWCEnabled(false);");
                app.WaitFor("JS: UsbStateChange('connected', { type: 'device'});");
            }
        }

        [Fact]
        public void FirmwareUpdateSendsEachBlockOfTheParsedFileTo100()
        {
            using (var server = new TestServer(Firmware))
            using (var app = Connect(Versions + Updates))
            {
                Update(app, server);
                // With two blocks of 1024 bytes the progress steps are 50 and 100; the longer
                // timeouts allow for the transfer.
                app.WaitFor("JS: HandleFirmwareProgress('updating');", 5000);
                app.WaitFor("JS: HandleFirmwareProgress(50);");
                app.WaitFor("JS: HandleFirmwareProgress(100);", 5000);
            }
        }

        [Fact]
        public void FirmwareUpdateSendsThePartialLastBlock()
        {
            using (var server = new TestServer(PartialBlockFirmware))
            using (var app = Connect(Versions + FirstTwoBlocks + LastPartialBlock))
            {
                Update(app, server);
                // Three blocks of 1024, 1024 and 256 bytes report 66 before 100, so the short last
                // block still counts as a whole step.
                app.WaitFor("JS: HandleFirmwareProgress(66);", 8000);
                app.WaitFor("JS: HandleFirmwareProgress(100);", 5000);
            }
        }

        [Fact]
        public void AFileWithoutItsHeaderIsRefused_StartingTheUpdateThenFailsWithC208()
        {
            using (var server = new TestServer(System.Text.Encoding.ASCII.GetBytes("NOT A FIRMWARE FILE")))
            using (var app = Connect(Versions + Updates))
            {
                app.Page("ajax", $"{{\"url\": \"{server.Url}firmware.bin\", \"returnType\": \"firmwareFile\", \"cb\": \"Loaded\"}}");
                // A file without the FLASHFILE header is refused at load with an empty obj, and
                // starting the update anyway ends in C208.
                app.WaitFor("JS: Loaded({success: false, obj:{}})");
                app.Page("usbCommand", "{\"cmd\": \"startFirmwareUpdate\", \"buffer\": null}");
                app.WaitFor("JS: HandleFirmwareProgress('fail', 'C208');", 8000);
            }
        }

        [Fact]
        public void FirmwareUpdateFailsWithC206WhenTheFileTransferIsNotAnswered()
        {
            using (var server = new TestServer(Firmware))
            using (var app = Connect(Versions))
            {
                Update(app, server);
                // Only the Versions rules are given, so the board never answers the transfer
                // frames; the app reports C206 and never reaches 100.
                app.WaitFor("JS: HandleFirmwareProgress('fail', 'C206');", 8000);
                Assert.DoesNotContain(app.Lines, line => line.Contains("HandleFirmwareProgress(100)"));
            }
        }

        [Fact]
        public void FirmwareUpdateFailsWithC207WhenABlockIsNotAnswered()
        {
            using (var server = new TestServer(ThreeBlockFirmware))
            using (var app = Connect(Versions + FirstTwoBlocks))
            {
                Update(app, server);
                // 33 is reported; the update then ends in C207, and 66 never appears.
                app.WaitFor("JS: HandleFirmwareProgress(33);", 8000);
                app.WaitFor("JS: HandleFirmwareProgress('fail', 'C207');", 15000);
                Assert.DoesNotContain(app.Lines, line => line.Contains("HandleFirmwareProgress(66)"));
            }
        }
    }
}
