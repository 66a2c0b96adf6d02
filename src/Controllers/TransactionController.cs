/*
 * Submits, voids and posts payment transaction records, joining database updates made through
 * ITransactionDataService with calls to the customer's payment processor and payment postings made
 * through PostPayments. SubmitTransaction runs in a fixed order: check the accounting period, lock
 * the record, confirm Ready status, resolve the processor, build the processor's payment info and
 * request, mark the record before submission, call the processor with up to two delayed rechecks,
 * save the response, post approved payments and write an edit log. VoidTransaction either removes
 * pending invoice links from unsubmitted records, or voids approved ones at the processor and
 * reverses their posting. Each submit or void call resets the shared _result field, and the
 * private update helpers add their problems to it, so calls on one instance must not overlap.
 */
using System;
using System.Globalization;
using System.Threading;

using ComBase;
using ComBase.Data;
using ComBase.SedonaOffice;

using PaymentProcessing.Data;
using PaymentProcessing.Data.Customers;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.DataServices;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;
using PaymentProcessing.Processors.Forte;
using PaymentProcessing.Processors.Logging;
using PaymentProcessing.Properties;
using PaymentProcessing.Utility;
using PaymentProcessing.Utility.Logging;

namespace PaymentProcessing.Controllers
{
    /// <summary>
    /// Holds per-instance state for one user code. _result and _emailExceptionOnSubmit change
    /// across calls, so an instance is meant to be used by one caller at a time.
    /// </summary>
    public class TransactionController : ITransactionController
    {
        #region Fields and Properties

        /// <summary>
        /// Passed to ServiceLogHelper when a void succeeds at the processor; the rest of the class
        /// works from _connectionString.
        /// </summary>
        private readonly ISedonaConnectionFactory _db;
        private readonly string _connectionString;
        /// <summary>
        /// Every ACH_TRANS and ACH_INVOICE read and update goes through this service, which both
        /// constructors build from the same connection string as _db.
        /// </summary>
        private readonly ITransactionDataService _dataService;
        /// <summary>
        /// Writes to the debug log only; the user-facing audit trail is written through
        /// AddSedonaLog.
        /// </summary>
        private readonly DebugLogger _logger = new DebugLogger();

        /// <summary>
        /// Result of the submit or void call in progress. It is replaced at the start of
        /// SubmitTransaction and VoidTransaction, and the private update helpers add problems to
        /// whichever instance is current at that moment.
        /// </summary>
        private ProcessResult _result;

        /// <summary>
        /// Call/End user code.
        /// </summary>
        public string UserCode { get; private set; }

        /// <summary>
        /// Starts true in both constructors and is cleared after the first exception email, so each
        /// controller sends at most one such email over its lifetime.
        /// </summary>
        private bool _emailExceptionOnSubmit;
        /// <summary>
        /// Milliseconds to sleep before each processor recheck in SubmitTransaction; with the
        /// default of 2000 and two rechecks, a slow response adds up to about 4 seconds.
        /// </summary>
        private int _recheckDelay;

        #endregion


        #region Constructors

        /// <summary>
        /// TransactionController constructor.
        /// </summary>
        /// <param name="db">Sedona database connection factory object.</param>
        /// <param name="userCode">Call/End user code.</param>
        /// <param name="recheckDelay">Delay in milliseconds between recheck attempts.</param>
        public TransactionController(ISedonaConnectionFactory db, string userCode, int recheckDelay = 2000)
        {
            // Reuses the caller's factory and takes the connection string from it, so the data
            // service and the factory point at the same database.
            _db = db;
            _connectionString = _db.ConnectionString;
            _dataService = new TransactionDataService(_connectionString);

            UserCode = userCode;
            _emailExceptionOnSubmit = true;

            _recheckDelay = recheckDelay;
        }


        /// <summary>
        /// TransactionController constructor.
        /// </summary>
        /// <param name="connectionString">Sedona database connection string.</param>
        /// <param name="userCode">Call/End user code.</param>
        /// <param name="recheckDelay">Delay in milliseconds between recheck attempts.</param>
        public TransactionController(string connectionString, string userCode, int recheckDelay = 2000)
        {
            // Builds its own connection factory from the string, so both constructors leave the
            // same fields set.
            _db = new SedonaConnectionFactory(connectionString);
            _connectionString = connectionString;
            _dataService = new TransactionDataService(connectionString);

            UserCode = userCode;
            _emailExceptionOnSubmit = true;

            _recheckDelay = recheckDelay;
        }

        #endregion


        #region Transaction interface methods

