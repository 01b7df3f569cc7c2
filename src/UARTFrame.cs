/*
 * Builds and parses frames for the speaker's serial protocol: a 4-byte start marker, a 32-bit
 * checksum, a length byte, a type byte, a 32-bit address, the payload and two trailing zero bytes.
 * The constructor fills the fields and computes the checksum. ToBytes serializes the frame, and
 * FromBytes reads one back. The FlashVerifyPage and STMInfo accessors interpret parts of a
 * received payload.
 */
using System;
using System.IO;
using System.Linq;

namespace ValdaRo
{
    public struct UARTFrame
    {
        private static int sofLength = 4;
        /// <summary>
        /// The 14 header bytes are 4 marker, 4 checksum, 1 length, 1 type and 4 address.
        /// </summary>
        private static int headerSizeInBytes = 14;

        public byte[] sof;      // Start of Frame
        public uint crc;        // 32 bits as a checksum, includes header
        public byte len;
        public byte type;
        public uint address;    // Some messages want an address
        public byte[] data;

        public UARTFrame(UARTFrameType type, uint address, byte[] data)
        {
            this.sof = new byte[] { 0x00, 0xaa, 0x00, 0xaa };
            this.crc = 0;
            this.type = (byte)type;
            // The payload length plus 6, so a 4-byte payload gives 10. The byte cast wraps for
            // payloads over 249 bytes.
            this.len = (byte)(data.Length + 6);
            this.address = address;
            this.data = data;
            CalculateChecksum();
        }

        public void CalculateChecksum()
        {
            // Skipping 8 bytes drops the marker and the checksum itself, so the sum covers length,
            // type, address, payload and the trailing zeros, which add nothing. The sum starts at
            // 0xaaaaaaaa and adds each byte, wrapping at 32 bits. Because this is a struct,
            // calling it on a copy leaves the original's crc unchanged.
            byte[] bytesForCRC = ToBytes().Skip(8).ToArray();
            uint checksum = 0xaaaaaaaa;
            foreach (byte singleByte in bytesForCRC)
            {
                checksum += singleByte;
            }
            this.crc = checksum;
        }


        public FlashVerifyPage FlashVerifyPage {
            get {
                // The page record starts after the first 4 payload bytes.
                return FlashVerifyPage.FromBytes(this.data.Skip(4).ToArray());
            }
        }

        public STMInfo STMInfo
        {
            get
            {
                return STMInfo.FromBytes(this.data.Take(STMInfo.TOTAL_LENGTH).ToArray());
            }
        }

        public byte[] ToBytes()
        {
            var ms = new MemoryStream();
            var writer = new BinaryWriter(ms);
            // BinaryWriter writes crc and address little-endian.
            writer.Write(sof);
            writer.Write(crc);
            writer.Write(len);
            writer.Write(type);
            writer.Write(address);
            writer.Write(this.data);
            writer.Write((byte)0);
            writer.Write((byte)0);
            return ms.ToArray();
        }
        public string ToByteString()
        {
            return BitConverter.ToString(this.ToBytes()).Replace("-", "");
        }
        public static UARTFrame FromBytes(byte[] bytes)
        {
            // The marker and checksum are read as given, not checked. Input shorter than 14 bytes
            // throws EndOfStreamException. The payload is everything after the header, including
            // any trailing zero bytes.
            BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
            UARTFrame uartFrame = new UARTFrame();
            uartFrame.sof = reader.ReadBytes(sofLength);
            uartFrame.crc = reader.ReadUInt32();
            uartFrame.len = reader.ReadByte();
            uartFrame.type = reader.ReadByte();
            uartFrame.address = reader.ReadUInt32();
            uartFrame.data = reader.ReadBytes(bytes.Length - headerSizeInBytes);
            return uartFrame;
        }
        /// <summary>
        /// Board ID queries use address 0 and a fixed 4-byte payload.
        /// </summary>
        public static UARTFrame GetFirmwareIdFrame()
        {
            return new UARTFrame(UARTFrameType.FR_BOARD_ID, 0, new byte[] { 0xaa, 0xbb, 0xcc, 0xdd });
        }
        public static UARTFrame GetLowLatencyIdFrame()
        {
            return new UARTFrame(UARTFrameType.FR_RFMOD_BOARD_ID, 0, new byte[] { 0xaa, 0xbb, 0xcc, 0xdd });
        }
    }
}
