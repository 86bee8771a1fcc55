// Stand-in for DeviceIOControlLib's enums (the library is not served here). Only the members
// the project uses.
namespace DeviceIOControlLib.Objects.Enums
{
    public enum PartitionStyle
    {
        Mbr = 0,
        Gpt = 1
    }
}

namespace DeviceIOControlLib.Objects.Storage
{
    public enum STORAGE_BUS_TYPE
    {
        BusTypeAta = 0x03,
        BusTypeUsb = 0x07,
        BusTypeSata = 0x0B,
        BusTypeNvme = 0x11
    }

    public class STORAGE_DEVICE_DESCRIPTOR_PARSED
    {
        public STORAGE_BUS_TYPE BusType;
    }
}

namespace DeviceIOControlLib.Objects.MountManager
{
    public class MountPoint
    {
        public string DeviceName;
        public string SymbolicLinkName;
    }
}

namespace DeviceIOControlLib.Objects.FileSystem
{
    public class VOLUME_BITMAP_BUFFER
    {
        /// <summary>One flag per cluster, true when the cluster is in use.</summary>
        public System.Collections.BitArray Buffer;
    }
}
