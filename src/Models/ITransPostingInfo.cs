/*
 * Values a transaction supplies for posting; only Posted and BatchCode can be set, so the outcome
 * of posting can be written back onto the item.
 */
namespace PaymentProcessing.Models
{
    public interface ITransPostingInfo
    {
        int AchId { get; }

        string CustomerNumber { get; }

        bool IsCredit { get; }

        decimal InvoiceAmount { get; }

        string CardType { get; }

        string TypeUAIM { get; }

        string PaymentMethodCode { get; }

        string CategoryCode { get; }

        string AccountCode { get; }

        string JobNumber { get; }

        bool Posted { get; set; }

        string BatchCode { get; set; }

        string BranchCode { get; }
    }
}
