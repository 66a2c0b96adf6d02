/*
 * Finds transactions a payment processor reports as voided and voids the matching local ACH
 * records. ProcessVoidedTransactions(MerchantInfo) gets the processor's list from
 * GetVoidedTransactions, then runs ProcessVoidedTransaction on each entry and writes the problems
 * it returns to the debug logger and the service log. For each entry, the processor id is trimmed
 * to a reference and used to find the ACH row, which is locked, loaded and, if not already voided,
 * voided through TransactionController before the lock is released. Failures become logged
 * problems or a null list instead of exceptions for the caller.
 */
using System;
using System.Collections.Generic;
using PaymentProcessing.Controllers;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;
using PaymentProcessing.Processors.Logging;
using PaymentProcessing.Utility;
using PaymentProcessing.Utility.Logging;
using ComBase.QualelixOffice;

namespace PaymentProcessing.AutoProcesses
{
    public class TransactionVoidedProcessor
    {
        private IDebugLogger _logger;
        /// <summary>
        /// Shared by every step: its ConnectionString feeds both the processor and the controller,
        /// and the factory itself goes to the ACH handler and the service log.
        /// </summary>
        private IQualelixConnectionFactory _db;

        /// <summary>
        /// The debug logger is created first so that a failure while building the connection
        /// factory can be written to it; the exception is then only logged and _db is left
        /// unassigned.
        /// </summary>
        public TransactionVoidedProcessor(int companyId, string companyName, string serverName, string databaseName, string documentServerName)
        {
            _logger = new DebugLogger();

            try
            {
                _db = new QualelixConnectionFactory(companyId, companyName, serverName, databaseName, documentServerName, string.Empty);
            }
            catch (Exception ex)
            {
                _logger.Write(ex, "");
            }
        }

        /// <summary>
        /// Copies the connection details out of the given factory and builds a new factory from
        /// them, so the instance passed in is not the one stored.
        /// </summary>
        public TransactionVoidedProcessor(IQualelixConnectionFactory db)
            : this(db.CompanyId, db.CompanyName, db.ConnectionStringServer, db.ConnectionStringDatabase, db.DocumentServerName)
        { }

        internal TransactionVoidedProcessor(IQualelixConnectionFactory db, ITransactionController controller, IDebugLogger logger)
        {
            _db = db;
            _logger = logger;
        }

        public void ProcessVoidedTransactions(MerchantInfo info)
        {
            var transactions = GetVoidedTransactions(info);
            ProcessVoidedTransactions(transactions);
        }

        internal IList<TransactionResult> GetVoidedTransactions(MerchantInfo info)
        {
            var type = info.GetProcessorType();
            var endDate = DateTime.Now;
            // The search window is the 90 days ending now: a run at 14:00 searches from 14:00
            // ninety days earlier up to that moment.
            var startDate = endDate.AddDays(-90);
            IList<TransactionResult> transactions = null;

            try
            {
                var processor = MerchantHandler.CreateProcessor(info, _db.ConnectionString);

                // Only IntegraPay is queried; for any other type the processor is still created,
                // but transactions stays null and the list overload does nothing.
                if (type == ProcessorType.IntegraPay)
                {
                    transactions = processor.SearchTransactionsByStatus("voided", startDate, endDate);
                }
            }
            catch (Exception ex)
            {
                // A failure here, including processor creation, is logged and emailed and reported
                // as null.
                ServiceLogHelper.Add(_db, "Exception in GetVoidedTransactions", ex);
                QualelixEftExceptions.TryEmailError(ex);
                return null;
            }

            return transactions;
        }

        internal void ProcessVoidedTransactions(IList<TransactionResult> voidedTransactions)
        {
            if (voidedTransactions == null)
            {
                return;
            }

            foreach (var trans in voidedTransactions)
            {
                // The problems returned for one transaction are logged, and the loop then moves on
                // to the next entry.
                var result = ProcessVoidedTransaction(trans);

                if (result.HasProblems)
                {
                    foreach (var item in result.Problems)
                    {
                        // Entries marked None hold no problem and are not logged.
                        if (item.Problem == ProcessProblem.None)
                            continue;

                        var msg = item.Message;

                        if (item.Exception != null)
                            msg = msg + ", Exception: " + ServiceLogHelper.AllExceptionMessages(item.Exception);

                        _logger.Write(msg);
                        ServiceLogHelper.Add(_db, "ProcessVoidedTransactions (list) problem: " + msg);
                    }
                }
            }
        }

        /// <summary>
        /// Problems are returned inside the result instead of being thrown; an entry with no usable
        /// reference, or no matching ACH row, gets the new result back untouched.
        /// </summary>
        private ProcessResult ProcessVoidedTransaction(TransactionResult voided)
        {
            var result = new ProcessResult();
            var handler = new ACHTransactionHandler(_db);
            AchTransaction transaction = null;

            LockTableParameters tableParameter = new LockTableParameters();
            var lockAcquired = false;

            try
            {
                var reference = voided.TransactionId.TrimProcessorTransactionReference(ProcessorType.IntegraPay);

                if (!string.IsNullOrEmpty(reference))
                {
                    var achId = handler.GetTransaction(reference);

                    if (achId > 0)
                    {
                        var msg = string.Format("ProcessVoidedTransaction: Found ACH_Id {0} with Trans_Reference {1}", achId, reference);
                        _logger.Write(msg);
                        ServiceLogHelper.Add(_db, msg);
                        // The row is locked before it is loaded, so the Voided flag checked below
                        // is read while the lock is held.
                        tableParameter = handler.LockAchRecord(achId,"");

                        if (!tableParameter.LockAcquired())
                        {
                            msg = string.Format("ProcessVoidedTransaction: ACH_Id {0} could not be locked: {1}", achId, tableParameter.ErrMsg);
                            result.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, msg);

                            // No lock was taken on this path, so there is nothing to release.
                            return result;
                        }

                        lockAcquired = true;
                        transaction = handler.GetTransaction(achId);
                    }
                }

                // Rows already flagged as voided are skipped; the controller's result replaces the
                // local one.
                if (transaction != null && !transaction.Voided.YNToBool())
                {
                    var controller = new TransactionController(_db.ConnectionString, "QualelixEFTService", 2000);
                    result = controller.VoidTransaction(transaction, true);
                }

                // The release appears here for the normal path and in the catch block for
                // failures, so an acquired lock is freed either way.
                if (lockAcquired)
                    handler.ReleaseLockTableId(tableParameter.LockTableId);
            }
            catch (Exception ex)
            {
                if (lockAcquired)
                    handler.ReleaseLockTableId(tableParameter.LockTableId);

                // The ACH id is blank in this message when the failure came before the record was
                // loaded.
                var msg = string.Format("Unexpected exception in ProcessVoidedTransaction({0}) : {1}", transaction?.AchId, ServiceLogHelper.AllExceptionMessages(ex));
                var pr = new ProcessProblemItem(ProcessProblem.ExceptionThrownNonProcessEnding, msg, ex);
                result.Problems.Add(pr);
            }

            return result;
        }
    }
}
