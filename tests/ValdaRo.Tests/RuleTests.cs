/*
 * Checks, without any speaker, how Firmware tells image types and versions apart and builds page
 * frames. Also checks how UARTFrame computes len and crc, the exact size STMInfo.FromBytes
 * accepts, when UploadResult counts as a success, and how FirmwareFilesSetup picks releases and
 * matches versions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace ValdaRo.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// A 150-byte image (three pages, the last a part page) holding text at offset 10.
        /// </summary>
        static Firmware Image(string text)
        {
            // Apart from the text at offset 10, every byte is zero, so only the text can decide
            // the type and version.
            byte[] bytes = new byte[150];
            Encoding.ASCII.GetBytes(text).CopyTo(bytes, 10);
            return new Firmware(bytes, "image.bin");
        }

        [Fact]
        public void FirmwareTypeAndVersionFollowTheNeedle()
        {
            // The text after "Evdera version = " becomes the main version, padded with NULs;
            // "EVDERA_LL-" marks a low-latency image, whose version comes back unpadded.
            Firmware main = Image("Evdera version = 2.1.0");
            Assert.IsType<MainFirmwareType>(main.Type);
            Assert.Equal("2.1.0", main.Version.TrimEnd('\0'));

            Firmware lowLatency = Image("EVDERA_LL-1.2.0");
            Assert.IsType<LowLatencyFirmwareType>(lowLatency.Type);
            Assert.Equal("1.2.0", lowLatency.Version);

            // Without either marker, the type is unknown, its version is "Unknown", and asking it
            // for a frame throws ArgumentException.
            Firmware unknown = Image("no version here");
            Assert.IsType<UnknownFirmwareType>(unknown.Type);
            Assert.False(unknown.Type.IsValid());
            Assert.Equal("Unknown", unknown.Version);
            Assert.Throws<ArgumentException>(() => unknown.GetFrame(0));
        }

        [Fact]
        public void FirstPageStartsTheWriteAndLaterPagesContinueIt()
        {
            Firmware main = Image("Evdera version = 2.1.0");
            // Page 0 opens the write and page 2, the part page, continues it. Each image type uses
            // its own pair of frame types.
            Assert.Equal((byte)UARTFrameType.FR_WRITE_START, main.GetFrame(0).type);
            Assert.Equal((byte)UARTFrameType.FR_WRITE_PAGE, main.GetFrame(2).type);

            Firmware lowLatency = Image("EVDERA_LL-1.2.0");
            Assert.Equal((byte)UARTFrameType.FR_RFMOD_WRITE_START, lowLatency.GetFrame(0).type);
            Assert.Equal((byte)UARTFrameType.FR_RFMOD_WRITE_PAGE, lowLatency.GetFrame(2).type);
        }

        [Fact]
        public void FrameLengthAndChecksumCoverAllFromLen()
        {
            var frame = new UARTFrame(UARTFrameType.FR_WRITE_PAGE, 0x01020304, new byte[] { 1, 2, 250 });

            // len counts the four address bytes, the data and the two trailing zero bytes: 4 + 3 +
            // 2 = 9.
            Assert.Equal(9, frame.len);
            // len 9 + type 2 + address bytes 10 + data 253 + trailing zeros.
            Assert.Equal(0xaaaaaaaa + 274, frame.crc);
        }

        [Fact]
        public void StmInfoNeedsExactly128Bytes()
        {
            // One byte short and one byte over are both rejected, so FromBytes accepts nothing but
            // exactly 128 bytes.
            Assert.Throws<ArgumentException>(() => STMInfo.FromBytes(new byte[127]));
            Assert.Throws<ArgumentException>(() => STMInfo.FromBytes(new byte[129]));
        }

        [Fact]
        public void SkippedUploadCountsAsSuccess()
        {
            // A null result means that update was skipped. A skipped update does not count against
            // success, so even a result with neither update set is a success.
            var mainOnly = new UploadResult { MainUploadResult = new UploadProgress { State = UploadProgressState.Success } };

            Assert.True(mainOnly.IsSuccess);
            Assert.True(new UploadResult().IsSuccess);
        }

        [Fact]
        public void ReleaseIsFirstEntryAndVersionsMatchExactly()
        {
            // Each release is the first entry of its list, not the highest version. The lookups
            // compare whole version strings, so "2.0" does not match "2.0.3".
            var setup = new FirmwareFilesSetup
            {
                Motherboard = new List<FirmwareFileInfo> { new FirmwareFileInfo { Version = "2.1.0" }, new FirmwareFileInfo { Version = "2.0.3" } },
                LowLatency = new List<FirmwareFileInfo> { new FirmwareFileInfo { Version = "1.2.0" }, new FirmwareFileInfo { Version = "1.1.0" } }
            };

            Assert.Same(setup.Motherboard[0], setup.MotherboardRelease);
            Assert.Same(setup.LowLatency[0], setup.LowLatencyRelease);
            Assert.Same(setup.Motherboard[1], setup.GetMotherboardVersion("2.0.3"));
            Assert.Null(setup.GetMotherboardVersion("2.0"));
            Assert.Same(setup.LowLatency[1], setup.GetLowLatencyVersion("1.1.0"));
            Assert.Null(setup.GetLowLatencyVersion("1.1"));
        }
    }
}
