/*
 * These helpers pick a free loopback port, create temp directories and point the client at a
 * license server through an environment variable. The server is either a closed port or a stub
 * process. LicenseServerProcess starts the stub and sets the variable only after the stub reports
 * it is listening. Dispose clears the variable, then kills the stub.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Tests set process-wide variables (the license server's address, ProgramW6432), so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DatamarkGenerator.Tests
{
    internal static class TestSupport
    {
        public const string LicenseServerVariable = "DATAMARK_LICENSE_SERVER";

        public static int FreePort()
        {
            // Port 0 makes the system choose a free port. Stopping the listener releases it, so
            // the stub or no one can use it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Points the client at a local port where nothing listens: free mode, server error.</summary>
        public static void UseUnreachableLicenseServer()
        {
            Environment.SetEnvironmentVariable(LicenseServerVariable, "127.0.0.1:" + FreePort());
        }

        public static string NewTempDirectory()
        {
            string path = Path.Combine(Path.GetTempPath(), "dmg-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// Runs stubs/LicenseServer on a free port and points the client at it until disposed.
    /// </summary>
    internal sealed class LicenseServerProcess : IDisposable
    {
        private readonly Process _process;

        public LicenseServerProcess(params string[] updateArguments)
        {
            int port = TestSupport.FreePort();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenseServer.exe");
            string arguments = port + " " + string.Join(" ", updateArguments);
            // Under Mono the exe is started through the mono host, with its path quoted as the
            // first argument.
            bool onMono = Type.GetType("Mono.Runtime") != null;
            _process = Process.Start(new ProcessStartInfo
            {
                FileName = onMono ? "mono" : exe,
                Arguments = onMono ? "\"" + exe + "\" " + arguments : arguments,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });
            // Reading the first line blocks until the stub prints that it is listening, so clients
            // connect only after it has bound the port.
            Assert.StartsWith("Listening", _process.StandardOutput.ReadLine());
            // Draining the rest of the output keeps a full pipe from blocking the stub's writes.
            _process.StandardOutput.ReadToEndAsync();
            Environment.SetEnvironmentVariable(TestSupport.LicenseServerVariable, "127.0.0.1:" + port);
        }

        public void Dispose()
        {
            // The variable is cleared first so that later tests do not reach a port whose server
            // is gone.
            Environment.SetEnvironmentVariable(TestSupport.LicenseServerVariable, null);
            _process.Kill();
            _process.Dispose();
        }
    }
}
