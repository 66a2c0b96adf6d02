using System;
using System.Collections.Generic;
using System.Data;

namespace PaymentProcessing.Models.Processors
{
    /// <summary>
    /// An invoice an ACH payment is meant for (AR_ACH_Invoice), with the amount to apply and the
    /// invoice's current net due.
    /// </summary>
    public class AchInvoice
    {
        public int AchInvoiceId { get; set; }
        public int InvoiceNumber { get; set; }
        public decimal InvoiceAmount { get; set; }
        public decimal InvoiceNetDue { get; set; }

        /// <summary>
        /// Reads every row, in the order the query returns them.
        /// </summary>
        public static IList<AchInvoice> ReadAchInvoices(IDataReader reader)
        {
            IList<AchInvoice> invList = new List<AchInvoice>();
            while (reader.Read())
            {
                AchInvoice ai = new AchInvoice();
                ai.AchInvoiceId = ComBase.Data.ExtentionMethods.ReadInt(reader, "ACH_Invoice_Id") ?? 0;
                ai.InvoiceNumber = ComBase.Data.ExtentionMethods.ReadInt(reader, "Invoice_Number") ?? 0;
                ai.InvoiceAmount = Math.Round(ComBase.Data.ExtentionMethods.ReadDecimal(reader, "Amount") ?? default(decimal), 2);
                ai.InvoiceNetDue = Math.Round(ComBase.Data.ExtentionMethods.ReadDecimal(reader, "Net_Due") ?? default(decimal), 2);
                invList.Add(ai);
            }
            return invList;
        }
    }
}
