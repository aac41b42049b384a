/*
 * Gathers four machine identifiers into a HardwareFingerprint: the baseboard serial, the processor
 * ID, the serial of the physical disk that holds the system directory, and the MachineGuid from
 * the 64-bit registry view. Every reader catches its own exceptions and returns an empty string
 * instead, so any one value may come back empty. The disk serial needs two chained WMI ASSOCIATORS
 * queries, and the second is built from the result of the first.
 */
using System;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace DataMatrixGenerator
{
    internal static class HardwareFingerprintProvider
    {
        /// <summary>
        /// Reads the identifiers through WMI and the registry. A value that can't be read is an
        /// empty string, so the license check still runs where there is no WMI.
        /// </summary>
        public static HardwareFingerprint Collect()
        {
            return new HardwareFingerprint(
                ReadWmiValue("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"),
                ReadWmiValue("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"),
                ReadSystemDiskSerial(),
                ReadMachineGuid());
        }

        /// <summary>
        /// Follows the system drive's logical disk to its partition and on to the physical disk.
        /// </summary>
        private static string ReadSystemDiskSerial()
        {
            try
            {
                // For a system directory of C:\Windows, GetPathRoot gives "C:\" and the trim
                // leaves "C:", which is the form Win32_LogicalDisk uses as its DeviceID.
                string systemDrive = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');
                string partition = ReadWmiValue(
                    "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + systemDrive + "'} WHERE AssocClass=Win32_LogicalDiskToPartition",
                    "DeviceID");
                // An empty partition ID means the first query found nothing, so the second query
                // is skipped rather than built with an empty ID.
                return partition.Length == 0
                    ? string.Empty
                    : ReadWmiValue(
                        "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition",
                        "SerialNumber");
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string ReadWmiValue(string query, string propertyName)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    // Only the first result whose property is non-null and not blank is returned,
                    // trimmed; any later results are ignored.
                    foreach (ManagementBaseObject item in results)
                    {
                        object value = item[propertyName];
                        if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                        {
                            return value.ToString().Trim();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // WMI недоступен
            }

            // Reached when there are no results, when every value is blank, or after a WMI
            // failure.
            return string.Empty;
        }

        private static string ReadMachineGuid()
        {
            try
            {
                // Registry64 opens the 64-bit view even from a 32-bit process, where the default
                // view would be redirected away from this key.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // A missing key or a missing value gives an empty string, not an exception.
                    object value = key == null ? null : key.GetValue("MachineGuid");
                    return value == null ? string.Empty : value.ToString();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
