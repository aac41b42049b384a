/*
 * Immutable reply decoded from the server's encrypted JSON by AppJson.DeserializeServerMessage.
 * LicenseClientSession copies its license flag, message, license name and update fields into a
 * LicenseVerificationResult.
 */
using System;

namespace DataMatrixGenerator
{
    internal sealed class SecureServerMessage
    {
        public SecureServerMessage(
            string messageType,
            bool isLicensed,
            string message,
            string licenseName,
            DateTime serverTimeUtc,
            bool updateAvailable,
            string latestVersion,
            string updateUrl)
        {
            MessageType = messageType;
            IsLicensed = isLicensed;
            Message = message;
            LicenseName = licenseName;
            ServerTimeUtc = serverTimeUtc;
            UpdateAvailable = updateAvailable;
            LatestVersion = latestVersion;
            UpdateUrl = updateUrl;
        }

        public string MessageType { get; }
        public bool IsLicensed { get; }
        public string Message { get; }
        public string LicenseName { get; }
        public DateTime ServerTimeUtc { get; }
        public bool UpdateAvailable { get; }
        /// <summary>
        /// LatestVersion and UpdateUrl may be null; Open replaces null with an empty string when
        /// copying them.
        /// </summary>
        public string LatestVersion { get; }
        public string UpdateUrl { get; }
    }
}
