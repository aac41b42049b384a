using System;
using System.IO;

namespace DataMatrixGenerator
{
    internal static class InstallerCleanup
    {
        /// <summary>
        /// Deletes a leftover installer from the install folder, as the installer itself does. A
        /// failure is swallowed, so the client still starts.
        /// </summary>
        public static void RemoveInstallerFromInstallDirectory()
        {
            try
            {
                string installerPath = Path.Combine(AppPaths.InstallDirectory, AppPaths.InstallerFileName);
                if (File.Exists(installerPath))
                {
                    File.Delete(installerPath);
                }
            }
            catch (Exception)
            {
                // установщик не удалён — не мешает запуску
            }
        }
    }
}
