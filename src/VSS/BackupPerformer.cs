/*
 * Backs up a physical source disk into raw image files, reading mounted data volumes from Volume
 * Shadow Copy snapshots. PerformBackup writes one image. On MBR disks it starts with the first 512
 * bytes and then copies earlier partitions byte for byte. For each mounted volume it writes only
 * the clusters the snapshot's volume bitmap marks as allocated, packed end to end. GPT images
 * start at offset 0 and copy only system, recovery and (on NVMe) MSR partitions raw.
 * PerformBackupOneByOne sends each partition to its own numbered file through ClonePartition and
 * ExecuteProcess. Both methods fill the ImageHeader from CysariaUtils with per-volume run lists,
 * serialize it into a separate _partition file and report through the four events.
 */
using DeviceIOControlLib.Objects.FileSystem;
using DeviceIOControlLib.Wrapper;
using DiskAccessLibrary;
using DiskAccessLibrary.Win32;
using K4os.Hash.Crc;
using Microsoft.Win32.SafeHandles;
using RawDiskLib;
using SSDMigrationTool.Helpers;
using SSDMigrationTool.LogicCore;
using SSDMigrationTool.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SSDMigrationTool.VSS
{
    /// <summary>
    /// One instance serves one source disk and one target path. The header, the current run list,
    /// the snapshot root and ImageOffset live in fields shared by the methods below, so two backups
    /// running at once on the same instance would overwrite each other's state.
    /// </summary>
    public class BackupPerformer
    {
        public delegate void FinishedBackupItemHandler();
        /// <summary>
        /// As the callers below pass them, the first value is the allocated byte total of the
        /// volume being copied and the second is the amount just copied. Both are 0 when a volume
        /// is about to be snapshotted, which marks the start of a new item.
        /// </summary>
        public delegate void BackupedSectorsOfItemHandler(ulong totalSectors, ulong blockSectors);
        public delegate void BackupFailedHandler(Exception e);
        /// <summary>
        /// current is the partition table index plus one, not a running count of non-empty entries,
        /// while total counts only non-empty ones. With entry lengths 100, 0 and 200, total is 2
        /// and current is reported as 1 and then 3.
        /// </summary>
        public delegate void BackupPartitionCountHandler(int current, int total);

        /// <summary>
        /// Raised from the finally block of both backup methods whenever HadError is still false,
        /// and that includes runs stopped through Cancel.
        /// </summary>
        public event FinishedBackupItemHandler BackupFinished;
        /// <summary>
        /// This event and BackupPartitionCount are raised without a null check, so a handler must
        /// be attached before a backup starts. With none attached, the resulting exception ends the
        /// run through BackupFailed.
        /// </summary>
        public event BackupedSectorsOfItemHandler BackupedSectorsOfItem;
        /// <summary>
        /// Receives either the exception caught by a backup method or an ApplicationException
        /// created when CysariaUtils returned no header.
        /// </summary>
        public event BackupFailedHandler BackupFailed;
        public event BackupPartitionCountHandler BackupPartitionCount;


        /// <summary>
        /// Set true at the start of each backup method and false again in its finally block.
        /// CancelAsync polls it to know when the work has stopped.
        /// </summary>
        public bool IsRunning;
        /// <summary>
        /// Reset to false at the start of each backup. It is set by the catch blocks and by the
        /// null-header case, and it decides whether BackupFinished is raised.
        /// </summary>
        public bool HadError;
        /// <summary>
        /// Cleared only by the constructor. Once set, every later backup on this instance stops
        /// copying at the first place that checks it.
        /// </summary>
        public bool HasBeenCanceled;

        /// <summary>
        /// Root path of the snapshot taken most recently. The snapshot number used to open the raw
        /// snapshot device is parsed from the text after ShadowCopy.
        /// </summary>
        private string SnapshotVolume;
        private byte[] ntfsBoot;

        //4. Define how many clusters to read at a time (here - 100 clusters at a time)
        private const long ClustersToRead = 100;
        /// <summary>
        /// Built by CysariaUtils at the start of each backup. The snapshot steps fill
        /// bitmapAllocated and bitmapInfos of matching mountDevices entries, and PerformBackup also
        /// sets imageCrc32. The object is then serialized with BinaryFormatter into the _partition
        /// file.
        /// </summary>
        private ImageHeader imageHeader;
        /// <summary>
        /// Run list of the volume currently being snapshotted. It is replaced with a new list for
        /// every volume because a header entry keeps a reference to the list it was given.
        /// AddLastRun appends to whichever list is current, so it must run after the replacement.
        /// </summary>
        private List<BitmapInfo> bitmapInfos;
        /// <summary>
        /// Partition table index from CysariaUtils that splits MBR disks. Entries below it are
        /// copied raw in full, and entries at or above it go through snapshots.
        /// </summary>
        private int srcSystemFileIndex;
        public double _targetSize;
        private string _targetPath;
        /// <summary>
        /// Passed to CysariaUtils when PerformBackup builds the header, and written to the log.
        /// PerformBackupOneByOne passes false in its place.
        /// </summary>
        private bool _usedShrink;
        private string logFileName;
        private string logFilePath;
        /// <summary>
        /// Holds the header text built by the constructor, and later one partition line at a time.
        /// Each value is appended to the log file right after it is set, so overwriting it loses
        /// nothing.
        /// </summary>
        private string logText;
        private Disk _targetDisk;
        private long _numberOfUnrecoveredSectors;
        private DiskInfo _sourceDiskInfo;

        internal ulong TotalSizeBytes { get; private set; }

        public Disk TargetDisk
        {
            get { return _targetDisk; }
        }

        public long NumberOfUnrecoveredSectors
        {
            get { return _numberOfUnrecoveredSectors; }
        }

        /// <summary>
        /// Can be replaced after construction, and the backup methods read whatever is set when
        /// they start. The log header always describes the disk given to the constructor.
        /// </summary>
        public DiskInfo SourceDiskInfo
        {
            get { return _sourceDiskInfo; }
            set { _sourceDiskInfo = value; }
        }

        /// <summary>
        /// Byte position in the single image where the next partition's data goes. It starts at 512
        /// so data follows the copied boot sector on MBR disks, and the GPT path resets it to 0.
        /// Raw copies advance it by the partition length, snapshot copies only by the allocated
        /// byte count.
        /// </summary>
        private long ImageOffset = 512;

        /// <summary>
        /// Stores the settings and starts a new log file named Clone_ plus the local time in
        /// yyyyMMddHHmmss form. Two instances created within the same second append to the same
        /// file.
        /// </summary>
        public BackupPerformer(DiskInfo sourceDiskInfo, string targetPath, bool usedShrink)
        {
            IsRunning = false;
            HadError = false;
            HasBeenCanceled = false;

            _sourceDiskInfo = sourceDiskInfo;
            _targetPath = targetPath;
            _usedShrink = usedShrink;


            // The Log folder under the application's base directory is created when missing,
            // because File.AppendAllText creates a file but not the folders above it.
            string loggingPath = System.AppDomain.CurrentDomain.BaseDirectory + "Log\\";
            logFileName = "Clone_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
            logFilePath = loggingPath + logFileName;
            if (!Directory.Exists(loggingPath))
            {
                Directory.CreateDirectory(loggingPath);
            }
            // ToString(3) keeps the major, minor and build parts of the executing assembly's
            // version.
            logText += "SSDMigrationTool Disk Backup " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + " \n";
            logText += "Source disk: " + sourceDiskInfo.physicalDisk.Description + ", S/N: " + sourceDiskInfo.physicalDisk.SerialNumber + " \n";
            logText += "Target path: " + targetPath + "  \n";
            // The custom format groups digits in threes with the current culture's separator, so
            // 1953525168 sectors prints as 1,953,525,168 in an English culture.
            logText += string.Format("Source disk size: {0} ({1:###,###,###,###,##0} sectors, {2} bytes per sector) \n",
                Help.GetSizeString(sourceDiskInfo.physicalDisk.Size),
                sourceDiskInfo.physicalDisk.TotalSectors,
                sourceDiskInfo.physicalDisk.BytesPerSector);
            // The value printed is the same Signature property either way. Only the label depends
            // on the partition style, GUID for GPT disks and Signature for MBR disks.
            if (sourceDiskInfo.diskLayout.PartitionStyle == DeviceIOControlLib.Objects.Enums.PartitionStyle.Gpt)
                logText += "GUID : " + sourceDiskInfo.Signature + " \n";
            else
                logText += "Signature : " + sourceDiskInfo.Signature + " \n";

            if (usedShrink)
                logText += "Shrink Used : YES \n";
            else
                logText += "Shrink Used : NO  \n";

            // AppendAllText creates the file on this first write, and the per-partition lines
            // written during PerformBackup append to it.
            File.AppendAllText(logFilePath, logText);
        }

        /// <summary>
        /// Only sets the flag. Copying stops at the next point that checks it, and raw partition
        /// copies already under way run to their end. A canceled backup still writes the header
        /// file and raises BackupFinished, so callers read HasBeenCanceled to tell the two outcomes
        /// apart.
        /// </summary>
        public void Cancel()
        {
            HasBeenCanceled = true;
        }

        /// <summary>
        /// Sets the flag, then polls IsRunning every 100 ms until the running backup reaches its
        /// finally block. If no backup is running, it returns after the first check.
        /// </summary>
        public async Task CancelAsync()
        {
            HasBeenCanceled = true;
            while (IsRunning)
            {
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Writes the whole disk into one image at _targetPath and the header into a sibling file.
        /// It runs synchronously on the calling thread. Exceptions are not passed to the caller but
        /// reported through BackupFailed, with HadError set.
        /// </summary>
        public void PerformBackup()
        {
            #region PerformBackup
            try
            {
                HadError = false;
                IsRunning = true;
                char volumeLetter = 'C';
                CysariaUtils cysariaUtils = new CysariaUtils();
                // The header is built before any data is copied. Its mountDevices list is what the
                // snapshot steps later fill, by matching drive letters.
                srcSystemFileIndex = cysariaUtils.getFileSystemIndex(_sourceDiskInfo);
                imageHeader = cysariaUtils.backupPartitionToImage(_sourceDiskInfo, srcSystemFileIndex, _usedShrink);
                int indexmount = 0;
                int partitionCount = 0;
                long sourceOffset = 0;
                long sourceLength = 0;
                // The progress total counts only entries with a nonzero length. Empty slots of the
                // partition table are skipped here and in the copy loops below.
                for (int i = 0; i < _sourceDiskInfo.diskLayout.PartitionEntry.Length; i++)
                {
                    if (_sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength != 0)
                    {
                        partitionCount++;
                    }
                }
                // One 1 MiB buffer is handed to the target writer and to every source reader
                // created below. blockSize is reset to 1 MiB before each copy because the loops
                // shrink it for the tail.
                int blockSize = 1024 * 1024;
                byte[] buffer = new byte[blockSize];
                // The target stays open for the whole run, while each source reader is opened and
                // disposed per partition or per snapshot.
                using (RawDiskIO target = new RawDiskIO(buffer))
                {
                    target.OpenForWriting(_targetPath);
                    target.Position = 0;

                    #region Write imageHeader
                    // Write imageHeader
                    List<ImageLayout> imageLayouts = new List<ImageLayout>();


                    // The MBR path begins the image with the disk's first 512 bytes and takes the
                    // header CRC from them.
                    if (_sourceDiskInfo.diskLayout.PartitionStyle == DeviceIOControlLib.Objects.Enums.PartitionStyle.Mbr)
                    {
                        using (RawDiskIO source = new RawDiskIO(buffer))
                        {
                            source.OpenForReading(DiskType.PhysicalDrive, _sourceDiskInfo.diskItem.diskValue, FileAccess.Read);
                            source.Position = 0;
                            // Length limits this reader to the 512-byte boot sector, so the loop
                            // runs once. i starts at 0, and the next 1 MiB step is already past
                            // 512.
                            source.Length = ImageOffset;
                            for (int i = 0; i < ImageOffset; i += blockSize)
                            {
                                Int32 blocksRead = source.ReadBlocks(buffer.Length);
                                if (blocksRead == 0)
                                {
                                    break;
                                }
                                target.WriteBlocks(blocksRead);
                            }
                        }
                        // Hashes the first 512 bytes of the shared buffer right after the boot
                        // sector was read into it, and stores the CRC32 in the header.
                        byte[] imageHeader512Byte = new byte[512];
                        Buffer.BlockCopy(buffer, 0, imageHeader512Byte, 0, imageHeader512Byte.Length);
                        Crc32 crc = new Crc32();
                        crc.Update(imageHeader512Byte);
                        uint crc32 = crc.Digest();
                        imageHeader.imageCrc32 = crc32;
                        #endregion

                        // Cancel is checked here between partitions and inside the snapshot copy
                        // loops only.
                        for (int i = 0; i < _sourceDiskInfo.diskLayout.PartitionEntry.Length; i++)
                        {
                            if (HasBeenCanceled)
                            {
                                break;
                            }
                            if (_sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength != 0)
                            {
                                // Raised directly from the worker thread, so handlers that touch
                                // the UI must marshal the call themselves.
                                BackupPartitionCount(i + 1, partitionCount);
                                logText = string.Format("Type = {0} \r", _sourceDiskInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType);
                                File.AppendAllText(logFilePath, logText);
                                sourceOffset = _sourceDiskInfo.diskLayout.PartitionEntry[i].StartingOffset;
                                sourceLength = _sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength;

                                // Entries before the system index are copied raw, in full, to the
                                // next free image offset. For example, after the 512-byte sector a
                                // 104,857,600-byte partition leaves ImageOffset at 104,858,112.
                                if (srcSystemFileIndex > i)
                                {
                                    blockSize = 1024 * 1024;
                                    using (RawDiskIO source = new RawDiskIO(buffer))
                                    {
                                        source.OpenForReading(DiskType.PhysicalDrive, _sourceDiskInfo.diskItem.diskValue, FileAccess.Read);
                                        source.Position = sourceOffset;
                                        source.Length = sourceLength;
                                        target.Position = ImageOffset;
                                        // j counts requested bytes in 1 MiB steps, and a zero-byte
                                        // read ends the copy early. For sourceLength 2.5 MiB, j
                                        // takes 0, 1 MiB and 2 MiB, giving three reads. At 2 MiB
                                        // the remaining 0.5 MiB is below blockSize, blockSize
                                        // becomes 0.5 MiB and j reaches 2.5 MiB, which ends the
                                        // loop.
                                        for (long j = 0; j < sourceLength; j += blockSize)
                                        {
                                            Int32 blocksRead = source.ReadBlocks(buffer.Length);
                                            if (blocksRead == 0)
                                            {
                                                break;
                                            }
                                            target.WriteBlocks(blocksRead);
                                            if ((sourceLength - j) < blockSize)
                                            {
                                                blockSize = (int)(sourceLength - j);
                                            }
                                        }
                                    }
                                    ImageOffset += sourceLength;
                                }
                                // This block and the recovery block below can both run for the
                                // same entry. A recovery partition that also has a mount device is
                                // first snapshotted and then copied raw as well.
                                if (srcSystemFileIndex <= i)
                                {
                                    // mountDevice entries are used in order, one per entry at or
                                    // after the system index, so their order has to follow the
                                    // partition table. Once the list is used up, later entries get
                                    // no snapshot copy.
                                    if (indexmount < _sourceDiskInfo.mountDevice.Count)
                                    {
                                        // A volumeName such as C: loses its colon. Char.Parse
                                        // throws unless exactly one character remains, which ends
                                        // the backup through the catch block.
                                        volumeLetter = Char.Parse(_sourceDiskInfo.mountDevice[indexmount].volumeName.Replace(":", ""));
                                        string volume = string.Format("{0}:\\", volumeLetter);
                                        BackupedSectorsOfItem(0, 0);

                                        // The snapshot is read only inside this using block. The
                                        // source reader, as the inner using, is disposed before
                                        // VssBackup.
                                        using (VssBackup vss = new VssBackup())
                                        {
                                            vss.Setup(volume);
                                            SnapshotVolume = vss._snap.Root;
                                            // The text from just after ShadowCopy to the end of
                                            // Root must be a plain integer, or int.Parse throws. A
                                            // root ending in ShadowCopy7 gives snapshot number 7.
                                            int snapshotIndex = SnapshotVolume.IndexOf("ShadowCopy") + "ShadowCopy".Length;
                                            int snapshotNo = int.Parse(SnapshotVolume.Substring(snapshotIndex));
                                            /* 取出Bitmap */
                                            using (RawDiskIO source = new RawDiskIO(buffer))
                                            {
                                                // Opens the snapshot device by number rather than
                                                // the live volume, so the bitmap and the data both
                                                // come from the same point in time.
                                                source.OpenForReading(DiskType.Snapshot, snapshotNo, FileAccess.Read);



                                                // These count clusters, one per bitmap flag, since
                                                // the totals are later multiplied by BytePerCluster.
                                                int sectorsFree = 0;
                                                int sectorsAllocated = 0;
                                                int countAllocated = 0;
                                                ulong totalBitmapAllocated = 0;
                                                long sectorStart = 0;
                                                long nowPosition = 0;
                                                long clustersCount = 0;
                                                int length;

                                                bitmapInfos = new List<BitmapInfo>();

                                                //1. Define system volume device
                                                SafeFileHandle hvol = new SafeFileHandle(source.pHandleRead, false);

                                                //3. Read volume information (Sectors per Cluster + Total Sectors count data)
                                                VOLUME_BITMAP_BUFFER vol_bitmap;
                                                using (FilesystemDeviceWrapper vol = new FilesystemDeviceWrapper(hvol, false))
                                                {
                                                    // The code reads Buffer as one flag per cluster of
                                                    // the volume, with true meaning the cluster is in
                                                    // use.
                                                    vol_bitmap = vol.FileSystemGetVolumeBitmap();
                                                }
                                                if (hvol.IsInvalid == true)
                                                {
                                                    hvol.Dispose();
                                                }
                                                // Turns the per-cluster bitmap into alternating
                                                // runs. A run is appended when the next cluster has
                                                // the other state, and the last run after the loop.
                                                // Example: 1,1,0,0,0,1,1 gives alloc 2, free 3,
                                                // alloc 2, and countAllocated = 4.
                                                for (int x = 0; x < vol_bitmap.Buffer.Length; x++)
                                                {
                                                    if (vol_bitmap.Buffer[x])
                                                    {
                                                        sectorsAllocated++;
                                                        if (sectorsFree > 0)
                                                        {
                                                            BitmapInfo bitmapInfo = new BitmapInfo();
                                                            bitmapInfo.allocateStatus = false;
                                                            bitmapInfo.allocateCount = sectorsFree;
                                                            bitmapInfos.Add(bitmapInfo);
                                                            sectorsFree = 0;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        sectorsFree++;
                                                        if (sectorsAllocated > 0)
                                                        {
                                                            BitmapInfo bitmapInfo = new BitmapInfo();
                                                            bitmapInfo.allocateStatus = true;
                                                            bitmapInfo.allocateCount = sectorsAllocated;
                                                            bitmapInfos.Add(bitmapInfo);
                                                            countAllocated += sectorsAllocated;
                                                            sectorsAllocated = 0;
                                                        }
                                                    }
                                                }
                                                // countAllocated only grows when an allocated run is
                                                // closed inside the loop. The allocated tail
                                                // returned here completes it, and a bitmap that ends
                                                // free adds 0.
                                                countAllocated += AddLastRun(sectorsAllocated, sectorsFree);
                                                // Converts clusters to bytes. For example, 250,000
                                                // allocated clusters of 4096 bytes give
                                                // 1,024,000,000. This is both the size recorded in
                                                // the header and the amount ImageOffset advances
                                                // after the copy.
                                                totalBitmapAllocated = ((ulong)countAllocated) * (ulong)source.BytePerCluster;
                                                // Every header entry whose letter matches gets the
                                                // byte total and a reference to this run list. With
                                                // no match, the runs are still copied but nothing is
                                                // recorded for them in the header.
                                                for (int x = 0; x < imageHeader.mountDevices.Count; x++)
                                                {
                                                    if (volumeLetter.ToString().Equals(imageHeader.mountDevices[x].volumeName.Replace(":", "")))
                                                    {
                                                        imageHeader.mountDevices[x].bitmapAllocated = totalBitmapAllocated;
                                                        imageHeader.mountDevices[x].bitmapInfos = bitmapInfos;
                                                    }
                                                }
                                                // The second value is the number of runs and the
                                                // third the number of allocated clusters, whatever
                                                // the labels say.
                                                Console.WriteLine("Bitmap: {0:N0} clusters,  Total clusters:{1},  Allocate clusters: {2}",
                                                    vol_bitmap.Buffer.Length, bitmapInfos.Count, countAllocated);

                                                long totalBitmapCount = 0;
                                                long nowBitmapAllocateTotals = 0;
                                                // Free runs only advance totalBitmapCount, which is
                                                // how later allocated runs find their source offset.
                                                // Allocated runs are written back to back, so no
                                                // free clusters end up in the image.
                                                foreach (BitmapInfo bitmap in bitmapInfos)
                                                {
                                                    clustersCount = bitmap.allocateCount;
                                                    totalBitmapCount += clustersCount;
                                                    if (bitmap.allocateStatus)
                                                    {
                                                        nowBitmapAllocateTotals += clustersCount;
                                                        // Before the first allocated run has been copied,
                                                        // sectorStart and nowPosition are both 0. After it,
                                                        // the assignment at the end of this block leaves a
                                                        // nonzero value, so later runs take the computed
                                                        // byte offsets. Example with 4096-byte clusters and
                                                        // runs alloc 2, free 3, alloc 1: the first run reads
                                                        // from 0 and writes to ImageOffset+0. The third run
                                                        // reads from (6-1)*4096 = 20480 and writes to
                                                        // ImageOffset + (3-1)*4096 = ImageOffset+8192.
                                                        sectorStart = sectorStart == 0 ? 0 : (totalBitmapCount - clustersCount) * source.BytePerCluster;
                                                        nowPosition = nowPosition == 0 ? 0 : (nowBitmapAllocateTotals - clustersCount) * source.BytePerCluster;
                                                        source.Position = sectorStart;
                                                        source.Length = clustersCount * source.BytePerCluster;
                                                        // The target offset counts allocated clusters only,
                                                        // so this volume's data sits packed right after
                                                        // ImageOffset.
                                                        target.Position = ImageOffset + nowPosition;
                                                        Console.WriteLine($"Reader cluster count :  {bitmap.allocateCount}, Reader Length : {source.Length}, Reader Position : {source.Position}, Writer Position : {target.Position}");
                                                        long dif = 0;
                                                        long nowCount = 0;
                                                        blockSize = 1024 * 1024;
                                                        // Requests blockSize bytes per step and reports each
                                                        // piece. It stops on cancel, or when the bytes
                                                        // handled equal source.Length. A zero-length read is
                                                        // logged and counted as a full block, so the count
                                                        // still moves toward the end.
                                                        for (long j = 0; j < source.Length; j += blockSize)
                                                        {
                                                            if (HasBeenCanceled)
                                                            {
                                                                break;
                                                            }
                                                            length = source.ReadBlocks(blockSize);
                                                            if (length == 0)
                                                            {
                                                                Console.WriteLine($"Position :  {source.Position}");
                                                            }
                                                            target.WriteBlocks(length);
                                                            // Reports the allocated total of the whole volume
                                                            // with each piece, so a handler can sum the pieces
                                                            // against it.
                                                            BackupedSectorsOfItem(totalBitmapAllocated, (ulong)length);
                                                            nowCount += length == 0 ? blockSize : length;
                                                            dif = source.Length - nowCount;
                                                            if (dif < blockSize && dif > 0)
                                                            {
                                                                blockSize = (int)dif;
                                                            }
                                                            if (dif == 0)
                                                            {
                                                                break;
                                                            }
                                                        }
                                                        // Stores a cluster count, not a byte offset, so that
                                                        // both values are nonzero for the next allocated
                                                        // run. That run recomputes both byte offsets from
                                                        // the running totals before using them.
                                                        sectorStart = nowPosition = totalBitmapCount;
                                                    }
                                                }
                                                // Advances by the allocated bytes rather than the
                                                // partition length, so the next partition starts
                                                // right after this volume's packed data.
                                                ImageOffset += (long)totalBitmapAllocated;
                                            }
                                        }
                                        indexmount++;
                                    }

                                    // MBR recovery entries are copied raw whether or not a
                                    // snapshot was taken for them above, with the same loop and
                                    // offset rules as the earlier raw copies.
                                    if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType == Constants.PARTITION_MBR_RECOVERY)
                                    {
                                        blockSize = 1024 * 1024;
                                        using (RawDiskIO source = new RawDiskIO(buffer))
                                        {
                                            source.OpenForReading(DiskType.PhysicalDrive, _sourceDiskInfo.diskItem.diskValue, FileAccess.Read);
                                            source.Position = sourceOffset;
                                            source.Length = sourceLength;
                                            target.Position = ImageOffset;
                                            for (long j = 0; j < sourceLength; j += blockSize)
                                            {
                                                Int32 blocksRead = source.ReadBlocks(buffer.Length);
                                                if (blocksRead == 0)
                                                {
                                                    break;
                                                }
                                                target.WriteBlocks(blocksRead);
                                                if ((sourceLength - j) < blockSize)
                                                {
                                                    blockSize = (int)(sourceLength - j);
                                                }
                                            }
                                        }
                                        ImageOffset += sourceLength;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // GPT images start at offset 0. Unlike the MBR path, no boot sector is
                        // copied first, and the CRC comes from the EFI system partition instead.
                        ImageOffset = 0;
                        for (int i = 0; i < _sourceDiskInfo.diskLayout.PartitionEntry.Length; i++)
                        {
                            if (HasBeenCanceled)
                            {
                                break;
                            }
                            if (_sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength != 0)
                            {
                                BackupPartitionCount(i + 1, partitionCount);
                                logText = string.Format("Type = {0} ", _sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType);
                                File.AppendAllText(logFilePath, logText);
                                sourceOffset = _sourceDiskInfo.diskLayout.PartitionEntry[i].StartingOffset;
                                sourceLength = _sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength;

                                // On NVMe sources the MSR partition is copied raw along with
                                // system and recovery, and on other buses it is left out of the
                                // image. BusType is compared exactly, case included. Entries
                                // matching none of these types and not handled below add nothing
                                // and do not move ImageOffset.
                                if (_sourceDiskInfo.BusType.Equals("NVME"))
                                {
                                    if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_MSR_GUID
                                        || _sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID
                                        || _sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID
                                        )
                                    {
                                        blockSize = 1024 * 1024;
                                        using (RawDiskIO source = new RawDiskIO(buffer))
                                        {
                                            source.OpenForReading(DiskType.PhysicalDrive, _sourceDiskInfo.diskItem.diskValue, FileAccess.Read);
                                            source.Position = sourceOffset;
                                            source.Length = sourceLength;
                                            target.Position = ImageOffset;
                                            for (long j = 0; j < sourceLength; j += blockSize)
                                            {
                                                Int32 blocksRead = source.ReadBlocks(buffer.Length);
                                                if (blocksRead == 0)
                                                {
                                                    break;
                                                }
                                                target.WriteBlocks(blocksRead);
                                                if ((sourceLength - j) < blockSize)
                                                {
                                                    blockSize = (int)(sourceLength - j);
                                                }
                                            }
                                        }
                                        ImageOffset += sourceLength;
                                    }
                                }
                                else if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID
                                    || _sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID)
                                {
                                    blockSize = 1024 * 1024;
                                    using (RawDiskIO source = new RawDiskIO(buffer))
                                    {
                                        source.OpenForReading(DiskType.PhysicalDrive, _sourceDiskInfo.diskItem.diskValue, FileAccess.Read);
                                        source.Position = sourceOffset;
                                        source.Length = sourceLength;
                                        target.Position = ImageOffset;
                                        for (long j = 0; j < sourceLength; j += blockSize)
                                        {
                                            Int32 blocksRead = source.ReadBlocks(buffer.Length);
                                            if (blocksRead == 0)
                                            {
                                                break;
                                            }
                                            target.WriteBlocks(blocksRead);
                                            if ((sourceLength - j) < blockSize)
                                            {
                                                blockSize = (int)(sourceLength - j);
                                            }
                                            // On the first pass of the EFI system partition copy,
                                            // the shared buffer holds that partition's first read.
                                            // Its first 512 bytes are hashed into imageCrc32, the
                                            // GPT counterpart of the boot-sector CRC on the MBR
                                            // path.
                                            if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID
                                                && j == 0)
                                            {
                                                #region Write imageHeader
                                                uint crc = 0;
                                                byte[] imageHeader512Byte = new byte[512];
                                                Buffer.BlockCopy(buffer, 0, imageHeader512Byte, 0, imageHeader512Byte.Length);
                                                Crc32 _crc = new Crc32();
                                                _crc.Update(imageHeader512Byte);
                                                crc = _crc.Digest();
                                                imageHeader.imageCrc32 = crc;
                                                #endregion
                                            }
                                        }
                                    }
                                    ImageOffset += sourceLength;
                                }

                                // Basic data partitions are snapshotted only while mountDevice
                                // entries remain, taking them in list order, with the same steps
                                // as the MBR snapshot block.
                                if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID
                                    && indexmount < _sourceDiskInfo.mountDevice.Count)
                                {
                                    volumeLetter = Char.Parse(_sourceDiskInfo.mountDevice[indexmount].volumeName.Replace(":", ""));
                                    string volume = string.Format("{0}:\\", volumeLetter);
                                    BackupedSectorsOfItem(0, 0);

                                    using (VssBackup vss = new VssBackup())
                                    {
                                        vss.Setup(volume);
                                        SnapshotVolume = vss._snap.Root;
                                        int snapshotIndex = SnapshotVolume.IndexOf("ShadowCopy") + "ShadowCopy".Length;
                                        int snapshotNo = int.Parse(SnapshotVolume.Substring(snapshotIndex));
                                        /* 取出Bitmap */
                                        using (RawDiskIO source = new RawDiskIO(buffer))
                                        {
                                            source.OpenForReading(DiskType.Snapshot, snapshotNo, FileAccess.Read);



                                            int sectorsFree = 0;
                                            int sectorsAllocated = 0;
                                            int countAllocated = 0;
                                            ulong totalBitmapAllocated = 0;
                                            long sectorStart = 0;
                                            long nowPosition = 0;
                                            long clustersCount = 0;
                                            int length;

                                            bitmapInfos = new List<BitmapInfo>();

                                            //1. Define system volume device
                                            SafeFileHandle hvol = new SafeFileHandle(source.pHandleRead, false);

                                            //3. Read volume information (Sectors per Cluster + Total Sectors count data)
                                            VOLUME_BITMAP_BUFFER vol_bitmap;
                                            using (FilesystemDeviceWrapper vol = new FilesystemDeviceWrapper(hvol, false))
                                            {
                                                vol_bitmap = vol.FileSystemGetVolumeBitmap();
                                            }
                                            if (hvol.IsInvalid == true)
                                            {
                                                hvol.Dispose();
                                            }
                                            // Same run conversion as on the MBR path. A bitmap
                                            // 0,1,1,1 closes a free run of 1 when the first
                                            // allocated cluster appears, and AddLastRun then adds
                                            // the allocated run of 3.
                                            for (int x = 0; x < vol_bitmap.Buffer.Length; x++)
                                            {
                                                if (vol_bitmap.Buffer[x])
                                                {
                                                    sectorsAllocated++;
                                                    if (sectorsFree > 0)
                                                    {
                                                        BitmapInfo bitmapInfo = new BitmapInfo();
                                                        bitmapInfo.allocateStatus = false;
                                                        bitmapInfo.allocateCount = sectorsFree;
                                                        bitmapInfos.Add(bitmapInfo);
                                                        sectorsFree = 0;
                                                    }
                                                }
                                                else
                                                {
                                                    sectorsFree++;
                                                    if (sectorsAllocated > 0)
                                                    {
                                                        BitmapInfo bitmapInfo = new BitmapInfo();
                                                        bitmapInfo.allocateStatus = true;
                                                        bitmapInfo.allocateCount = sectorsAllocated;
                                                        bitmapInfos.Add(bitmapInfo);
                                                        countAllocated += sectorsAllocated;
                                                        sectorsAllocated = 0;
                                                    }
                                                }
                                            }
                                            countAllocated += AddLastRun(sectorsAllocated, sectorsFree);
                                            totalBitmapAllocated = ((ulong)countAllocated) * (ulong)source.BytePerCluster;
                                            for (int x = 0; x < imageHeader.mountDevices.Count; x++)
                                            {
                                                if (volumeLetter.ToString().Equals(imageHeader.mountDevices[x].volumeName.Replace(":", "")))
                                                {
                                                    imageHeader.mountDevices[x].bitmapAllocated = totalBitmapAllocated;
                                                    imageHeader.mountDevices[x].bitmapInfos = bitmapInfos;
                                                }
                                            }

                                            long totalBitmapCount = 0;
                                            long nowBitmapAllocateTotals = 0;
                                            foreach (BitmapInfo bitmap in bitmapInfos)
                                            {
                                                clustersCount = bitmap.allocateCount;
                                                totalBitmapCount += clustersCount;
                                                if (bitmap.allocateStatus)
                                                {
                                                    nowBitmapAllocateTotals += clustersCount;
                                                    // Same offset rule as on the MBR path: byte offsets
                                                    // come from the running cluster totals, and the
                                                    // first allocated run starts at 0.
                                                    sectorStart = sectorStart == 0 ? 0 : (totalBitmapCount - clustersCount) * source.BytePerCluster;
                                                    nowPosition = nowPosition == 0 ? 0 : (nowBitmapAllocateTotals - clustersCount) * source.BytePerCluster;
                                                    source.Position = sectorStart;
                                                    source.Length = clustersCount * source.BytePerCluster;
                                                    target.Position = ImageOffset + nowPosition;
                                                    Console.WriteLine($"Reader cluster count :  {bitmap.allocateCount}, Reader Length : {source.Length}, Reader Position : {source.Position}, Writer Position : {target.Position}");
                                                    long dif = 0;
                                                    long nowCount = 0;
                                                    blockSize = 1024 * 1024;
                                                    for (long j = 0; j < source.Length; j += blockSize)
                                                    {
                                                        if (HasBeenCanceled)
                                                        {
                                                            break;
                                                        }
                                                        length = source.ReadBlocks(blockSize);
                                                        if (length == 0)
                                                        {
                                                            Console.WriteLine($"Position :  {source.Position}");
                                                        }
                                                        target.WriteBlocks(length);
                                                        BackupedSectorsOfItem(totalBitmapAllocated, (ulong)length);
                                                        nowCount += length == 0 ? blockSize : length;
                                                        dif = source.Length - nowCount;
                                                        if (dif < blockSize && dif > 0)
                                                        {
                                                            blockSize = (int)dif;
                                                        }
                                                        if (dif == 0)
                                                        {
                                                            break;
                                                        }
                                                    }
                                                    sectorStart = nowPosition = totalBitmapCount;
                                                }
                                            }
                                            // Moves the next partition's start past this volume's
                                            // allocated bytes only.
                                            ImageOffset += (long)totalBitmapAllocated;
                                        }
                                    }
                                    indexmount++;
                                }
                            }
                        }
                    }

                }

                // A null header from CysariaUtils is reported as a failure. Any image data already
                // written stays on disk either way.
                if (imageHeader != null)
                {
                    // The header goes to a separate file. Every .img in the path becomes
                    // _partition.img, so backup.img gives backup_partition.img. Replace changes
                    // the field itself, so a second call on this instance starts from the renamed
                    // path.
                    _targetPath = _targetPath.Replace(".img", "_partition.img");
                    using (FileStream stream = new FileStream(_targetPath, FileMode.Create, FileAccess.Write))
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        formatter.Serialize(stream, imageHeader);
                    }
                }
                else
                {
                    ApplicationException applicationException = new ApplicationException("Backup partition failed.");
                    HadError = true;
                    BackupFailed?.Invoke(applicationException);
                }
                IsRunning = false;
            }

            catch (Exception e)
            {
                // Any exception from the copy steps, including ones raised by event handlers,
                // lands here and is reported rather than rethrown.
                HadError = true;
                BackupFailed?.Invoke(e);
                //catch here the error
            }
            finally
            {
                // Runs after success, failure or cancel. BackupFinished is skipped only when
                // HadError was set, so a canceled run also raises it.
                IsRunning = false;
                if (!HadError)
                    BackupFinished?.Invoke();
                //if no error occured, Clone was indeed finished
            }
            #endregion
        }

        /// <summary>
        /// Writes each partition to its own file instead of one image: the name stem, an underscore
        /// and the table index, so backup.img gives backup_0.img, backup_1.img and, on MBR disks,
        /// backup_mbr.img. No CRC is computed here, and cancel is checked only inside
        /// ExecuteProcess.
        /// </summary>
        public void PerformBackupOneByOne()
        {
            #region PerformBackupOneByOne
            try
            {
                HadError = false;
                IsRunning = true;
                char volumeLetter = 'C';
                CysariaUtils cysariaUtils = new CysariaUtils();
                srcSystemFileIndex = cysariaUtils.getFileSystemIndex(_sourceDiskInfo);
                // The header is always built without shrink here, whatever the constructor
                // received.
                imageHeader = cysariaUtils.backupPartitionToImage(_sourceDiskInfo, srcSystemFileIndex, false);
                int indexmount = 0;
                int partitionCount = 0;
                long sourceOffset = 0;
                long sourceLength = 0;
                string targetPath;

                // When IsOnlineSystem is false, nothing is copied and the method goes straight to
                // writing the header file.
                if (_sourceDiskInfo.IsOnlineSystem)
                {
                    for (int i = 0; i < _sourceDiskInfo.diskLayout.PartitionEntry.Length; i++)
                    {
                        if (_sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength != 0)
                        {
                            partitionCount++;
                        }
                    }


                    if (_sourceDiskInfo.diskLayout.PartitionStyle == DeviceIOControlLib.Objects.Enums.PartitionStyle.Mbr)
                    {
                        for (int i = 0; i < _sourceDiskInfo.diskLayout.PartitionEntry.Length; i++)
                        {
                            if (_sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength != 0)
                            {
                                BackupPartitionCount(i + 1, partitionCount);
                                Console.WriteLine($"Type = {_sourceDiskInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType}");
                                sourceOffset = _sourceDiskInfo.diskLayout.PartitionEntry[i].StartingOffset;
                                sourceLength = _sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength;
                                // _targetPath must contain .img. Otherwise IndexOf returns -1,
                                // Substring throws, and the run ends through BackupFailed. The
                                // number is the table slot, so an empty slot leaves a gap in the
                                // file numbering.
                                targetPath = _targetPath.Substring(0, _targetPath.IndexOf(".img")) + "_" + i + ".img";
                                // Same split as in PerformBackup. Entries before the system index
                                // are copied raw into their own file by ClonePartition.
                                if (srcSystemFileIndex > i)
                                {
                                    ClonePartition(sourceOffset, sourceLength, targetPath);
                                }
                                if (srcSystemFileIndex <= i)
                                {
                                    if (indexmount < _sourceDiskInfo.mountDevice.Count)
                                    {
                                        volumeLetter = Char.Parse(_sourceDiskInfo.mountDevice[indexmount].volumeName.Replace(":", ""));
                                        BackupedSectorsOfItem(0, 0);
                                        // ExecuteProcess snapshots the volume and writes its
                                        // allocated clusters packed into targetPath, filling the
                                        // matching header entry.
                                        ExecuteProcess(volumeLetter, targetPath);
                                        indexmount++;
                                    }

                                    if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Mbr.PartitionType == Constants.PARTITION_MBR_RECOVERY)
                                    {
                                        // A recovery entry that was also snapshotted above is
                                        // written to the same targetPath a second time, by
                                        // ClonePartition.
                                        ClonePartition(sourceOffset, sourceLength, targetPath);
                                    }

                                }
                            }
                        }
                        Thread.Sleep(100);
                        // The boot sector is saved after all partitions, as 512 bytes from offset
                        // 0 in its own _mbr file.
                        targetPath = _targetPath.Substring(0, _targetPath.IndexOf(".img")) + "_mbr.img";
                        ClonePartition(0, 512, targetPath);
                    }
                    else
                    {
                        for (int i = 0; i < _sourceDiskInfo.diskLayout.PartitionEntry.Length; i++)
                        {
                            if (_sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength != 0)
                            {
                                BackupPartitionCount(i + 1, partitionCount);
                                Console.WriteLine($"Type = {_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType}");
                                sourceOffset = _sourceDiskInfo.diskLayout.PartitionEntry[i].StartingOffset;
                                sourceLength = _sourceDiskInfo.diskLayout.PartitionEntry[i].PartitionLength;
                                targetPath = _targetPath.Substring(0, _targetPath.IndexOf(".img")) + "_" + i + ".img";

                                // Same partition selection as the GPT path of PerformBackup, but
                                // each chosen partition gets its own file. Entries matching no
                                // branch produce no file.
                                if (_sourceDiskInfo.BusType.Equals("NVME"))
                                {
                                    if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_MSR_GUID
                                        || _sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID
                                        || _sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID
                                        )
                                    {
                                        ClonePartition(sourceOffset, sourceLength, targetPath);
                                    }
                                }
                                else if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_SYSTEM_GUID
                                    || _sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_RECOVERY_GUID)
                                {
                                    ClonePartition(sourceOffset, sourceLength, targetPath);
                                }

                                if (_sourceDiskInfo.diskLayout.PartitionEntry[i].Gpt.PartitionType == Constants.PARTITION_BASIC_DATA_GUID
                                    && indexmount < _sourceDiskInfo.mountDevice.Count)
                                {
                                    volumeLetter = Char.Parse(_sourceDiskInfo.mountDevice[indexmount].volumeName.Replace(":", ""));
                                    BackupedSectorsOfItem(0, 0);
                                    // Each basic data volume with a remaining mount device is
                                    // snapshotted into its own numbered file.
                                    ExecuteProcess(volumeLetter, targetPath);
                                    indexmount++;
                                }
                            }
                        }
                    }

                }

                // Same header file step as PerformBackup, also written when IsOnlineSystem was
                // false and nothing was copied.
                if (imageHeader != null)
                {
                    _targetPath = _targetPath.Replace(".img", "_partition.img");
                    using (FileStream stream = new FileStream(_targetPath, FileMode.Create, FileAccess.Write))
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        formatter.Serialize(stream, imageHeader);
                    }
                }
                else
                {
                    ApplicationException applicationException = new ApplicationException("Backup partition failed.");
                    HadError = true;
                    BackupFailed?.Invoke(applicationException);
                }
                IsRunning = false;
            }
            catch (Exception e)
            {
                HadError = true;
                BackupFailed?.Invoke(e);
                //catch here the error
            }
            finally
            {
                IsRunning = false;
                if (!HadError)
                    BackupFinished?.Invoke();
                //if no error occured, Clone was indeed finished
            }
            #endregion
        }

        /// <summary>
        /// Appends the last run of a bitmap, which no change of state follows, and returns its
        /// cluster count when it is allocated, 0 when it is free.
        /// </summary>
        private int AddLastRun(int sectorsAllocated, int sectorsFree)
        {
            // After a non-empty bitmap exactly one counter is nonzero, since each state change
            // resets the other one. Ending with 1,1 leaves allocated 2 and free 0 and adds an
            // allocated run of 2. An empty bitmap leaves both at 0 and adds nothing.
            BitmapInfo bitmapInfo = new BitmapInfo();
            bitmapInfo.allocateStatus = sectorsAllocated > 0;
            bitmapInfo.allocateCount = sectorsAllocated > 0 ? sectorsAllocated : sectorsFree;
            if (bitmapInfo.allocateCount > 0)
                bitmapInfos.Add(bitmapInfo);
            return sectorsAllocated;
        }

        /// <summary>
        /// Copies a raw byte range of the source disk into a new file starting at offset 0.
        /// An exception is written to the console and passed on, so the backup ends through
        /// BackupFailed.
        /// </summary>
        private void ClonePartition(long sourceOffset, long sourceLength, string targetPath)
        {
            #region ClonePartition
            // Uses its own 1 MiB buffer shared by both readers, separate from any buffer in the
            // calling method. It writes from position 0 of targetPath, so the file holds this
            // range alone.
            int blockSize = 1024 * 1024;
            byte[] buffer = new byte[1024 * 1024];
            using (RawDiskIO target = new RawDiskIO(buffer))
            {
                using (RawDiskIO source = new RawDiskIO(buffer))
                {
                    source.OpenForReading(DiskType.PhysicalDrive, _sourceDiskInfo.diskItem.diskValue, FileAccess.Read);
                    source.Position = sourceOffset;
                    source.Length = sourceLength;
                    target.OpenForWriting(targetPath);
                    target.Position = 0;
                    try
                    {

                        // Same counting as the raw loops in PerformBackup. For the 512-byte boot
                        // sector copy, i starts at 0 and the first 1 MiB step ends the loop after
                        // one read.
                        for (int i = 0; i < sourceLength; i += blockSize)
                        {
                            Int32 blocksRead = source.ReadBlocks(buffer.Length);
                            if (blocksRead == 0)
                            {
                                break;
                            }
                            target.WriteBlocks(blocksRead);
                            if ((sourceLength - i) < blockSize)
                            {
                                blockSize = (int)(sourceLength - i);
                            }
                        }
                        return;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error Message : " + e.Message);
                        throw;
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Snapshot copy of one mounted volume into its own file, with the same bitmap-to-run
        /// conversion and offset rules as in PerformBackup. Target positions start at 0 of
        /// targetPath instead of at ImageOffset, and progress is reported once per allocated run.
        /// It reads imageHeader, so it must run after the header is built.
        /// </summary>
        private void ExecuteProcess(char volumeLetter, string targetPath)
        {
            #region ExecuteProcess
            string volume = string.Format("{0}:\\", volumeLetter);
            byte[] buffer = new byte[1024 * 1024];
            using (RawDiskIO target = new RawDiskIO(buffer))
            {

                using (VssBackup vss = new VssBackup())
                {

                    vss.Setup(volume);
                    SnapshotVolume = vss._snap.Root;
                    int snapshotIndex = SnapshotVolume.IndexOf("ShadowCopy") + "ShadowCopy".Length;
                    int snapshotNo = int.Parse(SnapshotVolume.Substring(snapshotIndex));
                    /* 取出Bitmap */
                    using (RawDiskIO source = new RawDiskIO(buffer))
                    {
                        source.OpenForReading(DiskType.Snapshot, snapshotNo, FileAccess.Read);


                        // The target file is opened only once the snapshot exists and its reader
                        // is open.
                        target.OpenForWriting(targetPath);

                        int sectorsFree = 0;
                        int sectorsAllocated = 0;
                        int countAllocated = 0;
                        ulong totalBitmapAllocated = 0;

                        long sectorStart = 0;
                        long nowPosition = 0;
                        long clustersCount = 0;
                        bitmapInfos = new List<BitmapInfo>();

                        //1. Define system volume device
                        SafeFileHandle hvol = new SafeFileHandle(source.pHandleRead, false);

                        //3. Read volume information (Sectors per Cluster + Total Sectors count data)
                        VOLUME_BITMAP_BUFFER vol_bitmap;
                        using (FilesystemDeviceWrapper vol = new FilesystemDeviceWrapper(hvol, false))
                        {
                            vol_bitmap = vol.FileSystemGetVolumeBitmap();
                        }
                        for (int x = 0; x < vol_bitmap.Buffer.Length; x++)
                        {
                            if (vol_bitmap.Buffer[x])
                            {
                                sectorsAllocated++;
                                if (sectorsFree > 0)
                                {
                                    BitmapInfo bitmapInfo = new BitmapInfo();
                                    bitmapInfo.allocateStatus = false;
                                    bitmapInfo.allocateCount = sectorsFree;
                                    bitmapInfos.Add(bitmapInfo);
                                    sectorsFree = 0;
                                }
                            }
                            else
                            {
                                sectorsFree++;
                                if (sectorsAllocated > 0)
                                {
                                    BitmapInfo bitmapInfo = new BitmapInfo();
                                    bitmapInfo.allocateStatus = true;
                                    bitmapInfo.allocateCount = sectorsAllocated;
                                    bitmapInfos.Add(bitmapInfo);
                                    countAllocated += sectorsAllocated;
                                    sectorsAllocated = 0;
                                }
                            }
                        }
                        // Closes the final run the loop left in the counters and adds its clusters
                        // when it is allocated.
                        countAllocated += AddLastRun(sectorsAllocated, sectorsFree);
                        totalBitmapAllocated = ((ulong)countAllocated) * (ulong)source.BytePerCluster;
                        // Records this volume's byte total and run list in every header entry with
                        // the same drive letter.
                        for (int x = 0; x < imageHeader.mountDevices.Count; x++)
                        {
                            if (volumeLetter.ToString().Equals(imageHeader.mountDevices[x].volumeName.Replace(":", "")))
                            {
                                imageHeader.mountDevices[x].bitmapAllocated = totalBitmapAllocated;
                                imageHeader.mountDevices[x].bitmapInfos = bitmapInfos;
                            }
                        }
                        Console.WriteLine("Bitmap: {0:N0} clusters,  Total clusters:{1},  Allocate clusters: {2}",
                            vol_bitmap.Buffer.Length, bitmapInfos.Count, countAllocated);

                        long totalBitmapCount = 0;
                        long nowBitmapAllocateTotals = 0;
                        foreach (BitmapInfo bitmap in bitmapInfos)
                        {
                            clustersCount = bitmap.allocateCount;
                            totalBitmapCount += clustersCount;
                            if (bitmap.allocateStatus)
                            {
                                nowBitmapAllocateTotals += clustersCount;
                                sectorStart = sectorStart == 0 ? 0 : ((totalBitmapCount - clustersCount) * source.BytePerCluster);
                                nowPosition = nowPosition == 0 ? 0 : ((nowBitmapAllocateTotals - clustersCount) * source.BytePerCluster);
                                source.Position = sectorStart;
                                source.Length = clustersCount * source.BytePerCluster;
                                // Position inside the volume's own file, with allocated runs
                                // packed from byte 0. Runs alloc 2, free 3, alloc 1 with 4096-byte
                                // clusters put the second allocated run at 8192.
                                target.Position = nowPosition;
                                long dif = 0;
                                long nowCount = 0;
                                int blockSize;
                                blockSize = 1024 * 1024;
                                // The counter advances a fixed 1 MiB per pass, while blockSize
                                // shrinks to the remainder for the last request. A cancel stops
                                // this run's copy but not the loop over later runs.
                                for (long i = 0; i < source.Length; i += 1024 * 1024)
                                {
                                    if (HasBeenCanceled)
                                    {
                                        break;
                                    }
                                    int blocksRead = source.ReadBlocks(blockSize);
                                    if (blocksRead == 0)
                                    {
                                        Console.WriteLine($"Position :  {source.Position}");
                                    }
                                    target.WriteBlocks(blocksRead);
                                    nowCount += blocksRead == 0 ? 1024 * 1024 : blocksRead;
                                    dif = source.Length - nowCount;
                                    if (dif < 1024 * 1024 && dif > 0)
                                    {
                                        blockSize = (int)dif;
                                    }

                                }
                                sectorStart = nowPosition = totalBitmapCount;
                                // Progress is reported once per run as its full byte size,
                                // independent of what the reads returned. For example, 300
                                // clusters of 4096 bytes report 1,228,800.
                                nowCount = (long)bitmap.allocateCount * source.BytePerCluster;
                                BackupedSectorsOfItem(totalBitmapAllocated, (ulong)nowCount);
                            }
                        }
                        // hvol does not own the handle, so this releases only the wrapper. The
                        // reader disposed at the end of the using block still owns the handle.
                        if (hvol.IsInvalid == true)
                        {
                            hvol.Dispose();
                        }
                    }
                    return;
                }
            }
            #endregion
        }
    }
}