        /// <summary>
        /// Start the submission of a transaction.
        /// </summary>
        /// <param name="transaction">An IAchTransaction object containing the information related to the transaction to submit.</param>
        /// <param name="transactionFromProcessor"></param>
        /// <param name="isOrphan"></param>
        /// <param name="lockTableParameters">An optional LockTableParameters object containing the table lock information
        /// for ach_invoice_v60, when called from a custom import process.</param>
        /// <returns>ProcessResult.</returns>
        public ProcessResult SubmitTransaction(IAchTransaction transaction, LockTableParameters lockTableParameters = null, bool isOrphan = false, TransactionResult transactionFromProcessor = null)
        {
            // Errors are returned as problems on the result rather than thrown: every failure path
            // adds a problem and returns _result, and any exception is caught below and turned
            // into a SubmitTransaction problem.
            _result = new ProcessResult();
            var type = ProcessorType.None;
            // Records whether this call owns the lock. When the caller passes lockTableParameters,
            // the caller acquired the lock and must release it, and the finally block leaves it
            // alone.
            var lockIsLocal = lockTableParameters == null;

            try
            {
                #region Lock down ACCOUNTING_PERIOD, check it, and load the record.

                // The accounting period is checked against today's date before anything is locked,
                // so a closed period fails without touching ACH_TRANS.
                if (_dataService.IsAccountingPeriodOpen(DateTime.Today) == false)
                {
                    var closedMsg = String.Format(Resources.LogMessageSubmitTransactionClosedAccountingPeriod, transaction.AchId);
                    AddSedonaLog(transaction.AchId, UserCode, transaction.CustomerNumber, closedMsg, type.ToString());
                    _logger.Write(String.Format(Resources.LogMessageSubmitTransactionClosedAccountingPeriod, transaction.AchId));
                    _result.AddProblem(new ProcessProblemItem(ProcessProblem.SubmitTransactionAccountingPeriodClosed));
                    return _result;
                }

                #endregion

                #region Attempt to acquire the lock for the parent invoice. If lock cannot be obtained, fail out fast.

                // The lock is keyed on the AchId as text, e.g. AchId 1042 gives Code "1042", under
                // this controller's UserCode.
                if (lockTableParameters == null)
                {
                    lockTableParameters = new LockTableParameters
                    {
                        Code = transaction.AchId.ToString(),
                        UserCode = UserCode
                    };

                    // A problem from the lock call itself fails fast; no lock was acquired, so the
                    // finally block has nothing to release.
                    var lockResult = _dataService.LockTableRecord(lockTableParameters);
                    if (lockResult.Problem != ProcessProblem.None)
                    {
                        _logger.Write(String.Format(Resources.LogMessageSubmitTransactionLockFailed, transaction.AchId));
                        _result.AddProblem(lockResult);
                        return _result;
                    }

                    // The call can succeed without granting the lock when another user holds the
                    // record; the table name, code and error text filled in by the lock call go
                    // into the problem message.
                    if (lockTableParameters.LockAcquired() == false)
                    {
                        _logger.Write(String.Format(Resources.LogMessageSubmitTransactionLockFailed, transaction.AchId));
                        _result.AddProblem(new ProcessProblemItem(ProcessProblem.GeneralLockAcquisitionFailed, "(SubmitTransaction) Table: " + lockTableParameters.TableName + ", Code: " + lockTableParameters.Code + ", Error: " + lockTableParameters.ErrMsg));
                        return _result;
                    }
                }

                #endregion

                #region Validate that this ACH_TRANS record is still in a ready status.

                // Orphaned records are resubmitted from a non-Ready status, so the Ready check
                // applies only to normal submissions.
                if (isOrphan == false)
                {
                    if (!_dataService.TransactionIsReadyStatus(transaction.AchId))
                    {
                        _logger.Write(String.Format(Resources.LogMessageSubmitTransactionNonReady, transaction.AchId, transaction.TransStatus));
                        _result.AddProblem(ProcessProblem.SubmitTransactionNonReadyStatus, string.Format("ACH ID: {0}", transaction.AchId), false);
                        return _result;
                    }
                }

                #endregion

                #region Get the right processor based on BRANCH_PROCESSING table.

                // Resolves the processor from the customer's merchant setup; type is returned
                // through out and selects every processor-specific branch below.
                var processor = GetPaymentProcessor(transaction.CustomerNumber, out type);
                if (processor == null || type == ProcessorType.None)
                {
                    var noProcessorMessage = String.Format(Resources.ProcessProblemGeneralProcessorResolutionForCustomer, transaction.CustomerNumber ?? "NULL", transaction.AchId);
                    _logger.Write(noProcessorMessage);
                    _result.AddProblem(ProcessProblem.GeneralProcessorResolution, noProcessorMessage, true);
                    return _result;
                }
                // IsCreditCard alone decides the payment type; it drives the payment info built
                // here, the settled check, the pending EFT clearing and the log wording.
                var paymentType = transaction.IsCreditCard ? PaymentType.CreditCard : PaymentType.Bank;
                var paymentInfo = _GetPaymentInfo(type, paymentType, transaction);

                #endregion

                #region Update the TransStatus to pending and the HoldDate on ach_trans.

                var prob = new ProcessProblemItem();
                // Returns null for any processor type other than the two handled, which ends the
                // submission before the record is changed.
                var processorTransaction = _GetProcessorTransaction(type, transaction, paymentInfo);
                if (processorTransaction == null)
                {
                    var message = String.Format(Resources.ProcessProblemGeneralProcessorResolutionForCustomer, transaction.CustomerNumber ?? "NULL", transaction.AchId);
                    _logger.Write(message);
                    _result.AddProblem(ProcessProblem.GeneralProcessorResolution, message, true);
                    return _result;
                }

                // Marks the record as submitted with its hold date, using today when HoldDate is
                // null, before the processor is called. The helper already adds any problem to
                // _result.
                if (!isOrphan)
                {
                    prob = UpdateTransactionPreSubmission(transaction.AchId, transaction.HoldDate ?? DateTime.Today);
                    if (prob.Problem != ProcessProblem.None)
                    {
                        _result.AddProblem(prob);
                        return _result;
                    }
                }

                #endregion

                #region Call the correct processors ProcessTransaction or in the case of orphaned SearchTransactionById endpoint.

                var processorResult = new TransactionResult();
                // Three paths follow: a normal submission calls the processor, an orphan without a
                // supplied result is set back to Ready, and a supplied processor result is used
                // without calling the processor.
                if (transactionFromProcessor == null)
                {
                    if (!isOrphan)
                    {
                        // The first response is stored in _result right away, so the recheck loop
                        // can take the Forte TransactionId from it.
                        processorResult = processor.ProcessTransaction(processorTransaction);

                        _result.TransactionResult = processorResult;

                        // At most two searches are made. Example: a first response of "X" followed
                        // by a search that returns "A" ends the loop after one sleep; two "X"
                        // results end it with rechecks at 0, and the "X" result is handled as an
                        // unknown response type.
                        var rechecks = 2;

                        // Only a response type of "X" or an empty string triggers a recheck; any
                        // other value, approval or decline, goes straight to the response
                        // handling.
                        while ((processorResult.ResponseType == "X" || processorResult.ResponseType == "") && rechecks > 0)
                        {
                            Thread.Sleep(_recheckDelay);

                            // Sage is searched by AchId because _GetProcessorTransaction sends
                            // AchId as the Sage ReferenceId. Forte is searched by the gateway
                            // TransactionId of the first response (or of a found recheck), kept in
                            // _result.
                            var uniqueId = type == ProcessorType.Sage
                                    ? transaction.AchId.ToString()
                                    : _result.TransactionResult.TransactionId;

                            processorResult = processor.SearchTransactionsById(uniqueId);

                            // A ReferenceId of "-1" or "0" means the gateway did not find the
                            // transaction. That result is not copied into _result, so a later
                            // recheck still searches by the id found before, but processorResult
                            // is still replaced, so the loop condition tests the latest response.
                            if (processorResult.ReferenceId != "-1" && processorResult.ReferenceId != "0")
                            {
                                _result.TransactionResult = processorResult;

                                // ImmediateSettlement is set here only for results found by a
                                // recheck; a result from the first ProcessTransaction call keeps
                                // whatever the processor set, and the approval branches read this
                                // flag to choose Settled.
                                processorResult.ImmediateSettlement = (type == ProcessorType.Forte && transaction.IsCreditCard);
                            }

                            rechecks--;
                        }
                    }
                    else
                    {
                        // An orphan with no supplied result is not sent to the processor again:
                        // its record is set back to Ready with submitted false and the
                        // returned-to-Ready message, and the call ends.
                        var transactionReference = transaction.TransactionReference ?? "";
                        var orphanRecheck = _UpdateTransactionOnSubmissionResponse(transaction, transactionReference, TransactionStatus.Ready, "", "",
                            Resources.OrphanProcessReturnedToReady, "", false, PaymentProcessingConstants.NullDate);

                        if (orphanRecheck.Problem != ProcessProblem.None)
                        {
                            _result.AddProblem(orphanRecheck);
                        }

                        // Returning inside the try still runs the finally block, so a lock taken
                        // by this call is released on this path as well.
                        return _result;
                    }
                }
                else
                {
                    // Only these six fields are copied, so ReferenceId, Exception and
                    // ImmediateSettlement keep the values of a new TransactionResult, and
                    // _result.TransactionResult is not set on this path.
                    processorResult.ResponseType = transactionFromProcessor.ResponseType;
                    processorResult.TransactionId = transactionFromProcessor.TransactionId;
                    processorResult.ResponseCode = transactionFromProcessor.ResponseCode;
                    processorResult.Message = transactionFromProcessor.Message;
                    processorResult.AuthCode = transactionFromProcessor.AuthCode;
                    processorResult.SettlementDate = transactionFromProcessor.SettlementDate;
                }


                #endregion

                #region Handle approved & rejected responses.

                // Holds "A" for approvals and another code or the raw response type otherwise; the
                // log step below tests it only for equality with "A".
                var status = "";
                switch (type)
                {

                    #region Responses from the SEDONA/SAGE Web processor.

                    case ProcessorType.Sage:
                        // Branching uses processorResult, the latest response, which may be a
                        // not-found recheck result even when _result.TransactionResult holds an
                        // earlier found one.
                        switch (processorResult.ResponseType)
                        {
                            // Approved (A) / Fees Assessed (B)
                            case "A":
                            case "B":
                                {
                                    // WE GOT AN APPROVED TRANSACTION
                                    var transStatus = TransactionStatus.Approved;
                                    if (type == ProcessorType.Forte &&
                                        paymentType == PaymentType.CreditCard &&
                                        processorResult.ImmediateSettlement)
                                    {
                                        transStatus = TransactionStatus.Settled;
                                    }
                                    // An approval saves the processor's TransactionId as the
                                    // record's reference. A failed save returns before posting, so
                                    // no payment is posted for a record whose response was not
                                    // stored.
                                    prob = _UpdateTransactionOnSubmissionResponse(transaction, processorResult.TransactionId,
                                        transStatus, processorResult.ResponseType ?? "", processorResult.ResponseCode ?? "",
                                        processorResult.Message ?? "", processorResult.AuthCode ?? "", true, null, null, processorResult.SettlementDate);
                                    if (prob.Problem != ProcessProblem.None)
                                    {
                                        _result.AddProblem(prob);
                                        return _result;
                                    }

                                    #region Handle payment for credit card transaction and if successful handle pending EFT flag for credit card transaction type I.

                                    // The approved response is saved before posting, so a posting
                                    // failure leaves a record that says approved but has no
                                    // payment; it is then marked orphaned so it can be found and
                                    // resubmitted.
                                    var paymentResult = PostTransaction(transaction);

                                    if (paymentResult.HasProblems)
                                    {
                                        // UpdateOrphanedTransaction adds its own problem to
                                        // _result if marking fails, and the posting problems are
                                        // merged in after it.
                                        UpdateOrphanedTransaction(transaction.AchId);

                                        _result.CompositeProcessProblems(paymentResult);
                                        return _result;
                                    }
                                    // For invoice payments by card, the invoice's pending EFT flag
                                    // is cleared once the payment is posted; bank approvals leave
                                    // the flag set.
                                    if (paymentType == PaymentType.CreditCard && transaction.TypeUAIM == "I")
                                    {
                                        _dataService.UpdateHasPendingEftByAchId(transaction.AchId, false);
                                    }

                                    #endregion

                                    // Finally set our status to A
                                    status = "A";
                                    break;
                                }
                            // Rejected
                            case "R":
                                {
                                    // We got a declined transaction
                                    prob = _UpdateTransactionOnSubmissionResponse(transaction, processorTransaction.TransactionReference ?? "",
                                                                                  TransactionStatus.Rejected, processorResult.ResponseType ?? "",
                                                                                  processorResult.ResponseCode ?? "", processorResult.Message ?? "",
                                                                                  processorResult.AuthCode ?? "");
                                    // A failed save on a decline is recorded but does not stop the
                                    // call, so the pending flag is still cleared and the edit log
                                    // is still written.
                                    if (prob.Problem != ProcessProblem.None)
                                    {
                                        _result.AddProblem(prob);
                                    }

                                    if (transaction.TypeUAIM == "I")
                                    {
                                        _dataService.UpdateHasPendingEftByAchId(transaction.AchId, false);
                                    }

                                    // Finally set our status to R
                                    status = "R";
                                    break;
                                }
                            // Handled the same way as "R"; the different status code changes
                            // nothing later, because the log step only tests for "A".
                            case "D":
                            case "E":
                            case "U":
                                {
                                    // We got a declined transaction
                                    prob = _UpdateTransactionOnSubmissionResponse(transaction, processorTransaction.TransactionReference ?? "",
                                                                                  TransactionStatus.Rejected, processorResult.ResponseType ?? "",
                                                                                  processorResult.ResponseCode ?? "", processorResult.Message ?? "",
                                                                                  processorResult.AuthCode ?? "");
                                    if (prob.Problem != ProcessProblem.None)
                                    {
                                        _result.AddProblem(prob);
                                    }

                                    if (transaction.TypeUAIM == "I")
                                    {
                                        _dataService.UpdateHasPendingEftByAchId(transaction.AchId, false);
                                    }

                                    // Finally set our status to U
                                    status = "U";
                                    break;
                                }
                            // Unknown response type
                            default:
                                // The reference would be null in this case, but the transaction isn't checkable later so set it "".
                                status = processorResult.ResponseType ?? "";
                                // When the processor reported an exception, the record is not
                                // updated here and keeps what the pre-submission update wrote; the
                                // call returns without an edit log entry.
                                if (processorResult.Exception != null)
                                {
                                    var processingExceptionMessage = String.Format(Resources.ProcessProblemSubmitTransactionUnknownResponseType,
                                        processorResult.ResponseType, type, transaction.AchId, processorTransaction.TransactionReference ?? "NULL");

                                    _logger.Write(processorResult.Exception, processingExceptionMessage);

                                    // The flag limits exception emails to one per controller
                                    // instance, even when one instance submits many transactions.
                                    if (_emailExceptionOnSubmit)
                                    {
                                        SedonaEftExceptions.TryEmailError(processorResult.Exception, processingExceptionMessage, false);
                                        _emailExceptionOnSubmit = false;
                                    }

                                    // The problem carries the exception itself, so callers can
                                    // inspect it without reading the debug log.
                                    _result.AddProblem(new ProcessProblemItem(ProcessProblem.SubmitTransactionBadResponseType, processingExceptionMessage, processorResult.Exception));
                                    return _result;
                                }
                                else
                                {
                                    // The unknown response type is passed both as the response
                                    // type and as unknownResponseType, and the record is saved as
                                    // Rejected.
                                    prob = _UpdateTransactionOnSubmissionResponse(transaction, processorTransaction.TransactionReference ?? "", TransactionStatus.Rejected, status, processorResult.ResponseCode ?? "",
                                        processorResult.Message ?? "", processorResult.AuthCode ?? "", true, null, status, null);

                                    // As with other declines, a save failure is recorded and
                                    // processing continues to the pending flag and the edit log.
                                    if (prob.Problem != ProcessProblem.None)
                                    {
                                        _result.AddProblem(prob);
                                    }

                                    if (transaction.TypeUAIM == "I")
                                    {
                                        _dataService.UpdateHasPendingEftByAchId(transaction.AchId, false);
                                    }
                                }
                                break;
                        }
                        // Ends the Sage case; with status holding the raw code, the log step below
                        // words any non-"A" result as a rejection.
                        break;
                    #endregion

                    #region Responses from the Forte processor.

                    // Same rules as the Sage case, but a Forte card approval can be saved as
                    // Settled instead of Approved.
                    case ProcessorType.Forte:

                        switch (processorResult.ResponseType)
                        {
                            // Approved (A) / Fees Assessed (B)
                            case "A":
                            case "B":
                                {
                                    // WE GOT AN APPROVED TRANSACTION
                                    var transStatus = TransactionStatus.Approved;
                                    // Settled is used only for a card payment whose latest result
                                    // had ImmediateSettlement set. Example: a bank approval, or a
                                    // card approval taken from a supplied processor result, is
                                    // saved as Approved.
                                    if (type == ProcessorType.Forte &&
                                        paymentType == PaymentType.CreditCard &&
                                        processorResult.ImmediateSettlement)
                                    {
                                        transStatus = TransactionStatus.Settled;
                                    }

                                    // The status chosen above is saved together with the
                                    // processor's TransactionId and settlement date; a failed save
                                    // returns before any payment is posted.
                                    prob = _UpdateTransactionOnSubmissionResponse(transaction, processorResult.TransactionId,
                                        transStatus, processorResult.ResponseType ?? "", processorResult.ResponseCode ?? "",
                                        processorResult.Message ?? "", processorResult.AuthCode ?? "", true, null, null, processorResult.SettlementDate);

                                    if (prob.Problem != ProcessProblem.None)
                                    {
                                        _result.AddProblem(prob);
                                        return _result;
                                    }

                                    #region Handle payment for credit card transaction and if successful handle pending EFT flag for credit card transaction type I.

                                    // Posting failure marks the record orphaned, as in the Sage
                                    // case, because the approval is already saved.
                                    var paymentResult = PostTransaction(transaction);

                                    if (paymentResult.HasProblems)
                                    {
                                        UpdateOrphanedTransaction(transaction.AchId);

                                        _result.CompositeProcessProblems(paymentResult);
                                        return _result;
                                    }
                                    if (paymentType == PaymentType.CreditCard && transaction.TypeUAIM == "I")
                                    {
                                        _dataService.UpdateHasPendingEftByAchId(transaction.AchId, false);
                                    }

                                    #endregion

                                    // Finally set our status to A
                                    status = "A";
                                    break;
                                }

                            // Rejected
                            case "R":
                                {
                                    // We got a declined transaction
                                    prob = _UpdateTransactionOnSubmissionResponse(transaction, processorTransaction.TransactionReference ?? "",
                                                                                  TransactionStatus.Rejected, processorResult.ResponseType ?? "",
                                                                                  processorResult.ResponseCode ?? "", processorResult.Message ?? "",
                                                                                  processorResult.AuthCode ?? "");
                                    // The rejection saves
                                    // processorTransaction.TransactionReference, which for Forte
                                    // is the new GUID made by _GetProcessorTransaction.
                                    if (prob.Problem != ProcessProblem.None)
                                    {
                                        _result.AddProblem(prob);
                                    }

                                    if (transaction.TypeUAIM == "I")
                                    {
                                        _dataService.UpdateHasPendingEftByAchId(transaction.AchId, false);
                                    }

                                    // Finally set our status to R
                                    status = "R";
                                    break;
                                }

                            // Same handling as "R"; the "U" status only affects the log wording
                            // through not being "A".
                            case "D":
                            case "E":
                            case "U":
                                {
                                    // We got a declined transaction
                                    prob = _UpdateTransactionOnSubmissionResponse(transaction, processorTransaction.TransactionReference ?? "",
                                                                                  TransactionStatus.Rejected, processorResult.ResponseType ?? "",
                                                                                  processorResult.ResponseCode ?? "", processorResult.Message ?? "",
                                                                                  processorResult.AuthCode ?? "");
                                    if (prob.Problem != ProcessProblem.None)
                                    {
                                        _result.AddProblem(prob);
                                    }

                                    if (transaction.TypeUAIM == "I")
                                    {
                                        _dataService.UpdateHasPendingEftByAchId(transaction.AchId, false);
                                    }

                                    // Finally set our status to U
                                    status = "U";
                                    break;
                                }

                            // Unknown response type
                            default:
                                // The reference would be null in this case, but the transaction isn't checkable later so set it "".
                                status = processorResult.ResponseType ?? "";
                                // Same rules as the Sage default case: log, email at most once per
                                // instance, record the problem and return without an edit log.
                                if (processorResult.Exception != null)
                                {
                                    var processingExceptionMessage = String.Format(Resources.ProcessProblemSubmitTransactionUnknownResponseType,
                                        processorResult.ResponseType, type, transaction.AchId, processorTransaction.TransactionReference ?? "NULL");

                                    _logger.Write(processorResult.Exception, processingExceptionMessage);

                                    if (_emailExceptionOnSubmit)
                                    {
                                        SedonaEftExceptions.TryEmailError(processorResult.Exception, processingExceptionMessage, false);
                                        _emailExceptionOnSubmit = false;
                                    }

                                    _result.AddProblem(new ProcessProblemItem(ProcessProblem.SubmitTransactionBadResponseType, processingExceptionMessage, processorResult.Exception));
                                    return _result;
                                }
                                else
                                {
                                    // The raw response type is saved both as the response type and
                                    // as the unknown response type, with status Rejected.
                                    prob = _UpdateTransactionOnSubmissionResponse(transaction, processorTransaction.TransactionReference ?? "", TransactionStatus.Rejected, status, processorResult.ResponseCode ?? ""
                                        , processorResult.Message ?? "", processorResult.AuthCode ?? "", true, null, status, null);
                                    if (prob.Problem != ProcessProblem.None)
                                    {
                                        _result.AddProblem(prob);
                                    }

                                    if (transaction.TypeUAIM == "I")
                                    {
                                        _dataService.UpdateHasPendingEftByAchId(transaction.AchId, false);
                                    }
                                }
                                break;
                        }
                        break;

                    #endregion

                    // A problem is recorded but the method continues to the log step, which then
                    // words the result as a rejection.
                    default:
                        _result.AddProblem(ProcessProblem.GeneralUnknownProcessor,
                                           String.Format(Resources.ProcessProblemGeneralUnknownProcessor, type), false);
                        break;
                }

                #endregion

                #region Log the transaction.

                // Only status "A" reads as approved; every other status, including an empty one,
                // is logged as "Rejected".
                var resultMessage = status == "A" ? "Approved" : "Rejected";
                // For Forte card payments the approval wording says settled, based on processor
                // and payment type, not on whether the record was saved as Settled.
                if (type == ProcessorType.Forte && paymentType == PaymentType.CreditCard)
                {
                    resultMessage = status == "A" ? "Approved and Settled" : "Rejected";
                }


                string typeLabel;
                // Maps the type code to a label; any other code, including null, gives an empty
                // label.
                switch (transaction.TypeUAIM)
                {
                    case "U":
                        typeLabel = "Unapplied Cash";
                        break;
                    case "A":
                        typeLabel = "Advance Deposit";
                        break;
                    case "I":
                        typeLabel = "Invoice";
                        break;
                    case "M":
                        typeLabel = "Miscellaneous";
                        break;
                    default:
                        typeLabel = "";
                        break;
                }

                // TransactionReference was rewritten by _UpdateTransactionOnSubmissionResponse, so
                // the logged REF is the reference saved for this submission.
                var checkOrTransRef = transaction.TransactionReference.IsNullOrEmpty() ? "" : ("(REF: " + transaction.TransactionReference + ")");
                // The amount is formatted as currency in the current culture, e.g. 125.5 under
                // en-US gives "$125.50"; card type and last four digits come from the payment info
                // built earlier, which is token-only for Forte.
                var userComment = String.Format(Resources.LogProcessedTransactionUserComment, resultMessage, typeLabel,
                                                paymentInfo.CardType ?? "", paymentInfo.LastFourDigits ?? "",
                                                transaction.InvoiceAmount.ToString("C", CultureInfo.CurrentCulture), checkOrTransRef);
                var systemComment = String.Format(Resources.LogProcessedTransactionSystemComment, type, transaction.AchId, UserCode);

                // Written only when the submission reaches this point; early returns and unknown
                // responses with an exception leave no edit log entry.
                AddSedonaLog(transaction.AchId, UserCode, transaction.CustomerNumber, userComment, type.ToString(), systemComment);
                _logger.Write(String.Format(Resources.LogProcessedTransactionSystemComment, type, transaction.AchId, UserCode));
                #endregion
            }
            catch (Exception ex)
            {
                // Log any exceptions that occur
                var processTransactionError = String.Format(Resources.ProcessProblemSubmitTransactionsException, type.ToString(), transaction.AchId);
                // Any exception, from the processor, the data service or posting, becomes a
                // SubmitTransaction problem carrying the exception, and the lock is still released
                // below.
                _result.AddProblem(ProcessProblem.SubmitTransaction, processTransactionError, false, ex);
            }
            finally
            {
                // Releases only a lock this call acquired; a lock passed in by the caller stays
                // held for the caller to release.
                if (lockIsLocal && lockTableParameters != null && lockTableParameters.LockAcquired())
                {
                    _dataService.ReleaseLock(lockTableParameters);
                }
            }
            return _result;
        }

