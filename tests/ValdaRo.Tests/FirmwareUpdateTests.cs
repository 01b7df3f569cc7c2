/*
 * Runs the firmware catalogue, download and upload against SimulatedSpeaker devices. Each test
 * adds a speaker to range, and Connect in SpeakerTestBase pairs it, reads its versions and picks a
 * FirmwareDownloadFromEmbedded for its bootloader. Catalogue tests then compare
 * GetDataOnLatestFiles with what DownloadFirmware returns. Upload tests load images with Start and
 * pass them to Bluetooth.UpdateFirmware and UpdateLowLatencyFirmware. They then check the
 * acknowledgement frame each update ended on and the bytes the speaker holds in its two flash
 * arrays.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using InTheHand.Net.Sockets;
using Xunit;

namespace ValdaRo.Tests
{
    public class FirmwareUpdateTests : SpeakerTestBase
    {
        const string LowLatencyFile = "lowlatency-1.2.0.bin";

        /// <summary>
        /// Reads a resource named "firmware." plus the file name from the assembly that holds
        /// Bluetooth, to serve as the expected image bytes.
        /// </summary>
        static byte[] Embedded(string fileName)
        {
            using (Stream stream = typeof(Bluetooth).Assembly.GetManifestResourceStream("firmware." + fileName))
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Bootloader major 3 gives the brie catalogue and major 2 the acapella one; in both, the
        /// release comes before the older main image.
        /// </summary>
        [Theory]
        [InlineData(3u, "brie-main-2.1.0.bin", "brie-main-2.0.3.bin")]
        [InlineData(2u, "acapella-main-1.9.2.bin", "acapella-main-1.9.0.bin")]
        public async Task ConnectOffersTheBootloadersCatalogue(uint bootloaderMajor, string release, string older)
        {
            InRange(new SimulatedSpeaker("SBOT-1", bootloaderMajor, 0, 32768, "1.0.0", "1.1.0"));
            Connect("SBOT-1", out FirmwareDownload downloader);

            FirmwareFilesSetup setup = await downloader.GetDataOnLatestFiles();

            Assert.Equal(new[] { release, older }, setup.Motherboard.Select(f => f.FileName));
            Assert.Equal(new[] { LowLatencyFile }, setup.LowLatency.Select(f => f.FileName));
            foreach (FirmwareFileInfo file in setup.Motherboard.Concat(setup.LowLatency))
            {
                Firmware firmware = await downloader.DownloadFirmware(file.FileName);
                // The catalogue keeps the CRC as eight upper-case hex digits, so a CRC of
                // 0x1A2B3C4D must appear as "1A2B3C4D".
                Assert.Equal(file.Checksum, firmware.Crc32.ToString("X8"));
                // The main image's version comes back padded with NULs, which the catalogue entry
                // does not have.
                Assert.Equal(file.Version, firmware.Version.TrimEnd('\0'));
            }
        }

        /// <summary>
        /// Both bootloaders are covered, each with its own application start in main flash, plus
        /// one case where every speaker reply arrives in two writes.
        /// </summary>
        [Theory]
        [InlineData(3u, 32768, "brie-main-2.1.0.bin", false)]
        [InlineData(2u, 65536, "acapella-main-1.9.2.bin", false)]
        [InlineData(3u, 32768, "brie-main-2.1.0.bin", true)]
        public async Task UpdateWritesBothImagesAndEndsWithCrcAcks(uint bootloaderMajor, int appFlashStart, string mainFile, bool splitsReplies)
        {
            var speaker = InRange(new SimulatedSpeaker("SBOT-1", bootloaderMajor, 1, (uint)appFlashStart, "1.0.0", "1.1.0"));
            speaker.SplitsReplies = splitsReplies;
            ConnectedSpeakerInfo connected = Connect("SBOT-1", out FirmwareDownload downloader);
            FirmwareGroup images = await downloader.Start(mainFile, LowLatencyFile);
            var progress = new List<UploadProgress>();

            var bluetooth = new Bluetooth();
            // The two updates run one after the other over the same connection, and both report
            // into the same progress list.
            var result = new UploadResult
            {
                MainUploadResult = bluetooth.UpdateFirmware(connected, images.Motherboard, progress.Add),
                LowLatencyResult = bluetooth.UpdateLowLatencyFirmware(connected, images.LowLatency, progress.Add)
            };

            Assert.Equal(UploadProgressState.Success, result.MainUploadResult.State);
            Assert.Equal(UARTFrameType.FR_CRC_ACK, result.MainUploadResult.WriteAckType);
            Assert.Equal(UploadProgressState.Success, result.LowLatencyResult.State);
            Assert.Equal(UARTFrameType.FR_RFMOD_CRC_ACK, result.LowLatencyResult.WriteAckType);
            Assert.True(result.IsSuccess);
            byte[] main = Embedded(mainFile);
            // The main image must sit in MainFlash from appFlashStart on. That is also where
            // SimulatedSpeaker starts the CRC it checks at FR_WRITE_END, so an image written
            // elsewhere would get FR_CRC_NACK.
            Assert.Equal(main, speaker.MainFlash.Skip(appFlashStart).Take(main.Length));
            byte[] lowLatency = Embedded(LowLatencyFile);
            Assert.Equal(lowLatency, speaker.LowLatencyFlash.Take(lowLatency.Length));
            // The last progress report must be 1.0, so the update runs through to its final step.
            Assert.Equal(1.0, progress.Last().PercentageComplete);
        }

        [Fact]
        public async Task EraseFailureFailsTheLowLatencyUpdate()
        {
            // With EraseFails set, the speaker answers the chip erase with FR_MOD_UNACK instead of
            // the erase acknowledgement.
            InRange(new SimulatedSpeaker("SBOT-1", 3, 1, 32768, "1.0.0", "1.1.0")).EraseFails = true;
            ConnectedSpeakerInfo connected = Connect("SBOT-1", out FirmwareDownload downloader);
            // A null main file name loads only the low-latency image.
            FirmwareGroup images = await downloader.Start(null, LowLatencyFile);

            // MainUploadResult is left null and counts as skipped, so IsSuccess turns false only
            // because of the low-latency error.
            var result = new UploadResult
            {
                LowLatencyResult = new Bluetooth().UpdateLowLatencyFirmware(connected, images.LowLatency, p => { })
            };

            Assert.Equal(UploadProgressState.Error, result.LowLatencyResult.State);
            Assert.Equal(UARTFrameType.FR_MOD_UNACK, result.LowLatencyResult.WriteAckType);
            Assert.False(result.IsSuccess);
        }

        [Fact]
        public async Task DownloaderFetchesOnlyWhatTheBuildHolds()
        {
            // Start throws FileNotFoundException for a name the build does not embed; with both
            // names null it returns a group whose two images are null.
            var downloader = new FirmwareDownloadFromEmbedded(MainWindowSettings.FirmwareServerDataFileBrie);

            await Assert.ThrowsAsync<FileNotFoundException>(() => downloader.Start("missing.bin", null));
            FirmwareGroup none = await downloader.Start(null, null);
            Assert.Null(none.Motherboard);
            Assert.Null(none.LowLatency);
        }
    }
}
