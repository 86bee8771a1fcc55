// Stand-in for DiskAccessLibrary and DiskAccessLibrary.Win32 (not served here; these machines
// have no Windows disks). GetPhysicalDisks reports no disks, and a call that would reach a
// device throws PlatformNotSupportedException.
using System;
using System.Collections.Generic;

namespace DiskAccessLibrary
{
    public abstract class Disk
    {
        public int BytesPerSector { get; protected set; }
        public long Size { get; protected set; }
        public long TotalSectors
        {
            get { return Size / BytesPerSector; }
        }
    }
}

namespace DiskAccessLibrary.Win32
{
    public class PhysicalDisk : Disk
    {
        public PhysicalDisk(int physicalDiskIndex, string description, string serialNumber, long size, int bytesPerSector)
        {
            PhysicalDiskIndex = physicalDiskIndex;
            Description = description;
            SerialNumber = serialNumber;
            Size = size;
            BytesPerSector = bytesPerSector;
        }

        public int PhysicalDiskIndex { get; }
        public string Description { get; }
        public string SerialNumber { get; }

        public bool SetOnlineStatus(bool online, bool persist)
        {
            throw new PlatformNotSupportedException("DiskAccessLibrary stand-in: no disk devices on this machine.");
        }
    }

    public static class PhysicalDiskHelper
    {
        public static List<PhysicalDisk> GetPhysicalDisks()
        {
            return new List<PhysicalDisk>();
        }
    }
}
