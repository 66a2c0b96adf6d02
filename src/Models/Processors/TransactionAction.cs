/*
 * Defines string constants for the two transaction actions, "sale" and "credit".
 */
namespace PaymentProcessing.Models.Processors
{
    public class TransactionAction
    {
        public const string SALE = "sale";
        public const string CREDIT = "credit";
    }
}
