/*
 * Restores a disk image onto a whole target disk. It works either from one packed image file
 * (PerformRecovery) or from one file per partition plus a boot-sector file
 * (PerformRecoveryOneByOne). Both paths first have CysariaUtils.recoveryPartition lay out
 * partitions on the target and then read that layout back, so that GetMbrOffset and GetGptOffset
 * can map each source entry to a target start offset through the shared targetDriveIndex counter.
 * Entries chosen by type, or by coming before the system entry, are copied byte for byte, while
 * volumes listed in mountDevices are restored run by run from their BitmapInfo lists, writing only
 * used clusters at their place on the volume. Progress, failure and completion go out through the
 * four events, and Cancel or CancelAsync stop the copy loops through the HasBeenCanceled flag.
 */
using DiskAccessLibrary;
using DiskAccessLibrary.Win32;
using RawDiskLib;
using SSDMigrationTool.Helpers;
using SSDMigrationTool.LogicCore;
using SSDMigrationTool.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using static SSDMigrationTool.VSS.RecoveryPerformer;
using MbrPartitionEntryWrapper = DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX;
using GptPartitionEntryWrapper = DeviceIOControlLib.Objects.Disk.PARTITION_INFORMATION_EX;

namespace SSDMigrationTool.VSS
{
    /// <summary>
    /// Performs the recovery, from the VSS image to the target physical disk (the whole disk).
    /// </summary>
    public class RecoveryPerformer
    {
        #region Object Fields

        /// <summary>
        /// Set true at the start of each restore method and cleared in its finally block;
        /// CancelAsync polls it to know when the running restore has left its loops.
        /// </summary>
        public bool IsRunning;
        /// <summary>
        /// Reset to false at the start of each restore, then set by a failed partition creation, by
        /// the outer catch, or by the catch in ExecuteProcess; the finally block raises
        /// RecoveryFinished only while it is still false.
        /// </summary>
        public bool HadError;
        /// <summary>
        /// Set by Cancel and CancelAsync and never cleared by this class, so a cancelled instance
        /// stays cancelled. It is checked at the top of each partition loop and in the chunk loops
        /// of volume restores, but not inside the raw partition copy loops, which always run to
        /// their end.
        /// </summary>
        public bool HasBeenCanceled;
        private const long ClustersToRead = 100;        // The number of sectors to read / write in single actions
        private ImageHeader _imageHeader;
        /// <summary>
        /// Copied from the header's fileSystemIndex at the start of each restore; comparing an
        /// entry's index with it decides whether that entry is copied raw, restored from its volume
        /// bitmap, or left out.
        /// </summary>
        private int srcSystemFileIndex;
        /// <summary>
        /// Taken once from the target physical disk in the constructor and passed to
        /// recoveryPartition as the target size by both restore methods.
        /// </summary>
        public long _targetSize;
        /// <summary>
        /// Reset to 0 at each restore and moved by one per processed source entry; GetMbrOffset and
        /// GetGptOffset index the target layout with it, so it has to stay in step with the order
        /// of partitions on the target.
        /// </summary>
        private int targetDriveIndex;
        /// <summary>
        /// Together with _justCloneOS, selects the restricted branch of each partition-table path
        /// in both restore methods; both flags are also passed to recoveryPartition.
        /// </summary>
        private bool _cloneBigToSmall;
        private bool _justCloneOS;
        /// <summary>
        /// Read only by the MBR big-to-small branch of PerformRecovery, where it switches the
        /// system entry to the mount-device size, and by recoveryPartition.
        /// </summary>
        private bool _isNeededResize;
        /// <summary>
        /// Path of the single image in PerformRecovery; in PerformRecoveryOneByOne it is only the
        /// base from which the per-partition file names are built.
        /// </summary>
        private string _sourcePath;
        private bool _shrinkUsed;
        private string logFileName;
        private string logFilePath;
        private string logText = null;
        private Disk _targetDisk;
        private long _numberOfUnrecoveredSectors;
        /// <summary>
        /// Backing field of TargetDiskInfo; its diskLayout is replaced after the partitions are
        /// created and is read by every offset lookup.
        /// </summary>
        private DiskInfo _targetDiskInfo;

        #endregion

        #region Events

        /// <summary>
        /// Raised from the finally block only when HadError is false, which includes a restore
        /// stopped by a cancel.
        /// </summary>
        public event FinishedRecoveryItemHandler RecoveryFinished;
        /// <summary>
        /// Invoked without a null check, so a handler must be attached before a restore starts;
        /// with none, the NullReferenceException ends or interrupts the restore through
        /// RecoveryFailed.
        /// </summary>
        public event RecoveriedSectorsOfItemHandler RecoveriedSectorsOfItem;
        /// <summary>
        /// Raised with the exception that ended or interrupted a restore. ExecuteProcess raises it
        /// without stopping its caller, so one PerformRecoveryOneByOne call can raise it more than
        /// once.
        /// </summary>
        public event RecoveryFailedHandler RecoveryFailed;
        /// <summary>
        /// Invoked without a null check like RecoveriedSectorsOfItem, so it also needs a handler
        /// attached before a restore starts.
        /// </summary>
        public event RecoveryPartitionCountHandler RecoveryPartitionCount;

        #endregion

        #region Delegates

        public delegate void FinishedRecoveryItemHandler();
        /// <summary>
        /// The callers here pass byte counts: the first argument is the size of the volume being
        /// restored and the second is the amount just written; a call with (0, 0) marks the start
        /// of a new volume.
        /// </summary>
        public delegate void RecoveriedSectorsOfItemHandler(ulong totalSectors, ulong blockSectors);
        public delegate void RecoveryFailedHandler(Exception e);
        /// <summary>
        /// current is the header entry index plus one; total is either the count of non-empty
        /// entries or srcSystemFileIndex + 1, depending on the branch.
        /// </summary>
        public delegate void RecoveryPartitionCountHandler(int current, int total);

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new (local) recovery performer
        /// </summary>
        /// <param name="imageHeader">header of the source image</param>
        /// <param name="sourcePath">path to the source image file</param>
        /// <param name="targetDiskInfo">target whole disk</param>
        /// <param name="cloneBigToSmall">whether the source disk is larger than the target disk</param>
        /// <param name="justCloneOS">whether only the system partitions are cloned</param>
        /// <param name="isNeededResize">whether the system partition has to be resized</param>
        /// <param name="shrinkUsed">whether the source volume was shrunk</param>
        public RecoveryPerformer(ImageHeader imageHeader, string sourcePath, DiskInfo targetDiskInfo, bool cloneBigToSmall, bool justCloneOS, bool isNeededResize, bool shrinkUsed)
        {
            IsRunning = false;
            HadError = false;
            HasBeenCanceled = false;
            this._imageHeader = imageHeader;
            this._sourcePath = sourcePath;
            this.TargetDiskInfo = targetDiskInfo;
            this._cloneBigToSmall = cloneBigToSmall;
            this._justCloneOS = justCloneOS;
            this._isNeededResize = isNeededResize;
            // _targetSize comes from the target disk as it is reported when the performer is
            // created, not when a restore runs.
            this._targetSize = targetDiskInfo.physicalDisk.Size;
            this._shrinkUsed = shrinkUsed;

            // The log folder sits under the application's base directory and is created if
            // missing, so the first restore on a machine does not fail on the append below.
            string path = AppDomain.CurrentDomain.BaseDirectory + @"Log\";
            // The name carries the time to the second, so two performers created within the same
            // second append to the same log file.
            this.logFileName = "Clone_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
            this.logFilePath = path + this.logFileName;
            if (Directory.Exists(path) == false)
            {
                Directory.CreateDirectory(path);
            }
            // SSDMigrationToolのバージョン情報を出力する
            logText += "SSDMigrationTool Disk Clone " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + " " + "\n";
            logText += "Source image file path: " + sourcePath + "  " + "\n";
            logText += "Destination disk: " + targetDiskInfo.physicalDisk.Description + ", " + "S/N: " + targetDiskInfo.physicalDisk.SerialNumber + " " + "\n";
            // The size, sector count and bytes per sector on this line all come from the target
            // disk's physicalDisk; the format string groups the sector count by thousands, as in
            // 1,953,525,168.
            logText += String.Format("Source disk size: {0} ({1:###,###,###,###,##0} sectors, {2} bytes per sector) \n",
                                     Help.GetSizeString(targetDiskInfo.physicalDisk.Size),
                                     targetDiskInfo.physicalDisk.TotalSectors,
                                     targetDiskInfo.physicalDisk.BytesPerSector);

            // AppendAllText creates the file when it does not exist; later per-entry lines from
            // PerformRecovery are appended to the same file.
            File.AppendAllText(this.logFilePath, logText);
        }

