using System.Windows.Controls;

namespace SSDMigrationTool.Views
{
    /// <summary>
    /// The Setting page; SettingViewModel is its DataContext.
    /// </summary>
    public partial class SettingPage : UserControl
    {
        public SettingPage()
        {
            InitializeComponent();
        }
    }
}
