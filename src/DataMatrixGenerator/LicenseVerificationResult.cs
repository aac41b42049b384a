/*
 * Outcome of a license check for the rest of the app. The immutable part comes from the server
 * reply or from a demo result. Update details and the ServerError flag are set afterwards through
 * property initializers and default to empty strings and false.
 */
namespace DataMatrixGenerator
{
    internal sealed class LicenseVerificationResult
    {
        public LicenseVerificationResult(bool isLicensed, string message, HardwareFingerprint fingerprint, string licenseName, string clientUid)
        {
            IsLicensed = isLicensed;
            Message = message;
            Fingerprint = fingerprint;
            LicenseName = licenseName;
            ClientUid = clientUid;
            LatestVersion = string.Empty;
            UpdateUrl = string.Empty;
            ServerError = false;
        }

        public bool IsLicensed { get; }
        public string Message { get; }
        public HardwareFingerprint Fingerprint { get; }
        public string LicenseName { get; }
        public string ClientUid { get; }
        public bool UpdateAvailable { get; set; }
        public string LatestVersion { get; set; }
        public string UpdateUrl { get; set; }
        public bool ServerError { get; set; }
    }
}
