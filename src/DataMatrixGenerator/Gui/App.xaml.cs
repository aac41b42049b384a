/*
 * At startup, before the main window opens, ensures the app's data folder exists and removes a
 * leftover installer from the install folder.
 */
using System.Windows;

namespace DataMatrixGenerator.Gui
{
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            AppPaths.EnsureDataDirectory();
            InstallerCleanup.RemoveInstallerFromInstallDirectory();
            base.OnStartup(e);
        }
    }
}
