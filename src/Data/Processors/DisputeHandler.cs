/*
 * Reads ACH dispute rows and their uploaded documents from SQL Server into cache items, and writes
 * disputes and documents reported by a payment processor back through stored procedures. Each
 * query method opens its own connection, maps every row through Refresh or an inline initializer,
 * and returns a list. Detail lookups, uploads and cache refreshes go through GetProcessor, which
 * keeps one PaymentProcessor per handler and retargets or replaces it when another merchant id is
 * asked for. That processor is the only shared state; Dispose releases it, after which processor
 * calls throw but the plain SQL reads still run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;

namespace PaymentProcessing.Data.Processors
{
    /// <summary>
    /// Owns at most one processor at a time, so instances should be disposed when finished to
    /// release it.
    /// </summary>
    public sealed class DisputeHandler : IDisposable
    {
        /// <summary>
        /// The join drops disputes whose ACH_Id is 1, and ordering by dispute id gives callers a
        /// stable row order.
        /// </summary>
        private const string sqlGetCustomerDisputes =
            "SELECT d.Dispute_Id, a.ACH_Id, cu.Customer_Number, d.Merchant_Id, d.Status_Code, a.ACH_Direct_Token,\n" +
            "a.Trace_Number, a.Authorization_Code, d.Dispute_Number, d.Dispute_Token, d.Due_Date, d.Last_Updated,\n" +
            "d.Dispute_Amount, Transaction_Amount = a.Amount, a.Card_Type, a.Last_Four_Digits, a.Name_On_Card\n" +
            "FROM dbo.AR_ACH_Dispute d\n" +
            "INNER JOIN dbo.AR_ACH a ON d.ACH_Id = a.ACH_Id AND d.ACH_Id <> 1\n" +
            "INNER JOIN dbo.AR_Customer cu ON a.Customer_Id = cu.Customer_Id\n" +
            "WHERE cu.Customer_Number = @customer_number \n" +
            "ORDER BY d.Dispute_Id";

        /// <summary>
        /// Filters on the merchant column of the ACH row, not the dispute's own Merchant_Id, and
        /// also excludes ACH_Id 1.
        /// </summary>
        private const string sqlGetAllDisputes =
            "SELECT d.Dispute_Id, a.ACH_Id, cu.Customer_Number, d.Merchant_Id, d.Status_Code, a.ACH_Direct_Token,\n" +
            "a.Trace_Number, a.Authorization_Code, d.Dispute_Number, d.Dispute_Token, d.Due_Date, d.Last_Updated,\n" +
            "d.Dispute_Amount, Transaction_Amount = a.Amount, a.Card_Type, a.Last_Four_Digits, a.Name_On_Card\n" +
            "FROM dbo.AR_ACH_Dispute d\n" +
            "INNER JOIN dbo.AR_ACH a ON d.ACH_Id = a.ACH_Id\n" +
            " AND d.ACH_Id <> 1 \n" +
            "INNER JOIN dbo.AR_Customer cu ON a.Customer_Id = cu.Customer_Id\n" +
            "WHERE a.Merchant_Id = @Merchant_Id \n" +
            "ORDER BY d.Dispute_Id";

        /// <summary>
        /// Same shape as the merchant query plus a status filter; GetDisputes uses it for every
        /// status other than All, not only Pending.
        /// </summary>
        private const string sqlGetPendingDisputes =
            "SELECT d.Dispute_Id, a.ACH_Id, cu.Customer_Number, d.Merchant_Id, d.Status_Code, a.ACH_Direct_Token,\n" +
            "a.Trace_Number, a.Authorization_Code, d.Dispute_Number, d.Dispute_Token, d.Due_Date, d.Last_Updated,\n" +
            "d.Dispute_Amount, Transaction_Amount = a.Amount, a.Card_Type, a.Last_Four_Digits, a.Name_On_Card \n" +
            "FROM dbo.AR_ACH_Dispute d\n" +
            "INNER JOIN dbo.AR_ACH a ON d.ACH_Id = a.ACH_Id\n" +
            " AND d.ACH_Id <> 1 \n" +
            "INNER JOIN dbo.AR_Customer cu ON a.Customer_Id = cu.Customer_Id\n" +
            "WHERE a.Merchant_Id = @Merchant_Id AND d.Status_Code = @status_Code\n" +
            "ORDER BY d.Dispute_Id";

        /// <summary>
        /// Unlike the other dispute queries, this one has no ACH_Id &lt;&gt; 1 exclusion, so asking
        /// for that id returns its disputes.
        /// </summary>
        private const string sqlGetTransactionDisputes =
            "SELECT d.Dispute_Id, a.ACH_Id, cu.Customer_Number, d.Merchant_Id, d.Status_Code, a.ACH_Direct_Token,\n" +
            "a.Trace_Number, a.Authorization_Code, d.Dispute_Number, d.Dispute_Token, d.Due_Date, d.Last_Updated,\n" +
            "d.Dispute_Amount, Transaction_Amount = a.Amount, a.Card_Type, a.Last_Four_Digits, a.Name_On_Card\n" +
            "FROM dbo.AR_ACH_Dispute d\n" +
            "INNER JOIN dbo.AR_ACH a ON d.ACH_Id = a.ACH_Id\n" +
            "INNER JOIN dbo.AR_Customer cu ON a.Customer_Id = cu.Customer_Id\n" +
            "WHERE a.ACH_Id = @ACH_Id \n" +
            "ORDER BY d.Dispute_Id";

        /// <summary>
        /// Documents are linked by dispute token rather than dispute id; same-day uploads are
        /// ordered by Document_Id.
        /// </summary>
        private const string sqlGetDocumentList =
            "SELECT doc.Document_Id, doc.Document_Token, doc.Dispute_Id, doc.[Description], doc.[Filename], doc.User_Code, doc.Upload_Date\n" +
            "FROM dbo.AR_ACH_Document doc\n" +
            "--INNER JOIN dbo.AR_ACH_Dispute dsp ON dsp.Dispute_Id = doc.Dispute_Id\n" +
            "WHERE doc.Dispute_Token = @Dispute_Token \n" +
            "ORDER BY doc.Upload_Date, doc.Document_Id";

        private readonly string _connectionString;
        /// <summary>
        /// User code written with any cached document that arrives without one.
        /// </summary>
        private readonly string _QualelixUser;
        /// <summary>
        /// Bound to one merchant at a time; GetProcessor decides whether it can be reused.
        /// </summary>
        private PaymentProcessor _PaymentProcessor;
        /// <summary>
        /// Set by Dispose and checked only in GetProcessor.
        /// </summary>
        private bool _disposed;

        public DisputeHandler(string connectionString, string qualelixUser = null)
        {
            _connectionString = connectionString;
            // A null user falls back to a fixed default name.
            _QualelixUser = qualelixUser ?? "QualelixEFT";
        }

        /// <summary>
        /// Returns null for a null or blank customer number, but an empty list for a valid number
        /// with no disputes, so callers must handle both.
        /// </summary>
        public IList<DisputeCacheItem> GetCustomerDisputes(string customerNumber)
        {
            if (!String.IsNullOrWhiteSpace(customerNumber))
            {
                var result = new List<DisputeCacheItem>();

                // A CommandTimeout of 0 lets the command run with no time limit.
                using (var conn = new SqlConnection(_connectionString))
                using (var cmd = new SqlCommand(sqlGetCustomerDisputes, conn)
                {
                    CommandType = CommandType.Text,
                    CommandTimeout = 0
                })
                {
                    cmd.Parameters.AddWithValue("@customer_number", customerNumber);

                    conn.Open();

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var item = new DisputeCacheItem();

                            // Only some selected columns are mapped; card and authorization
                            // columns are read by the query but not copied.
                            Refresh(reader, item);

                            result.Add(item);
                        }
                    }
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// All selects the unfiltered query; any other value selects the status query with the
        /// enum's integer value as the status code.
        /// </summary>
        public IList<DisputeCacheItem> GetDisputes(string merchantId, DisputeStatus status = DisputeStatus.All)
        {
            var sql = status == DisputeStatus.All ? sqlGetAllDisputes : sqlGetPendingDisputes;

            var result = new List<DisputeCacheItem>();

            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(sql, conn)
            {
                CommandType = CommandType.Text,
                CommandTimeout = 0
            })
            {
                cmd.Parameters.AddWithValue("@Merchant_Id", merchantId);

                // The status parameter is added only when the chosen query refers to it.
                if (status != DisputeStatus.All)
                    cmd.Parameters.AddWithValue("@status_Code", (int)status);

                conn.Open();

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var item = new DisputeCacheItem();

                        Refresh(reader, item);

                        result.Add(item);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Ids of zero or below return null without touching the database.
        /// </summary>
        public IList<DisputeCacheItem> GetTransactionDisputes(int achId)
        {
            if (achId > 0)
            {
                var result = new List<DisputeCacheItem>();

                using (var conn = new SqlConnection(_connectionString))
                using (var cmd = new SqlCommand(sqlGetTransactionDisputes, conn)
                {
                    CommandType = CommandType.Text,
                    CommandTimeout = 0
                })
                {
                    cmd.Parameters.AddWithValue("@ACH_Id", achId);

                    conn.Open();

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var item = new DisputeCacheItem();

                            Refresh(reader, item);

                            result.Add(item);
                        }
                    }
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// Always returns a new empty list and does no database work.
        /// </summary>
        public IList<DisputeCacheItem> GetTestDisputes()
        {
            return new List<DisputeCacheItem>();
        }

        /// <summary>
        /// Null ids and amounts become 0, and null dates become DateTime.MinValue through default,
        /// so missing values look like real zeros to callers.
        /// </summary>
        private void Refresh(IDataRecord record, DisputeCacheItem item)
        {
            item.Id = record.ReadInt("Dispute_Id") ?? 0;
            item.AchId = record.ReadInt("ACH_Id") ?? 0;
            item.MerchantId = record.ReadString("Merchant_Id");
            item.CustomerNumber = record.ReadString("Customer_Number");
            item.DisputeNumber = record.ReadString("Dispute_Number");
            item.DisputeToken = record.ReadString("Dispute_Token");
            item.TraceNumber = record.ReadString("Trace_Number");
            item.DueDate = record.ReadDate("Due_Date") ?? default;
            item.LastUpdated = record.ReadDate("Last_Updated") ?? default;
            item.Status = (DisputeStatus)record.ReadInt("Status_Code");
            item.Amount = record.ReadDecimal("Dispute_Amount") ?? default;
        }

        /// <summary>
        /// Fetches fresh details from the merchant's processor by dispute token. Only when the
        /// processor's LastUpdated is strictly newer does it copy status, due date and timestamp
        /// onto the caller's index object and persist it; for example, an index stamped the 1st and
        /// a detail stamped the 5th is written back, while equal stamps write nothing. A null
        /// detail is returned unchanged.
        /// </summary>
        public IDisputeDtail GetDetails(IDispute index)
        {
            var item = GetProcessor(index.MerchantId).GetDisputeDtail(index.DisputeToken);

            if (item != null && index.LastUpdated < item.LastUpdated)
            {
                index.LastUpdated = item.LastUpdated;
                index.Status = item.Status;
                index.DueDate = item.DueDate;

                UpdateCache(index);
            }

            return item;
        }

        /// <summary>
        /// Returns an empty list when the token has no documents.
        /// </summary>
        public IList<IDocument> GetDocuments(string disputeToken)
        {
            var result = new List<IDocument>();

            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(sqlGetDocumentList, conn)
            {
                CommandType = CommandType.Text,
                CommandTimeout = 0
            })
            {
                cmd.Parameters.AddWithValue("@Dispute_Token", disputeToken);

                conn.Open();

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // DocumentId takes the Document_Token column, not Document_Id, so the
                        // public id is the token.
                        var doc = new Document
                        {
                            DocumentId = reader.ReadString("Document_Token"),
                            Description = reader.ReadString("Description"),
                            File = reader.ReadString("Filename"),
                            UserCode = reader.ReadString("User_Code"),
                            UploadDate = reader.Get<DateTime>("Upload_Date")
                        };

                        result.Add(doc);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the document from the file name, then uses the same upload path as the overload
        /// below.
        /// </summary>
        public void DocumentAdd(IDispute dispute, string description, string filename)
        {
            var doc = Document.MakeDocument(filename);

            doc.Description = description;

            DocumentAdd(dispute, doc);
        }

        /// <summary>
        /// Throws NotImplementedException when the merchant's processor cannot take uploads.
        /// ReferenceId is set to the dispute token before uploading so both the processor and the
        /// cache link the document to its dispute. If the upload throws, nothing is cached;
        /// otherwise the upload date is stamped with today's date, without time, and the document
        /// is written to the cache.
        /// </summary>
        public void DocumentAdd(IDispute dispute, Document document)
        {
            var processor = GetProcessor(dispute.MerchantId);

            if (!processor.SupportsDisputeUpload)
                throw new NotImplementedException();

            document.ReferenceId = dispute.DisputeToken;

            processor.UploadDocument(document);

            document.UploadDate = DateTime.Today;

            UpdateCache(document, true);
        }

        /// <summary>
        /// Default window is the last 14 days through today by update event; for example, on the
        /// 20th it covers the 6th through the 20th.
        /// </summary>
        public void UpdateCache(string merchantId)
        {
            var startDate = DateTime.Today.AddDays(-14);

            UpdateCache(merchantId, new DateRange(startDate, DateTime.Today), FilterEvent.Updated);
        }

        public void UpdateCache(string merchantId, DateTime from, DateTime thru)
        {
            UpdateCache(merchantId, new DateRange(from, thru), FilterEvent.Updated);
        }

        /// <summary>
        /// Does nothing when the processor does not support dispute review. Each returned dispute
        /// is written with its own connection and stored procedure call.
        /// </summary>
        public void UpdateCache(string merchantId, DateRange range, FilterEvent filterType = FilterEvent.Updated)
        {
            var processor = GetProcessor(merchantId);

            if (processor.SupportsDisputeReview)
            {
                var items = processor.GetDisputes(filterType, range);

                foreach (var item in items)
                    UpdateCache(item);
            }
        }

        /// <summary>
        /// Skipped entirely when the processor does not support uploads; each returned item is cast
        /// to IDocument before caching.
        /// </summary>
        public void UpdateDocumentCache(string merchantId, DateTime from, DateTime thru)
        {
            var processor = GetProcessor(merchantId);

            if (processor.SupportsDisputeUpload)
            {
                var items = processor.GetDocuments(new DateRange(from, thru));

                foreach (var item in items)
                    UpdateCache((IDocument)item);
            }
        }

        /// <summary>
        /// Passes every dispute field to the cache stored procedure on a fresh connection per item,
        /// so a large refresh makes one round trip per dispute.
        /// </summary>
        private void UpdateCache(IDispute item)
        {
            using (SqlConnection conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand("dbo.ACH_Dispute_Cache", conn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 0
            })
            {
                cmd.Parameters.AddWithValue("@Merchant_Id", item.MerchantId);
                cmd.Parameters.AddWithValue("@Trace_Number", item.TraceNumber);
                cmd.Parameters.AddWithValue("@Status_Code", item.Status);
                cmd.Parameters.AddWithValue("@Dispute_Token", item.DisputeToken);
                cmd.Parameters.AddWithValue("@Dispute_Number", item.DisputeNumber);
                cmd.Parameters.AddWithValue("@Last_Updated", item.LastUpdated);
                cmd.Parameters.AddWithValue("@Due_Date", item.DueDate);
                cmd.Parameters.AddWithValue("@Dispute_Amount", item.Amount);

                conn.Open();

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Null description and file name are sent as empty strings, and a null user code is
        /// replaced by the handler's default user.
        /// </summary>
        private void UpdateCache(IDocument item, bool fromUpload = false)
        {
            using (SqlConnection conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand("dbo.ACH_Document_Cache", conn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 0
            })
            {
                cmd.Parameters.AddWithValue("@Document_Token", item.DocumentId);
                cmd.Parameters.AddWithValue("@Dispute_Token", item.ReferenceId);
                cmd.Parameters.AddWithValue("@Upload_Date", item.UploadDate);
                cmd.Parameters.AddWithValue("@Description", item.Description ?? string.Empty);
                cmd.Parameters.AddWithValue("@Filename", item.File ?? string.Empty);
                cmd.Parameters.AddWithValue("@User_Code", item.UserCode ?? _QualelixUser);

                conn.Open();

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reuses the cached processor when the merchant id matches. For a different id it looks
        /// the merchant up: if the merchant name matches the cached processor's, only ProcessorInfo
        /// is swapped, keeping the processor; otherwise the old processor is disposed and a new one
        /// created. For example, switching from merchant A to B under the same name keeps the
        /// instance, while a different name rebuilds it.
        /// </summary>
        private PaymentProcessor GetProcessor(string merchantId)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(DisputeHandler));

            if (_PaymentProcessor == null)
            {
                var merchant = new MerchantHandler(_connectionString);

                var info = merchant.Fetch(merchantId);

                _PaymentProcessor = MerchantHandler.CreateProcessor(info, _connectionString);
            }
            else if (_PaymentProcessor.ProcessorInfo.MerchantId != merchantId)
            {
                var merchant = new MerchantHandler(_connectionString);

                var info = merchant.Fetch(merchantId);

                if (info.MerchantName != _PaymentProcessor.ProcessorInfo.MerchantName)
                {
                    _PaymentProcessor.Dispose();

                    _PaymentProcessor = MerchantHandler.CreateProcessor(info, _connectionString);
                }
                else
                    _PaymentProcessor.ProcessorInfo = (ProcessorInfo)info;
            }

            return _PaymentProcessor;
        }

        /// <summary>
        /// Releases the cached processor; repeated calls are harmless because the field is nulled
        /// after disposal.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag follows the standard dispose pattern; only the true path does any
        /// work.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_PaymentProcessor != null)
                {
                    _PaymentProcessor.Dispose();

                    _PaymentProcessor = null;
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Maps each status to a display label; values not listed, including All, give "Unknown".
        /// </summary>
        public static string StatusText(DisputeStatus status)
        {
            switch (status)
            {
                case DisputeStatus.DocumentsNeeded: return "Documents Needed";
                case DisputeStatus.Reviewing: return "Reviewing";
                case DisputeStatus.Pending: return "Pending";
                case DisputeStatus.Won: return "Won";
                case DisputeStatus.Lost: return "Lost";
                case DisputeStatus.Recalled: return "Recalled";
                case DisputeStatus.Expired: return "Expired";
                case DisputeStatus.Deleted: return "Deleted";
                default: return "Unknown";
            }
        }
    }

}
