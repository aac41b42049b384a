/*
 * Builds the fixed folder and file paths that the generator, its updater and the installer share.
 * Per-machine data lives under the common application data folder and program files under the
 * 64-bit Program Files folder, and every path is recomputed from the environment on each property
 * read. MigrateLegacyDataFile copies an old data file from the executable's folder into the data
 * folder once, keeping any copy already there.
 */
using System;
using System.IO;

namespace DataMatrixGenerator
{
    /// <summary>Общие пути ProgramData и Program Files для генератора, обновлятора и установщика.</summary>
    public static class AppPaths
    {
        public const string ProductCode = "qr-generator";
        public const string CompanyFolderName = "Raltanor";
        public const string ProductFolderName = "QR_Generator";
        public const string ClientExecutableName = "DatamarkGeneratorNet45.exe";
        public const string InstallerFileName = "QR_Generator_Setup.exe";

        /// <summary>C:\ProgramData\Raltanor\QR_Generator\</summary>
        public static string DataDirectory
        {
            // Joins the common application data folder with the company and product folder names;
            // nothing is created here, EnsureDataDirectory does that.
            get
            {
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyFolderName), ProductFolderName);
            }
        }

        /// <summary>C:\Program Files\Raltanor\QR_Generator\</summary>
        public static string InstallDirectory
        {
            get
            {
                // ProgramW6432 names the 64-bit Program Files folder even inside a 32-bit process,
                // where SpecialFolder.ProgramFiles would give the x86 folder; the fallback is used
                // only when the variable is absent or empty.
                string programFilesRoot = Environment.GetEnvironmentVariable("ProgramW6432");
                if (string.IsNullOrEmpty(programFilesRoot))
                {
                    programFilesRoot = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                }

                return Path.Combine(Path.Combine(programFilesRoot, CompanyFolderName), ProductFolderName);
            }
        }

        public static string LicenseFilePath
        {
            get
            {
                return Path.Combine(DataDirectory, "lic.txt");
            }
        }

        public static string GuiStateFilePath
        {
            get
            {
                return Path.Combine(DataDirectory, "gui-state.json");
            }
        }

        /// <summary>
        /// C:\Program Files\Raltanor\QR_Generator_Setup.exe, the installer's saved copy that the
        /// uninstall entry starts. Only administrators can write beside it, unlike the data folder.
        /// </summary>
        public static string InstallerCopyPath
        {
            get
            {
                // GetDirectoryName drops the product segment, so the installer copy sits in the
                // company folder one level above InstallDirectory.
                return Path.Combine(Path.GetDirectoryName(InstallDirectory), InstallerFileName);
            }
        }

        public static string InstalledClientPath
        {
            get
            {
                return Path.Combine(InstallDirectory, ClientExecutableName);
            }
        }

        /// <summary>Создаёт папку данных под ProgramData.</summary>
        public static void EnsureDataDirectory()
        {
            Directory.CreateDirectory(DataDirectory);
        }

        /// <summary>
        /// Копирует файл из папки exe (старые версии) в ProgramData, если целевого файла ещё нет.
        /// </summary>
        public static void MigrateLegacyDataFile(string fileName)
        {
            try
            {
                string target = Path.Combine(DataDirectory, fileName);
                // A file already in the data folder wins; the legacy copy never overwrites or
                // merges into it.
                if (File.Exists(target))
                {
                    return;
                }

                string legacy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                if (!File.Exists(legacy))
                {
                    return;
                }

                // File.Copy without overwrite throws IOException if the target appears between the
                // check and the copy; that case and access failures are swallowed, while other
                // exceptions, such as one for an invalid file name, still propagate.
                EnsureDataDirectory();
                File.Copy(legacy, target);
            }
            catch (IOException)
            {
                /* ignore */
            }
            catch (UnauthorizedAccessException)
            {
                /* ignore */
            }
        }
    }
}
