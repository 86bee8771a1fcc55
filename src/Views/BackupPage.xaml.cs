using System.Windows.Controls;

namespace SSDMigrationTool.Views
{
    /// <summary>
    /// The Backup page; BackupViewModel is its DataContext.
    /// </summary>
    public partial class BackupPage : UserControl
    {
        public BackupPage()
        {
            InitializeComponent();
        }
    }
}