        #endregion

        #region Object Properties


        internal long TotalSizeBytes {
            get;
            private set;
        }

        public Disk TargetDisk
        {
            get { return _targetDisk; }
        }

        public long NumberOfUnrecoveredSectors
        {
            get { return _numberOfUnrecoveredSectors; }
        }

        /// <summary>
        /// The offset lookups read TargetDiskInfo.diskLayout on every call, so the object set here
        /// is the one whose layout decides where every partition is written.
        /// </summary>
        public DiskInfo TargetDiskInfo
        {
            get { return _targetDiskInfo; }
            set { _targetDiskInfo = value; }
        }

        #endregion


        #region Public / Internal Methods

        /// <summary>
        /// Cancels the process.
        /// </summary>
        public void Cancel()
        {
            // Only sets the flag; the running restore notices it at its next check, and a raw
            // partition copy already in progress finishes first.
            HasBeenCanceled = true;
        }

        /// <summary>
        /// Cancels the process Async.
        /// </summary>
        public async Task CancelAsync()
        {
            // Returns at once if no restore is running; otherwise it checks IsRunning every 100 ms
            // and completes once the restore's finally block has cleared it.
            HasBeenCanceled = true;
            while (this.IsRunning)
                await Task.Delay(100);
        }

        /// <summary>
        /// Byte position of the next unread data in the single image file. It starts at 512, past
        /// the block the MBR path writes to disk offset 0, and grows by each partition's or
        /// volume's share as that share is consumed, so the entries must be visited in image order.
        /// Only the GPT branch resets it, to 0; an MBR restore starts from whatever value the field
        /// already holds.
        /// </summary>
        private long ImageOffset = 512;

        /// <summary>
        /// Restores the single image file onto the target disk.
        /// </summary>

