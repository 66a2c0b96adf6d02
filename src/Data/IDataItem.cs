/*
 * The minimum contract for items that an IDataHandler works with: a settable integer Id.
 */
namespace PaymentProcessing.Data
{
    public interface IDataItem
    {
        int Id { get; set; }
    }
}
