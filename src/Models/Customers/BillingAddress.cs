/*
 * Plain data holder for a business billing address: name, two street lines and the Ge1Description,
 * Ge2Short and Ge3Description fields.
 */
namespace PaymentProcessing.Models.Customers
{
    public class BillingAddress
    {
        public int BillingAddressId { get; set; }
        public string BusinessName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Ge1Description { get; set; }
        public string Ge2Short { get; set; }
        public string Ge3Description { get; set; }
    }

}
