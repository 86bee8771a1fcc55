// Stand-in for the drive identify commands (ATA and NVMe identify through SCSI pass-through)
// that CysariaUtils.getModelName sends; these machines have no drives to ask, so every command
// answers "" (no identify data).
namespace DeviceIOControlLib.Objects.Storage
{
    public enum CommandType
    {
        ATA_ID,
        ATA_PASS_THROUGH,
        ATA_PASS_THROUGH_DIRECT
    }

    public class ScsiCommand
    {
        public string DoIdentifyDevice(int phyDriveIndex, CommandType type, int commandLength) { return ""; }
        public string DoIdentifyDeviceNVMeASMedia(int phyDriveIndex) { return ""; }
        public string DoIdentifyDeviceNVMeJMicron(int phyDriveIndex) { return ""; }
    }
}
