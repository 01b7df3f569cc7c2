/*
 * Pairs a discovered device with the versions read from it at connect time; UpdateFirmware takes
 * its flash offset from speakerVersionInfo.
 */
using InTheHand.Net.Sockets;

namespace ValdaRo
{
    public class ConnectedSpeakerInfo
    {
        public BluetoothDeviceInfo device;
        public SpeakerSoftwareInfo speakerVersionInfo;

        public ConnectedSpeakerInfo(BluetoothDeviceInfo device, SpeakerSoftwareInfo speakerVersionInfo)
        {
            this.device = device;
            this.speakerVersionInfo = speakerVersionInfo;
        }
    }
}
