/*
 * A detail row applying an amount to a parent record by ParentTableId, with DetailType and the
 * TypeUaim text both describing its type.
 */
using System;

namespace PaymentProcessing.Models.Deposits
{
    public class PaymentApplicationDetail
    {
        public DetailType DetailType { get; set; }
        public string TypeUaim { get; set; }
        public int Id { get; set; }
        public int ParentTableId { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// The id fields default to 1 rather than 0, CategoryCode and MiscellaneousAccount to N/A,
        /// Reversed to Y and UserCode to a fixed code, so a new instance carries these unless
        /// overwritten.
        /// </summary>
        public int AdvanceDepositId { get; set; } = 1;
        public int UnappliedCashId { get; set; } = 1;
        public int InvoiceId { get; set; } = 1;
        public int InvoiceNumber { get; set; }
        public DateTime InvoicePostingDate { get; set; }
        public int MiscellaneousId { get; set; } = 1;
        public decimal Amount { get; set; }

        public string CategoryCode { get; set; } = "N/A";
        public string MiscellaneousAccount { get; set; } = "N/A";
        public char Reversed { get; set; } = 'Y';
        public string UserCode { get; set; } = "QualelixEFT";
    }

}
