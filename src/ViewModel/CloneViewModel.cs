using SSDMigrationTool.LogicCore;
using SSDMigrationTool.LogicCore.Msg;
using SSDMigrationTool.Models;
using SSDMigrationTool.Properties.Languages;
using SSDMigrationTool.VSS;
using System.Collections.Generic;

namespace SSDMigrationTool.ViewModel
{
    /// <summary>
    /// Clones the online system disk onto another disk.
    /// </summary>
    public class CloneViewModel : PerformViewModel
    {
        #region Constructor
        public CloneViewModel()
        {
            // Two separate queries fill the lists: "System" for sources and "Target" for targets.
            SourceDisks = new CysariaUtils().getDiskInfos("System");
            TargetDisks = new CysariaUtils().getDiskInfos("Target");
        }
        #endregion

        #region Properties
        public List<DiskInfo> SourceDisks { get; }
        public List<DiskInfo> TargetDisks { get; }
        public DiskInfo SelectedSource { get; set; }
        public DiskInfo SelectedTarget { get; set; }
        #endregion

        #region Methods
        protected override void Start()
        {
            if (SelectedSource == null || SelectedTarget == null)
            {
                MsgBox.Show(Lang.CloneNotice, true);
                return;
            }
            // Only the OS partitions fit a smaller disk, so those alone are cloned, resized.
            bool cloneBigToSmall = SelectedSource.physicalDisk.Size > SelectedTarget.physicalDisk.Size;
            // Equal sizes count as not smaller and take the full clone. The one flag fills all
            // three options, so they always switch together.
            var performer = new ClonePerformer(SelectedSource, SelectedTarget, cloneBigToSmall, cloneBigToSmall, cloneBigToSmall, SelectedTarget.physicalDisk.Size);
            performer.ClonePartitionCount += PartitionCount;
            performer.ClonedSectorsOfItem += SectorsOfItem;
            performer.CloneFailed += Failed;
            performer.CloneFinished += Finished;
            // CancelAsync is what a cancel from the page calls.
            Run(performer.PerformClone, performer.CancelAsync);
        }
        #endregion
    }
}
