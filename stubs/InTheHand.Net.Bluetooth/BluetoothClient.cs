// Stand-in for InTheHand.Net.Bluetooth's BluetoothClient and BluetoothDeviceInfo: discovery,
// pairing and serial-port connections, reaching the SimulatedSpeakers in range over loopback TCP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(SimulatedSpeaker speaker)
        {
            this.DeviceName = speaker.Name;
            this.DeviceAddress = speaker.Address;
        }

        public string DeviceName { get; }
        public BluetoothAddress DeviceAddress { get; }
    }

    public class BluetoothClient
    {
        internal static readonly List<SimulatedSpeaker> Paired = new List<SimulatedSpeaker>();

        private TcpClient connection;

        public IReadOnlyCollection<BluetoothDeviceInfo> DiscoverDevices()
        {
            return SimulatedSpeaker.InRange.Select(s => new BluetoothDeviceInfo(s)).ToList();
        }

        public IEnumerable<BluetoothDeviceInfo> PairedDevices
        {
            get { return Paired.Select(s => new BluetoothDeviceInfo(s)).ToList(); }
        }

        /// <summary>
        /// Opens a loopback connection whose far end the speaker serves, and pairs the speaker.
        /// </summary>
        public void Connect(BluetoothAddress address, Guid service)
        {
            // The service argument is ignored here; the library's client connects to that service
            // on the device.
            SimulatedSpeaker speaker = SimulatedSpeaker.InRange.FirstOrDefault(s => s.Address == address);
            if (speaker == null)
                throw new SocketException((int)SocketError.HostUnreachable);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.connection = new TcpClient();
            this.connection.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            speaker.Serve(listener.AcceptSocket());
            listener.Stop();

            if (!Paired.Contains(speaker))
                Paired.Add(speaker);
        }

        public NetworkStream GetStream()
        {
            return this.connection.GetStream();
        }

        public void Close()
        {
            this.connection?.Close();
        }
    }
}
