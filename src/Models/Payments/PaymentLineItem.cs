using System;

namespace PaymentProcessing.Models.Payments
{
    /// <summary>
    /// One recent ACH payment of a customer, with the amount, dates and labels already formatted
    /// for display.
    /// </summary>
    public class PaymentLineItem
    {
        public string Amount { get; set; }
        public string Description { get; set; }
        public string Method { get; set; }
        public string Status { get; set; }
        public DateTime EnteredDate { get; set; }
        public string SubmitDate { get; set; }
        public string Type { get; set; }
        public string TypeUaim { get; set; }
        public int InvoiceNumber { get; set; }
        public string JobNumber { get; set; }
    }
}
