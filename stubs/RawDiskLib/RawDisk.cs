// Stand-in for RawDiskLib (not served here; these machines have no Windows disk devices).
// Opening a disk throws PlatformNotSupportedException, and no drives or volumes are listed.
using System;
using System.Collections.Generic;
using System.IO;

namespace RawDiskLib
{
    /// <summary>How a device number is read: a physical disk, or a snapshot (shadow copy).</summary>
    public enum DiskType
    {
        Physical,
        PhysicalDrive,
        HardDisk,
        SCSI,
        Volume,
        Snapshot
    }

    public class RawDisk : IDisposable
    {
        public RawDisk(DiskType type, int number, FileAccess access)
        {
            throw NoDevice();
        }

        public RawDisk(char driveLetter, FileAccess access)
        {
            throw NoDevice();
        }

        public long ClusterCount { get; }
        public long SizeBytes { get; }

        public byte[] ReadClusters(long cluster, int count) { throw NoDevice(); }
        public void WriteClusters(byte[] data, long cluster) { throw NoDevice(); }

        public void Dispose() { }

        private static Exception NoDevice()
        {
            return new PlatformNotSupportedException("RawDiskLib stand-in: no disk devices on this machine.");
        }
    }

    public static class Utils
    {
        public static IEnumerable<char> GetAllAvailableVolumes()
        {
            return new char[0];
        }

        public static IEnumerable<int> GetAllAvailableDrives(DiskType type)
        {
            return new int[0];
        }
    }
}
