namespace SSDMigrationTool.LogicCore
{
    /// <summary>
    /// Makes a registered locator the one ServiceProvider.Instance resolves from.
    /// </summary>
    public static class BootStrapper
    {
        public static void Initialize(AutofacLocator locator)
        {
            ServiceProvider.Instance = new ServiceProvider(locator);
        }
    }
}
