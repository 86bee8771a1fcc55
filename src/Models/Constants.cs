using System;

namespace SSDMigrationTool.Models
{
    /// <summary>
    /// Partition type identifiers: GPT type GUIDs and MBR type bytes.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// These are the standard GPT type GUIDs for basic data, EFI system, MSR and Windows
        /// recovery partitions.
        /// </summary>
        public static readonly Guid PARTITION_BASIC_DATA_GUID = new Guid("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
        public static readonly Guid PARTITION_SYSTEM_GUID = new Guid("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");
        public static readonly Guid PARTITION_MSR_GUID = new Guid("E3C9E316-0B5C-4DB8-817D-F92DF00215AE");
        public static readonly Guid PARTITION_RECOVERY_GUID = new Guid("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC");

        /// <summary>
        /// These are MBR type bytes: 0x07 for NTFS and 0x27 for a recovery partition.
        /// </summary>
        public const byte PARTITION_MBR_NTFS = 0x07;
        public const byte PARTITION_MBR_RECOVERY = 0x27;
    }
}
