namespace ValdaRo
{
    public class SpeakerSoftwareInfo
    {
        public BootloaderInfo BootloaderInfo;
        public string MainFirmwareVersion;
        public string LowLatencyVersion;

        public SpeakerSoftwareInfo(uint bootloaderMajorVersion, uint bootloaderMinorVersion, string mainFirmwareVersion, string lowLatencyVersion)
        {
            this.BootloaderInfo = new BootloaderInfo(bootloaderMajorVersion, bootloaderMinorVersion);
            this.MainFirmwareVersion = mainFirmwareVersion;
            this.LowLatencyVersion = lowLatencyVersion;
        }

        /// <summary>
        /// Main-board pages are written starting at this offset.
        /// </summary>
        public uint FlashAddressOffset
        {
            // Brie is based off the material shell running "SOWASHELL"
            // which has a flash address space beginning at 32k.
            // Applies to bootloader 3+
            get { return BootloaderInfo.FlashAddressOffset; }
        }

        public string BootloaderVersionName
        {
            get { return this.BootloaderInfo.BootloaderVersionName; }
        }
    }

    public class BootloaderInfo
    {
        public uint BootloaderMajorVersion;
        public uint BootloaderMinorVersion;

        public BootloaderInfo(uint bootloaderMajorVersion, uint bootloaderMinorVersion)
        {
            this.BootloaderMajorVersion = bootloaderMajorVersion;
            this.BootloaderMinorVersion = bootloaderMinorVersion;
        }

        /// <summary>
        /// Major versions 3 and above count as Brie and use the 32768 offset; earlier ones use
        /// 65536.
        /// </summary>
        public bool IsBrie {
            // Brie is based off the material shell running "SOWASHELL"
            // which has a flash address space beginning at 32k.
            // Applies to bootloader 3+
            get { return BootloaderMajorVersion > 2; }
        }

        public uint FlashAddressOffset
        {
            get
            {
                return this.IsBrie ? Firmware.FLASH_APP_OFFSET_128K : Firmware.FLASH_APP_OFFSET;
            }

        }

        public string BootloaderVersionName
        {
            // Formatted as major.minor, for example 3.1.
            get { return string.Format("{0}.{1}", BootloaderMajorVersion, BootloaderMinorVersion); }
        }

    }
}
