/*
 * Stored item count and total amount that can serve as the IDepositSummary a Deposit reads its
 * totals from.
 */
namespace PaymentProcessing.Models.Deposits
{
    public class DepositSummary : IDepositSummary
    {
        public int Items { get; set; }
        public decimal Amount { get; set; }
    }
}
