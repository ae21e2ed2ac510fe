using System;
using System.Linq;
using Android.Hardware.Usb;
using SolraFen.Boards;
using SolraFen.Devices;
using SolraFen.USB.Droid;
using StandIn;
using Xunit;

namespace BrisaTix.Tests
{
    /// <summary>The framing rules that the board jobs rest on.</summary>
    public class BoardRuleTests
    {
        /// <summary>
        /// The board has no reply rules, so it never answers. That is enough because these tests
        /// only build and check frames and never transfer them.
        /// </summary>
        private static UsbDeviceAndroid Usb(string productName = null) => new UsbDeviceAndroid(new UsbDevice(0x04D8, 0xF805, productName, new Board("")));

        [Fact]
        public void RenvaVelCommandPacketEndsWithChecksumAndEot_IdentificationUses0x58()
        {
            var board = new BoardRenvaVelDefault(Usb(), null);

            // All three packets start 01 F0, followed by the command and the data length (00, then
            // 03), then the data, and end with one checksum byte and 04.
            Assert.Equal(Board.Hex("01 F0 20 00 EB 04"), board.CreateCommandPacket(0x20, 0, new byte[0]));
            Assert.Equal(Board.Hex("01 F0 A0 03 10 01 00 57 04"), board.CreateCommandPacket(0xA0, 3, new byte[] { 0x10, 0x01, 0x00 }));
            Assert.Equal(Board.Hex("01 F0 10 03 A0 01 0F 58 04"), board.CreateCommandPacket(0x10, 3, new byte[] { 0xA0, 0x01, 0x0F }));
        }

        [Fact]
        public void BoardIdParsesTaggedFieldsAndShortensDottedVersions()
        {
            // Each field is a tag byte (1A, 1B, 1C) and a length byte (09, 03, 03) followed by
            // that many bytes, inside a frame that starts 01 0F 10 and ends 00 04.
            var id = new DeviceRenvaVel.BoardIdClass(Board.Hex("01 0F 10 1A 09 43 57 49 32 35 37 33 33 38 1B 03 31 2E 32 1C 03 33 2E 34 00 04"));

            Assert.Equal("CWI257338", id.boardId);
            Assert.Equal("120", id.bootVersion);
            Assert.Equal("340", id.applicationVersion);
        }

        [Fact]
        public void BoardIdReadsVersionsFromTheApplicationBoardIdBlockOfMostBoards()
        {
            // 0x1D block: boot version at +1, application version at +6, board id at +11 when byte +9 is 0
            byte[] block = new byte[] { 0x1D, 0x14 }.Concat(System.Text.Encoding.ASCII.GetBytes("101")).Concat(new byte[] { 0, 0 })
                .Concat(System.Text.Encoding.ASCII.GetBytes("205")).Concat(new byte[] { 0, 0 }).Concat(System.Text.Encoding.ASCII.GetBytes("CWI257400")).ToArray();
            // The same 01 0F 10 … 00 04 frame as above, but here it carries the 0x1D block instead
            // of the separate tagged fields.
            var id = new DeviceRenvaVel.BoardIdClass(new byte[] { 0x01, 0x0F, 0x10 }.Concat(block).Concat(new byte[] { 0x00, 0x04 }).ToArray());

            Assert.Equal("101", id.bootVersion);
            Assert.Equal("205", id.applicationVersion);
            Assert.Equal("CWI257400", id.applicationBoardId);
        }

        [Fact]
        public void AswcPacketIsWrappedIn64BytesWithXorChecksumAndUnwrappedByItsLength()
        {
            byte[] wrapped = BoardASWC.WrapPacket(new byte[] { 0x01, 0xF0, 0xA0 });

            Assert.Equal(64, wrapped.Length);
            Assert.Equal(Board.Hex("55 B0 03 01 F0 A0"), wrapped.Take(6));
            // An XOR over all 64 bytes that comes to 0 means the checksum byte cancels the header,
            // the payload and the zero padding.
            Assert.Equal(0, wrapped.Aggregate(0, (x, b) => x ^ b));
            // A request frame built by WrapPacket is not accepted as a valid packet, while the 55
            // A0 reply below is.
            Assert.False(BoardASWC.IsPacketValid(wrapped));

            byte[] reply = Board.Hex("55 A0 02 01 0F 99");
            Assert.True(BoardASWC.IsPacketValid(reply));
            // The reply's length byte 02 covers only 01 0F, and the third byte read back is 00.
            Assert.Equal(new byte[] { 0x01, 0x0F, 0x00 }, BoardASWC.UnwrapPacket(reply).Take(3));
        }

