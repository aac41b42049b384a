/*
 * Holds the organisation, banking and contact details of a license purchase request; each property
 * is a settable string with no checks of its own.
 */
namespace DataMatrixGenerator
{
    internal sealed class LicensePurchaseRequest
    {
        public string Organization { get; set; }
        public string TaxNumber { get; set; }
        public string LegalAddress { get; set; }
        public string BankAccount { get; set; }
        public string BankName { get; set; }
        public string BankCode { get; set; }
        public string ContactPerson { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Comment { get; set; }
    }
}
