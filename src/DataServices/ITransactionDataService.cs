/*
 * Persistence contract behind transaction processing: updating ACH rows around submission,
 * orphaning and voiding; reading invoices and status; writing deposit checks, details, unapplied
 * cash and advance deposits; adjusting invoices and payment applications; flagging pending EFT;
 * and locking table records. ACH row updates, invoice deletion, pending-EFT flags and locking
 * report back through ProcessProblemItem. Deposit check, invoice and payment-application calls
 * take an optional SqlTransaction so they can join a caller's database transaction, while creating
 * unapplied cash or an advance deposit requires one.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq.Expressions;
using ComBase.Data;
using PaymentProcessing.Data;
using PaymentProcessing.Data.Customers;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Deposits;
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;
using PaymentProcessing.Processors.Logging;
using PaymentProcessing.Utility;
using PaymentProcessing.Utility.Logging;
using ComBase;

namespace PaymentProcessing.DataServices
{
    /// <summary>
    /// Interface for data services related to transactions
    /// </summary>
    public interface ITransactionDataService
    {
        /// <summary>
        /// The defaults are an empty authorizationCode, submitted true, previousAchId 1, and null
        /// for submittedDate, settledDate and unknownResponseType; a caller that records only
        /// status and response codes can leave all of them out.
        /// </summary>
        ProcessProblemItem UpdateTransactionOnSubmissionResponse(int achId, string transactionReference, TransactionStatus status,
            string responseType, string responseCode, string message, string authorizationCode = "",  bool submitted = true,
            DateTime? submittedDate = null, string unknownResponseType = null, int previousAchId = 1, DateTime? settledDate = null);

        ProcessProblemItem UpdateTransactionPreSubmission(int achId, DateTime holdDate);

        ProcessProblemItem UpdateOrphanedTransaction(int achId);

        ProcessProblemItem UpdateTransactionOnVoid(int achId, DateTime voidDate, string userCode);

        IList<AchInvoice> GetAchInvoices(int achId);

        /// <summary>
        /// achId defaults to 0 when the caller passes only achInvoiceId.
        /// </summary>
        ProcessProblemItem DeleteAchInvoice(int achInvoiceId, int achId = 0);

        TransactionStatus GetTransactionStatus(int achId);

        bool TransactionIsReadyStatus(int achId);

        // Deposit Check
        int CreateDepositCheck(DepositCheck depositCheck, int achId, SqlTransaction transaction = null);

        DepositCheck GetDepositCheck(int achId, SqlTransaction transaction = null);

        // Deposit Check Detail
        int CreateDepositCheckDetail(DepositCheckDetail detail, SqlTransaction transaction = null);

        /// <summary>
        /// Field-by-field overload of CreateDepositCheckDetail that takes the batch and check ids
        /// directly instead of a DepositCheckDetail object.
        /// </summary>
        int CreateDepositCheckDetail(int depositBatchId, int depositCheckId, string typeUAIM, int unappliedCashId,
                                    int advanceDepositId, int invoiceNumber, string incomeAccountCode,
                                    decimal amount, string categoryCode, SqlTransaction transaction = null);

        List<DepositCheckDetail> GetDepositCheckDetailRecords(int depositCheckId, SqlTransaction transaction = null);

        // Deposit Batch
        DepositBatch GetDepositBatch(string batchCode);

        bool UpdateDepositBatchTotals(int depositBatchId, decimal tapeTotal, decimal enteredAmount);

        // Invoices
        bool AdjustInvoicePaymentAndNetDue(int invoiceId, decimal amount, SqlTransaction transaction = null);

        // Payment Application
        PaymentApplication GetPaymentApplication(DetailType type, int id, SqlTransaction transaction = null);

        bool ZeroPaymentApplication(PaymentApplication paymentApplication, SqlTransaction transaction = null);

        // Unapplied Cash
        int CreateUnappliedCash(int depositCheckId, string customerNumber, DateTime depositDate, decimal amount, SqlTransaction transaction);

        // Advance Deposit
        int CreateAdvanceDeposit(int depositCheckId, string customerNumber, DateTime depositDate, string jobNumber,
                                decimal amount, SqlTransaction transaction);

        // has_pending_eft
        ProcessProblemItem UpdateHasPendingEft(int invoiceNumber, bool hasPending);

        /// <summary>
        /// Calling this with only an ACH id passes false for hasPending.
        /// </summary>
        ProcessProblemItem UpdateHasPendingEftByAchId(int achId, bool hasPending = false);

        string GetBranchCode(string customerNumber);

        /// <summary>
        /// Takes the same parameters object that ReleaseLock takes; the outcome of the lock attempt
        /// is reported as a ProcessProblemItem.
        /// </summary>
        ProcessProblemItem LockTableRecord(LockTableParameters parameters);

        void ReleaseLock(LockTableParameters parameters);

        List<PaymentLineItem> GetPaymentLineItems(string customerNumber);

        decimal GetUsedAmountOfUnappliedCashOrAdvanceDeposit(int achId, string typeUaim);

        /// <summary>
        /// Unlike the IGeneralDataService version, this takes no user id.
        /// </summary>
        bool IsAccountingPeriodOpen(DateTime date);
    }
}
