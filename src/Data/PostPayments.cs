/*
 * Posts electronic payments, funding settlements and reversals into the receivables deposit
 * tables, using SQL commands and stored procedures on the shared Connection and Transaction. Each
 * posting entry point first builds a batch name from the merchant id, batch type and date, and
 * locks that name through TransactionHandler. It then begins a transaction, creates or updates the
 * deposit batch and ACH batch rows, and writes the deposit check, its detail lines and any
 * unapplied cash or advance deposit records. Last, it commits or rolls back and releases the lock.
 * Fields such as _batchName, _depositBatch, _customerNumber, _newDepositCheckId and
 * _newDepositCheckDetailId carry state from the entry method into the private helpers, so
 * _CreateOrUpdateBatch has to run before any helper that reads _depositBatch. Reversals negate the
 * original amounts and recursively unwind payment applications that have already been used.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using ComBase.Data;
using PaymentProcessing.Data.Payments;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Collections;
using PaymentProcessing.Models.Deposits;
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors.Exceptions;
using PaymentProcessing.Utility;

namespace PaymentProcessing.Data
{
    /// <summary>
    /// Sealed poster built on PostingBase, which supplies UserCode, PostingDate, Connection,
    /// Transaction, the begin, commit and rollback calls, and the posting register members (Start,
    /// Finish, ConfirmDepositCheckRegister, ErrorCode). One instance keeps one batch name and one
    /// deposit batch in its fields at a time, so each public call overwrites the state left by the
    /// call before it.
    /// </summary>
    public sealed class PostPayments : PostingBase
    {
        /// <summary>
        /// Set fresh by every _CreateOrUpdateBatch call. Later steps read its DepositBatchId to
        /// place new checks and detail lines. When the batch already existed, its EnteredAmount and
        /// TapeTotal hold only this call's change, not the stored totals.
        /// </summary>
        private DepositBatch _depositBatch;
        /// <summary>
        /// Locks and releases batches by name. A LockTableId of 0 from LockBatch means the lock was
        /// not obtained.
        /// </summary>
        private TransactionHandler _TransactionHandler;
        /// <summary>
        /// The batch name computed by the most recent public call. It is reused as the deposit
        /// batch Description, the deposit check Memo and the ACH batch code, so these three stay
        /// equal for one posting.
        /// </summary>
        private string _batchName;
        /// <summary>
        /// When true, credit card transactions with card type AMER or AMEX go to a separate batch
        /// whose name carries "AMER" instead of "CC".
        /// </summary>
        private readonly bool _splitAmex;
        /// <summary>
        /// Chooses the batch name segment in _GetBatchName, the deposit batch memo and the ACH
        /// batch TypeCAB letter.
        /// </summary>
        private readonly TransactionGroup _batchType;
        private readonly string _branchCode;
        private readonly string _merchantId;
        /// <summary>
        /// Id of the negated deposit check that ReversePosting creates. Replacement unapplied cash
        /// and advance deposit records made during unwinding hang off this check.
        /// </summary>
        private int _newDepositCheckId;
        /// <summary>
        /// Detail line created for the reversal record now being processed.
        /// _UnwindPaymentApplication points it at the replacement record and then sets it to 0, so
        /// recursive levels do not update it again.
        /// </summary>
        private int _newDepositCheckDetailId;
        /// <summary>
        /// Assigned only in ReversePosting. _CreateInvoice and the replacement record adds read it,
        /// so those helpers expect a reversal to have set it first.
        /// </summary>
        private string _customerNumber = "";

        /// <summary>
        /// Only stores settings and creates the logger, the SEFT logger and the lock handler. No
        /// database work happens until a posting method is called.
        /// </summary>
        public PostPayments(string userCode, string connectionString, string branchCode, string merchantId, TransactionGroup batchType, bool splitAmex, DateTime postingDate, string description="Posting EFT Payment")
        {
            UserCode = userCode;
            ConnectionString = connectionString;
            Description = description;
            // The time part is dropped so that every batch name suffix (yyyyMMdd) and every
            // deposit date made by this instance uses the same calendar day.
            PostingDate = postingDate.Date;
            _batchType = batchType;
            _splitAmex = splitAmex;
            _branchCode = branchCode;
            _merchantId = merchantId;
            // The debug logger and SEFTLogger receive the same messages throughout this class;
            // only SEFTLogger is given the connection string.
            _logger = new PaymentProcessing.Processors.Logging.DebugLogger();
            _TransactionHandler = new TransactionHandler(connectionString);
            SEFTLogger = new PaymentProcessing.Processors.Logging.SEFTLogger(connectionString);
        }

        /// <summary>
        /// Posts one transaction (for the ach_id) in its own Transaction
        /// </summary>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public ProcessResult DoPosting(ITransPostingInfo transaction)
        {
            // Posts one transaction inside a batch lock and one database transaction. An empty
            // ProcessResult means success. Each failure path rolls back, releases the lock and
            // adds one problem item, so the caller never gets a partly committed posting.
            var overallResult = new ProcessResult();
            if (transaction == null)
            {
                overallResult.AddProblem(new ProcessProblemItem() { Message = "DoPosting: transaction is null!", Problem = ProcessProblem.GeneralTransactionNotFound });
                return overallResult;
            }

            // Created up front so the catch block can still read LockTableId when an exception
            // happens before LockBatch returns.
            var lockResult = new LockTableParameters();
            // These two flags record what has been done, so the catch block undoes only the steps
            // that actually took place.
            var lockAcquired = false;
            var transactionBegan = false;
            try
            {
                // Example: with merchant "M1", an ACH batch type and no reversal, the name is
                // "M1_ACH" followed by the eight-digit posting date. The same name is copied into
                // Description.
                _batchName = _GetBatchName(transaction, _merchantId, false);
                Description = _batchName;
                // Prevent other processes from reaching into this batch while we're processing it
                lockResult = _TransactionHandler.LockBatch(_batchName);
                // A zero LockTableId means another holder has the batch. The method returns before
                // any transaction is opened, so there is nothing to roll back.
                if (lockResult.LockTableId == 0)
                {
                    overallResult.AddProblem(new ProcessProblemItem() { Message = $"DoPosting: Lock on batch name {_batchName} could not be obtained - transaction for ACH_Id {transaction.AchId} could not be posted to QualelixOffice: {lockResult.ErrMsg}", Problem = ProcessProblem.GeneralLockAcquisitionFailed });
                    return overallResult;
                }
                lockAcquired = true;
                // The transaction starts only after the lock is held. Rollback and commit
                // therefore always run while the lock is still owned, and the lock is released
                // after them.
                BeginTransaction();
                transactionBegan = true;
                // Credits post as negative amounts; a credit of 25.00 becomes -25.00 on the batch
                // totals. A zero amount makes _CreateOrUpdateBatch return BatchDepositIsZero, so
                // nothing is written.
                var sqlCodingError = _CreateOrUpdateBatch(transaction.IsCredit ? -transaction.InvoiceAmount : transaction.InvoiceAmount);
                if (!sqlCodingError.IsNone)
                {
                    RollbackTransaction();
                    transactionBegan = false;
                    _TransactionHandler.ReleaseLock(lockResult.LockTableId);
                    lockAcquired = false;
                    sqlCodingError.SqlRollbackOccurred = true;
                    overallResult.AddProblem(sqlCodingError);
                    return overallResult;
                }
                // BatchCode is written onto the caller's object before the posting. It is not
                // cleared if a later step rolls back.
                transaction.BatchCode = _batchName;
                sqlCodingError = _PostTransaction(transaction);
                if (!sqlCodingError.IsNone)
                {
                    RollbackTransaction();
                    transactionBegan = false;
                    _TransactionHandler.ReleaseLock(lockResult.LockTableId);
                    lockAcquired = false;
                    sqlCodingError.SqlRollbackOccurred = true;
                    overallResult.AddProblem(sqlCodingError);
                    return overallResult;
                }
                // Commit comes before the lock release, so no other process can take the batch
                // while the new rows are still uncommitted.
                CommitTransaction();
                transactionBegan = false;
                _TransactionHandler.ReleaseLock(lockResult.LockTableId);
            }
            catch (Exception e)
            {
                // Reached when a helper throws instead of returning a problem item. Rollback runs
                // only if the transaction was begun, and the release runs only if the lock is
                // still held.
                if (transactionBegan)
                {
                    RollbackTransaction();
                }
                if (lockAcquired)
                {
                    _TransactionHandler.ReleaseLock(lockResult.LockTableId);
                }
                overallResult.AddProblem(new ProcessProblemItem() { Problem = ProcessProblem.ExceptionThrownNonProcessEnding, Message = "DoPosting: " + string.Format(Properties.Resources.ProcessProblemDoPostException, transaction.AchId), Exception = e, SqlRollbackOccurred = true});
            }
            return overallResult;
        }

        /// <summary>
        /// Posts a funding settlement for one ACH transaction. It locks the funding batch and looks
        /// for the transaction's existing deposit batch. Unless that batch is already deposited or
        /// already is the funding batch, it moves the deposit check into the funding batch inside
        /// one database transaction, and it reports problems in the returned ProcessResult.
        /// </summary>
        public ProcessResult DoFundingPosting(IAchTransaction transaction, PaymentProcessing.Processors.TransactionResult settlement, PaymentProcessing.Processors.FundingResult funding)
        {
            var overallResult = new ProcessResult();
            var lockResult = new LockTableParameters();
            var lockAcquired = false;
            var transactionBegan = false;
            try
            {
                // Passing funding makes a Funding batch type produce
                // "<merchant>_FND<FundingId>_<effective date>" instead of a posting-date name.
                _batchName = _GetBatchName(transaction, _merchantId, false, funding);
                Description = _batchName;
                // Prevent other processes from reaching into this batch while we're processing it
                lockResult = _TransactionHandler.LockBatch(_batchName);
                if (lockResult.LockTableId == 0)
                {
                    overallResult.AddProblem(new ProcessProblemItem() { Message = $"DoFundingPosting: Lock on batch name {_batchName} could not be obtained - transaction for ACH_Id {transaction.AchId} could not be posted to QualelixOffice: {lockResult.ErrMsg}", Problem = ProcessProblem.GeneralLockAcquisitionFailed });
                    return overallResult;
                }
                lockAcquired = true;
                // Look for an existing deposit check (and batch for that matter)
                var currBatch = _GetDepositBatch(transaction.AchId, _batchName, settlement.Amount);
                SEFTLogger.Write($"DoFundingPosting: Destination BatchName={_batchName}, Current Deposit Batch - {(currBatch == null ? "null" : currBatch.ToString())}");
                // Deposited means the batch row has a Deposit_Id above 1. Funded means the check
                // already sits in a batch whose description equals this funding batch name, so
                // posting again would move it a second time.
                var ignoreFunding = currBatch != null && currBatch.IsDeposited;
                var isTransactionFunded = (currBatch != null) && (currBatch.Description == _batchName);
                if (!ignoreFunding && !isTransactionFunded)
                {
                    BeginTransaction();
                    transactionBegan = true;
                    // The settlement amount becomes the change to the funding batch totals.
                    // _PostFundingTransaction may replace it with the transaction's own signed
                    // InvoiceAmount when the check is looked up.
                    var invoiceAmount = settlement.Amount;
                    var sqlCodingError = _CreateOrUpdateBatch(invoiceAmount, funding, isTransactionFunded);
                    if (!sqlCodingError.IsNone)
                    {
                        RollbackTransaction();
                        transactionBegan = false;
                        _TransactionHandler.ReleaseLock(lockResult.LockTableId);
                        lockAcquired = false;
                        sqlCodingError.SqlRollbackOccurred = true;
                        overallResult.AddProblem(sqlCodingError);
                        return overallResult;
                    }
                    transaction.BatchCode = _batchName;
                    // When no earlier batch was found, an empty batch name is passed. The check
                    // lookup then relies on its sign-based fallback query.
                    sqlCodingError = _PostFundingTransaction(transaction, currBatch?.Description ?? string.Empty, invoiceAmount);
                    if (!sqlCodingError.IsNone)
                    {
                        RollbackTransaction();
                        transactionBegan = false;
                        _TransactionHandler.ReleaseLock(lockResult.LockTableId);
                        lockAcquired = false;
                        sqlCodingError.SqlRollbackOccurred = true;
                        overallResult.AddProblem(sqlCodingError);
                        return overallResult;
                    }
                    CommitTransaction();
                    transactionBegan = false;
                    _TransactionHandler.ReleaseLock(lockResult.LockTableId);
                }
                else
                {
                    // Nothing is written on this branch, so only the lock needs releasing and no
                    // transaction exists to roll back.
                    _TransactionHandler.ReleaseLock(lockResult.LockTableId);
                    lockAcquired = false;
                    // A problem is added only when the batch is already deposited. For example, a
                    // deposited batch that is also funded with status "completed" passes silently,
                    // while the same batch with any other status is reported. A funded batch that
                    // is not deposited is always skipped without a report.
                    if (((!isTransactionFunded) || (isTransactionFunded && (funding.Status != "completed"))) && ignoreFunding)
                    { overallResult.AddProblem(new ProcessProblemItem() { Problem = ProcessProblem.GeneralTransactionNotFound, Message = "DoFundingPosting: " + string.Format(Properties.Resources.ProcessProblemPostForteTransaction, transaction.TransactionReference, funding.FundingId)}); }
                }
            }
            catch (Exception e)
            {
                if (transactionBegan)
                {
                    RollbackTransaction();
                }
                if (lockAcquired)
                {
                    _TransactionHandler.ReleaseLock(lockResult.LockTableId);
                }
                overallResult.AddProblem(new ProcessProblemItem() { Problem = ProcessProblem.ExceptionThrownNonProcessEnding, Message = "DoFundingPosting: " + string.Format(Properties.Resources.ProcessProblemDoPostException, transaction.AchId), Exception = e, SqlRollbackOccurred = true });
            }
            return overallResult;
        }


        /// <summary>
        /// Writes the funding status and effective date onto the ACH batch row for this funding's
        /// batch name, if that row exists. No transaction is begun here; the calls use whatever
        /// Connection and Transaction the object currently holds.
        /// </summary>
        public void UpdateFundingBatch(PaymentProcessing.Processors.FundingResult funding)
        {
            if (funding == null)
            {
                SEFTLogger.Write("PostPayments.UpdateFundingBatch: funding is null!");
                return;
            }
            // A null transaction is passed, which works because the Funding branch of
            // _GetBatchName reads only merchantId and funding.
            var batchCode = _GetBatchName(null, _merchantId, false, funding);
            var achBatchHandler = new PaymentProcessing.Data.Processors.ACHBatchHandler();
            var lockResult = new LockTableParameters();
            var achBatch = new ACHBatch() { BatchCode = batchCode };
            lockResult = _TransactionHandler.LockBatch(batchCode);
            // The refresh and update go ahead even when the lock was not obtained. The flag only
            // decides whether a release is needed afterwards.
            var lockAcquired = lockResult.LockTableId > 0;
            achBatchHandler.Refresh(achBatch, Connection, Transaction);
            // Only a DepositBatchId above 1 counts as an existing batch here. Otherwise the method
            // updates nothing and writes no log line.
            if (achBatch.DepositBatchId > 1)
            {
                achBatch.FundingStatus = funding.Status;
                // DateTime.Parse throws a FormatException on unparsable text, while _GetBatchName
                // turns the same text into "00000000" in the name.
                achBatch.FundingDate = DateTime.Parse(funding.EffectiveDate);
                achBatchHandler.Update(achBatch, Connection, Transaction);
            }
            if (lockAcquired)
            {
                _TransactionHandler.ReleaseLock(lockResult.LockTableId);
            }
            if (achBatch.DepositBatchId > 1)
            {
                SEFTLogger.Write($"PostPayments.UpdateFundingBatch: ACHBatch - {achBatch}");
            }
        }

        /// <summary>
        /// Reports whether an ACH batch row with a deposit batch id above 1 exists for the
        /// funding's batch name. Unlike UpdateFundingBatch, it also stores that name in _batchName
        /// as a side effect.
        /// </summary>
        public bool FundingBatchExists(PaymentProcessing.Processors.FundingResult funding)
        {
            _batchName = _GetBatchName(null, _merchantId, false, funding);
            var achBatchHandler = new PaymentProcessing.Data.Processors.ACHBatchHandler();
            var lockResult = new LockTableParameters();
            var achBatch = new ACHBatch() { BatchCode = _batchName };
            // The lock is held only around the read. A failed lock does not stop the read and only
            // skips the release.
            lockResult = _TransactionHandler.LockBatch(_batchName);
            var lockAcquired = lockResult.LockTableId > 0;
            achBatchHandler.Refresh(achBatch, Connection, Transaction);
            if (lockAcquired)
            {
                _TransactionHandler.ReleaseLock(lockResult.LockTableId);
            }
            return achBatch.DepositBatchId > 1;
        }

        /// <summary>
        /// Runs Get_Register_For_Deposit_Check and returns its output register number. A
        /// CommandTimeout of 0 lets the call run with no time limit.
        /// </summary>
        public int GetRegisterNumber(int depositCheckId)
        {
            using (var cmd = new SqlCommand("dbo.Get_Register_For_Deposit_Check", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@deposit_check_id", depositCheckId);
                cmd.Parameters.Add("@register_number", System.Data.SqlDbType.Int).Direction = System.Data.ParameterDirection.Output;
                cmd.ExecuteNonQuery();
                int result;
                // When the procedure leaves the output as DBNull, ToString gives an empty string,
                // TryParse fails and the method returns 0 instead of throwing.
                int.TryParse(cmd.Parameters["@register_number"].Value.ToString(), out result);
                return result;
            }
        }

        /// <summary>
        /// Posts the reversal for the ach_id in its own Transaction
        /// </summary>
        /// <param name="achId"></param>
        /// <returns></returns>
        public ProcessResult ReversePosting(int achId)
        {
            // Holds the one-letter detail type (I, M, A or U) written into each offsetting detail
            // line.
            string code;
            var lockAcquired = false;
            var transactionBegan = false;
            // CodeSection tags every problem in this result with the reversal section of the code.
            var result = new ProcessResult() { CodeSection = CodeSection.PostPaymentsReversePosting };
            var lockResult = new LockTableParameters();
            try
            { 
                // The original ACH record is read through a handler built from the connection
                // string, not through the shared Connection and Transaction that the later writes
                // use.
                var transactionHandler = new PaymentProcessing.Data.Processors.ACHTransactionHandler(ConnectionString);
                var qualelixTransaction = transactionHandler.GetTransaction(achId);
                if (qualelixTransaction == null)
                {
                    result.AddProblem(ProcessProblem.QualelixTransactionNotFound, "ReversePosting: " + string.Format(Properties.Resources.ProcessProblemQualelixTransactionNotFound, achId));
                    return result;
                }
                // Set before any write, because _CreateInvoice and the replacement record adds
                // read _customerNumber rather than taking it as a parameter.
                _customerNumber = qualelixTransaction.CustomerNumber;
                // Unlike DoPosting, the transaction begins before the lock is requested, so a lock
                // failure below has to roll back even though nothing has been written yet.
                BeginTransaction();
                {
                    transactionBegan = true;
                    // Picks the lowest Deposit_Check_Id for the ACH id, which is the first check
                    // written for it. That check and its detail lines are what get negated.
                    var depositCheck = _GetDepositCheck(achId);
                    if (depositCheck == null)
                    {
                        RollbackTransaction();
                        transactionBegan = false;
                        result.AddProblem(ProcessProblem.NullDepositCheck, "ReversePosting: " + string.Format(Properties.Resources.ProcessProblemNullDepositCheck, achId));
                        return result;
                    }
                    // The detail lines are read before the check object is changed. The query uses
                    // inner joins to invoice, account and category rows, so a detail line without
                    // a matching row in any of these tables is not reversed.
                    var depositCheckDetailRecords = _GetDepositCheckDetailRecords(depositCheck.Id);
                    // Negating gives the change to the reversal batch totals; an original check of
                    // 100.00 takes 100.00 off the "R" batch.
                    var invoiceAmount = -depositCheck.Amount;
                    // The name gets the "R" prefix and uses the transaction's own MerchantId, not
                    // the constructor's merchant id. Reversals therefore collect in a separate
                    // batch per merchant and date.
                    _batchName = _GetBatchName(qualelixTransaction, qualelixTransaction.MerchantId, true);
                    lockResult = _TransactionHandler.LockBatch(_batchName);
                    if (lockResult.LockTableId == 0)
                    {
                        RollbackTransaction();
                        transactionBegan = false;
                        result.AddProblem(new ProcessProblemItem() { Message = $"ReversePosting: Lock on batch name {_batchName} could not be obtained - transaction for ACH_Id {qualelixTransaction.AchId} could not be posted to QualelixOffice: {lockResult.ErrMsg}", Problem = ProcessProblem.GeneralLockAcquisitionFailed });
                        return result;
                    }
                    lockAcquired = true;
                    // Creates the "R" batch with negative totals, or adds the negative change to
                    // an existing one, and sets _depositBatch for the steps below.
                    var sqlCodingError = _CreateOrUpdateBatch(invoiceAmount);
                    if (sqlCodingError.Problem != ProcessProblem.None)
                    {
                        RollbackTransaction();
                        transactionBegan = false;
                        _TransactionHandler.ReleaseLock(lockResult.LockTableId);
                        lockAcquired = false;
                        sqlCodingError.Message = "ReversePosting: " + string.Format(Properties.Resources.ProcessProblemReversePostGetOrCreateBatchFailed, achId);
                        result.AddProblem(sqlCodingError);
                        return result;
                    }
                    // The same object is changed in place and inserted as a new row.
                    // _CreateDepositCheck also writes the new id back into depositCheck.Id, which
                    // is why the next line can read it without using the return value.
                    depositCheck = _AdjustDepositCheckForReversal(depositCheck);
                    _CreateDepositCheck(depositCheck, achId);
                    _newDepositCheckId = depositCheck.Id;    // to be used to unwind if detail is advance payment or unapplied funds
                    foreach (var rec in depositCheckDetailRecords)
                    {
                        if (rec.Amount == 0m)
                        { continue; }   // no amount to offset, perhaps, if we had to remove underages (overages from Qualelix's perspective)
                        string message;
                        PaymentApplication paymentApplication;
                        switch (rec.DetailType)
                        {
                            case DetailType.Invoice:
                                // Uses the original submit date, or today when it is missing. An
                                // open period gets an offsetting "I" detail line; a closed period
                                // gets a new invoice for the amount instead, so the closed period
                                // is not changed.
                                var postingDate = qualelixTransaction.SubmittedDate ?? DateTime.Today;
                                if(_IsAccountingPeriodOpen(postingDate))
                                {
                                    code = "I";
                                    message = string.Format(Properties.Resources.PostPaymentsCreateDepositCheckDetail, code,
                                        -rec.Amount, "Invoice: " + rec.InvoiceNumber.ToString());
                                    _logger.Write(message);
                                    SEFTLogger.Write(message);
                                    _CreateDepositCheckDetail(_depositBatch.DepositBatchId, depositCheck.Id, code,
                                        1, 1, rec.InvoiceNumber, rec.AccountCode, -rec.Amount, rec.CategoryCode);
                                    // A failure to clear Has_Pending_EFT is added to the result
                                    // but does not stop or roll back the reversal.
                                    var updateResult = _UpdateHasPendingEft(rec.InvoiceNumber, false);
                                    if (updateResult.Problem != ProcessProblem.None)
                                    {
                                        message = string.Format(Properties.Resources.ProcessProblemUpdatePendingEft, rec.InvoiceNumber, false);
                                        result.AddProblem(new ProcessProblemItem(ProcessProblem.UpdatePendingEft, message));
                                    }
                                    continue;
                                }
                                // The accounting period is closed - create a new invoice for the amount
                                message = string.Format(Properties.Resources.PostPaymentsInvoiceClosedPeriodNew, rec.InvoiceNumber, rec.Amount);
                                _logger.Write(message);
                                SEFTLogger.Write(message);
                                // This PaymentApplication only carries the invoice id and branch
                                // into _CreateInvoice. Its Invoice type makes _CreateInvoice take
                                // the account code from the original invoice.
                                paymentApplication = new PaymentApplication()
                                {
                                    DetailType = DetailType.Invoice,
                                    Id = rec.InvoiceId,
                                    BranchId = _GetBranchId(rec.InvoiceId)
                                };
                                _CreateInvoice(paymentApplication, rec.Amount, rec.InvoiceNumber);
                                continue;
                            case DetailType.Miscellaneous:
                                code = "M";
                                message = string.Format(Properties.Resources.PostPaymentsCreateDepositCheckDetail, code, -rec.Amount, "Account: " + rec.AccountCode + " Category: " + rec.CategoryCode);
                                _logger.Write(message);
                                SEFTLogger.Write(message);
                                // Offsets a miscellaneous line with the same account and category.
                                // The unapplied cash id, advance deposit id and invoice number
                                // arguments are all passed as 1.
                                _CreateDepositCheckDetail(_depositBatch.DepositBatchId, depositCheck.Id, code, 1, 1,
                                    1, rec.AccountCode, -rec.Amount, rec.CategoryCode);
                                continue;
                            case DetailType.AdvancedDeposit:
                                paymentApplication = _GetPaymentApplication(DetailType.AdvancedDeposit, rec.AdvancedDepositId);
                                // A missing advance deposit is only logged. The loop moves on, and
                                // the result stays free of problems for that line.
                                if (paymentApplication == null)
                                {
                                    message = string.Format(Properties.Resources.ProcessProblemReversePostGetPaymentApplicationFailed, achId, DetailType.AdvancedDeposit, rec.AdvancedDepositId.ToString());
                                    _logger.Write(message);
                                    SEFTLogger.Write(message);
                                    continue;
                                }
                                code = "A";
                                message = string.Format(Properties.Resources.PostPaymentsCreateDepositCheckDetail, code, -rec.Amount, "Advance Deposit ID:" + rec.AdvancedDepositId.ToString());
                                _logger.Write(message);
                                SEFTLogger.Write(message);
                                paymentApplication.CustomerNumber = qualelixTransaction.CustomerNumber;
                                // The new detail line first points at the original advance
                                // deposit. When that deposit is unused, _UpdateDepositCheckDetail
                                // later points it at the replacement record instead.
                                _newDepositCheckDetailId = _CreateDepositCheckDetail(_depositBatch.DepositBatchId, depositCheck.Id, code, 1, rec.AdvancedDepositId, 1,
                                    rec.AccountCode, -rec.Amount, rec.CategoryCode);
                                // Unused deposit: its balance is zeroed and it is marked reversed.
                                // Then a negative replacement record is created that is already
                                // fully used and also marked reversed, so neither record can be
                                // applied to an invoice again.
                                if (paymentApplication.UsedAmount == decimal.Zero)    // qualelix has not applied this paid in full deposit to an invoice
                                {
                                    _ZeroPaymentApplicationBalance(paymentApplication);
                                    _SetReversedOnPaymentApplication(DetailType.AdvancedDeposit, paymentApplication.Id);
                                    // UsedAmount was just set equal to Amount, so the logged value
                                    // equals -Amount; a 50.00 deposit logs -50.00.
                                    message = string.Format(Properties.Resources.PostPaymentsCreateAdvanceDeposit, _newDepositCheckId, -paymentApplication.UsedAmount);
                                    _logger.Write(message);
                                    SEFTLogger.Write(message);
                                    var paNumber = _AdvanceDepositAdd(_newDepositCheckId, _customerNumber, DateTime.Today, paymentApplication.JobNumber,
                                        -paymentApplication.Amount, true);
                                    _SetReversedOnPaymentApplication(DetailType.AdvancedDeposit, paNumber);
                                    _UpdateDepositCheckDetail(_newDepositCheckDetailId, paNumber, paymentApplication.DetailType);
                                }
                                else    // payment has already been applied to invoices - 'unwind' the payment application
                                {
                                    // Used deposit: _UnwindPaymentApplication also offsets every
                                    // invoice, miscellaneous line or nested application that the
                                    // deposit had paid.
                                    _UnwindPaymentApplication(paymentApplication);
                                    _SetReversedOnPaymentApplication(DetailType.AdvancedDeposit, paymentApplication.Id);
                                }
                                continue;
                            case DetailType.UnappliedCash:
                                // Same steps as the advance deposit case, using the unapplied cash
                                // tables. The line is keyed by its UnappliedCashId, and no job
                                // number is involved.
                                paymentApplication = _GetPaymentApplication(DetailType.UnappliedCash, rec.UnappliedCashId);
                                if (paymentApplication == null)
                                {
                                    message = string.Format(Properties.Resources.ProcessProblemReversePostGetPaymentApplicationFailed, achId, DetailType.UnappliedCash, rec.UnappliedCashId.ToString());
                                    _logger.Write(message);
                                    SEFTLogger.Write(message);
                                    continue;
                                }
                                code = "U";
                                message = string.Format(Properties.Resources.PostPaymentsCreateDepositCheckDetail, code, -rec.Amount, "Unapplied Cash ID:" + rec.UnappliedCashId.ToString());
                                _logger.Write(message);
                                SEFTLogger.Write(message);
                                paymentApplication.CustomerNumber = qualelixTransaction.CustomerNumber;
                                // The unapplied cash id goes in the fourth argument, the slot the
                                // advance deposit case fills with 1.
                                _newDepositCheckDetailId = _CreateDepositCheckDetail(_depositBatch.DepositBatchId, depositCheck.Id, code, rec.UnappliedCashId, 1, 1,
                                    rec.AccountCode, -rec.Amount, rec.CategoryCode);
                                if (paymentApplication.UsedAmount == decimal.Zero)    // qualelix has not applied this paid in full deposit to an invoice
                                {
                                    _ZeroPaymentApplicationBalance(paymentApplication);
                                    _SetReversedOnPaymentApplication(DetailType.UnappliedCash, paymentApplication.Id);
                                    message = string.Format(Properties.Resources.PostPaymentsCreateUnappliedCash, _newDepositCheckId, -paymentApplication.UsedAmount);
                                    _logger.Write(message);
                                    SEFTLogger.Write(message);
                                    var paNumber = _UnappliedCashAdd(_newDepositCheckId, _customerNumber, DateTime.Today, -paymentApplication.Amount, true);
                                    _SetReversedOnPaymentApplication(DetailType.UnappliedCash, paNumber);
                                    _UpdateDepositCheckDetail(_newDepositCheckDetailId, paNumber, paymentApplication.DetailType);
                                }
                                else    // payment has already been applied to invoices - 'unwind' the payment application
                                {
                                    _UnwindPaymentApplication(paymentApplication);
                                    _SetReversedOnPaymentApplication(DetailType.UnappliedCash, paymentApplication.Id);
                                }
                                continue;
                        }
                    }
                    // Commit and release happen before _CustomerAge runs. Its returned
                    // ProcessProblemItem is not checked here, so an aging failure does not affect
                    // the reversal result.
                    CommitTransaction();
                    transactionBegan = false;
                    _TransactionHandler.ReleaseLock(lockResult.LockTableId);
                    lockAcquired = false;
                    _CustomerAge(qualelixTransaction.CustomerNumber);
                }
            }
            catch (Exception e)
            {
                if (transactionBegan)
                {
                    RollbackTransaction();
                }
                if (lockAcquired)
                {
                    _TransactionHandler.ReleaseLock(lockResult.LockTableId);
                }
                result.AddProblem(new ProcessProblemItem() { Problem = ProcessProblem.ExceptionThrownNonProcessEnding, Exception = e, Message = "ReversePosting: " + string.Format(Properties.Resources.ProcessProblemReversePostException, achId) });
            }
            return result;
        }

        /// <summary>
        /// Called recursively. It zeroes the application, creates a negative replacement record on
        /// the reversal check, then walks the original application's detail rows. Open-period
        /// invoices get their payment lowered, closed-period invoices get a new invoice,
        /// miscellaneous lines get an offset, and nested applications are unwound in turn when they
        /// have been used.
        /// </summary>
        private void _UnwindPaymentApplication(PaymentApplication paymentApplication)
        {
            // used when a payment is unapplied Cash is being reversed; insures that the reversal payment will not be contributed again to this unapplied cash
            // applications and generates a message alerting the user if money had to be 'pulled' from this application into another invoice or invoices
            var message = string.Format(Properties.Resources.PostPaymentsEnterUnwind, paymentApplication.DetailType, paymentApplication.Id);
            _logger.Write(message);
            SEFTLogger.Write(message);
            // Sets UsedAmount to Amount on both the object and the row before the replacement is
            // made, so the original can no longer supply money.
            _ZeroPaymentApplicationBalance(paymentApplication);
            var invoiceId = 0;
            int newPaymentApplicationId;
            List<PaymentApplicationDetail> paymentApplicationDetails;
            switch (paymentApplication.DetailType)
            {
                case DetailType.UnappliedCash:
                    message = string.Format(Properties.Resources.PostPaymentsCreateUnappliedCash, _newDepositCheckId, -paymentApplication.UsedAmount);
                    _logger.Write(message);
                    SEFTLogger.Write(message);
                    // The replacement is born fully used (used amount equals its negative amount),
                    // and the next line marks it reversed.
                    newPaymentApplicationId = _UnappliedCashAdd(_newDepositCheckId, _customerNumber, DateTime.Today, -paymentApplication.Amount, true);
                    _SetReversedOnPaymentApplication(DetailType.UnappliedCash, newPaymentApplicationId);
                    // _newDepositCheckDetailId belongs to the line that started the reversal; only
                    // the outermost level points it at its new record (see below the switch).
                    _UpdateDepositCheckDetail(_newDepositCheckDetailId, newPaymentApplicationId, paymentApplication.DetailType);
                    // The details are read for the original application id. The offsets written
                    // below go onto the replacement record instead.
                    paymentApplicationDetails = _GetPaymentApplicationDetails(DetailType.UnappliedCash, paymentApplication.Id);
                    break;
                case DetailType.AdvancedDeposit:
                    message = string.Format(Properties.Resources.PostPaymentsCreateAdvanceDeposit, _newDepositCheckId, -paymentApplication.UsedAmount);
                    _logger.Write(message);
                    SEFTLogger.Write(message);
                    newPaymentApplicationId = _AdvanceDepositAdd(_newDepositCheckId, _customerNumber, DateTime.Today, paymentApplication.JobNumber, -paymentApplication.Amount, true);
                    _SetReversedOnPaymentApplication(DetailType.AdvancedDeposit, newPaymentApplicationId);
                    _UpdateDepositCheckDetail(_newDepositCheckDetailId, newPaymentApplicationId, paymentApplication.DetailType);
                    paymentApplicationDetails = _GetPaymentApplicationDetails(DetailType.AdvancedDeposit, paymentApplication.Id);
                    break;
                // Invoice and miscellaneous applications have no detail table, so the method
                // returns with nothing written after the zeroing step.
                default: return;
            }
            // Nested levels have no reversal detail line of their own, so they update no line.
            _newDepositCheckDetailId = 0;
            foreach (var paDetail in paymentApplicationDetails)
            {
                bool postPeriodIsOpen;
                PaymentApplication nestedApplication;
                switch (paDetail.TypeUaim)
                {
                    case "I":
                        // The period is judged by the posting date of the invoice the money was
                        // applied to, not by today's date.
                        postPeriodIsOpen = _IsAccountingPeriodOpen(paDetail.InvoicePostingDate);
                        if (postPeriodIsOpen)
                        {
                            message = string.Format(Properties.Resources.PostPaymentsInvoiceOpenPeriodAdjust, paDetail.InvoiceId, -paDetail.Amount);
                            _logger.Write(message);
                            SEFTLogger.Write(message);
                            // The amount is passed negated. A 30.00 application therefore lowers
                            // Payment by 30.00 and raises Net_Due by 30.00, so the invoice is owed
                            // again.
                            _AdjustInvoicePaymentAndNetDue(paDetail.InvoiceId, -paDetail.Amount);
                            // The break (and the one for the closed period) falls through to the
                            // offsetting "I" detail written after the switch.
                            break;
                        }
                        message = string.Format(Properties.Resources.PostPaymentsInvoiceClosedPeriodNew, paDetail.InvoiceNumber, paDetail.Amount);
                        _logger.Write(message);
                        SEFTLogger.Write(message);
                        // The new invoice id is kept in invoiceId so that the offset detail after
                        // the switch points at it rather than at the closed original.
                        invoiceId = _CreateInvoice(paymentApplication, paDetail.Amount, paDetail.InvoiceNumber);
                        break;
                    case "M":
                        message = string.Format(Properties.Resources.PostPaymentsOffsetDetail, "M", -paDetail.Amount);
                        _logger.Write(message);
                        SEFTLogger.Write(message);
                        // The miscellaneous offset goes on the replacement record with the same
                        // account and category. The continue skips the invoice-only code below the
                        // switch.
                        _AddPaymentApplicationDetail(new PaymentApplicationDetail()
                        {
                            DetailType = paymentApplication.DetailType,
                            Amount = -paDetail.Amount,
                            MiscellaneousAccount = paDetail.MiscellaneousAccount,
                            CategoryCode = paDetail.CategoryCode,
                            ParentTableId = newPaymentApplicationId,
                            Date = DateTime.Today,
                            TypeUaim = "M"
                        });
                        continue;
                    case "U":
                        // A nested application with a used balance is unwound recursively. Its
                        // replacement also hangs off _newDepositCheckId, and because
                        // _newDepositCheckDetailId is now 0 it touches no detail line.
                        nestedApplication = _GetPaymentApplication(DetailType.UnappliedCash, paDetail.UnappliedCashId);
                        if (nestedApplication.UsedAmount > decimal.Zero)
                        {
                            _UnwindPaymentApplication(nestedApplication);
                        }
                        else
                        {
                            _ZeroPaymentApplicationBalance(nestedApplication);
                            _SetReversedOnPaymentApplication(DetailType.UnappliedCash, nestedApplication.Id);
                        }
                        continue;
                    case "A":
                        nestedApplication = _GetPaymentApplication(DetailType.AdvancedDeposit, paDetail.AdvanceDepositId);
                        if (nestedApplication.UsedAmount > decimal.Zero)
                        {
                            _UnwindPaymentApplication(nestedApplication);
                        }
                        else
                        {
                            _ZeroPaymentApplicationBalance(nestedApplication);
                            _SetReversedOnPaymentApplication(DetailType.AdvancedDeposit, nestedApplication.Id);
                        }
                        continue;
                    default:
                        continue;
                }
                // Open period: the original invoice id. Closed period: the id of the new invoice
                // made above.
                var parentTableId = postPeriodIsOpen ? paDetail.InvoiceId : invoiceId;
                message = string.Format(Properties.Resources.PostPaymentsOffsetDetail, "I", -paDetail.Amount);
                _logger.Write(message);
                SEFTLogger.Write(message);
                // The invoice number is read from AR_Invoice for the chosen id; _GetInvoiceNumber
                // gives 0 when no row matches.
                _AddPaymentApplicationDetail(new PaymentApplicationDetail()
                {
                    DetailType = paymentApplication.DetailType,
                    Amount = -paDetail.Amount,
                    InvoiceId = parentTableId,
                    InvoiceNumber = _GetInvoiceNumber(parentTableId),
                    ParentTableId = newPaymentApplicationId,
                    Date = DateTime.Today,
                    TypeUaim = "I"
                });
            }
        }

        /// <summary>
        /// Points a deposit check detail line at a replacement unapplied cash or advance deposit
        /// record. Miscellaneous and any other type leave the line as it is.
        /// </summary>
        private void _UpdateDepositCheckDetail(int depositCheckDetailId, int paymentApplicationId, DetailType detailType)
        {
            string column;
            switch (detailType)
            {
                case DetailType.AdvancedDeposit:
                    column = "Advance_Deposit_Id";
                    break;
                case DetailType.UnappliedCash:
                    column = "Unapplied_Cash_Id";
                    break;
                case DetailType.Miscellaneous:
                default:
                    return;
            }
            // The column name comes only from the two literals in the switch above; both values
            // are sent as parameters.
            using (var cmd = new SqlCommand($"update AR_Deposit_Check_Detail set {column} = @paymentApplicationId " 
                                                                                + "where Deposit_Check_Detail_Id = @depositCheckDetailId", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@paymentApplicationId", paymentApplicationId);
                cmd.Parameters.AddWithValue("@depositCheckDetailId", depositCheckDetailId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the invoices tied to an ACH id through SEFT_Get_ACH_Invoices. It uses the current
        /// Transaction, so rows written earlier in the same posting are visible.
        /// </summary>
        public IList<AchInvoice> GetAchInvoices(int achId)
        {
            using (var cmd = new SqlCommand("dbo.SEFT_Get_ACH_Invoices", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@ach_id", achId);
                using (var dr = cmd.ExecuteReader())
                {
                    return AchInvoice.ReadAchInvoices(dr);
                }
            }
        }

        /// <summary>
        /// Links an ACH invoice row to the detail line that paid it, and returns the affected row
        /// count. _PostTransaction treats a count of 0 as a failure.
        /// </summary>
        private int _UpdateAchInvoice(int achInvoiceId, int depositCheckDetailId)
        {
            using (var cmd = new SqlCommand("dbo.SEFT_Update_ACH_Invoice", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@ach_invoice_id", achInvoiceId);
                cmd.Parameters.AddWithValue("@deposit_check_detail_id", depositCheckDetailId);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// PostPayment uses the passed in batch and posts the transaction to it
        /// </summary>
        /// <param name="transaction"></param>
        /// <returns></returns>
        private ProcessProblemItem _PostTransaction(ITransPostingInfo transaction)
        {
            // Reference and RegisterType are set before Start() is called, and Start() must
            // produce a non-zero PostingId for the posting to go on.
            Reference = transaction.CustomerNumber;
            RegisterType = "PYMT";
            ProcessProblemItem result;
            try
            {
                Start();
                if (PostingId == 0)
                {
                    result = new ProcessProblemItem() { Problem = ProcessProblem.PostPaymentsPostingStart, Message = "_PostTransaction: Customer number '" + transaction.CustomerNumber + "' - " + string.Format(Properties.Resources.ProcessProblemPostTransactionPostingStart, transaction.AchId) };
                    return result;
                }
            }
            catch (Exception e)
            {
                result = new ProcessProblemItem() { Problem = ProcessProblem.PostPaymentsPostingStart, Message = "_PostTransaction: Customer number '" + transaction.CustomerNumber + "' - " + string.Format(Properties.Resources.ProcessProblemPostTransactionPostingStart, transaction.AchId), Exception = e };
                return result;
            }
            // The same sign rule as in DoPosting, so the check amount matches the change already
            // added to the batch totals.
            var invoiceAmount = transaction.IsCredit ? -transaction.InvoiceAmount : transaction.InvoiceAmount;
            // Requires _depositBatch, which _CreateOrUpdateBatch sets during the same DoPosting
            // call. The batch name goes into Memo so that funding can find this check later.
            var depositCheck = new DepositCheck()
            {
                DepositBatchId = _depositBatch.DepositBatchId,
                TransactionDate = PostingDate,
                PaymentMethod = transaction.PaymentMethodCode,
                PayeeType = PayeeType.Customer,
                CustomerNumber = transaction.CustomerNumber,
                VendorCode = string.Empty,
                EmployeeCode = string.Empty,
                Other = string.Empty,
                CheckNumber = "ACH Processing",
                CheckDate = PostingDate,
                Amount = invoiceAmount,
                Memo = _batchName,
                BranchCode = _branchCode,
                HasImage = "N"
            };
            try
            {
                // A returned id of 0 is treated as a failed insert; the caller then rolls back.
                depositCheck.Id = _CreateDepositCheck(depositCheck, transaction.AchId);
                if (depositCheck.Id == 0)
                {
                    result = new ProcessProblemItem() { Problem = ProcessProblem.PostPaymentsCreateDepositCheck, Message = string.Format("_PostTransaction: Customer number '{0}', amount {1:F} - ", transaction.CustomerNumber, invoiceAmount)
                    + string.Format(Properties.Resources.ProcessProblemPostTransactionDepositCheck, transaction.AchId) };
                    return result;
                }
            }
            catch (Exception e)
            {
                result = new ProcessProblemItem() {
                    Problem = ProcessProblem.PostPaymentsCreateDepositCheck, Message = string.Format("_PostTransaction: Customer number '{0}', amount {1:F} - ", transaction.CustomerNumber, invoiceAmount) +
                    string.Format(Properties.Resources.ProcessProblemPostTransactionDepositCheck, transaction.AchId), Exception = e};
                return result;
            }
            SEFTLogger.Write($"_PostTransaction: Created deposit check - {depositCheck}");
            // A value of 1 is passed for these ids on detail lines that do not refer to an
            // unapplied cash or advance deposit record.
            var unappliedCashId = 1;
            var advanceDepositId = 1;
            // Money still left to apply across invoices in the "I" case; any leftover is placed
            // into unapplied cash further down.
            var invoiceAmountBalance = invoiceAmount;
            // Apply money to advanced deposit or unapplied cash when indicated
            IList<AchInvoice> achInvoices;
            switch (transaction.TypeUAIM)
            {
                // The whole amount becomes a new unapplied cash record on this check; its detail
                // line is written after the switch.
                case "U":
                    try
                    {
                        unappliedCashId =
                            _UnappliedCashAdd(depositCheck.Id, transaction.CustomerNumber, PostingDate, invoiceAmount);
                        if (unappliedCashId == 0)
                        {
                            result = new ProcessProblemItem()
                            { Problem = ProcessProblem.PostPaymentsCreateUnappliedCash, Message = string.Format("_PostTransaction: Customer number '{0}', amount {1:F} - ", transaction.CustomerNumber, invoiceAmount)
                                + string.Format(Properties.Resources.ProcessProblemPostTransactionUnappliedCash, transaction.AchId) };
                            return result;
                        }
                    }
                    catch (Exception e)
                    {
                        result = new ProcessProblemItem()
                        {
                            Problem = ProcessProblem.PostPaymentsCreateUnappliedCash, Message = string.Format("_PostTransaction: Customer number '{0}', amount {1:F} - ", transaction.CustomerNumber, invoiceAmount) + 
                            string.Format(Properties.Resources.ProcessProblemPostTransactionUnappliedCash, transaction.AchId), Exception = e};
                        return result;
                    }
                    break;
                // The whole amount becomes an advance deposit tied to the transaction's job
                // number.
                case "A":
                    try
                    {
                        advanceDepositId = _AdvanceDepositAdd(depositCheck.Id, transaction.CustomerNumber, PostingDate, transaction.JobNumber, invoiceAmount);
                        if (advanceDepositId == 0)
                        {
                            result = new ProcessProblemItem()
                            { Problem = ProcessProblem.PostPaymentsCreateAdvanceDeposit, Message = string.Format("_PostTransaction: Customer number '{0}', amount {1:F} - ", transaction.CustomerNumber, invoiceAmount) + 
                            string.Format(Properties.Resources.ProcessProblemPostTransactionAdvanceDeposit, transaction.AchId) };
                            return result;
                        }
                    }
                    catch (Exception e)
                    {
                        result = new ProcessProblemItem()
                        { Problem = ProcessProblem.PostPaymentsCreateAdvanceDeposit, Message = string.Format("_PostTransaction: Customer number '{0}', amount {1:F} - ", transaction.CustomerNumber, invoiceAmount) + 
                        string.Format(Properties.Resources.ProcessProblemPostTransactionAdvanceDeposit, transaction.AchId), Exception = e};
                        return result;
                    }
                    break;
                // Miscellaneous needs no side record, only the single detail line written after
                // the switch.
                case "M":
                    break;
                // Locate and apply money to balance due invoices
                case "I":
                    try
                    {
                        achInvoices = GetAchInvoices(transaction.AchId);
                    }
                    catch (Exception e)
                    {
                        result = new ProcessProblemItem()
                        { Problem = ProcessProblem.PostPaymentsCreateDepositCheckDetail, Message = string.Format("_PostTransaction: Customer number '{0}' - ", transaction.CustomerNumber) + 
                        string.Format("Error retrieving ACH invoices for ACH Id {0}", transaction.AchId), Exception = e };
                        return result;
                    }
                    // Invoices are paid in the order the procedure returns them, until the payment
                    // runs out.
                    foreach (var achInvoice in achInvoices)
                    {
                        // Each invoice gets the smaller of its net due and its amount, capped by
                        // the money left. Example: a payment of 150 against invoices due 100 and
                        // 80 applies 100, then 50, and the loop stops at zero.
                        var amountApplied = achInvoice.InvoiceNetDue > achInvoice.InvoiceAmount ? achInvoice.InvoiceAmount : achInvoice.InvoiceNetDue;
                        if (invoiceAmountBalance < amountApplied)
                        { amountApplied = invoiceAmountBalance; }
                        int newDepositCheckDetailId;
                        try
                        {
                            // TypeUAIM is "I" here. Every detail line carries the invoice number
                            // and the unapplied cash and advance deposit ids, which are both 1.
                            newDepositCheckDetailId = _CreateDepositCheckDetail(_depositBatch.DepositBatchId, depositCheck.Id, transaction.TypeUAIM,
                                unappliedCashId, advanceDepositId, achInvoice.InvoiceNumber, transaction.AccountCode, amountApplied, transaction.CategoryCode);
                            if (newDepositCheckDetailId == 0)
                            {
                                result = new ProcessProblemItem()
                                { Problem = ProcessProblem.PostPaymentsCreateDepositCheckDetail, Message = string.Format("_PostTransaction: Customer number '{0}', invoice number {1}, amount {2:F} - ", transaction.CustomerNumber, achInvoice.InvoiceNumber, amountApplied) + 
                                string.Format(Properties.Resources.ProcessProblemPostTransactionDepositCheckDetail, transaction.AchId)};
                                return result;
                            }
                        }
                        catch (Exception e)
                        {
                            result = new ProcessProblemItem()
                            { Problem = ProcessProblem.PostPaymentsCreateDepositCheckDetail, Message = string.Format("_PostTransaction: Customer number '{0}', invoice number {1}, amount {2:F} - ", transaction.CustomerNumber, achInvoice.InvoiceNumber, amountApplied) + 
                            string.Format(Properties.Resources.ProcessProblemPostTransactionDepositCheckDetail, transaction.AchId), Exception = e};
                            return result;
                        }
                        try
                        {
                            if (_UpdateAchInvoice(achInvoice.AchInvoiceId, newDepositCheckDetailId) == 0)
                            {
                                result = new ProcessProblemItem()
                                { Problem = ProcessProblem.PostPaymentsAchInvoiceUpdate, Message = "_PostTransaction: Customer number '" + transaction.CustomerNumber + "' - " + string.Format(Properties.Resources.ProcessProblemPostTransactionAchInvoice, achInvoice.AchInvoiceId, newDepositCheckDetailId, transaction.AchId) };
                                return result;
                            }
                        }
                        catch (Exception e)
                        {
                            result = new ProcessProblemItem()
                            { Problem = ProcessProblem.PostPaymentsAchInvoiceUpdate, Message = "_PostTransaction: Customer number '" + transaction.CustomerNumber + "' - " + string.Format(Properties.Resources.ProcessProblemPostTransactionAchInvoice, achInvoice.AchInvoiceId, newDepositCheckDetailId, transaction.AchId), Exception = e};
                            return result;
                        }
                        invoiceAmountBalance -= amountApplied;
                        // Once the balance reaches zero, the remaining invoices get no detail line
                        // and their ACH invoice rows stay unlinked.
                        if (invoiceAmountBalance <= decimal.Zero)
                        { break; }
                    }
                    break;
                default:
                    // An unknown type returns an error after the deposit check was already
                    // inserted; the caller's rollback removes it.
                    result = new ProcessProblemItem()
                    { Problem = ProcessProblem.PostPaymentsBadTransactionType, Message = "_PostTransaction: Customer number '" + transaction.CustomerNumber + "' - " + string.Format(Properties.Resources.ProcessProblemPostTransactionBadTransactionType, transaction.TypeUAIM , transaction.AchId)};
                    return result;
            }
            if (transaction.TypeUAIM == "I")
            {
                // Leftover after the invoices (for example, 150 paid against 100 due leaves 50)
                // goes into a new unapplied cash record plus a "U" detail line with invoice number
                // 0.
                if (invoiceAmountBalance > decimal.Zero)
                {
                    try
                    {
                        unappliedCashId = _UnappliedCashAdd(depositCheck.Id, transaction.CustomerNumber, PostingDate, invoiceAmountBalance);
                        if (unappliedCashId == 0)
                        {
                            result = new ProcessProblemItem()
                            { Problem = ProcessProblem.PostPaymentsCreateUnappliedCash, Message = string.Format("_PostTransaction: Customer number '{0}', deposit check Id {1}, remaining balance {2:F} - ", transaction.CustomerNumber, depositCheck.Id, invoiceAmountBalance) + 
                            string.Format(Properties.Resources.ProcessProblemPostTransactionUnappliedCash, transaction.AchId)};
                            return result;
                        }
                    }
                    catch (Exception e)
                    {
                        result = new ProcessProblemItem()
                        { Problem = ProcessProblem.PostPaymentsCreateUnappliedCash, Message = string.Format("_PostTransaction: Customer number '{0}', deposit check Id {1}, remaining balance {2:F} - ", transaction.CustomerNumber, depositCheck.Id, invoiceAmountBalance) + 
                        string.Format(Properties.Resources.ProcessProblemPostTransactionUnappliedCash, transaction.AchId), Exception = e};
                        return result;
                    }
                    try
                    {
                        var newDepositCheckDetailId = _CreateDepositCheckDetail(_depositBatch.DepositBatchId, depositCheck.Id, "U", unappliedCashId,
                            advanceDepositId, 0, transaction.AccountCode, invoiceAmountBalance, transaction.CategoryCode);
                        if (newDepositCheckDetailId == 0)
                        {
                            result = new ProcessProblemItem()
                            { Problem = ProcessProblem.PostPaymentsCreateDepositCheckDetail, Message = string.Format("_PostTransaction: Customer number '{0}', deposit check Id {1}, remaining balance {2:F} - ", transaction.CustomerNumber, depositCheck.Id, invoiceAmountBalance) + 
                            string.Format(Properties.Resources.ProcessProblemPostTransactionDepositCheckDetail, transaction.AchId)};
                            return result;
                        }
                    }
                    catch (Exception e)
                    {
                        result = new ProcessProblemItem()
                        {
                            Problem = ProcessProblem.PostPaymentsCreateDepositCheckDetail, Message = string.Format("_PostTransaction: Customer number '{0}', deposit check Id {1}, remaining balance {2:F} - ", transaction.CustomerNumber, depositCheck.Id, invoiceAmountBalance) + 
                            string.Format(Properties.Resources.ProcessProblemPostTransactionDepositCheckDetail, transaction.AchId), Exception = e};
                        return result;
                    }
                }
            }
            else
            {
                try
                {
                    // The U, A and M types get one detail line for the full amount, pointing at
                    // the record created in the switch.
                    var newDepositCheckDetailId = _CreateDepositCheckDetail(_depositBatch.DepositBatchId, depositCheck.Id,
                        transaction.TypeUAIM, unappliedCashId,
                        advanceDepositId, 0, transaction.AccountCode, invoiceAmount, transaction.CategoryCode);
                    if (newDepositCheckDetailId == 0)
                    {
                        result = new ProcessProblemItem()
                        { Problem = ProcessProblem.PostPaymentsCreateDepositCheckDetail, Message = string.Format("_PostTransaction: Customer number '{0}', deposit check Id {1}, amount {2:F} - ", transaction.CustomerNumber, depositCheck.Id, invoiceAmount) + 
                        string.Format(Properties.Resources.ProcessProblemPostTransactionDepositCheckDetail, transaction.AchId)};
                        return result;
                    }
                }
                catch (Exception e)
                {
                    result = new ProcessProblemItem()
                    { Problem = ProcessProblem.PostPaymentsCreateDepositCheckDetail, Message = string.Format("_PostTransaction: Customer number '{0}', deposit check Id {1}, amount {2:F} - ", transaction.CustomerNumber, depositCheck.Id, invoiceAmount) + 
                    string.Format(Properties.Resources.ProcessProblemPostTransactionDepositCheckDetail, transaction.AchId), Exception = e};
                    return result;
                }
            }
            // Post the money to FW
            try
            {
                // ConfirmDepositCheckRegister reports through the base class's ErrorCode; any
                // value other than "0" fails the posting, with ErrorDescription in the message.
                ConfirmDepositCheckRegister(depositCheck.Id);
                if (ErrorCode != "0")
                {
                    result = new ProcessProblemItem() { Problem = ProcessProblem.GeneralFailure, Message = "_PostTransaction: Customer number '" + transaction.CustomerNumber + "' - " + $"Register error for deposit check Id {depositCheck.Id}, ACH Id {transaction.AchId}: {ErrorDescription}"};
                    return result;
                }
            }
            catch (Exception e)
            {
                result = new ProcessProblemItem() { Problem = ProcessProblem.GeneralFailure, Message = "_PostTransaction: Customer number '" + transaction.CustomerNumber + "' - " + string.Format("Register error for deposit check Id {0}, ACH Id {1}", depositCheck.Id, transaction.AchId), Exception = e};
                return result;
            }
            try
            {
                // ACH_Post receives the ACH id and the deposit check id.
                _PostPayment(transaction.AchId, depositCheck.Id);
            }
            catch (Exception e)
            {
                result = new ProcessProblemItem() { Problem = ProcessProblem.PostPaymentsException, Message = "_PostTransaction: Customer number '" + transaction.CustomerNumber + "' - " + string.Format("Error posting payment for deposit check Id {0}, ACH Id {1}", depositCheck.Id, transaction.AchId), Exception = e};
                return result;
            }
            // An aging failure here ends the posting and causes a rollback, while ReversePosting
            // ignores the same call's result.
            result = _CustomerAge(transaction.CustomerNumber);
            if (result.Problem != ProcessProblem.None)
            { return result; }
            // Credits get no collection event. Payments record one carrying the deposit check
            // amount and a zero balance.
            if (!transaction.IsCredit)
            {
                // This routine updates Qualelix's collection event log (in AR_Acct_CEvt) for the customer whose account is being paid via EFT.
                var collectionEvent = new CollectionEvent()
                {
                    CustomerNumber = transaction.CustomerNumber,
                    CollectionStatusCode = "N/A",
                    CollectionActivityCode = "Posted Payment",
                    CollectionActivityId = 7,
                    PostingDate = PostingDate,
                    Description = "EFT Payment Posted",
                    UserCode = UserCode,
                    Payment = depositCheck.Amount,
                    Balance = decimal.Zero,
                };
                var collectionsHandler = new PaymentProcessing.Data.Collections.CollectionsHandler();
                try
                {
                    collectionsHandler.Add(collectionEvent, Connection, Transaction);
                }
                catch (Exception e)
                {
                    result = new ProcessProblemItem() { Problem = ProcessProblem.PostPaymentsException, Message = "_PostTransaction: Customer number '" + transaction.CustomerNumber + "' - " + string.Format("Error adding collection event for deposit check Id {0}, ACH Id {1}", depositCheck.Id, transaction.AchId), Exception = e};
                    return result;
                }
            }
            try
            {
                // Finish() is the last step that can fail; if it throws, the caller rolls back all
                // the work above.
                Finish();
            }
            catch (Exception e)
            {
                result = new ProcessProblemItem() { Problem = ProcessProblem.PostPaymentsException, Message = "_PostTransaction: Customer number '" + transaction.CustomerNumber + "' - " + string.Format("Error in Posting_End for deposit check Id {0}, ACH Id {1}", depositCheck.Id, transaction.AchId), Exception = e};
                return result;
            }
            // Posted is set only once every step has succeeded.
            transaction.Posted = true;
            return new ProcessProblemItem() { Problem = ProcessProblem.None };
        }

        /// <param name="currBatch">Created for FNDACH/Z Transaction batch name</param>
        private ProcessProblemItem _PostFundingTransaction(ITransPostingInfo transaction, string currBatch, decimal invoiceAmount)
        {
            // Only when the current batch name contains "Z Transaction" is the settlement amount
            // kept. In every other case, including an empty name, the transaction's signed
            // InvoiceAmount is used instead.
            if (!currBatch.Contains("Z Transaction"))
            {
                invoiceAmount = transaction.IsCredit ? -transaction.InvoiceAmount : transaction.InvoiceAmount;
            }
            // Extract the deposit check for this ach_id
            DepositCheck depositCheck;
            try
            {
                // Either a null result or an Id of 0 counts as not found, and the problem message
                // includes the batch name and amount that were searched for.
                depositCheck = _GetDepositCheck(transaction.AchId, currBatch, invoiceAmount);
                if ((depositCheck == null) || (depositCheck.Id == 0))
                { return new ProcessProblemItem() { Problem = ProcessProblem.NullDepositCheck, Message = string.Format("_PostFundingTransaction: Deposit check not found for ACH Id {0}, Batch '{1}', Amount = {2:F}", transaction.AchId, currBatch, invoiceAmount) }; }
            }
            catch (Exception e)
            {
                return new ProcessProblemItem() { Problem = ProcessProblem.NullDepositCheck, Message = string.Format("_PostFundingTransaction: Error retrieving deposit check for ACH Id {0}, Batch '{1}', Amount = {2:F}", transaction.AchId, currBatch, invoiceAmount), Exception = e };
            }
            SEFTLogger.Write($"_PostFundingTransaction: Deposit check - {depositCheck}");
            // Extract the deposit batch for this deposit check
            DepositBatch depositBatch;
            try
            {
                // The check's own batch id is tried first when it is above 1; otherwise the batch
                // is looked up by the current batch name.
                depositBatch = _GetDepositBatch(depositCheck.DepositBatchId, currBatch);
                if ((depositBatch == null) || (depositBatch.DepositBatchId == 0))
                { return new ProcessProblemItem() { Problem = ProcessProblem.GeneralMethodReturnedNull, Message = string.Format("_PostFundingTransaction: Deposit batch Id {0}, description '{1}' ", depositCheck.DepositBatchId, currBatch) + 
                    string.Format("not found while processing deposit check Id {0}, ACH Id {1}", depositCheck.Id, transaction.AchId)}; }
            }
            catch (Exception e)
            {
                return new ProcessProblemItem() { Problem = ProcessProblem.GeneralMethodReturnedNull, Message = string.Format("_PostFundingTransaction: Error retrieving deposit batch Id {0}, description '{1}' ", depositCheck.DepositBatchId, currBatch) +
                    string.Format("while processing deposit check Id {0}, ACH Id {1}", depositCheck.Id, transaction.AchId), Exception = e };
            }
            SEFTLogger.Write($"_PostFundingTransaction: Deposit batch - {depositBatch}");
            // A check already in a batch whose description contains FNDACH is not moved; it goes
            // straight to ACH_Post.
            if (!depositBatch.Description.Contains("FNDACH"))
            {
                // The initial transaction creates a deposit batch and deposit check using a name consisting of the merchant id plus the posting date (as is the case for any other transaction).
                // The posting process moves the deposit check to the FNDACH batch (if it doesn't already exist) along with the funding amount. If the funding batch already exists then the check
                // is moved into it as well - along with the funding amount - and the no longer needed batch is deleted. The deposit check DescriptionMemo is updated in all cases to reflect the
                // name of the final batch (either the temporary batch or the final funding batch).
                SEFTLogger.Write($"_PostFundingTransaction: _batchName={_batchName} - Deposit check Id {depositCheck.Id} moved from batch {depositCheck.DepositBatchId} {depositCheck.Memo} " + 
                    $"to batch {_depositBatch.DepositBatchId} {_depositBatch.Description}");
                // Moves the check into the funding batch that _CreateOrUpdateBatch just set up,
                // and renames its memo to match, so later lookups by memo find it there.
                depositCheck.DepositBatchId = _depositBatch.DepositBatchId;
                depositCheck.Memo = _depositBatch.Description;
                try
                {
                    // _UpdateDepositCheck also moves the check's detail lines, keeping their
                    // Deposit_Batch_Id equal to the check's.
                    _UpdateDepositCheck(depositCheck);
                }
                catch (Exception e)
                {
                    return new ProcessProblemItem() { Problem = ProcessProblem.GeneralFailure, Message = string.Format("_PostFundingTransaction: Error updating deposit check {0}", depositCheck), Exception = e };
                }
                // In the case that the batch being moved out is not the temporary batch, it is valid to obtain the lock on it and check to see if the batch has any remaining check (we are saying we moved them out assuming
                // the previous result was TapTransaction). Once its lock has been obtained, it is safe to call _IsDepositBatchEmpty and then, if it is empty, safe to delete it and release its lock (whether that lock is released immediately
                // or held until after it has then been re-established for the new _depositBatch). On the other hand, if the curr deposit batch has deposit checks in it, bypass the deposit batch check (and deletion process) and simply adjust its 
                // totals by subtracting the amount accounted for above.
                //
                // The purpose of all of this record locking stuff is to prevent a client site operator from submitting money into the batch that might needlessly be removed (a rare matter of course) or batch
                // the funding occurring on the back end.
                var lockResult = new LockTableParameters();
                var lockAcquired = false;
                // The caller already holds the lock on _batchName, so only a different, older
                // batch is locked here. An exception from LockBatch is caught, leaves lockAcquired
                // false, and the move continues either way.
                if (depositBatch.Description != _batchName)
                {
                    try
                    {
                        lockResult = _TransactionHandler.LockBatch(depositBatch.Description);
                        lockAcquired = lockResult.LockTableId > 0;
                    } catch (Exception) { }
                }
                // The check has already been moved, so the emptiness test no longer counts it.
                // Example: an old batch entered at 100.00 with invoiceAmount 100.00 and no other
                // checks is deleted; one entered at 250.00 is updated instead.
                if (Math.Round(depositBatch.EnteredAmount - invoiceAmount, 2) != 0.0m || !IsDepositBatchEmpty(depositBatch.DepositBatchId))
                {
                    // _UpdateDepositBatch adds these values to the stored totals, so the 250.00
                    // batch above ends at 150.00.
                    depositBatch.EnteredAmount = -invoiceAmount;
                    depositBatch.TapeTotal = -invoiceAmount;
                    SEFTLogger.Write($"_PostFundingTransaction: invoiceAmount={invoiceAmount:C} _UpdateDepositBatch - {depositBatch}");
                    try
                    {
                        _UpdateDepositBatch(depositBatch);
                    }
                    catch (Exception e)
                    {
                        // Each failure path releases the old batch's lock before returning,
                        // because the caller releases only its own lock.
                        if (lockAcquired) { _TransactionHandler.ReleaseLock(lockResult.LockTableId); }
                        return new ProcessProblemItem() { Problem = ProcessProblem.GeneralFailure, Message = string.Format("_PostFundingTransaction: Error updating deposit batch {0}", depositBatch), Exception = e };
                    }
                }
                else
                {
                    SEFTLogger.Write($"_PostFundingTransaction: invoiceAmount={invoiceAmount:C} _DeleteDepositBatch - {depositBatch}");
                    try
                    {
                        _DeleteDepositBatch(depositBatch);
                    }
                    catch (Exception e)
                    {
                        if (lockAcquired) { _TransactionHandler.ReleaseLock(lockResult.LockTableId); }
                        return new ProcessProblemItem() { Problem = ProcessProblem.GeneralFailure, Message = string.Format("_PostFundingTransaction: Error deleting deposit batch {0}", depositBatch), Exception = e };
                    }
                    // The ACH batch row with the same code as the deleted deposit batch is removed
                    // too.
                    var achBatchHandler = new PaymentProcessing.Data.Processors.ACHBatchHandler();
                    var achBatch = new ACHBatch() { BatchCode = depositBatch.Description };
                    try
                    {
                        achBatchHandler.Delete(achBatch, Connection, Transaction);
                    }
                    catch (Exception e)
                    {
                        if (lockAcquired) { _TransactionHandler.ReleaseLock(lockResult.LockTableId); }
                        return new ProcessProblemItem() { Problem = ProcessProblem.GeneralFailure, Message = $"_PostFundingTransaction: Error deleting ACH batch code '{achBatch.BatchCode}'", Exception = e };
                    }
                }
                if (lockAcquired)
                {
                    _TransactionHandler.ReleaseLock(lockResult.LockTableId);
                }
            }
            SEFTLogger.Write($"_PostFundingTransaction: _PostPayment - achId={transaction.AchId}, depositCheckId={depositCheck.Id}");
            try
            {
                // ACH_Post runs whether or not the check was moved.
                _PostPayment(transaction.AchId, depositCheck.Id);
            }
            catch (Exception e)
            {
                return new ProcessProblemItem() { Problem = ProcessProblem.GeneralFailure, Message = string.Format("_PostFundingTransaction: Error posting payment ACH Id {0}, deposit check Id {1}", transaction.AchId, depositCheck.Id), Exception = e };
            }
            return new ProcessProblemItem() { Problem = ProcessProblem.None };
        }


        /// <summary>
        /// Takes the ACH record and deposit check and turns it into a Qualelix transaction.
        /// </summary>
        /// <param name="achId"></param>
        /// <param name="depositCheckId"></param>
        private void _PostPayment(int achId, int depositCheckId)
        {
            // Runs with no command timeout inside the current transaction, so a rollback by the
            // caller also undoes it.
            using (var cmd = new SqlCommand("dbo.ACH_Post", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@ACH_Id", achId);
                cmd.Parameters.AddWithValue("@Deposit_Check_Id", depositCheckId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds a new open-item invoice dated today for the given amount, with Net_Due equal to
        /// that amount, and returns the new invoice id. Used when money is taken back from an
        /// invoice in a closed accounting period. The customer comes from _customerNumber, which
        /// only ReversePosting sets.
        /// </summary>
        private int _CreateInvoice(PaymentApplication paymentApplication, decimal amount, int reversedInvoiceNumber)
        {
            var zeroDate = PaymentProcessingConstants.NullDate;
            // The number is drawn from Invoice_Next inside the same transaction, so a rollback
            // also discards the insert that uses it.
            var invoiceNumber = _GetNextInvoiceNumber();
            // Invoices reuse the original invoice's receivable account. Unapplied cash and advance
            // deposits use the account set in AR_Setup_GL for that type.
            var accountCode = paymentApplication.DetailType == DetailType.Invoice
                                ? _GetAccountCode(paymentApplication.Id)
                                : _GetAccountCode(paymentApplication.DetailType);
            var termCode = _GetTermCode();
            var branchCode = _GetBranchCode(paymentApplication.BranchId);
            // Uses the customer's active primary billing profile; the site lookup then needs a
            // site on that same profile.
            var customerBillId = _GetCustomerBillId(_customerNumber);
            var customerSiteId = _GetCustomerSiteId(_customerNumber, customerBillId);
            var invoice = new Invoice()
            {
                TypeJsco = "O",
                InvoiceNumber = invoiceNumber,
                CustomerNumber = _customerNumber,
                CustomerBillId = customerBillId,
                CustomerSiteId = customerSiteId,
                InvoiceDate = DateTime.Today,
                PostingDate = DateTime.Today,
                AgingDate = DateTime.Today,
                IssueDate = DateTime.Now,
                CategoryCode = "N/A",
                AccountCode = accountCode,
                Amount = amount,
                Credit = decimal.Zero,
                Payment = decimal.Zero,
                NetDue = amount,
                TaxAmount = decimal.Zero,
                TermCode = termCode,
                AdvanceDeposit = decimal.Zero,
                PoNumber = string.Empty,
                SalespersonCode = string.Empty,
                DepartmentCode = string.Empty,
                JobCode = string.Empty,
                InvoiceDescriptionCode = string.Empty,
                ServiceStartDate = zeroDate,
                ServiceEndDate = zeroDate,
                PaymentDate = zeroDate,
                Memo = string.Format(Properties.Resources.ReversalInvoiceMemo, reversedInvoiceNumber),
                LastAgingBucket = 1,          // steady state
                IsFinanceCharge = false,
                IsTaxable = false,
                AlternateTaxGroupCode = string.Empty,
                InPrintQueue = false,
                InEmailQueue = false,
                WarehouseCode = string.Empty,
                ServiceTicketNumber = 0,
                GstTaxAmount = decimal.Zero,
                SubCustomerSiteId = 1,
                AlarmAccount = string.Empty,
                Contact = string.Empty,
                PrintedDate = zeroDate,
                Complete = true,
                BranchCode = branchCode,
                TaxExemptNumber = string.Empty,
                GstTaxExemptNumber = string.Empty,
                LateFeeAmount = decimal.Zero,
                UserCode = "QualelixEFT"
            };
            return _CreateInvoice(invoice);
        }
        /// <summary>
        /// Emails the error of a failed insert and rethrows it, so the caller rolls the reversal
        /// back.
        /// </summary>
        private int _CreateInvoice(Invoice i)
        {
            // Maps each Invoice property to an Invoice_Add parameter; the flag properties are sent
            // as Y/N text through ToYN.
            try
            {
                using (var cmd = new SqlCommand("Invoice_Add", Connection, Transaction))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@type_JSCO", i.TypeJsco);
                    cmd.Parameters.AddWithValue("@invoice_number", i.InvoiceNumber);
                    cmd.Parameters.AddWithValue("@customer_number", i.CustomerNumber);
                    cmd.Parameters.AddWithValue("@customer_bill_id", i.CustomerBillId);
                    cmd.Parameters.AddWithValue("@customer_site_id", i.CustomerSiteId);
                    cmd.Parameters.AddWithValue("@invoice_date", i.InvoiceDate);
                    cmd.Parameters.AddWithValue("@posting_date", i.PostingDate);
                    cmd.Parameters.AddWithValue("@aging_date", i.AgingDate);
                    cmd.Parameters.AddWithValue("@issue_date", i.IssueDate);
                    cmd.Parameters.AddWithValue("@category_code", i.CategoryCode);
                    cmd.Parameters.AddWithValue("@ar_acct_code", i.AccountCode);
                    cmd.Parameters.AddWithValue("@amount", i.Amount);
                    cmd.Parameters.AddWithValue("@credit", i.Credit);
                    cmd.Parameters.AddWithValue("@payment", i.Payment);
                    cmd.Parameters.AddWithValue("@net_due", i.NetDue);
                    cmd.Parameters.AddWithValue("@tax_amount", i.TaxAmount);
                    cmd.Parameters.AddWithValue("@term_code", i.TermCode);
                    cmd.Parameters.AddWithValue("@adv_dep", i.AdvanceDeposit);
                    cmd.Parameters.AddWithValue("@po_number", i.PoNumber);
                    cmd.Parameters.AddWithValue("@salesperson", i.SalespersonCode);
                    // The department is always sent as an empty string, whatever DepartmentCode
                    // holds.
                    cmd.Parameters.AddWithValue("@department", "");
                    cmd.Parameters.AddWithValue("@job_code", i.JobCode);
                    cmd.Parameters.AddWithValue("@inv_desc_code", i.InvoiceDescriptionCode);
                    cmd.Parameters.AddWithValue("@svc_start_date", i.ServiceStartDate);
                    cmd.Parameters.AddWithValue("@svc_end_date", i.ServiceEndDate);
                    cmd.Parameters.AddWithValue("@payment_date", i.PaymentDate);
                    cmd.Parameters.AddWithValue("@memo", i.Memo);
                    cmd.Parameters.AddWithValue("@last_aging_bucket", i.LastAgingBucket);
                    cmd.Parameters.AddWithValue("@isfinancecharge", i.IsFinanceCharge.ToYN());
                    cmd.Parameters.AddWithValue("@istaxable", i.IsTaxable.ToYN());
                    cmd.Parameters.AddWithValue("@alt_taxgroup_code", i.AlternateTaxGroupCode);
                    cmd.Parameters.AddWithValue("@in_print_queue", i.InPrintQueue.ToYN());
                    cmd.Parameters.AddWithValue("@in_email_queue", i.InEmailQueue.ToYN());
                    cmd.Parameters.AddWithValue("@warehouse_code", i.WarehouseCode);
                    cmd.Parameters.AddWithValue("@service_ticket", i.ServiceTicketNumber);
                    cmd.Parameters.AddWithValue("@gst_tax_amount", i.GstTaxAmount);
                    cmd.Parameters.AddWithValue("@sub_customer_site_id", i.SubCustomerSiteId);
                    cmd.Parameters.AddWithValue("@alarm_account", i.AlarmAccount);
                    cmd.Parameters.AddWithValue("@contact", i.Contact);
                    cmd.Parameters.AddWithValue("@printed_date", i.PrintedDate);
                    cmd.Parameters.AddWithValue("@complete", i.Complete);
                    cmd.Parameters.AddWithValue("@branch_code", i.BranchCode);
                    cmd.Parameters.AddWithValue("@tax_exempt_number", i.TaxExemptNumber);
                    cmd.Parameters.AddWithValue("@gsttax_exempt_number", i.GstTaxExemptNumber);
                    cmd.Parameters.AddWithValue("@late_fee_amt", i.LateFeeAmount);
                    cmd.Parameters.AddWithValue("@usercode", i.UserCode);
                    // The procedure returns the new Invoice_Id through this output parameter.
                    cmd.Parameters.Add("@invoice_id", System.Data.SqlDbType.Int).Direction = System.Data.ParameterDirection.Output;
                    cmd.ExecuteNonQuery();
                    return (int)(cmd.Parameters["@invoice_id"].Value ?? 0);
                }
            }
            catch (Exception e)
            {
                PaymentProcessing.Processors.Exceptions.QualelixEftExceptions.TryEmailError(e, "", false);
                throw;
            }
        }

        /// <summary>
        /// Reserves and returns the next invoice number from the Invoice_Next output parameter.
        /// </summary>
        private int _GetNextInvoiceNumber()
        {
            using (var cmd = new SqlCommand("Invoice_Next", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.Add("@invoice", System.Data.SqlDbType.Int).Direction = System.Data.ParameterDirection.Output;
                cmd.ExecuteNonQuery();
                return (int)(cmd.Parameters["@invoice"].Value ?? 0);
            }
        }

        /// <summary>
        /// Returns 0 when the invoice id has no row.
        /// </summary>
        private int _GetInvoiceNumber(int invoiceId)
        {
            using (var cmd = new SqlCommand("select Invoice_Number from AR_Invoice where Invoice_Id = @invoiceId", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@invoiceId", invoiceId);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // A row whose Invoice_Number is null also gives 0.
                        return reader.ReadInt("Invoice_Number") ?? 0;
                    }
                    return 0;
                }
            }
        }

        /// <summary>
        /// This default billing profile (Customer_Bill_Id) assignment assumes that the Customer Owner Location maps to the Customer Site Profile.
        /// If could be that there are two locations, the owner location used specifically for collections activities and the location used for
        /// service activities and therefore being the site where work orders are being created. Regardless of how the client site is set up,
        /// the Is_Primary = 'Y' setting for the billing profile will always be assigned to the payment being posted in a reversal as it is here.
        /// </summary>
        /// <param name="customerNumber"></param>
        /// <returns></returns>
        private int _GetCustomerBillId(string customerNumber)
        {
            // The SELECT assigns into an output variable. When no row matches, the value stays
            // DBNull, the cast to int? yields null, and the method returns 0. When several rows
            // match, SQL Server keeps the value from one of them.
            using (var cmd = new SqlCommand("select @billId = Customer_Bill_Id from AR_Customer_Bill b join AR_Customer c " + 
                                            "on c.Customer_Id = b.Customer_Id where c.Customer_Number = @customerNumber " + 
                                            "and b.Is_Primary = 'Y' and b.Inactive = 'N'", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@customerNumber", customerNumber);
                cmd.Parameters.Add("@billId", System.Data.SqlDbType.Int).Direction = System.Data.ParameterDirection.Output;
                cmd.ExecuteNonQuery();
                return cmd.Parameters["@billId"].Value as int? ?? 0;
            }
        }

        /// <summary>
        /// This default billing profile (Customer_Bill_Id) assignment assumes that the Customer Owner Location maps to the Customer Site Profile.
        /// If could be that there are two locations, the owner location used specifically for collections activities and the location used for
        /// service activities and therefore being the site where work orders are being created. Regardless of how the client site is set up,
        /// the Is_Primary = 'Y' setting for the billing profile will always be assigned to the payment being posted in a reversal as it is here.
        /// </summary>
        /// <param name="customerNumber"></param>
        /// <param name="billId"></param>
        /// <returns></returns>
        private int _GetCustomerSiteId(string customerNumber, int billId)
        {
            // Returns the first active site on the given billing profile, or 0 when there is none,
            // such as when billId is 0.
            using (var cmd = new SqlCommand("select s.Customer_Site_Id from AR_Customer_Site s join AR_Customer c " + 
                                            "on c.Customer_Id = s.Customer_Id where c.Customer_Number = @customerNumber " +
                                            "and s.Customer_Bill_Id = @billId and s.Inactive = 'N'", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@customerNumber", customerNumber);
                cmd.Parameters.AddWithValue("@billId", billId);
                using (var dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        return dr.ReadInt("Customer_Site_Id") ?? 0;
                    }
                    return 0;
                }
            }
        }

        /// <summary>
        /// Returns the code of the invoice's receivable account, or "N/A" when the invoice or
        /// account is missing.
        /// </summary>
        private string _GetAccountCode(int invoiceId)
        {
            using (var cmd = new SqlCommand("select Account_Code from GL_Account where Account_Id = " +
                                                "(select ar_account_id from AR_Invoice where Invoice_Id = @invoiceId)", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@invoiceId", invoiceId);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.ReadString("Account_Code");
                    }
                    return "N/A";
                }
            }
        }

        /// <summary>
        /// Reads the default account for unapplied cash or advance deposits from the first
        /// AR_Setup_GL row. Other types return null, and a null setup column falls back to account
        /// id 1.
        /// </summary>
        private string _GetAccountCode(DetailType type)
        {
            switch (type)
            {
                case DetailType.UnappliedCash:
                case DetailType.AdvancedDeposit:
                    break;
                default:
                    return null;
            }
            var accountType = "Adv_Dep_Id";
            if (type == DetailType.UnappliedCash)
            {
                accountType = "Unap_Cash_Id";
            }
            using (var cmd = new SqlCommand("select Account_Code from GL_Account where Account_Id = " +
                                            $"(select top 1 isnull({accountType}, 1) from AR_Setup_GL)", Connection, Transaction))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.ReadString("Account_Code");
                    }
                    return "N/A";
                }
            }
        }

        /// <summary>
        /// Takes the term from the first row the join returns; "N/A" when no default term is set.
        /// </summary>
        private string _GetTermCode()
        {
            using (var cmd = new SqlCommand("select Term_Code from AR_Term t join AR_Setup_Defaults d " +
                                            "on d.Term_Id = t.Term_Id", Connection, Transaction))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.ReadString("Term_Code");
                    }
                    return "N/A";
                }
            }
        }

        /// <summary>
        /// Returns "N/A" both when the branch row is missing and when its code is null.
        /// </summary>
        private string _GetBranchCode(int branchId)
        {
            using (var cmd = new SqlCommand("select Branch_Code from AR_Branch where Branch_Id = @branchId", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@branchId", branchId);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.ReadString("Branch_Code", "N/A");
                    }
                    return "N/A";
                }
            }
        }


        /// <summary>
        /// Changes and returns the same object so it can be inserted as the reversal check. Setting
        /// Id to 0 marks it as new, and the caller must have set _depositBatch first.
        /// </summary>
        private DepositCheck _AdjustDepositCheckForReversal(DepositCheck check)
        {
            check.Id = 0;
            check.TransactionDate = PostingDate;
            check.CheckDate = PostingDate;
            check.DepositBatchId = _depositBatch.DepositBatchId;
            check.Amount = -check.Amount;
            check.Memo = _batchName;
            return check;
        }

        /// <summary>
        /// Example names for merchant "M7": ACH gives "M7_ACH" plus the yyyyMMdd posting date, and
        /// a reversal gives "RM7_ACH" plus the date. Credit cards give "M7_CC" or "M7_AMER" plus
        /// the date. Funding id "F1" gives "M7_FNDF1_" plus the effective date.
        /// </summary>
        private string _GetBatchName(ITransPostingInfo transaction, string merchantId, bool isReversal, PaymentProcessing.Processors.FundingResult funding=null)
        {
            var name = new StringBuilder(isReversal ? "R" : string.Empty);
            name.Append(merchantId);
            name.Append("_");
            switch (_batchType)
            {
                case TransactionGroup.ACH:
                    name.Append("ACH");
                    break;
                case TransactionGroup.CreditCards:
                    // The transaction is read only for credit card batches, so a null transaction
                    // is accepted only for the other types.
                    if ((transaction.CardType == "AMER" || transaction.CardType == "AMEX") && _splitAmex)
                    {
                        name.Append("AMER");
                    }
                    else
                    {
                        name.Append("CC");
                    }
                    break;
                case TransactionGroup.Funding:
                    name.Append("FND");
                    // An empty FundingId still gives a name, "NoFundingID", and an unparsable
                    // effective date becomes "00000000". The funding branch returns early, so no
                    // posting date is added to its name.
                    name.Append(string.IsNullOrEmpty(funding?.FundingId) ? "NoFundingID" : funding.FundingId);
                    name.Append("_");
                    if (DateTime.TryParse(funding.EffectiveDate, out var effectiveDate))
                    { name.Append(effectiveDate.ToString("yyyyMMdd")); }
                    else
                    { name.Append("00000000"); }
                    return name.ToString();
                default:
                    // An unknown batch type returns this text itself, which callers then use as
                    // the batch name.
                    return "Invalid batchType selected!";
            }
            return name.Append(PostingDate.ToString("yyyyMMdd")).ToString();
        }

        /// <summary>
        /// Create a new batch, update an existing one or do nothing. A funding entry can come through before or after the entries
        /// for the transactions that make up that funding and those transactions do not have a funding reference until the funding
        /// has occurred. The following note summarizes the matter:
        ///
        ///     One funding batch per batch of posted transactions:
        ///         If no batch exists, create one using the transactions, posting date,
        ///         select all ACH records with no funding batch and do an ACH_Create or update.
        ///         If one already exists, reject the request due to duplication... OR do a find and update.
        ///</summary>
        /// <param name="invoiceAmount"></param>
        /// <param name="funding"></param>
        /// <param name="isTransactionFunded"></param>
        /// <returns></returns>
        private ProcessProblemItem _CreateOrUpdateBatch(decimal invoiceAmount, PaymentProcessing.Processors.FundingResult funding = null, bool isTransactionFunded = false)
        {
            // A zero amount is rejected before any lookup; the callers roll back when they see
            // BatchDepositIsZero.
            if (invoiceAmount == decimal.Zero)
            {
                return new ProcessProblemItem() { Problem = ProcessProblem.BatchDepositIsZero, Message = "_CreateOrUpdateBatch: " + Properties.Resources.ProcessProblemBatchDepositIsZero};
            }
            var achBatchHandler = new PaymentProcessing.Data.Processors.ACHBatchHandler();
            var achBatch = new ACHBatch() { BatchCode = _batchName };
            // Refresh loads the ACH batch row that matches _batchName. A DepositBatchId of 0
            // afterwards means neither batch exists yet.
            achBatchHandler.Refresh(achBatch, Connection, Transaction);
            // A new object on every call, so _depositBatch never holds totals from a previous
            // posting.
            _depositBatch = new DepositBatch();
            if (achBatch.DepositBatchId == 0)                      // it is a new batch, add both a DepositBatch record and an ACHBatch record - no totals are adjusted since there was none of either type to decrement
            {
                // Create a batch in Qualelix which is assigned a deposit batch id
                _depositBatch.CreatedBy = UserCode;
                _depositBatch.Date = PostingDate;
                _depositBatch.Description = _batchName;
                _depositBatch.EnteredAmount = invoiceAmount;
                // Every batch type other than ACH, including Funding, gets the "CC Transactions"
                // memo.
                _depositBatch.Memo = _batchType == TransactionGroup.ACH ? "ACH Transactions" : "CC Transactions";
                _depositBatch.ReadyToDeposit = "N";
                _depositBatch.TapeTotal = invoiceAmount;
                _depositBatch.DepositBatchId = _CreateDepositBatch(_depositBatch);
                if (_depositBatch.DepositBatchId == 0)
                {
                    return new ProcessProblemItem() {Problem = ProcessProblem.BatchDepositCreateFailed, Message = "_CreateOrUpdateBatch: " + Properties.Resources.ProcessProblemBatchDepositCreateFailed};
                }
                SEFTLogger.Write($"_CreateOrUpdateBatch: Create deposit batch - {_depositBatch}");
                // Create a batch in the PP subsystem
                achBatch.BatchCode = _batchName;
                achBatch.SubmittedDate = DateTime.Now;
                achBatch.SubmittedBy = UserCode;
                achBatch.Returned = "N";
                achBatch.PostedDate = PostingDate;
                achBatch.PostedBy = UserCode;
                achBatch.DepositBatchId = _depositBatch.DepositBatchId;
                achBatch.ArchiveFileName = string.Empty;
                // Every type other than ACH is stored as "C".
                achBatch.TypeCAB = _batchType == TransactionGroup.ACH ? "A" : "C";
                achBatch.Closed = "N";
                achBatch.BranchCode = _branchCode;
                achBatch.HoldDate = PostingDate;
                achBatch.MerchantId = _merchantId;
                if (funding != null)
                {
                    achBatch.FundingId = funding.FundingId;
                    achBatch.FundingStatus = funding.Status;
                    // Parse throws on unparsable text; inside DoFundingPosting that exception
                    // leads to a rollback.
                    achBatch.FundingDate = DateTime.Parse(funding.EffectiveDate);
                }
                else
                {
                    achBatch.FundingDate = PaymentProcessingConstants.NullDate;
                }
                achBatchHandler.Add(achBatch, Connection, Transaction);
                SEFTLogger.Write($"_CreateOrUpdateBatch: Create ACH batch - {achBatch}");
            }
            else                                                         // an existing batch is available, if its transactions are to be imported, capture their amount
            {
                // For an existing batch the amount is a change added to the stored totals.
                // Example: a batch at 300.00 with invoiceAmount -50.00 ends at 250.00.
                _depositBatch.Description = _batchName;
                _depositBatch.DepositBatchId = achBatch.DepositBatchId;
                _depositBatch.EnteredAmount = invoiceAmount;
                _depositBatch.TapeTotal = invoiceAmount;
                _UpdateDepositBatch(_depositBatch);
                SEFTLogger.Write($"_CreateOrUpdateBatch: Update deposit batch - {_depositBatch}");
                // Without funding data the ACH batch row is left unchanged; only the deposit
                // totals move.
                if (funding != null)
                {
                    achBatch.FundingId = funding.FundingId;
                    achBatch.FundingStatus = funding.Status;
                    achBatch.FundingDate = DateTime.Parse(funding.EffectiveDate);
                    achBatchHandler.Update(achBatch, Connection, Transaction);
                    SEFTLogger.Write($"_CreateOrUpdateBatch: Update ACH batch - {achBatch}");
                }
            }
            return new ProcessProblemItem() { Problem = ProcessProblem.None};
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="achId"></param>
        /// <param name="batchName"></param>
        /// <param name="amount"></param>
        /// <returns></returns>
        /// <remarks>
        /// Reads the deposit batch of the deposit check for the ACH id whose Memo equals the batch name and if that fails, the first one where
        /// the memo is not for funding and the amount has the same sign as the passed amount.
        /// </remarks>
        private DepositBatch _GetDepositBatch(int achId, string batchName, decimal amount)
        {
            using (var cmd = new SqlCommand("SELECT TOP 1 dt.Deposit_Batch_Id, dt.Description, dt.Date, dt.Tape_Total, dt.Entered_Amount, dt.Memo, dt.Ready_To_Deposit, dt.Deposit_Id, dt.Created_By " +
                                            "FROM AR_Deposit_Batch dt INNER JOIN AR_Deposit_Check chk ON chk.Deposit_Batch_Id = dt.Deposit_Batch_Id " + 
                                            "WHERE chk.ACH_Id = @achId and chk.Memo = @batchName ORDER BY chk.Deposit_Check_Id", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@achId", achId);
                cmd.Parameters.AddWithValue("@batchName", batchName);
                using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                {
                    if (reader.Read())
                    {
                        return DepositBatchFromReader(reader);
                    }
                }
            }
            // A zero amount selects "<", so the fallback looks only at negative checks; a positive
            // settlement matches only positive checks.
            var creditSelector = amount > decimal.Zero ? ">" : "<";
            using (var cmd = new SqlCommand(
                                            "SELECT TOP 1 dt.Deposit_Batch_Id, dt.Description, dt.Date, dt.Tape_Total, dt.Entered_Amount, dt.Memo, dt.Ready_To_Deposit, dt.Deposit_Id, dt.Created_By " +
                                            "FROM AR_Deposit_Batch dt INNER JOIN AR_Deposit_Check chk ON chk.Deposit_Batch_Id = dt.Deposit_Batch_Id " +
                                            "WHERE chk.ACH_Id = @achId and chk.Memo not like '%FNDACH%' and chk.Amount " + creditSelector + " 0 ORDER BY chk.Deposit_Check_Id", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@achId", achId);
                using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                {
                    if (reader.Read())
                    {
                        return DepositBatchFromReader(reader);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Looks the batch up by id when the id is above 1. If that misses, it falls back to the
        /// first batch whose Description equals batchName, and returns null when both miss.
        /// </summary>
        private DepositBatch _GetDepositBatch(int depositBatchId, string batchName)
        {
            if (depositBatchId > 1)
            {
                using (var cmd = new SqlCommand("SELECT Deposit_Batch_Id, Description, Date, Tape_Total, Entered_Amount, Memo, Ready_To_Deposit, Deposit_Id, Created_By" +
                                                " FROM AR_Deposit_Batch " +
                    "WHERE Deposit_Batch_Id = @depositBatchId", Connection, Transaction))
                {
                    cmd.Parameters.AddWithValue("@depositBatchId", depositBatchId);
                    using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                    {
                        if (reader.Read())
                        {
                            return DepositBatchFromReader(reader);
                        }
                    }
                }
            }
            using (var cmd = new SqlCommand(
                "SELECT TOP 1 Deposit_Batch_Id, Description, Date, Tape_Total, Entered_Amount, Memo, Ready_To_Deposit, Deposit_Id, Created_By " +
                "FROM AR_Deposit_Batch WHERE Description = @batchName", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@batchName", batchName);
                using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                {
                    if (reader.Read())
                    {
                        return DepositBatchFromReader(reader);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A null Deposit_Id gives a null int?, which compares as not above 1, so such a batch
        /// reads as not deposited.
        /// </summary>
        private DepositBatch DepositBatchFromReader(SqlDataReader reader)
        {
            return new DepositBatch
            {
                DepositBatchId = reader.ReadInt("Deposit_Batch_Id") ?? 0,
                Description = reader.ReadString("Description", string.Empty),
                Date = reader.ReadDate("Date") ?? DateTime.MinValue,
                TapeTotal = reader.ReadDecimal("Tape_Total") ?? 0.0m,
                EnteredAmount = reader.ReadDecimal("Entered_Amount") ?? 0.0m,
                Memo = reader.ReadString("Memo", string.Empty),
                ReadyToDeposit = reader.ReadString("Ready_To_Deposit", string.Empty),
                CreatedBy = reader.ReadString("Created_By", string.Empty),
                IsDeposited = (reader.ReadInt("Deposit_Id") > 1)
            };
        }

        /// <summary>
        /// The inner joins require a payment method, customer and branch row; a check missing any
        /// of them is not found.
        /// </summary>
        private DepositCheck _GetDepositCheck(int achId)
        {
            using (var cmd = new SqlCommand("SELECT TOP 1 c.Deposit_Check_Id, pm.Payment_Method_Code, cust.Customer_Number, c.Amount, b.Branch_Code, c.Type_CVEO, c.Deposit_Batch_Id, " + 
                                            "c.Transaction_Date, c.Check_Date, c.Memo, c.Other, c.Has_Image " +
                                            "FROM AR_Deposit_Check c " + 
				                            "JOIN AR_Payment_Method pm ON pm.Payment_Method_Id = c.Payment_Method_Id " + 
				                            "JOIN AR_Customer cust ON cust.Customer_Id = c.Customer_Id " + 
				                            "JOIN AR_Branch b ON b.Branch_Id = c.Branch_Id " + 
                                            "WHERE c.ACH_Id = @achId ORDER BY c.Deposit_Check_Id", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@achId", achId);
                using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                {
                    if (reader.Read())
                    {
                        return DepositCheckFromReader(reader);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same matching order as the ACH-id overload of _GetDepositBatch: the exact memo first,
        /// then the earliest same-sign check not in an FNDACH batch.
        /// </summary>
        private DepositCheck _GetDepositCheck(int achId, string batchName, decimal amount)
        {
            using (var cmd = new SqlCommand("SELECT TOP 1 c.Deposit_Check_Id, pm.Payment_Method_Code, cust.Customer_Number, c.Amount, b.Branch_Code, c.Type_CVEO, c.Deposit_Batch_Id, " +
                                            "c.Transaction_Date, c.Check_Date, c.Memo, c.Other, c.Has_Image " +
                                            "FROM AR_Deposit_Check c " +
                                            "JOIN AR_Payment_Method pm ON pm.Payment_Method_Id = c.Payment_Method_Id " +
                                            "JOIN AR_Customer cust ON cust.Customer_Id = c.Customer_Id " +
                                            "JOIN AR_Branch b ON b.Branch_Id = c.Branch_Id " +
                                            "WHERE c.ACH_Id = @achId and c.Memo = @batchName ORDER BY c.Deposit_Check_Id", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@achId", achId);
                cmd.Parameters.AddWithValue("@batchName", batchName);
                using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                {
                    if (reader.Read())
                    {
                        return DepositCheckFromReader(reader);
                    }
                }
            }
            // With amount zero the fallback looks at negative checks only.
            var creditSelector = amount > decimal.Zero ? ">" : "<";
            using (var cmd = new SqlCommand("SELECT TOP 1 c.Deposit_Check_Id, pm.Payment_Method_Code, cust.Customer_Number, c.Amount, b.Branch_Code, c.Type_CVEO, c.Deposit_Batch_Id, " +
                                            "c.Transaction_Date, c.Check_Date, c.Memo, c.Other, c.Has_Image " +
                                            "FROM AR_Deposit_Check c " +
                                            "JOIN AR_Payment_Method pm ON pm.Payment_Method_Id = c.Payment_Method_Id " +
                                            "JOIN AR_Customer cust ON cust.Customer_Id = c.Customer_Id " +
                                            "JOIN AR_Branch b ON b.Branch_Id = c.Branch_Id " +
                                            "WHERE c.ACH_Id = @achId and c.Memo not like '%FNDACH%' and c.Amount " + creditSelector + " 0 ORDER BY c.Deposit_Check_Id", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@achId", achId);
                using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                {
                    if (reader.Read())
                    {
                        return DepositCheckFromReader(reader);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Fields the query does not return are filled with fixed values (the check number text and
        /// empty vendor and employee codes). A null Type_CVEO is read as "O", the other payee type.
        /// </summary>
        private DepositCheck DepositCheckFromReader(SqlDataReader reader)
        {
            var depositCheck = new DepositCheck();
            depositCheck.Id = reader.ReadInt("Deposit_Check_Id") ?? 0;
            depositCheck.TransactionDate = reader.ReadDate("Transaction_Date") ?? DateTime.MinValue;
            depositCheck.DepositBatchId = reader.ReadInt("Deposit_Batch_Id") ?? 0;
            depositCheck.PaymentMethod = reader.ReadString("Payment_Method_Code", string.Empty);
            depositCheck.CustomerNumber = reader.ReadString("Customer_Number");
            depositCheck.VendorCode = string.Empty;
            depositCheck.EmployeeCode = string.Empty;
            depositCheck.Other = reader.ReadString("Other", string.Empty);
            depositCheck.CheckNumber = "ACH Processing";
            depositCheck.CheckDate = reader.ReadDate("Check_Date") ?? DateTime.MinValue;
            depositCheck.Amount = reader.ReadDecimal("Amount") ?? 0.0m;
            depositCheck.BranchCode = reader.ReadString("Branch_Code", string.Empty);
            depositCheck.PayeeType = reader.ReadString("Type_CVEO", "O").ToPayeeType();
            depositCheck.Memo = reader.ReadString("Memo", string.Empty);
            depositCheck.HasImage = reader.ReadString("Has_Image", "N");
            return depositCheck;
        }

        /// <summary>
        /// Inserts through Deposit_Check_ADD2 and writes the new id back into depositCheck.Id as
        /// well as returning it, which the reversal path relies on.
        /// </summary>
        private int _CreateDepositCheck(DepositCheck depositCheck, int achId)
        {
            var message = string.Format(Properties.Resources.PostPaymentsCreateDepositCheck, depositCheck.CustomerNumber, achId, depositCheck.DepositBatchId);
            _logger.Write(message);
            SEFTLogger.Write(message);
            using (var cmd = new SqlCommand("dbo.Deposit_Check_ADD2", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@deposit_batch_id", depositCheck.DepositBatchId);
                cmd.Parameters.AddWithValue("@transaction_date", depositCheck.TransactionDate);
                cmd.Parameters.AddWithValue("@payment_method_code", depositCheck.PaymentMethod);
                // The enum is turned back into its one-letter code. A PayeeType outside these four
                // adds no @type_cveo parameter.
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
                }
                cmd.Parameters.AddWithValue("@customer_number", depositCheck.CustomerNumber);
                cmd.Parameters.AddWithValue("@vendor_code", depositCheck.VendorCode);
                cmd.Parameters.AddWithValue("@employee_code", depositCheck.EmployeeCode);
                cmd.Parameters.AddWithValue("@other", depositCheck.Other);
                cmd.Parameters.AddWithValue("@check_number", depositCheck.CheckNumber);
                // Only the date part of CheckDate is sent.
                cmd.Parameters.AddWithValue("@check_date", depositCheck.CheckDate.Date);
                cmd.Parameters.AddWithValue("@amount", depositCheck.Amount);
                cmd.Parameters.AddWithValue("@memo", depositCheck.Memo);
                cmd.Parameters.AddWithValue("@branch_code", depositCheck.BranchCode);
                cmd.Parameters.AddWithValue("@has_image", depositCheck.HasImage);
                cmd.Parameters.AddWithValue("@ach_Id", achId);
                var prm = new SqlParameter("@deposit_check_id", System.Data.SqlDbType.Int) { Direction = System.Data.ParameterDirection.Output };
                cmd.Parameters.Add(prm);
                cmd.ExecuteNonQuery();
                depositCheck.Id = Convert.ToInt32(prm.Value);
            }
            return depositCheck.Id;
        }

        /// <summary>
        /// Inserts one detail line and returns its id from the output parameter; callers treat 0 as
        /// a failed insert.
        /// </summary>
        private int _CreateDepositCheckDetail(int depositBatchId, int depositCheckId, string typeUAIM, 
                                            int unappliedCashId, int advanceDepositId, int invoiceNumber, 
                                            string incomeAccountCode, decimal amount, string categoryCode)
        {
            using (var cmd = new SqlCommand("dbo.Deposit_Check_Detail_ADD", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@deposit_batch_id", depositBatchId);
                cmd.Parameters.AddWithValue("@deposit_check_id", depositCheckId);
                cmd.Parameters.AddWithValue("@type_uaim", typeUAIM);
                cmd.Parameters.AddWithValue("@unapplied_cash_id", unappliedCashId);
                cmd.Parameters.AddWithValue("@advance_deposit_id", advanceDepositId);
                cmd.Parameters.AddWithValue("@invoice_number", invoiceNumber);
                cmd.Parameters.AddWithValue("@income_account_code", incomeAccountCode);
                cmd.Parameters.AddWithValue("@amount", amount);
                cmd.Parameters.AddWithValue("@category_code", categoryCode);
                var prm = new SqlParameter("@check_detail_id", System.Data.SqlDbType.Int);
                prm.Direction = System.Data.ParameterDirection.Output;
                cmd.Parameters.Add(prm);
                cmd.ExecuteNonQuery();
                return Convert.ToInt32(prm.Value);
            }
        }

        /// <summary>
        /// Inner joins mean only lines with a matching invoice, ACH record, account and category
        /// are returned. Null ids read as 1, a null invoice number as 0, and missing codes as
        /// "N/A".
        /// </summary>
        private List<DepositCheckDetail> _GetDepositCheckDetailRecords(int depositCheckId)
        {
            var records = new List<DepositCheckDetail>();
            using (var cmd = new SqlCommand("select cd.Deposit_Check_Detail_Id, cd.Deposit_Check_Id, cd.Deposit_Batch_Id, cd.Amount, cd.Type_UAIM, cd.Unapplied_Cash_Id, cd.Advance_Deposit_Id, cd.Invoice_Id, i.Invoice_Number, gla.Account_Code, cat.Category_Code " +
                                            "from AR_Deposit_Check_Detail cd join AR_Deposit_Check c on c.Deposit_Check_Id = cd.Deposit_Check_Id " +
                                            "join AR_Invoice i on i.Invoice_Id = cd.Invoice_Id join AR_ACH ach on ach.ACH_Id = c.ACH_Id " +
                                            "join GL_Account gla on gla.Account_Id = cd.Misc_Inc_Account_Id " +
                                            "join AR_Category cat on cat.Category_Id = cd.Category_Id " + 
                                            "where cd.Deposit_Check_Id = @depositCheckId", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("@depositCheckId", depositCheckId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var detail = new DepositCheckDetail
                        {
                            Id = reader.ReadInt("Deposit_Check_Detail_Id") ?? 0,
                            DepositCheckId = reader.ReadInt("Deposit_Check_Id") ?? 0,
                            DepositBatchId = reader.ReadInt("Deposit_Batch_Id") ?? 0,
                            Amount = reader.ReadDecimal("Amount") ?? 0.0m,
                            DetailType = reader.ReadString("Type_UAIM").ToDetailType(),
                            UnappliedCashId = reader.ReadInt("Unapplied_Cash_Id") ?? 1,
                            AdvancedDepositId = reader.ReadInt("Advance_Deposit_Id") ?? 1,
                            InvoiceId = reader.ReadInt("Invoice_Id") ?? 1,
                            InvoiceNumber = reader.ReadInt("Invoice_Number") ?? 0,
                            AccountCode = reader.ReadString("Account_Code", "N/A"),
                            CategoryCode = reader.ReadString("Category_Code", "N/A")
                        };
                        records.Add(detail);
                    }
                }
            }
            return records;
        }

        /// <summary>
        /// Returns the new Unapplied_Cash_Id. For a reversal, used_amount equals the (negative)
        /// amount, so the record starts fully used; -50.00 is stored with a used amount of -50.00.
        /// </summary>
        private int _UnappliedCashAdd(int depositCheckId, string customerNumber, DateTime depositDate, decimal amount, bool isReversal = false)
        {
            using (var cmd = new SqlCommand("dbo.Unapplied_Cash_ADD", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@deposit_check_id", depositCheckId);
                cmd.Parameters.AddWithValue("@customer_number", customerNumber);
                cmd.Parameters.AddWithValue("@deposit_date", depositDate);
                cmd.Parameters.AddWithValue("@amount", amount);
                cmd.Parameters.AddWithValue("@used_amount", isReversal ? amount : 0.0m);
                var prm = new SqlParameter("@unapplied_cash_id", System.Data.SqlDbType.Int);
                prm.Direction = System.Data.ParameterDirection.Output;
                cmd.Parameters.Add(prm);
                cmd.ExecuteNonQuery();
                return Convert.ToInt32(prm.Value);
            }
        }

        /// <summary>
        /// Same as _UnappliedCashAdd for advance deposits, with the job number stored on the
        /// record.
        /// </summary>
        private int _AdvanceDepositAdd(int depositCheckId, string customerNumber, DateTime depositDate, string jobNumber, decimal amount, bool isReversal = false)
        {
            using (var cmd = new SqlCommand("dbo.Advance_Deposit_ADD", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@deposit_check_id", depositCheckId);
                cmd.Parameters.AddWithValue("@customer_number", customerNumber);
                cmd.Parameters.AddWithValue("@deposit_date", depositDate);
                cmd.Parameters.AddWithValue("@job_number", jobNumber);
                cmd.Parameters.AddWithValue("@amount", amount);
                cmd.Parameters.AddWithValue("@used_amount", isReversal ? amount : 0.0m);
                var prm = new SqlParameter("@advance_deposit_id", System.Data.SqlDbType.Int);
                prm.Direction = System.Data.ParameterDirection.Output;
                cmd.Parameters.Add(prm);
                cmd.ExecuteNonQuery();
                return Convert.ToInt32(prm.Value);
            }
        }

        /// <summary>
        /// Loads one unapplied cash or advance deposit row and returns null when it is missing. Any
        /// other type throws QualelixEftException. Only advance deposits read Job_Number; unapplied
        /// cash reports "0".
        /// </summary>
        private PaymentApplication _GetPaymentApplication(DetailType type, int id)
        {
            string parentTable, idField;
            var job = false;
            switch (type)
            {
                case DetailType.AdvancedDeposit:
                    parentTable = "AR_Advance_Deposit";
                    idField = "Advance_Deposit_Id";
                    job = true;
                    break;
                case DetailType.UnappliedCash:
                    parentTable = "AR_Unapplied_Cash";
                    idField = "Unapplied_Cash_Id";
                    break;
                default:
                    throw new QualelixEftException($"Usage: Don't call _GetPaymentApplication method for {type}");
            }
            if (parentTable.IsNullOrEmpty())
            {
                return null;
            }
            using (var cmd = new SqlCommand("select " + idField + ", Deposit_Check_Id, Customer_Id, Deposit_Date, Amount, Used_Amount, Branch_Id, Used_Date" + (job ? ", Job_Number " : " ") +
                                            "from " + parentTable + " " +
                                            $"where {idField} = @id", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return new PaymentApplication()
                        {
                            DetailType = type,
                            Id = reader.ReadInt(idField) ?? 0,
                            CustomerId = reader.ReadInt("Customer_Id") ?? 0,
                            DepositDate = reader.ReadDate("Deposit_Date") ?? DateTime.MinValue,
                            JobNumber = job ? reader.ReadString("Job_Number", "0") : "0",
                            Amount = reader.ReadDecimal("Amount") ?? 0.0m,
                            UsedAmount = reader.ReadDecimal("Used_Amount") ?? 0.0m,
                            BranchId = reader.ReadInt("Branch_Id") ?? 0,
                            UsedDate = reader.ReadDate("Used_Date") ?? DateTime.MinValue
                        };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the detail rows of one application, returning an empty list when there are none
        /// and null after an error, which is emailed. The two detail tables name their type column
        /// Type_UIM and Type_AIM, and both are read through the alias Type_Uaim.
        /// </summary>
        private List<PaymentApplicationDetail> _GetPaymentApplicationDetails(DetailType type, int parentTableId)
        {
            var details = new List<PaymentApplicationDetail>();
            string parentTable, idField, detailField, parentField, uaimField, itemsField;
            switch (type)
            {
                case DetailType.AdvancedDeposit:
                    parentTable = "AR_Advance_Deposit_Detail x";
                    idField = "x.Advance_Deposit_Detail_Id";
                    detailField = "Advance_Deposit_Detail_Id";
                    parentField = "x.Advance_Deposit_Id";
                    uaimField = "x.Type_UIM as Type_Uaim";
                    itemsField = "x.Unapplied_Cash_Id, x.Invoice_Id, x.Misc_Inc_Account_Id";
                    break;
                case DetailType.UnappliedCash:
                    parentTable = "AR_Unapplied_Cash_Detail x";
                    idField = "x.Unapplied_Cash_Detail_Id";
                    detailField = "Unapplied_Cash_Detail_Id";
                    parentField = "x.Unapplied_Cash_Id";
                    uaimField = "x.Type_AIM as Type_Uaim";
                    itemsField = "x.Advance_Deposit_Id, x.Invoice_Id, x.Misc_Inc_Account_Id";
                    break;
                default:
                    throw new QualelixEftException($"Usage: Type {type} not accommodated in method _GetPaymentApplicationDetails.");
            }
            if (parentTable.IsNullOrEmpty())
            {
                return null;
            }
            // Inner joins to category, account and invoice drop detail rows that lack any of them.
            var query = "select " + idField + ", Date, " + uaimField + ", " + itemsField + ", x.Amount, cat.Category_Code, gla.Account_Code, i.Invoice_Number, i.Posting_Date, x.Reversed " +
                        "from " + parentTable +
                        " join AR_Category cat on cat.Category_Id = x.Category_Id join GL_Account gla on gla.Account_Id = x.Misc_Inc_Account_Id join AR_Invoice i on i.Invoice_Id = x.Invoice_Id " +
                        $"where {parentField} = @parentTableId";
            try
            {
                using (var cmd = new SqlCommand(query, Connection, Transaction))
                {
                    cmd.Parameters.AddWithValue("@parentTableId", parentTableId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var detail = new PaymentApplicationDetail()
                            {
                                DetailType = type,
                                Id = reader.ReadInt(detailField) ?? 0,
                                ParentTableId = parentTableId,
                                Date = reader.ReadDate("Date") ?? DateTime.Today,
                                TypeUaim = reader.ReadString("Type_Uaim", ""),
                                AdvanceDepositId = type != DetailType.AdvancedDeposit ? reader.ReadInt("Advance_Deposit_Id") ?? 1 : 1,
                                UnappliedCashId = type != DetailType.UnappliedCash ? reader.ReadInt("Unapplied_Cash_Id") ?? 1 : 1,
                                InvoiceId = reader.ReadInt("Invoice_Id") ?? 1,
                                InvoiceNumber = reader.ReadInt("Invoice_Number") ?? 0,
                                InvoicePostingDate = reader.ReadDate("Posting_Date") ?? new DateTime(1900, 1, 1),
                                MiscellaneousId = reader.ReadInt("Misc_Inc_Account_Id") ?? 1,
                                Amount = reader.ReadDecimal("Amount") ?? 0.0m,
                                CategoryCode = reader.ReadString("Category_Code", "N/A"),
                                MiscellaneousAccount = reader.ReadString("Account_Code", "N/A"),
                                Reversed = reader.ReadString("Reversed", "N").ToCharArray()[0]
                            };
                            details.Add(detail);
                        }
                    }
                }
                return details;
            }
            catch (Exception e)
            {
                PaymentProcessing.Processors.Exceptions.QualelixEftExceptions.TryEmailError(e, "", false);
                return null;
            }
        }

        /// <summary>
        /// Adds an offsetting detail row under a replacement application. The procedure, parent id
        /// parameter, type parameter and returned id name are chosen by DetailType, and other types
        /// throw.
        /// </summary>
        private void _AddPaymentApplicationDetail(PaymentApplicationDetail detail)
        {
            if (detail.DetailType != DetailType.AdvancedDeposit && detail.DetailType != DetailType.UnappliedCash)
            {
                throw new QualelixEftException("Usage: _AddPaymentApplicationDetail method only applies to Advance Deposit and Unapplied Cash.");
            }
            var sp = detail.DetailType == DetailType.AdvancedDeposit ? "Advance_Deposit_Detail_ADD" : "Unapplied_Cash_Detail_ADD";
            var parentIdVal = detail.DetailType == DetailType.AdvancedDeposit ? "@advance_deposit_id" : "@unapplied_cash_id";
            var retId = detail.DetailType == DetailType.AdvancedDeposit ? "@advance_deposit_detail_id" : "@unapplied_cash_detail_id";
            var uaimType = detail.DetailType == DetailType.AdvancedDeposit ? "@type_uim" : "@type_aim";
            using (var cmd = new SqlCommand(sp, Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue(parentIdVal, detail.ParentTableId);
                cmd.Parameters.AddWithValue("@date", detail.Date);
                cmd.Parameters.AddWithValue(uaimType, detail.TypeUaim);
                // Each table stores the id of the other application type: advance deposit details
                // keep an unapplied cash id, and unapplied cash details keep an advance deposit
                // id.
                if (detail.DetailType == DetailType.AdvancedDeposit)
                {
                    cmd.Parameters.AddWithValue("@unapplied_cash_id", detail.UnappliedCashId);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@advance_deposit_id", detail.AdvanceDepositId);
                }
                cmd.Parameters.AddWithValue("@invoice_number", detail.InvoiceNumber);
                cmd.Parameters.AddWithValue("@income_account_code", detail.MiscellaneousAccount);
                cmd.Parameters.AddWithValue("@amount", detail.Amount);
                cmd.Parameters.AddWithValue("@category_code", detail.CategoryCode);
                cmd.Parameters.AddWithValue("@reversed", detail.Reversed.ToString());
                cmd.Parameters.AddWithValue("@usercode", detail.UserCode);
                var prm = new SqlParameter(retId, System.Data.SqlDbType.Int);
                prm.Direction = System.Data.ParameterDirection.Output;
                cmd.Parameters.Add(prm);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds the amount to Payment and takes it from Net_Due, both rounded to cents. Callers
        /// pass a negative amount to undo a payment.
        /// </summary>
        private void _AdjustInvoicePaymentAndNetDue(int invoiceId, decimal amount)
        {
            using (var cmd = new SqlCommand("update AR_Invoice set Payment = round(Payment + @amount, 2), Net_Due = round(Net_Due - @amount, 2) " + 
                                            "where Invoice_Id = @invoiceId", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@amount", amount);
                cmd.Parameters.AddWithValue("@invoiceId", invoiceId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marks an application as fully used by setting Used_Amount equal to Amount, both on the
        /// row and on the object passed in. A null argument throws, and other types return after
        /// logging.
        /// </summary>
        private void _ZeroPaymentApplicationBalance(PaymentApplication paymentApplication)
        {
            if (paymentApplication == null)
            {
                throw new QualelixEftException("Usage: Passed PaymentApplication object in _ZeroPaymentApplicationBalance is null.");
            }
            var message = string.Format(Properties.Resources.PostPaymentsZeroPaymentApplication, paymentApplication.DetailType, paymentApplication.Id);
            _logger.Write(message);
            SEFTLogger.Write(message);
            string parentTable, idField;
            switch (paymentApplication.DetailType)
            {
                case DetailType.AdvancedDeposit:
                    parentTable = "AR_Advance_Deposit";
                    idField = "Advance_Deposit_Id";
                    break;
                case DetailType.UnappliedCash:
                    parentTable = "AR_Unapplied_Cash";
                    idField = "Unapplied_Cash_Id";
                    break;
                default:
                    return;
            }
            // The in-memory object is updated too, because callers read UsedAmount afterwards for
            // their log messages.
            paymentApplication.UsedAmount = paymentApplication.Amount;
            using (var cmd = new SqlCommand($"update {parentTable} set Used_Amount = Amount where {idField} = @id", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@id", paymentApplication.Id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets IsReversed to 'Y' on one unapplied cash or advance deposit row; other types write
        /// nothing.
        /// </summary>
        private void _SetReversedOnPaymentApplication(DetailType type, int id)
        {
            string parentTable, idField;
            switch (type)
            {
                case DetailType.AdvancedDeposit:
                    parentTable = "AR_Advance_Deposit";
                    idField = "Advance_Deposit_Id";
                    break;
                case DetailType.UnappliedCash:
                    parentTable = "AR_Unapplied_Cash";
                    idField = "Unapplied_Cash_Id";
                    break;
                default:
                    return;
            }
            using (var cmd = new SqlCommand($"update {parentTable} set IsReversed = 'Y' where {idField} = @id", Connection, Transaction))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the new batch id. TapeTotal is sent as both totals, so the batch's EnteredAmount
        /// is never stored.
        /// </summary>
        private int _CreateDepositBatch(DepositBatch depBatch)
        {
            // Inserts through Deposit_Batch_ADD with check_21 set to "N".
            using (var cmd = new SqlCommand("dbo.Deposit_Batch_ADD", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@description", depBatch.Description);
                cmd.Parameters.AddWithValue("@date", depBatch.Date);
                cmd.Parameters.AddWithValue("@tape_total", depBatch.TapeTotal);
                cmd.Parameters.AddWithValue("@entered_amount", depBatch.TapeTotal);
                cmd.Parameters.AddWithValue("@memo", depBatch.Memo);
                cmd.Parameters.AddWithValue("@ready_to_deposit", depBatch.ReadyToDeposit);
                cmd.Parameters.AddWithValue("@check_21", "N");
                cmd.Parameters.AddWithValue("@created_by", depBatch.CreatedBy);
                var prm = new SqlParameter("@deposit_batch_id", System.Data.SqlDbType.Int);
                prm.Direction = System.Data.ParameterDirection.Output;
                cmd.Parameters.Add(prm);
                cmd.ExecuteNonQuery();
                // The new Deposit_Batch_Id is returned from the output parameter;
                // _CreateOrUpdateBatch treats 0 as a failure.
                return Convert.ToInt32(prm.Value);
            }
        }

        /// <summary>
        /// True if there are no deposit checks for the passed deposit batch id.
        /// </summary>
        /// <param name="depositBatchId"></param>
        /// <returns></returns>
        private bool IsDepositBatchEmpty(int depositBatchId)
        {
            using (var cmd = new SqlCommand("select top 1 1 from AR_Deposit_Check where Deposit_Batch_Id = @depositBatchId", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@depositBatchId", depositBatchId);
                // ExecuteScalar returns null when the query yields no row, which is what marks the
                // batch as empty.
                return cmd.ExecuteScalar() == null;
            }
        }

        /// <summary>
        /// Deletes only the batch row. The funding path calls it after moving the last check out,
        /// and it deletes the matching ACH batch row separately.
        /// </summary>
        private void _DeleteDepositBatch(DepositBatch depositBatch)
        {
            using (var cmd = new SqlCommand("DELETE AR_Deposit_Batch WHERE Deposit_Batch_Id = @depositBatchId", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@depositBatchId", depositBatch.DepositBatchId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds the given amounts to the stored totals rather than replacing them, so callers pass
        /// changes. A stored 300.00 plus -50.00 becomes 250.00, rounded to cents.
        /// </summary>
        private void _UpdateDepositBatch(DepositBatch depBatch)
        {
            using (var cmd = new SqlCommand(
                                "UPDATE AR_Deposit_Batch SET Tape_Total = round(Tape_Total + @tapeTotal, 2), Entered_Amount = round(Entered_Amount + @enteredAmount, 2) " + 
                                "WHERE Deposit_Batch_Id = @depositBatchId", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@tapeTotal", depBatch.TapeTotal);
                cmd.Parameters.AddWithValue("@enteredAmount", depBatch.EnteredAmount);
                cmd.Parameters.AddWithValue("@depositBatchId", depBatch.DepositBatchId);
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Moves a check and then its detail lines to the same batch, so the lines keep the check's
        /// Deposit_Batch_Id.
        /// </summary>
        private void _UpdateDepositCheck(DepositCheck depositCheck)
        {
            using (var cmd = new SqlCommand("update AR_Deposit_Check set Deposit_Batch_Id = @depositBatchId, Memo = @memo " + 
                                            "where Deposit_Check_Id = @depositCheckId", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("depositBatchId", depositCheck.DepositBatchId);
                cmd.Parameters.AddWithValue("memo", depositCheck.Memo);
                cmd.Parameters.AddWithValue("depositCheckId", depositCheck.Id);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = new SqlCommand("update AR_Deposit_Check_Detail set Deposit_Batch_Id = @depositBatchId " + 
                                            "where Deposit_Check_Id = @depositCheckId", Connection, Transaction))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("depositBatchId", depositCheck.DepositBatchId);
                cmd.Parameters.AddWithValue("depositCheckId", depositCheck.Id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets Has_Pending_EFT to Y or N on every invoice row with that number. Errors are
        /// returned as an UpdatePendingEft problem instead of being thrown.
        /// </summary>
        private ProcessProblemItem _UpdateHasPendingEft(int invoiceNumber, bool hasPending)
        {
            try
            {
                using (var cmd = new SqlCommand("update AR_Invoice set Has_Pending_EFT = @hasPending " +
                                                "where Invoice_Number = @invoiceNumber", Connection, Transaction))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("hasPending", hasPending ? "Y" : "N");
                    cmd.Parameters.AddWithValue("invoiceNumber", invoiceNumber);
                    cmd.ExecuteNonQuery();
                }
                return new ProcessProblemItem(ProcessProblem.None, "", null, false);
            }
            catch (Exception e)
            {
                var message = string.Format(Properties.Resources.ProcessProblemUpdatePendingEft, invoiceNumber, hasPending);
                return new ProcessProblemItem(ProcessProblem.UpdatePendingEft, message, e, false);
            }
        }

        private ProcessProblemItem _CustomerAge(string customerNumber)
        {
            var status = 0;
            try
            {
                using (var cmd = new SqlCommand("Customer_Age", Connection, Transaction))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@customer_number", customerNumber);
                    cmd.Parameters.AddWithValue("@status", status);
                    cmd.ExecuteNonQuery();
                    return new ProcessProblemItem() { Problem = ProcessProblem.None };
                }
            }
            catch (Exception e)
            {
                var m = string.Format(Properties.Resources.ProcessProblemCustomerAge, customerNumber);
                return new ProcessProblemItem(ProcessProblem.CustomerAge, m, e, false);
            }
        }

        /// <summary>
        /// A period counts as open when its status is "O" or "R". A date with no period, a null
        /// status (read as "C") or a query error (emailed) all give false, which makes the reversal
        /// paths create new invoices instead of offsets.
        /// </summary>
        private bool _IsAccountingPeriodOpen(DateTime date)
        {
            try
            {
                using (var cmd = new SqlCommand("select Status from GL_Accounting_Period where Start_Date <= @d and End_Date >= @d", Connection, Transaction))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@d", date.Date);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            var status = reader.ReadString("Status", "C");
                            return (status == "O" || status == "R");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PaymentProcessing.Processors.Exceptions.QualelixEftExceptions.TryEmailError(e, "", false);
            }
            return false;
        }

        /// <summary>
        /// Returns the invoice's branch id, or 1 when the row is missing, the value is null or the
        /// query fails.
        /// </summary>
        private int _GetBranchId(int invoiceId)
        {
            try
            {
                using (var cmd = new SqlCommand("select Branch_Id from AR_Invoice where Invoice_Id = @d", Connection, Transaction))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@d", invoiceId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return reader.ReadInt("Branch_Id") ?? 1;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PaymentProcessing.Processors.Exceptions.QualelixEftExceptions.TryEmailError(e, "", false);
            }
            return 1;
        }


    }
}
