using SSDMigrationTool.ViewModel;
using SSDMigrationTool.Views;
using System.Windows;

namespace SSDMigrationTool.LogicCore.Msg
{
    /// <summary>
    /// Shows the program's message box over the main window.
    /// </summary>
    public static class MsgBox
    {
        /// <summary>
        /// Shows msg and returns whether OK was pressed. A notice has no Cancel button.
        /// </summary>
        public static bool Show(string msg, bool notice = false)
        {
            var window = new MsgBoxWindow
            {
                DataContext = new MsgBoxViewModel
                {
                    Icon = notice ? "\uf05a" : "\uf059",
                    Color = notice ? "#FF1EC3DC" : "Orange",
                    Msg = msg,
                    BtnHide = notice ? Visibility.Collapsed : Visibility.Visible
                }
            };
            if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
                window.Owner = Application.Current.MainWindow;
            return window.ShowDialog() == true;
        }
    }
}
