/*
 * Wraps a native packet capture library behind static methods that list network devices, open live
 * devices and capture files, read, send and filter packets, and write packets to dump files.
 * Device and capture objects carry a native handle that the Open methods set and the Close methods
 * reset to IntPtr.Zero. Most other calls check that handle before use, so an Open call must come
 * first. Native data is copied into managed types: device lists into NetworkDeviceInformation, and
 * packets into PcapPacket with its own byte array. Each method marked Synchronized is static, so
 * it locks on the Winpcap type and these calls run one at a time across threads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Collections;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;

namespace ZWinPcap
{
	public sealed class Winpcap : WinpcapBase
	{
		/// <summary>
		/// Null means the version has not been fetched yet; after the first read of LibraryVersion
		/// it holds the cached string.
		/// </summary>
		private static string libraryVersion = null;
		#region Properties

		public static string LibraryVersion
		{
			get
			{
				if( libraryVersion == null )
				{
					libraryVersion = WinpcapBase.LibVersion();
				}
//END IF
				
				return libraryVersion;
			}
		}
		#endregion

		#region Members

		/// <summary>
		/// Returns the native link-layer type code for an open device, and throws if the device
		/// handle is IntPtr.Zero.
		/// </summary>
		[MethodImpl( MethodImplOptions.Synchronized )]
		public static int GetDataLink( NetworkDevice device )
		{
			if( ! device.Open )
			{
				throw new InvalidOperationException( "The specified device is not open." );
			}
//END IF

			return WinpcapBase.DataLink( device.Handle );
		}

		/// <summary>
		/// Walks the native device list, converts each entry, and frees the native list only after
		/// every entry has been marshalled into a managed NetworkDeviceInformation.
		/// </summary>
		[MethodImpl( MethodImplOptions.Synchronized )]
		public static IList<NetworkDeviceInformation> GetNetworkDevices()
		{
			var errorBuffer = new StringBuilder( WinpcapBase.PcapErrorBufferSize );
			var pcapInterface = IntPtr.Zero;
			var current = IntPtr.Zero;
			IList<NetworkDeviceInformation> list = new List<NetworkDeviceInformation>();

			// A return of -1 means failure, and the reason is read from errorBuffer, which is
			// sized to the library's error buffer length.
			if( WinpcapBase.FindAllDevs( ref pcapInterface, errorBuffer ) == -1 )
			{
				throw new WinpcapException( "Error retrieving network devices: " + errorBuffer.ToString() );
			}
//END IF

			current = pcapInterface;

			while( current != IntPtr.Zero )
			{
				// Each node is copied into a managed PcapInterface, and its Next pointer advances
				// the loop; IntPtr.Zero ends the list.
				var marshalledItem = GenericMarshal.PtrToStructure< PcapInterface >( current );
				var address = 0;
				var netmask = 0;
				var broadcastAddress = 0;
				var destinationAddress = 0;

				GetAddresses( marshalledItem, ref address, ref netmask, ref broadcastAddress, ref destinationAddress );

				var info = new NetworkDeviceInformation( marshalledItem.Name, marshalledItem.Description, address, netmask, broadcastAddress, destinationAddress, IsLoopback( marshalledItem ), marshalledItem.Flags );
				list.Add( info );

				current = marshalledItem.Next;
			}
//END WHILE

			WinpcapBase.FreeAllDevs( pcapInterface );

			// Devices that got no IPv4 address from the native list fall back to the .NET
			// interface data, which is used only when exactly one IPv4 unicast address was found,
			// giving two values (address and netmask). Zero or several addresses leave the entry
			// unchanged.
			for( var i = 0; i < list.Count; i++ )
			{
				if( list[i].Address == 0 )
				{
					var arr = GetNetInfo( list[i] );

					if( arr.Length == 2 )
					{
						list[i].Address = arr[0];
						list[i].Netmask = arr[1];
					}
//END IF
				}
//END IF
			}
//END FOR

			return list;
		}

		/// <summary>
		/// Finds the .NET NetworkInterface whose Id equals the device name from its first "{" to
		/// the end, a case-sensitive match. It returns address and netmask pairs for each IPv4
		/// unicast address, or an empty array when the name has no "{" or nothing matches.
		/// </summary>
		private static int[] GetNetInfo( NetworkDeviceInformation info )
		{
			var list = new List<int>();
			var interfaces = NetworkInterface.GetAllNetworkInterfaces();
			var pos = info.Name.IndexOf( "{" );

			if( pos > -1 )
			{
				var name = info.Name.Substring( pos );

				for( var i = 0; i < interfaces.Length; i++ )
				{
					if( interfaces[i].Id.Equals( name ) )
					{
						var props = interfaces[i].GetIPProperties();

						for( var j = 0; j < props.UnicastAddresses.Count; j++ )
						{
							if( props.UnicastAddresses[j].Address.AddressFamily == AddressFamily.InterNetwork )
							{
								var bytes = props.UnicastAddresses[j].Address.GetAddressBytes();
								bytes = Flip( bytes );
								list.Add( BitConverter.ToInt32( bytes, 0 ) );

								bytes = props.UnicastAddresses[j].IPv4Mask.GetAddressBytes();
								bytes = Flip( bytes );
								list.Add( BitConverter.ToInt32( bytes, 0 ) );
							}
// END IF
						}
// END FOR
					}
// END IF
				}
//END FOR
			}
// END IF

			return list.ToArray();
		}

		/// <summary>
		/// Copies the input into a new 4-byte array in reverse order; it expects a 4-byte IPv4
		/// address or mask.
		/// </summary>
		private static byte[] Flip( byte[] input )
		{
			var ret = new byte[4];
			var index = 0;

			for( var i = input.Length - 1; i > -1; i-- )
			{
				ret[index] = input[i];
				index++;
			}

			return ret;
		}

		/// <summary>
		/// Opens the device in non-promiscuous mode with a 1000 ms read timeout.
		/// </summary>
		[MethodImpl( MethodImplOptions.Synchronized )]
		public static void OpenNetworkDevice( NetworkDevice device )
		{
			OpenNetworkDevice( device, false );
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		public static void OpenNetworkDevice( NetworkDevice device, bool promiscuousMode )
		{
			OpenNetworkDevice( device, promiscuousMode, 1000 );
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		public static void OpenNetworkDevice( NetworkDevice device, bool promiscuousMode, int readTimeout )
		{
			var errorBuffer = new StringBuilder( WinpcapBase.PcapErrorBufferSize );
			var promiscuous = (Int16)(promiscuousMode ? 1 : 0);

			device.Handle = WinpcapBase.OpenLive( device.Info.Name, 65535, promiscuous, (Int16) readTimeout, errorBuffer );

			// A zero handle means the open failed, and the device's Open property stays false.
			if( device.Handle == IntPtr.Zero )
			{
				throw new WinpcapException( "Error opening network device: " + errorBuffer.ToString() );
			}
//END IF
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		public static void CloseNetworkDevice( NetworkDevice device )
		{
			// Closing a device that is not open does nothing, so repeated calls are harmless.
			if( ! device.Open )
			{
				return;
			}
//END IF

			WinpcapBase.Close( device.Handle );
			// Resetting the handle makes device.Open false, so later calls that need an open
			// device throw instead of using a freed handle.
			device.Handle = IntPtr.Zero;
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		public static void OpenOfflinePacketCapture( OfflinePacketCapture capture )
		{
			var errorBuffer = new StringBuilder( WinpcapBase.PcapErrorBufferSize );

			// The handle is assigned before the check, so after a failure capture.Handle is
			// IntPtr.Zero and capture.Open is false.
			capture.Handle = WinpcapBase.OpenOffline( capture.FileName, errorBuffer );

			if( capture.Handle == IntPtr.Zero )
			{
				throw new WinpcapException( "Error opening capture file: " + errorBuffer.ToString() );
			}
//END IF
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		public static void CloseOfflinePacketCapture( OfflinePacketCapture capture )
		{
			// Closing an offline capture twice does nothing the second time, because the handle is
			// zeroed after the first close.
			if( ! capture.Open )
			{
				return;
			}
//END IF

			WinpcapBase.Close( capture.Handle );
			capture.Handle = IntPtr.Zero;
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		public static PcapPacket GetNextPacket( NetworkDevice device )
		{
			return GetNextPacket( device, false );
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		public static PcapPacket GetNextPacket( NetworkDevice device, bool useInternetTime )
		{
			if( ! device.Open )
			{
				throw new InvalidOperationException( "The specified network device is not open." );
			}
//END IF

			return GetNextPacket( device.Handle, useInternetTime );
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		public static PcapPacket GetNextPacket( OfflinePacketCapture capture )
		{
			if( ! capture.Open )
			{
				throw new InvalidOperationException( "The specified network device is not open." );
			}
//END IF

			return GetNextPacket( capture.Handle, false );
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		private static PcapPacket GetNextPacket( IntPtr handle, bool useInternetTime )
		{
			IntPtr headerPtr = IntPtr.Zero;
			IntPtr dataPtr = IntPtr.Zero;
			int result = WinpcapBase.NextEx( handle, ref headerPtr, ref dataPtr );

			// NextEx returning 0 means the read timeout ran out with no packet, and -2 means the
			// end of a capture file; either way null is returned instead of throwing.
			if( result == 0 || result == -2 )
			{
				//No packet is available
				return null;
			}
//END IF

			if( result == -1 )
			{
				string error = Marshal.PtrToStringAnsi( WinpcapBase.GetErr( handle ) );
				throw new WinpcapException( "Error reading packets from network device: " + error );
			}
//END IF

			var header = GenericMarshal.PtrToStructure< PcapPacketHeader >( headerPtr );
			// The data is copied into a managed array of CaptureLength bytes, so the returned
			// packet does not depend on the native buffers returned by NextEx.
			var data = new byte[ header.CaptureLength ];
			Marshal.Copy( dataPtr, data, 0, data.Length );

			return new PcapPacket( header, data );
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		public static bool SendPacket( NetworkDevice device, byte[] packet )
		{
			if( ! device.Open )
			{
				throw new InvalidOperationException( "The specified network device is not open." );
			}
//END IF

			return WinpcapBase.SendPacket( device.Handle, packet, packet.Length ) == 0;
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		public static void OpenCaptureFile( NetworkDevice device, PacketCaptureFile file )
		{
			if( ! device.Open )
			{
				throw new InvalidOperationException( "The specified network device is not open." ); 
			}
//END IF

			if( file.Open )
			{
				throw new InvalidOperationException( "The specified capture file is already open." );
			}
//END IF

			file.FileHandle = WinpcapBase.DumpOpen( device.Handle, file.FullName );

			if( file.FileHandle == IntPtr.Zero )
			{
				string error = Marshal.PtrToStringAnsi( WinpcapBase.GetErr( device.Handle ) );
				throw new WinpcapException( "Error opening capture file: " + error );
			}
//END IF
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		public static void CloseCaptureFile( PacketCaptureFile file )
		{
			// Closing a file that is not open is a no-op; after a close the handle is zeroed so
			// file.Open becomes false.
			if( ! file.Open )
			{
				return;
			}
//END IF

			WinpcapBase.DumpClose( file.FileHandle );
			file.FileHandle = IntPtr.Zero;
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		public static void DumpPacket( PcapPacket packet, PacketCaptureFile file )
		{
			if( ! file.Open )
			{
				throw new InvalidOperationException( "The specified capture file is not open." );
			}
//END IF

			var pHeader = GenericMarshal.AllocHGlobal< PcapPacketHeader >();
			Marshal.StructureToPtr( packet.Header, pHeader, true );

			var pData = Marshal.AllocHGlobal( packet.Data.Length );
			Marshal.Copy( packet.Data, 0, pData, packet.Data.Length );

			WinpcapBase.Dump( file.FileHandle, pHeader, pData );

			Marshal.FreeHGlobal( pHeader );
			Marshal.FreeHGlobal( pData );
		}

		[MethodImpl( MethodImplOptions.Synchronized )]
		public static void SetCaptureFilter( string filter, NetworkDevice device )
		{
			string error = null;
			var bpfProgram = GenericMarshal.AllocHGlobal< BpfProgram >();

			if( WinpcapBase.Compile( device.Handle, bpfProgram, filter, 1, (uint) device.Info.Netmask ) < 0 )
			{
				try
				{
					// If reading the error text throws, error stays null and the exception message
					// ends without a reason.
					error = Marshal.PtrToStringAnsi( WinpcapBase.GetErr( device.Handle ) );
				}
				catch{}

				// The program buffer is freed on every path before an exception is thrown, and the
				// compiled instructions once a compile has succeeded, so nothing leaks.
				Marshal.FreeHGlobal( bpfProgram );
				throw new WinpcapException( "Unable to compile the specified capture filter: " + error );
			}
//END IF

			if( WinpcapBase.SetFilter( device.Handle, bpfProgram ) < 0 )
			{
				try
				{
					error = Marshal.PtrToStringAnsi( WinpcapBase.GetErr( device.Handle ) );
				}
				catch{}

				WinpcapBase.FreeCode( bpfProgram );
				Marshal.FreeHGlobal( bpfProgram );
				throw new WinpcapException( "Unable to set the specified capture filter: " + error );
			}
//END IF

			WinpcapBase.FreeCode( bpfProgram );
			Marshal.FreeHGlobal( bpfProgram );
		}

		#endregion

		#region Helpers
		/// <summary>
		/// Returns the packet time converted to local time.
		/// </summary>
		public static DateTime GetPacketTimestamp( PcapPacket packet )
		{
			return GetPacketTimestamp( packet, true );
		}

		public static DateTime GetPacketTimestamp( PcapPacket packet, bool localTime )
		{
			var date = new DateTime( 1970, 1, 1 );
			date = date.AddSeconds( packet.Header.Timestamp.Seconds );
			// Integer division drops sub-millisecond precision: Seconds 86400 and Microseconds
			// 500999 give 1970-01-02 00:00:00.500.
			date = date.AddMilliseconds( packet.Header.Timestamp.Microseconds / 1000 );

			if( localTime )
			{
				// The date has an unspecified Kind, which ToLocalTime treats as UTC before
				// shifting to the local zone.
				return date.ToLocalTime();
			}
//END IF

			return date;    //GMT
		}

		private static void GetAddresses( PcapInterface device, ref int address, ref int netmask, ref int broadcastAddress, ref int destinationAddress )
		{
			GetAddressesA( device, ref address, ref netmask, ref broadcastAddress, ref destinationAddress );
		}

		/// <summary>
		/// Reads only the first PcapAddress entry of the device. Each of the four values is set
		/// only when its pointer is non-zero, otherwise it keeps the caller's value of 0. For
		/// sin_addr bytes [192,168,1,10], little-endian ToInt32 gives 0x0A01A8C0, and
		/// HostToNetworkOrder swaps it to 0xC0A8010A.
		/// </summary>
		private static void GetAddressesA( PcapInterface device, ref int address, ref int netmask, ref int broadcastAddress, ref int destinationAddress )
		{
			if( device.Addresses != IntPtr.Zero )
			{
				var addresses = GenericMarshal.PtrToStructure< PcapAddress >( device.Addresses );

				if( addresses.Address != IntPtr.Zero )
				{
					var info = GenericMarshal.PtrToStructure< SocketAddress >( addresses.Address );
					// The address, data bytes 2 to 5 after the port, is turned into an int and then
					// byte-swapped with HostToNetworkOrder, matching the Flip-based layout used by
					// GetNetInfo.
					address = IPAddress.HostToNetworkOrder( BitConverter.ToInt32( info.Data, 2 ) );
				}
//END IF

				if( addresses.Netmask != IntPtr.Zero )
				{
					var info = GenericMarshal.PtrToStructure< SocketAddress >( addresses.Netmask );
					netmask = IPAddress.HostToNetworkOrder( BitConverter.ToInt32( info.Data, 2 ) );
				}
//END IF

				if( addresses.BroadcastAddress != IntPtr.Zero )
				{
					var info = GenericMarshal.PtrToStructure< SocketAddress >( addresses.BroadcastAddress );
					broadcastAddress = IPAddress.HostToNetworkOrder( BitConverter.ToInt32( info.Data, 2 ) );
				}
//END IF

				if( addresses.DestinationAddress != IntPtr.Zero )
				{
					var info = GenericMarshal.PtrToStructure< SocketAddress >( addresses.DestinationAddress );
					destinationAddress = IPAddress.HostToNetworkOrder( BitConverter.ToInt32( info.Data, 2 ) );
				}
//END IF
			}
//END IF
		}

		/// <summary>
		/// True only when every bit of the loopback flag is set in the device flags.
		/// </summary>
		private static bool IsLoopback( PcapInterface device )
		{
			return ( device.Flags & WinpcapBase.PcapInterfaceLoopback ) == WinpcapBase.PcapInterfaceLoopback;
		}
		#endregion

		#region Pcap Wrappers
		/// <summary>
		/// Holds one captured packet as a header and its data bytes; it can be built only inside
		/// this assembly and exposes no setters.
		/// </summary>
		public class PcapPacket
		{
			#region Fields
			private PcapPacketHeader header;
			private byte[] data;
			#endregion

			#region Properties
			public PcapPacketHeader Header
			{
				get
				{
					return header;
				}
			}

			public byte[] Data
			{
				get
				{
					return data;
				}
			}
			#endregion

			#region Constructor
			internal PcapPacket( PcapPacketHeader header, byte[] data )
			{
				this.header = header;
				this.data = data;
			}
			#endregion
		}
		#endregion
	}
}
