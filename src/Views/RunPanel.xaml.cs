using System.Windows.Controls;

namespace SSDMigrationTool.Views
{
    /// <summary>
    /// The partition line, the progress bar, Start and Cancel of a PerformViewModel page.
    /// </summary>
    public partial class RunPanel : UserControl
    {
        public RunPanel()
        {
            InitializeComponent();
        }
    }
}
