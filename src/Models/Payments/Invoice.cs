/*
 * Carries one invoice record as plain settable properties, with no logic of its own. Amounts are
 * decimals. Dates are non-nullable DateTime values, so an unset date is DateTime.MinValue. Many
 * related records appear twice, once as an integer Id and once as a string code.
 */
using System;

namespace PaymentProcessing.Models.Payments
{
    public class Invoice
    {
        public int Id { get; set; }
        public string TypeJsco { get; set; }
        public int InvoiceNumber { get; set; }
        public int CustomerId { get; set; }
        public int CustomerSiteId { get; set; }
        public DateTime InvoiceDate { get; set; }
        public DateTime IssueDate { get; set; }
        public int CategoryId { get; set; }
        public int AccountId { get; set; }
        public decimal Amount { get; set; }
        public decimal Credit { get; set; }
        public decimal Payment { get; set; }
        /// <summary>
        /// NetDue is stored, not derived. Nothing here computes it from Amount, Credit and Payment,
        /// so the code that loads the record must keep these values consistent.
        /// </summary>
        public decimal NetDue { get; set; }
        public decimal TaxAmount { get; set; }
        public int TermId { get; set; }
        public decimal AdvanceDeposit { get; set; }
        public string PoNumber { get; set; }
        public int SalespersonId { get; set; }
        public int DepartmentId { get; set; }
        public int JobId { get; set; }
        public int InvoiceDescriptionId { get; set; }
        public DateTime ServiceStartDate { get; set; }
        public DateTime ServiceEndDate { get; set; }
        public DateTime PaymentDate { get; set; }
        public string Memo { get; set; }
        public int LastAgingBucket { get; set; }
        public int RegisterId { get; set; }
        public bool IsFinanceCharge { get; set; }
        public bool IsTaxable { get; set; }
        public int AlternateTaxGroupId { get; set; }
        public bool InPrintQueue { get; set; }
        public int WarehouseId { get; set; }
        public int ServiceTicketNumber { get; set; }
        public DateTime AgingDate { get; set; }
        public decimal GstTaxAmount { get; set; }
        public int SubCustomerSiteId { get; set; }
        public string AlarmAccount { get; set; }
        public string Contact { get; set; }
        public DateTime PrintedDate { get; set; }
        public bool Complete { get; set; }
        public string UserCode { get; set; }
        public DateTime ModifyDate { get; set; }
        public int CustomerBillId { get; set; }
        public int BranchId { get; set; }
        public DateTime PostingDate { get; set; }
        public string TaxExemptNumber { get; set; }
        public string GstTaxExemptNumber { get; set; }
        public decimal LateFeeAmount { get; set; }
        public bool HasPendingEft { get; set; }
        public bool InEmailQueue { get; set; }
        /// <summary>
        /// Kept as a string, so no GUID format is checked when it is assigned.
        /// </summary>
        public string RowGuid { get; set; }
        /// <summary>
        /// The codes from here down mirror the Id properties above, such as CustomerNumber for
        /// CustomerId and CategoryCode for CategoryId. Setting one does not update the other.
        /// </summary>
        public string CustomerNumber { get; set; }
        public string CategoryCode { get; set; }
        public string AccountCode { get; set; }
        public string TermCode { get; set; }
        public string SalespersonCode { get; set; }
        public string DepartmentCode { get; set; }
        public string JobCode { get; set; }
        public string InvoiceDescriptionCode { get; set; }
        public string AlternateTaxGroupCode { get; set; }
        public string WarehouseCode { get; set; }
        public string BranchCode { get; set; }
    }
}
