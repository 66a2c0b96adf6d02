/*
 * BillingAddress holds a payer's name, address and contact details plus customer and address
 * tokens, implementing IBillingAddress. Its only logic is that the interface's Country property
 * reads and writes CountryCode.
 */
using ComBase.Data;

using PaymentProcessing.Models;
using PaymentProcessing.Processors;

namespace PaymentProcessing.Models.Processors {
    public class BillingAddress : IBillingAddress
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }
        public string CompanyName { get; set; }

        public string StreetLine1 { get; set; }

        public string StreetLine2 { get; set; }

        public string Locality { get; set; }

        public string Region { get; set; }

        public string PostalCode { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public string CountryCode { get; set; }
        /// <summary>
        /// Implemented explicitly, so the value is stored only once in CountryCode and is visible
        /// through either name.
        /// </summary>
        string IBillingAddress.Country { get => CountryCode; set => CountryCode = value; }

        public string CustomerNumber { get; set; }

        public string CustomerToken { get; set; }

        public string AddressToken { get; set; }

        public string AddressType { get; set; }

    }

}
