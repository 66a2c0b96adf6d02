/*
 * Carries the details of one processor transaction: the action, amounts, customer, payment method,
 * billing address, references and codes. It has no logic. TaxAmount is nullable so that a missing
 * tax can be told apart from zero tax, while AuthorizationAmount always has a value.
 */
using System;
using PaymentProcessing.Processors;

namespace PaymentProcessing.Models.Processors
{
    public class ProcessorTransaction : IProcessorTransaction
    {
        public string Action { get; set; }
        public DateTime TransactionDate { get; set; }
        public decimal AuthorizationAmount { get; set; }
        public decimal? TaxAmount { get; set; }
        public string CustomerNumber { get; set; }
        public string Description { get; set; }
        public bool IsCommercial { get; set; }
        public string TransactionReference { get; set; }
        public string AuthorizationCode { get; set; }
        public string TraceNumber { get; set; }
        public string AuditUser { get; set; }
        public IPaymentInfo PaymentInfo { get; set; }
        public IBillingAddress BillingAddrInfo { get; set; }
        public string ReferenceId { get; set; }
        public bool IsRecurring { get; set; }
        public string ProcurementCode { get; set; }
        public string OrderNumber { get; set; }
    }
}
