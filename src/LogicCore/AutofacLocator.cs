using Autofac;
using SSDMigrationTool.Interfaces;
using SSDMigrationTool.ViewModel;
using SSDMigrationTool.Views;

namespace SSDMigrationTool.LogicCore
{
    /// <summary>
    /// Registers the main window and the pages under the names they are looked up by.
    /// </summary>
    public class AutofacLocator
    {
        #region Field
        private IContainer container;
        #endregion

        #region Methods
        public void Register()
        {
            var builder = new ContainerBuilder();
            // These names must match the strings callers pass to Get; Autofac throws at resolve
            // time for a name not registered here.
            builder.RegisterType<MainViewDlg>().Named<IModelDialog>("MainViewDlg");
            builder.RegisterType<PageDlg<ClonePage, CloneViewModel>>().Named<IModel>("CloneDlg");
            builder.RegisterType<PageDlg<BackupPage, BackupViewModel>>().Named<IModel>("BackupDlg");
            builder.RegisterType<PageDlg<RecoveryPage, RecoveryViewModel>>().Named<IModel>("RecoveryDlg");
            builder.RegisterType<PageDlg<SettingPage, SettingViewModel>>().Named<IModel>("SettingDlg");
            // Register must run before Get, which otherwise calls into a null container.
            container = builder.Build();
        }

        public T Get<T>(string name)
        {
            // Autofac's default lifetime builds a new instance on every resolve.
            return container.ResolveNamed<T>(name);
        }
        #endregion
    }
}
