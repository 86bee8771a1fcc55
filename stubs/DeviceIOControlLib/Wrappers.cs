// Stand-in for DeviceIOControlLib's device wrappers (the library is not served here, and these
// machines have no Windows disk devices). Each member that would send a control code to a
// device throws PlatformNotSupportedException.
using System;
using System.Collections.Generic;
using DeviceIOControlLib.Objects.Disk;
using DeviceIOControlLib.Objects.FileSystem;
using DeviceIOControlLib.Objects.MountManager;
using DeviceIOControlLib.Objects.Storage;
using Microsoft.Win32.SafeHandles;

namespace DeviceIOControlLib.Wrapper
{
    public class DeviceIoWrapperBase : IDisposable
    {
        private readonly SafeFileHandle _handle;
        private readonly bool _ownsHandle;

        public DeviceIoWrapperBase(SafeFileHandle handle, bool ownsHandle)
        {
            _handle = handle;
            _ownsHandle = ownsHandle;
        }

        protected static Exception NoDevice()
        {
            return new PlatformNotSupportedException("DeviceIOControlLib stand-in: no device control codes on this machine.");
        }

        public void Dispose()
        {
            if (_ownsHandle)
                _handle.Dispose();
        }
    }

    public class DiskDeviceWrapper : DeviceIoWrapperBase
    {
        public DiskDeviceWrapper(SafeFileHandle handle, bool ownsHandle) : base(handle, ownsHandle) { }

        /// <summary>
        /// DeviceIOControlLib sends IOCTL_DISK_GET_DRIVE_LAYOUT_EX here and returns the disk's
        /// partition layout; this stub returns nothing and throws instead.
        /// </summary>
        public DRIVE_LAYOUT_INFORMATION_EX DiskGetDriveLayoutEx() { throw NoDevice(); }
        public void DiskCreateDisk(CREATE_DISK disk) { throw NoDevice(); }
        public bool DiskUpdateProperties() { throw NoDevice(); }
        public void DiskSetDriveLayoutEx(DRIVE_LAYOUT_INFORMATION_EX info) { throw NoDevice(); }
        public void DiskSetDriveLayout2Ex(DRIVE_LAYOUT_INFORMATION_2EX info) { throw NoDevice(); }
        public void DiskSetDriveLayout3Ex(DRIVE_LAYOUT_INFORMATION_3EX info) { throw NoDevice(); }
        public void DiskSetDriveLayout4Ex(DRIVE_LAYOUT_INFORMATION_4EX info) { throw NoDevice(); }
        public void DiskSetDriveLayout5Ex(DRIVE_LAYOUT_INFORMATION_5EX info) { throw NoDevice(); }
        public void DiskSetDriveLayout6Ex(DRIVE_LAYOUT_INFORMATION_6EX info) { throw NoDevice(); }
        public void DiskSetDriveLayout7Ex(DRIVE_LAYOUT_INFORMATION_7EX info) { throw NoDevice(); }
        public void DiskSetDriveLayout8Ex(DRIVE_LAYOUT_INFORMATION_8EX info) { throw NoDevice(); }
        public void DiskSetDriveLayout9Ex(DRIVE_LAYOUT_INFORMATION_9EX info) { throw NoDevice(); }
        public void FileSystemExtendVolume(long numberOfSectors) { throw NoDevice(); }
    }

    public class StorageDeviceWrapper : DeviceIoWrapperBase
    {
        public StorageDeviceWrapper(SafeFileHandle handle, bool ownsHandle) : base(handle, ownsHandle) { }

        public STORAGE_DEVICE_DESCRIPTOR_PARSED StorageGetDeviceProperty() { throw NoDevice(); }
    }

    public class MountManagerWrapper : DeviceIoWrapperBase
    {
        public MountManagerWrapper(SafeFileHandle handle, bool ownsHandle) : base(handle, ownsHandle) { }

        public List<MountPoint> MountQueryPoints() { throw NoDevice(); }
        public List<string> QueryDosVolumePaths(string deviceName) { throw NoDevice(); }
    }

    public class FilesystemDeviceWrapper : DeviceIoWrapperBase
    {
        public FilesystemDeviceWrapper(SafeFileHandle handle, bool ownsHandle) : base(handle, ownsHandle) { }

        /// <summary>
        /// The library returns the volume's cluster-in-use bitmap from startingLcn on; this stub
        /// throws for any startingLcn.
        /// </summary>
        public VOLUME_BITMAP_BUFFER FileSystemGetVolumeBitmap(ulong startingLcn = 0) { throw NoDevice(); }
    }
}
