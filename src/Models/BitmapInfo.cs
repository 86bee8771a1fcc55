using System;

namespace SSDMigrationTool.Models
{
    /// <summary>
    /// One run of a volume bitmap: allocateCount clusters, all used or all free.
    /// </summary>
    [Serializable]
    public class BitmapInfo
    {
        public bool allocateStatus;
        public int allocateCount;
    }
}
