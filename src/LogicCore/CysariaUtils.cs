/*
 * Finds physical disks and their volumes through the disk, storage and mount-manager device
 * interfaces and WMI, runs diskpart scripts to shrink, extend or wipe and repartition disks, and
 * rebuilds a source disk's partition table on a target disk. The table comes either from the live
 * source layout (createPartition) or from an ImageHeader deserialized from a file beside an image
 * (recoveryPartition). backupPartitionToImage records each source volume's current size as
 * volumeSizeShrinked. createPartition and recoveryPartition copy the C: value into the shared
 * fields sourceOSSpaceShrinked and shrinkUsed before calling the private GPT layout builders,
 * which read those fields, so the builders rely on that order. A partition index such as
 * getFileSystemIndex returns acts as fileSystemIndex: when cloning big to small, entries after it
 * are dropped, and the entry at it is sized from the shrunk size or from the target size minus the
 * preceding entry and a 512 MiB margin.
 */
using DeviceIOControlLib.Objects.Disk;
using DeviceIOControlLib.Objects.Enums;
using DeviceIOControlLib.Objects.FileSystem;
using DeviceIOControlLib.Objects.MountManager;
using DeviceIOControlLib.Objects.Storage;
using DeviceIOControlLib.Wrapper;
using K4os.Hash.Crc;
using Microsoft.Win32.SafeHandles;
using SSDMigrationTool.Helpers;
using SSDMigrationTool.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;

namespace SSDMigrationTool.LogicCore
{
  /// <summary>
  /// Keeps per-instance state between calls: the last disk list, the last mount list, and the
  /// shrink and resize values that one partition-writing call sets and the layout builders it calls
  /// then read. Only mediaTypeMap and the CreateFile import are static, so two instances keep
  /// separate shrink state.
  /// </summary>
  public class CysariaUtils
  {
    /// <summary>
    /// Replaced by a new list at the start of every getDiskInfos call and also returned from it; a
    /// caller still holding a list from an earlier call keeps that older list, which later calls
    /// never update.
    /// </summary>
    public List<DiskInfo> _diskInfos;
    /// <summary>
    /// Rebuilt by each getFileSystemIndex call with one entry per DOS path of every mount point
    /// whose symbolic link names a Volume; the same call then searches it for the C: entry when the
    /// source is disk 0.
    /// </summary>
    public List<MountDevicePoint> _mountList;
    /// <summary>
    /// Translates the numeric MediaType of an MSFT_PhysicalDisk object into a label;
    /// getStorageMediaType turns any code not listed here into an empty string, which
    /// backupPartitionToImage then files as storage type 1.
    /// </summary>
    private static readonly Dictionary<ushort, string> mediaTypeMap = new Dictionary<ushort, string>() { { 0, "Unspecified" },
    { 3, "HDD" },
    { 4, "SSD" }
};
    /// <summary>
    /// 536870912 bytes is 512 MiB. The MBR paths subtract it from the target size when the OS
    /// partition is fitted to the target, and recoveryPartition also adds it to the shrunk C: size.
    /// </summary>
    private const long mbrRemaining = 536870912;
    /// <summary>
    /// The same 512 MiB for the GPT builders: added to the shrunk C: size when a shrink was
    /// recorded, or subtracted together with the preceding entry's length from targetSize when it
    /// was not. Example: 60 GiB shrunk gives 64961380352 bytes, that is 64424509440 plus 536870912.
    /// </summary>
    private const long gptRemaining = 536870912;
    /// <summary>
    /// createPartition sets it to zero before building a layout; only the default branches of the
    /// GPT builders add to it, summing the length of every partition they keep.
    /// </summary>
    private long resizeOffset;
    /// <summary>
    /// createPartition zeroes it and, on the MBR resize path, stores the new OS partition length
    /// here and in the target's ResizeLength.
    /// </summary>
    private long resizeLength;
    /// <summary>
    /// Starts true, but createPartition and recoveryPartition set it to false and then to true only
    /// when the source's C: volume carries a nonzero shrunk size, before any layout builder reads
    /// it.
    /// </summary>
    private bool shrinkUsed = true;
    /// <summary>
    /// The C: size in bytes that backupPartitionToImage recorded after a shrink; copied in from the
    /// mount list by createPartition and recoveryPartition. Zero means no shrink was recorded, and
    /// shrinkUsed stays false.
    /// </summary>
    private ulong sourceOSSpaceShrinked;

