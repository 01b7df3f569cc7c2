/*
 * Loads a firmware image into memory and builds the UART frames that flash it. The constructor
 * splits the image into 64-byte pages, identifies it as main or low-latency by searching for each
 * type's ASCII marker, reads the version text next to that marker and computes a CRC-32 over the
 * whole image. Per-type classes decide each page's frame type, its address and how the version is
 * read. GetAckWriteFrame builds the end frame, which carries the CRC and length. An image with
 * neither marker gets UnknownFirmwareType, whose page methods throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ValdaRo
{

    /// <summary>
    /// The version text follows "Evdera version = " within a 32-byte window that starts at the
    /// needle.
    /// </summary>
    public class MainFirmwareType : FirmwareType
    {
        public byte[] VersionNeedle
        {
            get { return Encoding.ASCII.GetBytes("Evdera version = "); }
        }

        public bool IsValid() { return true; }
        public bool IsMain() { return true; }
        public bool IsLowLatency() { return false; }

        /// <summary>
        /// Raw is a 32-byte window that includes the 17 needle bytes. Parsed is the 15 bytes after
        /// the needle, decoded as-is with any NULs or following text kept. Near the end of the file
        /// both come out shorter.
        /// </summary>
        public FirmwareVersion GetVersionFromHaystack(byte[] haystack, int position)
        {
            byte[] versionBytes = haystack
                .Skip(position)
                .Take(32)
                .ToArray();

            byte[] parsedVersionBytes = versionBytes
                .Skip(VersionNeedle.Length)
                .Take(32 - VersionNeedle.Length)
                .ToArray();

            string versionString = Encoding.ASCII.GetString(parsedVersionBytes);

            return new FirmwareVersion
            {
                Parsed = versionString,
                Raw = versionBytes
            };
        }

        /// <summary>
        /// Addresses are relative to the image start, and GetFrame adds the flash offset. Example:
        /// page 3 gives 192.
        /// </summary>
        public uint CalculatePageAddress(uint pageNum)
        {
            return pageNum * Firmware.FLASH_PAGE_SIZE;
        }

        public UARTFrameType GetFrameTypeForWrite(uint pageNum)
        {
            if(pageNum == 0)
            {
                return UARTFrameType.FR_WRITE_START;
            }
            return UARTFrameType.FR_WRITE_PAGE;
        }
    }

    public class LowLatencyFirmwareType : FirmwareType
    {
        public byte[] VersionNeedle
        {
            get { return Encoding.ASCII.GetBytes("EVDERA_LL"); }
        }

        public bool IsValid() { return true; }
        public bool IsMain() { return false; }
        public bool IsLowLatency() { return true; }

        public FirmwareVersion GetVersionFromHaystack(byte[] haystack, int position)
        {
            // Parsed skips the 9-byte needle and one more byte, then runs to the first NUL. Raw is
            // 128 bytes starting at the needle, and the low-latency end frame sends the first 120
            // of them.
            string versionString = Encoding.ASCII.GetString(haystack.Skip(position + VersionNeedle.Length + 1).TakeWhile((b) => b != 0).ToArray());
            byte[] versionStringBytes = haystack
                .Skip(position)
                .Take(128)
                .ToArray();

            return new FirmwareVersion
            {
                Parsed = versionString,
                Raw = versionStringBytes
            };
        }

        public uint CalculatePageAddress(uint pageNum)
        {
            return pageNum * Firmware.FLASH_PAGE_SIZE;
        }

        public UARTFrameType GetFrameTypeForWrite(uint pageNum)
        {
            if (pageNum == 0)
            {
                return UARTFrameType.FR_RFMOD_WRITE_START;
            }
            return UARTFrameType.FR_RFMOD_WRITE_PAGE;
        }


    }

    /// <summary>
    /// Every page and version request throws. UnknownFirmwareType inherits this, so building a
    /// frame for an unrecognised image fails at GetFrame.
    /// </summary>
    public class BaseFirmwareType : FirmwareType
    {
        public byte[] VersionNeedle
        {
            get { return new byte[] { }; }
        }

        public bool IsValid() { return false; }
        public bool IsMain() { return false; }
        public bool IsLowLatency() { return false; }

        public FirmwareVersion GetVersionFromHaystack(byte[] haystack, int position)
        {
            throw new ArgumentException("Unknow firmware type!");
        }
        public uint CalculatePageAddress(uint pageNum)
        {
            throw new ArgumentException("Unknow firmware type!");
        }

        public UARTFrameType GetFrameTypeForWrite(uint pageNum)
        {
            throw new ArgumentException("Unknow firmware type!");
        }

    }

    public class UnknownFirmwareType : BaseFirmwareType { }

    public class FirmwareVersion
    {
        public byte[] Raw;
        public string Parsed;
    }

    public class Firmware
    {
        byte[] _firmware;

        public string FileName;

        public uint Length; // Without the extra page at the end for ACK frame -- uint_t length in firmware
        public uint NumPages; // Excluding ACK frame... total pages = NumPages + 1
        public string Version;
        public byte[] VersionRaw;
        public FirmwareType Type;
        public uint Crc32;

        public const uint FLASH_PAGE_SIZE = 64;
        public const uint FLASH_APP_OFFSET = 65536;
        public const uint FLASH_APP_OFFSET_128K = 32768;

        public Firmware(byte[] firmware, string fileName)
        {
            _firmware = firmware;
            FileName = fileName;

            Length = (uint)firmware.Length;
            // The page count rounds up: a 130-byte image has 3 pages, and GetPageData returns only
            // 2 bytes for the last one, with no padding.
            NumPages = (uint) Math.Ceiling(1.0 * firmware.Length / Firmware.FLASH_PAGE_SIZE);
            var parsed = FindVersionAndType();
            Version = parsed.Version.Parsed;
            VersionRaw = parsed.Version.Raw;
            Type = parsed.Type;
            // The CRC is computed over the unpadded image, matching the Length sent in the end
            // frame.
            Crc32 = CalculateCrc();
        }

        public byte[] GetPageData(uint pageNum)
        {
            return _firmware.Skip((int)pageNum * (int)FLASH_PAGE_SIZE).Take((int)FLASH_PAGE_SIZE).ToArray();
        }

        public UARTFrame GetFrame(uint pageNum, uint offset=0)
        {
            UARTFrameType type = this.Type.GetFrameTypeForWrite(pageNum);
            // Example: page 3 with an offset of 32768 is sent to address 32960.
            uint address = Type.CalculatePageAddress(pageNum) + offset;
            byte[] data = GetPageData(pageNum);
            return new UARTFrame(type, address, data);
        }


        
        class VersionAndType
        {
            public FirmwareVersion Version;
            public FirmwareType Type;
        }

        private VersionAndType FindVersionAndType()
        {
            // Main is tried first, so an image containing both markers is treated as main.
            FirmwareType[] types = new FirmwareType[] { new MainFirmwareType(), new LowLatencyFirmwareType() };

            foreach (FirmwareType type in types)
            {
                int index = FindNeedle(type.VersionNeedle, _firmware);
                if (index > -1)
                    return new VersionAndType()
                    {
                        Type = type,
                        Version = type.GetVersionFromHaystack(_firmware, index)
                    };
            }

            return new VersionAndType()
            {
                Type = new UnknownFirmwareType(),
                Version = new FirmwareVersion()
                {
                    Raw = new byte[] { },
                    Parsed = "Unknown"
                }
            };

        }

        /// <summary>
        /// A haystack shorter than the needle skips the loop and returns -1.
        /// </summary>
        private int FindNeedle(byte[] needle, byte[] haystack)
        {
            // The last start tried leaves the needle ending at the very last byte.
            for (int i = 0; i <= (haystack.Length - needle.Length); i++)
            {
                bool found = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    if (haystack[i + j] != needle[j])
                    {
                        found = false;
                        break;
                    }
                }

                if (found)
                    return i;
            }
            return -1;
        }

        public UARTFrame GetAckWriteFrame()
        {
            // Every type that is not main takes the low-latency path, including the unknown type,
            // whose page-address call then throws.
            if (!Type.IsMain())
                return GetLowLatencyAckWriteFrame();
            return GetMainAckWriteFrame();
        }

        private UARTFrame GetMainAckWriteFrame()
        {
            // BinaryWriter writes the uints little-endian. The payload is the CRC, the length,
            // "File version : " followed by the parsed version, then ten zero bytes.
            var parts = new MemoryStream();
            var writer = new BinaryWriter(parts);

            writer.Write(this.Crc32);
            writer.Write(this.Length);
            writer.Write(Encoding.ASCII.GetBytes("File version : " + this.Version));
            writer.Write(new byte[10]);

            var data = parts.ToArray();

            return new UARTFrame(UARTFrameType.FR_WRITE_END, 0, data);
        }

        private UARTFrame GetLowLatencyAckWriteFrame()
        {
            var parts = new MemoryStream();
            var writer = new BinaryWriter(parts);

            // 120 raw bytes plus two 4-byte uints make a 128-byte payload when Raw is full length.
            writer.Write(VersionRaw.Take(120).ToArray());
            writer.Write(this.Length);
            writer.Write(this.Crc32);

            var data = parts.ToArray();

            // The frame carries the last page's address; for example, 3 pages give 128.
            return new UARTFrame(UARTFrameType.FR_RFMOD_WRITE_END, Type.CalculatePageAddress(NumPages - 1), data);
        }

        private uint CalculateCrc()
        {
            // Reflected CRC-32: the 0xEDB88320 table, a 0xFFFFFFFF start value and a final
            // inversion, the same result as zlib's CRC-32.
            uint crc = 0xFFFFFFFF;

            for (int i = 0; i < _firmware.Length; i++)
            {
                crc = (crc >> 8) ^ Crc32Table[(_firmware[i] ^ crc) & 0xFF];
            }

            return ~crc;
        }

        uint[] _crc32Table = null;

        /// <summary>
        /// Built once per Firmware instance on first access, then cached.
        /// </summary>
        public uint[] Crc32Table
        {
            get
            {
                if (_crc32Table == null)
                {
                    _crc32Table = new uint[256];
                    uint Polynomial = 0xEDB88320; // this is the inverted polynomial of the standard Polynomial
                    for (uint i = 0; i < 256; ++i)
                    {
                        uint tableEntry = i;
                        for (int j = 8; j > 0; --j)
                        {
                            if ((tableEntry & 1) == 1)
                                tableEntry = (tableEntry >> 1) ^ Polynomial;
                            else
                                tableEntry >>= 1;
                        }
                        _crc32Table[i] = tableEntry;
                    }
                }
                return _crc32Table;
            }
        }
    }

}
