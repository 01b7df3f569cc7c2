/*
 * Talks to Evdera speakers over an RFCOMM serial-port link: it finds devices named with an "SBOT"
 * prefix, reads a speaker's bootloader, main and low-latency versions, and streams firmware pages
 * to it. ConnectToSpeaker and both update methods open their own BluetoothClient and close the
 * stream and client in a finally block, so no connection is shared between calls. Both update
 * paths end in WriteFirmware. It sends each page frame with a fixed pause, then sends the end
 * frame through WriteAckFrame and turns that reply's type into the final UploadProgress. ReadData
 * uses the frame's length byte to know when a reply is whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace ValdaRo
{
    public class Bluetooth
    {
        /// <summary>
        /// Returns a buffer of exactly bytesToRead bytes, reading until the frame is whole: 10
        /// bytes up to the type, then the len at index 8 more. A reply may come in several reads;
        /// any tail past the frame stays zero.
        /// </summary>
        static byte[] ReadData(Stream stream, int bytesToRead)
        {
            byte[] buffer = new byte[bytesToRead];

            int read = 0;
            // Before any read, buffer[8] is still zero, so the first bound is 10 bytes. Once the
            // header has arrived, the bound becomes 10 plus that length byte, capped at
            // bytesToRead. Example: a length byte of 20 with bytesToRead 150 stops after 30 bytes.
            while (read < Math.Min(bytesToRead, 10 + buffer[8]))
            {
                // Each read asks for all the remaining space, so it can return bytes past the
                // frame's end if the device has already sent them.
                int count = stream.Read(buffer, read, bytesToRead - read);
                // A zero count means the stream has ended, and the partly filled buffer is
                // returned with the rest still zero.
                if (count == 0)
                    break;
                read += count;
            }

            return buffer;
        }
       /// <summary>
       /// Runs a blocking inquiry and keeps only devices whose name starts with "SBOT". The client
       /// is closed before the list is returned.
       /// </summary>
       public List<BluetoothDeviceInfo> FindEvderaSpeakers()
        {
            var client = new BluetoothClient();

            List<BluetoothDeviceInfo> speakers = client.DiscoverDevices()
                .Where(dev => dev.DeviceName.StartsWith("SBOT")).ToList();

            client.Close();

            return speakers;
        }

        /// <summary>
        /// Does two request/reply exchanges on one link: the motherboard's flash-verify data first,
        /// then the low-latency module's info. An exception in either exchange propagates after the
        /// finally block has closed the link.
        /// </summary>
        public SpeakerSoftwareInfo ConnectToSpeaker(BluetoothDeviceInfo device)
        {
            var client = new BluetoothClient();

            client.Connect(device.DeviceAddress, BluetoothService.SerialPort);
            NetworkStream stream = client.GetStream();
            UARTFrame motherboardResponse;
            UARTFrame lowLatencyResponse;
            try
            {
                byte[] getFirmwareIdFrame = UARTFrame.GetFirmwareIdFrame().ToBytes();
                stream.Write(getFirmwareIdFrame, 0, getFirmwareIdFrame.Length);
                motherboardResponse = UARTFrame.FromBytes(ReadData(stream, 150));
                Thread.Sleep(50);

                byte[] getLowLatencyIdFrame = UARTFrame.GetLowLatencyIdFrame().ToBytes();
                stream.Write(getLowLatencyIdFrame, 0, getLowLatencyIdFrame.Length);
                byte[] stm_buffer = ReadData(stream, 150);

                Console.WriteLine("Got STM Response: " + BitConverter.ToString(stm_buffer).Replace("-",""));

                lowLatencyResponse = UARTFrame.FromBytes(stm_buffer);
            }
            finally
            {
                stream.Close();
                client.Close();
            }

            // Parsing happens after the link is closed and uses only the replies already read.
            FlashVerifyPage flashVerifyPage = motherboardResponse.FlashVerifyPage;
            string versionRaw = flashVerifyPage.FirmwareVersionName;
            int versionIndex = versionRaw.IndexOf(":");
            // The version starts two characters after the first colon (the colon plus one
            // following character) and runs to the first NUL or space. Example: "Fw: 2.4.1 beta"
            // gives "2.4.1". FirmwareVersionName's Trim keeps NUL padding, which is why zero also
            // stops the take.
            var charsBeforespace = versionRaw
                .Skip(versionIndex + 2)
                .TakeWhile(c => c != 0 && c != ' ');
            var versionName = string.Join("", charsBeforespace);

            return new SpeakerSoftwareInfo(
                flashVerifyPage.bootloader_major,
                flashVerifyPage.bootloader_minor,
                versionName,
                lowLatencyResponse.STMInfo.FirmwareVersionName
            );
        }

        /// <summary>
        /// Erases the low-latency module, then writes every page. It returns early with an Error
        /// result if the erase reply has type 17. The connection is closed on every way out.
        /// </summary>
        public UploadProgress UpdateLowLatencyFirmware(ConnectedSpeakerInfo speaker, Firmware firmware, Action<UploadProgress> progress)
        {
            BluetoothDeviceInfo device = speaker.device;
            BluetoothClient client = new BluetoothClient();
            client.Connect(device.DeviceAddress, BluetoothService.SerialPort);

            NetworkStream stream = client.GetStream();
            UploadProgress uploadResult;
            try
            {
                // Erasing is reported at 0 before the erase frame is sent. The next report comes
                // from WriteFirmware at page 0.
                progress.Invoke(new UploadProgress
                {
                    State = UploadProgressState.Erasing,
                    PercentageComplete = 0
                });


                byte[] eraseFrame = new UARTFrame(UARTFrameType.FR_MOD_ERASE_CHIP, 0, new byte[] { 0xFF , 0xFF}).ToBytes();

                stream.Write(eraseFrame, 0, eraseFrame.Length);

                // If there was an error in erase chip, get error with ACK frame
                var ackFrame = UARTFrame.FromBytes(ReadData(stream, 128));
                Console.WriteLine(string.Format("Got ack from erase frame: {0}", ackFrame.type));
                // FR_MOD_UNACK is treated as the erase failure reply.
                if (ackFrame.type == (byte)UARTFrameType.FR_MOD_UNACK)
                {
                    Console.WriteLine("Error in update low latency! Got error: " + BitConverter.ToString(ackFrame.data));
                    return new UploadProgress
                    {
                        State = UploadProgressState.Error,
                        PercentageComplete = 1,
                        WriteAckType = UARTFrameType.FR_MOD_UNACK
                    };
                }

                // Don't wait for ACK on write, only last ACK frame read is used to determin result
                uploadResult = this.WriteFirmware(stream, firmware, progress, endAckLength: 50, sleepTime: 20);
            }
            finally
            {
                stream.Close();
                client.Close();
            }

            Console.WriteLine("Write completed! With ACK Type = {0}", uploadResult.WriteAckType);

            return uploadResult;
        }

        /// <summary>
        /// Writes main firmware with page addresses shifted by the speaker's flash offset.
        /// BootloaderInfo derives that offset from the bootloader major version: 32768 when the
        /// major version is above 2, otherwise 65536. No erase frame is sent on this path.
        /// </summary>
        public UploadProgress UpdateFirmware(ConnectedSpeakerInfo speaker, Firmware firmware, Action<UploadProgress> progress)
        {
            BluetoothDeviceInfo device = speaker.device;
            uint flashAddressOffset = speaker.speakerVersionInfo.FlashAddressOffset;

            BluetoothClient client = new BluetoothClient();
            client.Connect(device.DeviceAddress, BluetoothService.SerialPort);

            NetworkStream stream = client.GetStream();
            UploadProgress uploadResult;
            try
            {
                // Pages are paced 50 ms apart here, compared with 20 ms on the low-latency path.
                uploadResult = this.WriteFirmware(stream, firmware, progress, endAckLength: 128, sleepTime: 50, flashOffset: flashAddressOffset);
            }
            finally
            {
                stream.Close();
                client.Close();
            }

            Console.WriteLine("Write completed! With ACK Type = {0}", uploadResult.WriteAckType);

            return uploadResult;
        }


        /// <summary>
        /// Sends pages 0 to NumPages-1 in order, because the firmware type maps page 0 to a start
        /// frame and every later page to a page frame. No per-page reply is read, so the outcome
        /// rests only on the reply to the end frame.
        /// </summary>
        public UploadProgress WriteFirmware(Stream stream, Firmware firmware, Action<UploadProgress> progress, int endAckLength, int sleepTime = 50, uint flashOffset=0)
        {
            for (uint i = 0; i < firmware.NumPages; i++)
            {
                // Reports on every tenth page, giving the fraction of pages sent before this one.
                // Example: with 250 pages, page 100 reports 0.4. Uploading reports never reach
                // 1.0; that value comes only from the Validating report.
                if (i % 10 == 0)
                {
                    progress.Invoke(new UploadProgress
                    {
                        State = UploadProgressState.Uploading,
                        PercentageComplete = 1.0 * i / firmware.NumPages,
                    });
                }

                UARTFrame frame = firmware.GetFrame(i, offset: flashOffset);
                byte[] frameBytes = frame.ToBytes();
                stream.Write(frameBytes, 0, frameBytes.Length);

                // This fixed pause is the only spacing between frames, since no reply is awaited.
                Thread.Sleep(sleepTime);
            }
            progress.Invoke(new UploadProgress
            {
                State = UploadProgressState.Validating,
                PercentageComplete = 1.0
            });

            // Wait on this to ensure long write is completed.
            var endFrame = WriteAckFrame(stream, firmware, endAckLength);

            // If frame type is ACK, then the device received wrote everything properly, check CRC etc.
            bool isAck = endFrame.type == (byte)UARTFrameType.FR_CRC_ACK || endFrame.type == (byte)UARTFrameType.FR_RFMOD_CRC_ACK;

            // Any reply type other than the two CRC ack types becomes Error, and WriteAckType
            // records the raw type in both cases.
            UploadProgress ret = new UploadProgress
            {
                State = isAck ? UploadProgressState.Success : UploadProgressState.Error,
                PercentageComplete = 1,
                WriteAckType = (UARTFrameType)endFrame.type
            };

            // The same final object goes to the callback and back to the caller.
            progress.Invoke(ret);

            return ret;
        } 


        /// <summary>
        /// Sends the firmware's end frame, which is main or low-latency according to its type, then
        /// parses one reply read into a 128-byte buffer.
        /// </summary>
        public UARTFrame WriteAckFrame(Stream stream, Firmware firmware, int readSize)
        {
            byte[] ackFrameBytes = firmware.GetAckWriteFrame().ToBytes();
            stream.Write(ackFrameBytes, 0, ackFrameBytes.Length);

            byte[] responseBuffer = ReadData(stream, 128);

            return UARTFrame.FromBytes(responseBuffer);
        }

        /// <summary>
        /// Unpairs every paired device whose name starts with "SBOT-". The count it returns is the
        /// number of addresses passed to RemoveDevice, not a count of confirmed removals.
        /// </summary>
        public static int RemovePairedEvderaBootloaders()
        {
            var client = new BluetoothClient();

            var bluetoothDeviceAddressList = client.PairedDevices.Where(pd => pd.DeviceName.StartsWith("SBOT-"))
                .Select(pd => pd.DeviceAddress)
                .ToList();
            client.Close();
            
            foreach(var device in bluetoothDeviceAddressList)
            {
                BluetoothSecurity.RemoveDevice(device);
            }

            return bluetoothDeviceAddressList.Count();

        }

    }

}
