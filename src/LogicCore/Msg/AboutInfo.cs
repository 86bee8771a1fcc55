using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace SSDMigrationTool.LogicCore.Msg
{
    /// <summary>
    /// The About notice.
    /// </summary>
    public class AboutInfo
    {
        /// <summary>
        /// Shows the program's name and version in the message box.
        /// </summary>
        public static async Task ReleaseNote()
        {
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            await Application.Current.Dispatcher.InvokeAsync(() => MsgBox.Show(name.Name + " " + name.Version.ToString(3), true));
        }
    }
}
