// Stand-in for InTheHand.Net.Bluetooth's BluetoothAddress: the 48-bit address of a device.
namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly ulong value;

        public BluetoothAddress(ulong value)
        {
            this.value = value;
        }

        public override string ToString()
        {
            return this.value.ToString("X12");
        }
    }
}
