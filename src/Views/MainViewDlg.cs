/*
 * Builds the main window with a MainViewModel whose menu tooltips come from the Lang resources,
 * then shows it modally over an owner; BindDefaultViewModel must run before ShowDialog, which uses
 * the window it creates.
 */
using SSDMigrationTool.Interfaces;
using SSDMigrationTool.Properties.Languages;
using SSDMigrationTool.ViewModel;
using System.Windows;

namespace SSDMigrationTool.Views
{
    /// <summary>
    /// The main window, bound to a MainViewModel with its menu tooltips.
    /// </summary>
    public class MainViewDlg : IModelDialog
    {
        #region Field
        private MainWindow window;
        #endregion

        #region Methods
        public void BindDefaultViewModel()
        {
            // The tooltip texts are taken from Lang once, here, in the language loaded at that
            // moment.
            window = new MainWindow
            {
                DataContext = new MainViewModel
                {
                    CloneTooltip = Lang.CloneTooltip,
                    BackupTooltip = Lang.BackupTooltip,
                    recoveryTooltip = Lang.RecoveryTooltip,
                    settingTooltip = Lang.SettingTooltip
                }
            };
        }

        /// <summary>
        /// args is not used; the result is the window's DialogResult.
        /// </summary>
        public bool? ShowDialog(Window owner, object args)
        {
            window.Owner = owner;
            return window.ShowDialog();
        }
        #endregion
    }
}
