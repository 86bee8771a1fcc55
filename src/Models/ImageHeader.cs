using DeviceIOControlLib.Objects.Disk;
using System;
using System.Collections.Generic;

namespace SSDMigrationTool.Models
{
    /// <summary>
    /// What a backup records beside its image (X_partition.img): the source layout, its volumes
    /// and the CRC32 of the image's first 512 bytes.
    /// </summary>
    [Serializable]
    public class ImageHeader
    {
        /// <summary>0 for MBR, 1 for GPT.</summary>
        public long partitionStyle;
        public DRIVE_LAYOUT_INFORMATION_4EX mbrPartition;
        public DRIVE_LAYOUT_INFORMATION_EX gptPartition;
        public long diskSize;
        public long fileSystemIndex;
        /// <summary>0 SATA, 1 NVME, 2 other.</summary>
        public long deviceType;
        public int storageType;
        public List<MountDevice> mountDevices;
        public uint imageCrc32;
    }
}
