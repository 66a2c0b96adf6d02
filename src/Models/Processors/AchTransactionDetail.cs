/*
 * AchTransactionDetail reads the details of a single transaction from the first row of a data
 * reader, or returns null when there is none. Amounts are rounded to two places, and missing dates
 * become DateTime.MinValue instead of null. The Credit_Card flag chooses which extra columns are
 * read: card fields for cards, Code and Bank_Account for bank payments, with the other group left
 * null.
 */
using System;
using System.Data;

using ComBase.Data;

using PaymentProcessing.Extensions;
using PaymentProcessing.Forte;

namespace PaymentProcessing.Models.Processors
{
	public class AchTransactionDetail
    {
        public int AchId { get; set; }
        public string AchToken { get; set; }
        public string AuthorizationCode { get; set; }
        public string TraceNumber { get; set; }
        /// <summary>
        /// Unlike AchTransaction, the invoice number here is an integer, with 0 when the column has
        /// no value.
        /// </summary>
        public int InvoiceNumber { get; set; }
        public string TypeUAIM { get; set; }
        public string AchDescription { get; set; }

        public decimal Amount { get; set; }
        /// <summary>
        /// Never null; a missing Hold_Date becomes default(DateTime).
        /// </summary>
        public DateTime HoldDate { get; set; }
        public DateTime SubmittedDate { get; set; }
        public string CreditCard { get; set; }

        public string CheckNumber { get; set; }

        /// <summary>
        /// Holds "****" plus the digits, not the bare four digits.
        /// </summary>
        public string LastFourDigits { get; set; }
        /// <summary>
        /// ReadAchTransactionDetail never fills this field.
        /// </summary>
        public string UsedForAutoProcess { get; set; }
        public int PaymentMethodId { get; set; }

        public string CreditCardType { get; set; }
        public string CreditCardExpirationDate { get; set; }
        public string NameOnCreditCard { get; set; }

        public string CardNumber { get; set; }

        public string Code { get; set; }
        public string BankAccount { get; set; }

        public decimal TaxAmount { get; set; }
        public string OrderNumber { get; set; }
        public string ProcurementCode { get; set; }


        /// <summary>
        /// Only the first row is consumed. Any further rows stay unread in the reader, and the
        /// caller keeps ownership of it.
        /// </summary>
        public static AchTransactionDetail ReadAchTransactionDetail(IDataReader reader)
        {
            while (reader.Read()) {
                // Math.Round on a decimal defaults to round-half-to-even, so 10.125 becomes 10.12
                // and 10.135 becomes 10.14.
                var result = new AchTransactionDetail() {
                    AchId = reader.ReadInt("Ach_Id") ?? 0,
                    AchToken = reader.ReadString("ACH_Direct_Token", ""),
                    AuthorizationCode = reader.ReadString("Authorization_Code", ""),
                    TraceNumber = reader.ReadString("Trace_Number", ""),
                    InvoiceNumber = reader.ReadInt("Invoice_Number") ?? 0,
                    TypeUAIM = reader.ReadString("Type_UAIM", ""),
                    AchDescription = reader.ReadString("AchDescription", ""), 
                    Amount = Math.Round(reader.ReadDecimal("Amount") ?? 0M, 2),
                    HoldDate = reader.ReadDate("Hold_Date") ?? default(DateTime),
                    SubmittedDate = reader.ReadDate("Submit_Date") ?? default(DateTime),
                    CreditCard = reader.ReadString("Credit_Card", ""),
                    LastFourDigits = "****" + reader.ReadString("Last_Four_Digits", ""),
                    PaymentMethodId = reader.ReadInt("Payment_Method_Id") ?? 0,
                    TaxAmount = Math.Round(reader.ReadDecimal("Tax_Amount") ?? 0M, 2)
                };



                // Only an exact "Y" reads the card columns; any other value, including an empty
                // one, takes the bank branch.
                if (result.CreditCard == "Y") {
                    result.CardNumber = reader.ReadString("Card_Number", "");
                    result.CreditCardType = reader.ReadString("Card_Type", "");
                    // Built as month, a slash, then year exactly as read, with no year conversion;
                    // when both columns are empty the result is just "/".
                    result.CreditCardExpirationDate = reader.ReadString("Expiration_Month", "") + "/" 
                                                      + reader.ReadString("Expiration_Year", "");
                    result.NameOnCreditCard = reader.ReadString("Name_On_Card", "");
                    result.ProcurementCode = reader.ReadString("Procurement_Code", "");
                }
                else {
                    // Bank rows leave every card field, including ProcurementCode, null.
                    result.Code = reader.ReadString("Code", "");
                    result.BankAccount = reader.ReadString("Bank_Account", "");
                }

                // Returning inside the loop ends the read after the first row.
                return result;
            }

            // Reached only when the reader has no rows at all.
            return null;
        }
    }
}
