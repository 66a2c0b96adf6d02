/*
 * General-ledger account whose DisplayName attributes give the captions data-bound controls show
 * for code, description and type.
 */
using System.ComponentModel;

namespace PaymentProcessing.Models.GeneralLedger
{
    public class Account
    {
        public int Id { get; set; }

        [DisplayName("Account")]
        public string Code { get; set; }

        [DisplayName("Description")]
        public string Description { get; set; }

        [DisplayName("Type")]
        public string AccountType { get; set; }
    }
}
