/*
 * Carries one transaction record returned by a search: its time, primary and secondary
 * identifiers, references, description, amounts, currency, type and status codes with their
 * descriptions, and payment method. Nested business, payer, card and bank account objects hang off
 * it. Every member is a settable property with no logic of its own, so other code fills the object
 * in and reads it.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using PaymentProcessing.AutoProcesses;

namespace PaymentProcessing.AutoProcesses
{
    class IntegraPayTransactionSearchResult
    {
        public IntegraPayBusiness IntegraPayBusiness { get; set; }
        public string Time { get; set; }
        public string TransactionId { get; set; }
        public string SecondaryTransactionId { get; set; }
        public string Reference { get; set; }
        public string Description { get; set; }
        public string ScheduleReference { get; set; }
        /// <summary>
        /// The three amounts are decimals, which keeps money values exact instead of using binary
        /// floating point.
        /// </summary>
        public decimal Amount { get; set; }
        public decimal AmountRequested { get; set; }
        public decimal AmountRefunded { get; set; }
        public string Currency { get; set; }
        public string Type { get; set; }
        public string TypeDescription { get; set; }
        public string StatusCode { get; set; }
        public string SubStatusCode { get; set; }
        public string StatusDescription { get; set; }
        public string PaymentMethod { get; set; }
        public IntegraPayPayer IntegraPayPayer { get; set; }

        public IntegraPayCard IntegraPayCard { get; set; }

        public IntegraPayBankAccount IntegraPayBankAccount { get; set; }

    }
}
