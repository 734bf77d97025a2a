/*
 * Maps WinPcap's C structures and entry points in wpcap.dll for managed code. Sequential-layout
 * structs mirror the library's headers, device lists and filter programs, and private Cdecl
 * externs bind the exported functions. Every protected static wrapper forwards to its extern and
 * turns a DllNotFoundException, raised when wpcap.dll cannot be loaded, into
 * WinpcapNotFoundException; Installed uses this to probe for the library. Native handles follow
 * the library's pairing: an opened handle goes to Close, a device list to FreeAllDevs, and a
 * compiled filter to FreeCode. GenericMarshal copies native structures into managed values and
 * sizes unmanaged blocks for them.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ZWinPcap
{
    public abstract class WinpcapBase
    {
        #region Data structures

        /// <summary>
        /// Mirrors pcap_pkthdr as NextEx points to it. CaptureLength can be smaller than Length
        /// when the snapshot length cut the packet short, and only CaptureLength bytes are present
        /// in the data buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PcapPacketHeader
        {
            public TimeValue Timestamp;
            public uint CaptureLength;
            public int Length;
        };

        /// <summary>
        /// Two 32-bit fields, 8 bytes in total, matching the Windows timeval, whose long is 32 bits
        /// wide.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TimeValue
        {
            public int Seconds;
            public int Microseconds;
        };

        /// <summary>
        /// Mirrors bpf_program: an instruction count plus a pointer to the instructions. The caller
        /// allocates this block, Compile fills it, SetFilter installs it, and FreeCode releases
        /// only the instructions.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct BpfProgram
        {
            public uint Length;
            public IntPtr Instructions;
        }

        /// <summary>
        /// Values for pcap_setmode; Statistical takes 1 by implicit numbering after Capture.
        /// </summary>
        public enum PcapMode
        {
            Capture = 0,
            Statistical
        }

        /// <summary>
        /// AddressFamily decides how the 14 Data bytes are read; PcapAddress entries point at
        /// blocks of this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct SocketAddress
        {
            public short AddressFamily;
            /// <summary>
            /// Marshalled inline as exactly 14 bytes, so the struct has sockaddr's 16 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)]
            public byte[] Data;
        }

        /// <summary>
        /// One node of an interface's address list; Next is zero on the last node, and any of the
        /// other pointers may be zero when the library has no such address.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct PcapAddress
        {
           public IntPtr Next;
           public IntPtr Address;
           public IntPtr Netmask;
           public IntPtr BroadcastAddress;
           public IntPtr DestinationAddress;
        };

        /// <summary>
        /// Node of the device list from pcap_findalldevs; Next is zero on the last node. Name and
        /// Description are copied as ANSI strings when the node is read. Flags can be tested
        /// against PcapInterfaceLoopback.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct PcapInterface
        {
            public IntPtr Next;
            public string Name;
            public string Description;
            /// <summary>
            /// Head of the PcapAddress list for this device, zero when it has no addresses.
            /// </summary>
            public IntPtr Addresses;
            public uint Flags;
        };

        #endregion         

        #region Consts

        internal const int PcapMajorVersion = 2;
        internal const int PcapMinorVersion = 4;
        /// <summary>
        /// StringBuilders passed as error buffers need at least this capacity, because the library
        /// may write a message of up to this size into them.
        /// </summary>
        internal const int PcapErrorBufferSize = 256;
        /// <summary>
        /// A device is loopback when (Flags &amp; PcapInterfaceLoopback) != 0.
        /// </summary>
        internal const uint PcapInterfaceLoopback = 1;

        #endregion

        /// <summary>
        /// Probes by calling LibVersion, which loads wpcap.dll. Only WinpcapNotFoundException maps
        /// to false; any other exception propagates to the caller, and the result is not cached.
        /// </summary>
        public static bool Installed
        {
            get
            {
                try
                {
                    LibVersion();
                }
                catch (WinpcapNotFoundException)
                {
                    return false;
                }
                return true;
            }
        }

        #region Externs

        /// <summary>
        /// Returns zero on failure and leaves the message in ebuf.
        /// </summary>
        [DllImport("wpcap.dll", EntryPoint = "pcap_open_live", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PcapOpenLive(string device, int snaplen, short promisc, short to_ms, StringBuilder ebuf);

        [DllImport("wpcap.dll", EntryPoint = "pcap_open_offline", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PcapOpenOffline(string fname, StringBuilder errbuf);

        [DllImport("wpcap.dll", EntryPoint = "pcap_dump_open", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PcapDumpOpen(IntPtr p, string fname);

        [DllImport("wpcap.dll", EntryPoint = "pcap_dump_fopen", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PcapDumpFOpen(IntPtr p, IntPtr fp);

        /// <summary>
        /// Returns -1 on failure with the message in errbuf; on success alldevsp points to the
        /// first PcapInterface node.
        /// </summary>
        [DllImport("wpcap.dll", EntryPoint = "pcap_findalldevs", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PcapFindAllDevs(ref IntPtr alldevsp, StringBuilder errbuf);

        [DllImport("wpcap.dll", EntryPoint = "pcap_freealldevs", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void PcapFreeAllDevs(IntPtr alldevsp);

        /// <summary>
        /// Returns 1 when a packet was read, 0 on a live read timeout, -1 on error and -2 at the
        /// end of an offline file; the header and data stay owned by the library and are valid only
        /// until the next call.
        /// </summary>
        [DllImport("wpcap.dll", EntryPoint = "pcap_next_ex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PcapNextEx(IntPtr p, ref IntPtr pkt_header, ref IntPtr pkt_data);

        /// <summary>
        /// Public, so callers can reach it directly; such calls see a missing DLL as
        /// DllNotFoundException rather than WinpcapNotFoundException. Returns 0 on success and -1
        /// on failure.
        /// </summary>
        [DllImport("wpcap.dll", EntryPoint = "pcap_sendpacket", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PcapSendPacket(IntPtr p, byte[] buf, int size);

        [DllImport("wpcap.dll", EntryPoint = "pcap_dump", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void PcapDump(IntPtr user, IntPtr pcap_pkthdr, IntPtr sp);

        /// <summary>
        /// fp must point to memory sized for a BpfProgram; -1 means failure, with the message
        /// available through GetErr.
        /// </summary>
        [DllImport("wpcap.dll", EntryPoint = "pcap_compile", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PcapCompile(IntPtr p, IntPtr fp, string str, int optimize, uint netmask);

        [DllImport("wpcap.dll", EntryPoint = "pcap_setfilter", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PcapSetFilter(IntPtr p, IntPtr fp);

        /// <summary>
        /// Frees the instructions that pcap_compile allocated; the BpfProgram memory itself stays.
        /// </summary>
        [DllImport("wpcap.dll", EntryPoint = "pcap_freecode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void PcapFreeCode(IntPtr fp);

        [DllImport("wpcap.dll", EntryPoint = "pcap_datalink", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PcapDataLink(IntPtr p);

        [DllImport("wpcap.dll", EntryPoint = "pcap_file", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PcapFile(IntPtr p);

        /// <summary>
        /// Points into the handle's own buffer: copy the text with Marshal.PtrToStringAnsi and
        /// never free it.
        /// </summary>
        [DllImport("wpcap.dll", EntryPoint = "pcap_geterr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PcapGetErr(IntPtr p);

        [DllImport("wpcap.dll", EntryPoint = "pcap_lib_version", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PcapLibVersion();

        [DllImport("wpcap.dll", EntryPoint = "pcap_close", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void PcapClose(IntPtr p);

        [DllImport("wpcap.dll", EntryPoint = "pcap_dump_file", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PcapDumpFile(IntPtr p);

        [DllImport("wpcap.dll", EntryPoint = "pcap_dump_flush", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PcapDumpFlush(IntPtr p);

        [DllImport("wpcap.dll", EntryPoint = "pcap_dump_close", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void PcapDumpClose(IntPtr p);

        [DllImport("wpcap.dll", EntryPoint = "pcap_setmode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PcapSetMode(IntPtr p, int mode);

        /// <summary>
        /// Reserves memsize bytes for queued packets; PcapSendQueueQueue returns -1 once a packet
        /// no longer fits, and PcapSendQueueDestroy releases the queue.
        /// </summary>
        [DllImport("wpcap.dll", EntryPoint = "pcap_sendqueue_alloc", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PcapSendQueueAlloc(int memsize);

        [DllImport("wpcap.dll", EntryPoint = "pcap_sendqueue_destroy", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void PcapSendQueueDestroy(IntPtr queue);

        [DllImport("wpcap.dll", EntryPoint = "pcap_sendqueue_queue", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PcapSendQueueQueue(IntPtr queue, IntPtr pkt_header, IntPtr pkt_data);

        /// <summary>
        /// A non-zero sync spaces the sends by the packets' timestamps; the result is the number of
        /// bytes sent.
        /// </summary>
        [DllImport("wpcap.dll", EntryPoint = "pcap_sendqueue_transmit", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PcapSendQueueTransmit(IntPtr p, IntPtr queue, int sync);

        [DllImport("wpcap.dll", EntryPoint = "pcap_findalldevs_ex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PcapFindAllDevsEx(string source, IntPtr auth, ref IntPtr alldevs, StringBuilder errbuf);

        [DllImport("wpcap.dll", EntryPoint = "pcap_open", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PcapOpen(string source, int snaplen, short flags, short read_timeout, IntPtr auth, StringBuilder errbuf);

        #endregion

        #region Wrappers

        /// <summary>
        /// A function missing from an older library would raise EntryPointNotFoundException, which
        /// passes through untranslated.
        /// </summary>
        public static string LibVersion()
        {
            try
            {
                // The text is the library's own static string, so it is copied and never freed.
                return Marshal.PtrToStringAnsi(PcapLibVersion());
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }  
        }

        /// <summary>
        /// Returns the link-layer type code of an open handle, which tells how the bytes returned
        /// by NextEx are framed.
        /// </summary>
        protected static int DataLink(IntPtr p)
        {
            try
            {
                return PcapDataLink(p);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// Walk the result with GenericMarshal.PtrToStructure&lt;PcapInterface&gt;, following Next
        /// until zero, and then pass the same head pointer to FreeAllDevs; the copied strings
        /// remain valid after the list is freed.
        /// </summary>
        protected static int FindAllDevs(ref IntPtr alldevsp, StringBuilder errbuf)
        {
            try
            {
                return PcapFindAllDevs(ref alldevsp, errbuf);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        protected static void FreeAllDevs(IntPtr alldevsp)
        {
            try
            {
                PcapFreeAllDevs(alldevsp);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// A zero result means failure, with text in ebuf; a non-zero handle must eventually reach
        /// Close, after which it is no longer valid.
        /// </summary>
        protected static IntPtr OpenLive(string device, int snaplen, short promisc, short to_ms, StringBuilder ebuf)
        {
            try
            {
                return PcapOpenLive(device, snaplen, promisc, to_ms, ebuf);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// Opens a saved capture file for reading through NextEx; zero means failure, with text in
        /// errbuf, as with OpenLive.
        /// </summary>
        protected static IntPtr OpenOffline(string fname, StringBuilder errbuf)
        {
            try
            {
                return PcapOpenOffline(fname, errbuf);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// Returns the C FILE pointer behind an offline handle; a live handle gives zero.
        /// </summary>
        protected static IntPtr File(IntPtr p)
        {
            try
            {
                return PcapFile(p);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// Releases the handle and everything the library keeps for it, so the pointer must not be
        /// used or closed again.
        /// </summary>
        protected static void Close(IntPtr p)
        {
            try
            {
                PcapClose(p);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        protected static IntPtr GetErr(IntPtr p)
        {
            try
            {
                return PcapGetErr(p);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// Traced: a result of 1 leaves pkt_header pointing to a PcapPacketHeader and pkt_data to
        /// its CaptureLength bytes, both to be copied before the next call.
        /// </summary>
        protected static int NextEx(IntPtr p, ref IntPtr pkt_header, ref IntPtr pkt_data)
        {
            try
            {
                return PcapNextEx(p, ref pkt_header, ref pkt_data);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// Sends the first size bytes of buf as one raw frame, so size must not exceed buf.Length.
        /// </summary>
        protected static int SendPacket(IntPtr p, byte[] buf, int size)
        {
            try
            {
                return PcapSendPacket(p, buf, size);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// Takes link type and snapshot length from the open handle p; zero means failure, with the
        /// message read through GetErr(p).
        /// </summary>
        protected static IntPtr DumpOpen(IntPtr p, string fname)
        {
            try
            {
                return PcapDumpOpen(p, fname);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// Like DumpOpen, but writes to a C FILE pointer that is already open instead of a path.
        /// </summary>
        protected static IntPtr DumpFOpen(IntPtr p, IntPtr fp)
        {
            try
            {
                return PcapDumpFOpen(p, fp);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// Returns the C FILE pointer that the dump handle writes to.
        /// </summary>
        protected static IntPtr DumpFile(IntPtr p)
        {
            try
            {
                return PcapDumpFile(p);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// Flushes and closes the dump file; packets written through Dump may sit in a buffer until
        /// this call.
        /// </summary>
        protected static void DumpClose(IntPtr p)
        {
            try
            {
                PcapDumpClose(p);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// user is the handle from DumpOpen or DumpFOpen; the header and data pointers take the
        /// same form NextEx returns.
        /// </summary>
        protected static void Dump(IntPtr user, IntPtr pcap_pkthdr, IntPtr sp)
        {
            try
            {
                PcapDump(user, pcap_pkthdr, sp);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// A non-zero optimize turns on the library's optimizer; netmask is used only for filter
        /// expressions that test broadcast addresses.
        /// </summary>
        protected static int Compile(IntPtr p, IntPtr fp, string str, int optimize, uint netmask)
        {
            try
            {
                return PcapCompile(p, fp, str, optimize, netmask);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// Installs the compiled program on the handle; FreeCode may then release the instructions
        /// while the filter stays in effect.
        /// </summary>
        protected static int SetFilter(IntPtr p, IntPtr fp)
        {
            try
            {
                return PcapSetFilter(p, fp);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        /// <summary>
        /// Pass the same pointer given to Compile; the BpfProgram block itself must still be freed
        /// by whoever allocated it.
        /// </summary>
        protected static void FreeCode(IntPtr fp)
        {
            try
            {
                PcapFreeCode(fp);
            }
            catch (DllNotFoundException ex)
            {
                throw new WinpcapNotFoundException("WinPcap not properly installed.", ex);
            }
        }

        #endregion
    }

    public sealed class GenericMarshal
    {
        /// <summary>
        /// Copies the native bytes into a new managed value; the memory at ptr stays owned by
        /// whoever allocated it, and T must match its layout.
        /// </summary>
        public static T PtrToStructure<T>(IntPtr ptr)
        {
            return (T)Marshal.PtrToStructure(ptr, typeof(T));
        }

        /// <summary>
        /// The block is uninitialized and must be freed with Marshal.FreeHGlobal. For example,
        /// BpfProgram takes 4 bytes of uint plus 4 of padding plus an 8-byte IntPtr, which is 16
        /// bytes in a 64-bit process, and 4 plus 4, which is 8, in a 32-bit one.
        /// </summary>
        public static IntPtr AllocHGlobal<T>()
        {
            return Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
        }
    }


}
