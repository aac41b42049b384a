extern alias setup;

using System;
using System.Collections.Generic;
using System.IO;
using DataMatrixGenerator;
using Xunit;
using InstallerEngine = setup::DatamarkGeneratorSetup.InstallerEngine;

namespace DatamarkGenerator.Tests
{
    /// <summary>
    /// The installer's engine as its window calls it, with the install folder moved to a folder
    /// the test makes.
    /// </summary>
    public sealed class InstallerEngineTests : IDisposable
    {
        private readonly string _programFiles = TestSupport.NewTempDirectory();
        private readonly List<string> _log = new List<string>();

        public InstallerEngineTests()
        {
            Environment.SetEnvironmentVariable("ProgramW6432", _programFiles);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ProgramW6432", null);
            Directory.Delete(_programFiles, true);
        }

        [Fact]
        public void PayloadIsTheClientOfThisBuild()
        {
            Assert.Equal(new Version(AppVersionInfo.CurrentVersion), InstallerEngine.GetPayloadVersion());
        }

        [Fact]
        public void InstallUpdateAndUninstall()
        {
            Assert.Null(InstallerEngine.GetInstalledVersion());

            InstallerEngine.Install(false, _log.Add);

            Assert.True(File.Exists(Path.Combine(AppPaths.InstallDirectory, "DatamarkGeneratorNet45.exe")));
            Assert.Contains("<startup>", File.ReadAllText(Path.Combine(AppPaths.InstallDirectory, "DatamarkGeneratorNet45.exe.config")));
            Assert.Equal(InstallerEngine.GetPayloadVersion(), InstallerEngine.GetInstalledVersion());
            Assert.Contains("Установка завершена.", _log);
            // The uninstall entry's copy lies where only administrators write, not in the data folder.
            Assert.True(File.Exists(Path.Combine(_programFiles, "Raltanor", "QR_Generator_Setup.exe")));

            InstallerEngine.Install(false, _log.Add);
            Assert.Equal(InstallerEngine.GetPayloadVersion(), InstallerEngine.GetInstalledVersion());

            LicenseUidStore.GetOrCreateUid();
            File.WriteAllText(AppPaths.GuiStateFilePath, "{}");
            InstallerEngine.Uninstall(_log.Add);

            Assert.False(Directory.Exists(AppPaths.InstallDirectory));
            Assert.Null(InstallerEngine.GetInstalledVersion());
            Assert.True(File.Exists(AppPaths.LicenseFilePath));
            Assert.True(File.Exists(AppPaths.GuiStateFilePath));
        }
    }
}