        public void PerformRecovery()
        {
            try
            {
                // Both flags are set inside the try, so the finally block that clears IsRunning
                // covers every exit, including the early return below.
                HadError = false;
                IsRunning = true;
                char systemVolumeLetter = 'C';
                char volumeLetter;
                CysariaUtils cysaria = new CysariaUtils();

                // In most branches, entries below this index are copied raw and entries from this
                // index on are restored from the mount devices' bitmaps.
                srcSystemFileIndex = (int)_imageHeader.fileSystemIndex;
                // 移行先ドライブ上にパーティションを作成
                if (!cysaria.recoveryPartition(_imageHeader, TargetDiskInfo, _cloneBigToSmall, _justCloneOS, _isNeededResize, _targetSize))
                {
                    // Returning here still runs the finally block, which clears IsRunning and,
                    // because HadError is true, does not raise RecoveryFinished.
                    Exception exc = new ApplicationException("Create Partition Failed.");
                    HadError = true;
                    RecoveryFailed?.Invoke(exc);
                    return;
                }
                // Update target disk info
                TargetDiskInfo.diskLayout = cysaria.getDiskPartition(TargetDiskInfo.diskItem.diskValue);

                // Runs only when the OS major version is 6 or higher, after the new layout has
                // been read and before the writer opens the disk.
                if (Environment.OSVersion.Version.Major >= 6)
                    TargetDiskInfo.physicalDisk.SetOnlineStatus(false, false);

                // Counters shared by both partition-table paths: totalCount for progress,
                // mountCount as the next unused mount device, and the per-entry size and target
                // position.
                targetDriveIndex = 0;
                int totalCount = 0;
                int mountCount = 0;
                long sectorsToCopy = 0;
                long targetOffset = 0;

                // A partitionStyle of 0 selects the MBR table in the header; any other value is
                // handled by the GPT branch.
                if (_imageHeader.partitionStyle.Equals(0))
                {
                    // totalCount counts only entries with a non-zero length and serves as the
                    // progress total in the unrestricted MBR branch.
                    for (int i = 0; i < _imageHeader.mbrPartition.PartitionEntry.Length; i++)
                    {
                        if (_imageHeader.mbrPartition.PartitionEntry[i].PartitionLength != 0)
                        {
                            totalCount++;
                        }
                    }

                    // readLength starts at 1 MiB and is shrunk in the copy loops for the tail of
                    // each range, then set back to 1 MiB before the next range.
                    int readLength = 1048576;
                    byte[] byteBuffer = new byte[1048576];
                    // Writer and reader are built on the same array, and only a byte count passes
                    // from ReadBlocks to WriteBlocks, so each write sends out what the read before
                    // it left in that shared buffer.
                    using (RawDiskIO writer = new RawDiskIO(byteBuffer))
                    {
                        using (RawDiskIO reader = new RawDiskIO(byteBuffer))
                        {
                            // Open the reader
                            reader.OpenForReading(_sourcePath);

                            // Open the writer
                            writer.OpenForWriting(DiskType.HardDisk, TargetDiskInfo.diskItem.diskValue, FileAccess.ReadWrite);

                            // srcSystemSize is the byte size used for the system entry: the shrunk
                            // volume size when that is above zero, otherwise the full volume size.
                            UInt64 srcSystemSize = 0;
                            foreach (MountDevice dev in this._imageHeader.mountDevices)
                            {
                                // Contains matches any volume name with a capital C anywhere in
                                // it, and a later match overwrites an earlier one; with no match
                                // the size stays 0.
                                if (dev.volumeName.Contains("C"))
                                {
                                    if (dev.volumeSizeShrinked > 0)
                                        srcSystemSize = (UInt64)dev.volumeSizeShrinked;
                                    // Normal
                                    else
                                        srcSystemSize = (UInt64)dev.volumeSize;
                                }
                            }

                            // The image's first ImageOffset bytes (512 on a fresh instance) go to
                            // disk offset 0 before any partition data is written.
                            reader.Position = 0;
                            reader.Length = ImageOffset;
                            writer.Position = 0;
                            // With 512 below readLength, the loop body runs once, and a zero read
                            // ends it without a write.
                            for (int i = 0; i < ImageOffset; i += readLength)
                            {
                                int result = reader.ReadBlocks(byteBuffer.Length);
                                if (result == 0)
                                {
                                    break;
                                }
                                writer.WriteBlocks(result);
                            }

                            // Declared outside the entry loop, so they keep their values from one
                            // volume to the next within this call; see the zero test in the run
                            // walk.
                            long readerPos = 0;
                            long writerPos = 0;
                            long runClusters = 0;

                            // Restricted branch: only non-empty entries up to the system index are
                            // handled, and among mount devices only the C volume is written.
                            if (this._cloneBigToSmall && this._justCloneOS)
                            {
                                for (int i = 0; i < _imageHeader.mbrPartition.PartitionEntry.Length; i++)
                                {
                                    if (HasBeenCanceled) break;
                                    // Entries after the system index fail this test and are
                                    // neither copied nor counted in targetDriveIndex.
                                    if (_imageHeader.mbrPartition.PartitionEntry[i].PartitionLength != 0 && srcSystemFileIndex >= i)
                                    {
                                        // Reports the entry index plus one against totalCount,
                                        // which still counts every non-empty entry, including
                                        // those past the system index.
                                        RecoveryPartitionCount.Invoke(i + 1, totalCount);

                                        // logText is overwritten here, so from now on it holds
                                        // only the latest entry line; the header lines are already
                                        // in the file.
                                        this.logText = String.Format("Type =  {0} \n", _imageHeader.mbrPartition.PartitionEntry[i].Mbr.PartitionType);
                                        File.AppendAllText(this.logFilePath, this.logText);

                                        MbrPartitionEntryWrapper targetMBR = _imageHeader.mbrPartition.PartitionEntry[i];

                                        // With resize on, the system entry's byte count comes from
                                        // the mount-device size, shrunk or full, instead of the
                                        // partition length in the header.
                                        if (_isNeededResize && srcSystemFileIndex == i)
                                        {
                                            sectorsToCopy = (long)srcSystemSize;
                                        }
                                        else
                                        {
                                            sectorsToCopy = _imageHeader.mbrPartition.PartitionEntry[i].PartitionLength;
                                        }
                                        // The lookup uses targetDriveIndex as it stands before
                                        // this entry's own increment at the end of the iteration.
                                        targetOffset = GetMbrOffset(_imageHeader.mbrPartition.PartitionEntry[i].Mbr.PartitionType);
                                        // Entries before the system index have no bitmap and are
                                        // copied raw from the current image position; ImageOffset
                                        // then moves past their full length.
                                        if (srcSystemFileIndex > i)
                                        {
                                            readLength = 1048576;
                                            reader.Position = ImageOffset;
                                            reader.Length = sectorsToCopy;
                                            writer.Position = targetOffset;
                                            writer.Length = sectorsToCopy;
                                            // Worked example for 2.5 MiB: the passes at 0 and 1
                                            // MiB keep a 1 MiB stride; at 2 MiB only 0.5 MiB
                                            // remains, so readLength drops to 0.5 MiB and the loop
                                            // ends at 2.5 MiB after three reads. Each ReadBlocks
                                            // still asks for byteBuffer.Length; readLength only
                                            // sets the stride, and a zero read ends the copy
                                            // early.
                                            for (long sector = 0; sector < sectorsToCopy; sector += readLength)
                                            {
                                                int result = reader.ReadBlocks(byteBuffer.Length);
                                                if (result == 0)
                                                {
                                                    break;
                                                }
                                                writer.WriteBlocks(result);

                                                if ((sectorsToCopy - sector) < readLength)
                                                {
                                                    readLength = (int)(sectorsToCopy - sector);
                                                }
                                            }
                                            // Update source offset.
                                            ImageOffset += sectorsToCopy;
                                        }
                                        // Just System Partition can't have VSS Image
                                        // Recovery System Partition
                                        if (srcSystemFileIndex <= i && mountCount < _imageHeader.mountDevices.Count)
                                        {
                                            // The volume name with colons removed must be exactly
                                            // one character; char.Parse throws otherwise, and the
                                            // outer catch turns that into RecoveryFailed.
                                            string tempStr = _imageHeader.mountDevices[mountCount].volumeName.Replace(":", "");
                                            volumeLetter = char.Parse(tempStr);
                                            // Only the C volume is restored in this mode. Another
                                            // volume's packed data, mount device and target entry
                                            // are passed over.
                                            if (volumeLetter != systemVolumeLetter)
                                            {
                                                ImageOffset += (long)_imageHeader.mountDevices[mountCount].bitmapAllocated;
                                                mountCount++;
                                                // Incremented here because continue skips the
                                                // increment at the end of the entry, so a
                                                // passed-over volume still takes one target slot.
                                                targetDriveIndex++;
                                                continue;
                                            }

                                            // Tells listeners a new volume begins before the
                                            // per-chunk reports that follow.
                                            RecoveriedSectorsOfItem.Invoke(0, 0);

                                            System.Collections.Generic.List<BitmapInfo> bitmapInfoList = _imageHeader.mountDevices[mountCount].bitmapInfos;
                                            long totalSectors = 0;

                                            long totalRatio = 0;

                                            // bitmapAllocated is the byte length of this volume's
                                            // packed data in the image: it is the total sent with
                                            // each progress report and the amount ImageOffset
                                            // skips after the volume.
                                            ulong srcBitmapAllocated = this._imageHeader.mountDevices[mountCount].bitmapAllocated;

                                            // Each BitmapInfo is a run of allocateCount clusters,
                                            // used or free. totalRatio sums all runs and so gives
                                            // the run's end on the volume; totalSectors sums used
                                            // runs only and gives its end in the packed image,
                                            // where free runs take no space.
                                            foreach (BitmapInfo bitmapInfo in bitmapInfoList)
                                            {
                                                runClusters = bitmapInfo.allocateCount;
                                                totalRatio += runClusters;

                                                if (!bitmapInfo.allocateStatus)
                                                    continue;

                                                // Example with runs used 10, free 5, used 3 and
                                                // 4096-byte clusters: the first used run is read and
                                                // written at offset 0 for 40960 bytes; the free run
                                                // only lifts totalRatio to 15; the last run has
                                                // totalSectors 13 and totalRatio 18, so it is read
                                                // at (13-3)*4096 = 40960 and written at (18-3)*4096
                                                // = 61440.
                                                totalSectors += bitmapInfo.allocateCount;
                                                // While readerPos and writerPos are still 0, the run
                                                // is the first used one of this call and is placed
                                                // at offset 0 on both sides, whatever free clusters
                                                // come before it. After the first run both stay
                                                // non-zero, so every later run, also on later
                                                // volumes, uses the cluster formulas.
                                                readerPos = readerPos == 0 ? 0 : (totalSectors - runClusters) * reader.BytePerCluster;
                                                writerPos = writerPos == 0 ? 0 : (totalRatio - runClusters) * reader.BytePerCluster;

                                                // The read starts past ImageOffset, where this
                                                // volume's packed data begins, and the write starts
                                                // at the target partition's offset found for this
                                                // entry.
                                                reader.Position = ImageOffset + readerPos;
                                                // reader.Length bounds the chunk loop below to
                                                // exactly this run's bytes.
                                                reader.Length = runClusters * reader.BytePerCluster;
                                                writer.Position = targetOffset + writerPos;

                                                Console.WriteLine($"Reader cluster count :  {bitmapInfo.allocateCount}, Reader Length : {reader.Length}, Reader Position : {reader.Position}, Writer Position : {writer.Position}");

                                                long count = 0;
                                                long readerTemp = 0;
                                                readLength = 1048576;

                                                // Copies one run in chunks of at most 1 MiB,
                                                // shrinking readLength for the tail so that the last
                                                // request matches what is left of reader.Length.
                                                for (long sector = 0; sector < reader.Length; sector += readLength)

                                                {
                                                    if (HasBeenCanceled) break;
                                                    int result = reader.ReadBlocks(readLength);        // Read the data from the reader
                                                    // A zero read is only logged: WriteBlocks(0) still
                                                    // runs and readerTemp counts a full readLength as
                                                    // done, so the loop still moves on to the run's end.
                                                    if (result == 0)
                                                    {
                                                        Console.WriteLine($"Position :  {reader.Position}");
                                                    }
                                                    writer.WriteBlocks(result);                        // Write it to the "disk"

                                                    RecoveriedSectorsOfItem.Invoke(srcBitmapAllocated, (ulong)result);

                                                    // Example for a 2.5 MiB run, if each read returns
                                                    // what it asks for: 1 MiB leaves count at 1.5 MiB,
                                                    // the next 1 MiB leaves 0.5 MiB and readLength drops
                                                    // to that, and the third read leaves 0, so the break
                                                    // ends the run.
                                                    readerTemp += result == 0 ? readLength : result;
                                                    count = reader.Length - readerTemp;
                                                    if (count < readLength && count > 0)
                                                        readLength = (int)count;

                                                    if (count == 0) break;
                                                }
                                                // From here only the fact that they are non-zero
                                                // matters, since the next used run recomputes both
                                                // positions from the cluster totals.
                                                readerPos = writerPos = totalRatio;
                                            }
                                            // Skips the volume's whole packed block even after a
                                            // cancel in the middle, so ImageOffset lands on the
                                            // data of the next entry.
                                            ImageOffset += (long)srcBitmapAllocated;

                                            mountCount++;
                                        }
                                        // One increment per processed entry keeps targetDriveIndex
                                        // aligned with the target layout for GetMbrOffset.
                                        targetDriveIndex++;
                                    }
                                }
                            }
                            else
                            {
                                // Unrestricted branch: every non-empty entry is visited, not only
                                // those up to the system index.
                                for (int i = 0; i < _imageHeader.mbrPartition.PartitionEntry.Length; i++)
                                {
                                    if (HasBeenCanceled) break;
                                    if (_imageHeader.mbrPartition.PartitionEntry[i].PartitionLength != 0)
                                    {
                                        RecoveryPartitionCount.Invoke(i + 1, totalCount);

                                        this.logText = String.Format("Type =  {0} \n", _imageHeader.mbrPartition.PartitionEntry[i].Mbr.PartitionType);
                                        File.AppendAllText(this.logFilePath, this.logText);

                                        MbrPartitionEntryWrapper targetMBR = _imageHeader.mbrPartition.PartitionEntry[i];

                                        // Unlike the restricted branch, the system entry always
                                        // takes srcSystemSize here, whether or not resize was
                                        // asked for.
                                        if (srcSystemFileIndex == i)
                                        {
                                            sectorsToCopy = (long)srcSystemSize;
                                        }
                                        else
                                        {
                                            sectorsToCopy = _imageHeader.mbrPartition.PartitionEntry[i].PartitionLength;
                                        }
                                        targetOffset = GetMbrOffset(_imageHeader.mbrPartition.PartitionEntry[i].Mbr.PartitionType);

                                        // Entries before the system index are copied raw, as in
                                        // the restricted branch, and ImageOffset moves past them.
                                        if (srcSystemFileIndex > i)
                                        {
                                            readLength = 1048576;
                                            reader.Position = ImageOffset;
                                            reader.Length = sectorsToCopy;
                                            writer.Position = targetOffset;
                                            writer.Length = sectorsToCopy;
                                            for (long sector = 0; sector < sectorsToCopy; sector += readLength)
                                            {
                                                int result = reader.ReadBlocks(byteBuffer.Length);
                                                if (result == 0)
                                                {
                                                    break;
                                                }
                                                writer.WriteBlocks(result);

                                                if ((sectorsToCopy - sector) < readLength)
                                                {
                                                    readLength = (int)(sectorsToCopy - sector);
                                                }
                                            }
                                            ImageOffset += sectorsToCopy;
                                        }
                                        // Just System Partition can have VSS Image & Recovery 
                                        if (srcSystemFileIndex <= i)
                                        {
                                            // From the system index on, each entry takes the next
                                            // mount device while any remain, with no check on its
                                            // letter, so the mount devices must be listed in
                                            // partition order.
                                            if (mountCount < _imageHeader.mountDevices.Count)
                                            {
                                                string tempStr = _imageHeader.mountDevices[mountCount].volumeName.Replace(":", "");
                                                volumeLetter = char.Parse(tempStr);

                                                // System Drive or Basic Data with VSS

                                                RecoveriedSectorsOfItem.Invoke(0, 0);

                                                // Same run walk as in the restricted branch, with
                                                // the same cluster arithmetic and the same shared
                                                // readerPos and writerPos.
                                                System.Collections.Generic.List<BitmapInfo> bitmapInfoList = _imageHeader.mountDevices[mountCount].bitmapInfos;
                                                long totalSectors = 0;

                                                long totalRatio = 0;

                                                ulong srcBitmapAllocated = this._imageHeader.mountDevices[mountCount].bitmapAllocated;

                                                foreach (BitmapInfo bitmapInfo in bitmapInfoList)
                                                {
                                                    runClusters = bitmapInfo.allocateCount;
                                                    totalRatio += runClusters;

                                                    if (!bitmapInfo.allocateStatus)
                                                        continue;

                                                    totalSectors += bitmapInfo.allocateCount;

                                                    readerPos = readerPos == 0 ? 0 : (totalSectors - runClusters) * reader.BytePerCluster;
                                                    writerPos = writerPos == 0 ? 0 : (totalRatio - runClusters) * reader.BytePerCluster;

                                                    reader.Position = ImageOffset + readerPos;
                                                    reader.Length = runClusters * reader.BytePerCluster;
                                                    writer.Position = targetOffset + writerPos;

                                                    Console.WriteLine($"Reader cluster count :  {bitmapInfo.allocateCount}, Reader Length : {reader.Length}, Reader Position : {reader.Position}, Writer Position : {writer.Position}");

                                                    long count = 0;
                                                    long readerTemp = 0;
                                                    readLength = 1048576;

                                                    for (long sector = 0; sector < reader.Length; sector += readLength)
                                                    {
                                                        if (HasBeenCanceled) break;
                                                        int result = reader.ReadBlocks(readLength);        // Read the data from the reader
                                                        if (result == 0)
                                                        {
                                                            Console.WriteLine($"Position :  {reader.Position}");
                                                        }
                                                        writer.WriteBlocks(result);                        // Write it to the "disk"
                                                        RecoveriedSectorsOfItem.Invoke(srcBitmapAllocated, (ulong)result);
                                                        readerTemp += result == 0 ? readLength : result;
                                                        count = reader.Length - readerTemp;
                                                        if (count < readLength && count > 0)
                                                            readLength = (int)count;

                                                        if (count == 0) break;
                                                    }
                                                    readerPos = writerPos = totalRatio;
                                                }
                                                ImageOffset += (long)srcBitmapAllocated;

                                                mountCount++;
                                            }

                                            // A recovery-type entry at or after the system index
                                            // is also copied raw, after any volume restore for the
                                            // same entry, reading from ImageOffset as that restore
                                            // left it.
                                            if (_imageHeader.mbrPartition.PartitionEntry[i].Mbr.PartitionType == Constants.PARTITION_MBR_RECOVERY)
                                            {
                                                // Recovery Partition

                                                readLength = 1048576;
                                                reader.Position = ImageOffset;
                                                reader.Length = sectorsToCopy;
                                                writer.Position = targetOffset;
                                                writer.Length = sectorsToCopy;
                                                for (long sector = 0; sector < sectorsToCopy; sector += readLength)
                                                {
                                                    int result = reader.ReadBlocks(byteBuffer.Length);
                                                    if (result == 0)
                                                    {
                                                        break;
                                                    }
                                                    writer.WriteBlocks(result);

                                                    if ((sectorsToCopy - sector) < readLength)
                                                    {
                                                        readLength = (int)(sectorsToCopy - sector);
                                                    }
                                                }
                                                ImageOffset += sectorsToCopy;
                                            }
                                        }
                                        // Every non-empty entry moves the target index by one
                                        // here, whether it was copied, restored or only logged.
                                        targetDriveIndex++;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // GPTの場合、Copy回数をあらかじめ算出しておく
                    for (int i = 0; i < _imageHeader.gptPartition.PartitionEntry.Length; i++)
                    {
                        if (_imageHeader.gptPartition.PartitionEntry[i].PartitionLength != 0)
                        {
                            totalCount++;
                        }
                    }
                    // GPT対応なのでリセットしておく。
                    ImageOffset = 0;

                    // No copy to disk offset 0 happens in this branch, and ImageOffset has just
                    // been reset to 0, so GPT partition data starts at the first byte of the
                    // image.
                    int readLength = 1048576;
                    byte[] byteBuffer = new byte[1048576];
                    using (RawDiskIO writer = new RawDiskIO(byteBuffer))
                    {
                        using (RawDiskIO reader = new RawDiskIO(byteBuffer))
                        {
                            // Open the reader
                            reader.OpenForReading(_sourcePath);

                            // Open the writer
                            writer.OpenForWriting(DiskType.HardDisk, TargetDiskInfo.diskItem.diskValue, FileAccess.ReadWrite);

                            // Declared outside the entry loop, as in the MBR path, so the
                            // zero-offset case for a first used run applies only once per call.
                            long readerPos = 0;
                            long writerPos = 0;
                            long runClusters = 0;

                            // Restricted GPT branch: non-empty entries up to the system index,
                            // with only the C volume restored among basic-data entries.
                            if (this._cloneBigToSmall && this._justCloneOS)
                            {
                                for (int i = 0; i < _imageHeader.gptPartition.PartitionEntry.Length; i++)
                                {
                                    if (HasBeenCanceled) break;
                                    // Entries after the system index or with zero length are left
                                    // out and do not move targetDriveIndex.
                                    if (_imageHeader.gptPartition.PartitionEntry[i].PartitionLength != 0 && srcSystemFileIndex >= i)
                                    {
                                        // Recovery entries, and MSR entries unless deviceType is
                                        // 1, are skipped; the recovery partition's data in the
                                        // image is passed over. continue also bypasses
                                        // targetDriveIndex++, so skipped entries take no slot in
                                        // the target index.
                                        if (((!_imageHeader.deviceType.Equals(1)) &&
                                             (_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_MSR_GUID)) ||
                                            (_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID))
                                        {
                                            if (_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID)
                                                ImageOffset += _imageHeader.gptPartition.PartitionEntry[i].PartitionLength;
                                            continue;
                                        }

                                        // Here the reported total is srcSystemFileIndex + 1, not
                                        // totalCount.
                                        RecoveryPartitionCount.Invoke(i + 1, srcSystemFileIndex + 1);

                                        this.logText = String.Format("Type =  {0} \n", _imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType);
                                        File.AppendAllText(this.logFilePath, this.logText);

                                        GptPartitionEntryWrapper targetGPT = _imageHeader.gptPartition.PartitionEntry[i];

                                        sectorsToCopy = _imageHeader.gptPartition.PartitionEntry[i].PartitionLength;

                                        // GetGptOffset resolves basic-data entries by
                                        // targetDriveIndex and other types by the first target
                                        // entry of the same type.
                                        targetOffset = GetGptOffset(_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType);

                                        // Reached by MSR entries only when deviceType is 1, since
                                        // otherwise the skip above takes them; system and MSR
                                        // entries are copied raw and ImageOffset moves past their
                                        // full length.
                                        if ((_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_MSR_GUID) ||
                                            (_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID))
                                        {
                                            readLength = 1048576;
                                            reader.Position = ImageOffset;
                                            reader.Length = sectorsToCopy;
                                            writer.Position = targetOffset;
                                            writer.Length = sectorsToCopy;
                                            for (long sector = 0; sector < sectorsToCopy; sector += readLength)
                                            {
                                                int result = reader.ReadBlocks(byteBuffer.Length);
                                                if (result == 0)
                                                {
                                                    break;
                                                }
                                                writer.WriteBlocks(result);

                                                if ((sectorsToCopy - sector) < readLength)
                                                {
                                                    readLength = (int)(sectorsToCopy - sector);
                                                }
                                            }
                                            // Update source offset.
                                            ImageOffset += sectorsToCopy;
                                        }

                                        // Basic-data entries take the next mount device while any
                                        // remain; the letter test below decides whether that
                                        // volume is written or passed over.
                                        if ((_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID) &&
                                             (srcSystemFileIndex >= i) && (mountCount < _imageHeader.mountDevices.Count))
                                        {
                                            string tempStr = _imageHeader.mountDevices[mountCount].volumeName.Replace(":", "");
                                            char tempLetter = char.Parse(tempStr);
                                            if (tempLetter != systemVolumeLetter)
                                            {
                                                // Skips the non-C volume's packed bytes; the
                                                // targetDriveIndex increment that follows stands in
                                                // for the one continue skips at the end of the
                                                // entry.
                                                ImageOffset += (long)_imageHeader.mountDevices[mountCount].bitmapAllocated;
                                                mountCount++;
                                                targetDriveIndex++;
                                                continue;
                                            }

                                            volumeLetter = char.Parse(_imageHeader.mountDevices[mountCount].volumeName.Replace(":", ""));

                                            // System Drive or Basic Data with VSS

                                            string tempVolume = String.Format("{0}:\\", volumeLetter);

                                            RecoveriedSectorsOfItem.Invoke(0, 0);

                                            System.Collections.Generic.List<BitmapInfo> bitmapInfoList = _imageHeader.mountDevices[mountCount].bitmapInfos;
                                            ulong srcBitmapAllocated = this._imageHeader.mountDevices[mountCount].bitmapAllocated;

                                            long readerPosCurrentCluster = 0;
                                            long totalRatio = 0;

                                            foreach (BitmapInfo bitmapInfo in bitmapInfoList)
                                            {
                                                runClusters = bitmapInfo.allocateCount;
                                                totalRatio += runClusters;

                                                if (!bitmapInfo.allocateStatus)
                                                    continue;

                                                // readerPosCurrentCluster has the role totalSectors
                                                // has in the MBR path: used clusters so far, which
                                                // is the run's end in the packed image.
                                                readerPosCurrentCluster += runClusters;

                                                readerPos = readerPos == 0 ? 0 : (readerPosCurrentCluster - runClusters) * reader.BytePerCluster;
                                                writerPos = writerPos == 0 ? 0 : (totalRatio - runClusters) * reader.BytePerCluster;

                                                reader.Position = ImageOffset + readerPos;
                                                reader.Length = runClusters * reader.BytePerCluster;
                                                writer.Position = targetOffset + writerPos;

                                                Console.WriteLine($"Reader cluster count :  {bitmapInfo.allocateCount}, Reader Length : {reader.Length}, Reader Position : {reader.Position}, Writer Position : {writer.Position}");

                                                long count = 0;
                                                long readerTemp = 0;
                                                readLength = 1048576;

                                                for (long sector = 0; sector < reader.Length; sector += readLength)
                                                {
                                                    if (HasBeenCanceled) break;
                                                    int result = reader.ReadBlocks(readLength);        // Read the data from the reader
                                                    if (result == 0)
                                                    {
                                                        Console.WriteLine($"Position :  {reader.Position}");
                                                    }
                                                    writer.WriteBlocks(result);                        // Write it to the "disk"

                                                    RecoveriedSectorsOfItem.Invoke(srcBitmapAllocated, (ulong)result);

                                                    readerTemp += result == 0 ? readLength : result;
                                                    count = reader.Length - readerTemp;
                                                    if (count > 0 && count < readLength)
                                                        readLength = (int)count;

                                                    if (count == 0) break;
                                                }
                                                readerPos = writerPos = totalRatio;
                                            }
                                            // Moves past the whole packed block of this volume, as
                                            // in the MBR path.
                                            ImageOffset += (long)srcBitmapAllocated;

                                            mountCount++;
                                        }
                                        // Entries of other types that were neither copied nor
                                        // restored still take a target slot here.
                                        targetDriveIndex++;
                                    }
                                }
                            }
                            else
                            {
                                // Unrestricted GPT branch with no length check: empty entries are
                                // also logged, reported and counted in targetDriveIndex, and the
                                // reported current index can pass totalCount, which counts only
                                // non-empty entries.
                                for (int i = 0; i < _imageHeader.gptPartition.PartitionEntry.Length; i++)
                                {
                                    if (HasBeenCanceled) break;

                                    RecoveryPartitionCount.Invoke(i + 1, totalCount);

                                    this.logText = String.Format("Type =  {0} \n", _imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType);
                                    File.AppendAllText(this.logFilePath, this.logText);

                                    GptPartitionEntryWrapper targetGPT = _imageHeader.gptPartition.PartitionEntry[i];

                                    sectorsToCopy = _imageHeader.gptPartition.PartitionEntry[i].PartitionLength;

                                    targetOffset = GetGptOffset(_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType);

                                    // A deviceType of 1 adds MSR entries to the raw copy set;
                                    // otherwise only system and recovery entries are copied raw.
                                    if (_imageHeader.deviceType.Equals(1))
                                    {
                                        if ((_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_MSR_GUID) ||
                                            (_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID) ||
                                            (_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID))
                                        {
                                            readLength = 1048576;
                                            reader.Position = ImageOffset;
                                            reader.Length = sectorsToCopy;
                                            writer.Position = targetOffset;
                                            writer.Length = sectorsToCopy;
                                            for (long sector = 0; sector < sectorsToCopy; sector += readLength)
                                            {
                                                int result = reader.ReadBlocks(byteBuffer.Length);
                                                if (result == 0)
                                                {
                                                    break;
                                                }
                                                writer.WriteBlocks(result);

                                                if ((sectorsToCopy - sector) < readLength)
                                                {
                                                    readLength = (int)(sectorsToCopy - sector);
                                                }
                                            }
                                            ImageOffset += sectorsToCopy;
                                        }
                                    }
                                    else
                                    {
                                        if ((_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID) ||
                                            (_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID))
                                        {
                                            readLength = 1048576;
                                            reader.Position = ImageOffset;
                                            reader.Length = sectorsToCopy;
                                            writer.Position = targetOffset;
                                            writer.Length = sectorsToCopy;
                                            for (long sector = 0; sector < sectorsToCopy; sector += readLength)
                                            {
                                                int result = reader.ReadBlocks(byteBuffer.Length);
                                                if (result == 0)
                                                {
                                                    break;
                                                }
                                                writer.WriteBlocks(result);

                                                if ((sectorsToCopy - sector) < readLength)
                                                {
                                                    readLength = (int)(sectorsToCopy - sector);
                                                }
                                            }
                                            ImageOffset += sectorsToCopy;
                                        }
                                    }

                                    // Every basic-data entry takes the next mount device, whatever
                                    // its letter, while any remain; after the last device, further
                                    // basic-data entries are only logged and counted.
                                    if (_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID &&
                                        mountCount < _imageHeader.mountDevices.Count)
                                    {
                                        volumeLetter = char.Parse(_imageHeader.mountDevices[mountCount].volumeName.Replace(":", ""));

                                        // System Drive or Basic Data with VSS

                                        string tempVolume = String.Format("{0}:\\", volumeLetter);

                                        RecoveriedSectorsOfItem.Invoke(0, 0);

                                        System.Collections.Generic.List<BitmapInfo> bitmapInfoList = _imageHeader.mountDevices[mountCount].bitmapInfos;
                                        ulong srcBitmapAllocated = this._imageHeader.mountDevices[mountCount].bitmapAllocated;

                                        long readerPosCurrentCluster = 0;
                                        long totalRatio = 0;

                                        foreach (BitmapInfo bitmapInfo in bitmapInfoList)
                                        {
                                            runClusters = bitmapInfo.allocateCount;
                                            totalRatio += runClusters;

                                            if (!bitmapInfo.allocateStatus)
                                                continue;

                                            readerPosCurrentCluster += runClusters;

                                            readerPos = readerPos == 0 ? 0 : (readerPosCurrentCluster - runClusters) * reader.BytePerCluster;
                                            writerPos = writerPos == 0 ? 0 : (totalRatio - runClusters) * reader.BytePerCluster;

                                            reader.Position = ImageOffset + readerPos;
                                            reader.Length = runClusters * reader.BytePerCluster;
                                            writer.Position = targetOffset + writerPos;

                                            Console.WriteLine($"Reader cluster count :  {bitmapInfo.allocateCount}, Reader Length : {reader.Length}, Reader Position : {reader.Position}, Writer Position : {writer.Position}");

                                            long count = 0;
                                            long readerTemp = 0;
                                            readLength = 1048576;

                                            for (long sector = 0; sector < reader.Length; sector += readLength)
                                            {
                                                if (HasBeenCanceled) break;
                                                int result = reader.ReadBlocks(readLength);        // Read the data from the reader
                                                if (result == 0)
                                                {
                                                    Console.WriteLine($"Position :  {reader.Position}");
                                                }
                                                writer.WriteBlocks(result);                        // Write it to the "disk"

                                                RecoveriedSectorsOfItem.Invoke(srcBitmapAllocated, (ulong)result);
                                                readerTemp += result == 0 ? readLength : result;
                                                count = reader.Length - readerTemp;
                                                if (count > 0 && count < readLength)
                                                    readLength = (int)count;

                                                if (count == 0) break;
                                            }
                                            readerPos = writerPos = totalRatio;
                                        }
                                        ImageOffset += (long)srcBitmapAllocated;

                                        mountCount++;
                                    }
                                    // Increments for every entry of the table, matching the layout
                                    // index GetGptOffset uses for basic-data entries.
                                    targetDriveIndex++;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from partition creation, name parsing, index lookups, event
                // handlers or disk I/O ends the restore here; the using blocks have already closed
                // both handles.
                HadError = true;
                RecoveryFailed?.Invoke(ex);
            }
            finally
            {
                // Runs on every exit, including the early return after a failed partition
                // creation. A cancel does not set HadError, so a cancelled restore also raises
                // RecoveryFinished.
                IsRunning = false;
                if (!HadError)
                {
                    RecoveryFinished?.Invoke();
                }
            }
        }

        /// <summary>
        /// Returns the byte start of the target partition for a source entry of the given type. A
        /// basic-data type is resolved by position: once any target entry has that type, the entry
        /// at targetDriveIndex is returned, so the caller's counter must match the target layout.
        /// Other types return the first target entry of that type. With no match the result is 0,
        /// the disk's first byte; a targetDriveIndex past the layout throws
        /// IndexOutOfRangeException.
        /// </summary>
        private long GetGptOffset(Guid _targetGuid)
        {
            for (int i = 0; i < TargetDiskInfo.diskLayout.PartitionEntry.Length; i++)
            {
                if (TargetDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == _targetGuid)
                {
                    if (_targetGuid == Constants.PARTITION_BASIC_DATA_GUID)
                        return TargetDiskInfo.diskLayout.PartitionEntry[this.targetDriveIndex].StartingOffset;
                    else
                        return TargetDiskInfo.diskLayout.PartitionEntry[i].StartingOffset;
                }
            }
            return 0;
        }

        /// <summary>
        /// Only checks whether the target layout has an entry of this MBR type; the offset returned
        /// is always that of the entry at targetDriveIndex, not of the entry that matched. For
        /// example, a source entry reached with targetDriveIndex 1 gets target entry 1's start as
        /// soon as any target entry shares its type. Without a match the result is 0, the disk's
        /// first byte.
        /// </summary>
        private long GetMbrOffset(byte _partitionType)
        {
            for (int i = 0; i < TargetDiskInfo.diskLayout.PartitionEntry.Length; i++)
            {
                if (TargetDiskInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType == _partitionType)
                    return TargetDiskInfo.diskLayout.PartitionEntry[this.targetDriveIndex].StartingOffset;
            }
            return 0;
        }

        /// <summary>
        /// Performs Recovery One by One
        /// </summary>
        public void PerformRecoveryOneByOne()

        {
            try
            {
                HadError = false;
                IsRunning = true;
                char systemVolumeLetter = 'C';
                char volumeLetter;
                CysariaUtils cysaria = new CysariaUtils();
                // As in PerformRecovery, entry indexes are compared with the header's system index
                // to choose between a raw file copy and a volume restore.
                srcSystemFileIndex = (int)_imageHeader.fileSystemIndex;

                // Same partition creation step as PerformRecovery; on failure the finally block
                // still clears IsRunning and leaves out RecoveryFinished.
                if (!cysaria.recoveryPartition(_imageHeader, TargetDiskInfo, _cloneBigToSmall, _justCloneOS, _isNeededResize, _targetSize))
                {
                    Exception exc = new ApplicationException("Create Partition Failed.");
                    HadError = true;
                    RecoveryFailed?.Invoke(exc);
                    return;
                }
                // Layout is read again after the partitions are recreated, as in PerformRecovery,
                // but the disk is not taken offline here.
                TargetDiskInfo.diskLayout = cysaria.getDiskPartition(TargetDiskInfo.diskItem.diskValue);
                // Shares targetDriveIndex with the offset lookups, so it must be reset before the
                // first entry.
                targetDriveIndex = 0;
                int totalCount = 0;
                int mountCount = 0;

                long sourceOffset = 0;
                long sectorsToCopy = 0;
                long targetOffset = 0;
                // Each entry's data comes from its own file, named after the entry index in the
                // loops below.
                string imagePathTemp = null;

                if (_imageHeader.partitionStyle.Equals(0))
                {
                    for (int i = 0; i < _imageHeader.mbrPartition.PartitionEntry.Length; i++)
                    {
                        if (_imageHeader.mbrPartition.PartitionEntry[i].PartitionLength != 0)
                        {
                            totalCount++;
                        }
                    }

                    // Restricted MBR branch of the per-file restore.
                    if (this._cloneBigToSmall && this._justCloneOS)
                    {
                        for (int i = 0; i < _imageHeader.mbrPartition.PartitionEntry.Length; i++)
                        {
                            if (HasBeenCanceled) break;
                            // Unlike the single-file path, this branch visits every non-empty
                            // entry, including those after the system index; the letter check
                            // below keeps only the C volume.
                            if (_imageHeader.mbrPartition.PartitionEntry[i].PartitionLength != 0)
                            {
                                // The total reported is srcSystemFileIndex + 1 even though entries
                                // past the system index are also visited.
                                RecoveryPartitionCount.Invoke(i + 1, srcSystemFileIndex + 1);
                                Console.WriteLine(String.Format("Type = {0}", _imageHeader.mbrPartition.PartitionEntry[i].Mbr.PartitionType));
                                sourceOffset = _imageHeader.mbrPartition.PartitionEntry[i].StartingOffset;
                                sectorsToCopy = _imageHeader.mbrPartition.PartitionEntry[i].PartitionLength;
                                targetOffset = GetMbrOffset(_imageHeader.mbrPartition.PartitionEntry[i].Mbr.PartitionType);
                                // Replaces everything from the last underscore with _<index>.img:
                                // for a source path ending in disk_x.img, entry 2 reads
                                // disk_2.img. A path with no underscore makes LastIndexOf return
                                // -1 and Substring throw ArgumentOutOfRangeException, which ends
                                // the restore through the outer catch.
                                imagePathTemp = _sourcePath.Substring(0, _sourcePath.LastIndexOf("_")) + "_" + i.ToString() + ".img";
                                // Entries before the system index are written whole from their
                                // files; ClonePartition rethrows its errors, so a failure here
                                // stops the whole restore.
                                if (srcSystemFileIndex > i)
                                {
                                    ClonePartition(sourceOffset, sectorsToCopy, targetOffset, imagePathTemp);
                                }
                                // Just System Partition can't have VSS Image
                                // Recovery System Partition
                                if (srcSystemFileIndex <= i)
                                {
                                    if (mountCount < _imageHeader.mountDevices.Count)
                                    {
                                        volumeLetter = char.Parse(_imageHeader.mountDevices[mountCount].volumeName.Replace(":", ""));
                                        // Only the C volume is restored; other volumes from the
                                        // system index on still use up their mount device through
                                        // the increment below, so later entries stay paired with
                                        // the right device.
                                        if (volumeLetter == systemVolumeLetter)
                                        {
                                            RecoveriedSectorsOfItem.Invoke(0, 0);
                                            System.Collections.Generic.List<BitmapInfo> bitmapInfoList = _imageHeader.mountDevices[mountCount].bitmapInfos;
                                            // ExecuteProcess reports its own errors through
                                            // RecoveryFailed and returns normally, so the loop
                                            // goes on with the next entry after a failed volume;
                                            // HadError then keeps RecoveryFinished from firing.
                                            ExecuteProcess(volumeLetter, bitmapInfoList, sectorsToCopy, targetOffset, imagePathTemp);
                                        }
                                        mountCount++;
                                    }
                                }
                                // One slot per non-empty entry, in header order, for GetMbrOffset.
                                targetDriveIndex++;
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < _imageHeader.mbrPartition.PartitionEntry.Length; i++)
                        {
                            if (HasBeenCanceled) break;
                            if (_imageHeader.mbrPartition.PartitionEntry[i].PartitionLength != 0)
                            {
                                // Unrestricted MBR branch: progress is reported against
                                // totalCount.
                                RecoveryPartitionCount.Invoke(i + 1, totalCount);

                                Console.WriteLine(String.Format("Type = {0}", _imageHeader.mbrPartition.PartitionEntry[i].Mbr.PartitionType));
                                sourceOffset = _imageHeader.mbrPartition.PartitionEntry[i].StartingOffset;
                                sectorsToCopy = _imageHeader.mbrPartition.PartitionEntry[i].PartitionLength;
                                targetOffset = GetMbrOffset(_imageHeader.mbrPartition.PartitionEntry[i].Mbr.PartitionType);
                                imagePathTemp = _sourcePath.Substring(0, _sourcePath.LastIndexOf("_")) + "_" + i.ToString() + ".img";
                                if (srcSystemFileIndex > i)
                                {
                                    ClonePartition(sourceOffset, sectorsToCopy, targetOffset, imagePathTemp);
                                }
                                // Just System Partition can have VSS Image & Recovery 
                                if (srcSystemFileIndex <= i)
                                {
                                    // From the system index on, mount devices are taken in order,
                                    // one per entry while any remain, without a letter check.
                                    if (mountCount < _imageHeader.mountDevices.Count)
                                    {
                                        volumeLetter = char.Parse(_imageHeader.mountDevices[mountCount].volumeName.Replace(":", ""));
                                        RecoveriedSectorsOfItem.Invoke(0, 0);
                                        System.Collections.Generic.List<BitmapInfo> bitmapInfoList = _imageHeader.mountDevices[mountCount].bitmapInfos;
                                        ExecuteProcess(volumeLetter, bitmapInfoList, sectorsToCopy, targetOffset, imagePathTemp);
                                        mountCount++;
                                    }
                                    // A recovery-type entry is also written whole from the same
                                    // file, after any volume restore for that entry.
                                    if (_imageHeader.mbrPartition.PartitionEntry[i].Mbr.PartitionType == Constants.PARTITION_MBR_RECOVERY)
                                    {
                                        ClonePartition(sourceOffset, sectorsToCopy, targetOffset, imagePathTemp);
                                    }
                                }
                                targetDriveIndex++;
                            }
                        }
                    }
                    // Sleep 1s
                    System.Threading.Thread.Sleep(1000);
                    // Clone MBR by 512 Bytes
                    imagePathTemp = _sourcePath.Substring(0, _sourcePath.LastIndexOf("_")) + "_" + "mbr.img";
                    // The 512-byte sector from "_mbr.img" is written to offset 0 after all
                    // partitions, unless the restore was cancelled. It replaces the boot sector and
                    // partition table that recoveryPartition laid down.
                    if (!HasBeenCanceled)
                        ClonePartition(0, 512, 0, imagePathTemp);
                }
                // GPT
                else
                {
                    for (int i = 0; i < _imageHeader.gptPartition.PartitionEntry.Length; i++)
                    {
                        if (_imageHeader.gptPartition.PartitionEntry[i].PartitionLength != 0)
                        {
                            totalCount++;
                        }
                    }

                    // Restricted GPT branch of the per-file restore.
                    if (this._cloneBigToSmall && this._justCloneOS)
                    {
                        for (int i = 0; i < _imageHeader.gptPartition.PartitionEntry.Length; i++)
                        {
                            if (HasBeenCanceled) break;
                            if (_imageHeader.gptPartition.PartitionEntry[i].PartitionLength != 0)
                            {
                                // MSR and recovery entries are skipped here whatever the
                                // deviceType, and continue bypasses targetDriveIndex++, so they
                                // take no slot in the target index.
                                if ((_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_MSR_GUID) ||
                                    (_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID))
                                {
                                    continue;
                                }
                                RecoveryPartitionCount.Invoke(i + 1, srcSystemFileIndex + 1);
                                Console.WriteLine(String.Format("Type = {0}", _imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType));
                                sourceOffset = _imageHeader.gptPartition.PartitionEntry[i].StartingOffset;
                                sectorsToCopy = _imageHeader.gptPartition.PartitionEntry[i].PartitionLength;
                                targetOffset = GetGptOffset(_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType);
                                imagePathTemp = _sourcePath.Substring(0, _sourcePath.LastIndexOf("_")) + "_" + i.ToString() + ".img";
                                // Only system entries are written raw in this branch.
                                if (_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID)
                                {
                                    ClonePartition(sourceOffset, sectorsToCopy, targetOffset, imagePathTemp);
                                }
                                // Basic-data entries up to the system index take the next mount
                                // device with no letter check; basic-data entries after it write
                                // nothing, use up no device and only move targetDriveIndex.
                                if ((_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID) &&
                                    (srcSystemFileIndex >= i) && (mountCount < _imageHeader.mountDevices.Count))
                                {
                                    volumeLetter = char.Parse(_imageHeader.mountDevices[mountCount].volumeName.Replace(":", ""));
                                    RecoveriedSectorsOfItem.Invoke(0, 0);
                                    System.Collections.Generic.List<BitmapInfo> bitmapInfoList = _imageHeader.mountDevices[mountCount].bitmapInfos;
                                    ExecuteProcess(volumeLetter, bitmapInfoList, sectorsToCopy, targetOffset, imagePathTemp);
                                    mountCount++;
                                }
                                targetDriveIndex++;
                            }
                        }
                    }
                    else
                    {
                        // No length check here, so empty entries are reported and move
                        // targetDriveIndex, as in PerformRecovery's unrestricted GPT loop.
                        for (int i = 0; i < _imageHeader.gptPartition.PartitionEntry.Length; i++)
                        {
                            if (HasBeenCanceled) break;
                            RecoveryPartitionCount.Invoke(i + 1, totalCount);

                            Console.WriteLine(String.Format("Type = {0}", _imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType));
                            sourceOffset = _imageHeader.gptPartition.PartitionEntry[i].StartingOffset;
                            sectorsToCopy = _imageHeader.gptPartition.PartitionEntry[i].PartitionLength;
                            targetOffset = GetGptOffset(_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType);
                            imagePathTemp = _sourcePath.Substring(0, _sourcePath.LastIndexOf("_")) + "_" + i.ToString() + ".img";
                            // A deviceType of 1 adds MSR entries to the set written whole from
                            // their files.
                            if (_imageHeader.deviceType.Equals(1))
                            {
                                if ((_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_MSR_GUID) ||
                                    (_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID) ||
                                    (_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID))
                                {
                                    ClonePartition(sourceOffset, sectorsToCopy, targetOffset, imagePathTemp);
                                }
                            }
                            else
                            {
                                if ((_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID) ||
                                    (_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID))
                                {
                                    ClonePartition(sourceOffset, sectorsToCopy, targetOffset, imagePathTemp);
                                }
                            }

                            // Each basic-data entry takes the next mount device in order while any
                            // remain, with no letter check.
                            if (_imageHeader.gptPartition.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID &&
                                mountCount < _imageHeader.mountDevices.Count)
                            {
                                volumeLetter = char.Parse(_imageHeader.mountDevices[mountCount].volumeName.Replace(":", ""));

                                RecoveriedSectorsOfItem.Invoke(0, 0);
                                System.Collections.Generic.List<BitmapInfo> bitmapInfoList = _imageHeader.mountDevices[mountCount].bitmapInfos;
                                ExecuteProcess(volumeLetter, bitmapInfoList, sectorsToCopy, targetOffset, imagePathTemp);
                                mountCount++;
                            }
                            targetDriveIndex++;
                        }
                    }
                }
                IsRunning = false;
            }
            catch (Exception ex)
            {
                HadError = true;
                RecoveryFailed?.Invoke(ex);
            }
            finally
            {
                IsRunning = false;
                if (!HadError)
                {
                    RecoveryFinished?.Invoke();
                }
            }
        }


        #region Private Method

        /// <summary>
        /// Copies a partition file from its start to targetOffset on the target disk, in 1 MiB
        /// chunks, stopping at sourceLength or at end of file. An error ends the restore through
        /// RecoveryFailed.
        /// </summary>
        private void ClonePartition(long _sourceOffset, long sourceLength, long targetOffset, String path)
        {
            // Each call opens and closes its own file and disk handles, so consecutive entries can
            // come from different files.
            int readLength = 1048576;
            byte[] byteBuffer = new byte[1048576];

            // Open source image and clone

            using (RawDiskIO writer = new RawDiskIO(byteBuffer))
            {
                // The reader and writer share byteBuffer, so WriteBlocks sends what ReadBlocks
                // just placed there.
                using (RawDiskIO reader = new RawDiskIO(byteBuffer))
                {
                    // Open the reader
                    reader.OpenForReading(path);
                    reader.Position = 0;
                    // reader.Length is set to the requested byte count, and the loop below also
                    // stops on a zero read, so a file shorter than sourceLength ends the copy
                    // early without an error.
                    reader.Length = sourceLength;
                    // Open the writer
                    writer.OpenForWriting(DiskType.HardDisk, TargetDiskInfo.diskItem.diskValue, FileAccess.ReadWrite);
                    writer.Position = targetOffset;
                    try
                    {
                        // Example with sourceLength 1.5 MiB: the pass at 0 writes one block and
                        // sees 1.5 MiB left, the pass at 1 MiB sees 0.5 MiB left and shrinks
                        // readLength to that, and the loop ends at 1.5 MiB after two reads. For
                        // the 512-byte boot sector, one pass runs and readLength drops to 512.
                        for (long sector = 0; sector < sourceLength; sector += readLength)
                        {
                            int result = reader.ReadBlocks(byteBuffer.Length);
                            if (result == 0)
                            {
                                break;
                            }
                            writer.WriteBlocks(result);

                            if ((sourceLength - sector) < readLength)
                            {
                                readLength = (int)(sourceLength - sector);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error Message : " + e.Message);
                        // Logs and rethrows, so the caller's catch raises RecoveryFailed after the
                        // using blocks have closed both handles.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Restores one volume from its own file, which holds only used clusters packed in run
        /// order; each used run is written at targetOffset plus the run's cluster position on the
        /// volume. Errors are caught here, set HadError and raise RecoveryFailed without being
        /// rethrown, so the calling loop continues with the next entry.
        /// </summary>
        private void ExecuteProcess(char volumeLetter, System.Collections.Generic.List<BitmapInfo> infos, long sourceLength, long targetOffset, String path)
        {
            String mountPath = String.Format("{0}:\\", volumeLetter);

            // The same 1 MiB array backs both handles below, so reads and writes go through one
            // shared buffer.
            int readLength = 1048576;
            byte[] byteBuffer = new byte[readLength];
            // Open source image and clone
            using (RawDiskIO writer = new RawDiskIO(byteBuffer))
            {
                using (RawDiskIO reader = new RawDiskIO(byteBuffer))
                {
                    // Open the reader
                    reader.OpenForReading(path);
                    // Open the writer
                    writer.OpenForWriting(DiskType.HardDisk, TargetDiskInfo.diskItem.diskValue, FileAccess.ReadWrite);
                    try
                    {
                        // Max Position always on the system partition.
                        ulong readerPos = 0;
                        ulong writerPos = 0;

                        // bytesTotalRatio counts clusters over all runs, used and free, and so
                        // gives the run's end on the volume; readerPosOffset counts used clusters
                        // only, the run's end in the packed file.
                        long bytesTotalRatio = 0;

                        Int64 readerPosOffset = 0;
                        foreach (BitmapInfo info in infos)
                        {
                            bytesTotalRatio += info.allocateCount;
                            if (info.allocateStatus)
                            {
                                readerPosOffset += info.allocateCount;
                                // The local readerPos and writerPos start at 0 on each call, so
                                // the first used run of every volume is read and written at offset
                                // 0; later runs use the cluster formulas. Example with 4096-byte
                                // clusters and runs used 8, free 2, used 4: the last run is read
                                // at (12-4)*4096 = 32768 and written at targetOffset + (14-4)*4096
                                // = 40960.
                                readerPos = readerPos == 0 ?
                                   (UInt64)0 : ((UInt64)readerPosOffset - (ulong)info.allocateCount) * (UInt64)reader.BytePerCluster;
                                writerPos = writerPos == 0 ?
                                   (UInt64)0 : ((UInt64)bytesTotalRatio - (ulong)info.allocateCount) * (UInt64)reader.BytePerCluster;

                                // Positions are counted from the start of the per-volume file,
                                // unlike PerformRecovery, which adds ImageOffset into a shared
                                // image.
                                reader.Position = (Int64)readerPos;
                                reader.Length = info.allocateCount * (long)reader.BytePerCluster;
                                writer.Position = targetOffset + (long)writerPos;

                                Console.WriteLine(String.Format("Reader cluster count :  {0}, Reader Length : {1}, Writer Position : {2}", info.allocateCount, info.allocateCount * (long)reader.BytePerCluster, writer.Position));

                                long count = 0;
                                long readerTemp = 0;
                                readLength = 1048576;
                                // Here the stride and the zero-read credit stay at 1048576 even
                                // after readLength shrinks for the tail; the count == 0 break ends
                                // the run once readerTemp reaches reader.Length.
                                for (long sector = 0; sector < reader.Length; sector += 1048576)
                                {
                                    // A cancel only breaks this chunk loop; the foreach goes on
                                    // through the remaining runs, each breaking at once, and still
                                    // sends one progress report per run.
                                    if (HasBeenCanceled) break;

                                    int result = reader.ReadBlocks(readLength);        // Read the data from the reader
                                    if (result == 0)
                                    {
                                        Console.WriteLine(String.Format("Position :  {0}", reader.Position));
                                    }
                                    writer.WriteBlocks(result);                        // Write it to the "disk"

                                    readerTemp += result == 0 ? 1048576 : result;
                                    count = reader.Length - readerTemp;
                                    if (count < 1048576 && count > 0)
                                        readLength = (int)count;

                                    if (count == 0) break;
                                }
                                readerPos = (ulong)bytesTotalRatio;
                                writerPos = (ulong)bytesTotalRatio;
                            }

                            // Sent once per run, used or free, with the partition length as the
                            // total and the run's full byte size as progress, so the reports add
                            // up to that total when the runs cover the whole partition.
                            RecoveriedSectorsOfItem.Invoke((ulong)sourceLength, (ulong)info.allocateCount * (ulong)reader.BytePerCluster);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Also catches a NullReferenceException from an event with no handler;
                        // HadError set here keeps the caller's finally block from raising
                        // RecoveryFinished.
                        HadError = true;
                        RecoveryFailed?.Invoke(ex);
                    }
                }
            }
        }

        #endregion

        #endregion
    }
}
