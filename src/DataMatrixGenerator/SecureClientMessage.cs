/*
 * One message shape for every request the client sends: license_check, license_request,
 * client_info, generation_start and generation_result. Each sender fills the fields its type needs
 * and passes empty strings, empty arrays or zero for the rest. LicenseClientSession passes
 * instances to AppJson.SerializeClientMessage and encrypts the resulting JSON.
 */
using System;

namespace DataMatrixGenerator
{
    internal sealed class SecureClientMessage
    {
        /// <summary>
        /// Arguments are stored as given, with no null checks. ProductCode and AppVersion are set
        /// here for every message, and the purchase fields start empty, so only a license_request
        /// needs to set them through an initializer.
        /// </summary>
        public SecureClientMessage(
            string messageType,
            string uid,
            string motherboardSerial,
            string cpuId,
            string systemDiskSerial,
            string gdid,
            string computerName,
            string windowsVersion,
            int localDisksCount,
            string[] localDiskItems,
            string[] sourceDataItems,
            string status,
            string errorMessage,
            int totalRequested,
            int totalGenerated,
            int totalSkipped,
            DateTime generatedAtUtc)
        {
            MessageType = messageType;
            Uid = uid;
            MotherboardSerial = motherboardSerial;
            CpuId = cpuId;
            SystemDiskSerial = systemDiskSerial;
            Gdid = gdid;
            ComputerName = computerName;
            WindowsVersion = windowsVersion;
            LocalDisksCount = localDisksCount;
            LocalDiskItems = localDiskItems;
            SourceDataItems = sourceDataItems;
            Status = status;
            ErrorMessage = errorMessage;
            TotalRequested = totalRequested;
            TotalGenerated = totalGenerated;
            TotalSkipped = totalSkipped;
            GeneratedAtUtc = generatedAtUtc;
            ProductCode = "qr-generator";
            AppVersion = AppVersionInfo.CurrentVersion;
            Organization = string.Empty;
            TaxNumber = string.Empty;
            LegalAddress = string.Empty;
            BankAccount = string.Empty;
            BankName = string.Empty;
            BankCode = string.Empty;
            ContactPerson = string.Empty;
            Email = string.Empty;
            Phone = string.Empty;
            RequestComment = string.Empty;
        }

        public string MessageType { get; }
        public string Uid { get; }
        public string MotherboardSerial { get; }
        public string CpuId { get; }
        public string SystemDiskSerial { get; }
        public string Gdid { get; }
        public string ComputerName { get; }
        public string WindowsVersion { get; }
        public int LocalDisksCount { get; }
        public string[] LocalDiskItems { get; }
        public string[] SourceDataItems { get; }
        public string Status { get; }
        public string ErrorMessage { get; }
        /// <summary>
        /// Counts for generation messages: generation_start sets TotalRequested to the number of
        /// source items, and generation_result sets all three.
        /// </summary>
        public int TotalRequested { get; }
        public int TotalGenerated { get; }
        public int TotalSkipped { get; }
        /// <summary>
        /// Every sender in LicenseClientSession passes DateTime.UtcNow here.
        /// </summary>
        public DateTime GeneratedAtUtc { get; }
        public string ProductCode { get; set; }
        public string AppVersion { get; set; }
        /// <summary>
        /// Organization through RequestComment hold purchase details; only SendLicenseRequest fills
        /// them, turning null inputs into empty strings.
        /// </summary>
        public string Organization { get; set; }
        public string TaxNumber { get; set; }
        public string LegalAddress { get; set; }
        public string BankAccount { get; set; }
        public string BankName { get; set; }
        public string BankCode { get; set; }
        public string ContactPerson { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string RequestComment { get; set; }
    }
}
