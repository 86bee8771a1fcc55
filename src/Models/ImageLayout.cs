namespace SSDMigrationTool.Models
{
    /// <summary>
    /// A section of an image file; BackupPerformer keeps a list of them that nothing fills yet.
    /// </summary>
    public class ImageLayout
    {
    }
}
