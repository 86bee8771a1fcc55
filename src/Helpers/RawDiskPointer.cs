using RawDiskLib;
using System.IO;

namespace SSDMigrationTool.Helpers
{
    /// <summary>
    /// A RawDiskIO that opens its device when it is built: for reading when access is Read,
    /// otherwise for writing.
    /// </summary>
    public class RawDiskPointer : RawDiskIO
    {
        public RawDiskPointer(byte[] buffer, DiskType type, int number, FileAccess access) : base(buffer)
        {
            if (access == FileAccess.Read)
                OpenForReading(type, number, access);
            else
                OpenForWriting(type, number, access);
        }

        /// <summary>
        /// Moves to position + offset and limits reads to length bytes from there.
        /// </summary>
        public void InitialDevice(long position, long offset, long length)
        {
            Position = position + offset;
            Length = length;
        }
    }
}
