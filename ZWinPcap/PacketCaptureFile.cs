/*
 * Pairs a capture file's path with a native handle. The constructor wraps the name in a FileInfo
 * and starts with a zero handle, the path properties read straight from fileInfo, and Open reports
 * whether a non-zero handle has been stored through the internal FileHandle setter.
 */
using System;
using System.IO;

namespace ZWinPcap
{
    public class PacketCaptureFile
    {
        private IntPtr fileHandle;
        public FileInfo fileInfo;
        public int bytesSentToFile;

        public string Name
        {
            get
            {
                return fileInfo.Name;
            }
        }

        public string FullName
        {
            get
            {
                return fileInfo.FullName;
            }
        }

        public string DirectoryName
        {
            get
            {
                return fileInfo.DirectoryName;
            }
        }

        public DirectoryInfo Directory
        {
            get
            {
                return fileInfo.Directory;
            }
        }

        public bool Open
        {
            get
            {
                return (fileHandle != IntPtr.Zero);
            }
        }

        internal IntPtr FileHandle
        {
            get
            {
                return fileHandle;
            }
            set
            {
                fileHandle = value;
            }
        }

        public PacketCaptureFile(string fileName)
        {
            // FileInfo throws on a null or empty name, so a bad path fails here rather than later,
            // when a handle is opened.
            this.fileInfo = new FileInfo(fileName);
            this.fileHandle = IntPtr.Zero;
        }
    }
}
