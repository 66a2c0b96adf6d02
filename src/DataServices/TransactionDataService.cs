/*
 * Reads and writes the ACH transaction, deposit and invoice rows that a payment run touches. One
 * group of methods moves an AR_ACH row through its states: pre-submission claim, orphaned,
 * submission response, void. Another creates and reads deposit checks, check details, unapplied
 * cash and advance deposits, and adjusts batch and invoice totals; these take an optional
 * SqlTransaction so a caller can commit them as one unit. Most failures are caught, logged and
 * turned into a ProcessProblemItem, 0, null, false or a sentinel value, so callers must check
 * return values. LockTableRecord stores the lock id that ReleaseLock later reads from the same
 * parameters object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using ComBase.Data;
using ComBase.SedonaOffice;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Deposits;
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors.Exceptions;
using PaymentProcessing.Processors.Logging;
using PaymentProcessing.Properties;
using PaymentProcessing.Utility;
using PaymentProcessing.Utility.Logging;

namespace PaymentProcessing.DataServices
{
    /// <summary>
    /// Uses three command styles: the Db.CreateQuery wrapper, raw SqlConnection objects opened from
    /// Db.ConnectionString (outside any caller transaction), and Db.CreateCommand cast to
    /// SqlCommand so a caller's SqlTransaction can be attached.
    /// </summary>
    public class TransactionDataService : DataService, ITransactionDataService
    {
        #region Private Members

        /// <summary>
        /// Shared by every method that logs a caught exception; some methods also try to email the
        /// error, and UpdateTransactionOnVoid and IsAccountingPeriodOpen do not write to it.
        /// </summary>
        private readonly DebugLogger _logger = new DebugLogger();
        /// <summary>
        /// Cutoff for _GetSubmitDateString: a submit date on or before 1900-01-01 is shown as blank
        /// text instead of a date.
        /// </summary>
        private readonly DateTime InvalidDate = new DateTime(1900, 1, 1);
        #endregion

        #region Constructors

        // Use this constructor when you want to use an external connection string.
        public TransactionDataService(string connectionString) : base(connectionString) { }

        /// <summary>
        /// Passes the connection factory to the base class, which exposes it as Db for every query
        /// here.
        /// </summary>
        public TransactionDataService(ISedonaConnectionFactory db) : base(db) { }

        // Use this constructor when you want to use the server name in M3.
        public TransactionDataService(int companyId, string companyName, string serverName, string databaseName, string documentServerName, string applicationName) : 
            base(companyId, companyName, serverName, databaseName, documentServerName, applicationName) { }

        #endregion

        #region Update Transaction
        /// <summary>
        /// Update the M3 ACH Table with the submission response from the Bank Server.
        /// </summary>
        public ProcessProblemItem UpdateTransactionOnSubmissionResponse(int achId, string transactionReference,
            TransactionStatus status, string responseType, string responseCode, string message, string authorizationCode = "",
            bool submitted = true, DateTime? submittedDate = null, string unknownResponseType = null, 
            int previousAchId = 1, DateTime? settledDate = null)
        {
            // Fixed column list. Only the SettledDate clause is optional, and it is inserted
            // before the WHERE clause so the statement stays valid either way.
            var sql = "update AR_ACH set Response_Type = @responseType, Response_Code = @responseCode, " +
                        "Ready_To_Post = @readyToPost, Authorization_Code = @authorizationCode, " +
                        "Trace_Number = @transactionReference, Trans_Reference = @transactionReference, " +
                      "Trans_Message = @transactionMessage, Trans_Status = @transactionStatus, " +
                        "Submitted = @submitted, " +
                      	"Submit_Date = @submitDate, " +
                      	"Previous_ACH_Id = @previousAch ";
            // Settled date is written only when one is supplied, so a null leaves the stored value
            // unchanged. The matching parameter is added under the same condition further down,
            // and the two must stay paired or the command fails for a missing or unused parameter.
            var setDate = settledDate == null ? "" : ", SettledDate = @settledDate ";
            var where = "where Ach_Id = @achId";
            sql += setDate + where;
            try
            {
                // A null submittedDate means the row is stamped with the current local time.
                var submitDate = submittedDate ?? DateTime.Now;

                using (var command = Db.CreateQuery(sql))
                {
                    command.AddParameter("submitted", submitted.ToYN());
                    // Any date in year 1899 is stored as a database NULL rather than as a date.
                    // For example, new DateTime(1899, 12, 30) gives Submit_Date NULL, while null
                    // input becomes DateTime.Now and is stored as that time.
                    if (submitDate.Year == 1899) {
                        command.AddParameter("submitDate", DBNull.Value, DbType.DateTime);
                    }
                    else {
                        command.AddParameter("submitDate", submitDate);
                    }
                    // Null text inputs become empty strings, so these columns receive "" rather
                    // than NULL.
                    command.AddParameter("responseType", responseType ?? "");
                    command.AddParameter("responseCode", responseCode ?? "");
                    // Every submission response resets Ready_To_Post to an empty string, whatever
                    // its previous value.
                    command.AddParameter("readyToPost", "");
                    command.AddParameter("authorizationCode", authorizationCode ?? "");
                    command.AddParameter("transactionReference", transactionReference ?? "");
                    // The enum name is stored in upper case, for example Ready becomes "READY",
                    // matching the form the other updates in this class write.
                    command.AddParameter("transactionStatus", status.ToString().ToUpper());
                    // Only whether unknownResponseType is null matters; its text is never used.
                    // With responseType "X" and message "Declined" the stored message becomes
                    // "Response Type: X Declined", and a null responseType gives "Response Type:
                    // NULL Declined".
                    if(unknownResponseType != null)
                    {
                        message = "Response Type: " + (responseType ?? "NULL") + " " + message;
                    }

                    command.AddParameter("transactionMessage", message ?? "");
                    // When the caller omits it, previousAchId is 1 and that value is written to
                    // Previous_ACH_Id.
                    command.AddParameter("previousAch", previousAchId);
                    command.AddParameter("achId", achId);
                    if (settledDate != null)
                    {
                        // DbType.Date sends only the calendar date of the settled value.
                        command.AddParameter("settledDate", (DateTime)settledDate, DbType.Date);
                    }

                    // Does not check how many rows changed, so an unknown achId still returns the
                    // None result below.
                    command.ExecuteVoid();
                }
                return new ProcessProblemItem(ProcessProblem.None, "");
            }
            catch (Exception ex)
            {
                // Failures are logged and returned as SubmitTransactionUpdateResponse with the
                // exception attached; nothing is rethrown.
                var e = string.Format(Resources.ProcessProblemSubmitTransactionsException, "<blank>", achId);
                _logger.Write(ex, e);
                return new ProcessProblemItem(ProcessProblem.SubmitTransactionUpdateResponse, e, ex);
            }
        }

        /// <summary>
        /// Update the M3 ACH Table prior to submitting the transaction.
        /// </summary>
        public ProcessProblemItem UpdateTransactionPreSubmission(int achId, DateTime holdDate)
        {
            try
            {
                int result;
                // Opens its own connection, so this claim commits immediately and cannot join a
                // caller's transaction.
                using (var cn = new SqlConnection(Db.ConnectionString))
                {
                    // The Submitted <> 'Y' condition claims a row only once: a second call for the
                    // same id changes 0 rows. Under SQL comparison rules a row whose Submitted is
                    // NULL is not matched either.
                    using (var cmd = new SqlCommand("UPDATE AR_ACH set Submitted = 'Y', Submit_Date = @submitDate, Trans_Status = @status, Hold_Date = @holdDate WHERE ACH_Id = @achId AND Submitted <> 'Y'", cn))
                    {
                        cmd.CommandType = CommandType.Text;
                        // A timeout of 0 lets the update wait without any time limit.
                        cmd.CommandTimeout = 0;
                        cmd.Parameters.AddWithValue("@submitDate", DateTime.Now);
                        // The row is marked ORPHANED while the submission is in flight. If no
                        // response is recorded afterward, it stays in that state until
                        // UpdateTransactionOnSubmissionResponse overwrites Trans_Status.
                        cmd.Parameters.AddWithValue("@status", TransactionStatus.Orphaned.ToString().ToUpper());
                        // Only the date part of holdDate is stored, so 14:30 on a given day is
                        // saved as midnight of that day.
                        cmd.Parameters.AddWithValue("@holdDate", holdDate.Date);
                        cmd.Parameters.AddWithValue("@achId", achId);
                        cn.Open();
                        result = cmd.ExecuteNonQuery();
                    }
                }

                // Exactly one changed row means this call made the claim. Zero rows, because the
                // row was already submitted or the id does not exist, is reported as
                // SubmitTransactionNonReadyStatus.
                if(result == 1)
                {
                    return new ProcessProblemItem(ProcessProblem.None, "");
                }

                return new ProcessProblemItem(ProcessProblem.SubmitTransactionNonReadyStatus, "");
            }
            catch (Exception ex)
            {
                var e = string.Format(Resources.ProcessProblemSubmitTransactionsException, "<blank>", achId);
                _logger.Write(ex, e);
                return new ProcessProblemItem(ProcessProblem.SubmitTransactionUpdatePreSubmission, e, ex);
            }
        }

        /// <summary>
        /// Update the M3 ACH Table Trans_Status 
        /// </summary>
        public ProcessProblemItem UpdateOrphanedTransaction(int achId)
        {
            try
            {
                int result;
                using (var cn = new SqlConnection(Db.ConnectionString))
                {
                    // Unlike the pre-submission update, this statement has no Submitted guard and
                    // does not touch Hold_Date. It re-marks any existing row as submitted and
                    // ORPHANED and restamps Submit_Date.
                    using (var cmd = new SqlCommand("UPDATE AR_ACH set Submitted = 'Y', Submit_Date = @submitDate, Trans_Status = @status WHERE ACH_Id = @achId", cn))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandTimeout = 0;
                        cmd.Parameters.AddWithValue("@submitDate", DateTime.Now);
                        cmd.Parameters.AddWithValue("@status", TransactionStatus.Orphaned.ToString().ToUpper());
                        cmd.Parameters.AddWithValue("@achId", achId);
                        cn.Open();
                        result = cmd.ExecuteNonQuery();
                    }
                }

                // Zero rows here can only mean no row has this achId, yet it is reported with the
                // same non-ready code as the pre-submission claim.
                if (result == 1)
                {
                    return new ProcessProblemItem(ProcessProblem.None, "");
                }

                return new ProcessProblemItem(ProcessProblem.SubmitTransactionNonReadyStatus, "");
            }
            catch (Exception ex)
            {
                // Shares its failure code with UpdateTransactionPreSubmission, so the returned
                // problem type alone does not show which of the two updates failed.
                var e = string.Format(Resources.ProcessProblemSubmitTransactionsException, "<blank>", achId);
                _logger.Write(ex, e);
                return new ProcessProblemItem(ProcessProblem.SubmitTransactionUpdatePreSubmission, e, ex);
            }
        }

        /// <summary>
        /// Update the appropriate M3 tables with the void status.
        /// </summary>
        public ProcessProblemItem UpdateTransactionOnVoid(int achId, DateTime voidDate, string userCode)
        {
            try
            {
                // One statement sets the voided state together with clearing the Posted and
                // Ready_To_Post flags, and stores the void date in SettledDate.
                using (var command = Db.CreateQuery(
                    "update AR_ACH set Trans_Status = @status, Response_Type = @responseType, Voided = 'Y', Posted = 'N', Ready_To_Post = 'N', Void_Reason = @reason, SettledDate = @settledDate where ACH_Id = @achId"))
                {
                    command.AddParameter("status", TransactionStatus.Voided.ToString().ToUpper());
                    command.AddParameter("responseType", TransactionResponseType.V.ToString());
                    // The void reason comes from a resource format string filled with the user
                    // code of whoever voided it.
                    command.AddParameter("reason", string.Format(Resources.VoidTransactionReason, userCode));
                    command.AddParameter("settledDate", voidDate);
                    command.AddParameter("achId", achId);
                    command.ExecuteVoid();
                }
            }
            catch (Exception ex)
            {
                // This failure is returned to the caller but not written to _logger.
                var e = string.Format(Resources.VoidTransactionException, achId);
                return new ProcessProblemItem(ProcessProblem.VoidTransactionUpdateStatus, e, ex);
            }

            // Success is returned whether or not a row matched achId.
            return new ProcessProblemItem(ProcessProblem.None, "");
        }
        #endregion

        #region ACH Invoice Utilization
        /// <summary>
        /// Collects the ACH Invoice relationships for calculating payments and balance due.
        /// </summary>
        public IList<AchInvoice> GetAchInvoices(int achId)
        {
            // No try/catch here, so database errors propagate to the caller instead of being
            // turned into a problem item.
            using (var command = Db.CreateQuery("SEFT_Get_ACH_Invoices", CommandType.StoredProcedure))
            {
                command.AddParameter("ach_id ", achId);
                using (var r = command.ExecuteReader())
                {
                    // The reader is disposed when this returns, so ReadAchInvoices has to consume
                    // all rows before it returns.
                    return AchInvoice.ReadAchInvoices(r);
                }
            }
        }

        /// <summary>
        /// Remove an ACH Invoice relationship.  This typically happens when there is a credit.
        /// </summary>
        public ProcessProblemItem DeleteAchInvoice(int achInvoiceId, int achId = 0)
        {
            // achId is used only to fill the error message. With the default of 0 the message
            // shows 0.
            try
            {
                // Runs on its own connection, outside any transaction the caller may hold.
                using (var cn = new SqlConnection(Db.ConnectionString))
                {
                    using (var cmd = new SqlCommand("dbo.ACH_Invoice_Del", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandTimeout = 0;

                        cmd.Parameters.AddWithValue("@ach_invoice_id", achInvoiceId);

                        cn.Open();
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs with an empty message and returns the same problem code and message format
                // as a void failure.
                _logger.Write(ex, "");
                var e = string.Format(Resources.VoidTransactionException, achId);
                return new ProcessProblemItem(ProcessProblem.VoidTransactionUpdateStatus, e, ex);
            }

            return new ProcessProblemItem(ProcessProblem.None, "");
        }
        #endregion

        #region Transaction API
        /// <summary>
        /// Returns TransactionStatus.None both when no row has this id and when the query throws,
        /// so callers cannot tell the two apart. A NULL Trans_Status is read as "N/A" before
        /// conversion.
        /// </summary>
        public TransactionStatus GetTransactionStatus(int achId)
        {
            try
            {
                using (var command = Db.CreateQuery("select Trans_Status from AR_ACH where ACH_Id = @achId"))
                {
                    command.AddParameter("achId", achId);
                    using (var r = command.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            return r.ReadString("Trans_Status", "N/A").ToTransactionStatus();
                        }
                        else
                        {
                            return TransactionStatus.None;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs under the branch-code problem name even though this is a status lookup.
                _logger.Write(ex, ProcessProblem.SubmitTransactionGetBranchCode.ToString());
                return TransactionStatus.None;
            }
        }

        /// <summary>
        /// Determines if transaction is in the correct Trans_Status for submitting, void, and transaction recall.
        /// </summary>
        public bool TransactionIsReadyStatus(int achId)
        {
            // False for every status other than Ready, including a missing row or a failed lookup,
            // so a read failure blocks submit, void and recall.
            return GetTransactionStatus(achId) == TransactionStatus.Ready;
        }
        #endregion

        #region Deposit Check Methods

        /// <summary>
        /// Inserts a deposit check and then links it to the ACH row. Returns the new
        /// Deposit_Check_Id, or 0 on any failure. Pass a transaction to make the insert and the
        /// link commit or roll back together.
        /// </summary>
        public int CreateDepositCheck(DepositCheck depositCheck, int achId, SqlTransaction transaction = null)
        {
            try
            {
                var result = 0;
                // The cast yields null when the factory's command is not a SqlCommand. The throw
                // below is caught by this method and returns 0.
                using (var cmd = Db.CreateCommand() as SqlCommand)
                {
                    if (cmd == null)
                    {
                        throw new SedonaEftException("The connection factory did not create the command.");
                    }

                    cmd.CommandText = "dbo.Deposit_Check_ADD";
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Attaching the caller's transaction enlists the command in it; without one,
                    // each statement commits on its own.
                    if (transaction != null) { cmd.Transaction = transaction; }
                    cmd.Parameters.AddWithValue("@deposit_batch_id", depositCheck.DepositBatchId);
                    cmd.Parameters.AddWithValue("@transaction_date", depositCheck.TransactionDate);
                    cmd.Parameters.AddWithValue("@payment_method_code", depositCheck.PaymentMethod);
                    // Maps the payee type to a one-letter code: Customer "C", Vendor "V", Employee
                    // "E", Other "O". Any other value throws, which the catch turns into a 0
                    // return.
                    switch (depositCheck.PayeeType)
                    {
                        case PayeeType.Customer:
                            cmd.Parameters.AddWithValue("@type_cveo", "C");
                            break;
                        case PayeeType.Vendor:
                            cmd.Parameters.AddWithValue("@type_cveo", "V");
                            break;
                        case PayeeType.Employee:
                            cmd.Parameters.AddWithValue("@type_cveo", "E");
                            break;
                        case PayeeType.Other:
                            cmd.Parameters.AddWithValue("@type_cveo", "O");
                            break;
                        default:
                            throw new SedonaEftException("Usage: The Payee Type was not recognizable.");
                    }
                    cmd.Parameters.AddWithValue("@customer_number", depositCheck.CustomerNumber);
                    cmd.Parameters.AddWithValue("@vendor_code", depositCheck.VendorCode);
                    cmd.Parameters.AddWithValue("@employee_code", depositCheck.EmployeeCode);
                    cmd.Parameters.AddWithValue("@other", depositCheck.Other);
                    cmd.Parameters.AddWithValue("@check_number", depositCheck.CheckNumber);
                    cmd.Parameters.AddWithValue("@check_date", depositCheck.CheckDate);
                    cmd.Parameters.AddWithValue("@amount", depositCheck.Amount);
                    cmd.Parameters.AddWithValue("@memo", depositCheck.Memo);
                    cmd.Parameters.AddWithValue("@branch_code", depositCheck.BranchCode);
                    cmd.Parameters.AddWithValue("@has_image", depositCheck.HasImage);

                    // The stored procedure reports the new check id through this output parameter.
                    // Its value can only be read after ExecuteNonQuery has run.
                    var sqlParameter = new SqlParameter("@deposit_check_id", SqlDbType.Int) {Direction = ParameterDirection.Output};
                    cmd.Parameters.Add(sqlParameter);
                    cmd.ExecuteNonQuery();
                    // Writes the new id back into the caller's object as well as returning it, so
                    // the same instance can be used for later detail rows.
                    depositCheck.Id = Convert.ToInt32(sqlParameter.Value);
                    result = Convert.ToInt32(sqlParameter.Value);
                }

                using (var cmd = Db.CreateCommand() as SqlCommand)
                {
                    if (cmd == null)
                    {
                        throw new SedonaEftException("The connection factory did not create the command.");
                    }

                    // Second statement: stores achId on the newly created check, which is how
                    // GetDepositCheck finds it again.
                    cmd.CommandText = "update AR_Deposit_Check set Ach_Id = @achId where Deposit_Check_Id = @depositCheckId";
                    cmd.CommandType = CommandType.Text;
                    if (transaction != null) { cmd.Transaction = transaction; }
                    cmd.Parameters.AddWithValue("@achId", achId);
                    cmd.Parameters.AddWithValue("@depositCheckId", result);
                    cmd.ExecuteNonQuery();
                }
                return result;
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
                // After logging, tries to email the error and then returns 0 as the failure
                // signal.
                SedonaEftExceptions.TryEmailError(ex);
                return 0;
            }
        }

        /// <summary>
        /// Returns the first deposit check linked to achId. No match gives an empty DepositCheck,
        /// and an exception gives null, so callers can tell the two apart.
        /// </summary>
        public DepositCheck GetDepositCheck(int achId, SqlTransaction transaction = null)
        {
            try
            {
                using (var cmd = Db.CreateCommand() as SqlCommand)
                {
                    if (cmd == null)
                    {
                        throw new SedonaEftException("The connection factory did not create the command.");
                    }

                    // Inner joins mean a check whose payment method, customer or branch row is
                    // missing is not found at all.
                    cmd.CommandText = "select c.Deposit_Check_Id, pm.Payment_Method_Code, cust.Customer_Number, c.Amount, b.Branch_Code, c.Type_CVEO, c.Deposit_Batch_Id, c.Transaction_Date, c.Check_Date, c.Memo, c.Other, c.Has_Image from AR_Deposit_Check c join AR_Payment_Method pm on pm.Payment_Method_Id = c.Payment_Method_Id join AR_Customer cust on cust.Customer_Id = c.Customer_Id join AR_Branch b on b.Branch_Id = c.Branch_Id where c.ACH_Id = @achId";
                    cmd.CommandType = CommandType.Text;
                    if (transaction != null) { cmd.Transaction = transaction; }
                    cmd.Parameters.AddWithValue("@achId", achId);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            // Vendor and employee codes are always blank and CheckNumber is always
                            // the fixed text "ACH Processing". A NULL Type_CVEO is read as "O"
                            // before conversion to a payee type.
                            return new DepositCheck()
                            {
                                Id = r.ReadInt("Deposit_Check_Id") ?? default(int),
                                TransactionDate = r.ReadDate("Transaction_Date") ?? DateTime.MinValue,
                                DepositBatchId = r.ReadInt("Deposit_Batch_Id") ?? default(int),
                                PaymentMethod = r.ReadString("Payment_Method_Code", ""),
                                CustomerNumber = r.ReadString("Customer_Number"),
                                VendorCode = "",
                                EmployeeCode = "",
                                Other = r.ReadString("Other", ""),
                                CheckNumber = "ACH Processing",
                                CheckDate = r.ReadDate("Check_Date") ?? DateTime.MinValue,
                                Amount = r.ReadDecimal("Amount") ?? default(decimal),
                                BranchCode = r.ReadString("Branch_Code", ""),
                                PayeeType = r.ReadString("Type_CVEO", "O").ToPayeeType(),
                                Memo = r.ReadString("Memo", ""),
                                HasImage = r.ReadString("Has_Image", "N"),
                            };
                        }
                        return new DepositCheck();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
                SedonaEftExceptions.TryEmailError(ex);
                // null signals a failed read, unlike the empty object returned when no row
                // matched.
                return null;
            }
        }

        /// <summary>
        /// Unpacks the detail object and turns its DetailType into the type code string through
        /// ToDetailChar, then delegates to the overload below.
        /// </summary>
        public int CreateDepositCheckDetail(DepositCheckDetail detail, SqlTransaction transaction = null)
        {
            return CreateDepositCheckDetail(detail.DepositBatchId, detail.DepositCheckId, detail.DetailType.ToDetailChar(), detail.UnappliedCashId,
                detail.AdvancedDepositId, detail.InvoiceNumber, detail.AccountCode, detail.Amount, detail.CategoryCode, transaction);
        }

        /// <summary>
        /// Inserts one detail line under a deposit check and returns the new detail id from the
        /// output parameter, or 0 on failure.
        /// </summary>
        public int CreateDepositCheckDetail(int depositBatchId, int depositCheckId, string typeUAIM, int unappliedCashId, int advanceDepositId, int invoiceNumber, string incomeAccountCode, decimal amount, string categoryCode,
            SqlTransaction transaction = null)
        {
            try
            {
                using (var cmd = Db.CreateCommand() as SqlCommand)
                {
                    if (cmd == null)
                    {
                        throw new SedonaEftException("The connection factory did not create the command.");
                    }

                    cmd.CommandText = "dbo.Deposit_Check_Detail_ADD";
                    cmd.CommandType = CommandType.StoredProcedure;
                    if (transaction != null) { cmd.Transaction = transaction; }
                    cmd.Parameters.AddWithValue("@deposit_batch_id", depositBatchId);
                    cmd.Parameters.AddWithValue("@deposit_check_id", depositCheckId);
                    cmd.Parameters.AddWithValue("@type_uaim", typeUAIM);
                    cmd.Parameters.AddWithValue("@unapplied_cash_id", unappliedCashId);
                    cmd.Parameters.AddWithValue("@advance_deposit_id", advanceDepositId);
                    cmd.Parameters.AddWithValue("@invoice_number", invoiceNumber);
                    cmd.Parameters.AddWithValue("@income_account_code", incomeAccountCode);
                    cmd.Parameters.AddWithValue("@amount", amount);
                    cmd.Parameters.AddWithValue("@category_code", categoryCode);

                    var sqlParameter = new SqlParameter("@check_detail_id", SqlDbType.Int) { Direction = ParameterDirection.Output };
                    cmd.Parameters.Add(sqlParameter);
                    cmd.ExecuteNonQuery();
                    // The output value is read only after execution; the stored procedure has set
                    // it by then.
                    return Convert.ToInt32(sqlParameter.Value);
                }
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
                SedonaEftExceptions.TryEmailError(ex);
                return 0;
            }
        }

        /// <summary>
        /// Reads every detail line of a deposit check. No rows gives an empty list, while an
        /// exception gives null and discards any rows already read.
        /// </summary>
        public List<DepositCheckDetail> GetDepositCheckDetailRecords(int depositCheckId, SqlTransaction transaction = null)
        {
            var result = new List<DepositCheckDetail>();

            try
            {
                using (var cmd = Db.CreateCommand() as SqlCommand)
                {
                    if (cmd == null)
                    {
                        throw new SedonaEftException("The connection factory did not create the command.");
                    }

                    // Inner joins to invoice, ACH, GL account and category mean a detail line
                    // missing any of these links is left out of the result.
                    cmd.CommandText = "select cd.Deposit_Check_Detail_Id, cd.Deposit_Check_Id, cd.Deposit_Batch_Id, cd.Amount, cd.Type_UAIM, cd.Unapplied_Cash_Id, cd.Advance_Deposit_Id, cd.Invoice_Id, i.Invoice_Number, gla.Account_Code, cat.Category_Code from AR_Deposit_Check_Detail cd join AR_Deposit_Check c on c.Deposit_Check_Id = cd.Deposit_Check_Id join AR_Invoice i on i.Invoice_Id = cd.Invoice_Id join AR_ACH ach on ach.ACH_Id = c.ACH_Id join GL_Account gla on gla.Account_Id = cd.Misc_Inc_Account_Id join AR_Category cat on cat.Category_Id = cd.Category_Id where cd.Deposit_Check_Id = @depositCheckId";
                    cmd.CommandType = CommandType.Text;
                    if (transaction != null) { cmd.Transaction = transaction; }
                    cmd.Parameters.AddWithValue("@depositCheckId", depositCheckId);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            result.Add(new DepositCheckDetail()
                            {
                                Id = r.ReadInt("Deposit_Check_Detail_Id") ?? default(int),
                                DepositCheckId = r.ReadInt("Deposit_Check_Id") ?? default(int),
                                DepositBatchId = r.ReadInt("Deposit_Batch_Id") ?? default(int),
                                Amount = r.ReadDecimal("Amount") ?? default(decimal),
                                DetailType = r.ReadString("Type_UAIM").ToDetailType(),
                                UnappliedCashId = r.ReadInt("Unapplied_Cash_Id") ?? 1,
                                AdvancedDepositId = r.ReadInt("Advance_Deposit_Id") ?? 1,
                                InvoiceId = r.ReadInt("Invoice_Id") ?? 1,
                                InvoiceNumber = r.ReadInt("Invoice_Number") ?? default(int),
                                AccountCode = r.ReadString("Account_Code", "N/A"),
                                CategoryCode = r.ReadString("Category_Code", "N/A"),
                            });
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
                SedonaEftExceptions.TryEmailError(ex);
                return null;
            }
        }

        /// <summary>
        /// Looks a batch up by its Description text rather than by id, and reads only the first
        /// matching row. No match gives an empty DepositBatch, and an exception gives null.
        /// </summary>
        public DepositBatch GetDepositBatch(string batchCode)
        {
            try
            {
                using (var command = Db.CreateQuery("select Deposit_Batch_Id, Description, Date, Tape_Total, Entered_Amount, Memo, Ready_To_Deposit, Created_By from AR_Deposit_Batch where Description = @batchCode"))
                {
                    command.AddParameter("@batchCode", batchCode);
                    using (var r = command.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            return new DepositBatch()
                            {
                                DepositBatchId = r.ReadInt("Deposit_Batch_Id") ?? default(int),
                                Description = r.ReadString("Description", ""),
                                Date = r.ReadDate("Date") ?? PaymentProcessingConstants.NullDate,
                                TapeTotal = r.ReadDecimal("Tape_Total") ?? default(decimal),
                                EnteredAmount = r.ReadDecimal("Entered_Amount") ?? default(decimal),
                                Memo = r.ReadString("Memo", ""),
                                ReadyToDeposit = r.ReadString("Ready_To_Deposit", "N"),
                                CreatedBy = r.ReadString("Created_By", ""),
                            };
                        }
                        return new DepositBatch();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
                SedonaEftExceptions.TryEmailError(ex);
                return null;
            }
        }

        public bool UpdateDepositBatchTotals(int depositBatchId, decimal tapeTotal, decimal enteredAmount)
        {
            // Adds the amounts to the stored totals instead of replacing them. Tape_Total 100 with
            // tapeTotal 25 becomes 125; a negative value subtracts, and calling twice adds twice.
            // The addition runs inside the database in a single statement.
            var sql = "update AR_Deposit_Batch set Tape_Total = Tape_Total + @tapeTotal, Entered_Amount = Entered_Amount + @enteredAmount where Deposit_Batch_Id = @depositBatchId";
            try
            {
                using (var command = Db.CreateQuery(sql))
                {
                    command.AddParameter("tapeTotal", tapeTotal, DbType.Decimal);
                    command.AddParameter("enteredAmount", enteredAmount, DbType.Decimal);
                    command.AddParameter("depositBatchId", depositBatchId);
                    command.ExecuteVoid();
                    // True means the statement ran, not that a batch row matched the id.
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
                SedonaEftExceptions.TryEmailError(ex);
                return false;
            }
        }

        /// <summary>
        /// Moves amount from Payment to Net_Due. With Payment 200, Net_Due 50 and amount 30 the row
        /// becomes Payment 170, Net_Due 80, so the two columns change by equal and opposite
        /// amounts. A negative amount moves money the other way.
        /// </summary>
        public bool AdjustInvoicePaymentAndNetDue(int invoiceId, decimal amount, SqlTransaction transaction = null)
        {
            var sql = "update AR_Invoice set Payment = Payment - @amount" +
                       ", Net_Due = Net_Due + @amount where Invoice_Id = @invoiceId";

            try
            {
                using (var cmd = Db.CreateCommand() as SqlCommand)
                {
                    if (cmd == null)
                    {
                        throw new SedonaEftException("The connection factory did not create the command.");
                    }

                    cmd.CommandText = sql;
                    cmd.CommandType = CommandType.Text;
                    if (transaction != null) { cmd.Transaction = transaction; }
                    cmd.Parameters.AddWithValue("@amount", amount);
                    cmd.Parameters.AddWithValue("@invoiceId", invoiceId);
                    cmd.ExecuteNonQuery();
                }
                // Returns true even when no invoice has this id, since the affected row count is
                // not checked.
                return true;
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
                SedonaEftExceptions.TryEmailError(ex);
                return false;
            }
        }

        /// <summary>
        /// Reads one unapplied cash or advance deposit record by id. It returns null when no row
        /// matches or when the read fails.
        /// </summary>
        public PaymentApplication GetPaymentApplication(DetailType type, int id, SqlTransaction transaction = null)
        {
            var tableName = "";
            var idColName = "";
            var isAdvancedDeposit = false;
            // This switch runs before the try block, so a call with Invoice or Miscellaneous
            // throws to the caller instead of returning null.
            switch (type)
            {
                case DetailType.AdvancedDeposit:
                    tableName = "AR_Advance_Deposit";
                    idColName = "Advance_Deposit_Id";
                    isAdvancedDeposit = true;
                    break;
                case DetailType.UnappliedCash:
                    tableName = "AR_Unapplied_Cash";
                    idColName = "Unapplied_Cash_Id";
                    break;
                case DetailType.Invoice:
                case DetailType.Miscellaneous:
                default:
                    throw new SedonaEftException($"Usage: Don't call method for {type}");
            }

            if (tableName.IsNullOrEmpty())
            {
                return null;
            }

            // Only the fixed table and column names chosen by the switch are concatenated; the id
            // goes in as a parameter. For unapplied cash the text is "select Unapplied_Cash_Id,
            // ... Used_Date from AR_Unapplied_Cash where Unapplied_Cash_Id = @id".
            var sql = "select " + idColName + ", Deposit_Check_Id, Customer_Id, Deposit_Date, Amount, Used_Amount, Branch_Id, Used_Date";
            // The single space in the else branch keeps "from" separated from Used_Date when
            // Job_Number is not selected.
            sql = sql + (isAdvancedDeposit ? ", Job_Number " : " ");
            sql = sql +  "from " + tableName + " where " + idColName + " = @id";

            try
            {
                using (var cmd = Db.CreateCommand() as SqlCommand)
                {
                    if (cmd == null)
                    {
                        throw new SedonaEftException("The connection factory did not create the command.");
                    }

                    cmd.CommandText = sql;
                    cmd.CommandType = CommandType.Text;
                    if (transaction != null) { cmd.Transaction = transaction; }
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            var paymentApplication = new PaymentApplication() { DetailType = type };
                            paymentApplication.Id = r.ReadInt(idColName) ?? default(int);
                            paymentApplication.CustomerId = r.ReadInt("Customer_Id") ?? default(int);
                            paymentApplication.DepositDate = r.ReadDate("Deposit_Date") ?? DateTime.MinValue;
                            // Only advance deposits have a job number. Unapplied cash, and an
                            // advance deposit with a NULL job number, both get "0".
                            paymentApplication.JobNumber = isAdvancedDeposit ? r.ReadString("Job_Number", "0") : "0";
                            paymentApplication.Amount = r.ReadDecimal("Amount") ?? default(decimal);
                            paymentApplication.UsedAmount = r.ReadDecimal("Used_Amount") ?? default(decimal);
                            paymentApplication.BranchId = r.ReadInt("Branch_Id") ?? default(int);
                            paymentApplication.UsedDate = r.ReadDate("Used_Date") ?? DateTime.MinValue;
                            return paymentApplication;
                        }
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
                SedonaEftExceptions.TryEmailError(ex);
                return null;
            }
        }

        /// <summary>
        /// Sets a record's Amount to 0 both in the passed object and in its table. A null object,
        /// or an Invoice or Miscellaneous type, throws inside the try and so returns false.
        /// </summary>
        public bool ZeroPaymentApplication(PaymentApplication paymentApplication, SqlTransaction transaction = null)
        {
            try
            {
                if (paymentApplication == null)
                {
                    throw new SedonaEftException("Usage: Passed PaymentApplication object is null.");
                }

                var tableName = "";
                var idColName = "";
                switch (paymentApplication.DetailType)
                {
                    case DetailType.AdvancedDeposit:
                        tableName = "AR_Advance_Deposit";
                        idColName = "Advance_Deposit_Id";
                        break;
                    case DetailType.UnappliedCash:
                        tableName = "AR_Unapplied_Cash";
                        idColName = "Unapplied_Cash_Id";
                        break;
                    case DetailType.Invoice:
                    case DetailType.Miscellaneous:
                    default:
                        throw new SedonaEftException($"Usage: Don't call method for {paymentApplication.DetailType}");
                }

                // The in-memory Amount is cleared before the update runs, so after a failed update
                // the object shows 0 while the table keeps its old amount.
                paymentApplication.Amount = 0;
                var sql = $"update {tableName} set Amount = 0 where {idColName} = @id";

                // Uses the provider-neutral command without a SqlCommand cast and leaves
                // CommandType at its default of text. The transaction must still be one created on
                // the factory's connection.
                using (var cmd = Db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    if (transaction != null) { cmd.Transaction = transaction; }
                    var idParameter = cmd.CreateParameter();
                    idParameter.ParameterName = "@id";
                    idParameter.Value = paymentApplication.Id;
                    cmd.Parameters.Add(idParameter);
                    cmd.ExecuteNonQuery();
                    // Returns true whether or not a row matched the id.
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
                SedonaEftExceptions.TryEmailError(ex);
                return false;
            }
        }

        /// <summary>
        /// Creates an unapplied cash record for the deposit check with Used_Amount 0 and returns
        /// its new id, or 0 on failure. The transaction argument must be passed but may be null.
        /// </summary>
        public int CreateUnappliedCash(int depositCheckId, string customerNumber, DateTime depositDate, decimal amount, SqlTransaction transaction)
        {

            try
            {
                using (var cmd = Db.CreateCommand() as SqlCommand)
                {
                    if (cmd == null)
                    {
                        throw new SedonaEftException("The connection factory did not create the command.");
                    }

                    cmd.CommandText = "dbo.Unapplied_Cash_ADD";
                    cmd.CommandType = CommandType.StoredProcedure;
                    if (transaction != null) { cmd.Transaction = transaction; }
                    cmd.Parameters.AddWithValue("@deposit_check_id", depositCheckId);
                    cmd.Parameters.AddWithValue("@customer_number", customerNumber);
                    cmd.Parameters.AddWithValue("@deposit_date", depositDate);
                    cmd.Parameters.AddWithValue("@amount", amount);
                    cmd.Parameters.AddWithValue("@used_amount", 0);

                    var sqlParameter = new SqlParameter("@unapplied_cash_id", SqlDbType.Int) { Direction = ParameterDirection.Output };
                    cmd.Parameters.Add(sqlParameter);
                    cmd.ExecuteNonQuery();
                    return Convert.ToInt32(sqlParameter.Value);
                }
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
                SedonaEftExceptions.TryEmailError(ex);
                return 0;
            }
        }

        /// <summary>
        /// Same as CreateUnappliedCash but for advance deposits, which also carry a job number. It
        /// returns the new id or 0.
        /// </summary>
        public int CreateAdvanceDeposit(int depositCheckId, string customerNumber, DateTime depositDate, string jobNumber, decimal amount, SqlTransaction transaction)
        {

            try
            {
                using (var cmd = Db.CreateCommand() as SqlCommand)
                {
                    if (cmd == null)
                    {
                        throw new SedonaEftException("The connection factory did not create the command.");
                    }

                    cmd.CommandText = "dbo.Advance_Deposit_ADD";
                    cmd.CommandType = CommandType.StoredProcedure;
                    if (transaction != null) { cmd.Transaction = transaction; }
                    cmd.Parameters.AddWithValue("@deposit_check_id", depositCheckId);
                    cmd.Parameters.AddWithValue("@customer_number", customerNumber);
                    cmd.Parameters.AddWithValue("@deposit_date", depositDate);
                    cmd.Parameters.AddWithValue("@job_number", jobNumber);
                    cmd.Parameters.AddWithValue("@amount", amount);
                    cmd.Parameters.AddWithValue("@used_amount", 0);

                    var sqlParameter = new SqlParameter("@advance_deposit_id", SqlDbType.Int) {Direction = ParameterDirection.Output};
                    cmd.Parameters.Add(sqlParameter);
                    cmd.ExecuteNonQuery();
                    return Convert.ToInt32(sqlParameter.Value);
                }
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
                SedonaEftExceptions.TryEmailError(ex);
                return 0;
            }
        }
        #endregion

        #region Tools
        /// <summary>
        /// Sets the pending-EFT flag to "Y" or "N" on the invoice matched by invoice number, not
        /// invoice id.
        /// </summary>
        public ProcessProblemItem UpdateHasPendingEft(int invoiceNumber, bool hasPending)
        {
            try
            {
                using (var command = Db.CreateQuery(
                    "update AR_Invoice set Has_Pending_EFT = @hasPending where Invoice_Number = @invoiceNumber"))
                {
                    command.AddParameter("hasPending", hasPending ? "Y" : "N");
                    command.AddParameter("invoiceNumber", invoiceNumber);
                    command.ExecuteVoid();
                }
                return new ProcessProblemItem(ProcessProblem.None, "");
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
                var e = string.Format(Resources.ProcessProblemUpdatePendingEft, invoiceNumber, hasPending);
                return new ProcessProblemItem(ProcessProblem.UpdatePendingEft, e, ex);
            }
        }

        /// <summary>
        /// Updates every invoice linked to this ACH through AR_ACH_Invoice, so one call can change
        /// several invoices. The default of false clears the flag.
        /// </summary>
        public ProcessProblemItem UpdateHasPendingEftByAchId(int achId, bool hasPending = false)
        {
            try
            {
                using (var command = Db.CreateQuery(
                    "update i set i.Has_Pending_EFT = @hasPending from AR_Invoice i join AR_ACH_Invoice achi on achi.Invoice_Id = i.Invoice_Id join AR_ACH ach on ach.ACH_Id = achi.ACH_Id where ach.ACH_Id = @achId"))
                {
                    var value = hasPending ? "Y" : "N";
                    command.AddParameter("hasPending", value);
                    command.AddParameter("achId", achId);
                    command.ExecuteVoid();
                    return new ProcessProblemItem(ProcessProblem.None, "");
                }
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
                // The failure message is built from the same resource format as
                // UpdateHasPendingEft, with achId in the first slot.
                var e = string.Format(Resources.ProcessProblemUpdatePendingEft, achId, hasPending);
                return new ProcessProblemItem(ProcessProblem.UpdatePendingEft, e, ex);
            }
        }

        /// <summary>
        /// Returns the customer's branch code. A missing customer, a NULL branch code and a failed
        /// query all give "N/A".
        /// </summary>
        public string GetBranchCode(string customerNumber)
        {
            try
            {
                using (var command = Db.CreateQuery("select Branch_Code from AR_Branch b join AR_Customer c on c.Branch_Id = b.Branch_Id where c.Customer_Number = @customerNumber"))
                {
                    command.AddParameter("@customerNumber", customerNumber);
                    using (var r = command.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            return r.ReadString("Branch_Code", "N/A");
                        }
                        return "N/A";
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Write(ex, ProcessProblem.SubmitTransactionGetBranchCode.ToString());
                return "N/A";
            }
        }

        /// <summary>
        /// Tries to acquire a lock row through a stored procedure. The outcome is written back into
        /// parameters: LockTableId, where 0 means no lock, and ErrMsg. ReleaseLock later reads that
        /// id, so the same parameters object must be passed to both.
        /// </summary>
        public ProcessProblemItem LockTableRecord(LockTableParameters parameters)
        {

            try
            {
                using (var cmd = Db.CreateQuery("SEFT_LockTable_Acquire", CommandType.StoredProcedure))
                {
                    cmd.AddParameter("tableName", parameters.TableName);
                    cmd.AddParameter("code", parameters.Code);
                    cmd.AddParameter("userCode", parameters.UserCode);
                    cmd.AddParameter("lockTime", DateTime.Now);
                    cmd.AddParameter("form", parameters.Form);
                    cmd.AddParameter("description", parameters.Description);
                    cmd.AddParameter("tableOrProc", parameters.TableOrProcedure);
                    cmd.AddParameter("applicationId", parameters.ApplicationId);
                    // Output parameters: the new lock id, and an error message of unlimited length
                    // (size -1).
                    var paramLockTableId = new SqlParameter("lockTableId", SqlDbType.Int, 4) { Direction = ParameterDirection.Output };
                    cmd.Parameters.Add(paramLockTableId);
                    var paramErrMsg = new SqlParameter("errMsg", SqlDbType.NVarChar, -1) { Direction = ParameterDirection.Output };
                    cmd.Parameters.Add(paramErrMsg);

                    cmd.ExecuteVoid();

                    // Unboxing throws if the procedure returns NULL for the id. The catch then
                    // reports a lock exception and LockTableId keeps its earlier value.
                    parameters.LockTableId = (int)paramLockTableId.Value;
                    // A NULL error message becomes an empty string, because DBNull converts to ""
                    // with ToString.
                    parameters.ErrMsg = paramErrMsg.Value.ToString();

                    // A lock id of 0 means another holder or a rule refused the lock. The result
                    // names the table, the code and the procedure's message.
                    return parameters.LockTableId == 0
                        ? new ProcessProblemItem(ProcessProblem.GeneralLockAcquisitionFailed,
                            $"(LockTableRecord) Table: {parameters.TableName}, Code: {parameters.Code}, ErrMsg: {paramErrMsg.Value}")
                        : new ProcessProblemItem(ProcessProblem.None, "");
                }
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
                // Keeps the text of the exception and all inner exceptions in ErrMsg for the
                // caller to show or log.
                parameters.ErrMsg = ServiceLogHelper.AllExceptionMessages(ex);
                return new ProcessProblemItem(ProcessProblem.GeneralLockAcquisitionException, "(LockTableRecord) Table: " + parameters.TableName 
                    + ", Code: " + parameters.Code, ex);
            }
        }

        /// <summary>
        /// Releases only when the parameters report a lock as acquired, so calling it after a
        /// failed LockTableRecord does nothing.
        /// </summary>
        public void ReleaseLock(LockTableParameters parameters)
        {
            if (parameters.LockAcquired())
            {
                ReleaseLock(parameters.LockTableId);
            }
        }

        /// <summary>
        /// Runs the release stored procedure. Any exception is logged and swallowed, so a failed
        /// release never reaches the caller.
        /// </summary>
        private void ReleaseLock(int lockTableId)
        {
            try
            {
                using (var cmd = Db.CreateQuery("LockTable_Release", CommandType.StoredProcedure))
                {
                    cmd.AddParameter("lockTableId", lockTableId);
                    cmd.ExecuteVoid();
                }
            }
            catch (Exception ex)
            {
                _logger.Write("Exception in ReleaseLock:", false);
                _logger.Write(ex, "");
            }
        }

        /// <summary>
        /// Returns up to the three most recent ACH entries for a customer, newest first by
        /// Entered_Date, as display-ready line items.
        /// </summary>
        public List<PaymentLineItem> GetPaymentLineItems(string customerNumber)
        {
            var result = new List<PaymentLineItem>();
            try
            {

                // Inner joins leave out ACH rows without a matching invoice, GL account or
                // customer, so fewer than three items can come back even when more ACH rows exist.
                using (var command = Db.CreateQuery("select top 3 ach.Entered_Date, ach.Submit_Date, ach.Description, ach.Credit_Card, ach.Type_UAIM, ach.Amount, ach.Trans_Status, ach.Card_Type, i.Invoice_Number, gla.Account_Code, ach.JobNumber, ach.Last_Four_Digits from AR_ACH ach join AR_Invoice i on i.Invoice_Id = ach.Invoice_Id join GL_Account gla on gla.Account_Id = ach.Misc_Account_Id join AR_Customer c on c.Customer_Id = ach.Customer_Id where c.Customer_Number = @customerNumber order by Entered_Date desc"))
                {
                    command.AddParameter("@customerNumber", customerNumber);
                    using (var r = command.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Amount is formatted as currency in the current culture. The helper
                            // methods read columns from the current row, so they must run while
                            // the reader is still positioned on it.
                            result.Add(new PaymentLineItem()
                            {
                                Amount = string.Format("{0:C}", r.ReadDecimal("Amount") ?? decimal.Zero),
                                Description = r.ReadString("Description"),
                                Method = _GetMethodString(r),
                                Status = _GetStatusString(r),
                                EnteredDate = r.ReadDate("Entered_Date") ?? DateTime.MinValue,
                                SubmitDate = _GetSubmitDateString(r),
                                Type = _GetTypeString(r),
                                TypeUaim = r.ReadString("Type_UAIM", ""),
                                InvoiceNumber = r.ReadInt("Invoice_Number") ?? default(int),
                                JobNumber = r.ReadString("JobNumber", ""),
                            });
                        }
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the rows collected so far are still returned, not null, so a
                // partial list is possible.
                _logger.Write(ex, ProcessProblem.SubmitTransactionGetBranchCode.ToString());
            }
            return result;
        }

        /// <summary>
        /// Returns Used_Amount of the unapplied cash or advance deposit tied to an ACH through its
        /// deposit check. It returns -1 when no row matches or the query fails, and 0 when
        /// Used_Amount is NULL.
        /// </summary>
        public decimal GetUsedAmountOfUnappliedCashOrAdvanceDeposit(int achId, string typeUaim)
        {
            var result = (decimal)-1;
            var sql = "";
            // Only "U" selects unapplied cash. Every other value, including null, "I" or "M", runs
            // the advance-deposit query.
            if (typeUaim == "U")
            {
                // Unapplied Cash
                sql = "select ach.Deposit_Check_Id, ach.Customer_Id, ach.Type_UAIM, x.Used_Amount from AR_ACH ach join AR_Deposit_Check dc on dc.Deposit_Check_Id = ach.Deposit_Check_Id join AR_Deposit_Check_Detail dcd on dcd.Deposit_Check_Id = dc.Deposit_Check_Id join AR_Unapplied_Cash x on x.Unapplied_Cash_Id = dcd.Unapplied_Cash_Id where ach.Ach_Id = @achId";
            }
            else
            {
                // Advance Deposit
                sql = "select ach.Deposit_Check_Id, ach.Customer_Id, ach.Type_UAIM, x.Used_Amount from AR_ACH ach join AR_Deposit_Check dc on dc.Deposit_Check_Id = ach.Deposit_Check_Id join AR_Deposit_Check_Detail dcd on dcd.Deposit_Check_Id = dc.Deposit_Check_Id join AR_Advance_Deposit x on x.Advance_Deposit_Id = dcd.Advance_Deposit_Id where ach.Ach_Id = @achId";
            }

            try
            {
                using (var query = Db.CreateQuery(sql))
                {
                    query.AddParameter("@achId", achId);
                    using (var r = query.ExecuteReader())
                    {
                        // Only the first matching row is read, even if the check has several
                        // detail lines.
                        if (r.Read())
                        {
                            result = r.ReadDecimal("Used_Amount") ?? default(decimal);
                        }
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Write(ex, ProcessProblem.SubmitTransactionGetBranchCode.ToString());
                return result;
            }
        }

        #region Private Members
        /// <summary>
        /// Display text for Trans_Status: NULL or empty gives "", and "previouslyfunded" in any
        /// letter case is shortened to "PREV FUNDED". Every other status is returned as stored.
        /// </summary>
        private string _GetStatusString(IDataReader r)
        {
            var s = r.ReadString("Trans_Status", "");
            if (s.IsNullOrEmpty())
            {
                return "";
            }
            if (s.Equals("previouslyfunded", StringComparison.CurrentCultureIgnoreCase))
            {
                return "PREV FUNDED";
            }
            return s;
        }

        /// <summary>
        /// Joins card type and last four digits with one space, for example "VISA" and "1234" give
        /// "VISA 1234". When both are empty the result is a single space.
        /// </summary>
        private string _GetMethodString(IDataReader r)
        {
            var type = r.ReadString("Card_Type", "");
            var digits = r.ReadString("Last_Four_Digits", "");
            return type + ' ' + digits;
        }

        /// <summary>
        /// A NULL submit date becomes DateTime.MinValue and so falls under the cutoff. Dates after
        /// 1900-01-01 use the short date pattern of the current culture.
        /// </summary>
        private string _GetSubmitDateString(IDataReader r)
        {
            var date = r.ReadDate("Submit_Date") ?? DateTime.MinValue;
            return date <= InvalidDate ? "" : date.ToString("d");
        }

        /// <summary>
        /// True only when the accounting period containing the date has status "O" or "R". No
        /// matching period, a NULL status (read as "C"), any other status, or an exception all give
        /// false.
        /// </summary>
        public bool IsAccountingPeriodOpen(DateTime date)
        {
            try
            {
                using (var cmd = Db.CreateQuery("select Status from GL_Accounting_Period where Start_Date <= @d and End_Date >= @d"))
                {
                    // The time part is dropped and both bounds are inclusive, so a period whose
                    // End_Date is that day at midnight still matches a timestamp later that day.
                    cmd.AddParameter("@d", date.Date);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            var status = r.ReadString("Status", "C");
                            return (status == "O" || status == "R");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures here are emailed but not written to _logger, and the method falls
                // through to false.
                SedonaEftExceptions.TryEmailError(ex);
            }

            return false;
        }

        /// <summary>
        /// Turns the Type_UAIM code into a label: "U" gives "Unapplied Cash"; "A" gives "Job 42" or
        /// "Advance Deposit" without a job; "I" gives "Invoice 1001" or "Invoice"; "M" gives "Misc
        /// GL: " plus the account code, or "Misc GL". Any other code gives "".
        /// </summary>
        private string _GetTypeString(IDataReader r)
        {
            var typeUaim = r.ReadString("Type_UAIM", "");
            if (typeUaim.IsNullOrEmpty())
            {
                return "";
            }

            switch (typeUaim)
            {
                case "U":
                    return "Unapplied Cash";
                case "A":
                    var job = r.ReadString("JobNumber", "");
                    if (!job.IsNullOrEmpty())
                    {
                        return "Job " + job;
                    }
                    // Breaking out of the switch sends "A" and "M" without detail to the fallback
                    // label below.
                    break;
                case "I":
                    var invoice = r.ReadString("Invoice_Number", "");
                    if (!invoice.IsNullOrEmpty())
                    {
                        return "Invoice " + invoice;
                    }
                    return "Invoice";
                case "M":
                    var fullAccount = r.ReadString("Account_Code", "");
                    if (!fullAccount.IsNullOrEmpty())
                    {
                        return "Misc GL: " + fullAccount;
                    }
                    break;
                default:
                    return "";
            }

            // Only "A" or "M" can reach this line, so anything that is not "A" here is "M".
            return typeUaim == "A" ? "Advance Deposit" : "Misc GL";
        }
        #endregion
        #endregion
    }
}
