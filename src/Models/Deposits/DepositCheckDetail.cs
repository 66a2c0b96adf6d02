/*
 * One line applying part of a deposit check, tied to the check and batch by id; DetailType chooses
 * the target, with separate ids for unapplied cash, advance deposit and invoice, plus invoice
 * number, account and category codes.
 */
namespace PaymentProcessing.Models.Deposits
{
    public class DepositCheckDetail
    {
        public int Id { get; set; }
        public int DepositCheckId { get; set; }
        public int DepositBatchId { get; set; }
        public decimal Amount { get; set; }
        public DetailType DetailType { get; set; }

        public int UnappliedCashId { get; set; }
        public int AdvancedDepositId { get; set; }
        public int InvoiceId { get; set; }

        public int InvoiceNumber { get; set; }
        public string AccountCode { get; set; }
        public string CategoryCode { get; set; }
    }
}
