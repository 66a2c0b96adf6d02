/*
 * Posts credit-memo refunds as outgoing EFT entries and reverses them when settlement fails,
 * writing each change inside a database transaction opened through the inherited posting base.
 * DoPosting resolves the customer's branch, logs the action, finds or creates the merchant's dated
 * deposit batch, and adds a negative deposit check and check detail. It then runs two postings
 * through Start and Finish: a PYMT register that calls the payment post procedure, and a UNAP
 * register that adds a credit detail and raises the credit's used amount. DoRefundFailedSettlement
 * skips the deposit side and runs only the UNAP posting, with negated amounts. Both return an
 * empty string on success, or a message after rolling back what was written.
 */
using System;
using System.Data;
using PaymentProcessing.Extensions;
using PaymentProcessing.Data.Branches;
using PaymentProcessing.Processors.Logging;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Models.Deposits;
using System.Data.SqlClient;
using PaymentProcessing.Utility;
using PaymentProcessing.Data.Processors;


namespace PaymentProcessing.Data
{
    public sealed class PostRefunds : PostingBase
    {
        /// <summary>
        /// Branch code of the customer being refunded. DoPosting sets it before any batch work, and
        /// _CreateDepositBatch reads it when it writes a new ACH batch. It holds "N/A" when the
        /// customer has no branch.
        /// </summary>
        private string _BranchCode;
        /// <summary>
        /// Sets up the inherited posting state. The user code is stamped on the log, credit detail
        /// and batch records this class writes, and the posting date drives batch names and deposit
        /// dates.
        /// </summary>
        public PostRefunds(string userCode, string connectionString, DateTime postingDate)
        {
            _logger = new DebugLogger();

            UserCode = userCode;
            ConnectionString = connectionString;
            Description = "REFUNDING Credit to EFT";
            PostingDate = postingDate;

            SEFTLogger = new SEFTLogger(connectionString);
        }

