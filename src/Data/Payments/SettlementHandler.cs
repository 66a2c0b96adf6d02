/*
 * Reads and writes rows of dbo.AR_ACH_Settlement as Settlement objects through plain ADO.NET. Each
 * public lookup builds one SELECT from the shared column and table clauses plus its own WHERE
 * filter. It opens a new connection for that call alone and hands the reader to FetchList, which
 * turns every row into a Settlement through Refresh. Update goes the other way, writing every
 * mapped column back to the row whose ACH_Settlement_Id matches. The only state kept between calls
 * is the connection string, so calls are independent and need no set order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using PaymentProcessing.Data;
using PaymentProcessing.Extensions;
using PaymentProcessing.Processors;

namespace PaymentProcessing.Data.Payments
{
    public class SettlementHandler
    {
        /// <summary>
        /// Column list shared by every lookup. It must name each column that Refresh reads, because
        /// Refresh looks them up by name. The trailing newline keeps the last column apart from the
        /// FROM keyword when the clauses are joined.
        /// </summary>
        private const string SELECT_CLAUSE =
            "SELECT ACH_Settlement_Id, ACH_Id, Merchant_Id, Trace_Number, Reference_Id, Order_Number, Customer_Token, Pay_Method_Token,\n" +
            "Posted, Settlement_Date, Settlement_Amount, Settlement_response, Settlement_Id, Settle_Batch_Id\n";

        private const string FROM_CLAUSE = 
            "FROM dbo.AR_ACH_Settlement\n";

        /// <summary>
        /// Set once in the constructor and never null afterwards. Each method opens its own
        /// SqlConnection from it.
        /// </summary>
        private readonly string _ConnectionString;

        /// <summary>
        /// Initializes object with specified connection string.
        /// </summary>
        /// <param name="connectionString">Connection string of SQL database.</param>
        public SettlementHandler(string connectionString)
        {
            if (connectionString == null) throw new ArgumentNullException("connectionString");
            this._ConnectionString = connectionString;
        }

        /// <summary>
        /// Gets list of settlements from customer number
        /// </summary>
        public IList<Settlement> GetSettlementsByCustomer(string customerNumber)
        {
            // Customer_Number filters the rows but is not in the select list, so it is not mapped
            // onto the returned items. Ordering by ACH_Settlement_Id keeps the result order the
            // same from call to call.
            string query =
                SELECT_CLAUSE +
                FROM_CLAUSE +
                "WHERE Customer_Number = @Customer_Number ORDER BY ACH_Settlement_Id";

            // The connection and command are created per call. The using blocks dispose them even
            // when Open or the query throws.
            using (SqlConnection conn = new SqlConnection(_ConnectionString))
            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.CommandType = CommandType.Text;
                // A timeout of zero makes ADO.NET wait without limit, so a slow query blocks the
                // caller instead of raising a timeout exception. The other methods set the same
                // value.
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@Customer_Number", customerNumber);

                conn.Open();

                using (IDataReader reader = cmd.ExecuteReader())
                {
                    // FetchList copies all rows into a list before the return leaves the using
                    // blocks. The reader and then the connection are closed only after the data is
                    // read, so a lazily evaluated sequence could not be returned here.
                    return this.FetchList(reader);
                }
            }
        }

        /// <summary>
        /// Retrieves the settlements based on the supplied trace number.
        /// </summary>
        /// <param name="traceNumber">The trace number.</param>
        public IList<Settlement> GetSettlementsByTrace(string traceNumber)
        {
            string query =
                SELECT_CLAUSE +
                FROM_CLAUSE +
                "WHERE Trace_Number = @Trace_Number ORDER BY ACH_Settlement_Id";

            using (SqlConnection conn = new SqlConnection(_ConnectionString))
            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@Trace_Number", traceNumber);

                conn.Open();

                using (IDataReader reader = cmd.ExecuteReader())
                {
                    return this.FetchList(reader);
                }
            }
        }

        /// <summary>
        /// Retrieves the settlements based on the supplied ACH ID.
        /// </summary>
        /// <param name="achId">The ACH ID.</param>
        public IList<Settlement> GetSettlementsByAchId(int achId)
        {
            string query =
                SELECT_CLAUSE +
                FROM_CLAUSE +
                "WHERE ACH_Id = @ACH_Id ORDER BY ACH_Settlement_Id";

            using (SqlConnection conn = new SqlConnection(_ConnectionString))
            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 0;
                // AddWithValue infers the SQL type from the CLR value, so the int argument is sent
                // as an integer parameter.
                cmd.Parameters.AddWithValue("@ACH_Id", achId);

                conn.Open();

                using (IDataReader reader = cmd.ExecuteReader())
                {
                    return this.FetchList(reader);
                }
            }
        }

        /// <summary>
        /// Retrieves the settlements based on the token assigned by us.
        /// </summary>
        /// <param name="settlementToken">The settlement token.</param>
        public IList<Settlement> GetSettlementsByToken(string settlementToken) {
            // Matches the caller's token against the Settlement_Id column, not against the
            // ACH_Settlement_Id key that the other methods sort by.
            string query =
                SELECT_CLAUSE +
                FROM_CLAUSE +
                "WHERE Settlement_Id = @Settlement_Id ORDER BY ACH_Settlement_Id";

            using (SqlConnection conn = new SqlConnection(_ConnectionString))
            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@Settlement_Id", settlementToken);

                conn.Open();

                using (IDataReader reader = cmd.ExecuteReader())
                {
                    return this.FetchList(reader);
                }
            }
        }

        #region Utility Methods

        /// <summary>
        /// Advances the reader until Read returns false, creating a fresh Settlement for each row.
        /// A result with no rows gives an empty list, never null. The caller owns the reader and
        /// disposes it.
        /// </summary>
        protected IList<Settlement> FetchList(IDataReader reader)
        {
            List<Settlement> items = new List<Settlement>();
            while (reader.Read())
            {
                Settlement item = new Settlement();
                this.Refresh(reader, item);
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Copies one record's columns onto an existing item by column name, so it depends on the
        /// names in SELECT_CLAUSE and not on their order. Posted goes through GetYN rather than
        /// Get&lt;T&gt;, matching the ToYN conversion that Update applies when writing it.
        /// </summary>
        protected void Refresh(IDataRecord record, Settlement item)
        {
            item.AchSettlementId = record.Get<int>("ACH_Settlement_Id");
            item.AchId = record.Get<int>("ACH_Id");
            item.MerchantId = record.Get<string>("Merchant_Id");
            item.TraceNumber = record.Get<string>("Trace_Number");
            item.ReferenceId = record.Get<string>("Reference_Id");
            item.OrderNumber = record.Get<string>("Order_Number");
            item.CustomerToken = record.Get<string>("Customer_Token");
            item.PayMethodToken = record.Get<string>("Pay_Method_Token");
            item.Posted = record.GetYN("Posted");
            item.SettlementDate = record.Get<DateTime>("Settlement_Date");
            item.SettlementAmount = record.Get<decimal>("Settlement_Amount");
            item.SettlementResponse = record.Get<string>("Settlement_response");
            item.SettlementId = record.Get<string>("Settlement_Id");
            item.SettleBatchId = record.Get<string>("Settle_Batch_Id");
        }

        #endregion

        /// <summary>
        /// Writes every mapped column of item back to the row keyed by item.AchSettlementId. That
        /// key appears only in the WHERE clause and is never changed. A typical round trip is a
        /// lookup, changes to the returned Settlement, and then Update with it.
        /// </summary>
        public void Update(Settlement item)
        {
            string query =
                "UPDATE dbo.AR_ACH_Settlement SET ACH_Id = @ACH_Id, Merchant_Id = @Merchant_Id, Trace_Number = @Trace_Number,\n" +
                "Reference_Id = @Reference_Id, Order_Number = @Order_Number, Customer_Token = @Customer_Token, Pay_Method_Token = @Pay_Method_Token,\n" +
                "Posted = @Posted, Settlement_Date = @Settlement_Date, Settlement_Amount = @Settlement_Amount, Settlement_response = @Settlement_response,\n" +
                "Settlement_Id = @Settlement_Id, Settle_Batch_Id = @Settle_Batch_Id\n" +
                "WHERE ACH_Settlement_Id = @ACH_Settlement_Id";

            using (SqlConnection conn = new SqlConnection(_ConnectionString))
            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@ACH_Id", item.AchId);
                cmd.Parameters.AddWithValue("@Merchant_Id", item.MerchantId);
                cmd.Parameters.AddWithValue("@Trace_Number", item.TraceNumber);
                cmd.Parameters.AddWithValue("@Reference_Id", item.ReferenceId);
                cmd.Parameters.AddWithValue("@Order_Number", item.OrderNumber);
                cmd.Parameters.AddWithValue("@Customer_Token", item.CustomerToken);
                cmd.Parameters.AddWithValue("@Pay_Method_Token", item.PayMethodToken);
                cmd.Parameters.AddWithValue("@Posted", item.Posted.ToYN());
                cmd.Parameters.AddWithValue("@Settlement_Date", item.SettlementDate);
                cmd.Parameters.AddWithValue("@Settlement_Amount", item.SettlementAmount);
                cmd.Parameters.AddWithValue("@Settlement_response", item.SettlementResponse);
                cmd.Parameters.AddWithValue("@Settlement_Id", item.SettlementId);
                cmd.Parameters.AddWithValue("@Settle_Batch_Id", item.SettleBatchId);
                cmd.Parameters.AddWithValue("@ACH_Settlement_Id", item.AchSettlementId);

                conn.Open();
                // The affected-row count is not read, so an AchSettlementId that matches no row
                // returns without error.
                cmd.ExecuteNonQuery();
            }
        }

    }
}
