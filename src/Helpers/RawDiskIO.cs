using Microsoft.Win32.SafeHandles;
using RawDiskLib;
using SSDMigrationTool.LogicCore;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace SSDMigrationTool.Helpers
{
    /// <summary>
    /// Reads or writes a physical disk, a shadow copy or an image file through a buffer that a
    /// reader and a writer share: ReadBlocks fills it from index 0 and WriteBlocks writes its first
    /// bytes.
    /// </summary>
    public class RawDiskIO : IDisposable
    {
        #region Field
        /// <summary>
        /// An image file holds the used clusters of each volume packed at the cluster size the
        /// backup read them with. The header does not record that size, so image files are taken to
        /// use 4096 bytes, the NTFS default cluster size.
        /// </summary>
        private const int ImageFileBytePerCluster = 4096;

        private readonly byte[] buffer;
        private FileStream stream;
        private string volumeRoot;
        private int bytePerCluster;
        private long length;
        private long end = long.MaxValue;
        #endregion

        #region Native
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpace(string lpRootPathName, out uint lpSectorsPerCluster,
            out uint lpBytesPerSector, out uint lpNumberOfFreeClusters, out uint lpTotalNumberOfClusters);
        #endregion

        #region Constructor
        public RawDiskIO(byte[] buffer)
        {
            this.buffer = buffer;
        }
        #endregion

        #region Properties
        /// <summary>
        /// The handle of a device or file opened for reading.
        /// </summary>
        public IntPtr pHandleRead { get; private set; }

        public long Position
        {
            get { return stream.Position; }
            set { stream.Position = value; }
        }

        /// <summary>
        /// Setting it limits reads to that many bytes from the current position.
        /// </summary>
        public long Length
        {
            get { return length; }
            set
            {
                length = value;
                end = stream.Position + value;
            }
        }

        /// <summary>
        /// The cluster size of the opened shadow copy, asked of Windows on first read; for an image
        /// file, ImageFileBytePerCluster.
        /// </summary>
        public int BytePerCluster
        {
            get
            {
                if (volumeRoot == null)
                    return ImageFileBytePerCluster;
                if (bytePerCluster == 0)
                {
                    if (!GetDiskFreeSpace(volumeRoot, out uint sectorsPerCluster, out uint bytesPerSector, out _, out _))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), volumeRoot);
                    bytePerCluster = (int)(sectorsPerCluster * bytesPerSector);
                }
                return bytePerCluster;
            }
        }
        #endregion

        #region Methods
        public void OpenForReading(string path)
        {
            Open(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), true);
        }

        /// <summary>
        /// Creates the file, replacing one that exists.
        /// </summary>
        public void OpenForWriting(string path)
        {
            Open(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None), false);
        }

        public void OpenForReading(DiskType type, int number, FileAccess access)
        {
            OpenDevice(type, number, access, true);
        }

        public void OpenForWriting(DiskType type, int number, FileAccess access)
        {
            OpenDevice(type, number, access, false);
        }

        /// <summary>
        /// Reads up to count bytes into the buffer from index 0 and returns how many were read; 0 at
        /// the end or at the Length limit.
        /// </summary>
        public int ReadBlocks(int count)
        {
            count = (int)Math.Min(Math.Min(count, buffer.Length), Math.Max(0, end - stream.Position));
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read == 0) break;
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Writes the first count bytes of the buffer.
        /// </summary>
        public void WriteBlocks(int count)
        {
            stream.Write(buffer, 0, count);
        }

        public void Dispose()
        {
            stream?.Dispose();
        }

        /// <summary>
        /// Physical, PhysicalDrive and HardDisk open \\.\PhysicalDriveN; Snapshot and Volume open
        /// shadow copy N, since both callers pass the number of a shadow copy VssBackup made. The
        /// device is opened as CysariaUtils opens disks.
        /// </summary>
        private void OpenDevice(DiskType type, int number, FileAccess access, bool reading)
        {
            string path;
            switch (type)
            {
                case DiskType.Physical:
                case DiskType.PhysicalDrive:
                case DiskType.HardDisk:
                    path = string.Format("\\\\.\\PhysicalDrive{0}", number);
                    break;
                case DiskType.Snapshot:
                case DiskType.Volume:
                    path = string.Format("\\\\?\\GLOBALROOT\\Device\\HarddiskVolumeShadowCopy{0}", number);
                    volumeRoot = path + "\\";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
            SafeFileHandle handle = CysariaUtils.CreateFile(path, access, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
            if (handle.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error(), path);
            // A buffer size of 1 sends every read and write straight to the device, so each stays
            // the size the caller asked for.
            Open(new FileStream(handle, access, 1), reading);
        }

        private void Open(FileStream fileStream, bool reading)
        {
            stream = fileStream;
            if (reading)
                pHandleRead = stream.SafeFileHandle.DangerousGetHandle();
        }
        #endregion
    }
}
