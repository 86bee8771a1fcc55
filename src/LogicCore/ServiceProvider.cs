namespace SSDMigrationTool.LogicCore
{
    /// <summary>
    /// Resolves the windows and pages by name; set up by BootStrapper.Initialize.
    /// </summary>
    public class ServiceProvider
    {
        #region Field
        private readonly AutofacLocator locator;
        #endregion

        #region Constructor
        public ServiceProvider(AutofacLocator locator)
        {
            this.locator = locator;
        }
        #endregion

        #region Properties
        public static ServiceProvider Instance { get; internal set; }
        #endregion

        #region Methods
        public T Get<T>(string name)
        {
            return locator.Get<T>(name);
        }
        #endregion
    }
}