        [Fact]
        public void HitachiChecksumIsTheByteSumAndZeroMeansDone()
        {
            var board = new BoardRenvaVelHitachi(Usb(), null);

            // Worked sum: 0xF0 + 0x3A + 0x02 = 0x12C, of which only the low byte 0x2C is kept.
            Assert.Equal(0x2C, BoardRenvaVelHitachi.CalculateHitachiChecksum(new byte[] { 0xF0, 0x3A, 0x02 }));
            Assert.True(board.IsFwDoneValid(new byte[] { 0x00 }));
            Assert.False(board.IsFwDoneValid(new byte[] { 0x38 }));
            Assert.Equal(64, board.WrapPacket(new byte[] { 0x01, 0x04 }).Length);
        }

        [Fact]
        public void BootloaderFrameCarriesLengthAndChecksum_OnlyIntactFramesFromTheInterfaceAreValid()
        {
            var bootloader = new DeviceQuararixLtdBootloaderProtocol(Usb("Elderix_1"), null);

            Assert.Equal(Board.Hex("AA FF 08 00 00 08"), bootloader.CreateCommandPacket(0x08, 0, null));
            // D4 is the low byte of the sum of the bytes after AA 55: 01 + 00 + 02 + 68 + 69 =
            // 0xD4. The 00 02 matches the two payload bytes 68 69. Each of the three altered
            // frames below is rejected.
            Assert.True(bootloader.IsPacketValid(Board.Hex("AA 55 01 00 02 68 69 D4")));
            Assert.False(bootloader.IsPacketValid(Board.Hex("AA 55 01 00 02 68 69 D5")));
            Assert.False(bootloader.IsPacketValid(Board.Hex("AA 55 01 00 03 68 69 D4")));
            Assert.False(bootloader.IsPacketValid(Board.Hex("AB 55 01 00 02 68 69 D4")));
        }

        [Fact]
        public void UpdaterFrameKeepsLengthCheckBitsAndChecksum()
        {
            var updater = new DeviceQuararixLtdUpdaterProtocol(Usb("Elderix_M"), null);

            byte[] frame = updater.CreateCommandPacket(0x11, 0, null);
            // F2 is the low byte of the sum from the third byte up to the one before the last: 01
            // + 11 + 00 + E0 + 00 = 0xF2.
            Assert.Equal(Board.Hex("10 03 01 11 00 E0 00 F2"), frame);
            Assert.True(updater.IsPacketValid(frame));
            // The checksum here also matches (01 + 11 + C0 = 0xD2), so only the changed check bits
            // in C0 make this frame invalid.
            Assert.False(updater.IsPacketValid(Board.Hex("10 03 01 11 00 C0 00 D2")));
            Assert.False(updater.IsPacketValid(Board.Hex("10 03 01 11 00 E0 00 F3")));
            // The checksum again holds: 01 + 11 + 0C + A0 + 02 + 56 + 31 = 0x147, whose low byte
            // is 47. Only the two payload bytes come back.
            Assert.Equal(Board.Hex("56 31"), updater.UnwrapPacket(Board.Hex("10 03 01 11 0C A0 02 56 31 47")));
        }

        [Fact]
        public void UpdaterFrameOf256BytesOrMoreKeepsTheHighBitsOfItsLength()
        {
            var updater = new DeviceQuararixLtdUpdaterProtocol(Usb("Elderix_M"), null);
            byte[] payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

            // 300 bytes is 0x12C, more than one byte can count. The test checks the expected 0x61
            // at index 5 and that the frame passes IsPacketValid and unwraps to the same payload.
            byte[] frame = updater.CreateCommandPacket(0x03, 0, payload);
            Assert.Equal(0x61, frame[5]);
            Assert.True(updater.IsPacketValid(frame));
            Assert.Equal(payload, updater.UnwrapPacket(frame));
        }
    }
}
