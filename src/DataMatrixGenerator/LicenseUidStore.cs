/*
 * Keeps the client UID in a text file under the app data directory. A valid stored value is
 * reused; otherwise a new one is generated and saved, so the same UID is sent on every run.
 */
using System;
using System.IO;
using System.Text;

namespace DataMatrixGenerator
{
    internal static class LicenseUidStore
    {
        private const string LicenseFileName = "lic.txt";
        private const int ExpectedUidLength = 44;

        public static string GetOrCreateUid()
        {
            AppPaths.EnsureDataDirectory();
            AppPaths.MigrateLegacyDataFile(LicenseFileName);
            string filePath = AppPaths.LicenseFilePath;

            if (File.Exists(filePath))
            {
                // Surrounding whitespace is trimmed. A file that is empty or does not hold a
                // 44-character canonical Base64 value is overwritten below.
                string uid = File.ReadAllText(filePath, Encoding.UTF8).Trim();
                if (LicenseUidGenerator.IsValid(uid, ExpectedUidLength))
                {
                    return uid;
                }
            }

            string generatedUid = LicenseUidGenerator.Generate(ExpectedUidLength);
            File.WriteAllText(filePath, generatedUid, Encoding.UTF8);
            return generatedUid;
        }
    }
}