        /// <summary>
        /// Refunds refundAmt from a credit memo. The deposit side records -refundAmt, while the
        /// credit detail records +refundAmt and Used_Amount becomes prevRefundedAmt + refundAmt.
        /// For a 25.00 refund with 10.00 previously refunded, the batch and check carry -25.00 and
        /// Used_Amount is set to 35.00. Returns an empty string on commit, or a message when a step
        /// fails or throws.
        /// </summary>
        public string DoPosting(string custNumber, int creditId, string creditNumber, decimal refundAmt,
                                decimal prevRefundedAmt, string refundsGLAcct, AchTransaction trans)
        {
            // Tracks whether the transaction is still open, so the final check and the catch block
            // roll back only when neither a commit nor an earlier rollback has happened.
            var isTransOpen = false;
            // Built before the try so that every log entry, the exception entries included,
            // describes the same refund.
            var msg = String.Format("refund for customer number {0}, credit Id {1}, credit number {2}, refund amount {3:F}, ",
                                    custNumber, creditId, creditNumber, refundAmt);
            msg += String.Format("previously refunded amount {0:F}, G/L account {1}, AR_ACH.ACH_Id {2}.",
                                 prevRefundedAmt, refundsGLAcct, trans.AchId);
            

            try
            {
                SEFTLogger.Write("Posting " + msg, false);

                // Resolved before the batch is created, because _CreateDepositBatch needs
                // _BranchCode for a new ACH batch. A missing branch yields "N/A" rather than null.
                _BranchCode = BranchHandler.GetCustomerBranch(ConnectionString, custNumber)?.Code ?? "N/A";

                // Commands from here on are bound to the inherited Connection and Transaction, so
                // one rollback undoes the log entry, the batch, the check and the postings
                // together.
                base.BeginTransaction();
                isTransOpen = true;

                //  Add a record to the System Log table
                _AddMessageToLog("AR_Customer", "A", "Customer_Number", custNumber, string.Empty,
                                 "Refund EFT Transaction from Credit Memo: " + creditNumber, string.Empty,
                                 string.Empty, string.Empty);

                // have to find or create batch the same as with a payment
                var batchName = _GetBatchName(trans, trans.MerchantId, true);
                // The batch name always carries the reversal prefix here. The negative amount goes
                // into the batch totals whether the batch is new or already exists, and a blank
                // card type marks the batch as bank rather than card.
                var depositBatchId = _CreateDepositBatch(batchName, -refundAmt,
                                                    string.IsNullOrWhiteSpace(trans.CardType));

                // Ids of 0 or 1 are not treated as valid, so nothing further is written and the
                // posting is rolled back below.
                if (depositBatchId > 1)
                {
                    // start from the AR_ACH_Batch record's deposit_batch_id and add a check/check detail
                    var depCheckId = _CreateDepositCheck(trans.AchId, depositBatchId, PostingDate,
                                                         trans.PaymentMethodCode, custNumber, -refundAmt,
                                                         _BranchCode, batchName);

                    // A check id of 0 or 1 skips the rest and leaves the transaction open for the
                    // rollback below.
                    if (depCheckId > 1)
                    {
                        // The detail falls back to the refunds G/L account and to category "N/A"
                        // when the transaction has none. A detail id of 0 or 1 also ends in the
                        // rollback below.
                        if (_CreateDepositCheckDetail(depositBatchId, depCheckId,
                                                      trans.MiscAccountCode ?? refundsGLAcct, -refundAmt,
                                                      trans.CategoryCode ?? "N/A") > 1)
                        {
                            //  Create receipt for the deposit check
                            Reference = custNumber;

                            //Set registerType and post using base methods so base fields are set properly, ex. DebitTotal & RegisterId
                            RegisterType = "PYMT";
                            // Start opens a posting for the current RegisterType. The code treats
                            // a PostingId of zero afterwards as failure, rolling back and
                            // returning before any payment is posted.
                            Start();
                            if (PostingId == 0)
                            {
                                RollbackTransaction();
                                isTransOpen = false;

                                SEFTLogger.Write("RegisterType PYMT Posting_Start returned zero while posting " + msg, true);
                                return ("Posting Start returned zero!");
                            }

                            //  Add Posting_Payment and Posting_Payment_Detail records
                            _PostPayment(trans.AchId, depCheckId);

                            // Closes the PYMT posting before RegisterType switches, so the credit
                            // changes below are recorded under a separate UNAP posting in the same
                            // transaction.
                            Finish();

                            RegisterType = "UNAP";
                            Start();
                            if (PostingId == 0)
                            {
                                RollbackTransaction();
                                isTransOpen = false;

                                SEFTLogger.Write("RegisterType UNAP Posting_Start returned zero while posting " + msg, true);
                                return ("Posting Start returned zero!");
                            }

                            // Lock the tables prior to updating or inserting into them
                            LockTest();

                            //  Create the credit detail for this refund
                            if (_AddCreditDetail(creditId, "M", 0, refundsGLAcct, refundAmt, "N/A", "N", UserCode) <= 0)
                            {
                                // A credit detail id of zero or less means no id came back. The
                                // whole refund is then rolled back, including the PYMT posting
                                // that has already finished.
                                RollbackTransaction();
                                isTransOpen = false;

                                SEFTLogger.Write("Failed to create Credit Detail record while posting " + msg, true);
                                return ("Failed to create Credit Detail record!");
                            }

                            //  Update the credits new used amount
                            _UpdateCredit(creditId, (prevRefundedAmt + refundAmt));

                            // Finishes the UNAP posting before the commit. The commit is the only
                            // path that clears isTransOpen without a rollback.
                            Finish();

                            CommitTransaction();
                            isTransOpen = false;
                        }
                    }
                }

                // The transaction is still open here only when a batch, check or detail id check
                // failed, because every other path has either committed or rolled back and
                // returned.
                if (isTransOpen)
                {
                    RollbackTransaction();
                    isTransOpen = false;

                    SEFTLogger.Write("Failed to create Deposit Batch, Check or Check Detail record while posting " + msg, true);
                    return ("Failed to create Deposit Batch, Check or Check Detail record!");
                }
            }
            catch (Exception ex)
            {
                // The flag prevents a rollback when the exception came after a commit or an
                // explicit rollback, or before BeginTransaction ran.
                if (isTransOpen)
                    RollbackTransaction();

                _logger.Write(ex, "Exception while posting "+ msg + "!");
                SEFTLogger.Write("Exception while posting " + msg + "!", true, ex);

                // The exception text goes back to the caller as the error result rather than being
                // rethrown.
                return ex.Message;
            }

            return string.Empty;
        }

