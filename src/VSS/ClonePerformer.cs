/*
 * Clones one physical disk onto another. The constructor stores the options and starts a
 * timestamped log file. PerformClone has CysariaUtils create or resize the target's partitions,
 * reads the target layout back, then walks the source partition table in order. Each non-empty
 * entry advances targetDriveIndex, which GetMbrOffset, GetGptOffset and ExecuteProcess use to pick
 * the matching target entry. Boot, MSR and recovery entries are copied raw with ClonePartition.
 * Data volumes go through a VSS snapshot whose allocated clusters are copied at the same relative
 * offsets. On MBR disks sector 0 is written last. Progress, failure and completion go out through
 * the four events.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RawDiskLib;
using DiskAccessLibrary.Win32;
using DeviceIOControlLib.Objects;
using DeviceIOControlLib.Objects.Enums;
using DeviceIOControlLib.Objects.FileSystem;
using DeviceIOControlLib.Wrapper;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Management;
using SSDMigrationTool.Models;
using SSDMigrationTool.Helpers;
using GalaSoft.MvvmLight.Ioc;
using Constants = SSDMigrationTool.Models.Constants;

namespace SSDMigrationTool.VSS
{
    /// <summary>
    /// A class that performs the cloning operation.
    /// </summary>
    public class ClonePerformer
    {
        #region Events
        /// <summary>
        /// Raised for every block written while a live volume is copied from its snapshot. It is
        /// invoked without a null check, so a handler must be attached before PerformClone runs.
        /// Otherwise the call throws and the run ends through CloneFailed.
        /// </summary>
        public event ClonedSectorsOfItemHandler ClonedSectorsOfItem;
        /// <summary>
        /// Raised from PerformClone's finally block, and only when HadError is still false. A
        /// cancelled run, an early return after createPartition fails, or a failure caught inside
        /// ExecuteProcess all keep it from firing.
        /// </summary>
        public event FinishedCloneItemHandler CloneFinished;
        /// <summary>
        /// Receives the exception for each failure. It can fire more than once in a run, because
        /// ExecuteProcess reports its own failure and then PerformClone goes on to later
        /// partitions.
        /// </summary>
        public event CloneFailedHandler CloneFailed;
        /// <summary>
        /// Invoked without a null check. The first argument is the 1-based index of the entry in
        /// the source partition table, not a running count, so it skips numbers where empty entries
        /// lie. The second argument is the number of non-empty entries, or srcSystemFileIndex + 1
        /// in the GPT OS-only branch.
        /// </summary>
        public event ClonePartitionCountHandler ClonePartitionCount;
        #endregion

        #region Properties
        /// <summary>
        /// Indicates whether the clone operation is running.
        /// </summary>
        public bool IsRunning;

        /// <summary>
        /// Once set, CloneFinished is not raised at the end of PerformClone.
        /// </summary>
        public bool HadError;

        /// <summary>
        /// Indicates whether the clone operation has been canceled.
        /// </summary>
        public bool HasBeenCanceled;

        /// <summary>
        /// Indicates the total size (in bytes) of the clone operation.
        /// </summary>
        internal long TotalSizeBytes { get; private set; }

        /// <summary>
        /// snapshot 생성 경로
        /// </summary>
        private string SnapshotVolume;
        #endregion

        #region Methods
        /// <summary>
        /// Cancels the clone operation.
        /// </summary>
        public void Cancel ()
        {
            // Only sets the flag. The partition loops check it before each entry and the copy loop
            // checks it before each block. At the end PerformClone turns it into an
            // OperationCanceledException, so the run is reported through CloneFailed.
            HasBeenCanceled = true;
        }

        /// <summary>
        /// Cancels the clone operation asynchronously.
        /// </summary>
        public async Task CancelAsync ()
        {
            // Sets the same flag as Cancel, then waits for the running PerformClone to notice it.
            HasBeenCanceled = true;
            // Polls every 100 ms until PerformClone clears IsRunning. If no run is in progress,
            // this returns at once.
            while (IsRunning)
            {
                await Task.Delay(100);
            }
        }
        #endregion

        #region Handlers
        /// <summary>
        /// In the snapshot copy, totalSectors receives the total allocated bytes of the volume
        /// (clusters times bytes per cluster) and blockSectors receives the value returned by each
        /// ReadBlocks call. PerformClone passes (0, 0) before each volume starts.
        /// </summary>
        public delegate void ClonedSectorsOfItemHandler (
            ulong totalSectors,
            ulong blockSectors);

        /// <summary>
        /// Signature for CloneFinished, raised once after a run with no error.
        /// </summary>
        public delegate void FinishedCloneItemHandler();

        /// <summary>
        /// Signature for CloneFailed, which carries the exception that ended a step.
        /// </summary>
        public delegate void CloneFailedHandler(Exception e);

        /// <summary>
        /// Signature for ClonePartitionCount; see the event above for what current and total hold.
        /// </summary>
        public delegate void ClonePartitionCountHandler(int current, int total);

        #endregion

        #region Fields
        /// <summary>
        /// Used only by ExecuteProcess(int): it sets the number of slices the source cluster count
        /// is cut into and the length of the byte array that holds each slice's result.
        /// </summary>
        private const long ClustersToRead = 100;
        /// <summary>
        /// Index in the source partition table of the system volume, from getFileSystemIndex.
        /// Entries before it are copied raw. The entry at it is taken from a snapshot, and in the
        /// OS-only branches later entries are ignored.
        /// </summary>
        private int srcSystemFileIndex;
        /// <summary>
        /// Passed unchanged to createPartition as the size the target layout should be built for.
        /// </summary>
        public long _targetSize;
        /// <summary>
        /// Counts the non-empty source entries handled so far. The Nth handled source entry is
        /// written into target entry N, so the target layout must list its partitions in the same
        /// order. In the GPT OS-only branch, MSR and recovery entries do not advance it.
        /// </summary>
        private int targetDriveIndex;
        #endregion

        #region Properties
        /// <summary>
        /// Together with _justCloneOS, it selects the OS-only branch in PerformClone. It is also
        /// passed to createPartition.
        /// </summary>
        private bool _cloneBigToSmall;

        private bool _justCloneOS;

        /// <summary>
        /// When true, ExecuteProcess clips each run at the target partition's length and patches
        /// the NTFS boot sector.
        /// </summary>
        private bool _isNeededResize;

        private byte[] ntfsBoot;

        public SSDMigrationTool.Models.DiskInfo SourceDiskInfo
        {
            get { return _sourceDiskInfo; }
            set { _sourceDiskInfo = value; }
        }

        /// <summary>
        /// PerformClone replaces this object's diskLayout with the layout read back after
        /// createPartition, so callers see the new target layout after a run.
        /// </summary>
        public SSDMigrationTool.Models.DiskInfo TargetDiskInfo
        {
            get { return _targetDiskInfo; }
            set { _targetDiskInfo = value; }
        }

        /// <summary>
        /// Set at the start of PerformClone from an exact, case-sensitive comparison of StorageType
        /// with "SSD".
        /// </summary>
        private bool isSSD;

        private SSDMigrationTool.Models.DiskInfo _sourceDiskInfo;

        private SSDMigrationTool.Models.DiskInfo _targetDiskInfo;

        private String logFileName;
        private String logFilePath;
        /// <summary>
        /// Reused as a scratch string: each log step assigns it and then appends it to logFilePath.
        /// </summary>
        private String logText;

        #endregion

        /// <summary>
        /// Only records the options and writes the log header; no disk is touched until
        /// PerformClone. The log name has one-second resolution, so two performers made in the same
        /// second append to the same file.
        /// </summary>
        public ClonePerformer(SSDMigrationTool.Models.DiskInfo sourceDiskInfo, SSDMigrationTool.Models.DiskInfo targetDiskInfo, bool cloneBigToSmall, bool justCloneOS, bool isNeededResize, long targetSize)
        {
            IsRunning = false;
            HadError = false;
            HasBeenCanceled = false;

            _sourceDiskInfo = sourceDiskInfo;
            _targetDiskInfo = targetDiskInfo;
            _cloneBigToSmall = cloneBigToSmall;
            _justCloneOS = justCloneOS;
            _isNeededResize = isNeededResize;
            _targetSize = targetSize;

            String dirPath = AppDomain.CurrentDomain.BaseDirectory + @"Log\";
            // The timestamp runs from year to second, giving one log per run.
            logFileName = "Clone_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
            logFilePath = dirPath + logFileName;
            if (!System.IO.Directory.Exists(dirPath))
            {
                System.IO.Directory.CreateDirectory(dirPath);
            }

            // Version.ToString(3) writes only major.minor.build.
            logText = "SSDMigrationTool Disk Clone " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + " \n";

            logText += "Source disk: " + sourceDiskInfo.physicalDisk.Description + ", S/N: " + sourceDiskInfo.physicalDisk.SerialNumber  + " \n";
            logText += "Destination disk: " + targetDiskInfo.physicalDisk.Description + ", S/N: " + targetDiskInfo.physicalDisk.SerialNumber + " \n";

            // The group format prints the sector count with thousands separators and at least one
            // digit, so zero prints as 0.
            logText += String.Format("Source disk size: {0} ({1:###,###,###,###,##0} sectors, {2} bytes per sector) \n", Help.GetSizeString(sourceDiskInfo.physicalDisk.Size), sourceDiskInfo.physicalDisk.TotalSectors, sourceDiskInfo.physicalDisk.BytesPerSector);
            logText += String.Format("Destination disk size: {0} ({1:###,###,###,###,##0} sectors, {2} bytes per sector) \n", Help.GetSizeString(targetDiskInfo.physicalDisk.Size), targetDiskInfo.physicalDisk.TotalSectors, targetDiskInfo.physicalDisk.BytesPerSector);

            // For GPT disks Signature holds the disk GUID, and for MBR disks the 32-bit signature,
            // so only the label changes.
            if (sourceDiskInfo.diskLayout.PartitionStyle == PartitionStyle.Gpt)
            {
                logText += "GUID : " + sourceDiskInfo.Signature + " \n";
            }
            else
            {
                logText += "Signature : " + sourceDiskInfo.Signature + " \n";

            }

            // AppendAllText creates the file if it is missing. The directory was created above for
            // that reason.
            File.AppendAllText(logFilePath, logText);
        }

        #region Methods
        /// <summary>
        /// Clones the source disk onto the target in partition-table order. Boot, MSR and recovery
        /// partitions are copied raw. Data volumes go through ExecuteProcess, which reads from a
        /// VSS snapshot and writes only allocated clusters. Everything runs on the calling thread,
        /// and IsRunning stays true until the finally block.
        /// </summary>
        public void PerformClone()
        {
            try
            {

                // Cleared so that a performer which failed once can run again. HasBeenCanceled is
                // not cleared here.
                HadError = false;

                IsRunning = true;

                // The OS-only branches never reassign this, so their system volume is always
                // snapshotted from C:. The full-clone branches overwrite it from mountDevice
                // before each use.
                char targetDriveChar = 'C';

                if (_sourceDiskInfo.StorageType.Equals("SSD"))
                {
                    isSSD = true;
                }
                else
                {
                    isSSD = false;
                }

                //Change OFfset and Partition Length
                SSDMigrationTool.LogicCore.CysariaUtils cysariaUtils = new SSDMigrationTool.LogicCore.CysariaUtils();

                // Must be read before createPartition, which receives it, and before the loops
                // compare each entry index against it.
                srcSystemFileIndex = cysariaUtils.getFileSystemIndex(_sourceDiskInfo);

                // The target's partitions are created or resized first, so the target layout read
                // back below already holds the new offsets. If this fails, CloneFailed is raised
                // and nothing is copied; HadError keeps CloneFinished from firing at the end.
                if (!cysariaUtils.createPartition(_sourceDiskInfo, _targetDiskInfo, _cloneBigToSmall, _justCloneOS, _isNeededResize, srcSystemFileIndex, _targetSize))
                {
                    ApplicationException e = new ApplicationException("Resize Partition Failed.");
                    HadError = true;
                    CloneFailed?.Invoke(e);
                    return;
                }

                // The offset helpers and the resize length in ExecuteProcess read this fresh
                // layout. Without the reload they would see the target as it was before
                // createPartition.
                _targetDiskInfo.diskLayout = cysariaUtils.getDiskPartition(_targetDiskInfo.diskItem.diskValue);

                targetDriveIndex = 0;

                // Counts non-empty source entries for the progress total. usePartitionCnt is the
                // next index into mountDevice.
                int totalPartition = 0;
                int usePartitionCnt = 0;

                long startSector = 0;
                long countSector = 0;

                // When the source is not the running system, the whole copy is skipped. No error
                // is set, so CloneFinished still fires although nothing was copied.
                if (_sourceDiskInfo.IsOnlineSystem)
                {
                    for (int i = 0; i < _sourceDiskInfo.diskLayout.PartitionEntry.Length; i++)
                    {
                        if (_sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength != 0)
                            totalPartition++;
                    }

                    if (_sourceDiskInfo.diskLayout.PartitionStyle == PartitionStyle.Mbr)
                    {
                        // OS-only: entries with an index above srcSystemFileIndex are ignored.
                        if (_cloneBigToSmall && _justCloneOS)
                        {
                            //Just Clone OS
                            for (int i = 0; i < _sourceDiskInfo.diskLayout.PartitionEntry.Length; i++)
                            {
                                if (HasBeenCanceled) break;
                                if (srcSystemFileIndex >= i)
                                {
                                    if (_sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength != 0)
                                    {
                                        // Invoked without a null check. With no handler attached,
                                        // the NullReferenceException is caught below and the run
                                        // ends through CloneFailed.
                                        ClonePartitionCount(i + 1, totalPartition);

                                        logText = String.Format("Type = {0} \n", _sourceDiskInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType);
                                        File.AppendAllText(logFilePath, logText);

                                        // StartingOffset and PartitionLength from the drive layout
                                        // are byte values, despite the variable names.
                                        // ClonePartition treats them as byte positions and
                                        // lengths.
                                        startSector = _sourceDiskInfo.diskLayout.PartitionEntry[i].StartingOffset;
                                        countSector = _sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength;

                                        // Returns the offset of the target entry at
                                        // targetDriveIndex, provided some target entry has the
                                        // same MBR type. It returns 0 otherwise.
                                        long targetOffset = GetMbrOffset(_sourceDiskInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType);
                                        // Before the system index, only NTFS entries are copied in
                                        // this branch. Other types are skipped, but they still
                                        // advance targetDriveIndex below.
                                        if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType == Constants.PARTITION_MBR_NTFS && srcSystemFileIndex > i)
                                        {
                                            ClonePartition(startSector, countSector, targetOffset);
                                        }

                                        if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType == Constants.PARTITION_MBR_NTFS && srcSystemFileIndex == i)
                                        {
                                            // Snapshots C: (see targetDriveChar) and copies its
                                            // allocated clusters into the target partition.
                                            ExecuteProcess(targetDriveChar, targetOffset, _isNeededResize);
                                        }

                                        targetDriveIndex++;
                                    }
                                }
                            }
                        }else
                        {
                            for (int i = 0; i < _sourceDiskInfo.diskLayout.PartitionEntry.Length; i++)
                            {
                                if (HasBeenCanceled) break;
                                if (_sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength != 0)
                                {
                                    ClonePartitionCount(i + 1, totalPartition);
                                    logText = String.Format("Type = {0} \n", _sourceDiskInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType);
                                    File.AppendAllText(logFilePath, logText);

                                    startSector = _sourceDiskInfo.diskLayout.PartitionEntry[i].StartingOffset;
                                    countSector = _sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength;

                                    long targetOffset = GetMbrOffset(_sourceDiskInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType);

                                    // In the full clone, every entry before the system index is
                                    // copied raw whatever its type.
                                    if (srcSystemFileIndex > i)
                                    {
                                        ClonePartition(startSector, countSector, targetOffset);
                                    }
                                    else if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType == Constants.PARTITION_MBR_RECOVERY)
                                    {
                                        ClonePartition(startSector, countSector, targetOffset);
                                    }
                                    else
                                    {
                                        // Remaining entries are paired in order with the source's
                                        // mounted volumes. If there are more entries than mounted
                                        // volumes, the extra entries are not copied, yet
                                        // targetDriveIndex still moves past them.
                                        if (usePartitionCnt < _sourceDiskInfo.mountDevice.Count)
                                        {
                                            // A volumeName such as "D:" becomes 'D'. Char.Parse
                                            // throws unless exactly one character is left after
                                            // removing the colon.
                                            targetDriveChar = Char.Parse(_sourceDiskInfo.mountDevice[usePartitionCnt].volumeName.Replace(":", ""));
                                            // Resets the listener's progress before a new volume.
                                            // Like the other raise sites, it has no null check.
                                            ClonedSectorsOfItem(0, 0);
                                            ExecuteProcess(targetDriveChar, targetOffset, _isNeededResize);
                                            usePartitionCnt++;
                                        }
                                    }

                                    targetDriveIndex++;
                                }
                            }
                        }
                        // After all partitions are written, the first 512 bytes of the source disk
                        // (sector 0) are copied to the start of the target. Doing this last means
                        // the partition copies cannot overwrite it. A cancelled clone does not get
                        // it.
                        if (HasBeenCanceled) throw new OperationCanceledException();
                        System.Threading.Thread.Sleep(100);

                        // When createPartition resized the system partition, CloneMbrPartition
                        // writes its new length into the copied partition table.
                        if (_targetDiskInfo.ResizeLength > 0)
                            CloneMbrPartition(0, 512, 0);
                        else
                            ClonePartition(0, 512, 0);

                    }
                    else
                    {
                        if(_cloneBigToSmall && _justCloneOS)
                        {
                            //Just Clone OS
                            for (int i = 0; i < _sourceDiskInfo.diskLayout.PartitionEntry.Length; i++)
                            {
                                if (HasBeenCanceled) break;
                                if (srcSystemFileIndex >= i)
                                {
                                    // MSR and recovery entries are left out of the OS-only GPT
                                    // copy altogether and do not advance targetDriveIndex.
                                    if (_sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength != 0 && !_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType.Equals(Constants.PARTITION_MSR_GUID) && !_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType.Equals(Constants.PARTITION_RECOVERY_GUID))
                                    {
                                        // The progress total here is srcSystemFileIndex + 1, so
                                        // entries skipped by the filter above leave gaps in the
                                        // count.
                                        ClonePartitionCount(i + 1, srcSystemFileIndex + 1);

                                        logText = String.Format("Type = {0} \n", _sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType);
                                        File.AppendAllText(logFilePath, logText);

                                        startSector = _sourceDiskInfo.diskLayout.PartitionEntry[i].StartingOffset;
                                        countSector = _sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength;

                                        // For non-data types this is the first target entry with
                                        // the same type GUID. For basic-data entries it is the
                                        // entry at targetDriveIndex; see GetGptOffset.
                                        long targetOffset = GetGptOffset(_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType);

                                        // Only the EFI system partition is copied raw in this
                                        // branch.
                                        if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID)
                                        {
                                            ClonePartition(startSector, countSector, targetOffset);
                                        }

                                        // The basic-data entry at the system index is copied from
                                        // a snapshot of C:.
                                        if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID && srcSystemFileIndex == i)
                                        {
                                            ClonedSectorsOfItem(0, 0);
                                            ExecuteProcess(targetDriveChar, targetOffset, _isNeededResize);
                                        }

                                        targetDriveIndex++;
                                    }
                                }
                            }

                        }
                        else
                        {
                            for (int i = 0; i < _sourceDiskInfo.diskLayout.PartitionEntry.Length; i++)
                            {
                                if (HasBeenCanceled) break;
                                if (_sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength != 0)
                                {
                                    ClonePartitionCount(i + 1, totalPartition);

                                    logText = String.Format("Type = {0} \n", _sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType);
                                    File.AppendAllText(logFilePath, logText);

                                    startSector = _sourceDiskInfo.diskLayout.PartitionEntry[i].StartingOffset;
                                    countSector = _sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength;

                                    long targetOffset = GetGptOffset(_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType);

                                    // The comparison with "NVME" is exact and case-sensitive. On
                                    // NVMe sources the MSR is copied raw as well; on other buses
                                    // it is not copied.
                                    if (_sourceDiskInfo.BusType.Equals("NVME"))
                                    {
                                        if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_MSR_GUID ||
                                            _sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID ||
                                            _sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID)
                                        {
                                            ClonePartition(startSector, countSector, targetOffset);
                                        }
                                    }
                                    else
                                    {
                                        if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID ||
                                            _sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID)
                                        {
                                            ClonePartition(startSector, countSector, targetOffset);
                                        }

                                    }

                                    // Every basic-data partition is taken from a snapshot. It is
                                    // matched in order to the source disk's own mounted volumes,
                                    // as in the MBR branch.
                                    if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID)
                                    {
                                        if (usePartitionCnt < _sourceDiskInfo.mountDevice.Count)
                                        {
                                            targetDriveChar = Char.Parse(_sourceDiskInfo.mountDevice[usePartitionCnt].volumeName.Replace(":", ""));
                                            ClonedSectorsOfItem(0, 0);
                                            ExecuteProcess(targetDriveChar, targetOffset, _isNeededResize);
                                            usePartitionCnt++;
                                        }
                                    }

                                    targetDriveIndex++;
                                }
                            }

                        }
                     
                    }
                }
                // A cancelled clone leaves the target partly copied, so it ends as a failure.
                if (HasBeenCanceled) throw new OperationCanceledException();
                // Reached only when nothing threw. The finally block clears IsRunning again in
                // every case.
                IsRunning = false;
            }
            catch (Exception e)
            {
                // Catches everything from the copy steps, Char.Parse, event handlers that are not
                // attached, and the cancellation exception. Only the message is written to the
                // log.
                HadError = true;
                File.AppendAllText(logFilePath, e.Message);
                CloneFailed?.Invoke(e);
            }
            finally
            {
                // Also runs after the early return when createPartition fails. HadError is set on
                // that path, so CloneFinished stays silent.
                IsRunning = false;

                if (!HadError)
                {
                    CloneFinished?.Invoke();
                }
            }
        }

        /// <summary>
        /// 파티션 오프셋 계산 (GPT 디스크)
        /// </summary>
        /// <param name="_targetGuid"></param>
        /// <returns></returns>
        private long GetGptOffset(Guid _targetGuid)
        {
            // Scans the target layout for the first entry with the given type GUID. Example: the
            // target holds [ESP, MSR, Data, Data] and the fourth source entry is being handled
            // with targetDriveIndex 3. The type test matches at entry 2, but basic data returns
            // entry 3's offset. The method returns 0 when no entry has the type.
            for (int i = 0; i < _targetDiskInfo.diskLayout.PartitionEntry.Length; i++)
            {
                if (_targetDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == _targetGuid)
                {
                    if (_targetGuid == Constants.PARTITION_BASIC_DATA_GUID)
                    {
                        return _targetDiskInfo.diskLayout.PartitionEntry[targetDriveIndex].StartingOffset;
                    }
                    return _targetDiskInfo.diskLayout.PartitionEntry[i].StartingOffset;
                }
            }
            return 0;
        }

        /// <summary>
        /// 파티션 오프셋 계산 (MBR 디스크)
        /// </summary>
        /// <param name="_partitionType"></param>
        /// <returns></returns>
        private long GetMbrOffset(byte _partitionType)
        {
            // The type is used only to test that it exists on the target. The offset always comes
            // from the entry at targetDriveIndex, not from the entry that matched.
            for (int i = 0; i < _targetDiskInfo.diskLayout.PartitionEntry.Length; i++)
            {
                if (_targetDiskInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType == _partitionType)
                {
                    return _targetDiskInfo.diskLayout.PartitionEntry[targetDriveIndex].StartingOffset;
                }
            }
            return 0;
        }

        //MBR에 대한 백업
        private void CloneMbrPartition(long _sourceOffset, long _sourceLength, long _targetOffset)
        {
            // Converts ResizeLength from bytes to 512-byte sectors and keeps the low four bytes of
            // the 8-byte result. For example, 1,073,741,824 bytes gives 2,097,152 sectors, which
            // is bytes 00 00 20 00 on a little-endian machine.
            byte[] cat = BitConverter.GetBytes(_targetDiskInfo.ResizeLength / 512);
            byte[] targetSectorbyte = new byte[4];

            Array.Copy(cat, 0, targetSectorbyte, 0, 4);

            // 0x100000 is 1,048,576 bytes. Reader and writer are built on the same array, and the
            // loop patches it between ReadBlocks and WriteBlocks.
            int maxTransferBlocks = 0x100000;
            byte[] data = new byte[maxTransferBlocks];
            using (RawDiskIO writer = new RawDiskIO(data))
            using (RawDiskIO reader = new RawDiskIO(data))
            {
                reader.OpenForReading(DiskType.Physical, _sourceDiskInfo.diskItem.diskValue, FileAccess.Read);
                reader.Position = _sourceOffset;
                // Limits the read to _sourceLength bytes, which is 512 when called from
                // PerformClone.
                reader.Length = _sourceLength;

                writer.OpenForWriting(DiskType.Physical, _targetDiskInfo.diskItem.diskValue, FileAccess.ReadWrite);
                writer.Position = _targetOffset;
                try
                {
                    int sectorRewrite = 0;

                    // With a length of 512, the first pass reads and writes once. Since 512 - 0 is
                    // less than 1,048,576, the step shrinks to 512, the counter reaches 512, and
                    // the loop ends.
                    while (sectorRewrite < _sourceLength)
                    {
                        int blocksRead = reader.ReadBlocks(data.Length);

                        // The four bytes go in at byte 474 of every chunk read, before the
                        // zero-read test, so the chunk that is written carries the new length.
                        Array.Copy(targetSectorbyte, 0, data, 474, 4);

                        if (blocksRead == 0)
                        {
                            break;
                        }

                        writer.WriteBlocks(blocksRead);

                        if (_sourceLength - sectorRewrite < maxTransferBlocks)
                            maxTransferBlocks = (int)(_sourceLength - sectorRewrite);

                        sectorRewrite += maxTransferBlocks;
                    }
                }
                catch (Exception e)
                {
                    // Writes to the console and rethrows, so PerformClone's catch reports the
                    // failure.
                    Console.WriteLine("Error Message : " + e.Message);
                    throw;
                }
            }
        }

        // MBR, GPT 두타입이 모든 파티션 복사시 사용
        private void ClonePartition(long _sourceOffset, long _sourceLength, long _targetOffset)
        {
            // Copies a byte range from the source disk to the target disk at a new offset through
            // a 1 MiB buffer shared by reader and writer. Used for boot, MSR, recovery and MBR
            // sector copies.
            int maxTransferBlocks = 0x100000;
            byte[] data = new byte[maxTransferBlocks];
            using (RawDiskIO writer = new RawDiskIO(data))
            using (RawDiskIO reader = new RawDiskIO(data))
            {
                reader.OpenForReading(DiskType.Physical, _sourceDiskInfo.diskItem.diskValue, FileAccess.Read);
                reader.Position = _sourceOffset;
                reader.Length = _sourceLength;

                writer.OpenForWriting(DiskType.Physical, _targetDiskInfo.diskItem.diskValue, FileAccess.ReadWrite);
                writer.Position = _targetOffset;
                try
                {
                    int retrySectorCount = 0;

                    // The counter advances by the step size, not by the bytes read. Example:
                    // 104,857,600 bytes takes exactly 100 passes. With 512 more bytes, the step
                    // shrinks to 512 and a 101st pass ends the loop.
                    while (retrySectorCount < _sourceLength)
                    {
                        int blocksRead = reader.ReadBlocks(data.Length);
                                                                      
                        // A zero-byte read ends the copy early without an error.
                        if (blocksRead == 0)
                        {
                            break;
                        }

                        writer.WriteBlocks(blocksRead);

                        if (_sourceLength - retrySectorCount < maxTransferBlocks)
                            maxTransferBlocks = (int)(_sourceLength - retrySectorCount);

                        retrySectorCount += maxTransferBlocks;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error Message : " + e.Message);
                    throw;
                }
            }
        }

        //신규 개발 함수 (볼륨 레터, startOffset)
        private void ExecuteProcess(char volumeLetter, long targetOffset, bool isNeededResize)
        {
            // Builds the root path, such as "D:\", for which the VSS snapshot is taken.
            string rangeDir = String.Format(@"{0}:\", volumeLetter);

            int maxTransferBlocks = 0x100000;
            byte[] data = new byte[maxTransferBlocks];
            using (RawDiskIO writer = new RawDiskIO(data))
            using (VssBackup snapshot = new VssBackup())
            {
                snapshot.Setup(rangeDir);
                SnapshotVolume = snapshot._snap.Root;
                // The shadow-copy device name ends in its number, for example
                // ...HarddiskVolumeShadowCopy7 gives 7. Anything after the digits makes int.Parse
                // throw.
                int startIndex = SnapshotVolume.IndexOf("ShadowCopy") + "ShadowCopy".Length;
                int shadowCopyNumber = int.Parse(SnapshotVolume.Substring(startIndex));

                using (RawDiskIO reader = new RawDiskIO(data))
                {
                    // Reads from the snapshot device, so the volume's clusters stay consistent
                    // while the live volume keeps changing.
                    reader.OpenForReading(DiskType.Volume, shadowCopyNumber, FileAccess.Read);
                                       
                    writer.OpenForWriting(DiskType.Physical, _targetDiskInfo.diskItem.diskValue, FileAccess.ReadWrite);

                    // A resized volume ends with its target partition: no run is written past it,
                    // and its NTFS boot sector (cluster 0, the first block written) gets the
                    // partition's sector count, less the backup boot sector's.
                    long partitionLength = isNeededResize ? _targetDiskInfo.diskLayout.PartitionEntry[targetDriveIndex].PartitionLength : long.MaxValue;

                    int allocateClusters = 0;
                    int notAllocateClusters = 0;
                    int clustersSum = 0;

                    ulong retryClusterCount = 0;

                    long startSector = 0;
                    long allocateSector = 0;

                    long copiedOffset = 0;

                    List<BitmapInfo> listBitmap = new List<BitmapInfo>();

                    // create file handle
                    SafeFileHandle handler = new SafeFileHandle(reader.pHandleRead, false);

                    VOLUME_BITMAP_BUFFER buffer;
                    using (FilesystemDeviceWrapper wrapper = new FilesystemDeviceWrapper(handler, false))
                    {
                        // Fetches the allocation bitmap from cluster 0 onward: one bit per
                        // cluster, set when the cluster is in use.
                        buffer = wrapper.FileSystemGetVolumeBitmap(0);
                    }

                    if (handler.IsInvalid) handler.Dispose();

                    // Run-length encodes the bitmap into alternating allocated and free runs.
                    // Example: bits 1,1,0,0,0,1 give [allocated 2, free 3, allocated 1], with
                    // clustersSum 3. The last run is pushed when i reaches the final bit.
                    for (int i = 0; i < buffer.Buffer.Length; i++)
                    {
                        if (buffer.Buffer[i])
                        {
                            allocateClusters++;

                            if (notAllocateClusters > 0)
                            {
                                BitmapInfo infoNotAllocate = new BitmapInfo();
                                infoNotAllocate.allocateStatus = false;
                                infoNotAllocate.allocateCount = notAllocateClusters;
                                listBitmap.Add(infoNotAllocate);
                                notAllocateClusters = 0;
                            }

                            if (i == buffer.Buffer.Length - 1)
                            {
                                BitmapInfo infoAllocate = new BitmapInfo();
                                infoAllocate.allocateStatus = true;
                                infoAllocate.allocateCount = allocateClusters;
                                listBitmap.Add(infoAllocate);
                                clustersSum += allocateClusters;
                            }
                        }
                        else
                        {
                            notAllocateClusters++;

                            if (allocateClusters > 0)
                            {
                                BitmapInfo infoAllocate = new BitmapInfo();
                                infoAllocate.allocateStatus = true;
                                infoAllocate.allocateCount = allocateClusters;
                                listBitmap.Add(infoAllocate);
                                clustersSum += allocateClusters;
                                allocateClusters = 0;
                            }

                            if (i == buffer.Buffer.Length - 1)
                            {
                                BitmapInfo infoNotAllocate = new BitmapInfo();
                                infoNotAllocate.allocateStatus = false;
                                infoNotAllocate.allocateCount = notAllocateClusters;
                                listBitmap.Add(infoNotAllocate);
                            }
                        }
                    }

                    /////////////////if Error, Exception checking.
                    try
                    {
                        //get cluster count
                        retryClusterCount = (ulong)clustersSum * (ulong)reader.BytePerCluster;
                        // countClusters is the cluster index at the end of the current run;
                        // lastAllocateSectors is the running total of allocated clusters.
                        long countClusters = 0;
                        long lastAllocateSectors = 0;

                        foreach (BitmapInfo itmebitmap in listBitmap)
                        {
                            allocateSector = itmebitmap.allocateCount;
                            countClusters = countClusters + allocateSector;
                            if (itmebitmap.allocateStatus)
                            {
                                lastAllocateSectors = lastAllocateSectors + allocateSector;
                                // The first allocated run is read from byte 0. After each run,
                                // startSector becomes non-zero, so later runs start at (end minus
                                // length) times the cluster size. With 4,096-byte clusters and
                                // runs [2 used, 3 free, 1 used], the second used run starts at 5 ×
                                // 4,096 = 20,480.
                                startSector = startSector == 0 ? 0 : (countClusters - allocateSector) * reader.BytePerCluster;
                                copiedOffset = copiedOffset == 0 ? 0 : (lastAllocateSectors - allocateSector) * reader.BytePerCluster;
                                reader.Position = startSector;
                                // The length of this run in bytes. When resizing, it is cut off
                                // where the target partition ends.
                                reader.Length = Math.Min(allocateSector * reader.BytePerCluster, partitionLength - startSector);

                                // Each run lands at the same offset inside the target partition as
                                // inside the volume, so free clusters are skipped without moving
                                // data.
                                writer.Position = targetOffset + startSector;

                                long allocateCopy = 0;
                                long diskCopyOverflow = 0;

                                int maxTransferBlocks2 = 0x100000;

                                long retrySectorCount = 0;
                                // Example for a 2,621,440-byte run: two 1,048,576-byte reads leave
                                // 524,288, the step shrinks to that, and the third read brings the
                                // remainder to 0 and breaks.
                                while (retrySectorCount < reader.Length)
                                {
                                    // Cancelling ends only this run. Each later run then enters
                                    // this loop and breaks at once, so no more data is written.
                                    if (HasBeenCanceled)
                                    {
                                        break;
                                    }

                                    int blocksRead2 = reader.ReadBlocks(maxTransferBlocks2);
                                    // Applies only to the first chunk written at the partition
                                    // start. The 16-bit value at 0x0B of that chunk is the
                                    // divisor. Example: 256,060,514,304 bytes / 512 = 500,118,192,
                                    // and minus 1 gives 500,118,191, written as 8 bytes at 0x28.
                                    if (isNeededResize && writer.Position == targetOffset)
                                        Array.Copy(BitConverter.GetBytes(partitionLength / BitConverter.ToUInt16(data, 0x0B) - 1), 0, data, 0x28, 8);

                                    // A zero read is only logged. Below, it is counted as a full
                                    // step, so the loop still moves forward and ends.
                                    if (blocksRead2 == 0)
                                    {
                                        Console.WriteLine(String.Format("Position :  {0}", reader.Position));
                                    }

                                    writer.WriteBlocks(blocksRead2);
                                    ClonedSectorsOfItem(retryClusterCount, (ulong)blocksRead2);

                                    allocateCopy = allocateCopy + (blocksRead2 == 0 ? maxTransferBlocks2 : (long)blocksRead2);
                                    diskCopyOverflow = reader.Length - allocateCopy;

                                    if (diskCopyOverflow < maxTransferBlocks2 && diskCopyOverflow > 0)
                                        maxTransferBlocks2 = (int)diskCopyOverflow;

                                    if (diskCopyOverflow == 0)
                                    {
                                        break;
                                    }

                                    retrySectorCount += maxTransferBlocks2;
                                }

                                // Storing a non-zero cluster count in both makes the zero tests
                                // above take the computed branch for every later run.
                                startSector = copiedOffset = countClusters;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure here sets HadError and raises CloneFailed, but PerformClone
                        // goes on to the next partition.
                        HadError = true;
                        CloneFailed?.Invoke(e);
                    }
                }
            }
        }
        #endregion

        private void SetOffset()
        {

        }

        private void CopyReservedPartition()
        {
        }

        /// <summary>
        /// Copies the first 512 bytes of the source disk to the target through RawDiskPointer.
        /// </summary>
        public void CopySystemBootLoader()
        {
            byte[] data = new byte[512];
            using (RawDiskPointer targetDevice = new RawDiskPointer(data,
                            DiskType.Physical, _targetDiskInfo.diskItem.diskValue,
                            FileAccess.ReadWrite))
            using (RawDiskPointer sourceDevice = new RawDiskPointer(data,
                      DiskType.Physical, _sourceDiskInfo.diskItem.diskValue,
                      FileAccess.Read))
            {
                sourceDevice.InitialDevice(0, 0, 512);

                //seek to start point
                sourceDevice.Position = 0;

                // Starts at 0 and steps by 512 against a limit of 512, so the body runs exactly
                // once.
                for (int sectorReadOffset = 0; sectorReadOffset < 512; sectorReadOffset += 512)
                {
                    int blocksRead = sourceDevice.ReadBlocks(512);
                    if (blocksRead == 0)
                    {
                        //we actually reached end of target device
                        break;
                    }
                    targetDevice.WriteBlocks(blocksRead);
                }
            }
        }

        /// <summary>
        /// Opens two SCSI devices by fixed number and splits the source cluster count into
        /// ClustersToRead slices. Example: 1,000,050 clusters give slices of 10,000, and the last
        /// slice takes 1,000,050 - 99 × 10,000 = 10,050.
        /// </summary>
        private void ExecuteProcess(int volumeNumber)
        {
            using (RawDisk targetDevice = new RawDisk(DiskType.SCSI, 13, FileAccess.ReadWrite))
            using (RawDisk sourceDevice = new RawDisk(DiskType.SCSI, 8, FileAccess.Read))
            {
                long targetClusterCount = sourceDevice.ClusterCount;
                long clustersToCopyPerParallelTask = targetClusterCount / ClustersToRead;
                byte[] data = new byte[ClustersToRead];

                for (int i = 0; i < data.Length; i++)
                {
                    if (HasBeenCanceled)
                    {
                        return;
                    }

                    long startClusterToCopy = i * clustersToCopyPerParallelTask;
                    long clusterNumberToCopy = clustersToCopyPerParallelTask;

                    if (i == (data.Length - 1))
                    {
                        //add remaining clusters
                        clusterNumberToCopy = targetClusterCount - ((data.Length - 1) * clustersToCopyPerParallelTask);
                    }

                    // Stops at the first slice that fails. Each successful slice stores 0 in data.
                    int retValue = QuickCopy(startClusterToCopy, clusterNumberToCopy, sourceDevice, targetDevice);
                    if (retValue < 0)
                    {
                        Console.WriteLine(
                            "Failed to write to the target disk",
                            "Write Error");

                        return;
                    }

                    data[i] = (byte)retValue;
                }
            }
        }

        /// <summary>
        /// Copies sectorCount clusters in chunks of up to 2,048, forcing a garbage collection
        /// before each read. It returns -1 on a null read or IOException, and 0 otherwise,
        /// including when cancelled partway.
        /// </summary>
        private int QuickCopy(long sectorIndex, long sectorCount, RawDisk source, RawDisk target)
        {
            for (long readOffset = 0; readOffset < sectorCount; readOffset += 2048)
            {
                if (HasBeenCanceled)
                {
                    break;
                }

                int sectorsToRead = (int)Math.Min(sectorCount - readOffset, 2048);
                GC.Collect();
                GC.WaitForPendingFinalizers();

                byte[] dataRead = source.ReadClusters(sectorIndex + readOffset, sectorsToRead);

                if (dataRead == null)
                {
                    return -1;
                }

                if (dataRead != null)
                {
                    try
                    {
                        target.WriteClusters(dataRead, sectorIndex + readOffset);
                    }
                    catch (IOException)
                    {
                        return -1;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Prints every available volume number and every SCSI drive to the console. Nothing is
        /// returned.
        /// </summary>
        private void getVolumes()
        {
            var volumes = Utils.GetAllAvailableVolumes();
            foreach (var volume in volumes)
            {
                int volumeDrive = (int)volume;
                Console.WriteLine(" volumeDrive = " + volumeDrive);
            }

            var harddiskVolume = Utils.GetAllAvailableDrives(DiskType.SCSI);
            List<int> systemReservedList = new List<int>();
            foreach (var drive in harddiskVolume)
            {
                Console.WriteLine(" harddiskVolume = " + drive.ToString());
            }

        }

        /// <summary>
        /// Copies a whole volume, free space included, from its VSS snapshot to the target at
        /// _targetOffset. Its size is first read from the live volume into TotalSizeBytes.
        /// </summary>
        private void ExecuteProcess(char volumeLetter, long _targetOffset)
        {
            string rangeDir = String.Format(@"{0}:\", volumeLetter);

            using (RawDisk softRevoDrive = new RawDisk(volumeLetter, FileAccess.Read))
            {
                TotalSizeBytes = softRevoDrive.SizeBytes;
            }

            int maxTransferBlocks = 0x100000;
            byte[] data = new byte[maxTransferBlocks];
            using (RawDiskIO writer = new RawDiskIO(data))
            using (VssBackup snapshot = new VssBackup())
            {
                snapshot.Setup(rangeDir);
                SnapshotVolume = snapshot._snap.Root;
                int startIndex = SnapshotVolume.IndexOf("ShadowCopy") + "ShadowCopy".Length;
                int shadowCopyNumber = int.Parse(SnapshotVolume.Substring(startIndex));

                using (RawDiskIO reader = new RawDiskIO(data))
                {
                    reader.OpenForReading(DiskType.Volume, shadowCopyNumber, FileAccess.Read);
                    reader.Position = 0;

                     reader.Length = TotalSizeBytes;

                    writer.OpenForWriting(DiskType.Physical, _targetDiskInfo.diskItem.diskValue, FileAccess.ReadWrite);
                    writer.Position = _targetOffset;

                    try
                    {
                        // Each pass requests the full 1 MiB buffer. Progress reports the full
                        // buffer size even when less was read.
                        while (reader.Position < reader.Length)
                        {
                            if (HasBeenCanceled)
                            {
                                break;
                            }

                            int blocksRead = reader.ReadBlocks(data.Length);
                            // The write comes before the zero-read test, so a zero read writes
                            // nothing and then ends the loop.
                            writer.WriteBlocks(blocksRead);
                            ClonedSectorsOfItem((ulong)TotalSizeBytes, (ulong)maxTransferBlocks);

                            if (blocksRead == 0)
                            {
                                Console.WriteLine(String.Format("Position :  {0}", reader.Position));
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The failure is reported and the method returns normally, so the caller
                        // is not stopped.
                        HadError = true;
                        CloneFailed?.Invoke(e);
                    }
                }
            }
        }
    }
}
