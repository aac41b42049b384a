/*
 * Gathers the machine name, the OS version string and one text entry for each ready fixed drive
 * into a ClientEnvironmentInfo. A failure while listing drives is swallowed, and any entries added
 * before it are kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DataMatrixGenerator
{
    internal static class ClientEnvironmentInfoProvider
    {
        public static ClientEnvironmentInfo Collect()
        {
            List<string> diskItems = new List<string>();
            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                    {
                        // Size is in whole gigabytes, and the long division truncates:
                        // 500107862016 bytes gives 465, so the entry reads like "C:\ NTFS 465 GB".
                        diskItems.Add(drive.Name + " " + drive.DriveFormat + " " +
                            (drive.TotalSize / (1024 * 1024 * 1024)).ToString(CultureInfo.InvariantCulture) + " GB");
                    }
                }
            }
            catch (Exception)
            {
                // список дисков недоступен
            }

            // The disk count always equals the number of entries passed with it.
            return new ClientEnvironmentInfo(
                Environment.MachineName,
                Environment.OSVersion.VersionString,
                diskItems.Count,
                diskItems.ToArray());
        }
    }
}
