using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace ValdaRo
{

    public abstract class FirmwareDownload
    {
        public abstract Task<FirmwareFilesSetup> GetDataOnLatestFiles();
        public abstract Task<Firmware> DownloadFirmware(string filename);

        /// <summary>
        /// A null filename skips that board, so its slot in the group stays null.
        /// </summary>
        public async Task<FirmwareGroup> Start(string motherBoardFileName, string lowLatencyFileName)
        {
            Firmware motherboard = null;
            if (motherBoardFileName != null)
                motherboard = await DownloadFirmware(motherBoardFileName);
            Firmware lowLatency = null;
            if (lowLatencyFileName != null)
                lowLatency = await DownloadFirmware(lowLatencyFileName);

            Console.WriteLine(string.Format("Got firmware in {0}", GetType()));

            return new FirmwareGroup
            {
                Motherboard = motherboard,
                LowLatency = lowLatency
            };
        }
    }

    // Connectivity troubleshooting for Evdera Speakers has been a headache. Downloading files from URL's at runtime
    // fails once those URL's are no longer functional, and upgrades can't then be performed to speakers out-of-the-box.
    // With this downloader, files are included in the app at compile time, so the app can be distributed and re-used at any time.

    public class FirmwareDownloadFromEmbedded : FirmwareDownload
    {
        // Override the "constructor"

        public string DataFile;

        /// <summary>
        /// The data file is the embedded JSON that lists the available firmware files.
        /// </summary>
        public FirmwareDownloadFromEmbedded(string dataFile)
        {
            DataFile = dataFile;
        }

        // Helper functions

        static Stream Open(string filename)
        {
            // Firmware files are embedded as "firmware.<filename>".
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("firmware." + filename);
            if (stream == null)
                throw new FileNotFoundException(
                    "Firmware '" + filename + "' is not embedded in this build. Add it to ValdaRo.csproj as an EmbeddedResource.",
                    filename);
            return stream;
        }

        // Inherit from FirmwareDownload:

        public override Task<Firmware> DownloadFirmware(string filename)
        {
            // The file is copied fully into memory before the streams are disposed, and Firmware
            // keeps that array.
            using (Stream stream = Open(filename))
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                Console.WriteLine("Loaded embedded firmware: " + filename);
                return Task.FromResult(new Firmware(memoryStream.ToArray(), filename));
            }
        }

        public override Task<FirmwareFilesSetup> GetDataOnLatestFiles()
        {
            using (Stream stream = Open(DataFile))
            using (var reader = new StreamReader(stream))
            {
                // The JSON is deserialized synchronously; the Task is only a wrapper to match the
                // abstract signature.
                return Task.FromResult(JsonConvert.DeserializeObject<FirmwareFilesSetup>(reader.ReadToEnd()));
            }
        }

    }
}
