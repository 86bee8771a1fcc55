namespace SSDMigrationTool.Interfaces
{
    /// <summary>
    /// A page the main window loads by service name into its content area.
    /// </summary>
    public interface IModel
    {
        /// <summary>
        /// Creates the page with its view model.
        /// </summary>
        void BindDefaultModel();

        /// <summary>
        /// The page made by BindDefaultModel.
        /// </summary>
        object GetView();
    }
}
