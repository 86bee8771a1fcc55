using SSDMigrationTool.Interfaces;
using System.Windows;

namespace SSDMigrationTool.Views
{
    /// <summary>
    /// A page of the main window: TPage with a new TViewModel as its DataContext.
    /// </summary>
    public class PageDlg<TPage, TViewModel> : IModel
        where TPage : FrameworkElement, new()
        where TViewModel : new()
    {
        #region Field
        private TPage page;
        #endregion

        #region Methods
        public void BindDefaultModel()
        {
            page = new TPage { DataContext = new TViewModel() };
        }

        public object GetView()
        {
            return page;
        }
        #endregion
    }
}