    /// <summary>
    /// Opens disk, volume and mount-manager device paths and hands back a SafeFileHandle; every
    /// caller tests IsInvalid instead of catching an exception. SetLastError lets
    /// Marshal.GetLastWin32Error read the failure code afterwards, CharSet.Unicode binds the
    /// wide-character export, and each .NET enum argument is passed as its raw 32-bit value.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFile(
        string lpFileName,
        [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
        [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode,
        IntPtr lpSecurityAttributes,
        [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition,
        [MarshalAs(UnmanagedType.U4)] FileAttributes dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    /// <summary>
    /// Builds one DiskInfo per physical disk with its bus, media type, partition layout, lettered
    /// volumes, signature and model text, then filters on mode. "System" keeps only disks that hold
    /// a volume whose name contains HOMEDRIVE; any other string keeps only the disks that hold
    /// none. Every disk is opened once each by getBusType and getDiskPartition, and WMI is queried
    /// for its volumes and media type.
    /// </summary>
    public List<DiskInfo> getDiskInfos(string mode)
    {
      // A fresh list each call, so disks from an earlier call never carry over into the result.
      _diskInfos = new List<DiskInfo>();
      try
      {
        int systemVolumeCount = 0;
        // HOMEDRIVE is usually a letter and colon such as "C:", which compares directly with WMI
        // volume names like "C:". If the variable is unset, Contains receives null and throws at
        // the first mounted volume; the catch below then ends the scan and returns only the disks
        // already added.
        string homeDrive = Environment.GetEnvironmentVariable("HOMEDRIVE");
        // PhysicalDiskIndex is the N of \\.\PhysicalDriveN; every helper below reopens the disk by
        // that number rather than sharing one handle.
        foreach (DiskAccessLibrary.Win32.PhysicalDisk physicalDisk in DiskAccessLibrary.Win32.PhysicalDiskHelper.GetPhysicalDisks())
        {
          // Reset for each disk so that one disk's system volume never marks the disks that follow
          // it as system disks.
          systemVolumeCount = 0;
          DiskInfo diskInfo = new DiskInfo();
          DiskItem diskItem = new DiskItem();
          diskItem.diskValue = physicalDisk.PhysicalDiskIndex;
          // Example: disk 1 with description "Foo" gives "( Disk1 ) Foo ", trailing space
          // included.
          diskItem.diskName = string.Format("( {0} ) {1} ", "Disk" + physicalDisk.PhysicalDiskIndex.ToString(), physicalDisk.Description);
          diskInfo.BusType = getBusType(physicalDisk.PhysicalDiskIndex);
          diskInfo.StorageType = getStorageMediaType(physicalDisk.PhysicalDiskIndex);
          // If the disk cannot be opened, getDiskPartition returns a default layout, and the
          // Signature step below reads that default instead of a real table.
          diskInfo.diskLayout = getDiskPartition(physicalDisk.PhysicalDiskIndex);
          // The volumes come back sorted by partition number, and the same list is stored on the
          // DiskInfo, so later methods that change a MountDevice change it here as well.
          List<MountDevice> logicalDrive = GetLogicalDrive(physicalDisk.PhysicalDiskIndex);
          foreach (MountDevice mountDevice in logicalDrive)
            systemVolumeCount += mountDevice.volumeName.Contains(homeDrive) ? 1 : 0;
          // One matching volume is enough to count the disk as the running system disk.
          diskInfo.IsOnlineSystem = systemVolumeCount >= 1;
          diskInfo.mountDevice = logicalDrive;
          diskInfo.diskItem = diskItem;
          diskInfo.physicalDisk = physicalDisk;
          // MBR disks give the 32-bit signature as a decimal string; GPT disks give the disk GUID
          // in its string form.
          diskInfo.Signature = diskInfo.diskLayout.PartitionStyle != PartitionStyle.Gpt ? diskInfo.diskLayout.DriveLayoutInformaiton.Mbr.Signature.ToString() : diskInfo.diskLayout.DriveLayoutInformaiton.Gpt.DiskId.ToString();
          diskInfo.ModelName = physicalDisk.Description;
          // The comparison is ordinal and case-sensitive, so "system" or "SYSTEM" takes the
          // non-system branch.
          if (mode.Equals("System"))
          {
            if (diskInfo.IsOnlineSystem)
              _diskInfos.Add(diskInfo);
          }
          else if (!diskInfo.IsOnlineSystem)
            _diskInfos.Add(diskInfo);
        }
      }
      catch (Exception ex)
      {
        // Any exception, from WMI or from a device call, stops the loop, so the list returned may
        // hold only part of the disks.
        Console.WriteLine(ex.Message);
      }
      return _diskInfos;
    }

    /// <summary>
    /// Returns true when WMI finds a Win32_DiskDrive whose Name equals the physical drive path, and
    /// false when there is no match or the query throws.
    /// </summary>
    public bool CheckDeviceIsInvalid(int phyDriveIndex)
    {
      bool found = false;
      try
      {
        // In WQL a backslash inside a quoted string must be doubled, so this C# literal yields
        // \\\\.\\PHYSICALDRIVE0 for drive 0, which WQL reads as \\.\PHYSICALDRIVE0, the form
        // Win32_DiskDrive.Name takes.
        string deviceName = string.Format("\\\\\\\\.\\\\PHYSICALDRIVE{0}", phyDriveIndex);
        using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("select * from Win32_DiskDrive Where Name = \"" + deviceName + "\""))
        {
          foreach (System.Management.ManagementBaseObject managementBaseObject in managementObjectSearcher.Get())
          {
            ManagementObject managementObject = (ManagementObject) managementBaseObject;
            // The flag is set on the first object returned; further matches change nothing.
            found = true;
          }
        }
      }
      catch (Exception ex)
      {
        // A query failure is only logged, and the method reports false as if no drive had been
        // found.
        Console.WriteLine("DiskInitialize Error : " + ex.Message);
      }
      return found;
    }

    /// <summary>
    /// Reads the disk's full partition table (style, disk-wide MBR or GPT data and every entry)
    /// through the extended drive-layout query. When the disk cannot be opened it returns a default
    /// struct, so callers cannot tell an unopened disk from an empty one by the return value alone.
    /// </summary>
    public DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX getDiskPartition(
      int phyDriveIndex)
    {
      string lpFileName = string.Format("\\\\.\\PhysicalDrive{0}", phyDriveIndex);
      // Read/write access with read/write sharing lets the disk be opened while Windows and other
      // programs keep it open; FileMode.Open only opens an existing device and never creates
      // anything.
      SafeFileHandle file = CysariaUtils.CreateFile(lpFileName, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
      if (file.IsInvalid)
      {
        int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
        Console.WriteLine("!! Invalid {0}; Error ({1}): {2}", lpFileName, lastWin32Error, new Win32Exception(lastWin32Error).Message);
        Console.WriteLine();
        return new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX();
      }
      // The true argument hands the handle to the wrapper, so disposing the wrapper closes the
      // handle opened above.
      using (DiskDeviceWrapper disk = new DiskDeviceWrapper(file, true))
        return disk.DiskGetDriveLayoutEx();
    }

    /// <summary>
    /// Maps the storage bus of PhysicalDriveN to "SATA", "USB" or "NVME"; other bus types, and a
    /// disk that cannot be opened, give an empty string.
    /// </summary>
    public string getBusType(int phyDriveIndex)
    {
      string busType = "";
      string lpFileName = string.Format("\\\\.\\PhysicalDrive{0}", phyDriveIndex);
      SafeFileHandle file = CysariaUtils.CreateFile(lpFileName, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
      if (file.IsInvalid)
      {
        int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
        Console.WriteLine("!! Invalid {0}; Error ({1}): {2}", lpFileName, lastWin32Error, new Win32Exception(lastWin32Error).Message);
        Console.WriteLine();
        return "";
      }
      // The wrapper takes ownership of the handle and closes it when the using block ends.
      using (StorageDeviceWrapper storageDeviceWrapper = new StorageDeviceWrapper(file, true))
      {
        // ATA and SATA buses both report "SATA"; SCSI, SAS, RAID and any other bus leave the
        // string empty, which backupPartitionToImage files under device type 2 together with USB.
        switch (storageDeviceWrapper.StorageGetDeviceProperty().BusType)
        {
          case STORAGE_BUS_TYPE.BusTypeAta:
          case STORAGE_BUS_TYPE.BusTypeSata:
            busType = "SATA";
            break;
          case STORAGE_BUS_TYPE.BusTypeUsb:
            busType = "USB";
            break;
          case STORAGE_BUS_TYPE.BusTypeNvme:
            busType = "NVME";
            break;
        }
      }
      return busType;
    }

    /// <summary>
    /// Looks up the vendor part of the PnP device ID, returns it outright for two known vendor
    /// strings, tries a vendor-specific identify command for three others, and then works through
    /// generic identify commands until one returns text. The result is empty when every attempt
    /// returns empty.
    /// </summary>
    public string getModelName(int phyDriveIndex)
    {
      string modelName = "";
      ScsiCommand scsiCommand = new ScsiCommand();
      // GetVenProd returns an empty string when no ID segment contains VEN, so the switch below
      // matches nothing and only the generic attempts run.
      string vendProd = GetVenProd(phyDriveIndex);
      // For these two vendor strings the vendor text itself stands in for the model name, and no
      // command is sent to the device.
      if (vendProd.Contains("CYSARIA") || vendProd.Contains("CYBELIO"))
        return vendProd;
      // Three vendor strings choose their own identify call first; any other vendor goes straight
      // to the generic chain below.
      switch (vendProd)
      {
        case "ASMEDIA":
          modelName = scsiCommand.DoIdentifyDeviceNVMeASMedia(phyDriveIndex);
          break;
        case "JM583":
          modelName = scsiCommand.DoIdentifyDeviceNVMeJMicron(phyDriveIndex);
          break;
        case "REALTEK":
          modelName = scsiCommand.DoIdentifyDevice(phyDriveIndex, CommandType.ATA_ID, 160);
          break;
      }
      // Each later attempt runs only while the name is still empty: ATA_ID, then ATA_PASS_THROUGH,
      // then ATA_PASS_THROUGH_DIRECT with 160, and last the same with 176. The first non-empty
      // answer is kept.
      if (modelName.Equals(""))
        modelName = scsiCommand.DoIdentifyDevice(phyDriveIndex, CommandType.ATA_ID, 160);
      if (modelName.Equals(""))
        modelName = scsiCommand.DoIdentifyDevice(phyDriveIndex, CommandType.ATA_PASS_THROUGH, 160);
      if (modelName.Equals(""))
        modelName = scsiCommand.DoIdentifyDevice(phyDriveIndex, CommandType.ATA_PASS_THROUGH_DIRECT, 160);
      if (modelName.Equals(""))
        modelName = scsiCommand.DoIdentifyDevice(phyDriveIndex, CommandType.ATA_PASS_THROUGH_DIRECT, 176);
      return modelName;
    }

    /// <summary>
    /// Extracts the vendor field from the disk's PnP device ID. Example:
    /// "SCSI\DISK&amp;VEN_ABC&amp;PROD_XYZ\4&amp;1A2B" splits on backslashes into "SCSI",
    /// "DISK&amp;VEN_ABC&amp;PROD_XYZ" and "4&amp;1A2B"; the second piece holds VEN, splits on
    /// '&amp;' into "DISK", "VEN_ABC" and "PROD_XYZ", and the text after the underscore, "ABC", is
    /// returned.
    /// </summary>
    private string GetVenProd(int phyDriveIndex)
    {
      // Win32_DiskDrive.Index uses the same number as \\.\PhysicalDriveN, so at most one drive
      // should match.
      using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDrive WHERE Index=" + phyDriveIndex.ToString()))
      using (ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get())
      foreach (System.Management.ManagementBaseObject managementBaseObject in managementObjectCollection)
      {
        ManagementObject managementObject = (ManagementObject) managementBaseObject;
        managementObject["DeviceID"].ToString();
        // Fails with a NullReferenceException if the drive reports no PNPDeviceID; this method has
        // no catch, so the exception reaches the caller.
        string[] pnpParts = managementObject["PNPDeviceID"].ToString().Split('\\');
        for (int index = 0; index < pnpParts.Length; ++index)
        {
          // The first segment containing VEN wins, and the return from inside both loops means no
          // later segment or drive is read.
          if (pnpParts[index].Contains("VEN"))
          {
            // The vendor is taken from the second '&' field and the product from the third, so a
            // VEN segment with fewer than three fields throws IndexOutOfRangeException out of this
            // method.
            string[] idParts = pnpParts[index].Split('&');
            // Takes everything after the first underscore: "VEN_ABC" gives "ABC". With no
            // underscore IndexOf yields -1, and the whole field is returned.
            string vendor = idParts[1].Substring(idParts[1].IndexOf('_') + 1);
            idParts[2].Substring(idParts[2].IndexOf('_') + 1);
            return vendor;
          }
        }
      }
      // Reached when no drive has that index or no PnP segment contains VEN.
      return "";
    }

    /// <summary>
    /// Lists the lettered volumes on one physical disk with their partition numbers, using WMI's
    /// association between Win32_DiskPartition and Win32_LogicalDisk. Partitions without a logical
    /// disk, such as an unlettered EFI partition, are not in that association and so are never
    /// returned.
    /// </summary>
    private List<MountDevice> GetLogicalDrive(int phyDriveIndex)
    {
      List<MountDevice> logicalDrive = new List<MountDevice>();
      try
      {
        // Every lettered partition on every disk is enumerated, and the disk filter is applied per
        // object below.
        using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("select * from Win32_LogicalDiskToPartition"))
        {
          foreach (System.Management.ManagementBaseObject managementBaseObject in managementObjectSearcher.Get())
          {
            ManagementObject link = (ManagementObject) managementBaseObject;
            // Antecedent is the partition's WMI object path, ending in a key such as
            // DeviceID="Disk #1, Partition #2"; Dependent is the logical disk's path.
            string antecedent = link["Antecedent"].ToString();
            string dependent = link["Dependent"].ToString();
            // The trailing comma keeps "Disk #1," from matching "Disk #10, Partition #0". The test
            // is "> 0" and not ">= 0", which works because the key always follows the class and
            // namespace text at the start of the path.
            if (antecedent.IndexOf("Disk #" + phyDriveIndex.ToString() + ",") > 0)
            {
              ManagementObject partition = new ManagementObject(antecedent);
              ManagementObject logicalDisk = new ManagementObject(dependent);
              MountDevice mountDevice = new MountDevice();
              // DeviceID of a logical disk is its letter and colon, such as "C:", which the C:
              // checks in createPartition and recoveryPartition rely on.
              mountDevice.volumeName = logicalDisk["DeviceID"] == null ? "" : logicalDisk["DeviceID"].ToString();
              // Only the one character after the last '#' is parsed: "Partition #2" gives 2, while
              // "Partition #12" gives 1. A path without "Partition #" is numbered 0.
              mountDevice.partition = !antecedent.Contains("Partition #") ? 0 : int.Parse(antecedent.Substring(antecedent.LastIndexOf('#') + 1, 1));
              logicalDrive.Add(mountDevice);
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Volumes found before the failure are still returned, sorted below.
        Console.WriteLine("GetLogicalDrive Error : " + ex.Message);
      }
      // Sorting by partition number puts the highest-numbered lettered partition last, which
      // extendTargetDiskSize relies on when it takes the final entry.
      logicalDrive.Sort((x, y) => x.partition.CompareTo(y.partition));
      return logicalDrive;
    }

    /// <summary>
    /// Picks the index of the OS partition in the source layout. For disk 0 it derives the index
    /// from the mount manager's HarddiskVolume number for the C: entry. For MBR it takes the first
    /// recognized entry that is not active, and for GPT the first basic-data entry larger than 2
    /// GiB. The mount list is rebuilt on every call, whichever disk is asked about.
    /// </summary>
    public int getFileSystemIndex(DiskInfo _source)
    {
      // The mount manager device answers the mount-point and DOS-path queries below; read access
      // is enough for queries.
      string lpFileName = "\\\\.\\MountPointManager";
      SafeFileHandle file = CysariaUtils.CreateFile(lpFileName, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
      if (file.IsInvalid)
      {
        int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
        Console.WriteLine("!! Invalid {0}; Error ({1}): {2}", lpFileName, lastWin32Error, new Win32Exception(lastWin32Error).Message);
        Console.WriteLine();
        // -1 signals that the mount manager could not be opened; nothing in _mountList changes in
        // that case.
        return -1;
      }
      int volumeNumber = -1;
      _mountList = new List<MountDevicePoint>();
      using (MountManagerWrapper mountManagerWrapper = new MountManagerWrapper(file, true))
      {
        foreach (MountPoint mountPoint in mountManagerWrapper.MountQueryPoints())
        {
          // A mount point can have several DOS paths, such as "C:\" and a folder mount, and each
          // one becomes its own entry.
          foreach (string dosPath in mountManagerWrapper.QueryDosVolumePaths(mountPoint.DeviceName))
          {
            // Only entries with a non-empty DOS path and a link name containing "Volume", that is
            // the \??\Volume{GUID} form, are kept, so drive-letter links and unnamed mount points
            // do not add duplicates.
            if (!dosPath.Equals("") && mountPoint.SymbolicLinkName.Contains("Volume"))
            {
              MountDevicePoint mountDevicePoint = new MountDevicePoint();
              mountDevicePoint.VolumeName = dosPath;
              mountDevicePoint.DeviceName = mountPoint.DeviceName;
              mountDevicePoint.SymbolicLinkName = mountPoint.SymbolicLinkName;
              _mountList.Add(mountDevicePoint);
            }
          }
        }
      }
      // For disk 0 the answer comes from the mount list, not from the partition table, and the
      // layout checks below are not run.
      if (_source.diskItem.diskValue == 0)
      {
        foreach (MountDevicePoint mount in _mountList)
        {
          // Takes the first entry whose DOS path contains an uppercase C; a path such as
          // "D:\Code\" would also match if it came first.
          if (mount.VolumeName.Contains("C"))
          {
            // Example: "\Device\HarddiskVolume3" gives 3. A device name without "HarddiskVolume"
            // makes IndexOf return -1, Substring starts at position 13, and int.Parse throws a
            // FormatException that leaves this method.
            volumeNumber = int.Parse(mount.DeviceName.Substring(mount.DeviceName.IndexOf("HarddiskVolume") + "HarddiskVolume".Length));
            break;
          }
        }
        // HarddiskVolume3 becomes index 2. With no match the value stays -1, so -2 is returned.
        return volumeNumber - 1;
      }
      // MBR layouts: example entries [active boot partition, C:] return 1, since entry 0 fails the
      // BootIndicator test. Entries not marked as recognized are skipped as well.
      if (_source.diskLayout.PartitionStyle == PartitionStyle.Mbr)
      {
        for (int index = 0; index < _source.diskLayout.PartitionEntry.Length; ++index)
        {
          if (!_source.diskLayout.PartitionEntry[index].Mbr.BootIndicator && _source.diskLayout.PartitionEntry[index].Mbr.RecognizedPartition)
            return index;
        }
      }
      else
      {
        // GPT layouts: example entries [EFI, MSR, 450 MiB basic data, 120 GiB basic data] return
        // 3; the 450 MiB entry works out to about 0.44 GiB and is skipped, and entries whose type
        // is not basic data are never checked for size.
        for (int index = 0; index < _source.diskLayout.PartitionEntry.Length; ++index)
        {
          // Dividing by 1024 three times turns bytes into GiB, so exactly 2 GiB, 2147483648 bytes,
          // does not qualify; the entry must be strictly larger.
          if (_source.diskLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID && Convert.ToDouble(_source.diskLayout.PartitionEntry[index].PartitionLength) / 1024.0 / 1024.0 / 1024.0 > 2.0)
            return index;
        }
      }
      // With -1, the layout builders' "fileSystemIndex >= index" tests never pass, so a
      // big-to-small clone would keep no partitions.
      return -1;
    }

    /// <summary>
    /// Reads the media type of one disk from the Windows storage WMI namespace and maps it to
    /// "Unspecified", "HDD" or "SSD"; any other code, no match, or any failure gives an empty
    /// string.
    /// </summary>
    private string getStorageMediaType(int phyDriveIndex)
    {
      try
      {
        // MSFT_PhysicalDisk lives in root\microsoft\windows\storage, not in the default cimv2
        // namespace, so the scope is connected explicitly and assigned to the searcher.
        ManagementScope managementScope = new ManagementScope("\\\\.\\root\\microsoft\\windows\\storage");
        managementScope.Connect();
        // MSFT_PhysicalDisk.DeviceID is a string, hence the quotes around the disk number.
        using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("select MediaType from MSFT_PhysicalDisk Where DeviceID = \"" + phyDriveIndex.ToString() + "\""))
        {
          managementObjectSearcher.Scope = managementScope;
          string storageMediaType = "";
          foreach (System.Management.ManagementBaseObject managementBaseObject in managementObjectSearcher.Get())
          {
            // Objects with a null MediaType are skipped; if several objects match, the last one
            // that maps wins.
            if (managementBaseObject["MediaType"] != null)
            {
              ushort result;
              if (ushort.TryParse(managementBaseObject["MediaType"].ToString(), out result) && CysariaUtils.mediaTypeMap.ContainsKey(result))
                storageMediaType = CysariaUtils.mediaTypeMap[result];
            }
          }
          return storageMediaType;
        }
      }
      catch (Exception)
      {
        // Connection and query errors alike fall back to the empty string, which reads as "not
        // SSD" for backupPartitionToImage.
        return "";
      }
    }

    /// <summary>
    /// Asks diskpart to shrink volume C: by size megabytes, diskpart's unit for shrink desired.
    /// Returns true only when C:'s total size afterwards is smaller than before; a diskpart
    /// failure, or an exception such as diskpart being missing, gives false.
    /// </summary>
    public bool shrinkDiskSize(int diskIndex, long size)
    {
      try
      {
        // Baseline for the size comparison at the end; it is read before diskpart starts so the
        // two readings bracket the shrink.
        ulong sizeBefore = Help.DriveTotalBytes("C:");
        using (Process process = new Process())
        {
          // diskpart reads its script from standard input, which needs UseShellExecute false to
          // allow the redirection; CreateNoWindow keeps a console from appearing.
          process.StartInfo.FileName = "diskpart.exe";
          process.StartInfo.UseShellExecute = false;
          process.StartInfo.CreateNoWindow = true;
          process.StartInfo.RedirectStandardInput = true;
          process.StartInfo.RedirectStandardOutput = true;
          process.Start();
          process.StandardInput.WriteLine(string.Format("select disk {0}", diskIndex));
          process.StandardInput.WriteLine("select volume=C");
          // With size 20480, diskpart is asked to free 20 GiB at the end of C:; diskpart may free
          // less when it cannot move enough data.
          process.StandardInput.WriteLine(string.Format("shrink desired={0}", size));
          // exit ends diskpart once the script is read, so the process terminates and WaitForExit
          // returns.
          process.StandardInput.WriteLine("exit");
          // The output is read to its end, so diskpart never blocks on a full pipe.
          process.StandardOutput.ReadToEnd();
          process.WaitForExit();
        }
        // diskpart tells of a failed shrink only in its output: the shrink took place when C:
        // became smaller.
        return Help.DriveTotalBytes("C:") < sizeBefore;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Asks diskpart to extend volume C: into adjacent free space. The result only says diskpart
    /// ran: the output is read and discarded, so an extend that diskpart rejects still returns
    /// true, and false comes only from an exception such as diskpart failing to start.
    /// </summary>
    public bool extendSourceDiskSize(int diskIndex)
    {
      try
      {
        using (Process process = new Process())
        {
          process.StartInfo.FileName = "diskpart.exe";
          process.StartInfo.UseShellExecute = false;
          process.StartInfo.CreateNoWindow = true;
          process.StartInfo.RedirectStandardInput = true;
          process.StartInfo.RedirectStandardOutput = true;
          process.Start();
          process.StandardInput.WriteLine(string.Format("select disk {0}", diskIndex));
          process.StandardInput.WriteLine("select volume=C");
          // extend with no size grows the volume into all contiguous unallocated space that
          // follows it.
          process.StandardInput.WriteLine("extend");
          process.StandardInput.WriteLine("exit");
          process.StandardOutput.ReadToEnd();
          // Waiting ends only after exit has closed diskpart, since the script ends with exit.
          process.WaitForExit();
        }
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Extends the file system on the target's last lettered volume to a size taken from the target
    /// layout's second entry. false covers an empty volume list, a volume that cannot be opened, a
    /// layout with fewer than two entries, and any failure of the extend call.
    /// </summary>
    public bool extendTargetDiskSize(DiskInfo targetInfo)
    {
      string lpFileName = "";
      // Queried fresh from WMI, so letters assigned after getDiskInfos built targetInfo are seen.
      List<MountDevice> logicalDrive = GetLogicalDrive(targetInfo.diskItem.diskValue);
      try
      {
        // Only the last path is kept, and the list is sorted by partition number, so the volume on
        // the highest-numbered lettered partition is used. Example: partitions 0 as "S:" and 1 as
        // "E:" give "\\.\E:".
        foreach (MountDevice mountDevice in logicalDrive)
          lpFileName = "\\\\.\\" + mountDevice.volumeName;
        // A volume path such as \\.\E: opens the volume device itself, which the extend request
        // needs; read/write access is required to change it.
        SafeFileHandle file = CysariaUtils.CreateFile(lpFileName, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
        if (file.IsInvalid)
        {
          int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
          Console.WriteLine("!! Invalid {0}; Error ({1}): {2}", lpFileName, lastWin32Error, new Win32Exception(lastWin32Error).Message);
          Console.WriteLine();
          return false;
        }
        using (DiskDeviceWrapper diskDeviceWrapper = new DiskDeviceWrapper(file, true))
        {
          // Uses the second entry of the layout stored in targetInfo, in units of 512 bytes: a 100
          // GiB entry, 107374182400 bytes, gives 209715200. A layout with fewer than two entries
          // throws IndexOutOfRangeException here, which the catch turns into false.
          long clusterCount = targetInfo.diskLayout.PartitionEntry[1].PartitionLength / 512L;
          // The count is passed as the new total size of the volume; the wrapper owns the handle
          // and closes it when the using block ends.
          diskDeviceWrapper.FileSystemExtendVolume(clusterCount);
          return true;
        }
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Wipes a physical disk with diskpart and lays out a small system partition plus, for GPT, a
    /// data partition. It returns true whenever diskpart ran, without checking diskpart's output,
    /// and false only on an exception.
    /// </summary>
    public bool InitialPartition(int phyDriveIndex, string type)
    {
      try
      {
        using (Process process = new Process())
        {
          process.StartInfo.FileName = "diskpart.exe";
          process.StartInfo.UseShellExecute = false;
          process.StartInfo.CreateNoWindow = true;
          process.StartInfo.RedirectStandardInput = true;
          process.StartInfo.RedirectStandardOutput = true;
          process.Start();
          process.StandardInput.WriteLine(string.Format("select disk {0}", phyDriveIndex));
          // clean removes every partition and the partition table of the selected disk, so all
          // data on it is lost before the type is even checked.
          process.StandardInput.WriteLine("clean");
          // type is matched case-sensitively against "MBR" and "GPT"; any other value leaves the
          // disk cleaned with no partitions.
          if (type.Equals("MBR"))
          {
            // MBR: a 100 MB primary partition formatted NTFS, labelled System, given letter S and
            // marked active so the disk firmware can boot from it.
            process.StandardInput.WriteLine("create partition primary size=100");
            process.StandardInput.WriteLine("format quick fs=ntfs label=System");
            process.StandardInput.WriteLine("assign letter=S");
            process.StandardInput.WriteLine("active");
          }
          else if (type.Equals("GPT"))
          {
            // GPT: the disk is converted, then gets a 100 MB EFI partition in FAT32 with letter S,
            // and a primary partition filling the rest of the disk. shrink minimum=500 then frees
            // at least 500 MB at that partition's end before the final NTFS format.
            process.StandardInput.WriteLine("convert gpt");
            process.StandardInput.WriteLine("create partition efi size=100");
            process.StandardInput.WriteLine("format quick fs=fat32 label=System");
            process.StandardInput.WriteLine("assign letter=S");
            process.StandardInput.WriteLine("create partition primary");
            process.StandardInput.WriteLine("shrink minimum=500");
            process.StandardInput.WriteLine("format quick fs=ntfs");
          }
          // exit ends the script, so WaitForExit below returns once diskpart finishes the commands
          // above.
          process.StandardInput.WriteLine("exit");
          // The output is read to its end: clean and format write enough of it to fill the pipe
          // and block diskpart.
          process.StandardOutput.ReadToEnd();
          process.WaitForExit();
        }
        // Reached whatever diskpart reported; a failed clean or format still returns true.
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Captures what recoveryPartition needs to rebuild the source table elsewhere: a copy of every
    /// partition entry, the disk size, the OS partition index, bus and media codes, and the volumes
    /// with their recorded sizes. The volume sizes are written into the source's own MountDevice
    /// objects, which the header then shares.
    /// </summary>
    public ImageHeader backupPartitionToImage(
      DiskInfo _source,
      int fileSystemIndex,
      bool usedShrink)
    {
      ImageHeader header = new ImageHeader();
      DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX diskLayout = _source.diskLayout;
      if (diskLayout.PartitionStyle == PartitionStyle.Mbr)
      {
        // partitionStyle 0 means MBR; recoveryPartition treats 0 as MBR and any other value as
        // GPT.
        header.partitionStyle = 0L;
        // An MBR layout is stored in the four-entry form that DiskSetDriveLayout4Ex writes; the
        // entry array is still sized from the source.
        DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX mbrLayout = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX()
        {
          PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[diskLayout.PartitionEntry.Length]
        };
        for (int index = 0; index < diskLayout.PartitionEntry.Length; ++index)
        {
          // Logs each partition type while copying; this console line has no effect on the header.
          Console.WriteLine(string.Format("Type = {0}", diskLayout.PartitionEntry[index].Mbr.PartitionType));
          mbrLayout.PartitionEntry[index].PartitionStyle = PartitionStyle.Mbr;
          mbrLayout.PartitionEntry[index].StartingOffset = diskLayout.PartitionEntry[index].StartingOffset;
          mbrLayout.PartitionEntry[index].PartitionLength = diskLayout.PartitionEntry[index].PartitionLength;
          // Entries are numbered from 1 in array order, including unused slots whose type is 0;
          // recoveryPartition later drops those slots and renumbers.
          mbrLayout.PartitionEntry[index].PartitionNumber = index + 1;
          // Every entry is flagged for rewriting so a later layout write applies all of them, not
          // only changed ones.
          mbrLayout.PartitionEntry[index].RewritePartition = true;
          mbrLayout.PartitionEntry[index].Mbr.PartitionType = diskLayout.PartitionEntry[index].Mbr.PartitionType;
          mbrLayout.PartitionEntry[index].Mbr.BootIndicator = diskLayout.PartitionEntry[index].Mbr.BootIndicator;
          mbrLayout.PartitionEntry[index].Mbr.RecognizedPartition = diskLayout.PartitionEntry[index].Mbr.RecognizedPartition;
          // HiddenSectors is copied unchanged, so each entry keeps its sector position relative to
          // the start of the disk.
          mbrLayout.PartitionEntry[index].Mbr.HiddenSectors = diskLayout.PartitionEntry[index].Mbr.HiddenSectors;
        }
        mbrLayout.PartitionStyle = diskLayout.PartitionStyle;
        mbrLayout.PartitionCount = diskLayout.PartitionEntry.Length;
        // The disk-wide MBR data, including the source signature, travels with the header.
        mbrLayout.DriveLayoutInformaiton.Mbr = diskLayout.DriveLayoutInformaiton.Mbr;
        header.mbrPartition = mbrLayout;
      }
      else
      {
        // partitionStyle 1 marks GPT.
        header.partitionStyle = 1L;
        DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX gptLayout = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX()
        {
          PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[diskLayout.PartitionEntry.Length]
        };
        for (int index = 0; index < diskLayout.PartitionEntry.Length; ++index)
        {
          Console.WriteLine(string.Format("Type = {0}", diskLayout.PartitionEntry[index].Gpt.PartitionType));
          gptLayout.PartitionEntry[index].PartitionLength = diskLayout.PartitionEntry[index].PartitionLength;
          gptLayout.PartitionEntry[index].PartitionNumber = index + 1;
          gptLayout.PartitionEntry[index].PartitionStyle = diskLayout.PartitionEntry[index].PartitionStyle;
          gptLayout.PartitionEntry[index].RewritePartition = diskLayout.PartitionEntry[index].RewritePartition;
          // Offsets are repacked: the first entry keeps its source start and every later one
          // begins where the previous one ends. Example: starts 1 MiB with lengths 100 MiB and 16
          // MiB put the second entry at 101 MiB and the third at 117 MiB, closing any gap that
          // existed on the source.
          if (index == 0)
            gptLayout.PartitionEntry[index].StartingOffset = diskLayout.PartitionEntry[0].StartingOffset;
          else
            gptLayout.PartitionEntry[index].StartingOffset = gptLayout.PartitionEntry[index - 1].StartingOffset + gptLayout.PartitionEntry[index - 1].PartitionLength;
          // The whole GPT part of the entry (type, unique ID, attributes, name) is copied as one
          // struct.
          gptLayout.PartitionEntry[index].Gpt = diskLayout.PartitionEntry[index].Gpt;
        }
        gptLayout.PartitionStyle = diskLayout.PartitionStyle;
        gptLayout.PartitionCount = diskLayout.PartitionEntry.Length;
        // The disk-wide GPT data, including DiskId, MaxPartitionCount and UsableLength, is saved;
        // recoveryPartition passes DiskId and MaxPartitionCount to the target's create-disk call.
        gptLayout.DriveLayoutInformaiton.Gpt = diskLayout.DriveLayoutInformaiton.Gpt;
        header.gptPartition = gptLayout;
      }
      // Source disk size in bytes, saved for the caller to compare against a target.
      header.diskSize = _source.physicalDisk.Size;
      // Stored as given; recoveryPartition reads it back as the OS partition index.
      header.fileSystemIndex = fileSystemIndex;
      // deviceType codes: 0 for SATA, 1 for NVME, 2 for anything else, including USB and an empty
      // bus string. The comparison ignores case through ToUpper. Code 1 is what recoveryPartition
      // tests before using the GPT builder that keeps MSR partitions.
      header.deviceType = _source.BusType.ToUpper() == "SATA" ? 0L : (_source.BusType.ToUpper() == "NVME" ? 1L : 2L);
      // storageType is 0 for "SSD" and 1 for everything else, including "HDD", "Unspecified" and
      // the empty string.
      header.storageType = !_source.StorageType.Equals("SSD") ? 1 : 0;
      // With usedShrink set, each volume's current total size is stored, so this call must follow
      // shrinkDiskSize for the C: value to be the shrunk size. createPartition and
      // recoveryPartition read only the C: value, and any nonzero value there makes them treat the
      // clone as shrunk.
      if (usedShrink)
      {
        for (int index = 0; index < _source.mountDevice.Count; ++index)
          _source.mountDevice[index].volumeSizeShrinked = Help.DriveTotalBytes(_source.mountDevice[index].volumeName);
      }
      else
      {
        foreach (MountDevice mountDevice in _source.mountDevice)
          mountDevice.volumeSizeShrinked = 0UL;
      }
      // The header holds the same list object as the source, not a copy.
      header.mountDevices = _source.mountDevice;
      return header;
    }

    /// <summary>
    /// Loads a saved ImageHeader from the companion file of an image. It returns null when that
    /// file does not exist, and a new empty ImageHeader when deserialization fails, so callers have
    /// two different "no header" results to handle.
    /// </summary>
    public ImageHeader recoveryPartitionToImage(string sourcePath)
    {
      // Example: "D:\backup\disk.img" becomes "D:\backup\disk_partition.img"; a path that already
      // contains "partition" is used as given. A name without ".img" is left unchanged.
      if (!sourcePath.Contains("partition"))
        sourcePath = sourcePath.Replace(".img", "_partition.img");
      if (!File.Exists(sourcePath))
        return null;
      ImageHeader imageHeader = new ImageHeader();
      try
      {
        using (FileStream fileStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
          return (ImageHeader) new BinaryFormatter() { Binder = new ImageHeaderBinder() }.Deserialize(fileStream);
      }
      catch (Exception ex)
      {
        // Only the message is logged; the empty header created above is returned instead.
        Console.WriteLine("Exception :" + ex.Message);
      }
      return imageHeader;
    }

    /// <summary>
    /// Writes a fresh partition table on the target physical disk, built from the live source
    /// layout. MBR sources are rebuilt here, and GPT sources through the seven-parameter
    /// DiskGptDriveLayout. It returns false if the target cannot be opened or a properties refresh
    /// fails, and true otherwise, without checking whether the layout write itself succeeded.
    /// </summary>
    public bool createPartition(
      DiskInfo _source,
      DiskInfo _target,
      bool cloneBigToSmall,
      bool justCloneOS,
      bool isNeededResize,
      int fileSystemIndex,
      long targetSize)
    {
      _source.StorageType.Equals("SSD");
      // The target is opened by its physical drive number, the diskValue stored by getDiskInfos.
      string lpFileName = string.Format("\\\\.\\PhysicalDrive{0}", _target.diskItem.diskValue);
      SafeFileHandle file = CysariaUtils.CreateFile(lpFileName, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
      if (file.IsInvalid)
      {
        int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
        Console.WriteLine("!! Invalid {0}; Error ({1}): {2}", lpFileName, lastWin32Error, new Win32Exception(lastWin32Error).Message);
        Console.WriteLine();
        return false;
      }
      // The shared shrink fields are reset before use because the GPT builders read them; values
      // from an earlier call must not leak into this one.
      this.sourceOSSpaceShrinked = 0UL;
      this.shrinkUsed = false;
      for (int index = 0; index < _source.mountDevice.Count; ++index)
      {
        // char.Parse needs exactly one character once colons are removed: "C:" gives 'C', but a
        // name such as "C:\" or an empty name throws FormatException, which this method does not
        // catch.
        if (char.Parse(_source.mountDevice[index].volumeName.Replace(":", "")) == 'C')
        {
          this.sourceOSSpaceShrinked = _source.mountDevice[index].volumeSizeShrinked;
          // A nonzero size recorded by backupPartitionToImage turns on shrink sizing; if several
          // entries read as C:, the last one decides.
          if (this.sourceOSSpaceShrinked > 0UL)
            this.shrinkUsed = true;
        }
      }
      // The wrapper owns the target handle and closes it at the end of this block, on the early
      // returns as well.
      using (DiskDeviceWrapper diskDeviceWrapper = new DiskDeviceWrapper(file, true))
      {
        DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX sourceLayout = _source.diskLayout;
        // A new CREATE_DISK replaces whatever table the target held; its style follows the source.
        DeviceIOControlLib.Objects.Disk.CREATE_DISK createDisk = new DeviceIOControlLib.Objects.Disk.CREATE_DISK();
        if (_source.diskLayout.PartitionStyle == PartitionStyle.Mbr)
        {
          createDisk.PartitionStyle = PartitionStyle.Mbr;
          // MBR targets start with a fixed signature constant rather than the source's; the layout
          // written below then carries the source's disk-wide MBR data.
          createDisk.Mbr.Signature = 2763354880U;
        }
        else
        {
          createDisk.PartitionStyle = PartitionStyle.Gpt;
          // The target gets the source's GPT disk GUID and entry-array capacity, so both disks
          // carry the same DiskId.
          createDisk.Gpt.DiskId = sourceLayout.DriveLayoutInformaiton.Gpt.DiskId;
          createDisk.Gpt.MaxPartitionCount = sourceLayout.DriveLayoutInformaiton.Gpt.MaxPartitionCount;
        }
        // The create call's own result is not checked; a failure surfaces only through the
        // properties refresh below, or through the layout write after it.
        diskDeviceWrapper.DiskCreateDisk(createDisk);
        // Refreshing properties makes Windows reread the new empty table before partitions are
        // added; failure stops here with false, after the target has already been reinitialized.
        if (!diskDeviceWrapper.DiskUpdateProperties())
        {
          int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
          Console.WriteLine("!! Invalid {0}; Error ({1}): {2}", lpFileName, lastWin32Error, new Win32Exception(lastWin32Error).Message);
          Console.WriteLine();
          return false;
        }
        // index1 counts kept entries so the target table has no holes when source slots are
        // skipped.
        int index1 = 0;
        this.resizeOffset = 0L;
        this.resizeLength = 0L;
        if (sourceLayout.PartitionStyle == PartitionStyle.Mbr)
        {
          // The four-entry MBR form is used whatever the source entry count, and the array is
          // sized from the source.
          DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX info = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX()
          {
            PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[sourceLayout.PartitionEntry.Length]
          };
          for (int index2 = 0; index2 < sourceLayout.PartitionEntry.Length; ++index2)
          {
            Console.WriteLine(string.Format("Type = {0}", sourceLayout.PartitionEntry[index2].Mbr.PartitionType));
            // Type 0 marks an unused MBR slot and is always skipped. With cloneBigToSmall, only
            // entries up to fileSystemIndex are kept, so data partitions after the OS partition
            // are dropped.
            if (sourceLayout.PartitionEntry[index2].Mbr.PartitionType != 0 && (!cloneBigToSmall || fileSystemIndex >= index2))
            {
              // The single & on two bools evaluates both sides, but gives the same result as &&.
              if (cloneBigToSmall & isNeededResize)
              {
                // Only the OS partition is resized; entries before it keep their source sizes and
                // offsets.
                if (fileSystemIndex == index2)
                {
                  // The OS partition keeps its source start, so only its length changes.
                  info.PartitionEntry[index1].StartingOffset = sourceLayout.PartitionEntry[index2].StartingOffset;
                  if (this.shrinkUsed)
                  {
                    // With a recorded shrink, the new length is the shrunk C: size itself, with no
                    // margin added on this path.
                    this.resizeLength = (long) this.sourceOSSpaceShrinked;
                    info.PartitionEntry[index1].PartitionLength = this.resizeLength;
                    _target.ResizeLength = this.resizeLength;
                  }
                  else
                  {
                    // Without a shrink, the OS partition fills the target minus the entry before
                    // it and 512 MiB. Example: a 256000000000-byte target and a 104857600-byte
                    // preceding entry give 256000000000 − 104857600 − 536870912 = 255358271488.
                    // fileSystemIndex 0 would read entry −1 and throw.
                    this.resizeLength = _target.physicalDisk.Size - sourceLayout.PartitionEntry[index2 - 1].PartitionLength - mbrRemaining;
                    info.PartitionEntry[index1].PartitionLength = this.resizeLength;
                    // ResizeLength on the target DiskInfo exposes the chosen length to the caller.
                    _target.ResizeLength = this.resizeLength;
                  }
                }
                else
                {
                  // Partitions before the OS partition are copied unchanged in a resize.
                  info.PartitionEntry[index1].PartitionLength = sourceLayout.PartitionEntry[index2].PartitionLength;
                  info.PartitionEntry[index1].StartingOffset = sourceLayout.PartitionEntry[index2].StartingOffset;
                }
              }
              else
              {
                // Without a resize, offset and length are copied from the source, so the target
                // must be at least as large as the end of the last kept partition.
                info.PartitionEntry[index1].StartingOffset = sourceLayout.PartitionEntry[index2].StartingOffset;
                info.PartitionEntry[index1].PartitionLength = sourceLayout.PartitionEntry[index2].PartitionLength;
              }
              // Kept entries are renumbered 1, 2, 3 and so on in the order they were kept.
              info.PartitionEntry[index1].PartitionNumber = index1 + 1;
              // Every kept entry is flagged for rewriting so the layout write applies it.
              info.PartitionEntry[index1].RewritePartition = true;
              info.PartitionEntry[index1].Mbr.PartitionType = sourceLayout.PartitionEntry[index2].Mbr.PartitionType;
              info.PartitionEntry[index1].Mbr.BootIndicator = sourceLayout.PartitionEntry[index2].Mbr.BootIndicator;
              info.PartitionEntry[index1].Mbr.RecognizedPartition = sourceLayout.PartitionEntry[index2].Mbr.RecognizedPartition;
              // HiddenSectors is copied from the source entry, matching the unchanged start
              // offset.
              info.PartitionEntry[index1].Mbr.HiddenSectors = sourceLayout.PartitionEntry[index2].Mbr.HiddenSectors;
              ++index1;
            }
          }
          info.PartitionStyle = sourceLayout.PartitionStyle;
          // The count is the number of kept entries, not the source slot count, so unused trailing
          // slots are not written.
          info.PartitionCount = index1;
          // The disk-wide MBR data, source signature included, is written with the table.
          info.DriveLayoutInformaiton.Mbr = sourceLayout.DriveLayoutInformaiton.Mbr;
          // Writes the rebuilt MBR table; the call's result is not checked here.
          diskDeviceWrapper.DiskSetDriveLayout4Ex(info);
        }
        else
          this.DiskGptDriveLayout(sourceLayout, diskDeviceWrapper, cloneBigToSmall, justCloneOS, isNeededResize, fileSystemIndex, targetSize);
        // A second refresh makes Windows pick up the partitions just written, so volumes can
        // appear on the target; failure returns false.
        if (!diskDeviceWrapper.DiskUpdateProperties())
        {
          int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
          Console.WriteLine("!! Invalid {0}; Error ({1}): {2}", lpFileName, lastWin32Error, new Win32Exception(lastWin32Error).Message);
          Console.WriteLine();
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Builds and writes a GPT table on the target from a source GPT layout. In resize mode only
    /// EFI system and basic-data entries up to fileSystemIndex are kept, and the OS entry is sized
    /// from the shared shrink fields or from targetSize. Otherwise every entry is copied. Entries
    /// are packed back to back from the source's first offset. createPartition reaches this
    /// overload because it passes seven arguments, and its long targetSize converts to double.
    /// </summary>
    private void DiskGptDriveLayout(
      DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX srcDriveLayout,
      DiskDeviceWrapper diskIo,
      bool cloneBigToSmall,
      bool justCloneOS,
      bool isNeededResize,
      int fileSystemIndex,
      double targetSize)
    {
      // The source entry count selects which fixed-size layout struct, and matching set call, is
      // used below.
      int length = srcDriveLayout.PartitionEntry.Length;
      // index1 is the next free slot in the new table; it grows only for kept entries.
      int index1 = 0;
      // num is the partition number given to the next kept entry, starting at 1.
      int num = 1;
      // & binds tighter than ||, so this reads (cloneBigToSmall && justCloneOS) || isNeededResize:
      // resize mode runs for a big-to-small OS-only clone, or whenever a resize is requested.
      if (cloneBigToSmall & justCloneOS || isNeededResize)
      {
        // Each count from 2 to 9 has its own layout struct type and DiskSetDriveLayoutNEx call;
        // every other count, such as 1 or 10, falls to the default branch, which has room for just
        // two entries.
        switch (length)
        {
          // Two source entries: at most both are kept, and only if each is an EFI system or
          // basic-data entry at or before fileSystemIndex.
          case 2:
            // The array is sized to the source count, but PartitionCount below limits the write to
            // the kept entries.
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_2EX layout2 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_2EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            // Entries are visited in source order, so kept entries keep their relative order on
            // the target.
            for (int index2 = 0; index2 < srcDriveLayout.PartitionEntry.Length; ++index2)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index2].Gpt.PartitionType));
              // Entries after the OS partition and entries of any other type, such as MSR or
              // recovery, are dropped.
              if (fileSystemIndex >= index2 && (srcDriveLayout.PartitionEntry[index2].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index2].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                // The OS entry gets the shrunk C: size plus 512 MiB, or targetSize minus the
                // source entry just before it and 512 MiB; every other entry keeps its source
                // length. The preceding source entry is subtracted even if its type made it
                // dropped. fileSystemIndex 0 without a shrink would read entry −1 and throw.
                layout2.PartitionEntry[index1].PartitionLength = isNeededResize && fileSystemIndex == index2 ? (this.shrinkUsed ? (long) this.sourceOSSpaceShrinked + gptRemaining : (long) targetSize - srcDriveLayout.PartitionEntry[index2 - 1].PartitionLength - gptRemaining) : srcDriveLayout.PartitionEntry[index2].PartitionLength;
                // Kept entries are renumbered from 1 in the order they are kept.
                layout2.PartitionEntry[index1].PartitionNumber = num;
                layout2.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index2].PartitionStyle;
                // RewritePartition is copied from the source entry rather than forced true as on
                // the MBR path.
                layout2.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index2].RewritePartition;
                // The first kept entry starts where source entry 0 starts, even when source entry
                // 0 itself was dropped; each later one starts right after the previous kept entry.
                // Example: EFI at 1048576 with length 104857600 puts the next kept entry at
                // 105906176.
                if (index1 == 0)
                  layout2.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout2.PartitionEntry[index1].StartingOffset = layout2.PartitionEntry[index1 - 1].StartingOffset + layout2.PartitionEntry[index1 - 1].PartitionLength;
                // The GPT type, unique ID, attributes and name are copied, so the target
                // partitions carry the source's partition GUIDs.
                layout2.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index2].Gpt;
                ++index1;
                ++num;
              }
            }
            layout2.PartitionStyle = srcDriveLayout.PartitionStyle;
            // PartitionCount is the kept count, not the array size, so unused slots at the end are
            // not written.
            layout2.PartitionCount = index1;
            // Disk-wide GPT data comes from the source, and UsableLength is overwritten on the
            // next line.
            layout2.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // The usable area is declared as targetSize bytes, with any fraction of the double
            // dropped by the cast.
            layout2.DriveLayoutInformaiton.Gpt.UsableLength = (long) targetSize;
            // Writes the two-entry form; the result is not checked here.
            diskIo.DiskSetDriveLayout2Ex(layout2);
            break;
          // Three source entries, such as EFI, MSR and C:: MSR is dropped, and with
          // fileSystemIndex 2 EFI and C: are kept, so two of three slots are used.
          case 3:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_3EX layout3 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_3EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index3 = 0; index3 < srcDriveLayout.PartitionEntry.Length; ++index3)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index3].Gpt.PartitionType));
              // The filter is the same in every case: at or before the OS index, and of EFI system
              // or basic-data type.
              if (fileSystemIndex >= index3 && (srcDriveLayout.PartitionEntry[index3].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index3].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                // Example with source [EFI, MSR (16777216 bytes), C:], fileSystemIndex 2, no
                // shrink and targetSize 500000000000: C: gets 500000000000 − 16777216 − 536870912
                // = 499446351872 bytes.
                layout3.PartitionEntry[index1].PartitionLength = isNeededResize && fileSystemIndex == index3 ? (this.shrinkUsed ? (long) this.sourceOSSpaceShrinked + gptRemaining : (long) targetSize - srcDriveLayout.PartitionEntry[index3 - 1].PartitionLength - gptRemaining) : srcDriveLayout.PartitionEntry[index3].PartitionLength;
                layout3.PartitionEntry[index1].PartitionNumber = num;
                layout3.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index3].PartitionStyle;
                layout3.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index3].RewritePartition;
                // In that example C: starts at 1048576 + 104857600 = 105906176, directly after
                // EFI, because the dropped MSR leaves no gap.
                if (index1 == 0)
                  layout3.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout3.PartitionEntry[index1].StartingOffset = layout3.PartitionEntry[index1 - 1].StartingOffset + layout3.PartitionEntry[index1 - 1].PartitionLength;
                layout3.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index3].Gpt;
                ++index1;
                ++num;
              }
            }
            layout3.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout3.PartitionCount = index1;
            layout3.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength follows targetSize for the three-entry case just as for two entries.
            layout3.DriveLayoutInformaiton.Gpt.UsableLength = (long) targetSize;
            // The three-entry struct is written, with PartitionCount telling how many of its slots
            // hold kept entries.
            diskIo.DiskSetDriveLayout3Ex(layout3);
            break;
          // Four source entries, such as EFI, MSR, C: and recovery: with fileSystemIndex 2 only
          // EFI and C: survive, since recovery lies after the OS index and MSR is not an allowed
          // type.
          case 4:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX layout4 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index4 = 0; index4 < srcDriveLayout.PartitionEntry.Length; ++index4)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index4].Gpt.PartitionType));
              // fileSystemIndex of -1 from getFileSystemIndex keeps nothing, and PartitionCount
              // becomes 0.
              if (fileSystemIndex >= index4 && (srcDriveLayout.PartitionEntry[index4].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index4].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                // With a shrink recorded as 64424509440 bytes (60 GiB), the OS entry becomes
                // 64961380352 bytes, adding the 512 MiB margin.
                layout4.PartitionEntry[index1].PartitionLength = isNeededResize && fileSystemIndex == index4 ? (this.shrinkUsed ? (long) this.sourceOSSpaceShrinked + gptRemaining : (long) targetSize - srcDriveLayout.PartitionEntry[index4 - 1].PartitionLength - gptRemaining) : srcDriveLayout.PartitionEntry[index4].PartitionLength;
                layout4.PartitionEntry[index1].PartitionNumber = num;
                layout4.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index4].PartitionStyle;
                layout4.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index4].RewritePartition;
                // Offsets are recomputed from the new lengths, so a resized OS partition moves
                // every kept entry after it.
                if (index1 == 0)
                  layout4.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout4.PartitionEntry[index1].StartingOffset = layout4.PartitionEntry[index1 - 1].StartingOffset + layout4.PartitionEntry[index1 - 1].PartitionLength;
                layout4.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index4].Gpt;
                ++index1;
                ++num;
              }
            }
            layout4.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout4.PartitionCount = index1;
            layout4.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // The usable area becomes targetSize, whatever the source disk's size was.
            layout4.DriveLayoutInformaiton.Gpt.UsableLength = (long) targetSize;
            // Four-entry form written with the kept entries only.
            diskIo.DiskSetDriveLayout4Ex(layout4);
            break;
          // Five source entries: the same filter and sizing as the smaller cases, written through
          // the five-entry struct.
          case 5:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_5EX layout5 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_5EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index5 = 0; index5 < srcDriveLayout.PartitionEntry.Length; ++index5)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index5].Gpt.PartitionType));
              if (fileSystemIndex >= index5 && (srcDriveLayout.PartitionEntry[index5].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index5].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                // The OS entry's size rule is identical in every count case; only the struct type
                // changes.
                layout5.PartitionEntry[index1].PartitionLength = isNeededResize && fileSystemIndex == index5 ? (this.shrinkUsed ? (long) this.sourceOSSpaceShrinked + gptRemaining : (long) targetSize - srcDriveLayout.PartitionEntry[index5 - 1].PartitionLength - gptRemaining) : srcDriveLayout.PartitionEntry[index5].PartitionLength;
                layout5.PartitionEntry[index1].PartitionNumber = num;
                layout5.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index5].PartitionStyle;
                layout5.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index5].RewritePartition;
                if (index1 == 0)
                  layout5.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout5.PartitionEntry[index1].StartingOffset = layout5.PartitionEntry[index1 - 1].StartingOffset + layout5.PartitionEntry[index1 - 1].PartitionLength;
                layout5.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index5].Gpt;
                ++index1;
                ++num;
              }
            }
            layout5.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout5.PartitionCount = index1;
            layout5.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength set from targetSize before the write.
            layout5.DriveLayoutInformaiton.Gpt.UsableLength = (long) targetSize;
            diskIo.DiskSetDriveLayout5Ex(layout5);
            break;
          // Six source entries, handled like the other cases with a six-entry struct.
          case 6:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_6EX layout6 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_6EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index6 = 0; index6 < srcDriveLayout.PartitionEntry.Length; ++index6)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index6].Gpt.PartitionType));
              if (fileSystemIndex >= index6 && (srcDriveLayout.PartitionEntry[index6].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index6].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                // Same length rule: shrunk size plus 512 MiB, or targetSize minus the preceding
                // source entry and 512 MiB.
                layout6.PartitionEntry[index1].PartitionLength = isNeededResize && fileSystemIndex == index6 ? (this.shrinkUsed ? (long) this.sourceOSSpaceShrinked + gptRemaining : (long) targetSize - srcDriveLayout.PartitionEntry[index6 - 1].PartitionLength - gptRemaining) : srcDriveLayout.PartitionEntry[index6].PartitionLength;
                layout6.PartitionEntry[index1].PartitionNumber = num;
                layout6.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index6].PartitionStyle;
                layout6.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index6].RewritePartition;
                if (index1 == 0)
                  layout6.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout6.PartitionEntry[index1].StartingOffset = layout6.PartitionEntry[index1 - 1].StartingOffset + layout6.PartitionEntry[index1 - 1].PartitionLength;
                layout6.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index6].Gpt;
                ++index1;
                ++num;
              }
            }
            layout6.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout6.PartitionCount = index1;
            layout6.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // The declared usable length is targetSize here as well.
            layout6.DriveLayoutInformaiton.Gpt.UsableLength = (long) targetSize;
            diskIo.DiskSetDriveLayout6Ex(layout6);
            break;
          // Seven source entries, using the seven-entry struct.
          case 7:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_7EX layout7 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_7EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index7 = 0; index7 < srcDriveLayout.PartitionEntry.Length; ++index7)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index7].Gpt.PartitionType));
              if (fileSystemIndex >= index7 && (srcDriveLayout.PartitionEntry[index7].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index7].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                // Entries past fileSystemIndex were already filtered out, so only the OS entry
                // reaches this size rule in resize form.
                layout7.PartitionEntry[index1].PartitionLength = isNeededResize && fileSystemIndex == index7 ? (this.shrinkUsed ? (long) this.sourceOSSpaceShrinked + gptRemaining : (long) targetSize - srcDriveLayout.PartitionEntry[index7 - 1].PartitionLength - gptRemaining) : srcDriveLayout.PartitionEntry[index7].PartitionLength;
                layout7.PartitionEntry[index1].PartitionNumber = num;
                layout7.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index7].PartitionStyle;
                layout7.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index7].RewritePartition;
                if (index1 == 0)
                  layout7.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout7.PartitionEntry[index1].StartingOffset = layout7.PartitionEntry[index1 - 1].StartingOffset + layout7.PartitionEntry[index1 - 1].PartitionLength;
                layout7.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index7].Gpt;
                ++index1;
                ++num;
              }
            }
            layout7.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout7.PartitionCount = index1;
            layout7.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout7.DriveLayoutInformaiton.Gpt.UsableLength = (long) targetSize;
            diskIo.DiskSetDriveLayout7Ex(layout7);
            break;
          // Eight source entries, using the eight-entry struct.
          case 8:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_8EX layout8 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_8EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index8 = 0; index8 < srcDriveLayout.PartitionEntry.Length; ++index8)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index8].Gpt.PartitionType));
              if (fileSystemIndex >= index8 && (srcDriveLayout.PartitionEntry[index8].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index8].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                // Same size rule for the OS entry, source length for every other kept entry.
                layout8.PartitionEntry[index1].PartitionLength = isNeededResize && fileSystemIndex == index8 ? (this.shrinkUsed ? (long) this.sourceOSSpaceShrinked + gptRemaining : (long) targetSize - srcDriveLayout.PartitionEntry[index8 - 1].PartitionLength - gptRemaining) : srcDriveLayout.PartitionEntry[index8].PartitionLength;
                layout8.PartitionEntry[index1].PartitionNumber = num;
                layout8.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index8].PartitionStyle;
                layout8.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index8].RewritePartition;
                if (index1 == 0)
                  layout8.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout8.PartitionEntry[index1].StartingOffset = layout8.PartitionEntry[index1 - 1].StartingOffset + layout8.PartitionEntry[index1 - 1].PartitionLength;
                layout8.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index8].Gpt;
                ++index1;
                ++num;
              }
            }
            layout8.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout8.PartitionCount = index1;
            layout8.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout8.DriveLayoutInformaiton.Gpt.UsableLength = (long) targetSize;
            diskIo.DiskSetDriveLayout8Ex(layout8);
            break;
          // Nine source entries, the largest count with its own struct.
          case 9:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_9EX layout9 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_9EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index9 = 0; index9 < srcDriveLayout.PartitionEntry.Length; ++index9)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index9].Gpt.PartitionType));
              if (fileSystemIndex >= index9 && (srcDriveLayout.PartitionEntry[index9].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index9].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                // Same size rule as the other counts.
                layout9.PartitionEntry[index1].PartitionLength = isNeededResize && fileSystemIndex == index9 ? (this.shrinkUsed ? (long) this.sourceOSSpaceShrinked + gptRemaining : (long) targetSize - srcDriveLayout.PartitionEntry[index9 - 1].PartitionLength - gptRemaining) : srcDriveLayout.PartitionEntry[index9].PartitionLength;
                layout9.PartitionEntry[index1].PartitionNumber = num;
                layout9.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index9].PartitionStyle;
                layout9.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index9].RewritePartition;
                if (index1 == 0)
                  layout9.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout9.PartitionEntry[index1].StartingOffset = layout9.PartitionEntry[index1 - 1].StartingOffset + layout9.PartitionEntry[index1 - 1].PartitionLength;
                layout9.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index9].Gpt;
                ++index1;
                ++num;
              }
            }
            layout9.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout9.PartitionCount = index1;
            layout9.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout9.DriveLayoutInformaiton.Gpt.UsableLength = (long) targetSize;
            diskIo.DiskSetDriveLayout9Ex(layout9);
            break;
          // Any other count lands here, including 1 and 10 or more.
          default:
            // Only two slots exist in this array, so the filter must keep no more than two entries
            // here; a third kept entry would index past the array.
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX layout = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[2]
            };
            // The loop still visits every source entry; only the filter limits how many are
            // stored.
            for (int index10 = 0; index10 < srcDriveLayout.PartitionEntry.Length; ++index10)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index10].Gpt.PartitionType));
              // Same type and index filter as the numbered cases.
              if (fileSystemIndex >= index10 && (srcDriveLayout.PartitionEntry[index10].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index10].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                // Same size rule as the numbered cases: shrunk size plus 512 MiB, or targetSize
                // minus the preceding source entry and 512 MiB.
                layout.PartitionEntry[index1].PartitionLength = isNeededResize && fileSystemIndex == index10 ? (this.shrinkUsed ? (long) this.sourceOSSpaceShrinked + gptRemaining : (long) targetSize - srcDriveLayout.PartitionEntry[index10 - 1].PartitionLength - gptRemaining) : srcDriveLayout.PartitionEntry[index10].PartitionLength;
                layout.PartitionEntry[index1].PartitionNumber = num;
                layout.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index10].PartitionStyle;
                layout.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index10].RewritePartition;
                if (index1 == 0)
                  layout.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout.PartitionEntry[index1].StartingOffset = layout.PartitionEntry[index1 - 1].StartingOffset + layout.PartitionEntry[index1 - 1].PartitionLength;
                // resizeOffset accumulates the lengths of the kept entries; only this default
                // branch adds to it.
                this.resizeOffset += layout.PartitionEntry[index1].PartitionLength;
                layout.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index10].Gpt;
                ++index1;
                ++num;
              }
            }
            layout.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout.PartitionCount = index1;
            layout.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize here too.
            layout.DriveLayoutInformaiton.Gpt.UsableLength = (long) targetSize;
            // The general layout call writes this variable-length struct.
            diskIo.DiskSetDriveLayoutEx(layout);
            break;
        }
      }
      else
      {
        // Copy mode: every source entry is kept in order, with no type filter and no resize, and
        // the source UsableLength is left as is.
        switch (length)
        {
          // Two entries copied straight across.
          case 2:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_2EX layout2 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_2EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            // index1 and index advance together in this mode, since nothing is skipped.
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              // Lengths are copied unchanged, so the target must hold the whole source layout.
              layout2.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              // Numbers run 1, 2, … in source order.
              layout2.PartitionEntry[index1].PartitionNumber = num;
              layout2.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout2.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              // Offsets are packed back to back from the first source offset, so gaps between
              // source partitions close up on the target.
              if (index1 == 0)
                layout2.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else
                layout2.PartitionEntry[index1].StartingOffset = layout2.PartitionEntry[index1 - 1].StartingOffset + layout2.PartitionEntry[index1 - 1].PartitionLength;
              // GPT identity fields are copied, so the target partitions carry the same partition
              // GUIDs as the source.
              layout2.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout2.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout2.PartitionCount = index1;
            // The source's disk-wide GPT data is kept, UsableLength included, because copy mode
            // does not set it.
            layout2.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Writes the two-entry copy.
            diskIo.DiskSetDriveLayout2Ex(layout2);
            break;
          // Three entries copied straight across with packed offsets.
          case 3:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_3EX layout3 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_3EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              // Source length unchanged; no resize happens in copy mode.
              layout3.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout3.PartitionEntry[index1].PartitionNumber = num;
              layout3.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout3.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              if (index1 == 0)
                layout3.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else
                layout3.PartitionEntry[index1].StartingOffset = layout3.PartitionEntry[index1 - 1].StartingOffset + layout3.PartitionEntry[index1 - 1].PartitionLength;
              layout3.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout3.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout3.PartitionCount = index1;
            layout3.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Three-entry form written.
            diskIo.DiskSetDriveLayout3Ex(layout3);
            break;
          // Four entries, such as EFI, MSR, C: and recovery, copied in order.
          case 4:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX layout4 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              layout4.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout4.PartitionEntry[index1].PartitionNumber = num;
              layout4.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout4.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              // A recovery partition after C: starts right where C: ends on the target, even if
              // the source had free space between them.
              if (index1 == 0)
                layout4.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else
                layout4.PartitionEntry[index1].StartingOffset = layout4.PartitionEntry[index1 - 1].StartingOffset + layout4.PartitionEntry[index1 - 1].PartitionLength;
              layout4.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout4.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout4.PartitionCount = index1;
            layout4.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Four-entry form written.
            diskIo.DiskSetDriveLayout4Ex(layout4);
            break;
          // Five entries copied in order.
          case 5:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_5EX layout5 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_5EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              layout5.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout5.PartitionEntry[index1].PartitionNumber = num;
              layout5.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout5.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              if (index1 == 0)
                layout5.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else
                layout5.PartitionEntry[index1].StartingOffset = layout5.PartitionEntry[index1 - 1].StartingOffset + layout5.PartitionEntry[index1 - 1].PartitionLength;
              layout5.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout5.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout5.PartitionCount = index1;
            layout5.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Five-entry form written.
            diskIo.DiskSetDriveLayout5Ex(layout5);
            break;
          // Six entries copied in order.
          case 6:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_6EX layout6 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_6EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              layout6.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout6.PartitionEntry[index1].PartitionNumber = num;
              layout6.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout6.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              if (index1 == 0)
                layout6.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else
                layout6.PartitionEntry[index1].StartingOffset = layout6.PartitionEntry[index1 - 1].StartingOffset + layout6.PartitionEntry[index1 - 1].PartitionLength;
              layout6.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout6.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout6.PartitionCount = index1;
            layout6.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Six-entry form written.
            diskIo.DiskSetDriveLayout6Ex(layout6);
            break;
          // Seven entries copied in order.
          case 7:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_7EX layout7 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_7EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              layout7.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout7.PartitionEntry[index1].PartitionNumber = num;
              layout7.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout7.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              if (index1 == 0)
                layout7.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else
                layout7.PartitionEntry[index1].StartingOffset = layout7.PartitionEntry[index1 - 1].StartingOffset + layout7.PartitionEntry[index1 - 1].PartitionLength;
              layout7.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout7.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout7.PartitionCount = index1;
            layout7.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Seven-entry form written.
            diskIo.DiskSetDriveLayout7Ex(layout7);
            break;
          // Eight entries copied in order.
          case 8:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_8EX layout8 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_8EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              layout8.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout8.PartitionEntry[index1].PartitionNumber = num;
              layout8.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout8.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              if (index1 == 0)
                layout8.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else
                layout8.PartitionEntry[index1].StartingOffset = layout8.PartitionEntry[index1 - 1].StartingOffset + layout8.PartitionEntry[index1 - 1].PartitionLength;
              layout8.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout8.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout8.PartitionCount = index1;
            layout8.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Eight-entry form written.
            diskIo.DiskSetDriveLayout8Ex(layout8);
            break;
          // Nine entries copied in order.
          case 9:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_9EX layout9 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_9EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              layout9.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout9.PartitionEntry[index1].PartitionNumber = num;
              layout9.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout9.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              if (index1 == 0)
                layout9.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else
                layout9.PartitionEntry[index1].StartingOffset = layout9.PartitionEntry[index1 - 1].StartingOffset + layout9.PartitionEntry[index1 - 1].PartitionLength;
              layout9.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout9.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout9.PartitionCount = index1;
            layout9.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Nine-entry form written.
            diskIo.DiskSetDriveLayout9Ex(layout9);
            break;
          // Any other count, including one entry or ten and more, is copied through the general
          // struct.
          default:
            // Unlike the resize-mode default, this array is sized to the source count, so every
            // entry fits.
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX layout = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              layout.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout.PartitionEntry[index1].PartitionNumber = num;
              layout.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              if (index1 == 0)
                layout.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else
                layout.PartitionEntry[index1].StartingOffset = layout.PartitionEntry[index1 - 1].StartingOffset + layout.PartitionEntry[index1 - 1].PartitionLength;
              layout.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout.PartitionCount = index1;
            layout.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // The general call writes all copied entries.
            diskIo.DiskSetDriveLayoutEx(layout);
            break;
        }
      }
    }

    /// <summary>
    /// GPT builder used by recoveryPartition for NVMe-coded images cloned big to small. It keeps
    /// MSR entries in addition to EFI system and basic-data entries up to fileSystemIndex, and it
    /// always resizes the OS entry. It is chosen over the seven-parameter overload by its eight
    /// arguments with the long deviceType.
    /// </summary>
    private void DiskGptDriveLayout(
      DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX srcDriveLayout,
      DiskDeviceWrapper diskIo,
      long deviceType,
      bool cloneBigToSmall,
      bool justCloneOS,
      bool isNeededResize,
      int fileSystemIndex,
      long targetSize)
    {
      // The source count again selects the struct type; counts 3 to 9 have their own cases, and
      // every other count, 2 included, goes to default.
      int length = srcDriveLayout.PartitionEntry.Length;
      int index1 = 0;
      int num = 1;
      // recoveryPartition calls this only when cloneBigToSmall is true and justCloneOS or
      // isNeededResize is true, which always makes this test true, so no copy branch exists here.
      if (cloneBigToSmall & justCloneOS || isNeededResize)
      {
        // There is no case for two entries here, so a two-entry source uses the default branch,
        // which neither keeps MSR nor resizes.
        switch (length)
        {
          // Three entries, such as EFI, MSR and C:: all three can be kept.
          case 3:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_3EX layout3 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_3EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            // Source entries are scanned in order; only those at or before the OS index are
            // considered.
            for (int index2 = 0; index2 < srcDriveLayout.PartitionEntry.Length; ++index2)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index2].Gpt.PartitionType));
              // Entries after the OS partition are never kept.
              if (fileSystemIndex >= index2)
              {
                // For any device type other than 1, meeting an MSR entry ends the method before
                // any layout is written. From recoveryPartition, deviceType is always 1 on this
                // path, so that return is not taken there.
                if (!deviceType.Equals(1L) && srcDriveLayout.PartitionEntry[index2].Gpt.PartitionType == Constants.PARTITION_MSR_GUID)
                  return;
                // MSR entries are kept here as well as EFI system and basic-data entries; other
                // types such as recovery are dropped.
                if (srcDriveLayout.PartitionEntry[index2].Gpt.PartitionType == Constants.PARTITION_MSR_GUID || srcDriveLayout.PartitionEntry[index2].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index2].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID)
                {
                  // The OS entry is resized whether or not isNeededResize is set.
                  if (fileSystemIndex == index2)
                  {
                    // With a shrink recorded, the OS entry is the shrunk size plus 512 MiB.
                    if (this.shrinkUsed)
                      layout3.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
                    else
                      layout3.PartitionEntry[index1].PartitionLength = targetSize - srcDriveLayout.PartitionEntry[index2 - 1].PartitionLength - gptRemaining;
                  }
                  else
                    layout3.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index2].PartitionLength;
                  // Numbers run from 1 over the kept entries only.
                  layout3.PartitionEntry[index1].PartitionNumber = num;
                  layout3.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index2].PartitionStyle;
                  layout3.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index2].RewritePartition;
                  // Example with source [EFI 1048576+104857600, MSR 16777216, C:] and
                  // fileSystemIndex 2: MSR starts at 105906176 and C: at 122683392, back to back.
                  if (index1 == 0)
                    layout3.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                  else
                    layout3.PartitionEntry[index1].StartingOffset = layout3.PartitionEntry[index1 - 1].StartingOffset + layout3.PartitionEntry[index1 - 1].PartitionLength;
                  // GPT identity fields are copied per kept entry.
                  layout3.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index2].Gpt;
                  ++index1;
                  ++num;
                }
              }
            }
            // The disk-wide fields come from the source, as in the other builders.
            layout3.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout3.PartitionCount = index1;
            layout3.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // The usable area is targetSize bytes.
            layout3.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            // Three-entry form written.
            diskIo.DiskSetDriveLayout3Ex(layout3);
            break;
          // Four entries, such as EFI, MSR, C: and recovery: EFI, MSR and C: are kept, and
          // recovery is dropped because it follows the OS index.
          case 4:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX layout4 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index3 = 0; index3 < srcDriveLayout.PartitionEntry.Length; ++index3)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index3].Gpt.PartitionType));
              if (fileSystemIndex >= index3)
              {
                // With deviceType 1 this test never returns, so MSR reaches the type check below.
                if (!deviceType.Equals(1L) && srcDriveLayout.PartitionEntry[index3].Gpt.PartitionType == Constants.PARTITION_MSR_GUID)
                  return;
                if (srcDriveLayout.PartitionEntry[index3].Gpt.PartitionType == Constants.PARTITION_MSR_GUID || srcDriveLayout.PartitionEntry[index3].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index3].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID)
                {
                  if (fileSystemIndex == index3)
                  {
                    // Without a shrink, the example above with targetSize 500000000000 gives C:
                    // 500000000000 − 16777216 − 536870912 = 499446351872 bytes, since MSR is the
                    // preceding source entry.
                    if (this.shrinkUsed)
                      layout4.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
                    else
                      layout4.PartitionEntry[index1].PartitionLength = targetSize - srcDriveLayout.PartitionEntry[index3 - 1].PartitionLength - gptRemaining;
                  }
                  else
                    layout4.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index3].PartitionLength;
                  layout4.PartitionEntry[index1].PartitionNumber = num;
                  layout4.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index3].PartitionStyle;
                  layout4.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index3].RewritePartition;
                  if (index1 == 0)
                    layout4.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                  else
                    layout4.PartitionEntry[index1].StartingOffset = layout4.PartitionEntry[index1 - 1].StartingOffset + layout4.PartitionEntry[index1 - 1].PartitionLength;
                  layout4.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index3].Gpt;
                  ++index1;
                  ++num;
                }
              }
            }
            layout4.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout4.PartitionCount = index1;
            layout4.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout4.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            // Four-entry form written with three kept entries in the example.
            diskIo.DiskSetDriveLayout4Ex(layout4);
            break;
          // Five source entries handled like four.
          case 5:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_5EX layout5 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_5EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index4 = 0; index4 < srcDriveLayout.PartitionEntry.Length; ++index4)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index4].Gpt.PartitionType));
              if (fileSystemIndex >= index4)
              {
                if (!deviceType.Equals(1L) && srcDriveLayout.PartitionEntry[index4].Gpt.PartitionType == Constants.PARTITION_MSR_GUID)
                  return;
                if (srcDriveLayout.PartitionEntry[index4].Gpt.PartitionType == Constants.PARTITION_MSR_GUID || srcDriveLayout.PartitionEntry[index4].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index4].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID)
                {
                  if (fileSystemIndex == index4)
                  {
                    // Same sizing: shrunk plus 512 MiB, or targetSize minus the preceding source
                    // entry and 512 MiB.
                    if (this.shrinkUsed)
                      layout5.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
                    else
                      layout5.PartitionEntry[index1].PartitionLength = targetSize - srcDriveLayout.PartitionEntry[index4 - 1].PartitionLength - gptRemaining;
                  }
                  else
                    layout5.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index4].PartitionLength;
                  layout5.PartitionEntry[index1].PartitionNumber = num;
                  layout5.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index4].PartitionStyle;
                  layout5.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index4].RewritePartition;
                  if (index1 == 0)
                    layout5.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                  else
                    layout5.PartitionEntry[index1].StartingOffset = layout5.PartitionEntry[index1 - 1].StartingOffset + layout5.PartitionEntry[index1 - 1].PartitionLength;
                  layout5.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index4].Gpt;
                  ++index1;
                  ++num;
                }
              }
            }
            layout5.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout5.PartitionCount = index1;
            layout5.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout5.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            diskIo.DiskSetDriveLayout5Ex(layout5);
            break;
          // Six source entries handled the same way.
          case 6:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_6EX layout6 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_6EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index5 = 0; index5 < srcDriveLayout.PartitionEntry.Length; ++index5)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index5].Gpt.PartitionType));
              if (fileSystemIndex >= index5)
              {
                if (!deviceType.Equals(1L) && srcDriveLayout.PartitionEntry[index5].Gpt.PartitionType == Constants.PARTITION_MSR_GUID)
                  return;
                if (srcDriveLayout.PartitionEntry[index5].Gpt.PartitionType == Constants.PARTITION_MSR_GUID || srcDriveLayout.PartitionEntry[index5].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index5].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID)
                {
                  if (fileSystemIndex == index5)
                  {
                    // The shrink branch does not depend on targetSize at all.
                    if (this.shrinkUsed)
                      layout6.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
                    else
                      layout6.PartitionEntry[index1].PartitionLength = targetSize - srcDriveLayout.PartitionEntry[index5 - 1].PartitionLength - gptRemaining;
                  }
                  else
                    layout6.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index5].PartitionLength;
                  layout6.PartitionEntry[index1].PartitionNumber = num;
                  layout6.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index5].PartitionStyle;
                  layout6.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index5].RewritePartition;
                  if (index1 == 0)
                    layout6.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                  else
                    layout6.PartitionEntry[index1].StartingOffset = layout6.PartitionEntry[index1 - 1].StartingOffset + layout6.PartitionEntry[index1 - 1].PartitionLength;
                  layout6.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index5].Gpt;
                  ++index1;
                  ++num;
                }
              }
            }
            layout6.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout6.PartitionCount = index1;
            layout6.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout6.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            diskIo.DiskSetDriveLayout6Ex(layout6);
            break;
          // Seven source entries handled the same way.
          case 7:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_7EX layout7 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_7EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index6 = 0; index6 < srcDriveLayout.PartitionEntry.Length; ++index6)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index6].Gpt.PartitionType));
              if (fileSystemIndex >= index6)
              {
                if (!deviceType.Equals(1L) && srcDriveLayout.PartitionEntry[index6].Gpt.PartitionType == Constants.PARTITION_MSR_GUID)
                  return;
                if (srcDriveLayout.PartitionEntry[index6].Gpt.PartitionType == Constants.PARTITION_MSR_GUID || srcDriveLayout.PartitionEntry[index6].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index6].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID)
                {
                  if (fileSystemIndex == index6)
                  {
                    // Shrink sizing, as in every case.
                    if (this.shrinkUsed)
                      layout7.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
                    else
                      layout7.PartitionEntry[index1].PartitionLength = targetSize - srcDriveLayout.PartitionEntry[index6 - 1].PartitionLength - gptRemaining;
                  }
                  else
                    layout7.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index6].PartitionLength;
                  layout7.PartitionEntry[index1].PartitionNumber = num;
                  layout7.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index6].PartitionStyle;
                  layout7.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index6].RewritePartition;
                  if (index1 == 0)
                    layout7.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                  else
                    layout7.PartitionEntry[index1].StartingOffset = layout7.PartitionEntry[index1 - 1].StartingOffset + layout7.PartitionEntry[index1 - 1].PartitionLength;
                  layout7.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index6].Gpt;
                  ++index1;
                  ++num;
                }
              }
            }
            layout7.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout7.PartitionCount = index1;
            layout7.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout7.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            diskIo.DiskSetDriveLayout7Ex(layout7);
            break;
          // Eight source entries handled the same way.
          case 8:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_8EX layout8 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_8EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index7 = 0; index7 < srcDriveLayout.PartitionEntry.Length; ++index7)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index7].Gpt.PartitionType));
              if (fileSystemIndex >= index7)
              {
                if (!deviceType.Equals(1L) && srcDriveLayout.PartitionEntry[index7].Gpt.PartitionType == Constants.PARTITION_MSR_GUID)
                  return;
                if (srcDriveLayout.PartitionEntry[index7].Gpt.PartitionType == Constants.PARTITION_MSR_GUID || srcDriveLayout.PartitionEntry[index7].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index7].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID)
                {
                  if (fileSystemIndex == index7)
                  {
                    // Shrink sizing, as in every case.
                    if (this.shrinkUsed)
                      layout8.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
                    else
                      layout8.PartitionEntry[index1].PartitionLength = targetSize - srcDriveLayout.PartitionEntry[index7 - 1].PartitionLength - gptRemaining;
                  }
                  else
                    layout8.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index7].PartitionLength;
                  layout8.PartitionEntry[index1].PartitionNumber = num;
                  layout8.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index7].PartitionStyle;
                  layout8.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index7].RewritePartition;
                  if (index1 == 0)
                    layout8.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                  else
                    layout8.PartitionEntry[index1].StartingOffset = layout8.PartitionEntry[index1 - 1].StartingOffset + layout8.PartitionEntry[index1 - 1].PartitionLength;
                  layout8.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index7].Gpt;
                  ++index1;
                  ++num;
                }
              }
            }
            layout8.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout8.PartitionCount = index1;
            layout8.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout8.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            diskIo.DiskSetDriveLayout8Ex(layout8);
            break;
          // Nine source entries handled the same way.
          case 9:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_9EX layout9 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_9EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index8 = 0; index8 < srcDriveLayout.PartitionEntry.Length; ++index8)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index8].Gpt.PartitionType));
              if (fileSystemIndex >= index8)
              {
                if (!deviceType.Equals(1L) && srcDriveLayout.PartitionEntry[index8].Gpt.PartitionType == Constants.PARTITION_MSR_GUID)
                  return;
                if (srcDriveLayout.PartitionEntry[index8].Gpt.PartitionType == Constants.PARTITION_MSR_GUID || srcDriveLayout.PartitionEntry[index8].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index8].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID)
                {
                  if (fileSystemIndex == index8)
                  {
                    // Shrink sizing, as in every case.
                    if (this.shrinkUsed)
                      layout9.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
                    else
                      layout9.PartitionEntry[index1].PartitionLength = targetSize - srcDriveLayout.PartitionEntry[index8 - 1].PartitionLength - gptRemaining;
                  }
                  else
                    layout9.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index8].PartitionLength;
                  layout9.PartitionEntry[index1].PartitionNumber = num;
                  layout9.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index8].PartitionStyle;
                  layout9.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index8].RewritePartition;
                  if (index1 == 0)
                    layout9.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                  else
                    layout9.PartitionEntry[index1].StartingOffset = layout9.PartitionEntry[index1 - 1].StartingOffset + layout9.PartitionEntry[index1 - 1].PartitionLength;
                  layout9.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index8].Gpt;
                  ++index1;
                  ++num;
                }
              }
            }
            layout9.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout9.PartitionCount = index1;
            layout9.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout9.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            diskIo.DiskSetDriveLayout9Ex(layout9);
            break;
          // Two entries, one entry, or ten and more end up here.
          default:
            // Two slots only, so at most two kept entries fit.
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX layout = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[2]
            };
            for (int index9 = 0; index9 < srcDriveLayout.PartitionEntry.Length; ++index9)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index9].Gpt.PartitionType));
              // This default drops MSR and copies the OS entry at its source length, unlike the
              // numbered cases above.
              if (fileSystemIndex >= index9 && (srcDriveLayout.PartitionEntry[index9].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index9].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                // No resize in the default branch: the source length is kept even for the OS
                // entry.
                layout.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index9].PartitionLength;
                layout.PartitionEntry[index1].PartitionNumber = num;
                layout.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index9].PartitionStyle;
                layout.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index9].RewritePartition;
                if (index1 == 0)
                  layout.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout.PartitionEntry[index1].StartingOffset = layout.PartitionEntry[index1 - 1].StartingOffset + layout.PartitionEntry[index1 - 1].PartitionLength;
                // Kept lengths are added to resizeOffset, which this path does not reset first.
                this.resizeOffset += layout.PartitionEntry[index1].PartitionLength;
                layout.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index9].Gpt;
                ++index1;
                ++num;
              }
            }
            layout.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout.PartitionCount = index1;
            layout.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            diskIo.DiskSetDriveLayoutEx(layout);
            break;
        }
      }
    }

    /// <summary>
    /// Rebuilds a partition table on the target from a saved ImageHeader instead of a live source
    /// disk. It reads the C: shrink size from the header's volumes, writes an MBR table itself, or
    /// sends GPT to one of two builders. The return value follows the same rules as
    /// createPartition.
    /// </summary>
    public bool recoveryPartition(
      ImageHeader _source,
      DiskInfo _target,
      bool cloneBigToSmall,
      bool justCloneOS,
      bool isNeededResize,
      long targetSize)
    {
      // The target physical drive is opened read/write by its disk number.
      string lpFileName = string.Format("\\\\.\\PhysicalDrive{0}", _target.diskItem.diskValue);
      SafeFileHandle file = CysariaUtils.CreateFile(lpFileName, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
      if (file.IsInvalid)
      {
        int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
        Console.WriteLine("!! Invalid {0}; Error ({1}): {2}", lpFileName, lastWin32Error, new Win32Exception(lastWin32Error).Message);
        Console.WriteLine();
        return false;
      }
      // The header stores the index as a long; the cast assumes it fits in an int, which holds for
      // values that came from getFileSystemIndex.
      int fileSystemIndex = (int) _source.fileSystemIndex;
      // Shared shrink state is reset before use, exactly as createPartition does.
      this.sourceOSSpaceShrinked = 0UL;
      this.shrinkUsed = false;
      // The header's volume list is the source's list as captured at backup time.
      for (int index = 0; index < _source.mountDevices.Count; ++index)
      {
        // char.Parse needs exactly one character once colons are removed; "C:" passes, while an
        // empty or longer name throws out of this method.
        if (char.Parse(_source.mountDevices[index].volumeName.Replace(":", "")) == 'C')
        {
          this.sourceOSSpaceShrinked = _source.mountDevices[index].volumeSizeShrinked;
          if (this.sourceOSSpaceShrinked > 0UL)
            this.shrinkUsed = true;
        }
      }
      // The wrapper owns the target handle and closes it when this block ends.
      using (DiskDeviceWrapper diskDeviceWrapper = new DiskDeviceWrapper(file, true))
      {
        DeviceIOControlLib.Objects.Disk.CREATE_DISK createDisk = new DeviceIOControlLib.Objects.Disk.CREATE_DISK();
        // 0 means MBR as written by backupPartitionToImage; every other value is handled as GPT.
        if (_source.partitionStyle == 0L)
        {
          createDisk.PartitionStyle = PartitionStyle.Mbr;
          // The same fixed MBR signature as createPartition; the saved disk-wide MBR data is
          // written with the layout below.
          createDisk.Mbr.Signature = 2763354880U;
        }
        else
        {
          createDisk.PartitionStyle = PartitionStyle.Gpt;
          // GPT targets reuse the saved DiskId and MaxPartitionCount.
          createDisk.Gpt.DiskId = _source.gptPartition.DriveLayoutInformaiton.Gpt.DiskId;
          createDisk.Gpt.MaxPartitionCount = _source.gptPartition.DriveLayoutInformaiton.Gpt.MaxPartitionCount;
        }
        // As in createPartition, only the properties refresh that follows reports failure.
        diskDeviceWrapper.DiskCreateDisk(createDisk);
        // The OS rereads the empty table here; failure returns false with the target already
        // reinitialized.
        if (!diskDeviceWrapper.DiskUpdateProperties())
        {
          int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
          Console.WriteLine("!! Invalid {0}; Error ({1}): {2}", lpFileName, lastWin32Error, new Win32Exception(lastWin32Error).Message);
          Console.WriteLine();
          return false;
        }
        // Next free slot in the rebuilt MBR table.
        int index1 = 0;
        // Holds the OS partition length whenever one is computed, which is then also copied to the
        // target's ResizeLength.
        long resizedLength = 0;
        // MBR images are rebuilt right here. For GPT, an image with device type 1 cloned big to
        // small with justCloneOS or isNeededResize goes to the MSR-keeping builder; every other
        // GPT image goes to DiskGptDriveLayoutForRecovery.
        if (_source.partitionStyle == 0L)
        {
          // The saved four-entry MBR layout from the header.
          DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX mbrPartition = _source.mbrPartition;
          // New four-entry table with as many slots as the saved one.
          DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX info = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX()
          {
            PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[mbrPartition.PartitionEntry.Length]
          };
          // Saved entries are visited in their stored order.
          for (int index2 = 0; index2 < mbrPartition.PartitionEntry.Length; ++index2)
          {
            Console.WriteLine(string.Format("Type = {0}", mbrPartition.PartitionEntry[index2].Mbr.PartitionType));
            // Unused slots (type 0) are skipped, and with cloneBigToSmall only entries up to the
            // OS index are kept.
            if (mbrPartition.PartitionEntry[index2].Mbr.PartitionType != 0 && (!cloneBigToSmall || fileSystemIndex >= index2))
            {
              // Style is set explicitly on each rebuilt MBR entry.
              info.PartitionEntry[index1].PartitionStyle = PartitionStyle.Mbr;
              // Starts are always taken from the image; only lengths change.
              info.PartitionEntry[index1].StartingOffset = mbrPartition.PartitionEntry[index2].StartingOffset;
              // When cloning big to small, entries before the OS index keep their length, and the
              // OS entry is always resized.
              if (cloneBigToSmall)
              {
                // Entries before the OS partition keep their saved length.
                if (fileSystemIndex > index2)
                {
                  info.PartitionEntry[index1].PartitionLength = mbrPartition.PartitionEntry[index2].PartitionLength;
                }
                else
                {
                  // The filter above guarantees index2 equals fileSystemIndex here, so only
                  // shrinkUsed decides between the two sizings.
                  if (this.shrinkUsed && fileSystemIndex == index2)
                  {
                    // Shrunk size plus the 512 MiB margin. Example: 64424509440 + 536870912 =
                    // 64961380352 bytes.
                    resizedLength = (long) this.sourceOSSpaceShrinked + mbrRemaining;
                    info.PartitionEntry[index1].PartitionLength = resizedLength;
                    _target.ResizeLength = resizedLength;
                  }
                  else
                  {
                    // Without a shrink, the OS entry fills the target minus the saved entry before
                    // it and 512 MiB; fileSystemIndex 0 would read entry −1 and throw.
                    resizedLength = _target.physicalDisk.Size - mbrPartition.PartitionEntry[index2 - 1].PartitionLength - mbrRemaining;
                    info.PartitionEntry[index1].PartitionLength = resizedLength;
                    _target.ResizeLength = resizedLength;
                  }
                }
              }
              else if (this.shrinkUsed && fileSystemIndex == index2)
              {
                // Without big-to-small, only a recorded shrink changes the OS entry, again adding
                // 512 MiB.
                resizedLength = (long) this.sourceOSSpaceShrinked + mbrRemaining;
                info.PartitionEntry[index1].PartitionLength = resizedLength;
                _target.ResizeLength = resizedLength;
              }
              else
              {
                // Every other entry, and the OS entry when no shrink was recorded, keeps its saved
                // length.
                info.PartitionEntry[index1].PartitionLength = mbrPartition.PartitionEntry[index2].PartitionLength;
              }
              // Renumbered from 1 over the kept entries.
              info.PartitionEntry[index1].PartitionNumber = index1 + 1;
              // Each kept entry is flagged for rewriting.
              info.PartitionEntry[index1].RewritePartition = true;
              info.PartitionEntry[index1].Mbr.PartitionType = mbrPartition.PartitionEntry[index2].Mbr.PartitionType;
              info.PartitionEntry[index1].Mbr.BootIndicator = mbrPartition.PartitionEntry[index2].Mbr.BootIndicator;
              info.PartitionEntry[index1].Mbr.RecognizedPartition = mbrPartition.PartitionEntry[index2].Mbr.RecognizedPartition;
              info.PartitionEntry[index1].Mbr.HiddenSectors = mbrPartition.PartitionEntry[index2].Mbr.HiddenSectors;
              ++index1;
            }
          }
          info.PartitionStyle = mbrPartition.PartitionStyle;
          // Count of kept entries only.
          info.PartitionCount = index1;
          // Disk-wide MBR data from the image, signature included.
          info.DriveLayoutInformaiton.Mbr = mbrPartition.DriveLayoutInformaiton.Mbr;
          // Writes the rebuilt MBR table; the call's result is not checked here.
          diskDeviceWrapper.DiskSetDriveLayout4Ex(info);
        }
        else if (cloneBigToSmall && _source.deviceType.Equals(1L) && (justCloneOS || isNeededResize))
          this.DiskGptDriveLayout(_source.gptPartition, diskDeviceWrapper, _source.deviceType, cloneBigToSmall, justCloneOS, isNeededResize, fileSystemIndex, targetSize);
        else
          this.DiskGptDriveLayoutForRecovery(_source.gptPartition, diskDeviceWrapper, cloneBigToSmall, justCloneOS, isNeededResize, fileSystemIndex, targetSize);
        // Second refresh so Windows sees the new partitions; failure returns false.
        if (!diskDeviceWrapper.DiskUpdateProperties())
        {
          int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
          Console.WriteLine("!! Invalid {0}; Error ({1}): {2}", lpFileName, lastWin32Error, new Win32Exception(lastWin32Error).Message);
          Console.WriteLine();
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// GPT builder for images. In resize mode it keeps EFI system and basic-data entries up to the
    /// OS index and always resizes the OS entry. In copy mode it keeps every entry, and with a
    /// recorded shrink it shortens the OS entry while leaving later entries at their source
    /// spacing.
    /// </summary>
    private void DiskGptDriveLayoutForRecovery(
      DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX srcDriveLayout,
      DiskDeviceWrapper diskIo,
      bool cloneBigToSmall,
      bool justCloneOS,
      bool isNeededResize,
      int fileSystemIndex,
      long targetSize)
    {
      int length = srcDriveLayout.PartitionEntry.Length;
      int index1 = 0;
      int num = 1;
      // Same grouping as the other builders: (cloneBigToSmall && justCloneOS) || isNeededResize
      // selects resize mode.
      if (cloneBigToSmall & justCloneOS || isNeededResize)
      {
        // Counts 3 to 9 have their own cases; two entries go to default, which does not resize.
        switch (length)
        {
          // Three entries, such as EFI, MSR and C:: EFI and C: are kept in resize mode.
          case 3:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_3EX layout3 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_3EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              // MSR and other types are dropped, as are entries after the OS index.
              if (fileSystemIndex >= index && (srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                // The OS entry is always resized here, whether or not isNeededResize is set.
                if (fileSystemIndex == index)
                {
                  // A recorded shrink gives the shrunk size plus 512 MiB; otherwise targetSize
                  // minus the preceding source entry and 512 MiB.
                  if (this.shrinkUsed)
                    layout3.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
                  else
                    layout3.PartitionEntry[index1].PartitionLength = targetSize - srcDriveLayout.PartitionEntry[index - 1].PartitionLength - gptRemaining;
                }
                else
                  layout3.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
                layout3.PartitionEntry[index1].PartitionNumber = num;
                layout3.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
                layout3.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
                // Kept entries are packed back to back from source entry 0's start.
                if (index1 == 0)
                  layout3.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout3.PartitionEntry[index1].StartingOffset = layout3.PartitionEntry[index1 - 1].StartingOffset + layout3.PartitionEntry[index1 - 1].PartitionLength;
                layout3.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
                ++index1;
                ++num;
              }
            }
            layout3.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout3.PartitionCount = index1;
            layout3.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout3.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            // Three-entry form written.
            diskIo.DiskSetDriveLayout3Ex(layout3);
            break;
          // Four entries, such as EFI, MSR, C: and recovery: EFI and C: are kept.
          case 4:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX layout4 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              if (fileSystemIndex >= index && (srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                if (fileSystemIndex == index)
                {
                  // Same sizing as the three-entry case.
                  if (this.shrinkUsed)
                    layout4.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
                  else
                    layout4.PartitionEntry[index1].PartitionLength = targetSize - srcDriveLayout.PartitionEntry[index - 1].PartitionLength - gptRemaining;
                }
                else
                  layout4.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
                layout4.PartitionEntry[index1].PartitionNumber = num;
                layout4.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
                layout4.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
                if (index1 == 0)
                  layout4.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout4.PartitionEntry[index1].StartingOffset = layout4.PartitionEntry[index1 - 1].StartingOffset + layout4.PartitionEntry[index1 - 1].PartitionLength;
                layout4.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
                ++index1;
                ++num;
              }
            }
            layout4.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout4.PartitionCount = index1;
            layout4.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout4.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            diskIo.DiskSetDriveLayout4Ex(layout4);
            break;
          // Five entries handled like four.
          case 5:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_5EX layout5 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_5EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              if (fileSystemIndex >= index && (srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                if (fileSystemIndex == index)
                {
                  // Same sizing rule.
                  if (this.shrinkUsed)
                    layout5.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
                  else
                    layout5.PartitionEntry[index1].PartitionLength = targetSize - srcDriveLayout.PartitionEntry[index - 1].PartitionLength - gptRemaining;
                }
                else
                  layout5.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
                layout5.PartitionEntry[index1].PartitionNumber = num;
                layout5.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
                layout5.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
                if (index1 == 0)
                  layout5.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout5.PartitionEntry[index1].StartingOffset = layout5.PartitionEntry[index1 - 1].StartingOffset + layout5.PartitionEntry[index1 - 1].PartitionLength;
                layout5.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
                ++index1;
                ++num;
              }
            }
            layout5.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout5.PartitionCount = index1;
            layout5.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout5.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            diskIo.DiskSetDriveLayout5Ex(layout5);
            break;
          // Six entries handled the same way.
          case 6:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_6EX layout6 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_6EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              if (fileSystemIndex >= index && (srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                if (fileSystemIndex == index)
                {
                  // Same sizing rule.
                  if (this.shrinkUsed)
                    layout6.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
                  else
                    layout6.PartitionEntry[index1].PartitionLength = targetSize - srcDriveLayout.PartitionEntry[index - 1].PartitionLength - gptRemaining;
                }
                else
                  layout6.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
                layout6.PartitionEntry[index1].PartitionNumber = num;
                layout6.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
                layout6.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
                if (index1 == 0)
                  layout6.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout6.PartitionEntry[index1].StartingOffset = layout6.PartitionEntry[index1 - 1].StartingOffset + layout6.PartitionEntry[index1 - 1].PartitionLength;
                layout6.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
                ++index1;
                ++num;
              }
            }
            layout6.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout6.PartitionCount = index1;
            layout6.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout6.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            diskIo.DiskSetDriveLayout6Ex(layout6);
            break;
          // Seven entries handled the same way.
          case 7:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_7EX layout7 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_7EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              if (fileSystemIndex >= index && (srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                if (fileSystemIndex == index)
                {
                  // Same sizing rule.
                  if (this.shrinkUsed)
                    layout7.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
                  else
                    layout7.PartitionEntry[index1].PartitionLength = targetSize - srcDriveLayout.PartitionEntry[index - 1].PartitionLength - gptRemaining;
                }
                else
                  layout7.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
                layout7.PartitionEntry[index1].PartitionNumber = num;
                layout7.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
                layout7.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
                if (index1 == 0)
                  layout7.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout7.PartitionEntry[index1].StartingOffset = layout7.PartitionEntry[index1 - 1].StartingOffset + layout7.PartitionEntry[index1 - 1].PartitionLength;
                layout7.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
                ++index1;
                ++num;
              }
            }
            layout7.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout7.PartitionCount = index1;
            layout7.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout7.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            diskIo.DiskSetDriveLayout7Ex(layout7);
            break;
          // Eight entries handled the same way.
          case 8:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_8EX layout8 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_8EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              if (fileSystemIndex >= index && (srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                if (fileSystemIndex == index)
                {
                  // Same sizing rule.
                  if (this.shrinkUsed)
                    layout8.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
                  else
                    layout8.PartitionEntry[index1].PartitionLength = targetSize - srcDriveLayout.PartitionEntry[index - 1].PartitionLength - gptRemaining;
                }
                else
                  layout8.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
                layout8.PartitionEntry[index1].PartitionNumber = num;
                layout8.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
                layout8.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
                if (index1 == 0)
                  layout8.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout8.PartitionEntry[index1].StartingOffset = layout8.PartitionEntry[index1 - 1].StartingOffset + layout8.PartitionEntry[index1 - 1].PartitionLength;
                layout8.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
                ++index1;
                ++num;
              }
            }
            layout8.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout8.PartitionCount = index1;
            layout8.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout8.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            diskIo.DiskSetDriveLayout8Ex(layout8);
            break;
          // Nine entries handled the same way.
          case 9:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_9EX layout9 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_9EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              if (fileSystemIndex >= index && (srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                if (fileSystemIndex == index)
                {
                  // Same sizing rule.
                  if (this.shrinkUsed)
                    layout9.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
                  else
                    layout9.PartitionEntry[index1].PartitionLength = targetSize - srcDriveLayout.PartitionEntry[index - 1].PartitionLength - gptRemaining;
                }
                else
                  layout9.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
                layout9.PartitionEntry[index1].PartitionNumber = num;
                layout9.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
                layout9.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
                if (index1 == 0)
                  layout9.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout9.PartitionEntry[index1].StartingOffset = layout9.PartitionEntry[index1 - 1].StartingOffset + layout9.PartitionEntry[index1 - 1].PartitionLength;
                layout9.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
                ++index1;
                ++num;
              }
            }
            layout9.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout9.PartitionCount = index1;
            layout9.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout9.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            diskIo.DiskSetDriveLayout9Ex(layout9);
            break;
          // One, two, or ten and more entries.
          default:
            // Two slots only, so no more than two entries may pass the filter.
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX layout = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[2]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              // Same filter, but no resize: the OS entry keeps its source length.
              if (fileSystemIndex >= index && (srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID || srcDriveLayout.PartitionEntry[index].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID))
              {
                layout.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
                layout.PartitionEntry[index1].PartitionNumber = num;
                layout.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
                layout.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
                if (index1 == 0)
                  layout.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
                else
                  layout.PartitionEntry[index1].StartingOffset = layout.PartitionEntry[index1 - 1].StartingOffset + layout.PartitionEntry[index1 - 1].PartitionLength;
                // Kept lengths are added to resizeOffset.
                this.resizeOffset += layout.PartitionEntry[index1].PartitionLength;
                layout.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
                ++index1;
                ++num;
              }
            }
            layout.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout.PartitionCount = index1;
            layout.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // UsableLength is targetSize.
            layout.DriveLayoutInformaiton.Gpt.UsableLength = targetSize;
            diskIo.DiskSetDriveLayoutEx(layout);
            break;
        }
      }
      else
      {
        // Copy mode: every entry is kept, and the source UsableLength stays.
        switch (length)
        {
          // Three entries copied, with the OS entry shortened if a shrink was recorded.
          case 3:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_3EX layout3 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_3EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              // Only the OS entry, and only with a recorded shrink, gets the shrunk size plus 512
              // MiB; every other entry keeps its length.
              if (this.shrinkUsed && fileSystemIndex == index)
                layout3.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
              else
                layout3.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout3.PartitionEntry[index1].PartitionNumber = num;
              layout3.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout3.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              // Entries after the OS partition are placed using the previous source entry's length
              // rather than its new length, so they keep their source spacing and free space is
              // left after a shrunk OS partition. Example: C: at 122683392 shrunk from 200 GiB to
              // 60.5 GiB puts the next entry at 122683392 + 214748364800.
              if (index1 == 0)
                layout3.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else if (this.shrinkUsed && fileSystemIndex < index)
                layout3.PartitionEntry[index1].StartingOffset = layout3.PartitionEntry[index1 - 1].StartingOffset + srcDriveLayout.PartitionEntry[index - 1].PartitionLength;
              else
                layout3.PartitionEntry[index1].StartingOffset = layout3.PartitionEntry[index1 - 1].StartingOffset + layout3.PartitionEntry[index1 - 1].PartitionLength;
              // GPT identity fields are copied per entry.
              layout3.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout3.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout3.PartitionCount = index1;
            // Disk-wide GPT data, UsableLength included, comes from the source unchanged.
            layout3.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Three-entry form written.
            diskIo.DiskSetDriveLayout3Ex(layout3);
            break;
          // Four entries copied, with the same shrink and offset rules.
          case 4:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX layout4 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_4EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              // Shrink sizing applies to the OS entry only.
              if (this.shrinkUsed && fileSystemIndex == index)
                layout4.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
              else
                layout4.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout4.PartitionEntry[index1].PartitionNumber = num;
              layout4.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout4.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              // After the OS index, offsets follow the source lengths, leaving the shrunk space
              // free.
              if (index1 == 0)
                layout4.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else if (this.shrinkUsed && fileSystemIndex < index)
                layout4.PartitionEntry[index1].StartingOffset = layout4.PartitionEntry[index1 - 1].StartingOffset + srcDriveLayout.PartitionEntry[index - 1].PartitionLength;
              else
                layout4.PartitionEntry[index1].StartingOffset = layout4.PartitionEntry[index1 - 1].StartingOffset + layout4.PartitionEntry[index1 - 1].PartitionLength;
              layout4.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout4.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout4.PartitionCount = index1;
            layout4.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Four-entry form written.
            diskIo.DiskSetDriveLayout4Ex(layout4);
            break;
          // Five entries copied with the same rules.
          case 5:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_5EX layout5 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_5EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              // Shrink sizing applies to the OS entry only.
              if (this.shrinkUsed && fileSystemIndex == index)
                layout5.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
              else
                layout5.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout5.PartitionEntry[index1].PartitionNumber = num;
              layout5.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout5.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              // Same offset rule after the OS index.
              if (index1 == 0)
                layout5.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else if (this.shrinkUsed && fileSystemIndex < index)
                layout5.PartitionEntry[index1].StartingOffset = layout5.PartitionEntry[index1 - 1].StartingOffset + srcDriveLayout.PartitionEntry[index - 1].PartitionLength;
              else
                layout5.PartitionEntry[index1].StartingOffset = layout5.PartitionEntry[index1 - 1].StartingOffset + layout5.PartitionEntry[index1 - 1].PartitionLength;
              layout5.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout5.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout5.PartitionCount = index1;
            layout5.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Five-entry form written.
            diskIo.DiskSetDriveLayout5Ex(layout5);
            break;
          // Six entries copied with the same rules.
          case 6:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_6EX layout6 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_6EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              // Shrink sizing applies to the OS entry only.
              if (this.shrinkUsed && fileSystemIndex == index)
                layout6.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
              else
                layout6.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout6.PartitionEntry[index1].PartitionNumber = num;
              layout6.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout6.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              // Same offset rule after the OS index.
              if (index1 == 0)
                layout6.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else if (this.shrinkUsed && fileSystemIndex < index)
                layout6.PartitionEntry[index1].StartingOffset = layout6.PartitionEntry[index1 - 1].StartingOffset + srcDriveLayout.PartitionEntry[index - 1].PartitionLength;
              else
                layout6.PartitionEntry[index1].StartingOffset = layout6.PartitionEntry[index1 - 1].StartingOffset + layout6.PartitionEntry[index1 - 1].PartitionLength;
              layout6.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout6.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout6.PartitionCount = index1;
            layout6.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Six-entry form written.
            diskIo.DiskSetDriveLayout6Ex(layout6);
            break;
          // Seven entries copied with the same rules.
          case 7:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_7EX layout7 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_7EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              // Shrink sizing applies to the OS entry only.
              if (this.shrinkUsed && fileSystemIndex == index)
                layout7.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
              else
                layout7.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout7.PartitionEntry[index1].PartitionNumber = num;
              layout7.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout7.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              // Same offset rule after the OS index.
              if (index1 == 0)
                layout7.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else if (this.shrinkUsed && fileSystemIndex < index)
                layout7.PartitionEntry[index1].StartingOffset = layout7.PartitionEntry[index1 - 1].StartingOffset + srcDriveLayout.PartitionEntry[index - 1].PartitionLength;
              else
                layout7.PartitionEntry[index1].StartingOffset = layout7.PartitionEntry[index1 - 1].StartingOffset + layout7.PartitionEntry[index1 - 1].PartitionLength;
              layout7.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout7.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout7.PartitionCount = index1;
            layout7.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Seven-entry form written.
            diskIo.DiskSetDriveLayout7Ex(layout7);
            break;
          // Eight entries copied with the same rules.
          case 8:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_8EX layout8 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_8EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              // Shrink sizing applies to the OS entry only.
              if (this.shrinkUsed && fileSystemIndex == index)
                layout8.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
              else
                layout8.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout8.PartitionEntry[index1].PartitionNumber = num;
              layout8.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout8.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              // Same offset rule after the OS index.
              if (index1 == 0)
                layout8.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else if (this.shrinkUsed && fileSystemIndex < index)
                layout8.PartitionEntry[index1].StartingOffset = layout8.PartitionEntry[index1 - 1].StartingOffset + srcDriveLayout.PartitionEntry[index - 1].PartitionLength;
              else
                layout8.PartitionEntry[index1].StartingOffset = layout8.PartitionEntry[index1 - 1].StartingOffset + layout8.PartitionEntry[index1 - 1].PartitionLength;
              layout8.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout8.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout8.PartitionCount = index1;
            layout8.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Eight-entry form written.
            diskIo.DiskSetDriveLayout8Ex(layout8);
            break;
          // Nine entries copied with the same rules.
          case 9:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_9EX layout9 = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_9EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              // Shrink sizing applies to the OS entry only.
              if (this.shrinkUsed && fileSystemIndex == index)
                layout9.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
              else
                layout9.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout9.PartitionEntry[index1].PartitionNumber = num;
              layout9.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout9.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              // Same offset rule after the OS index.
              if (index1 == 0)
                layout9.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else if (this.shrinkUsed && fileSystemIndex < index)
                layout9.PartitionEntry[index1].StartingOffset = layout9.PartitionEntry[index1 - 1].StartingOffset + srcDriveLayout.PartitionEntry[index - 1].PartitionLength;
              else
                layout9.PartitionEntry[index1].StartingOffset = layout9.PartitionEntry[index1 - 1].StartingOffset + layout9.PartitionEntry[index1 - 1].PartitionLength;
              layout9.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout9.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout9.PartitionCount = index1;
            layout9.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // Nine-entry form written.
            diskIo.DiskSetDriveLayout9Ex(layout9);
            break;
          // Any other count, copied through the general struct sized to the source count.
          default:
            DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX layout = new DeviceIOControlLib.Objects.Disk.DRIVE_LAYOUT_INFORMATION_EX()
            {
              PartitionEntry = new DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX[srcDriveLayout.PartitionEntry.Length]
            };
            for (int index = 0; index < srcDriveLayout.PartitionEntry.Length; ++index)
            {
              Console.WriteLine(string.Format("Type = {0}", srcDriveLayout.PartitionEntry[index].Gpt.PartitionType));
              // Shrink sizing applies to the OS entry as in the numbered cases.
              if (this.shrinkUsed && fileSystemIndex == index)
                layout.PartitionEntry[index1].PartitionLength = (long) this.sourceOSSpaceShrinked + gptRemaining;
              else
                layout.PartitionEntry[index1].PartitionLength = srcDriveLayout.PartitionEntry[index].PartitionLength;
              layout.PartitionEntry[index1].PartitionNumber = num;
              layout.PartitionEntry[index1].PartitionStyle = srcDriveLayout.PartitionEntry[index].PartitionStyle;
              layout.PartitionEntry[index1].RewritePartition = srcDriveLayout.PartitionEntry[index].RewritePartition;
              // Here every entry starts right after the previous new entry, so entries after a
              // shrunk OS partition move up instead of keeping source spacing.
              if (index1 == 0)
                layout.PartitionEntry[index1].StartingOffset = srcDriveLayout.PartitionEntry[0].StartingOffset;
              else
                layout.PartitionEntry[index1].StartingOffset = layout.PartitionEntry[index1 - 1].StartingOffset + layout.PartitionEntry[index1 - 1].PartitionLength;
              layout.PartitionEntry[index1].Gpt = srcDriveLayout.PartitionEntry[index].Gpt;
              ++index1;
              ++num;
            }
            layout.PartitionStyle = srcDriveLayout.PartitionStyle;
            layout.PartitionCount = index1;
            layout.DriveLayoutInformaiton.Gpt = srcDriveLayout.DriveLayoutInformaiton.Gpt;
            // General-form write of all entries.
            diskIo.DiskSetDriveLayoutEx(layout);
            break;
        }
      }
    }

    /// <summary>
    /// Counts the allocated clusters on a lettered volume by reading its allocation bitmap from
    /// cluster 0. The result is a cluster count, not bytes, and 0 when the volume cannot be opened.
    /// </summary>
    public long GetAllocatedSpace(char volumeLetter)
    {
      // Example: 'C' gives \\.\C:, the volume device rather than its root folder.
      string lpFileName = string.Format("\\\\.\\{0}:", volumeLetter);
      Console.WriteLine("## Exmaple on {0} ##", lpFileName);
      SafeFileHandle file = CysariaUtils.CreateFile(lpFileName, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
      if (file.IsInvalid)
      {
        int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
        Console.WriteLine("!! Invalid {0}; Error ({1}): {2}", lpFileName, lastWin32Error, new Win32Exception(lastWin32Error).Message);
        Console.WriteLine();
        // 0 is also what a volume with nothing allocated would return, so callers cannot tell the
        // two apart by the value.
        return 0;
      }
      // An int counter covers up to 2147483647 clusters.
      int allocatedClusters = 0;
      int freeClusters = 0;
      // The using block closes the volume handle, since the wrapper below is told not to own it.
      using (file)
      {
        VOLUME_BITMAP_BUFFER volumeBitmapBuffer;
        // false leaves the handle with this method; the bitmap is requested starting at cluster 0
        // so the whole volume is covered.
        using (FilesystemDeviceWrapper filesystemDeviceWrapper = new FilesystemDeviceWrapper(file, false))
          volumeBitmapBuffer = filesystemDeviceWrapper.FileSystemGetVolumeBitmap(0UL);
        // Each bitmap element stands for one cluster of the volume.
        Console.WriteLine("Bitmap: {0:N0} clusters", volumeBitmapBuffer.Buffer.Length);
        // Example: a bitmap of 10 elements with 7 set returns 7.
        for (int index = 0; index < volumeBitmapBuffer.Buffer.Length; ++index)
        {
          if (volumeBitmapBuffer.Buffer[index])
            ++allocatedClusters;
          else
            ++freeClusters;
        }
      }
      // Only allocated clusters are returned; multiply by the cluster size to get bytes.
      return allocatedClusters;
    }

    /// <summary>
    /// Checks an image against its header by computing a CRC-32 over the image's first 512 bytes
    /// and comparing it with imageCrc32. Returns false when the image file is missing or the
    /// checksums differ.
    /// </summary>
    public bool getChecksum(ImageHeader imageHeader, string filePath)
    {
      // Given the header path, the image path is derived: "D:\backup\disk_partition.img" becomes
      // "D:\backup\disk.img", cutting at the last underscore. A path holding "partition" but no
      // underscore makes Substring throw.
      string path = !filePath.Contains("partition") ? filePath : filePath.Substring(0, filePath.LastIndexOf("_")) + ".img";
      // A missing image reads as a failed check rather than an error.
      if (!File.Exists(path))
        return false;
      // Only the first 512 bytes take part; changes further into the image do not affect the
      // result.
      byte[] firstSector = new byte[512];
      // A single Read may return fewer bytes than requested, as for a file shorter than 512 bytes;
      // any unread bytes stay zero and are hashed as zeros.
      using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
        fileStream.Read(firstSector, 0, firstSector.Length);
      // K4os Crc32 is fed the whole buffer at once and Digest returns the 32-bit result.
      Crc32 crc32 = new Crc32();
      crc32.Update(firstSector);
      uint checksum = crc32.Digest();
      // The computed value must equal imageCrc32 from the header for the image to pass.
      return checksum.Equals(imageHeader.imageCrc32);
    }
  }
}
