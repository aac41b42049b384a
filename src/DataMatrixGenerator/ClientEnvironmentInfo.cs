/*
 * Immutable snapshot of the machine name, Windows version and local disk list.
 * LicenseClientSession copies it into client_info and license_request messages, and
 * ToDisplayString renders it as label-aligned lines.
 */
using System;

namespace DataMatrixGenerator
{
    internal sealed class ClientEnvironmentInfo
    {
        public ClientEnvironmentInfo(
            string computerName,
            string windowsVersion,
            int localDisksCount,
            string[] localDiskItems)
        {
            ComputerName = computerName;
            WindowsVersion = windowsVersion;
            LocalDisksCount = localDisksCount;
            LocalDiskItems = localDiskItems;
        }

        public string ComputerName { get; }
        public string WindowsVersion { get; }
        public int LocalDisksCount { get; }
        public string[] LocalDiskItems { get; }

        /// <summary>
        /// Joins the four labelled lines with Environment.NewLine and adds no trailing break. An
        /// empty disk array prints as none, and for example {"C:", "D:"} prints as C:, D:.
        /// </summary>
        public string ToDisplayString()
        {
            string diskItemsText = LocalDiskItems.Length == 0
                ? "none"
                : string.Join(", ", LocalDiskItems);

            string[] lines =
            {
                "  ComputerName:      " + ComputerName,
                "  WindowsVersion:    " + WindowsVersion,
                "  LocalDisksCount:   " + LocalDisksCount,
                "  LocalDiskItems:    " + diskItemsText
            };

            return string.Join(Environment.NewLine, lines);
        }
    }
}
