/*
 * Checks, against files in a fresh temporary folder, how CysariaUtils reads an image header and
 * checks an image. A header is serialized with BinaryFormatter to X_partition.img, and
 * recoveryPartitionToImage must give it back whether asked for that file or for X.img beside it,
 * return null when only X.img exists, and not build an object of another type. getChecksum must
 * compare the stored CRC with the first 512 bytes of X.img, given either path, and return false
 * when that sector changed or X.img is absent.
 */
using DeviceIOControlLib.Objects.Disk;
using DeviceIOControlLib.Objects.Enums;
using SSDMigrationTool.LogicCore;
using SSDMigrationTool.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace SSDMigrationTool.Tests
{
    /// <summary>
    /// The image header as the Recovery page reads it: recoveryPartitionToImage and getChecksum.
    /// </summary>
    public class ImageHeaderTests : IDisposable
    {
        // CRC-32 of the first 512 bytes of ImageBytes (zlib's crc32).
        private const uint FirstSectorCrc = 0x7d292220;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty folder, and
        /// Dispose removes it with everything in it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "img" + Guid.NewGuid().ToString("N"));
        private readonly CysariaUtils utils = new CysariaUtils();

        public ImageHeaderTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string ImagePath => Path.Combine(dir, "X.img");
        private string HeaderPath => Path.Combine(dir, "X_partition.img");

        private static byte[] ImageBytes()
        {
            // Values 0 to 250 repeat every 251 bytes, so byte 251 is 0 again and the 1024 bytes
            // are not all alike.
            return Enumerable.Range(0, 1024).Select(i => (byte)(i % 251)).ToArray();
        }

        private static ImageHeader GptHeader()
        {
            var layout = new DRIVE_LAYOUT_INFORMATION_EX
            {
                PartitionStyle = PartitionStyle.Gpt,
                PartitionCount = 2,
                PartitionEntry = new PARTITION_INFORMATION_EX[2]
            };
            // 1048576 is 1 MiB and 104857600 is 100 MiB, so the second entry at 105906176 starts
            // right where the first ends.
            layout.PartitionEntry[0].StartingOffset = 1048576;
            layout.PartitionEntry[0].PartitionLength = 104857600;
            layout.PartitionEntry[0].Gpt.PartitionType = Constants.PARTITION_SYSTEM_GUID;
            layout.PartitionEntry[1].StartingOffset = 105906176;
            // 8589934592 is 8 GiB.
            layout.PartitionEntry[1].PartitionLength = 8589934592;
            layout.PartitionEntry[1].Gpt.PartitionType = Constants.PARTITION_BASIC_DATA_GUID;
            // 10 used, 5 free, 3 used; the 13 in bitmapAllocated below is the 10 + 3 clusters of
            // the used runs.
            var runs = new List<BitmapInfo>
            {
                new BitmapInfo { allocateStatus = true, allocateCount = 10 },
                new BitmapInfo { allocateStatus = false, allocateCount = 5 },
                new BitmapInfo { allocateStatus = true, allocateCount = 3 }
            };
            return new ImageHeader
            {
                partitionStyle = 1,
                gptPartition = layout,
                diskSize = 256060514304,
                fileSystemIndex = 1,
                deviceType = 1,
                mountDevices = new List<MountDevice>
                {
                    new MountDevice { volumeName = "C:", partition = 2, volumeSizeShrinked = 4096, bitmapAllocated = 13 * 4096, bitmapInfos = runs }
                },
                imageCrc32 = FirstSectorCrc
            };
        }

        private void WriteHeader(ImageHeader header)
        {
            // Only the header file is written, so a test that then reads from ImagePath shows the
            // reader finds the header beside the image.
            using (var stream = new FileStream(HeaderPath, FileMode.Create))
                new BinaryFormatter().Serialize(stream, header);
        }

        [Fact]
        public void HeaderWrittenBesideTheImageIsReadBackFromTheImagePath()
        {
            WriteHeader(GptHeader());

            ImageHeader header = utils.recoveryPartitionToImage(ImagePath);

            Assert.Equal(1L, header.partitionStyle);
            Assert.Equal(256060514304L, header.diskSize);
            Assert.Equal(Constants.PARTITION_BASIC_DATA_GUID, header.gptPartition.PartitionEntry[1].Gpt.PartitionType);
            Assert.Equal(8589934592L, header.gptPartition.PartitionEntry[1].PartitionLength);
            MountDevice device = Assert.Single(header.mountDevices);
            Assert.Equal("C:", device.volumeName);
            Assert.Equal(13UL * 4096, device.bitmapAllocated);
            Assert.Equal(new[] { true, false, true }, device.bitmapInfos.Select(run => run.allocateStatus));
            Assert.Equal(new[] { 10, 5, 3 }, device.bitmapInfos.Select(run => run.allocateCount));
            Assert.Equal(FirstSectorCrc, header.imageCrc32);
        }

        [Fact]
        public void MbrLayoutSurvivesTheHeader()
        {
            var header = new ImageHeader
            {
                partitionStyle = 0,
                mbrPartition = new DRIVE_LAYOUT_INFORMATION_4EX { PartitionEntry = new PARTITION_INFORMATION_EX[1] },
                mountDevices = new List<MountDevice>()
            };
            header.mbrPartition.DriveLayoutInformaiton.Mbr.Signature = 2763354880U;
            header.mbrPartition.PartitionEntry[0].Mbr.PartitionType = Constants.PARTITION_MBR_NTFS;
            header.mbrPartition.PartitionEntry[0].Mbr.BootIndicator = true;
            WriteHeader(header);

            ImageHeader read = utils.recoveryPartitionToImage(HeaderPath);

            Assert.Equal(2763354880U, read.mbrPartition.DriveLayoutInformaiton.Mbr.Signature);
            Assert.Equal(Constants.PARTITION_MBR_NTFS, read.mbrPartition.PartitionEntry[0].Mbr.PartitionType);
            Assert.True(read.mbrPartition.PartitionEntry[0].Mbr.BootIndicator);
        }

        /// <summary>
        /// Built is set only if the formatter actually finishes an OtherType, so it tells whether a
        /// foreign type in the header file was turned into an object.
        /// </summary>
        [Serializable]
        private class OtherType
        {
            public static bool Built;

            [OnDeserialized]
            private void Done(StreamingContext context)
            {
                Built = true;
            }
        }

        [Fact]
        public void HeaderFileHoldingAnotherTypeIsNotBuilt()
        {
            using (var stream = new FileStream(HeaderPath, FileMode.Create))
                new BinaryFormatter().Serialize(stream, new OtherType());

            ImageHeader header = utils.recoveryPartitionToImage(HeaderPath);

            // Nothing of the other type was built, yet a non-null header comes back, with
            // mountDevices left null.
            Assert.False(OtherType.Built);
            Assert.Null(header.mountDevices);
        }

        [Fact]
        public void MissingHeaderGivesNull()
        {
            // X.img exists but X_partition.img does not.
            File.WriteAllBytes(ImagePath, ImageBytes());

            Assert.Null(utils.recoveryPartitionToImage(ImagePath));
        }

        [Fact]
        public void ChecksumMatchesTheImagesFirstSectorFromEitherPath()
        {
            File.WriteAllBytes(ImagePath, ImageBytes());
            ImageHeader header = GptHeader();

            // Only X.img is on disk, so passing the header path still checks X.img's first sector.
            Assert.True(utils.getChecksum(header, ImagePath));
            Assert.True(utils.getChecksum(header, HeaderPath));
        }

        [Fact]
        public void ChecksumFailsWhenTheFirstSectorChanged()
        {
            byte[] bytes = ImageBytes();
            // Index 511 is the last byte inside the 512 bytes the stored CRC covers.
            bytes[511] ^= 0xFF;
            File.WriteAllBytes(ImagePath, bytes);

            Assert.False(utils.getChecksum(GptHeader(), ImagePath));
        }

        [Fact]
        public void ChecksumFailsWithoutTheImage()
        {
            // No file was written to the folder, and the result is false rather than an exception.
            Assert.False(utils.getChecksum(GptHeader(), ImagePath));
        }
    }
}
