// Stand-in for a speaker in update mode: the device that InTheHand.Net.Bluetooth reaches on
// Windows. It answers the update protocol's frames from its own state and keeps what is written in
// two flash memories.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace InTheHand.Net.Sockets
{
    public class SimulatedSpeaker
    {
        // Frame types, as the update protocol numbers them.
        const byte FR_WRITE_START = 1;
        const byte FR_WRITE_PAGE = 2;
        const byte FR_WRITE_END = 3;
        const byte FR_CRC_ACK = 4;
        const byte FR_CRC_NACK = 5;
        const byte FR_BOARD_ID = 6;
        const byte FR_BOARD_ID_ACK = 7;
        const byte FR_RFMOD_WRITE_START = 8;
        const byte FR_RFMOD_WRITE_PAGE = 9;
        const byte FR_RFMOD_WRITE_END = 10;
        const byte FR_RFMOD_CRC_ACK = 11;
        const byte FR_RFMOD_CRC_NACK = 12;
        const byte FR_RFMOD_BOARD_ID = 13;
        const byte FR_RFMOD_BOARD_ID_ACK = 14;
        const byte FR_MOD_ERASE_CHIP = 15;
        const byte FR_MOD_ERASE_CHIP_ACK = 16;
        const byte FR_MOD_UNACK = 17;

        const int FlashSize = 0x20000;

        public static List<SimulatedSpeaker> InRange = new List<SimulatedSpeaker>();
        static ulong nextAddress = 0x00A0B0000001;

        public byte[] MainFlash = new byte[FlashSize];
        public byte[] LowLatencyFlash = new byte[FlashSize];
        public bool EraseFails;
        public bool SplitsReplies;

        internal readonly string Name;
        internal readonly BluetoothAddress Address;
        private readonly uint bootloaderMajor;
        private readonly uint bootloaderMinor;
        private readonly uint appFlashStart;
        private readonly string mainVersion;
        private readonly string lowLatencyVersion;

        public SimulatedSpeaker(string name, uint bootloaderMajor, uint bootloaderMinor, uint appFlashStart, string mainVersion, string lowLatencyVersion)
        {
            this.Name = name;
            this.Address = new BluetoothAddress(nextAddress++);
            this.bootloaderMajor = bootloaderMajor;
            this.bootloaderMinor = bootloaderMinor;
            this.appFlashStart = appFlashStart;
            this.mainVersion = mainVersion;
            this.lowLatencyVersion = lowLatencyVersion;
        }

        internal void Serve(Socket socket)
        {
            var thread = new Thread(() => ServeFrames(new NetworkStream(socket, true)));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Reads frames until the connection closes or fails: 10 bytes up to the type, then len
        /// more (address, data and two trailing zero bytes). Each answer goes out in one Write, or
        /// with SplitsReplies in two, the way a serial link may deliver it in more than one packet.
        /// </summary>
        private void ServeFrames(NetworkStream stream)
        {
            try
            {
                using (stream)
                {
                    byte[] header;
                    while ((header = ReadExactly(stream, 10)) != null)
                    {
                        byte[] rest = ReadExactly(stream, header[8]);
                        if (rest == null)
                            return;
                        uint address = BitConverter.ToUInt32(rest, 0);
                        byte[] data = rest.Skip(4).Take(rest.Length - 6).ToArray();
                        byte[] answer = Answer(header[9], address, data);
                        if (answer == null)
                            continue;
                        int split = SplitsReplies ? answer.Length / 2 : answer.Length;
                        stream.Write(answer, 0, split);
                        if (split == answer.Length)
                            continue;
                        Thread.Sleep(20);
                        stream.Write(answer, split, answer.Length - split);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private byte[] Answer(byte type, uint address, byte[] data)
        {
            switch (type)
            {
                case FR_BOARD_ID:
                    return Frame(FR_BOARD_ID_ACK, new byte[4].Concat(FlashVerifyPage()).ToArray());
                case FR_RFMOD_BOARD_ID:
                    return Frame(FR_RFMOD_BOARD_ID_ACK, StmInfo());
                case FR_MOD_ERASE_CHIP:
                    if (EraseFails)
                        return Frame(FR_MOD_UNACK, new byte[0]);
                    for (int i = 0; i < LowLatencyFlash.Length; i++)
                        LowLatencyFlash[i] = 0xFF;
                    return Frame(FR_MOD_ERASE_CHIP_ACK, new byte[0]);
                case FR_WRITE_START:
                case FR_WRITE_PAGE:
                    Array.Copy(data, 0, MainFlash, address, data.Length);
                    return null;
                case FR_RFMOD_WRITE_START:
                case FR_RFMOD_WRITE_PAGE:
                    Array.Copy(data, 0, LowLatencyFlash, address, data.Length);
                    return null;
                case FR_WRITE_END:
                    bool mainOk = Crc(MainFlash, appFlashStart, BitConverter.ToUInt32(data, 4)) == BitConverter.ToUInt32(data, 0);
                    return Frame(mainOk ? FR_CRC_ACK : FR_CRC_NACK, new byte[0]);
                case FR_RFMOD_WRITE_END:
                    uint length = BitConverter.ToUInt32(data, data.Length - 8);
                    bool lowLatencyOk = Crc(LowLatencyFlash, 0, length) == BitConverter.ToUInt32(data, data.Length - 4);
                    return Frame(lowLatencyOk ? FR_RFMOD_CRC_ACK : FR_RFMOD_CRC_NACK, new byte[0]);
                default:
                    return null;
            }
        }

        private static uint Crc(byte[] flash, uint start, uint length)
        {
            return Crc32.HashToUInt32(new ReadOnlySpan<byte>(flash, (int)start, (int)length));
        }

        /// <summary>
        /// Bootloader minor and major, verify word, firmware length and CRC, version[32],
        /// reserved[16] and checksum.
        /// </summary>
        private byte[] FlashVerifyPage()
        {
            byte[] page = new byte[66];
            page[0] = (byte)bootloaderMinor;
            page[1] = (byte)bootloaderMajor;
            byte[] version = Encoding.ASCII.GetBytes("Version: " + mainVersion);
            Array.Copy(version, 0, page, 14, Math.Min(version.Length, 32));
            return page;
        }

        /// <summary>
        /// magic[8], sw_version[64], date[12], time[9], reserved[27], len and crc32: 128 bytes.
        /// </summary>
        private byte[] StmInfo()
        {
            byte[] info = new byte[128];
            byte[] version = Encoding.ASCII.GetBytes(lowLatencyVersion);
            Array.Copy(version, 0, info, 8, Math.Min(version.Length, 64));
            return info;
        }

        /// <summary>
        /// sof, crc, len, type, address 0, data and two zero bytes; the crc is 0xaaaaaaaa plus
        /// every byte from len on.
        /// </summary>
        private static byte[] Frame(byte type, byte[] data)
        {
            var ms = new MemoryStream();
            var writer = new BinaryWriter(ms);
            writer.Write(new byte[] { 0x00, 0xaa, 0x00, 0xaa });
            writer.Write(0u);
            writer.Write((byte)(data.Length + 6));
            writer.Write(type);
            writer.Write(0u);
            writer.Write(data);
            writer.Write((ushort)0);
            byte[] frame = ms.ToArray();

            uint checksum = 0xaaaaaaaa;
            foreach (byte b in frame.Skip(8))
                checksum += b;
            BitConverter.GetBytes(checksum).CopyTo(frame, 4);
            return frame;
        }
    }
}
