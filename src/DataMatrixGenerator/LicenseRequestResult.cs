/*
 * Immutable outcome of sending a license request: whether it was sent, plus a message.
 */
namespace DataMatrixGenerator
{
    internal sealed class LicenseRequestResult
    {
        public LicenseRequestResult(bool isSent, string message)
        {
            IsSent = isSent;
            Message = message;
        }

        public bool IsSent { get; }
        public string Message { get; }
    }
}
