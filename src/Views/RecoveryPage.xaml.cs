using System.Windows.Controls;

namespace SSDMigrationTool.Views
{
    /// <summary>
    /// The Recovery page; RecoveryViewModel is its DataContext.
    /// </summary>
    public partial class RecoveryPage : UserControl
    {
        public RecoveryPage()
        {
            InitializeComponent();
        }
    }
}
