/*
 * Works out and records the time windows used for payment reconciliation, picks ACH transactions
 * that are ready to submit, and removes reconciliation and ACH update log rows older than one
 * year. GetNextReconciliationData reads the stored timing for a payment company, merchant and
 * organization and turns it into the next window to process. SaveReconciliationResult then writes
 * one row per run, and that row is where later windows start from. All methods run their SQL
 * through the shared Db factory from DataService, and the two cleanup methods log their outcome
 * instead of throwing.
 */
namespace PaymentProcessing.DataServices
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    using ComBase.Data;
    using ComBase.SedonaOffice;

    using PaymentProcessing.Data;
    using PaymentProcessing.Data.PaymentCompanies;
    using PaymentProcessing.Data.Processors;
    using PaymentProcessing.Models.Processors;
    using PaymentProcessing.Models.Payments;
    using PaymentProcessing.Processors;
    using PaymentProcessing.Utility.Logging;

    public class AutoProcessesDataService : DataService, IAutoProcessesDataService
    {
        public AutoProcessesDataService(string connectionString)
            : base(connectionString)
        {
        }

        public AutoProcessesDataService(ISedonaConnectionFactory db)
            : base(db)
        {
        }

        public AutoProcessesDataService(int companyId, string companyName, string serverName, string databaseName, string documentServerName, string applicationName)
            : base(companyId, companyName, serverName, databaseName, documentServerName, applicationName)
        {
        }

        /// <summary>
        /// Builds the next window from the stored row: after a successful run the start moves up to
        /// the previous end, while after a failed run the old start is kept so the missed span is
        /// retried. In both cases the end is the current time.
        /// </summary>
        public ReconciliationData GetNextReconciliationData(ProcessorType type, string merchantId, string organizationId)
        {
            using (var q = Db.CreateQuery("SEFT_NextReconciliationTimings", CommandType.StoredProcedure))
            {
                q.AddParameter("@paymentCompanyId", (int)type, DbType.Int32);
                q.AddParameter("@MerchantId", merchantId, DbType.String);
                q.AddParameter("@OrganizationId", organizationId, DbType.String);

                using (var dr = q.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        // Null columns become 0, false or DateTime's default, so a row with a
                        // missing end time gives a start of DateTime.MinValue on the successful
                        // path.
                        var reconciliation = new ReconciliationData { ReconciliationId = dr.ReadInt("ReconcileId").GetValueOrDefault(0), PaymentCompanyId = dr.ReadInt("PaymentCompanyId").GetValueOrDefault(0), TransactionStartTime = dr.ReadDate("TransactionStartTime").GetValueOrDefault(), TransactionEndTime = dr.ReadDate("TransactionEndTime").GetValueOrDefault(), Status = dr.ReadBool("Status").GetValueOrDefault(), ConsecutiveFailures = dr.ReadInt("ConsecutiveFailures").GetValueOrDefault(0) };
                        // Example: a successful window that ended at 08:00, read at 09:00, gives
                        // 08:00 to 09:00; had it failed, the old start is kept and the window
                        // simply grows to 09:00.
                        if (reconciliation.Status)
                        {
                            reconciliation.TransactionStartTime = reconciliation.TransactionEndTime;
                        }
                        reconciliation.TransactionEndTime = DateTime.Now;

                        return reconciliation;
                    }
                }
            }

            // With no stored timing, the window covers the last 90 days up to now, with
            // ReconciliationId 0 and no failures.
            return new ReconciliationData { ReconciliationId = 0, PaymentCompanyId = (int)type, TransactionStartTime = DateTime.Now.AddDays(-90), TransactionEndTime = DateTime.Now, Status = false, ConsecutiveFailures = 0 };
        }

        /// <summary>
        /// Inserts one row per reconciliation run, with the settlement window, the success flag and
        /// reason, and the process start and end. ConsecutiveFailures is not written here.
        /// </summary>
        public void SaveReconciliationResult(ProcessorType type, DateTime startSettlementData, DateTime endSettlementData, DateTime processStart, DateTime processEnd, bool status, string reason, string merchantId, string organizationId)
        {
            using (var query = Db.CreateQuery(@"insert into SEFT_Reconciliation (PaymentCompanyId, TransactionStartTime, TransactionEndTime, Status, ReconcileStartedOn, ReconcileEndedOn, Reason, MerchantId, OrganizationId) values (@paymentCompany, @tranStartTime, @tranEndTime, @status, @reconcileStart, @reconcileEnd, @reason, @merchantId, @organizationId)"))
            {
                query.AddParameter("@paymentCompany", (int)type, DbType.Int32);
                query.AddParameter("@tranStartTime", startSettlementData, DbType.DateTime);
                query.AddParameter("@tranEndTime", endSettlementData, DbType.DateTime);
                query.AddParameter("@status", status, DbType.Boolean);
                query.AddParameter("@reconcileStart", processStart, DbType.DateTime);
                query.AddParameter("@reconcileEnd", processEnd, DbType.DateTime);
                query.AddParameter("@reason", reason, DbType.String);
                query.AddParameter("@merchantId", merchantId, DbType.String);
                query.AddParameter("@organizationId", organizationId, DbType.String);

                query.ExecuteVoid();
            }
        }

        public IList<AchTransaction> GetTransactionsForSubmission(AchTransactionFilters filters)
        {
            // A null filter returns null rather than an empty list, so callers must handle both.
            if (filters == null)
            {
                return null;
            }

            var handler = new ACHTransactionHandler(Db);

            var achTrans = handler.GetAchTransactions(filters);

            // Keeps only transactions whose TransStatus matches the name of
            // TransactionStatus.Ready, ignoring case under the current culture. A null handler
            // result becomes an empty list.
            return achTrans == null ? new List<AchTransaction>() : achTrans.Where(i => string.Equals(i.TransStatus, TransactionStatus.Ready.ToString(), StringComparison.CurrentCultureIgnoreCase)).ToList();
        }

        public void DeleteOldReconciliations()
        {
            var date1YrAgo = DateTime.Today.AddYears(-1);
            try
            {
                // A row is deleted only if it is older than the cutoff and a newer row exists for
                // the same merchant and organization. Null and empty IDs count as equal, so the
                // latest row for each pair survives however old it is.
                var deleteSql =
                    @"delete r from SEFT_Reconciliation r where r.TransactionEndTime < @cutoff and exists (" +
                    "select top 1 1 from SEFT_Reconciliation where isnull(MerchantId, '') = isnull(r.MerchantId, '') and isnull(OrganizationId, '') = isnull(r.OrganizationId, '') and TransactionEndTime > r.TransactionEndTime)";

                var rowsDeleted = 0;

                using (var query = Db.CreateQuery(deleteSql, CommandType.Text, 600))
                {
                    query.AddParameter("@cutoff", date1YrAgo, DbType.DateTime);
                    // The Result of ExecuteVoid, cast to int, is what gets reported as the deleted
                    // row count.
                    rowsDeleted = (int)query.ExecuteVoid().Result;
                }
                // Gives "row" for exactly one deletion and "rows" for zero or many.
                var s = (rowsDeleted == 1 ? string.Empty : "s");
                ServiceLogHelper.Add(
                    Db,
                    $"Deleted {rowsDeleted} SEFT_Reconciliation row{s} older than {date1YrAgo:yyyy-MM-dd}.");
            }
            catch (Exception e)
            {
                // Failures are logged with the exception details and not rethrown, so a scheduled
                // caller keeps running.
                ServiceLogHelper.Add(
                    Db,
                    $"Exception encountered attempting to delete SEFT_Reconciliation rows older than {date1YrAgo:yyyy-MM-dd}.",
                    true,
                    ServiceLogHelper.BuildExceptionInfo(e));
            }
        }

        public void DeleteOldAchUpdateLog()
        {
            var date1YrAgo = DateTime.Today.AddYears(-1);
            try
            {
                // Unlike the reconciliation cleanup, this removes every log row dated before the
                // cutoff, with no row kept per key.
                var deleteSql = @"delete from AR_ACH_Update_Log where Process_Date < @cutoff";

                var rowsDeleted = 0;

                using (var query = Db.CreateQuery(deleteSql, CommandType.Text, 1800))
                {
                    query.AddParameter("@cutoff", date1YrAgo, DbType.DateTime);
                    rowsDeleted = (int)query.ExecuteVoid().Result;
                }
                var s = (rowsDeleted == 1 ? string.Empty : "s");
                ServiceLogHelper.Add(Db, $"Deleted {rowsDeleted} AR_ACH_Update_Log row{s} older than {date1YrAgo:yyyy-MM-dd}.");
            }
            catch (Exception e)
            {
                ServiceLogHelper.Add(Db, $"Exception encountered attempting to delete AR_ACH_Update_Log rows older than {date1YrAgo:yyyy-MM-dd}.", true, ServiceLogHelper.BuildExceptionInfo(e));
            }
        }
    }
}
