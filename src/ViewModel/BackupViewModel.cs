using Microsoft.Win32;
using SSDMigrationTool.LogicCore;
using SSDMigrationTool.LogicCore.Msg;
using SSDMigrationTool.Models;
using SSDMigrationTool.Properties.Languages;
using SSDMigrationTool.VSS;
using System;
using System.Collections.Generic;

namespace SSDMigrationTool.ViewModel
{
    /// <summary>
    /// Backs the online system disk up into an image file, or one file per partition.
    /// </summary>
    public class BackupViewModel : ImageViewModel
    {
        #region Constructor
        public BackupViewModel() : base(() => new SaveFileDialog { DefaultExt = "img" })
        {
            SourceDisks = new CysariaUtils().getDiskInfos("System");
        }
        #endregion

        #region Properties
        public List<DiskInfo> SourceDisks { get; }
        public DiskInfo SelectedSource { get; set; }

        /// <summary>
        /// The system volume was shrunk: the header records the volumes' current sizes.
        /// </summary>
        public bool UsedShrink { get; set; }
        #endregion

        #region Methods
        protected override void Start()
        {
            if (SelectedSource == null || string.IsNullOrEmpty(ImagePath))
            {
                MsgBox.Show(Lang.BackupNotice, true);
                return;
            }
            var performer = new BackupPerformer(SelectedSource, ImagePath, UsedShrink);
            performer.BackupPartitionCount += PartitionCount;
            performer.BackupedSectorsOfItem += SectorsOfItem;
            performer.BackupFailed += Failed;
            performer.BackupFinished += Finished;
            Run(OneByOne ? (Action)performer.PerformBackupOneByOne : performer.PerformBackup, performer.CancelAsync);
        }
        #endregion
    }
}
