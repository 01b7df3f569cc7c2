/*
 * Decodes the low-latency module's fixed fw_info block by slicing it in declaration order. A
 * buffer of any other length than TOTAL_LENGTH is rejected before reading. Only the version is
 * turned into text; the length and CRC stay as raw bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ValdaRo
{
    public class STMInfo
    {
        // 128 bytes for fw_info struct
        public const int TOTAL_LENGTH = 128;
        // 8 byte for magic
        const int _magic_len = 8;
        public byte[] magic;
        // 64 byte for sw_version[64]
        const int _sw_version_len = 64;
        public byte[] sw_version;
        // 12 byte for date[12]
        const int _date_len = 12;
        public  byte[] date;
        // 9 byte for time[9]
        const int _time_len = 9;
        public byte[] time;
        // 27 byte for reserved[27]
        const int _reserved_len = 27;
        public byte[] reserved;
        // 4 byte for len
        const int _length_len = 4;
        public byte[] length;
        // 4 byte for crc32
        const int _crc_len = 4;
        public byte[] crc;

        public string FirmwareVersionName
        {
            get
            {
                // Stops at the first NUL, so a field holding "1.2" plus padding gives "1.2". With
                // no NUL, all 64 bytes are decoded.
                return Encoding.ASCII.GetString(this.sw_version.TakeWhile((b) => b != 0).ToArray());
            }
        }

        public static STMInfo FromBytes(byte[] bytes)
        {
            
            // The exact length is required, so a longer buffer such as a whole reply must be cut
            // to 128 bytes first.
            if (bytes.Length != STMInfo.TOTAL_LENGTH)
            {
                throw new ArgumentException("STMInfo type needs 128 bytes to create");
            }

            var reader = new BinaryReader(new MemoryStream(bytes));

            return new STMInfo
            {
                magic = reader.ReadBytes(STMInfo._magic_len),
                sw_version = reader.ReadBytes(STMInfo._sw_version_len),
                date = reader.ReadBytes(STMInfo._date_len),
                time = reader.ReadBytes(STMInfo._time_len),
                reserved = reader.ReadBytes(STMInfo._reserved_len),
                length = reader.ReadBytes(STMInfo._length_len),
                crc = reader.ReadBytes(STMInfo._crc_len),
            };
        }
    }
}
