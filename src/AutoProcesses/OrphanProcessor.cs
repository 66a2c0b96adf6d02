/*
 * Finds a merchant's orphaned ACH transactions and settles each one in turn.
 * GetOrphanedTransactions runs a card query and a non-card query for ORPHANED rows, and
 * ProcessOrphans walks the results. For each orphan, ProcessOrphan locks the row and rechecks its
 * status. If the orphan's latest date is past the retrieval window it is voided; otherwise its
 * processor is found, asked for the transaction's current state, and the answer goes to the
 * transaction controller. The connection factory, controller and transaction handler are shared by
 * every step, and the row lock taken for an orphan is released before ProcessOrphan returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ComBase.Data;
using ComBase.QualelixOffice;
using PaymentProcessing.AutoProcesses;
using PaymentProcessing.Controllers;
using PaymentProcessing.Data.Payments;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Logging;
using PaymentProcessing.Properties;
using PaymentProcessing.Utility;
using PaymentProcessing.Utility.Logging;

namespace PaymentProcessing.AutoProcesses
{
    public class OrphanProcessor
    {
        private readonly IDebugLogger _logger;
        private readonly IQualelixConnectionFactory _db;
        private readonly ITransactionController _controller;
        private readonly TransactionHandler _transactionHandler;

        // primarily used from Qualelix EFT
        public OrphanProcessor(int companyId, string companyName, string serverName, string databaseName, string documentServerName)
        {
            _logger = new DebugLogger();
            // A failure here is written to the logger rather than thrown, so the object is still
            // created and any field not yet assigned stays null.
            try
            {
                _db = new QualelixConnectionFactory(companyId, companyName, serverName, databaseName, documentServerName);
                // The controller and the transaction handler both work against the factory's
                // connection string. The same service name is passed later when locking and
                // voiding.
                _controller = new TransactionController(_db.ConnectionString, "QualelixEFTService");
                _transactionHandler = new TransactionHandler(_db.ConnectionString);
            }
            catch (Exception ex)
            {
                _logger.Write(ex);
            }
        }

        // primarily used from fee provider
        public OrphanProcessor(IQualelixConnectionFactory db)
            : this(db.CompanyId, db.CompanyName, db.ConnectionStringServer, db.ConnectionStringDatabase, db.DocumentServerName)
        {
        }

        // internal so that unit tests can pass faked connection factory and controller classes
        internal OrphanProcessor(IQualelixConnectionFactory db, ITransactionController controller, IDebugLogger logger)
        {
            _db = db;
            _controller = controller;
            _logger = logger;
            // Even with a faked controller, the transaction handler is a real one built from the
            // supplied factory's connection string.
            _transactionHandler = new TransactionHandler(_db.ConnectionString);
        }

        public void ProcessOrphans(string merchantId, ConfigOptions configOptions = null)
        {
            var orphanedTransactions = GetOrphanedTransactions(merchantId);
            // A null configOptions is replaced with defaults, because ProcessOrphan reads
            // MaximumRetrievalDays from it.
            ProcessOrphans(orphanedTransactions, configOptions ?? new ConfigOptions());
        }

        public void ProcessOrphans(MerchantInfo info, ConfigOptions configOptions)
        {
            ProcessOrphans(info.MerchantId, configOptions);
        }

        /// <summary>
        /// A problem with one orphan does not stop the loop. ProcessOrphan turns its own exceptions
        /// into problem items, so the next orphan is still handled.
        /// </summary>
        internal void ProcessOrphans(IEnumerable<IAchTransaction> orphans, ConfigOptions configOptions)
        {
            // A null sequence does nothing, and an empty one logs nothing.
            if (orphans == null) return;

            foreach (IAchTransaction orphan in orphans)
            {
                ServiceLogHelper.Add(_db, string.Format("Start of orphan processing for ACH ID {0}.", orphan.AchId));

                ProcessResult result = ProcessOrphan(orphan, configOptions);

                // Problems go to both the debug log and the service log, the latter with its flag
                // set to true.
                if (result.HasProblems)
                {
                    _logger.Write(result.ToString(), false);
                    ServiceLogHelper.Add(_db, string.Format("ProcessOrphans (list) problems: {0}", result), true);
                }

                ServiceLogHelper.Add(_db, string.Format("End of orphan processing for ACH ID {0}.", orphan.AchId));
            }
        }

        private ProcessResult ProcessOrphan(IAchTransaction orphan, ConfigOptions configOptions)
        {
            ProcessResult result = new ProcessResult();
            LockTableParameters ltp = new LockTableParameters();
            bool isLocked = false;

            try
            {
                // this is a critical section so lock the row in db
                ltp = _transactionHandler.LockTransaction(orphan.AchId, "QualelixEFTService");
                // A LockTableId of 0 means no lock was obtained, so there is nothing to release
                // and the orphan is reported as a problem.
                if (ltp.LockTableId == 0)
                {
                    string message = string.Format("Could not lock ACH ID {0}: {1}.", orphan.AchId, ltp.ErrMsg);
                    var problem = new ProcessProblemItem(ProcessProblem.ExceptionThrownNonProcessEnding, message, null, false);
                    result.Problems.Add(problem);
                    return result;
                }
                // This is set only after a successful lock, so the catch block releases only a
                // lock that is actually held.
                isLocked = true;

                // this status check excludes orphans that are part of an AutoPay transaction as they may have lost their orphan status in AutoPay processing and will not be in a ORPHANED status.
                string transStatus = _transactionHandler.GetTransStatus(orphan.AchId);
                // The status is re-read under the lock because it may have changed since the list
                // was fetched. The comparison is case-sensitive against the upper-case name. A
                // null status throws into the catch below, which releases the lock.
                if (!transStatus.Equals(TransactionStatus.Orphaned.ToString().ToUpper()))
                {
                    // somebody else is processing this so go to the next orphan
                    _transactionHandler.ReleaseLock(ltp.LockTableId);
                    isLocked = false;
                    ServiceLogHelper.Add(_db, string.Format("ACH ID {0} status '{1}' is no longer '{2}' - orphan processing skipped.", orphan.AchId, transStatus, TransactionStatus.Orphaned.ToString().ToUpper()));
                    return result;
                }

                // if the effective entry date of the orphan (or, if null, the hold date of the orphan) is older than X day(s), void it else process it
                DateTime enteredDate = orphan.EnteredDate == null ? new DateTime(1980, 1, 1) : (DateTime) orphan.EnteredDate;
                DateTime holdDate = orphan.HoldDate == null ? new DateTime(1980, 1, 1) : (DateTime) orphan.HoldDate;
                DateTime mostRecent = DateTime.Compare(enteredDate, holdDate) > 0 ? enteredDate : holdDate;
                // The later of the two dates is compared with today's midnight minus
                // MaximumRetrievalDays. With a window of 5 and today being day 10, the cutoff is
                // day 5: entered on day 3 and held until day 6 gives day 6, which is kept. Both
                // dates on day 4 gives a void.
                if (mostRecent < DateTime.Now.Date.AddDays(-configOptions.MaximumRetrievalDays))
                {
                    result = _transactionHandler.VoidTransaction(orphan, "QualelixEFTService", configOptions.MaximumRetrievalDays);
                    _transactionHandler.ReleaseLock(ltp.LockTableId);
                    // The void message is logged only on success; a result with problems is
                    // returned for ProcessOrphans to log.
                    if (!result.HasProblems) ServiceLogHelper.Add(_db, string.Format("Orphaned ACH ID {0} voided because {1:yyyy-MM-dd} is older than {2} days.", orphan.AchId, mostRecent, configOptions.MaximumRetrievalDays));
                    return result;
                }

                // get payment processor for orphan
                OrphanPaymentInfo orphanInfo = GetPaymentProcessor(orphan);
                // Either a null info or a null processor ends processing here, with the lock
                // released first.
                if (orphanInfo?.Processor == null)
                {
                    _transactionHandler.ReleaseLock(ltp.LockTableId);
                    isLocked = false;
                    string message = string.Format("No payment processor found for orphan {0}", orphan.AchId);
                    var problem = new ProcessProblemItem(ProcessProblem.ExceptionThrownNonProcessEnding, message, null, false);
                    result.Problems.Add(problem);
                    return result;
                }

                // process orphan
                result = SubmitTransaction(orphanInfo, ltp);
                // The lock is held through the whole submit, which SubmitTransaction requires as
                // its precondition.
                _transactionHandler.ReleaseLock(ltp.LockTableId);
                isLocked = false;
            }
            catch (Exception ex)
            {
                // The lock is released only if it is still held, and the problem item carries the
                // exception itself as well as the joined messages.
                if (isLocked) _transactionHandler.ReleaseLock(ltp.LockTableId);
                string message = string.Format("Unexpected exception in ProcessOrphan({0}): {1}", orphan.AchId, ServiceLogHelper.AllExceptionMessages(ex));
                ServiceLogHelper.Add(_db,  message);
                var problem = new ProcessProblemItem(ProcessProblem.ExceptionThrownNonProcessEnding, message, ex);
                result.Problems.Add(problem);
            }

            return result;
        }

        internal virtual OrphanPaymentInfo GetPaymentProcessor(IAchTransaction orphan)
        {
            OrphanPaymentInfo opi = null;

            ProcessorType processorType;
            // The controller resolves the processor from the orphan's customer number and reports
            // the processor type through the out parameter. That type is still used in the message
            // when no processor comes back.
            PaymentProcessor pp = _controller.GetPaymentProcessor(orphan.CustomerNumber, out processorType);
            if (pp == null)
            {
                string message = string.Format(Resources.ProcessProblemGeneralUnknownProcessor, processorType);
                _logger.Write(message, false);
                ServiceLogHelper.Add(_db, message, true);
            }
            else
            {
                opi = new OrphanPaymentInfo {Orphan = orphan, Processor = pp, ProcessorType = processorType};
            }

            return opi;
        }

        // precondition: the transaction is locked
        private ProcessResult SubmitTransaction(OrphanPaymentInfo orphanInfo, LockTableParameters ltp)
        {
            string messageBase;
            var transactionResult = orphanInfo.GetOrphanedTransactionResult(); // makes a call to get the new status

            // A null result or a ReferenceId of "-1" returns an empty ProcessResult with no
            // problems, so the orphan keeps its status. The caller releases the lock and logs
            // nothing as a problem.
            if (transactionResult == null || transactionResult.ReferenceId == "-1")
            {
                messageBase = "OrphanProcessor.SubmitTransaction: Unexpected situation processing orphaned Id " + orphanInfo.OrphanId + ", leaving ACH transaction as-is: " + (transactionResult == null ? "null result" : transactionResult.Message);
                ServiceLogHelper.Add(_db, messageBase);
                return new ProcessResult();
            }
            // A ReferenceId of "0" sends a null result to the controller and appends the
            // processor's message to the log text. Any other id passes the found result through
            // unchanged.
            if (transactionResult.ReferenceId == "0")
            {
                messageBase = Resources.LogMessageOrphanToReady + " " + transactionResult.Message;
                transactionResult = null;
            }
            else
            {
                messageBase = Resources.LogMessageOrphanFound;
            }

            // The chosen resource text is used as a format string, with the orphan identifier as
            // its first argument.
            string message = string.Format(messageBase, orphanInfo.OrphanId);
            _logger.Write(message, false);

            ServiceLogHelper.Add(_db, message);

            // The controller receives the orphan, the held lock parameters, true, and either the
            // found result or null.
            return _controller.SubmitTransaction(orphanInfo.Orphan, ltp, true, transactionResult); // process orphan now
        }

        internal virtual IEnumerable<IAchTransaction> GetOrphanedTransactions(string merchantId)
        {
            List<IAchTransaction> achTransactions = new List<IAchTransaction>();

            IEnumerable<AchTransactionFilters> filters = BuildOrphanFilters(merchantId);
            ACHTransactionHandler handler = new ACHTransactionHandler(_db);

            // There is one query per filter, and the results are concatenated in filter order:
            // card rows first, then non-card rows.
            foreach (AchTransactionFilters filter in filters)
            {
                IList<AchTransaction> transactions = handler.GetAchTransactions(filter);
                achTransactions.AddRange(transactions);
            }

            return achTransactions;
        }

        private IEnumerable<AchTransactionFilters> BuildOrphanFilters(string merchantId)
        {
            // if something fails during the hold days, the orphan is on hold for more days. Retrieve if today is equal or after the hold date.
            DateTime holdDate = DateTime.Now;
            string status = TransactionStatus.Orphaned.ToString().ToUpper();

            // The two filters differ only in CreditCard, Y or N, so together they cover both kinds
            // of orphan for the merchant. Both use the current time as the hold date.
            var filters = new List<AchTransactionFilters>
            {
                new AchTransactionFilters { CreditCard = "Y", TransactionStatus = status, HoldDate = holdDate, MerchantId = merchantId },
                new AchTransactionFilters { CreditCard = "N", TransactionStatus = status, HoldDate = holdDate, MerchantId = merchantId }
            };

            return filters;
        }
    }
}
