using Microsoft.Win32;
using SSDMigrationTool.LogicCore;
using SSDMigrationTool.LogicCore.Msg;
using SSDMigrationTool.Models;
using SSDMigrationTool.Properties.Languages;
using SSDMigrationTool.VSS;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SSDMigrationTool.ViewModel
{
    /// <summary>
    /// Restores an image (X.img), or a set of partition files chosen by X_partition.img, onto a
    /// disk other than the system disk.
    /// </summary>
    public class RecoveryViewModel : ImageViewModel
    {
        #region Constructor
        public RecoveryViewModel() : base(() => new OpenFileDialog())
        {
            TargetDisks = new CysariaUtils().getDiskInfos("Target");
        }
        #endregion

        #region Properties
        public List<DiskInfo> TargetDisks { get; }
        public DiskInfo SelectedTarget { get; set; }
        #endregion

        #region Methods
        protected override void Start()
        {
            var cysaria = new CysariaUtils();
            ImageHeader header = string.IsNullOrEmpty(ImagePath) ? null : cysaria.recoveryPartitionToImage(ImagePath);
            if (header == null || SelectedTarget == null)
            {
                MsgBox.Show(Lang.RecoveryNotice, true);
                return;
            }
            // Only a single image has a CRC in its header.
            if (!OneByOne && !cysaria.getChecksum(header, ImagePath))
            {
                MsgBox.Show(Lang.ChecksumFailed, true);
                return;
            }
            bool cloneBigToSmall = header.diskSize > SelectedTarget.physicalDisk.Size;
            bool shrinkUsed = header.mountDevices?.Any(device => device.volumeSizeShrinked > 0) == true;
            // A single image is read from X.img, also when its header X_partition.img was chosen.
            string sourcePath = OneByOne || !ImagePath.Contains("partition") ? ImagePath : ImagePath.Substring(0, ImagePath.LastIndexOf("_")) + ".img";
            var performer = new RecoveryPerformer(header, sourcePath, SelectedTarget, cloneBigToSmall, cloneBigToSmall, cloneBigToSmall, shrinkUsed);
            performer.RecoveryPartitionCount += PartitionCount;
            performer.RecoveriedSectorsOfItem += SectorsOfItem;
            performer.RecoveryFailed += Failed;
            performer.RecoveryFinished += Finished;
            Run(OneByOne ? (Action)performer.PerformRecoveryOneByOne : performer.PerformRecovery, performer.CancelAsync);
        }
        #endregion
    }
}
