/*
 * Plain data holder pairing a payment method id with its code and description.
 */
namespace PaymentProcessing.Models.ACHMetaData
{
    public class PaymentMethod
    {
        public int PaymentMethodId { get; set; }
        public string PaymentMethodCode { get; set; }
        public string Description { get; set; }
    }
}
