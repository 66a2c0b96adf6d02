/*
 * Bank account details of an ACH transaction, all exposed as read-only strings, including
 * CheckingOrSavings.
 */
namespace PaymentProcessing.Models.Processors
{
    public interface IAchTransactionBank
    {
        string CheckingOrSavings { get; }

        string BankAccountName { get; }

        string BankRoutingNumber { get; }

        string AccountNumber { get; }
    }
}
