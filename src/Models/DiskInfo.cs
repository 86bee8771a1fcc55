using DiskAccessLibrary.Win32;
using DeviceIOControlLib.Objects.Disk;
using System.Collections.Generic;

namespace SSDMigrationTool.Models
{
    /// <summary>
    /// One physical disk as CysariaUtils.getDiskInfos finds it: its layout, its mounted volumes and
    /// whether it holds the running system.
    /// </summary>
    public class DiskInfo
    {
        #region Properties
        /// <summary>
        /// A property, so the pages can show diskItem.diskName.
        /// </summary>
        public DiskItem diskItem { get; set; }
        public string BusType;
        public string StorageType;
        public DRIVE_LAYOUT_INFORMATION_EX diskLayout;
        public bool IsOnlineSystem;
        public List<MountDevice> mountDevice;
        public PhysicalDisk physicalDisk;
        public string Signature;
        public string ModelName;
        public long ResizeLength;
        #endregion
    }
}
