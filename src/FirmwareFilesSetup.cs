/*
 * Holds the firmware catalog deserialized from JSON as motherboard and low-latency file lists,
 * with helpers that pick the first entry as the release or look one up by exact version string.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValdaRo
{
  
    public class FirmwareFilesSetup
    {
        public List<FirmwareFileInfo> Motherboard { get; set; }
        public List<FirmwareFileInfo> LowLatency { get; set; }

        /// <summary>
        /// Throws if the list is empty. The release is whichever entry the JSON lists first.
        /// </summary>
        public FirmwareFileInfo MotherboardRelease
        {
            get { return Motherboard[0]; }
        }

        public FirmwareFileInfo LowLatencyRelease
        {
            get { return LowLatency[0]; }
        }
        
        /// <summary>
        /// Returns null when no entry matches, and the first match when versions repeat.
        /// </summary>
        public FirmwareFileInfo GetMotherboardVersion(string version)
        {
            return Motherboard.Where((i) => i.Version == version).FirstOrDefault();
        }

        public FirmwareFileInfo GetLowLatencyVersion(string version)
        {
            return LowLatency.Where((i) => i.Version == version).FirstOrDefault();

        }

    }

    public class FirmwareFileInfo
    {
        public string Type { get; set; }
        public string FileName { get; set; }
        public string Checksum { get; set; }
        public string Version { get; set; }
    }

    public class FirmwareGroup
    {
        public Firmware Motherboard;
        public Firmware LowLatency;
    }
}
