/*
 * Checks the ZWinPcap wrapper against the loopback device "lo". It covers device listing, filtered
 * live capture with read timeouts, and sending raw frames. It also covers writing and rereading a
 * capture file, errors on bad input and closed handles, timestamps, and NetworkDeviceInformation
 * conversions, equality and XML. OpenLoopback opens and filters a handle, SendUdp makes traffic,
 * and Next polls for it. Every handle a test opens is closed in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using ZWinPcap;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs as root on the loopback device, through the wpcap stand-in on LD_LIBRARY_PATH.
    /// </summary>
    public class ZWinPcapTests
    {
        private static NetworkDevice OpenLoopback(string filter, int readTimeout = 1000)
        {
            // Single throws unless exactly one listed device is named "lo".
            var device = new NetworkDevice(Winpcap.GetNetworkDevices().Single(d => d.Name == "lo"));
            Winpcap.OpenNetworkDevice(device, false, readTimeout);
            Winpcap.SetCaptureFilter(filter, device);
            return device;
        }

        private static Winpcap.PcapPacket Next(NetworkDevice device)
        {
            // GetNextPacket returns null when a read times out empty, so Next gives up only after
            // ten empty reads.
            for (int i = 0; i < 10; i++)
            {
                var packet = Winpcap.GetNextPacket(device);
                if (packet != null)
                {
                    return packet;
                }
            }
            return null;
        }

        private static void SendUdp(int port, string payload)
        {
            using (var client = new UdpClient())
            {
                // ASCII encodes one byte per character, so payload.Length equals the byte count.
                client.Send(Encoding.ASCII.GetBytes(payload), payload.Length, new IPEndPoint(IPAddress.Loopback, port));
            }
        }

        [Fact]
        public void InstalledAndLibraryVersionNameLibpcap()
        {
            Assert.True(Winpcap.Installed);
            Assert.Contains("libpcap", Winpcap.LibraryVersion);
        }

        [Fact]
        public void GetNetworkDevicesHoldsTheLoopbackDeviceWithItsAddress()
        {
            var lo = Winpcap.GetNetworkDevices().Single(d => d.Name == "lo");
            Assert.True(lo.Loopback);
            Assert.Equal("127.0.0.1", lo.GetIPAddress().ToString());
            Assert.Equal("255.0.0.0", lo.GetSubnetMask().ToString());
        }

        [Fact]
        public void LiveCaptureGivesTheFilteredPacketThenNullOnTimeout()
        {
            // A short 200 ms timeout keeps the final empty read quick.
            var device = OpenLoopback("udp port 40123", 200);
            try
            {
                Assert.Equal(1, Winpcap.GetDataLink(device));
                // The filter drops the packet sent to port 40124, so the first capture is the one
                // to 40123. EndsWith is used because Data starts with the lower-layer headers.
                SendUdp(40124, "not this one");
                SendUdp(40123, "hello capture");
                var packet = Next(device);
                Assert.NotNull(packet);
                Assert.EndsWith("hello capture", Encoding.ASCII.GetString(packet.Data));
                // The whole packet was captured, so both lengths equal Data.Length.
                Assert.Equal((uint)packet.Data.Length, packet.Header.CaptureLength);
                Assert.Equal(packet.Data.Length, packet.Header.Length);
                Assert.Null(Winpcap.GetNextPacket(device));
            }
            finally
            {
                Winpcap.CloseNetworkDevice(device);
            }
        }

        [Fact]
        public void SendPacketPutsAFrameOnTheDeviceThatAnotherHandleCaptures()
        {
            // Both handles filter on EtherType 0x88b5, and the receiver must capture what the
            // other handle sends.
            var receiver = OpenLoopback("ether proto 0x88b5");
            var sender = OpenLoopback("ether proto 0x88b5");
            try
            {
                byte[] frame = new byte[60];
                // Bytes 12 and 13 of an Ethernet header hold the EtherType, and the text starts
                // after the 14-byte header. The all-zero addresses are left as they are.
                frame[12] = 0x88;
                frame[13] = 0xb5;
                Encoding.ASCII.GetBytes("sent frame").CopyTo(frame, 14);
                Assert.True(Winpcap.SendPacket(sender, frame));
                Assert.Equal(frame, Next(receiver).Data);
            }
            finally
            {
                Winpcap.CloseNetworkDevice(receiver);
                Winpcap.CloseNetworkDevice(sender);
            }
        }

        [Fact]
        public void ACaptureFileReadsBackTheSamePacketsThenNull()
        {
            // A GUID gives each run its own file in the temp folder.
            var file = new PacketCaptureFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pcap"));
            var device = OpenLoopback("udp port 40125");
            Winpcap.PcapPacket first, second;
            try
            {
                // The dump file is opened against the live handle before capture. Both packets are
                // dumped after capture, and the file is closed so it is complete before rereading.
                Winpcap.OpenCaptureFile(device, file);
                SendUdp(40125, "first");
                first = Next(device);
                SendUdp(40125, "second packet");
                second = Next(device);
                Winpcap.DumpPacket(first, file);
                Winpcap.DumpPacket(second, file);
                Winpcap.CloseCaptureFile(file);
            }
            finally
            {
                Winpcap.CloseNetworkDevice(device);
            }

            // The file is reread after the device is closed, and it must return first, then
            // second, then null at the end.
            var capture = new OfflinePacketCapture(file.FullName);
            Winpcap.OpenOfflinePacketCapture(capture);
            try
            {
                foreach (var expected in new[] { first, second })
                {
                    var read = Winpcap.GetNextPacket(capture);
                    Assert.Equal(expected.Data, read.Data);
                    Assert.Equal(expected.Header.Timestamp, read.Header.Timestamp);
                    Assert.Equal(expected.Header.Length, read.Header.Length);
                }
                Assert.Null(Winpcap.GetNextPacket(capture));
            }
            finally
            {
                Winpcap.CloseOfflinePacketCapture(capture);
                File.Delete(file.FullName);
            }
        }

        [Fact]
        public void BadFiltersFilesAndClosedHandlesThrow()
        {
            var device = OpenLoopback("udp");
            // Invalid filter syntax throws WinpcapException. After CloseNetworkDevice, each
            // operation on the handle throws InvalidOperationException instead.
            Assert.Throws<WinpcapException>(() => Winpcap.SetCaptureFilter("no such filter (", device));
            Winpcap.CloseNetworkDevice(device);

            Assert.Throws<InvalidOperationException>(() => Winpcap.GetNextPacket(device));
            Assert.Throws<InvalidOperationException>(() => Winpcap.SendPacket(device, new byte[60]));
            Assert.Throws<InvalidOperationException>(() => Winpcap.GetDataLink(device));
            Assert.Throws<InvalidOperationException>(() => Winpcap.OpenCaptureFile(device, new PacketCaptureFile("x.pcap")));
            var capture = new OfflinePacketCapture(Path.Combine(Path.GetTempPath(), "missing.pcap"));
            // Reading from a capture that was never opened throws InvalidOperationException.
            // Opening a missing file throws WinpcapException.
            Assert.Throws<InvalidOperationException>(() => Winpcap.GetNextPacket(capture));
            Assert.Throws<WinpcapException>(() => Winpcap.OpenOfflinePacketCapture(capture));
        }

        [Fact]
        public void TimestampsCountFromTheUnixEpoch()
        {
            // 60 seconds and 250000 microseconds after the epoch trace to 00:01:00.250 on 1
            // January 1970.
            var header = new PacketHeader(new dotnetWinpCap.timeval { tv_sec = 60, tv_usec = 250000 }, 10, 20);
            Assert.Equal(new DateTime(1970, 1, 1, 0, 1, 0, 250), header.TimeStamp);

            var device = OpenLoopback("udp port 40126");
            try
            {
                SendUdp(40126, "now");
                var packet = Next(device);
                // With false the stamp is checked against UtcNow, and the one-argument overload
                // must equal its local-time conversion.
                var stamp = Winpcap.GetPacketTimestamp(packet, false);
                Assert.InRange(stamp, DateTime.UtcNow.AddSeconds(-10), DateTime.UtcNow.AddSeconds(1));
                Assert.Equal(stamp.ToLocalTime(), Winpcap.GetPacketTimestamp(packet));
            }
            finally
            {
                Winpcap.CloseNetworkDevice(device);
            }
        }

        [Fact]
        public void NetworkDeviceInformationConvertsComparesAndSerializes()
        {
            var info = new NetworkDeviceInformation { Name = "eth9", Description = "test", Address = unchecked((int)0xC0A80101), Netmask = unchecked((int)0xFFFFFF00), Loopback = true, Flags = 1 };
            Assert.Equal("192.168.1.1", info.GetIPAddress().ToString());
            Assert.Equal("255.255.255.0", info.GetSubnetMask().ToString());
            // The same bits read as unsigned give 3232235777.
            Assert.Equal(3232235777, info.GetIPNumber());
            // The static overload reads four bytes from index 1, so 10,0,0,1 gives 10×2^24+1 =
            // 167772161.
            Assert.Equal(167772161, NetworkDeviceInformation.GetIPNumber(new byte[] { 0, 10, 0, 0, 1 }, 1));

            var same = new NetworkDeviceInformation { Name = "eth9", Description = "test", Address = info.Address, Netmask = info.Netmask, Loopback = true, Flags = 1 };
            Assert.True(info == same && info.Equals((object)same));
            Assert.Equal(info.GetHashCode(), same.GetHashCode());
            // Changing only Broadcast breaks equality, so Broadcast takes part in the comparison.
            same.Broadcast = 5;
            Assert.True(info != same);
            Assert.False(info.Equals(null));

            // The XML form writes name and address as attributes, with address in signed form, and
            // deserializing it gives back an equal object.
            var serializer = new XmlSerializer(typeof(NetworkDeviceInformation));
            var text = new StringWriter();
            serializer.Serialize(text, info);
            Assert.Contains("name=\"eth9\"", text.ToString());
            Assert.Contains("address=\"-1062731519\"", text.ToString());
            Assert.Equal(info, (NetworkDeviceInformation)serializer.Deserialize(new StringReader(text.ToString())));
        }
    }
}
