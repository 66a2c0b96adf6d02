/*
 * A deposit summary exposes only its item count and its total amount.
 */
namespace PaymentProcessing.Models.Deposits
{
    public interface IDepositSummary
    {
        int Items { get; }

        decimal Amount { get; }
    }
}
