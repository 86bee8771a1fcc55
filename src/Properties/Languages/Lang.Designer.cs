namespace SSDMigrationTool.Properties.Languages
{
    /// <summary>
    /// The UI texts of Lang.resx, in the current UI culture unless Culture is set.
    /// </summary>
    internal class Lang
    {
        private static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new System.Resources.ResourceManager("SSDMigrationTool.Properties.Languages.Lang", typeof(Lang).Assembly);
                return resourceMan;
            }
        }

        internal static System.Globalization.CultureInfo Culture { get; set; }

        /// <summary>Do you want to exit SSD Migration Tool?</summary>
        internal static string Exit
        {
            get { return ResourceManager.GetString("Exit", Culture); }
        }

        /// <summary>Error: </summary>
        internal static string ErrorMsg
        {
            get { return ResourceManager.GetString("ErrorMsg", Culture); }
        }

        /// <summary>Clone the system disk onto another disk</summary>
        internal static string CloneTooltip
        {
            get { return ResourceManager.GetString("CloneTooltip", Culture); }
        }

        /// <summary>Back a disk up into an image file</summary>
        internal static string BackupTooltip
        {
            get { return ResourceManager.GetString("BackupTooltip", Culture); }
        }

        /// <summary>Restore an image file onto a disk</summary>
        internal static string RecoveryTooltip
        {
            get { return ResourceManager.GetString("RecoveryTooltip", Culture); }
        }

        /// <summary>Choose the language</summary>
        internal static string SettingTooltip
        {
            get { return ResourceManager.GetString("SettingTooltip", Culture); }
        }

        /// <summary>Choose a source disk and a target disk.</summary>
        internal static string CloneNotice
        {
            get { return ResourceManager.GetString("CloneNotice", Culture); }
        }

        /// <summary>Choose a source disk and an image file.</summary>
        internal static string BackupNotice
        {
            get { return ResourceManager.GetString("BackupNotice", Culture); }
        }

        /// <summary>Choose an image file that has its header (_partition.img) and a target disk.</summary>
        internal static string RecoveryNotice
        {
            get { return ResourceManager.GetString("RecoveryNotice", Culture); }
        }

        /// <summary>The image file does not match its header.</summary>
        internal static string ChecksumFailed
        {
            get { return ResourceManager.GetString("ChecksumFailed", Culture); }
        }

        /// <summary>Finished.</summary>
        internal static string Finished
        {
            get { return ResourceManager.GetString("Finished", Culture); }
        }

        /// <summary>Failed: </summary>
        internal static string Failed
        {
            get { return ResourceManager.GetString("Failed", Culture); }
        }

        /// <summary>The language takes effect at the next start.</summary>
        internal static string SettingSaved
        {
            get { return ResourceManager.GetString("SettingSaved", Culture); }
        }
    }
}
