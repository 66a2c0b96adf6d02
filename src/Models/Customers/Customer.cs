/*
 * Plain data holder for a customer keyed by CustomerNumber, with business name, address lines, the
 * Ge1Description, Ge2Short and Ge3Description fields, country id, phone, the PrintCycleInvoices
 * text and a commercial marker.
 */
namespace PaymentProcessing.Models.Customers
{
    public class Customer
    {
        public string CustomerNumber { get; set; }
        public string BusinessName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Ge1Description { get; set; }
        public string Ge2Short { get; set; }
        public string Ge3Description { get; set; }
        public int CountryId { get; set; }
        public string Phone1 { get; set; }
        public string PrintCycleInvoices { get; set; }
        public bool IsCommercial { get; set; }
    }
}
