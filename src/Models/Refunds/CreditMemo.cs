/*
 * Reads a reader through to its end and turns each row into a CreditMemo that carries only its
 * credit number. A null Credit_Number becomes 0.
 */
using System.Collections.Generic;
using System.Data;

namespace PaymentProcessing.Models.Refunds
{
    /// <summary>
    /// A customer's credit memo (AR_Credit).
    /// </summary>
    public class CreditMemo
    {
        public int CreditNumber { get; set; }

        public static IList<CreditMemo> ReadCreditMemos(IDataReader reader)
        {
            IList<CreditMemo> memoList = new List<CreditMemo>();
            while (reader.Read())
            {
                CreditMemo cm = new CreditMemo();
                cm.CreditNumber = ComBase.Data.ExtentionMethods.ReadInt(reader, "Credit_Number") ?? 0;
                memoList.Add(cm);
            }
            return memoList;
        }
    }
}
