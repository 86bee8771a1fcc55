// Stand-in for K4os.Hash.Crc's Crc32 (no registry here serves that package). Only the members
// the project calls; the checksum itself is computed by System.IO.Hashing's Crc32.
using System;

namespace K4os.Hash.Crc
{
    public class Crc32
    {
        private readonly System.IO.Hashing.Crc32 _crc = new System.IO.Hashing.Crc32();

        /// <summary>Adds bytes to the running checksum; byte arrays convert to the span.</summary>
        public void Update(ReadOnlySpan<byte> bytes)
        {
            _crc.Append(bytes);
        }

        public uint Digest()
        {
            return _crc.GetCurrentHashAsUInt32();
        }
    }
}
