/*
 * Installs and removes a client program that is carried inside this assembly as embedded
 * resources. Install stops running copies of the client, writes the client and its config into the
 * install directory, opens the data directory to local users, keeps an access-restricted copy of
 * this executable as the uninstaller, and then adds a Start menu shortcut and an uninstall entry
 * in the 64-bit HKLM registry. Uninstall removes the shortcut, the registry entry and the install
 * directory, but leaves the data directory in place. Every step after extraction catches its own
 * exceptions and reports them through the log callback, so one failure does not stop the rest,
 * while extraction failures propagate to the caller. The version helpers read file versions either
 * from the installed client or from a temporary extraction of the payload.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using DataMatrixGenerator;
using Microsoft.Win32;

namespace DatamarkGeneratorSetup
{
    public static class InstallerEngine
    {
        /// <summary>
        /// Written as DisplayName in the uninstall entry.
        /// </summary>
        public const string ProductDisplayName = "Raltanor QR Generator";
        /// <summary>
        /// Used as the Start menu shortcut's description text.
        /// </summary>
        public const string ProductDescription = "Генерация GS1 DataMatrix кодов из TXT/CSV с сохранением в PNG и PDF.";
        public const string Publisher = "Raltanor";

        /// <summary>
        /// Subkey under HKLM in the 64-bit view. WriteUninstallEntry creates it, and
        /// RemoveUninstallEntry deletes it together with everything under it.
        /// </summary>
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RaltanorQRGenerator";
        /// <summary>
        /// Manifest resource names passed to ExtractResource. If either one is absent, extraction
        /// throws.
        /// </summary>
        private const string PayloadResourceName = "Payload.DatamarkGeneratorNet45.exe";
        private const string PayloadConfigResourceName = "Payload.DatamarkGeneratorNet45.exe.config";
        /// <summary>
        /// Folder inside the all-users Programs folder. On removal it is deleted only if it has
        /// become empty.
        /// </summary>
        private const string StartMenuFolderName = "Raltanor";
        private const string ShortcutFileName = "Raltanor QR Generator.lnk";

        public static string InstalledClientPath
        {
            get { return AppPaths.InstalledClientPath; }
        }

        public static Version GetInstalledVersion()
        {
            try
            {
                if (!File.Exists(InstalledClientPath))
                {
                    return null;
                }

                var versionInfo = FileVersionInfo.GetVersionInfo(InstalledClientPath);
                Version installedVersion;
                return Version.TryParse(versionInfo.FileVersion, out installedVersion)
                    ? installedVersion
                    : new Version(0, 0, 0, 0);
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// FileVersionInfo reads from a path, so the payload is first written to a temporary file,
        /// which the finally block removes even if reading fails. A missing resource throws
        /// InvalidOperationException, and an unparsable version gives 0.0.0.0.
        /// </summary>
        public static Version GetPayloadVersion()
        {
            // The "N" format gives 32 hex digits without dashes, so concurrent calls get distinct
            // file names.
            var tempPath = Path.Combine(Path.GetTempPath(), "raltanor_qr_payload_" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                ExtractResource(PayloadResourceName, tempPath);
                var versionInfo = FileVersionInfo.GetVersionInfo(tempPath);
                Version payloadVersion;
                return Version.TryParse(versionInfo.FileVersion, out payloadVersion)
                    ? payloadVersion
                    : new Version(0, 0, 0, 0);
            }
            finally
            {
                TryDelete(tempPath);
            }
        }

        /// <summary>
        /// The order matters here: the client is stopped before its executable is overwritten, and
        /// the registry entry is written last. The log callback is invoked directly, so it must not
        /// be null.
        /// </summary>
        public static void Install(bool launchAfterInstall, Action<string> log)
        {
            log("Установка в " + AppPaths.InstallDirectory);
            // A running client would hold its executable open, and FileMode.Create on that file
            // would then fail.
            StopRunningClient(log);

            Directory.CreateDirectory(AppPaths.InstallDirectory);
            // Existing files are overwritten. The config goes next to the executable as
            // "<exe>.config", and a missing resource aborts the install before any later step
            // runs.
            ExtractResource(PayloadResourceName, InstalledClientPath);
            ExtractResource(PayloadConfigResourceName, InstalledClientPath + ".config");
            log("Файлы программы распакованы.");

            PrepareDataDirectory(log);
            CopySelfToCompanyFolder(log);
            RemoveInstallerFromInstallDirectory(log);
            CreateStartMenuShortcut(log);
            // Running this last lets it read the version of the freshly extracted executable and
            // count every installed file in the size.
            WriteUninstallEntry(log);

            log("Установка завершена.");

            if (launchAfterInstall)
            {
                log("Запуск программы...");
                // The started process is not kept or awaited, and the call is not wrapped in a try
                // block, so a launch failure propagates after installation has already finished.
                Process.Start(new ProcessStartInfo
                {
                    FileName = InstalledClientPath,
                    WorkingDirectory = AppPaths.InstallDirectory,
                    UseShellExecute = true,
                });
            }
        }

        /// <summary>
        /// The shortcut and the registry entry are removed before the directory, so they still go
        /// away if the directory delete fails. A failed delete, such as one caused by a locked
        /// file, is logged rather than thrown.
        /// </summary>
        public static void Uninstall(Action<string> log)
        {
            log("Удаление Raltanor QR Generator");

            StopRunningClient(log);
            RemoveStartMenuShortcut(log);
            RemoveUninstallEntry(log);

            try
            {
                if (Directory.Exists(AppPaths.InstallDirectory))
                {
                    Directory.Delete(AppPaths.InstallDirectory, true);
                    log("Папка программы удалена.");
                }
            }
            catch (Exception ex)
            {
                log("Не удалось полностью удалить папку программы: " + ex.Message);
            }

            log("Данные лицензии и настройки сохранены в " + AppPaths.DataDirectory);
            log("Удаление завершено.");
        }

        /// <summary>
        /// GetProcessesByName expects the name without its extension. Each process is first asked
        /// to close its main window. If it has no main window (CloseMainWindow returns false) or
        /// has not exited after 5 s, it is killed, followed by up to another 5 s of waiting. A
        /// failure on one process is logged and the loop moves on, and every process object is
        /// disposed.
        /// </summary>
        private static void StopRunningClient(Action<string> log)
        {
            var processName = Path.GetFileNameWithoutExtension(AppPaths.ClientExecutableName);
            var processes = Process.GetProcessesByName(processName);
            if (processes.Length == 0)
            {
                return;
            }

            log("Закрытие запущенной программы...");
            foreach (var process in processes)
            {
                try
                {
                    if (!process.CloseMainWindow() || !process.WaitForExit(5000))
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                catch (Exception ex)
                {
                    log("Не удалось закрыть процесс: " + ex.Message);
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Creating the directory is harmless if it already exists. AddAccessRule merges with the
        /// current rules, granting Modify to BUILTIN\Users and inheriting to subfolders and files,
        /// so clients run without admin rights can write there. A failure is only logged.
        /// </summary>
        private static void PrepareDataDirectory(Action<string> log)
        {
            try
            {
                var dataDirectory = Directory.CreateDirectory(AppPaths.DataDirectory);
                var security = dataDirectory.GetAccessControl();
                var usersSid = new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.BuiltinUsersSid,
                    null);
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    usersSid,
                    System.Security.AccessControl.FileSystemRights.Modify,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
                dataDirectory.SetAccessControl(security);
                log("Папка данных подготовлена: " + AppPaths.DataDirectory);
            }
            catch (Exception ex)
            {
                log("Не удалось настроить права на папку данных: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves this running executable at InstallerCopyPath, which the registry uninstall command
        /// points to.
        /// </summary>
        private static void CopySelfToCompanyFolder(Action<string> log)
        {
            try
            {
                var currentPath = GetCurrentExecutablePath();
                var copyPath = AppPaths.InstallerCopyPath;
                // When setup runs from the saved copy itself, File.Copy onto the same path would
                // fail, so only the access rules are re-applied.
                if (string.Equals(currentPath, copyPath, StringComparison.OrdinalIgnoreCase))
                {
                    RestrictInstallerCopyAccess(copyPath);
                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(copyPath));
                File.Copy(currentPath, copyPath, true);
                RestrictInstallerCopyAccess(copyPath);
                log("Деинсталлятор сохранён: " + copyPath);
            }
            catch (Exception ex)
            {
                log("Не удалось сохранить деинсталлятор: " + ex.Message);
            }
        }

        /// <summary>
        /// A fresh FileSecurity is built instead of reading the current one, so explicit rules
        /// already on the file are replaced too: SYSTEM and Administrators get full control, and
        /// Users get ReadAndExecute.
        /// </summary>
        private static void RestrictInstallerCopyAccess(string path)
        {
            var security = new System.Security.AccessControl.FileSecurity();
            // Drops inherited rules without keeping them, so only the rules below apply. Users can
            // run this file but not replace it.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                System.Security.AccessControl.FileSystemRights.ReadAndExecute,
                System.Security.AccessControl.AccessControlType.Allow));
            File.SetAccessControl(path, security);
        }

        /// <summary>
        /// Deletes a setup executable found in the install directory. This runs after
        /// CopySelfToCompanyFolder has saved the uninstaller elsewhere, and if no such file exists
        /// nothing happens.
        /// </summary>
        private static void RemoveInstallerFromInstallDirectory(Action<string> log)
        {
            try
            {
                var installerInInstallDirectory = Path.Combine(AppPaths.InstallDirectory, AppPaths.InstallerFileName);
                if (!File.Exists(installerInInstallDirectory))
                {
                    return;
                }

                File.Delete(installerInInstallDirectory);
                log("Установщик удалён из папки программы.");
            }
            catch (Exception ex)
            {
                log("Не удалось удалить установщик из папки программы: " + ex.Message);
            }
        }

        /// <summary>
        /// The shortcut is written through the WScript.Shell COM object, late-bound with dynamic,
        /// so no interop assembly is referenced. If the ProgID is not registered, GetTypeFromProgID
        /// returns null and the shortcut is skipped with a log line.
        /// </summary>
        private static void CreateStartMenuShortcut(Action<string> log)
        {
            try
            {
                var shortcutPath = GetShortcutPath();
                Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath));

                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    log("Не удалось создать ярлык: WScript.Shell недоступен.");
                    return;
                }

                dynamic shell = Activator.CreateInstance(shellType);
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = InstalledClientPath;
                shortcut.WorkingDirectory = AppPaths.InstallDirectory;
                // The icon is taken from the client executable itself.
                shortcut.IconLocation = InstalledClientPath;
                shortcut.Description = ProductDescription;
                shortcut.Save();
                log("Ярлык добавлен в меню «Пуск».");
            }
            catch (Exception ex)
            {
                log("Не удалось создать ярлык: " + ex.Message);
            }
        }

        /// <summary>
        /// The shortcut folder is deleted only when nothing else remains in it. The success message
        /// is logged even when there was no shortcut to remove.
        /// </summary>
        private static void RemoveStartMenuShortcut(Action<string> log)
        {
            try
            {
                var shortcutPath = GetShortcutPath();
                if (File.Exists(shortcutPath))
                {
                    File.Delete(shortcutPath);
                }

                var shortcutDirectory = Path.GetDirectoryName(shortcutPath);
                if (Directory.Exists(shortcutDirectory) && Directory.GetFileSystemEntries(shortcutDirectory).Length == 0)
                {
                    Directory.Delete(shortcutDirectory);
                }

                log("Ярлык удалён из меню «Пуск».");
            }
            catch (Exception ex)
            {
                log("Не удалось удалить ярлык: " + ex.Message);
            }
        }

        /// <summary>
        /// If GetInstalledVersion returns null, the entry falls back to 1.0.0.0. The Registry64
        /// view puts the key in the 64-bit hive even when setup runs as a 32-bit process.
        /// </summary>
        private static void WriteUninstallEntry(Action<string> log)
        {
            try
            {
                var installedVersion = GetInstalledVersion() ?? new Version(1, 0, 0, 0);
                // The path is quoted so that a path containing spaces stays one argument, and the
                // quiet variant appends /silent to the same command.
                var uninstallString = "\"" + AppPaths.InstallerCopyPath + "\" /uninstall";
                var estimatedSizeKb = GetDirectorySizeKb(AppPaths.InstallDirectory);

                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.CreateSubKey(UninstallKeyPath))
                {
                    // CreateSubKey can return null on failure. In that case nothing is written and
                    // the step ends with a log line.
                    if (key == null)
                    {
                        log("Не удалось записать сведения для «Программы и компоненты».");
                        return;
                    }

                    key.SetValue("DisplayName", ProductDisplayName);
                    key.SetValue("DisplayVersion", installedVersion.ToString());
                    key.SetValue("Publisher", Publisher);
                    key.SetValue("DisplayIcon", InstalledClientPath);
                    key.SetValue("InstallLocation", AppPaths.InstallDirectory);
                    key.SetValue("UninstallString", uninstallString);
                    key.SetValue("QuietUninstallString", uninstallString + " /silent");
                    // Setting these to 1 makes the installed-programs list offer only uninstall,
                    // with no modify or repair.
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // The value is a DWord and needs an int. The cast is unchecked, so a size
                    // above int.MaxValue KB wraps around instead of throwing.
                    key.SetValue("EstimatedSize", unchecked((int)estimatedSizeKb), RegistryValueKind.DWord);
                    // Eight digits in the order year, month, day, taken from local time.
                    key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                }

                log("Программа зарегистрирована в списке установленных программ.");
            }
            catch (Exception ex)
            {
                log("Не удалось записать сведения об установке: " + ex.Message);
            }
        }

        private static void RemoveUninstallEntry(Action<string> log)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // Passing false means a missing key does not throw, so uninstalling after a
                    // partial install still proceeds.
                    baseKey.DeleteSubKeyTree(UninstallKeyPath, false);
                }

                log("Запись в списке установленных программ удалена.");
            }
            catch (Exception ex)
            {
                log("Не удалось удалить запись об установке: " + ex.Message);
            }
        }

        /// <summary>
        /// CommonPrograms is the all-users Start menu Programs folder, so writing there needs the
        /// same elevation as HKLM.
        /// </summary>
        private static string GetShortcutPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), StartMenuFolderName, ShortcutFileName);
        }

        /// <summary>
        /// Sums every file length recursively and truncates to whole KB, so 1536 bytes gives 1. An
        /// IOException, including a missing directory, gives 0, and other exceptions reach the
        /// caller's catch.
        /// </summary>
        private static long GetDirectorySizeKb(string directory)
        {
            try
            {
                long sizeBytes = 0;
                foreach (var filePath in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                {
                    sizeBytes += new FileInfo(filePath).Length;
                }

                return sizeBytes / 1024;
            }
            catch (IOException)
            {
                return 0;
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing target, and FileShare.None keeps other processes
        /// out while it is being written. The target directory is created only when the path has a
        /// directory part.
        /// </summary>
        private static void ExtractResource(string resourceName, string targetPath)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("В установщике отсутствует файл " + resourceName + ".");
                }

                var targetDirectory = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }

                using (var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.CopyTo(fileStream);
                }
            }
        }

        /// <summary>
        /// This is the file path the executing assembly was loaded from, which serves as the setup
        /// executable's own path.
        /// </summary>
        private static string GetCurrentExecutablePath()
        {
            return Assembly.GetExecutingAssembly().Location;
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException are swallowed, so a failed
        /// temporary-file cleanup never replaces the version result GetPayloadVersion returns.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
