/*
 * Read-only card details of a transaction; the expiration month and year are separate strings.
 */
namespace PaymentProcessing.Models.Processors
{
    public interface IAchTransactionCreditCard
    {
        string NameOnCreditCard { get; }

        string CreditCardExpirationMonth { get; }

        string CreditCardExpirationYear { get; }

        string CardNumber { get; }

        string LastFourDigits { get; }
    }
}
