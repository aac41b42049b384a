/*
 * Mutable carrier for one license check's outcome: license state, a server error flag, and the
 * version and URL of any offered update.
 */
namespace DataMatrixGenerator
{
    public sealed class LicenseStatusSnapshot
    {
        public bool IsLicensed { get; set; }
        public string Message { get; set; }
        public string LicenseName { get; set; }
        public bool ServerError { get; set; }
        public bool UpdateAvailable { get; set; }
        public string LatestVersion { get; set; }
        public string UpdateUrl { get; set; }
    }
}
