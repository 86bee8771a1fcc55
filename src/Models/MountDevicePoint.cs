namespace SSDMigrationTool.Models
{
    /// <summary>
    /// A mount point reported by the mount manager: its DOS path (for example "C:\") and device.
    /// </summary>
    public class MountDevicePoint
    {
        public string VolumeName;
        public string DeviceName;
        public string SymbolicLinkName;
    }
}