        /// <summary>
        /// Void a transaction.
        /// </summary>
        /// <param name="transaction">An AchTransaction object containing the information related to the transaction to void.</param>
        /// <param name="paymentVoided">A flag used to void a transaction in ACH_TRANS but not in the payment tables.</param>
        /// <returns>ProcessResult.</returns>
        public ProcessResult VoidTransaction(AchTransaction transaction, bool paymentVoided = false)
        {
            // A fresh result is created, so problems from an earlier submit or void on this
            // instance are not carried over.
            _result = new ProcessResult();
            var type = ProcessorType.None;
            var processorResponse = new TransactionResult();

            string message;
            try
            {
                // The status text is converted to an enum; the switch treats Orphaned and Ready as
                // unsubmitted, Approved as voidable at the processor, and anything else as not
                // voidable.
                var transactionStatus = transaction.TransStatus.ToTransactionStatus();
                switch (transactionStatus)
                {
                    #region NOT APPROVED TRANSACTIONS

                    // Unsubmitted records were never charged, so no processor void is needed and
                    // the call returns before the posting reversal below.
                    case TransactionStatus.Orphaned:
                    case TransactionStatus.Ready:

                        // We are dealing with unsubmitted transactions. Void any pending transactions.
                        GetPaymentProcessor(transaction.CustomerNumber, out type);

                        // First we need to loop through all pending EFTs in ach_invoice and call the pended EFT table with those invoices
                        // and update their HasPendingEFT flag to false.
                        var achInvoiceList = _dataService.GetAchInvoices(transaction.AchId);
                        // Every linked invoice is processed even after a failure, and each failure
                        // is added to the result.
                        var achInvoiceDeleteProb = new ProcessProblemItem();
                        foreach (var invoice in achInvoiceList)
                        {
                            // Clears the invoice's pending EFT flag before its ACH_INVOICE link is
                            // deleted, so the invoice does not stay marked as awaiting this
                            // payment.
                            achInvoiceDeleteProb = _UpdateHasPendingEft(invoice.InvoiceNumber);
                            if (achInvoiceDeleteProb.Problem != ProcessProblem.None)
                            {
                                _result.AddProblem(achInvoiceDeleteProb);
                            }
                            // Deletes the link by its own id together with the AchId.
                            achInvoiceDeleteProb = _dataService.DeleteAchInvoice(invoice.AchInvoiceId, transaction.AchId);
                            if (achInvoiceDeleteProb.Problem != ProcessProblem.None)
                            {
                                _result.AddProblem(achInvoiceDeleteProb);
                            }
                        }

                        // Second, now we void the transaction, so that its StatusStatus is void.
                        if (!_result.HasProblems)
                        {
                            // If everything went okay, void the transaction in the database.
                            var achTransProb = _dataService.UpdateTransactionOnVoid(transaction.AchId, DateTime.Now, UserCode);
                            if (achTransProb.Problem != ProcessProblem.None)
                            {
                                _result.AddProblem(achTransProb);
                            }
                            else
                            {
                                // The processor type came from GetPaymentProcessor; when no
                                // processor resolved it is None, and the log uses the
                                // orphaned-transaction wording.
                                SedonaLogVoidTransaction(type, transaction, DateTime.Now, _result);
                            }
                        }

                        // Returns here for unsubmitted records, so the service log entry written
                        // for processor voids is skipped on this path.
                        return _result;

                    #endregion

                    #region APPROVED TRANSACTIONS

                    // An approved transaction must be voided at the processor before its posting
                    // is reversed and the record is voided.
                    case TransactionStatus.Approved:

                        // With paymentVoided true the processor is not called and the void is
                        // treated as successful, so only the posting reversal and the database
                        // void run.
                        if (!paymentVoided)
                        {
                            // An unresolved processor ends the call with a problem before anything
                            // is changed.
                            var processor = GetPaymentProcessor(transaction.CustomerNumber, out type);
                            if (processor == null || type == ProcessorType.None)
                            {
                                message = string.Format(Resources.ProcessProblemGeneralProcessorResolutionForCustomer, transaction.CustomerNumber ?? "NULL", transaction.AchId);
                                _result.AddProblem(ProcessProblem.GeneralProcessorResolution, message, true);
                                return _result;
                            }

                            switch (type)
                            {
                                // The SAGE web processor.
                                case ProcessorType.Sage:
                                    // The Sage void takes the saved reference and the
                                    // authorization code.
                                    processorResponse = processor.VoidTransaction(transaction.TransactionReference, transaction.AuthorizationCode);
                                    break;
                                // Forte processor.
                                case ProcessorType.Forte:
                                    // The Forte void takes the token first and the saved reference
                                    // second, the reverse of which value comes first in the Sage
                                    // call.
                                    processorResponse = processor.VoidTransaction(transaction.AchToken, transaction.TransactionReference);
                                    break;
                                // These exceptions are caught below and returned as
                                // ExceptionThrownNonProcessEnding problems.
                                case ProcessorType.Both:
                                    throw new SedonaEftException(string.Format(Resources.ExceptionMessageMultipleProcessors, "VoidTransaction"));
                                default:
                                    throw new SedonaEftException(string.Format(Resources.ExceptionMessageUnknownProcessor, "VoidTransaction"));
                            }
                        }
                        else
                        {
                            // Marks success so the posting reversal below runs without a processor
                            // call.
                            processorResponse.IsSuccess = true;
                        }

                        break;
                    #endregion

                    // Any other status, e.g. Rejected or Settled, cannot be voided here.
                    default:
                        message = string.Format(Resources.LogMessageVoidTransactionFailedStatus, transaction.AchId, transaction.TransStatus);
                        _result.AddProblem(ProcessProblem.VoidTransactionFailedStatus, message, false);
                        // Setting IsSuccess false sends this case into the failure branch below,
                        // so a VoidTransactionFailed problem is added after the
                        // VoidTransactionFailedStatus one.
                        processorResponse.IsSuccess = false;
                        break;
                }

                // Reached only by the Approved case and the failed-status case, since the
                // unsubmitted case has already returned.
                if (processorResponse.IsSuccess)
                {
                    // If everything went okay with PROCESSOR, void the transaction in the database.

                    // First we have to call the pending EFT function.
                    var postPayment = new PostPayments("Administrator", _connectionString, transaction.BranchCode,
                        transaction.MerchantId, transaction.IsCreditCard ? TransactionGroup.CreditCards : TransactionGroup.ACH,
                        true, DateTime.Today.Date, "Posting EFT Payment");

                    // The posting is reversed before the record is voided, so a failed reversal
                    // leaves the record unvoided.
                    var unpostResult = postPayment.ReversePosting(transaction.AchId);


                    // Reversal problems are merged into _result and the record is left as it is.
                    if (unpostResult.HasProblems)
                    {
                        _result.ComposeProblems(unpostResult.Problems, true);
                    }
                    else
                    {
                        // A failed void update is recorded, but the pending flag is still cleared
                        // and the log still written.
                        var achTransProb = _dataService.UpdateTransactionOnVoid(transaction.AchId, DateTime.Now, UserCode);
                        if (achTransProb.Problem != ProcessProblem.None)
                        {
                            _result.AddProblem(achTransProb);
                        }
                        // Clears the pending EFT flag for every invoice linked to this AchId.
                        _dataService.UpdateHasPendingEftByAchId(transaction.AchId, false);
                        SedonaLogVoidTransaction(type, transaction, DateTime.Now, _result);
                    }

                    // The service log entry is written whenever the processor void succeeded, even
                    // if the reversal or the database void then failed.
                    message = string.Format(Resources.LogMessageVoidTransaction, transaction.AchId, UserCode);
                    _logger.Write(message);
                    ServiceLogHelper.Add(_db, message);
                }
                else
                {
                    message = string.Format(Resources.LogMessageVoidTransactionFailed, transaction.AchId, UserCode);
                    // The processor's message, when present, is added to the failure text.
                    if (!string.IsNullOrEmpty(processorResponse.Message))
                    {
                        message += " " + processorResponse.Message;
                    }

                    _result.AddProblem(ProcessProblem.VoidTransactionFailed, message, false);
                }

            }
            catch (Exception ex)
            {
                // Any exception, including an unresolvable processor type, becomes a problem that
                // is marked non-process-ending.
                message = String.Format(Resources.LogMessageVoidTransactionException, transaction.AchId);
                _result.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, message, false, ex);
            }

