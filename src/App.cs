/*
 * Starts the WPF application by applying the UI culture named in Config.ini, registering services
 * through AutofacLocator and handing them to BootStrapper. It shuts down if another process from
 * the same executable path is already running. Otherwise it resolves the dialog registered as
 * "MainViewDlg", binds its default view model and shows it. The culture is set first so it applies
 * to every view created afterwards.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using SSDMigrationTool.Helpers;
using SSDMigrationTool.Interfaces;
using SSDMigrationTool.LogicCore;
using SSDMigrationTool.Models;
using Application = System.Windows.Application;

namespace SSDMigrationTool
{
    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            getLanguageCode();
            ConfigureService();
            // Services are already registered at this point, even when the application then shuts
            // down.
            if (RunningInstance() != null)
            {
                Current.Shutdown();
                return;
                
            }

            // Resolving depends on ConfigureService having initialized BootStrapper first.
            var mainDialog = ServiceProvider.Instance.Get<IModelDialog>("MainViewDlg");
            mainDialog.BindDefaultViewModel();
            mainDialog.ShowDialog(null, null);
        }

       

        protected void ConfigureService()
        {
            var serviceLocator = new AutofacLocator();
            serviceLocator.Register();
            BootStrapper.Initialize(serviceLocator);
        }

      
        /// <summary>
        /// Same-named processes started from a different path are skipped. Only the matching
        /// process is returned without being disposed.
        /// </summary>
        private static Process RunningInstance()
        {
            using (var currentProcess = Process.GetCurrentProcess())
            {
                foreach (var process in Process.GetProcessesByName(currentProcess.ProcessName))
                {
                    if (process.Id != currentProcess.Id)
                        if (Assembly.GetExecutingAssembly().Location.Replace("/", @"\") ==
                            process.MainModule.FileName)
                            return process;
                    process.Dispose();
                }
                return null;
            }
        }

        private static void getLanguageCode()
        {
            // Config.ini lies beside the executable, whatever the working directory.
            var iniFile = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "Config.ini");
            var codeLanguage = iniFile.IniReadValue("UI", "Lang");
            // A Lang value that is not a culture name leaves the default UI culture.
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(codeLanguage);
            }
            catch (CultureNotFoundException)
            {
            }
        }
    }
}
