namespace SSDMigrationTool.Models
{
    /// <summary>
    /// The disk index and the name the pages show for it.
    /// </summary>
    public class DiskItem
    {
        public int diskValue { get; set; }
        public string diskName { get; set; }
    }
}