            return _result;
        }

        /// <summary>
        /// Checks whether the funds of an approved unapplied cash or advance deposit transaction are already in use.
        /// </summary>
        /// <param name="transaction">An AchTransaction object containing the information related to the transaction to check.</param>
        /// <returns>Flag indicating funds may be in use.</returns>
        public bool CheckForUsedFundsUnappliedCashOrAdvanceDeposit(AchTransaction transaction)
        {
            // Only unapplied cash "U" and advance deposit "A" records can have their funds used
            // elsewhere, so every other type, e.g. "I", returns false.
            if (transaction.TypeUAIM != "U" && transaction.TypeUAIM != "A")
            {
                return false;
            }

            // Compared ignoring case, so "APPROVED", as saved by
            // _UpdateTransactionOnSubmissionResponse, matches; any other status returns false.
            if (!transaction.TransStatus.Equals("approved", StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            // Any used amount above zero counts as in use; e.g. 0.01 used out of 100.00 returns
            // true.
            return _dataService.GetUsedAmountOfUnappliedCashOrAdvanceDeposit(transaction.AchId, transaction.TypeUAIM) > 0;
        }
        #endregion


        #region Private methods





        /// <summary>
        /// Writes the edit log entry for a void, using the stored card fields of the transaction
        /// and the void time passed in; a processor type of None chooses the orphaned-transaction
        /// wording.
        /// </summary>
        private void SedonaLogVoidTransaction(ProcessorType type, AchTransaction transaction, DateTime voidDate, ProcessResult result)
        {
            string typeLabel;

            switch (transaction.TypeUAIM)
            {
                case "U":
                    typeLabel = "Unapplied Cash";
                    break;
                case "A":
                    typeLabel = "Advance Deposit";
                    break;
                case "I":
                    typeLabel = "Invoice";
                    break;
                case "M":
                    typeLabel = "Miscellaneous";
                    break;
                default:
                    typeLabel = "";
                    break;
            }

            var checkOrTransRef = transaction.TransactionReference.IsNullOrEmpty() ? "" : ("(REF: " + transaction.TransactionReference + ")");
            // Card type and last four digits come from the stored transaction, not from payment
            // info built for a processor.
            var userComment = String.Format(Resources.LogVoidedTransactionUserComment, voidDate, typeLabel,
                                            transaction.CardType ?? "", transaction.LastFourDigits ?? "",
                                            transaction.InvoiceAmount.ToString("C", CultureInfo.CurrentCulture), checkOrTransRef);
            string systemComment;
            // None is what GetPaymentProcessor returns when no valid processor resolved, which is
            // how unsubmitted voids for such customers are logged.
            if (type == ProcessorType.None)
            {
                systemComment = String.Format("Voided orphaned transaction for ACH Id {0} by {1}.", transaction.AchId, UserCode);
            }
            else
            {
                systemComment = String.Format(Resources.LogVoidedTransactionSystemComment, type, transaction.AchId, UserCode);
            }

            AddSedonaLog(transaction.AchId, UserCode, transaction.CustomerNumber, userComment, type.ToString(), systemComment);


        }

        /// <summary>
        /// Retrieves the payment processor object used to process the specified customer.
        /// </summary>
        /// <param name="customerNumber">The customer number whose payment processor is to be obtained.</param>
        /// <param name="processorType">The payment processor used to process the specified customer.</param>
        /// <returns>PaymentProcessor object if a valid processor was found, otherwise null.</returns>
        public PaymentProcessor GetPaymentProcessor(string customerNumber, out ProcessorType processorType)
        {
            // A new MerchantHandler is built on each call, so the merchant setup is read again
            // every time a processor is resolved.
            var handler = new MerchantHandler(_connectionString);
            var merchantInfo = handler.FetchMerchantInfoForCustomer(customerNumber);
            var processor = MerchantHandler.CreateProcessor(merchantInfo, _connectionString);

            // A processor whose configuration fails validation is treated like a missing one, so
            // callers only need to check for null or None.
            if (processor == null || processor.ValidateProcessorInfo() == false)
            {
                processorType = ProcessorType.None;
                return null;
            }

            // The type is read only after validation, so the out parameter is None exactly when
            // null is returned.
            processorType = merchantInfo.GetProcessorType();

            return processor;
        }

        #region PostTransaction methods

        /// <summary>
        /// Performs the model processing for posting a single transaction.
        /// </summary>
        /// <param name="transaction">Transaction to post the payment.</param>
        /// <returns>ProcessResult.</returns>
        public ProcessResult PostTransaction(IAchTransaction transaction)
        {
            // Uses its own result instead of _result, so the caller decides how to merge the
            // posting problems.
            var result = new ProcessResult();

            try
            {
                // The branch is looked up from the customer; "N/A" is treated as an unknown branch
                // and stops the posting.
                var branchCode = _dataService.GetBranchCode(transaction.CustomerNumber);

                if (branchCode == "N/A")
                {
                    var errorMessage = string.Format(Resources.ProcessProblemSubmitTransactionBranchUnknown, transaction.CustomerNumber, transaction.AchId);
                    result.AddProblem(ProcessProblem.SubmitTransactionGetBranchCode, errorMessage, true);
                    return result;
                }

                // Card payments and bank payments are posted under different transaction groups.
                var paymentGroup = transaction.IsCreditCard ? TransactionGroup.CreditCards : TransactionGroup.ACH;
                var postPayment = new PostPayments(UserCode, _connectionString, branchCode, transaction.MerchantId, paymentGroup, true, DateTime.Today.Date, "Posting EFT Payment");
                // The posting result replaces the local result, so only problems from DoPosting
                // are returned on this path.
                result = postPayment.DoPosting(transaction);
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the AchId and merchant id and returned as a
                // PostPaymentsException problem.
                var message = string.Format(Resources.ProcessProblemPostTransactionException, transaction.AchId, transaction.MerchantId);
                _logger.Write(ex, message);
                result.AddProblem(ProcessProblem.PostPaymentsException, message, true, ex);
            }
            return result;
        }

        /// <summary>
        /// Posts a funding settlement for one transaction under the Funding group. Each null
        /// argument is checked in turn, and the first one found returns a GeneralFailure problem
        /// naming it without any database access. Otherwise it follows PostTransaction: an "N/A"
        /// branch code stops the posting, DoFundingPosting's result is returned, and exceptions
        /// become PostPaymentsException problems.
        /// </summary>
        public ProcessResult PostFundingTransaction(IAchTransaction transaction, TransactionResult settlement, FundingResult funding)
        {
            var result = new ProcessResult();

            if (transaction == null)
            {
                var message = "PostFundingTransaction: transaction is null!";
                _logger.Write(message, false);
                result.AddProblem(ProcessProblem.GeneralFailure, message, false);
                return result;
            }

            if (settlement == null)
            {
                var message = "PostFundingTransaction: settlement is null!";
                _logger.Write(message, false);
                result.AddProblem(ProcessProblem.GeneralFailure, message, false);
                return result;
            }

            if (funding == null)
            {
                var message = "PostFundingTransaction: funding is null!";
                _logger.Write(message, false);
                result.AddProblem(ProcessProblem.GeneralFailure, message, false);
                return result;
            }

            try
            {
                // The branch code is looked up the same way as in PostTransaction.
                var branchCode = _dataService.GetBranchCode(transaction.CustomerNumber);

                if (branchCode == "N/A")
                {
                    var errorMessage = string.Format(Resources.ProcessProblemSubmitTransactionBranchUnknown, transaction.CustomerNumber, transaction.AchId);
                    result.AddProblem(ProcessProblem.SubmitTransactionGetBranchCode, errorMessage, true);
                    return result;
                }

                // Funding postings use the Funding group whatever the payment type of the
                // transaction.
                var paymentGroup = TransactionGroup.Funding;
                var postPayment = new PostPayments(UserCode, _connectionString, branchCode, transaction.MerchantId, paymentGroup, true, DateTime.Today.Date, "Posting EFT Payment");
                // DoFundingPosting's result replaces the local result, as in PostTransaction.
                result = postPayment.DoFundingPosting(transaction, settlement, funding);
                
            }
            catch (Exception ex)
            {
                var message = string.Format(Resources.ProcessProblemPostTransactionException, transaction.AchId, transaction.MerchantId);
                _logger.Write(ex, message);
                result.AddProblem(ProcessProblem.PostPaymentsException, message, true, ex);
            }
            return result;
        }

        /// <summary>
        /// Updates a funding batch through PostPayments. A null funding is logged and ignored, and
        /// because there is no try block, exceptions from PostPayments reach the caller.
        /// </summary>
        public void UpdateFundingBatch(FundingResult funding)
        {
            if (funding == null)
            {
                _logger.Write("TransactionController.UpdateFundingBatch: funding is null!", false);
                return;
            }

            // No branch code is passed, and the boolean argument differs from the one used for the
            // other postings in this class.
            var postPayment = new PostPayments(UserCode, _connectionString, "", funding.MerchantId, TransactionGroup.Funding, false, DateTime.Today.Date, "Posting EFT Payment");
            postPayment.UpdateFundingBatch(funding);
        }

        #endregion

        #region Transaction updates methods

        /// <summary>
        /// Updates ACH_TRANS table record before submitting.
        /// </summary>
        /// <param name="achId">Reference number used by ACH_TRANS as a key to identify a specific instance.</param>
        /// <param name="holdDate">The hold date of the transaction.</param>
        /// <returns>ProcessProblemItem.</returns>
        private ProcessProblemItem UpdateTransactionPreSubmission(int achId, DateTime holdDate)
        {
            // The helper adds any problem to _result and also returns it, so the caller can stop
            // on a failure.
            var problem = _dataService.UpdateTransactionPreSubmission(achId, holdDate);

            if (problem.Problem != ProcessProblem.None)
            {
                _result.AddProblem(problem);
            }

            return problem;
        }

        /// <summary>
        /// Updates ACH_TRANS table record for an orphaned transaction when an Sedona error is encountered.
        /// </summary>
        /// <param name="achId">Reference number used by ACH_TRANS as a key to identify a specific instance.</param>
        /// <returns>ProcessProblemItem.</returns>
        private ProcessProblemItem UpdateOrphanedTransaction(int achId)
        {
            // Marks the record orphaned; called after an approval is saved but its payment fails
            // to post.
            var problem = _dataService.UpdateOrphanedTransaction(achId);

            if (problem.Problem != ProcessProblem.None)
            {
                _result.AddProblem(problem);
            }

            return problem;
        }

        /// <summary>
        /// Updates ACH_TRANS table record after receiving an initial reponse from the payment processor on a submitted transaction.
        /// </summary>
        /// <param name="transaction">An IAchTransaction object used for updating the ACH_TRANS record.</param>
        /// <param name="transactionReference">TransactionId for SAGE & TransactionReference for Forte.</param>
        /// <param name="status">Status of the transaction.</param>
        /// <param name="responseType">The status response code used by the SAGE & Forte processors.</param>
        /// <param name="responseCode">The error code used by the SAGE & Forte processors.</param>
        /// <param name="message">A message or description from the SAGE & Forte processors.</param>
        /// <param name="authorizationCode">An optional authorization code from the SAGE & Forte processors.</param>
        /// <param name="submitted">An optional boolean flag that indicates if the transaction was already submitted.</param>
        /// <param name="submittedDate">An optional submitted date that is set by the SAGE & Forte processors.</param>
        /// <param name="unknownResponseType">Passed only if the ResponseType is unknown.</param>
        /// <param name="settledDate">An optional settled date that is set by the SAGE & Forte processors.</param>
        /// <returns>ProcessProblemItem.</returns>
        private ProcessProblemItem _UpdateTransactionOnSubmissionResponse(IAchTransaction transaction, string transactionReference,
            TransactionStatus status, string responseType, string responseCode = "", string message = "", string authorizationCode = "",
            bool submitted = true, DateTime? submittedDate = null, string unknownResponseType = null,
            DateTime? settledDate = null)
        {
            // The in-memory transaction is changed as well, so later steps in SubmitTransaction,
            // such as the edit log's REF, see the saved values.
            transaction.TraceNumber = transactionReference;
            transaction.TransactionReference = transactionReference;
            // Saved in memory as the upper-case enum name, e.g. TransactionStatus.Rejected becomes
            // "REJECTED".
            transaction.TransStatus = status.ToString().ToUpper();
            // An unknown response type overrides the normal one in memory, e.g.
            // unknownResponseType "Q" with responseType "Q" gives "Q".
            transaction.ResponseType = unknownResponseType ?? responseType;
            transaction.ResponseCode = responseCode;
            transaction.TransMessage = message;
            // A null authorization code becomes "" in memory; the data service call receives the
            // value as passed.
            transaction.AuthorizationCode = authorizationCode ?? "";
            // The in-memory Submitted is set to "Y" whatever the submitted argument is; only the
            // database update receives that flag.
            transaction.Submitted = "Y";
            transaction.SubmittedDate = submittedDate;
            transaction.SettledDate = settledDate;

            // The original responseType and unknownResponseType are both passed, so the data
            // service sees both values separately.
            var problem = _dataService.UpdateTransactionOnSubmissionResponse(transaction.AchId, transactionReference, status, responseType,
                responseCode, message, authorizationCode, submitted, submittedDate, unknownResponseType, 1, settledDate);

            if (problem.Problem != ProcessProblem.None)
            {
                _result.AddProblem(problem);
            }

            return problem;
        }





        /// <summary>
        /// Updates ACH_INVOICE table record for a specific ACH_INVOICE_ID to UpdateHasPendingEft to true or false. Adds error to result, if any.
        /// </summary>
        /// <param name="invoiceNumber">Value from ACH_TRANS.</param>
        /// <param name="hasPending">Whether or not this EFT has a pending payment.  Has to be false by default to distinguish whether value is a parameter or received from call</param>
        /// <returns>ProcessProblemItem.</returns>
        private ProcessProblemItem _UpdateHasPendingEft(int invoiceNumber, bool hasPending = false)
        {
            // Defaults to clearing the flag, which is how VoidTransaction uses it.
            var problem = _dataService.UpdateHasPendingEft(invoiceNumber, hasPending);

            if (problem.Problem != ProcessProblem.None)
            {
                _result.AddProblem(problem);
            }

            return problem;
        }
        #endregion

        /// <summary>
        /// Gets the transaction object from the correct processor type.
        /// </summary>
        /// <param name="type">Type/Code of the PaymentProcessor object.</param>
        /// <param name="transaction">A collection of ach transaction objects used for getting transaction object data.</param>
        /// <param name="info">A payment info object used for getting processor payment info.</param>
        /// <returns>IProcessorTransaction.</returns>
        private IProcessorTransaction _GetProcessorTransaction(ProcessorType type, IAchTransaction transaction, IPaymentInfo info)
        {
            switch (type)
            {
                case ProcessorType.Sage:
                    // The order number is chosen by type code; "U" and any other code leave it
                    // empty.
                    var orderNumber = string.Empty;

                    switch (transaction.TypeUAIM)
                    {
                        // Advance deposits use the job number, invoices the invoice number and
                        // miscellaneous payments the miscellaneous account code.
                        case "A":
                            orderNumber = transaction.JobNumber;
                            break;
                        case "I":
                            orderNumber = transaction.InvoiceNumber;
                            break;
                        case "M":
                            orderNumber = transaction.MiscAccountCode;
                            break;
                    }

                    // ReferenceId is the AchId as text, which is why SubmitTransaction rechecks
                    // Sage transactions by AchId. A null TaxAmount is sent as 0, and the name on
                    // the card fills both billing name fields.
                    return new ProcessorTransaction
                    {
                        Action = TransactionAction.SALE,
                        AuthorizationAmount = transaction.InvoiceAmount,
                        PaymentInfo = info,
                        IsCommercial = transaction.IsCommercial,
                        BillingAddrInfo =
                                new BillingAddress
                                {
                                    FirstName = transaction.NameOnCreditCard,
                                    LastName = transaction.NameOnCreditCard
                                },
                        ReferenceId = Convert.ToString(transaction.AchId),
                        IsRecurring = transaction.IsRecurring,
                        TaxAmount = transaction.TaxAmount ?? 0,
                        OrderNumber = orderNumber,
                        ProcurementCode = transaction.ProcurementCode
                    };


                // Forte requests carry no customer or billing details; the token in the payment
                // info identifies the account.
                case ProcessorType.Forte:
                    // A new GUID is made on every call, so each submission has its own
                    // TransactionReference, and that GUID is what a rejection saves.
                    return new ProcessorTransaction
                    {
                        Action = TransactionAction.SALE,
                        PaymentInfo = info,
                        AuthorizationAmount = transaction.InvoiceAmount,
                        TransactionDate = DateTime.Now,
                        AuditUser = "ContosoPaymentProcessing",
                        TransactionReference = Guid.NewGuid().ToString()
                    };

                default:
                    return null;
            }
        }

        /// <summary>
        /// Gets the payment info object used for processing the payment of the transaction.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="paymentType"></param>
        /// <param name="transaction">An ACH_TRANS transaction object used for getting payment info data.</param>
        /// <returns>IPaymentInfo.</returns>
        private IPaymentInfo _GetPaymentInfo(ProcessorType type, PaymentType paymentType, IAchTransaction transaction)
        {
            // Returns null for any processor type not handled; SubmitTransaction then stops when
            // _GetProcessorTransaction also returns null for that type.
            switch (type)
            {
                case ProcessorType.Sage:
                    switch (paymentType)
                    {
                        // Sage bank payments send the full account details together with the
                        // token.
                        case PaymentType.Bank:
                            return new BankPaymentInfo
                            {
                                SavingsOrChecking = transaction.CheckingOrSavings,
                                AccountName = transaction.BankAccountName,
                                RoutingNumber = transaction.BankRoutingNumber,
                                EncryptedNumber = transaction.AccountNumber,
                                Token = transaction.AchToken
                            };

                        // Get the credit card info for SAGE card payments.
                        case PaymentType.CreditCard:
                            // Sage card payments send the stored card details, including the card
                            // type and last four digits used later in the edit log.
                            return new CreditCardInfo
                            {
                                AccountName = transaction.NameOnCreditCard,
                                ExpirationMonth = transaction.CreditCardExpirationMonth,
                                ExpirationYear = transaction.CreditCardExpirationYear,
                                EncryptedNumber = transaction.CardNumber,
                                CardType = transaction.CardType,
                                LastFourDigits = transaction.LastFourDigits,
                                Token = transaction.AchToken
                            };


                        default:
                            return null;
                    }

                // Forte payments carry the token only, so the card type and last four digits in
                // the submission log are empty for Forte.
                case ProcessorType.Forte:

                    switch (paymentType)
                    {
                        // Only the token is needed for bank transactions.
                        case PaymentType.Bank:
                            // The token refers to the stored bank account.
                            return new BankPaymentInfo() { Token = transaction.AchToken };


                        // Only the token is needed for card transactions.
                        case PaymentType.CreditCard:
                            return new CreditCardInfo() { Token = transaction.AchToken };


                        default:
                            return null;
                    }


                // Any other processor type gets no payment info.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Used to add logs to the Sedona database.
        /// </summary>
        /// <param name="achId">Use ACH Id of the payment.</param>
        /// <param name="userCode">The user doing the edit.</param>
        /// <param name="customerNumber">The customer from sedona to look up data.</param>
        /// <param name="userComment">Comments by the user.</param>
        /// <param name="processorType">The SAGE or FORTE type.</param>
        /// <param name="systemComment">Any comments to be added to the system.</param>
        private void AddSedonaLog(int achId, string userCode, string customerNumber, string userComment, string processorType, string systemComment = "")
        {
            // Every entry is written against the AR_Customer table and keyed by customer number,
            // as an Add edit with the user and system comments.
            EditLog.Add(_connectionString, userCode, "AR_Customer", EditType.Add, "Customer_Number", customerNumber, userComment, systemComment);
        }

        #endregion
    }
}
