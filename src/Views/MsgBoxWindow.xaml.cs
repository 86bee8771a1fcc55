using System.Windows;

namespace SSDMigrationTool.Views
{
    /// <summary>
    /// The message box: OK closes it with true, Cancel (or Esc) with false.
    /// </summary>
    public partial class MsgBoxWindow : Window
    {
        public MsgBoxWindow()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
