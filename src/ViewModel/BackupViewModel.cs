using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using SSDMigrationTool.LogicCore;
using SSDMigrationTool.LogicCore.Msg;
using SSDMigrationTool.Models;
using SSDMigrationTool.Properties.Languages;
using SSDMigrationTool.VSS;
using System.Collections.Generic;

namespace SSDMigrationTool.ViewModel
{
    /// <summary>
    /// Backs the online system disk up into an image file, or one file per partition.
    /// </summary>
    public class BackupViewModel : PerformViewModel
    {
        #region Field
        private RelayCommand browseCommand;
        private string imagePath;
        #endregion

        #region Constructor
        public BackupViewModel()
        {
            SourceDisks = new CysariaUtils().getDiskInfos("System");
        }
        #endregion

        #region Properties
        public RelayCommand BrowseCommand => browseCommand ?? (browseCommand = new RelayCommand(() => {
            var dialog = new SaveFileDialog { Filter = "Image (*.img)|*.img", DefaultExt = "img" };
            if (dialog.ShowDialog() == true) ImagePath = dialog.FileName; }));

        public List<DiskInfo> SourceDisks { get; }
        public DiskInfo SelectedSource { get; set; }

        public string ImagePath
        {
            get { return imagePath; }
            set
            {
                imagePath = value;
                RaisePropertyChanged("ImagePath");
            }
        }

        /// <summary>
        /// The system volume was shrunk: the header records the volumes' current sizes.
        /// </summary>
        public bool UsedShrink { get; set; }

        /// <summary>
        /// One file per partition (X_n.img, X_mbr.img) instead of one image.
        /// </summary>
        public bool OneByOne { get; set; }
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
            if (OneByOne)
                Run(performer.PerformBackupOneByOne, performer.CancelAsync);
            else
                Run(performer.PerformBackup, performer.CancelAsync);
        }
        #endregion
    }
}
