using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using System;

namespace SSDMigrationTool.ViewModel
{
    /// <summary>
    /// A Backup or Recovery page: an image path chosen in a file dialog, and whether the image is
    /// one file per partition.
    /// </summary>
    public abstract class ImageViewModel : PerformViewModel
    {
        #region Field
        private readonly Func<FileDialog> createDialog;
        private RelayCommand browseCommand;
        private string imagePath;
        #endregion

        #region Constructor
        protected ImageViewModel(Func<FileDialog> createDialog)
        {
            this.createDialog = createDialog;
        }
        #endregion

        #region Properties
        public RelayCommand BrowseCommand => browseCommand ?? (browseCommand = new RelayCommand(() => {
            FileDialog dialog = createDialog();
            dialog.Filter = "Image (*.img)|*.img";
            if (dialog.ShowDialog() == true) ImagePath = dialog.FileName; }));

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
        /// One file per partition (X_n.img, X_mbr.img, X_partition.img) instead of one image.
        /// </summary>
        public bool OneByOne { get; set; }
        #endregion
    }
}
