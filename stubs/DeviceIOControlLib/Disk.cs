// Stand-in for DeviceIOControlLib's disk layout structures (the library is not served here).
// The fields the project reads and writes; those an image header holds are [Serializable],
// since the header is written with BinaryFormatter.
using System;
using DeviceIOControlLib.Objects.Enums;

namespace DeviceIOControlLib.Objects.Disk
{
    [Serializable]
    public struct PARTITION_INFORMATION_MBR
    {
        public byte PartitionType;
        public bool BootIndicator;
        public bool RecognizedPartition;
        public uint HiddenSectors;
    }

    [Serializable]
    public struct PARTITION_INFORMATION_GPT
    {
        /// <summary>
        /// The Win32 PARTITION_INFORMATION_GPT that the library mirrors also has PartitionId,
        /// Attributes and Name; this stub keeps only PartitionType.
        /// </summary>
        public Guid PartitionType;
    }

    [Serializable]
    public struct PARTITION_INFORMATION_EX
    {
        public PartitionStyle PartitionStyle;
        public long StartingOffset;
        public long PartitionLength;
        public int PartitionNumber;
        public bool RewritePartition;
        public PARTITION_INFORMATION_MBR Mbr;
        public PARTITION_INFORMATION_GPT Gpt;
    }

    [Serializable]
    public struct DRIVE_LAYOUT_INFORMATION_MBR
    {
        public uint Signature;
    }

    /// <summary>
    /// The Win32 DRIVE_LAYOUT_INFORMATION_GPT also has StartingUsableOffset between DiskId and
    /// UsableLength; this stub has no such field.
    /// </summary>
    [Serializable]
    public struct DRIVE_LAYOUT_INFORMATION_GPT
    {
        public Guid DiskId;
        public long UsableLength;
        public int MaxPartitionCount;
    }

    [Serializable]
    public struct DRIVE_LAYOUT_INFORMATION_UNION
    {
        public DRIVE_LAYOUT_INFORMATION_MBR Mbr;
        public DRIVE_LAYOUT_INFORMATION_GPT Gpt;
    }

    [Serializable]
    public struct DRIVE_LAYOUT_INFORMATION_EX
    {
        public PartitionStyle PartitionStyle;
        public int PartitionCount;
        public DRIVE_LAYOUT_INFORMATION_UNION DriveLayoutInformaiton;
        public PARTITION_INFORMATION_EX[] PartitionEntry;
    }

    // The layouts with a fixed number of entries, one per partition count the project writes.
    public struct DRIVE_LAYOUT_INFORMATION_2EX
    {
        public PartitionStyle PartitionStyle;
        public int PartitionCount;
        public DRIVE_LAYOUT_INFORMATION_UNION DriveLayoutInformaiton;
        public PARTITION_INFORMATION_EX[] PartitionEntry;
    }

    public struct DRIVE_LAYOUT_INFORMATION_3EX
    {
        public PartitionStyle PartitionStyle;
        public int PartitionCount;
        public DRIVE_LAYOUT_INFORMATION_UNION DriveLayoutInformaiton;
        public PARTITION_INFORMATION_EX[] PartitionEntry;
    }

    [Serializable]
    public struct DRIVE_LAYOUT_INFORMATION_4EX
    {
        public PartitionStyle PartitionStyle;
        public int PartitionCount;
        public DRIVE_LAYOUT_INFORMATION_UNION DriveLayoutInformaiton;
        public PARTITION_INFORMATION_EX[] PartitionEntry;
    }

    public struct DRIVE_LAYOUT_INFORMATION_5EX
    {
        public PartitionStyle PartitionStyle;
        public int PartitionCount;
        public DRIVE_LAYOUT_INFORMATION_UNION DriveLayoutInformaiton;
        public PARTITION_INFORMATION_EX[] PartitionEntry;
    }

    public struct DRIVE_LAYOUT_INFORMATION_6EX
    {
        public PartitionStyle PartitionStyle;
        public int PartitionCount;
        public DRIVE_LAYOUT_INFORMATION_UNION DriveLayoutInformaiton;
        public PARTITION_INFORMATION_EX[] PartitionEntry;
    }

    public struct DRIVE_LAYOUT_INFORMATION_7EX
    {
        public PartitionStyle PartitionStyle;
        public int PartitionCount;
        public DRIVE_LAYOUT_INFORMATION_UNION DriveLayoutInformaiton;
        public PARTITION_INFORMATION_EX[] PartitionEntry;
    }

    public struct DRIVE_LAYOUT_INFORMATION_8EX
    {
        public PartitionStyle PartitionStyle;
        public int PartitionCount;
        public DRIVE_LAYOUT_INFORMATION_UNION DriveLayoutInformaiton;
        public PARTITION_INFORMATION_EX[] PartitionEntry;
    }

    public struct DRIVE_LAYOUT_INFORMATION_9EX
    {
        public PartitionStyle PartitionStyle;
        public int PartitionCount;
        public DRIVE_LAYOUT_INFORMATION_UNION DriveLayoutInformaiton;
        public PARTITION_INFORMATION_EX[] PartitionEntry;
    }

    public struct CREATE_DISK_MBR
    {
        public uint Signature;
    }

    public struct CREATE_DISK_GPT
    {
        public Guid DiskId;
        public int MaxPartitionCount;
    }

    public struct CREATE_DISK
    {
        public PartitionStyle PartitionStyle;
        public CREATE_DISK_MBR Mbr;
        public CREATE_DISK_GPT Gpt;
    }
}