        /// <summary>
        /// Looks up the credit that matches the ACH record and reverses its refund through the
        /// overload below. Only the first row is read. When nothing matches, nothing is written and
        /// a fixed message is returned. The overload runs while the reader and its own connection
        /// are still open, because the call sits inside the using.
        /// </summary>
        public string DoRefundFailedSettlement(int achId)
        {
            using (IDataReader reader = _GetCreditInfo(achId))
            {
                if (reader.Read())
                {
                    string custNumber = reader.ReadString("Customer_Number");
                    // Null columns become 0 through GetValueOrDefault, so a null amount or used
                    // amount is posted as zero.
                    int creditId = reader.ReadInt("Credit_Id").GetValueOrDefault();
                    int creditNumber = reader.ReadInt("Credit_Number").GetValueOrDefault();
                    decimal refundAmt = reader.ReadDecimal("Amount").GetValueOrDefault();
                    decimal creditUsed = reader.ReadDecimal("Used_Amount").GetValueOrDefault();
                    string refundsGLAcct = reader.ReadString("Account_Code");

                    return DoRefundFailedSettlement(custNumber, creditId, creditNumber, refundAmt, creditUsed, refundsGLAcct, achId);
                }
            }

            return "No Matching Credit found.";
        }

        /// <summary>
        /// Reverses an earlier refund after its settlement failed. A credit detail of -refundAmt is
        /// added, and Used_Amount becomes creditUsed - refundAmt: with 35.00 used and a 25.00
        /// refund, the credit is left at 10.00 used. No deposit batch, check or PYMT posting is
        /// written here.
        /// </summary>
        public string DoRefundFailedSettlement(string custNumber, int creditId, int creditNumber, decimal refundAmt,
                                        decimal creditUsed, string refundsGLAcct, int achId)
        {
            bool isTransOpen = false;
            var msg = String.Format("refund failed settlement for customer number {0}, credit Id {1}, credit number {2}, refund amount {3:F}, ",
                                   custNumber, creditId, creditNumber, refundAmt);
            msg += String.Format("credit used {0:F}, G/L account {1}, AR_ACH.ACH_Id {2}.",
                                 creditUsed, refundsGLAcct, achId);


            try
            {
                SEFTLogger.Write("Posting " + msg, false);

                // The transaction opens before the log entry, so a failure rolls back the log
                // record together with the posting.
                base.BeginTransaction();
                isTransOpen = true;

                //  Add a record to the System Log table
                _AddMessageToLog("AR_Customer", "A", "Customer_Number", custNumber, string.Empty,
                                 string.Format("Failed to Refund EFT Transaction from Credit Memo: {0}", creditNumber),
                                string.Empty, string.Empty, string.Empty);

                //  Create receipt for the deposit check
                Reference = custNumber;

                //UNAP register now
                RegisterType = "UNAP";
                Start();
                if (PostingId == 0)
                {
                    RollbackTransaction();
                    isTransOpen = false;

                    SEFTLogger.Write("RegisterType UNAP Posting_Start returned zero while posting " + msg, true);
                    return ("Posting Start returned zero!");
                }

                // Lock the tables prior to updating or inserting into them
                LockTest();

                //  Create the credit detail for this refund
                if (_AddCreditDetail(creditId, "M", 0, refundsGLAcct, (refundAmt * -1), "N/A", "N", UserCode) <= 0)
                {
                    // Rolls back the log entry and the open UNAP posting when no credit detail id
                    // comes back.
                    RollbackTransaction();
                    isTransOpen = false;

                    SEFTLogger.Write("Failed to create Credit Detail record while posting " + msg, true);
                    return ("Failed to create Credit Detail record!");
                }

                //  Update the credits new used amount
                _UpdateCredit(creditId, (creditUsed - refundAmt));

                Finish();

                CommitTransaction();
            }
            catch (Exception ex)
            {
                if (isTransOpen)
                    RollbackTransaction();

                _logger.Write(ex, "Exception while posting " + msg + "!");
                SEFTLogger.Write("Exception while posting " + msg + "!", true, ex);

                return ex.Message;
            }

            return string.Empty;
        }

