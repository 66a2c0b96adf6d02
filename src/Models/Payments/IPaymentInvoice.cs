/*
 * One invoice line of a payment: the invoice number together with its payment and tax amounts.
 */
namespace PaymentProcessing.Models.Payments
{
    public interface IPaymentInvoice
    {
        int InvoiceNumber { get; set; }

        decimal PaymentAmount { get; set; }

        decimal TaxAmount { get; set; }
    }
}
