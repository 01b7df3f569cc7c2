// Stand-in for InTheHand.Net.Bluetooth's BluetoothService and BluetoothSecurity: the serial port
// profile's service id, and unpairing a device.
using System;

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public static class BluetoothSecurity
    {
        public static bool RemoveDevice(BluetoothAddress device)
        {
            return Sockets.BluetoothClient.Paired.RemoveAll(s => s.Address == device) > 0;
        }
    }
}
