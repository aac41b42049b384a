/*
 * Checks the updater and cleanup code against real disk and network effects: an installer served
 * over local HTTP must be saved whole in the temp folder, a 404 must surface as a WebException,
 * cleanup must delete only a leftover installer from the install directory, and the reported
 * version must equal the assembly file's FileVersion. StartListener hosts the HTTP side on a
 * background task for the download tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using DataMatrixGenerator;
using Xunit;

namespace DatamarkGenerator.Tests
{
    public sealed class UpdateAndCleanupTests
    {
        [Fact]
        public void DownloadedInstallerLandsInTheTempFolder()
        {
            // A 100000-byte payload filled from the fixed seed 7 is the same on every run, and the
            // byte-for-byte comparison below checks the whole download.
            byte[] installer = new byte[100000];
            new Random(7).NextBytes(installer);
            using (HttpListener listener = StartListener(installer, out string prefix))
            {
                string path = ClientUpdater.DownloadInstaller(prefix + "QR_Generator_Setup.exe");

                Assert.Equal(Path.Combine(Path.GetTempPath(), AppPaths.InstallerFileName), path);
                // The temp path must not sit under the data directory.
                Assert.False(path.StartsWith(AppPaths.DataDirectory));
                Assert.Equal(installer, File.ReadAllBytes(path));
            }
        }

        [Fact]
        public void DownloadThatAnswers404Throws()
        {
            using (HttpListener listener = StartListener(null, out string prefix))
            {
                Assert.Throws<WebException>(() => ClientUpdater.DownloadInstaller(prefix + "missing.exe"));
            }
        }

        [Fact]
        public void CleanupRemovesALeftoverInstallerAndIsQuietWithoutOne()
        {
            string programFiles = TestSupport.NewTempDirectory();
            // The install directory is expected to follow this variable, so the files below land
            // in a throwaway folder.
            Environment.SetEnvironmentVariable("ProgramW6432", programFiles);
            try
            {
                Directory.CreateDirectory(AppPaths.InstallDirectory);
                string leftover = Path.Combine(AppPaths.InstallDirectory, AppPaths.InstallerFileName);
                File.WriteAllText(leftover, "old installer");
                string client = Path.Combine(AppPaths.InstallDirectory, AppPaths.ClientExecutableName);
                File.WriteAllText(client, "client");

                InstallerCleanup.RemoveInstallerFromInstallDirectory();
                Assert.False(File.Exists(leftover));
                Assert.True(File.Exists(client));

                // A second call with nothing to remove must not throw; the test fails if it does.
                InstallerCleanup.RemoveInstallerFromInstallDirectory();
            }
            finally
            {
                // Restored in finally so later tests are not pointed at the deleted folder.
                Environment.SetEnvironmentVariable("ProgramW6432", null);
                Directory.Delete(programFiles, true);
            }
        }

        [Fact]
        public void CurrentVersionIsTheExeFileVersion()
        {
            string exe = typeof(AppVersionInfo).Assembly.Location;

            Assert.Equal(FileVersionInfo.GetVersionInfo(exe).FileVersion, AppVersionInfo.CurrentVersion);
        }

        /// <summary>
        /// Serves the body for every request on 127.0.0.1, or answers 404 when the body is null.
        /// </summary>
        private static HttpListener StartListener(byte[] body, out string prefix)
        {
            prefix = "http://127.0.0.1:" + TestSupport.FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // GetContext blocks until the first request arrives; the task answers that one request
            // and ends.
            Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                if (body == null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    // Setting the length before writing tells the client where the body ends.
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }

                // Closing completes the response; in the 404 branch it goes out with no body.
                context.Response.Close();
            });
            return listener;
        }
    }
}
