using System.Windows.Controls;

namespace SSDMigrationTool.Views
{
    /// <summary>
    /// The Clone page; CloneViewModel is its DataContext.
    /// </summary>
    public partial class ClonePage : UserControl
    {
        public ClonePage()
        {
            InitializeComponent();
        }
    }
}
