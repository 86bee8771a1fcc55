/*
 * Copies image files through two RawDiskIO objects that share one byte array: the reader fills it
 * with ReadBlocks, and the writer writes the returned count from it. Position and Length set where
 * reading starts and how many bytes it may take, and reads end early at the end of the file.
 */
using SSDMigrationTool.Helpers;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SSDMigrationTool.Tests
{
    /// <summary>
    /// RawDiskIO on image files, as the performers copy through it: a reader and a writer over one
    /// buffer, reads limited by Length from the position.
    /// </summary>
    public class RawDiskIOTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "raw" + Guid.NewGuid().ToString("N"));

        public RawDiskIOTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CopiesARangeThroughTheSharedBufferAndStopsAtTheLength()
        {
            string source = Path.Combine(dir, "X.img");
            string target = Path.Combine(dir, "X_1.img");
            // A 253-byte cycle does not line up with the 4096-byte buffer, so a block copied from
            // a wrong offset would not match.
            byte[] data = Enumerable.Range(0, 10000).Select(i => (byte)(i % 253)).ToArray();
            File.WriteAllBytes(source, data);
            byte[] buffer = new byte[4096];

            using (var writer = new RawDiskIO(buffer))
            using (var reader = new RawDiskIO(buffer))
            {
                reader.OpenForReading(source);
                writer.OpenForWriting(target);
                reader.Position = 1000;
                reader.Length = 5000;
                writer.Position = 100;
                int read;
                // With Length 5000 the reader returns 4096, then 904, then 0, which ends the loop;
                // Position advances from 1000 to 6000 while Length is left at 5000.
                while ((read = reader.ReadBlocks(buffer.Length)) > 0)
                    writer.WriteBlocks(read);
                Assert.Equal(6000, reader.Position);
                Assert.Equal(5000, reader.Length);
                Assert.Equal(4096, reader.BytePerCluster);
            }

            byte[] written = File.ReadAllBytes(target);
            // Writing started at offset 100, so the target is 100 plus 5000 bytes, and only the
            // part after offset 100 is compared.
            Assert.Equal(5100, written.Length);
            Assert.Equal(data.Skip(1000).Take(5000), written.Skip(100));
        }

        /// <summary>
        /// A partition file shorter than its partition: the copy ends at the end of the file.
        /// </summary>
        [Fact]
        public void ReadStopsAtTheEndOfTheFileBeforeTheLength()
        {
            string source = Path.Combine(dir, "X.img");
            File.WriteAllBytes(source, new byte[300]);
            byte[] buffer = new byte[1024];

            using (var reader = new RawDiskIO(buffer))
            {
                reader.OpenForReading(source);
                reader.Position = 0;
                reader.Length = 1000;
                Assert.Equal(300, reader.ReadBlocks(buffer.Length));
                Assert.Equal(0, reader.ReadBlocks(buffer.Length));
            }
        }
    }
}
