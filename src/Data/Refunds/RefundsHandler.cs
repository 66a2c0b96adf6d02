/*
 * Reads a customer's credit memos through a stored procedure, on a connection factory that is
 * either supplied or built from a connection string, and can pick one memo from that list by
 * credit number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using ComBase.Data;
using ComBase.SedonaOffice;
using PaymentProcessing.Data;
using PaymentProcessing.Models.Refunds;

namespace PaymentProcessing.Data.Refunds
{
    public class RefundsHandler
    {
        private readonly ISedonaConnectionFactory _db;

        public RefundsHandler(ISedonaConnectionFactory db)
        {
            // Both constructors reject a missing argument, so _db is set on every constructed
            // instance.
            if (db == null)
                throw new ArgumentNullException("Sedona Connection Factory parameter is null!");
            _db = db;
        }

        public RefundsHandler(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                throw new ArgumentNullException("Connection String Parameter is null or empty!");
            _db = new SedonaConnectionFactory(connectionString);
        }

        public IList<CreditMemo> GetCustCreditMemos(string custNumber)
        {
            using(var query = _db.CreateQuery("SEFT_Get_Customer_Credits", CommandType.StoredProcedure))
            { 
                query.AddParameter("@customerNumber", custNumber, DbType.String, ParameterDirection.Input);
                using (var rdr = query.ExecuteReader())
                { 
                    return CreditMemo.ReadCreditMemos(rdr);
                }
            }
        }

        /// <summary>
        /// Loads all of the customer's memos and filters them by credit number in memory. Returns
        /// the first match, or null when none matches.
        /// </summary>
        public CreditMemo GetCustustomerCreditMemo(string custNumber, int creditNumber)
        {
            var memos = GetCustCreditMemos(custNumber).Where(i => i.CreditNumber == creditNumber).ToList();
            if (memos.Count > 0)
                return memos[0];
            else
                return null;
        }
    }
}
