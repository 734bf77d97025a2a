/*
 * Represents a saved capture file by its path and a native handle, with Open reporting whether
 * that handle is set.
 */
using System;

namespace ZWinPcap
{
	public class OfflinePacketCapture
	{
		private string fileName;
		private IntPtr handle;

		/// <summary>
		/// Set by Winpcap when the file is opened, and reset to IntPtr.Zero when it is closed.
		/// </summary>
		internal IntPtr Handle
		{
			get{ return handle; }
			set{ handle = value; }
		}

		public string FileName
		{
			get{ return fileName; }
		}

		public bool Open
		{
			get{ return Handle != IntPtr.Zero; }
		}

		/// <summary>
		/// Starts closed, because the handle is IntPtr.Zero until Winpcap.OpenOfflinePacketCapture
		/// assigns one.
		/// </summary>
		public OfflinePacketCapture( string fileName ) : this( fileName, IntPtr.Zero )
		{
		}

		internal OfflinePacketCapture( string fileName, IntPtr handle )
		{
			this.fileName = fileName;
			this.handle = handle;
		}
	}
}
