using System;
using System.Collections.Generic;

namespace SSDMigrationTool.Models
{
    /// <summary>
    /// A lettered volume on a disk. An image header keeps one per volume with the used-cluster runs
    /// that were backed up, so it is serialized with the header.
    /// </summary>
    [Serializable]
    public class MountDevice
    {
        public string volumeName;
        public int partition;
        public ulong volumeSizeShrinked;
        public ulong volumeSize;
        public ulong bitmapAllocated;
        public List<BitmapInfo> bitmapInfos;
    }
}
