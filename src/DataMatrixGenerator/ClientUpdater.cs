using System.Diagnostics;
using System.IO;
using System.Net;

namespace DataMatrixGenerator
{
    internal static class ClientUpdater
    {
        /// <summary>
        /// Downloads the installer named by the license server into the user's temp folder, not
        /// over the installer's own copy (AppPaths.InstallerCopyPath), which only administrators
        /// can write. A failed download throws, and its message is shown to the user.
        /// </summary>
        public static string DownloadInstaller(string url)
        {
            string installerPath = Path.Combine(Path.GetTempPath(), AppPaths.InstallerFileName);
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
