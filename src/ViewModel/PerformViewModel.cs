using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SSDMigrationTool.LogicCore.Msg;
using SSDMigrationTool.Properties.Languages;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace SSDMigrationTool.ViewModel
{
    /// <summary>
    /// What the Clone, Backup and Recovery pages share: Start and Cancel, the progress of the
    /// current item, the partition line, and the performer's events.
    /// </summary>
    public abstract class PerformViewModel : ViewModelBase
    {
        #region Field
        private RelayCommand startCommand;
        private RelayCommand cancelCommand;
        /// <summary>
        /// The running performer's CancelAsync; null while nothing runs.
        /// </summary>
        private Func<Task> cancelAsync;
        private string message;
        private ulong itemBytes;
        private double progress;
        private string partitionText;
        #endregion

        #region Commands
        /// <summary>
        /// Ignored while a run is going on.
        /// </summary>
        public RelayCommand StartCommand => startCommand ?? (startCommand = new RelayCommand(() => {
            if (cancelAsync == null) Start(); }));

        public RelayCommand CancelCommand => cancelCommand ?? (cancelCommand = new RelayCommand(async () => {
            if (cancelAsync != null) await cancelAsync(); }));
        #endregion

        #region Properties
        /// <summary>
        /// Percent of the current item done.
        /// </summary>
        public double Progress
        {
            get { return progress; }
            set
            {
                progress = value;
                RaisePropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Names the partition being copied.
        /// </summary>
        public string PartitionText
        {
            get { return partitionText; }
            set
            {
                partitionText = value;
                RaisePropertyChanged("PartitionText");
            }
        }
        #endregion

        #region Methods
        protected abstract void Start();

        /// <summary>
        /// Runs perform off the UI thread with the menu held, then shows how it ended.
        /// </summary>
        protected async void Run(Action perform, Func<Task> cancel)
        {
            cancelAsync = cancel;
            message = null;
            Application.Current.Properties["IsRunning"] = true;
            try
            {
                await Task.Run(perform);
            }
            finally
            {
                Application.Current.Properties["IsRunning"] = false;
                cancelAsync = null;
            }
            MsgBox.Show(message, true);
        }

        protected void PartitionCount(int current, int total)
        {
            OnUI(() => PartitionText = string.Format("Partition {0} / {1}", current, total));
        }

        /// <summary>
        /// (0, 0) starts a new item; otherwise blockBytes more of totalBytes are done.
        /// </summary>
        protected void SectorsOfItem(ulong totalBytes, ulong blockBytes)
        {
            itemBytes = totalBytes == 0 && blockBytes == 0 ? 0 : itemBytes + blockBytes;
            double percent = totalBytes == 0 ? 0 : Math.Min(100.0, itemBytes * 100.0 / totalBytes);
            OnUI(() => Progress = percent);
        }

        protected void Failed(Exception e)
        {
            message = Lang.Failed + e.Message;
        }

        protected void Finished()
        {
            if (message == null)
                message = Lang.Finished;
        }

        private static void OnUI(Action action)
        {
            Application.Current.Dispatcher.BeginInvoke(action);
        }
        #endregion
    }
}