        /// <summary>
        /// Adds one row to the edit log through a stored procedure inside the current transaction.
        /// Callers pass empty strings for the fields that do not apply.
        /// </summary>
        private void _AddMessageToLog(string tableName, string editTypeAud, string keyField, string keyData, string systemComm,
                                      string comments, string editColumn, string oldData, string newData)
        {

            using (var cmd = new SqlCommand("dbo.Edit_Log_Add", Connection, Transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // A timeout of zero lets the command wait without limit, as most commands in this
                // class do.
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@usercode", UserCode);
                cmd.Parameters.AddWithValue("@tablename", tableName);
                cmd.Parameters.AddWithValue("@edit_type_aud", editTypeAud);
                cmd.Parameters.AddWithValue("@keyfield", keyField);
                cmd.Parameters.AddWithValue("@keydata", keyData);
                cmd.Parameters.AddWithValue("@systemcomm", systemComm);
                cmd.Parameters.AddWithValue("@comments",   comments);
                cmd.Parameters.AddWithValue("@edit_column", editColumn);
                cmd.Parameters.AddWithValue("@old_data",   oldData);
                cmd.Parameters.AddWithValue("@new_data",   newData);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds a credit detail dated with today's date, not the posting date. Returns the new id
        /// from the output parameter, or 0 when no id comes back.
        /// </summary>
        private int _AddCreditDetail(int creditId, string typeIM, int invNumber, string incomeAcctCode, decimal amt,
                                     string categoryCode, string reveresed, string userCode)
        {
            using (var cmd = new SqlCommand("dbo.Credit_Detail_ADD", Connection, Transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@credit_id",            creditId);
                cmd.Parameters.AddWithValue("@date",                 DateTime.Today.Date);
                cmd.Parameters.AddWithValue("@type_im",              typeIM);
                cmd.Parameters.AddWithValue("@invoice_number",       invNumber);
                cmd.Parameters.AddWithValue("@income_account_code",  incomeAcctCode);
                cmd.Parameters.AddWithValue("@amount",               amt);
                cmd.Parameters.AddWithValue("@category_code",        categoryCode);
                cmd.Parameters.AddWithValue("@reversed",             reveresed);
                cmd.Parameters.AddWithValue("@usercode",             userCode);
                cmd.Parameters.Add("@credit_detail_id", SqlDbType.Int).Direction = ParameterDirection.Output;

                cmd.ExecuteNonQuery();

                int creditDetailId = 0;
                // A DBNull output converts to an empty string, which TryParse rejects. That leaves
                // creditDetailId at 0 for the caller's <= 0 check.
                int.TryParse(cmd.Parameters["@credit_detail_id"].Value.ToString(), out creditDetailId);

                return creditDetailId;
            }
        }

        /// <summary>
        /// Overwrites Used_Amount with an already computed total rather than adding to it, so
        /// callers must pass the full new value.
        /// </summary>
        private void _UpdateCredit(int creditId, decimal usedAmt)
        {
            using (var cmd = new SqlCommand("UPDATE AR_Credit SET Used_Amount = @usedAmt WHERE Credit_Id = @creditId",
                                            Connection, Transaction))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@usedAmt", usedAmt);
                cmd.Parameters.AddWithValue("@creditId", creditId);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns an open reader over a connection of its own, outside the posting transaction.
        /// The caller owns the reader, and disposing it closes that connection. The query matches
        /// an ACH record to a credit detail by customer, amount and miscellaneous account id, and
        /// SingleRow keeps only the first match.
        /// </summary>
        private IDataReader _GetCreditInfo(int achId)
        {
            var tempMemConnection = new SqlConnection(ConnectionString);

            try
            {
                using (var cmd = new SqlCommand(@"SELECT a.ACH_Id, v.Credit_Id, v.Credit_Number, v.Amount, v.Used_Amount, gl.Account_Code, cu.Customer_Number 
FROM (SELECT cr.Customer_Id, cd.Amount, cd.Date, cd.Misc_Inc_Account_Id, cr.Credit_Id, cr.Credit_Number, cr.Used_Amount 
FROM dbo.AR_Credit_Detail cd INNER JOIN dbo.AR_Credit cr ON cd.Credit_Id = cr.Credit_Id) v 
INNER JOIN dbo.AR_ACH a ON a.Customer_Id = v.Customer_Id AND a.Amount = v.Amount AND a.Misc_Account_Id = v.Misc_Inc_Account_Id 
INNER JOIN dbo.GL_Account gl ON v.Misc_Inc_Account_Id = gl.Account_Id 
INNER JOIN dbo.AR_Customer cu ON a.Customer_Id = cu.Customer_Id 
WHERE a.ACH_Id = @ACH_Id;", tempMemConnection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 0;

                    cmd.Parameters.AddWithValue("@ACH_Id", achId);

                    tempMemConnection.Open();
                    var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection | CommandBehavior.SingleRow);

                    // The reader closes the connection when it is disposed.
                    // We must set the temporary connection to null to prevent dispose from being called on it.
                    tempMemConnection = null;
                    return reader;
                }
            }
            finally
            {
                // The variable is non-null only when something threw before the reader took over
                // the connection, so only in that case is the connection disposed here.
                if (tempMemConnection != null)
                    tempMemConnection.Dispose();
            }
        }

        /// <summary>
        /// Builds the batch code from an optional R prefix, the merchant id, an underscore, a card
        /// group and the posting date as yyyyMMdd. A blank card type gives ACH, AMER or AMEX gives
        /// AMER, and anything else gives CC. For example, a reversal for merchant M1 with card type
        /// AMEX gives "RM1_AMER" followed by eight date digits.
        /// </summary>
        private string _GetBatchName(ITransPostingInfo transaction, string merchantId, bool isReversal)
        {
            var batchName = (isReversal ? "R" : string.Empty) + merchantId + "_";

            if (string.IsNullOrWhiteSpace(transaction.CardType))
                batchName += "ACH";
            else if (transaction.CardType == "AMER" || transaction.CardType == "AMEX")
                batchName += "AMER";
            else
                batchName += "CC";

            batchName += PostingDate.ToString("yyyyMMdd");

            return batchName;
        }

        /// <summary>
        /// Looks up the ACH batch by code. It either creates a new deposit batch plus an ACH batch
        /// linked to it, or adds the amount to the existing deposit batch's totals, and returns the
        /// deposit batch id in both cases. A DepositBatchId of 0 after Refresh selects the create
        /// path.
        /// </summary>
        private int _CreateDepositBatch(string batchName, decimal amount, bool isBank)
        {
            var acHandler = new ACHBatchHandler();
            var achBatch = new ACHBatch { BatchCode = batchName };
            acHandler.Refresh(achBatch, Connection, Transaction);

            var depBatch = new DepositBatch();

            if (achBatch.DepositBatchId == 0)
            {
                depBatch.CreatedBy = UserCode;
                depBatch.Date = PostingDate;
                depBatch.Description = batchName;
                depBatch.EnteredAmount = amount;
                depBatch.Memo = isBank ? "ACH Transactions" : "CC Transactions";
                depBatch.ReadyToDeposit = "N";
                depBatch.TapeTotal = amount;
                // The id returned by the insert is copied into the ACH batch below, which links
                // the two records.
                depBatch.DepositBatchId = _CreateDepositBatch(depBatch);

                achBatch.BatchCode = batchName;
                achBatch.SubmittedDate = DateTime.Now;
                achBatch.SubmittedBy = UserCode;
                achBatch.Returned = "N";
                achBatch.PostedDate = PostingDate;
                achBatch.PostedBy = UserCode;
                achBatch.DepositBatchId = depBatch.DepositBatchId;
                achBatch.ArchiveFileName = string.Empty;
                achBatch.TypeCAB = isBank ? "A" : "C";
                achBatch.Closed = "N";
                achBatch.BranchCode = _BranchCode;
                achBatch.HoldDate = PostingDate;
                achBatch.MerchantId = string.Empty;
                achBatch.FundingDate = PaymentProcessingConstants.NullDate;

                acHandler.Add(achBatch, Connection, Transaction);
            }
            else
            {
                depBatch.DepositBatchId = achBatch.DepositBatchId;
                depBatch.EnteredAmount += amount;
                depBatch.TapeTotal += amount;
                _UpdateDepositBatch(depBatch);
            }

            return depBatch.DepositBatchId;
        }

        /// <summary>
        /// Inserts a deposit batch through a stored procedure and returns the id from its output
        /// parameter. check_21 is always sent as "N".
        /// </summary>
        private int _CreateDepositBatch(DepositBatch depBatch)
        {
            using (var cmd = new SqlCommand("dbo.Deposit_Batch_ADD", Connection, Transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@description", depBatch.Description);
                cmd.Parameters.AddWithValue("@date", depBatch.Date);
                cmd.Parameters.AddWithValue("@tape_total", depBatch.TapeTotal);
                // Entered amount is bound from TapeTotal, which the caller sets to the same amount.
                cmd.Parameters.AddWithValue("@entered_amount", depBatch.TapeTotal);
                cmd.Parameters.AddWithValue("@memo", depBatch.Memo);
                cmd.Parameters.AddWithValue("@ready_to_deposit", depBatch.ReadyToDeposit);
                cmd.Parameters.AddWithValue("@check_21", "N");
                cmd.Parameters.AddWithValue("@created_by", depBatch.CreatedBy);
                var parm = new SqlParameter("@deposit_batch_id", SqlDbType.Int);
                parm.Direction = ParameterDirection.Output;
                cmd.Parameters.Add(parm);

                cmd.ExecuteNonQuery();

                // Convert.ToInt32 throws on a DBNull output rather than returning zero, so that
                // case ends in the caller's catch and rollback.
                return Convert.ToInt32(parm.Value);
            }
        }

        private void _UpdateDepositBatch(DepositBatch depBatch)
        {
            // Increments the stored totals in SQL instead of overwriting them, so each refund adds
            // its own amount: -25.00 added to a batch at -40.00 leaves -65.00.
            using (var cmd = new SqlCommand("UPDATE AR_Deposit_Batch SET Tape_Total = Tape_Total + @tapeTotal, Entered_Amount = Entered_Amount + @enteredAmount WHERE Deposit_Batch_Id = @depositBatchId", Connection, Transaction))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@tapeTotal", depBatch.TapeTotal);
                cmd.Parameters.AddWithValue("@enteredAmount", depBatch.EnteredAmount);
                cmd.Parameters.AddWithValue("@depositBatchId", depBatch.DepositBatchId);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts a customer deposit check with a fixed check number text and empty vendor,
        /// employee and other fields. A second update in the same transaction then links the check
        /// to the ACH record. Returns the new check id.
        /// </summary>
        private int _CreateDepositCheck(int achId, int depositBatchId, DateTime date, string paymentMethod, string customerNumber, decimal amount, string branchCode, string memo)
        {
            int depositCheckId;

            using (var cmd = new SqlCommand("dbo.Deposit_Check_ADD", Connection, Transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@deposit_batch_id", depositBatchId);
                cmd.Parameters.AddWithValue("@transaction_date", date);
                cmd.Parameters.AddWithValue("@payment_method_code", paymentMethod);
                cmd.Parameters.AddWithValue("@type_cveo", "C");
                cmd.Parameters.AddWithValue("@customer_number", customerNumber);
                cmd.Parameters.AddWithValue("@vendor_code", "");
                cmd.Parameters.AddWithValue("@employee_code", "");
                cmd.Parameters.AddWithValue("@other", "");
                cmd.Parameters.AddWithValue("@check_number", "ACH Processing");
                cmd.Parameters.AddWithValue("@check_date", date.Date);
                cmd.Parameters.AddWithValue("@amount", amount);
                cmd.Parameters.AddWithValue("@memo", memo);
                cmd.Parameters.AddWithValue("@branch_code", branchCode);
                cmd.Parameters.AddWithValue("@has_image", "N");
                SqlParameter parm = new SqlParameter("@deposit_check_id", SqlDbType.Int);
                parm.Direction = ParameterDirection.Output;
                cmd.Parameters.Add(parm);

                cmd.ExecuteNonQuery();
                // The output is cast directly, so a DBNull id throws here and ends in the caller's
                // catch and rollback.
                depositCheckId = (int) parm.Value;
            }

            // This update sets no CommandTimeout, so the SqlCommand default applies rather than
            // the unlimited wait used elsewhere.
            using (var cmd = new SqlCommand("update AR_Deposit_Check set Ach_Id = @achId where Deposit_Check_Id = @depositCheckId", Connection, Transaction))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("@achId", achId);
                cmd.Parameters.AddWithValue("@depositCheckId", depositCheckId);
                cmd.ExecuteNonQuery();
            }

            return depositCheckId;
        }

        /// <summary>
        /// Adds one detail line of type "M" under the check. The unapplied cash, advance deposit
        /// and invoice ids are sent as constant 1s, and the new detail id is cast from the output
        /// parameter.
        /// </summary>
        private int _CreateDepositCheckDetail(int depositBatchId, int depositCheckId, string accountCode, decimal amount, string categoryCode)
        {
            using (var cmd = new SqlCommand("dbo.Deposit_Check_Detail_ADD", Connection, Transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@deposit_batch_id", depositBatchId);
                cmd.Parameters.AddWithValue("@deposit_check_id", depositCheckId);
                cmd.Parameters.AddWithValue("@type_uaim", "M");
                cmd.Parameters.AddWithValue("@unapplied_cash_id", 1);
                cmd.Parameters.AddWithValue("@advance_deposit_id", 1);
                cmd.Parameters.AddWithValue("@invoice_number", 1);
                cmd.Parameters.AddWithValue("@income_account_code", accountCode);
                cmd.Parameters.AddWithValue("@amount", amount);
                cmd.Parameters.AddWithValue("@category_code", categoryCode);
                var parm = new SqlParameter("@check_detail_id", SqlDbType.Int);
                parm.Direction = ParameterDirection.Output;
                cmd.Parameters.Add(parm);

                cmd.ExecuteNonQuery();

                return (int)parm.Value;
            }
        }

        /// <summary>
        /// Runs the payment post procedure for the ACH record and deposit check. It is called while
        /// the PYMT posting is open, between Start and Finish in DoPosting.
        /// </summary>
        private void _PostPayment(int achId, int depositCheckId)
        {
            using (var cmd = new SqlCommand("dbo.ACH_Post", Connection, Transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;

                cmd.Parameters.AddWithValue("@ACH_Id", achId);
                cmd.Parameters.AddWithValue("@Deposit_Check_Id", depositCheckId);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
