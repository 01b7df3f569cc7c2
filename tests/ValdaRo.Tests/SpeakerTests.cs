/*
 * Tests finding speakers, connecting and reading their versions, and unpairing, through Bluetooth
 * against SimulatedSpeaker. SpeakerTestBase gives every test class here and in FirmwareUpdateTests
 * the same empty start and the same connect path. Test parallelisation is turned off because the
 * speakers in range and the paired list are static lists that every test changes.
 */
using System.Linq;
using System.Net.Sockets;
using InTheHand.Net.Sockets;
using Xunit;

// The speaker stand-in keeps its state in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdaRo.Tests
{
    /// <summary>
    /// Starts each test with no speaker in range and no pairing left from another test.
    /// </summary>
    public abstract class SpeakerTestBase
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this clears the range and the pairings
        /// before every test, not once per class.
        /// </summary>
        protected SpeakerTestBase()
        {
            SimulatedSpeaker.InRange.Clear();
            Bluetooth.RemovePairedEvderaBootloaders();
        }

        /// <summary>
        /// Returns the speaker so a test can go on to set EraseFails or SplitsReplies on it.
        /// </summary>
        protected static SimulatedSpeaker InRange(SimulatedSpeaker speaker)
        {
            SimulatedSpeaker.InRange.Add(speaker);
            return speaker;
        }

        protected static BluetoothDeviceInfo Find(string name)
        {
            // Single throws if no speaker of that name, or more than one, is found.
            return new Bluetooth().FindEvderaSpeakers().Single(d => d.DeviceName == name);
        }

        /// <summary>
        /// Connects as ConnectToSpeaker_Click does and picks the downloader for its bootloader.
        /// </summary>
        protected static ConnectedSpeakerInfo Connect(string name, out FirmwareDownload downloader)
        {
            BluetoothDeviceInfo device = Find(name);
            var connected = new ConnectedSpeakerInfo(device, new Bluetooth().ConnectToSpeaker(device));
            // The bootloader info read while connecting picks which embedded catalogue the
            // downloader serves.
            downloader = new FirmwareDownloadFromEmbedded(MainWindowSettings.FirmwareServerDataFileName(connected.speakerVersionInfo.BootloaderInfo));
            return connected;
        }
    }

    public class SpeakerTests : SpeakerTestBase
    {
        [Fact]
        public void FindKeepsOnlySbotSpeakers()
        {
            Assert.Empty(new Bluetooth().FindEvderaSpeakers());

            InRange(new SimulatedSpeaker("SBOT-1", 3, 1, 32768, "2.0.3", "1.1.0"));
            InRange(new SimulatedSpeaker("Headphones", 3, 1, 32768, "2.0.3", "1.1.0"));
            InRange(new SimulatedSpeaker("SBOT-2", 2, 4, 65536, "1.9.0", "1.1.0"));

            var names = new Bluetooth().FindEvderaSpeakers().Select(d => d.DeviceName);

            // Names without the SBOT prefix are dropped, and the remaining speakers keep their
            // order in range.
            Assert.Equal(new[] { "SBOT-1", "SBOT-2" }, names);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConnectReadsTheThreeVersions(bool splitsReplies)
        {
            // The main version is read as "2.0.3" without " build 7", and bootloader 3 and 1
            // becomes "3.1". With split replies, each answer must be put together from two reads.
            InRange(new SimulatedSpeaker("SBOT-1", 3, 1, 32768, "2.0.3 build 7", "1.1.0")).SplitsReplies = splitsReplies;

            SpeakerSoftwareInfo info = new Bluetooth().ConnectToSpeaker(Find("SBOT-1"));

            Assert.Equal("3.1", info.BootloaderVersionName);
            Assert.Equal("2.0.3", info.MainFirmwareVersion);
            Assert.Equal("1.1.0", info.LowLatencyVersion);
        }

        [Fact]
        public void ConnectToSpeakerThatLeftRangeThrows()
        {
            var speaker = InRange(new SimulatedSpeaker("SBOT-1", 3, 1, 32768, "2.0.3", "1.1.0"));
            var device = Find("SBOT-1");
            // The device was found while the speaker was in range, but it is gone by the time of
            // the connect.
            SimulatedSpeaker.InRange.Remove(speaker);

            Assert.ThrowsAny<SocketException>(() => new Bluetooth().ConnectToSpeaker(device));
        }

        [Fact]
        public void StartUnpairsConnectedSpeakers()
        {
            InRange(new SimulatedSpeaker("SBOT-1", 3, 1, 32768, "2.0.3", "1.1.0"));
            InRange(new SimulatedSpeaker("SBOT-2", 2, 4, 65536, "1.9.0", "1.1.0"));
            new Bluetooth().ConnectToSpeaker(Find("SBOT-1"));
            new Bluetooth().ConnectToSpeaker(Find("SBOT-2"));

            // Each connect paired its speaker, so both are removed and the count is 2.
            Assert.Equal(2, Bluetooth.RemovePairedEvderaBootloaders());
            Assert.Empty(new BluetoothClient().PairedDevices);
        }
    }
}
