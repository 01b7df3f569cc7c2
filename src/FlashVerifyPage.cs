/*
 * Decodes the flash-verify page a speaker reports. The layout is two bootloader version bytes,
 * three little-endian uint32 words, a 32-byte version field, 16 reserved bytes and a uint32
 * checksum, 66 bytes in all.
 */
using System.IO;
using System.Text;

namespace ValdaRo
{

    public struct FlashVerifyPage
    {
        static int version_length = 32;
        static int reserved_length = 16;
        public byte bootloader_major;
        public byte bootloader_minor;
        public uint verify_word;
        public uint firmware_len;
        public uint firmware_crc;
        public byte[] version;
        public byte[] reserved;
        public uint checksum;

        public string FirmwareVersionName
        {
            get {
                // Trim removes whitespace but keeps NUL padding, so callers cut the text at the
                // first NUL.
                return Encoding.ASCII.GetString(this.version).Trim();
            }
        }

        public static FlashVerifyPage FromBytes(byte[] bytes)
        {

            var reader = new BinaryReader(new MemoryStream(bytes));

            // Minor is read before major, the reverse of the field declaration order above.
            return new FlashVerifyPage
            {
                bootloader_minor = reader.ReadByte(),
                bootloader_major = reader.ReadByte(),
                verify_word = reader.ReadUInt32(),
                firmware_len = reader.ReadUInt32(),
                firmware_crc = reader.ReadUInt32(),
                version = reader.ReadBytes(version_length),
                reserved = reader.ReadBytes(reserved_length),
                checksum = reader.ReadUInt32()
            };
        }
    }
}
