using System.Windows;

namespace SSDMigrationTool.Interfaces
{
    /// <summary>
    /// A window shown modally, resolved by service name.
    /// </summary>
    public interface IModelDialog
    {
        /// <summary>
        /// Creates the window with its view model.
        /// </summary>
        void BindDefaultViewModel();

        /// <summary>
        /// Shows the window modally over owner (none when null) and returns its dialog result.
        /// </summary>
        bool? ShowDialog(Window owner, object args);
    }
}
