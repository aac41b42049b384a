using System.Diagnostics;
using System.Net;

namespace DataMatrixGenerator
{
    internal static class ClientUpdater
    {
        /// <summary>
        /// Downloads the installer named by the license server into the data folder. A failed
        /// download throws, and its message is shown to the user.
        /// </summary>
        public static string DownloadInstaller(string url)
        {
            AppPaths.EnsureDataDirectory();
            string installerPath = AppPaths.DownloadedInstallerPath;
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(url, installerPath);
            }

            return installerPath;
        }

        public static void StartInstaller(string installerPath)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true
            });
        }
    }
}
