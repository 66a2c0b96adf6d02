/*
 * Builds a list of per-invoice payment rows from a data reader and groups them in a collection
 * keyed by invoice number, which can total the tax and payment amounts. ReadCustomerInvoices fills
 * every field except PaymentAmount and DepositCheckDetailId, which stay at their defaults until
 * other code sets them.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace PaymentProcessing.Models.Payments
{
    public sealed class InvoicePayment : IPaymentInvoice
    {
        public int Id { get; set; }
        public int InvoiceNumber { get; set; }
        public DateTime InvoiceDate { get; set; }
        public string InvoiceDescription { get; set; }
        public decimal InvoiceAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal PaymentAmount { get; set; }
        public decimal NetDue { get; set; }
        public bool HasPendingEft { get; set; }
        public string Type_JSCO { get; set; }
        public int DepositCheckDetailId { get; set; }

        /// <summary>
        /// Reads until the reader is exhausted and does not close it, and an empty result set gives
        /// an empty list. When a read helper returns null, the ?? operands supply 0 or
        /// DateTime.MinValue, and ReadString receives its own fallback value.
        /// </summary>
        public static IList<InvoicePayment> ReadCustomerInvoices(IDataReader reader)
        {
            IList<InvoicePayment> invList = new List<InvoicePayment>();
            while (reader.Read())
            {
                InvoicePayment ip = new InvoicePayment();
                ip.Id = ComBase.Data.ExtentionMethods.ReadInt(reader, "Invoice_Id") ?? 0;
                ip.InvoiceNumber = ComBase.Data.ExtentionMethods.ReadInt(reader, "Invoice_Number") ?? 0;
                ip.InvoiceDate = ComBase.Data.ExtentionMethods.ReadDate(reader, "Invoice_Date") ?? default(DateTime);
                // Math.Round with two places uses banker's rounding by default, so 12.345 becomes
                // 12.34 and 12.355 becomes 12.36.
                ip.NetDue = Math.Round(ComBase.Data.ExtentionMethods.ReadDecimal(reader, "Net_Due") ?? default(decimal), 2);
                ip.InvoiceDescription = ComBase.Data.ExtentionMethods.ReadString(reader, "Inv_Desc_Code", string.Empty);
                ip.InvoiceAmount = Math.Round(ComBase.Data.ExtentionMethods.ReadDecimal(reader, "Amount") ?? default(decimal), 2);
                // Only an exact "Y" sets the flag, and "N" is passed as the fallback for a missing
                // value.
                ip.HasPendingEft = ComBase.Data.ExtentionMethods.ReadString(reader, "Has_Pending_EFT", "N") == "Y";
                ip.Type_JSCO = ComBase.Data.ExtentionMethods.ReadString(reader, "Type_JSCO", "O");
                ip.TaxAmount = Math.Round(ComBase.Data.ExtentionMethods.ReadDecimal(reader, "Tax_Amount") ?? default(decimal), 2);
                invList.Add(ip);
            }
            return invList;
        }
    }

    /// <summary>
    /// Keyed by InvoiceNumber, so adding two rows with the same invoice number throws
    /// ArgumentException.
    /// </summary>
    class InvoicePayments : System.Collections.ObjectModel.KeyedCollection<int, InvoicePayment>
    {
        protected override int GetKeyForItem(InvoicePayment item)
        {
            return item.InvoiceNumber;
        }
        /// <summary>
        /// Sums over every item, and an empty collection yields 0; TotalPayment works the same way.
        /// </summary>
        public decimal TotalTax()
        {
            decimal total = 0;
            foreach (InvoicePayment item in this)
            {
                total += item.TaxAmount;
            }
            return total;
        }
        public decimal TotalPayment()
        {
            decimal amount = 0;
            foreach (InvoicePayment item in this)
            {
                amount += item.PaymentAmount;
            }
            return amount;
        }
    }
}
