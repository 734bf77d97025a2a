/*
 * Prints the library version and every network device, and stops there unless the first argument
 * matches a device's Name. For that device it opens the device, applies the filter, opens the
 * capture file, writes COUNT non-null packets into it and closes the file and then the device. It
 * then opens the same file through OfflinePacketCapture and prints each packet it reads back.
 */
using System;
using ZWinPcap;

namespace ZWinPcap.Example
{
    /// <summary>
    /// Usage: DEVICE FILTER COUNT FILE. Lists the devices, captures COUNT packets matching FILTER on
    /// DEVICE into the capture file FILE, then reads that file back to its end.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(Winpcap.LibraryVersion);
            NetworkDeviceInformation chosen = null;
            foreach (NetworkDeviceInformation info in Winpcap.GetNetworkDevices())
            {
                Console.WriteLine("{0,-12} {1,-30} {2,-15} {3,-15} loopback={4}", info.Name, info.Description,
                    info.GetIPAddress(), info.GetSubnetMask(), info.Loopback);
                if (args.Length > 0 && info.Name == args[0])
                {
                    chosen = info;
                }
            }
            if (chosen == null)
            {
                return;
            }

            NetworkDevice device = new NetworkDevice(chosen);
            PacketCaptureFile file = new PacketCaptureFile(args[3]);
            Winpcap.OpenNetworkDevice(device);
            Winpcap.SetCaptureFilter(args[1], device);
            Winpcap.OpenCaptureFile(device, file);
            // The counter drops only when a packet arrives, so null results are retried: with
            // COUNT 2 and results null, p, null, p, the loop makes four calls and writes two
            // packets.
            for (int count = int.Parse(args[2]); count > 0; )
            {
                Winpcap.PcapPacket packet = Winpcap.GetNextPacket(device);
                if (packet != null)
                {
                    Console.WriteLine("captured {0:HH:mm:ss.fff} {1} bytes", Winpcap.GetPacketTimestamp(packet), packet.Data.Length);
                    Winpcap.DumpPacket(packet, file);
                    count--;
                }
            }
            Winpcap.CloseCaptureFile(file);
            Winpcap.CloseNetworkDevice(device);

            OfflinePacketCapture capture = new OfflinePacketCapture(file.FullName);
            Winpcap.OpenOfflinePacketCapture(capture);
            Winpcap.PcapPacket read;
            // Here a null packet ends the loop, unlike the live loop above, which skips it.
            while ((read = Winpcap.GetNextPacket(capture)) != null)
            {
                Console.WriteLine("read     {0:HH:mm:ss.fff} {1} bytes", Winpcap.GetPacketTimestamp(read), read.Data.Length);
            }
            Winpcap.CloseOfflinePacketCapture(capture);
        }
    }
}
