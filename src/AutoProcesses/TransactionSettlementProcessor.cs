/*
 * Reconciles local ACH records with what a payment processor reports as settled, rejected,
 * refunded or funded. SettleTransactions picks a time window from the stored reconciliation record
 * and checks the merchant credentials. It then sends control down one of two paths. The first path
 * queries the processor by date range for settlements and, if enabled, fundings. The second reads
 * a REST status-change feed and acknowledges each entry. On both paths each processor result is
 * matched to a local ACH record by transaction reference, that record is locked, the action is
 * chosen from the record's current status, and the lock is released. A summary row is then saved
 * from the accumulated ProcessResult.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ComBase.Data;
using ComBase.SedonaOffice;
using PaymentProcessing.Controllers;
using PaymentProcessing.Data;
using PaymentProcessing.Data.PaymentCompanies;
using PaymentProcessing.Data.Payments;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Logging;
using PaymentProcessing.Utility;
using PaymentProcessing.Utility.Logging;
using Resources = PaymentProcessing.Properties.Resources;

namespace PaymentProcessing.AutoProcesses
{
	public class TransactionSettlementProcessor
	{
		/// <summary>
		/// Built by the constructor. If building the factory throws, the exception is only logged
		/// and this stays null, so every later call that uses it would fail.
		/// </summary>
		private readonly ISedonaConnectionFactory _db;
		private readonly DebugLogger _logger = new DebugLogger();

		/// <summary>
		/// Created lazily by SettleTransactions or CreateSettlementSummaryRecord, whichever runs
		/// first, and reused after that.
		/// </summary>
		private PaymentProcessing.DataServices.AutoProcessesDataService _service;

		#region "Integra API Objects"

		/// <summary>
		/// Replaced on every call to SettleIntegraPayTransactions, so it only holds the API object
		/// for the most recent feed pass.
		/// </summary>
		private IntegraPayRestApi _integraPayRestApi;

		#endregion

		/// <summary>
		/// Exceptions from building the connection factory are caught and logged here, so
		/// construction never throws.
		/// </summary>
		public TransactionSettlementProcessor(int companyId, string companyName, string serverName, string databaseName, string documentServerName)
		{
			try
			{
				_db = new SedonaConnectionFactory(companyId, companyName, serverName, databaseName, documentServerName);
			}
			catch (Exception ex)
			{
				_logger.Write(ex);
			}
		}

		/// <summary>
		/// Builds a fresh connection factory from the given factory's company and connection
		/// settings instead of keeping the instance that was passed in.
		/// </summary>
		public TransactionSettlementProcessor(ISedonaConnectionFactory db) : this(db.CompanyId, db.CompanyName, db.ConnectionStringServer, db.ConnectionStringDatabase, db.DocumentServerName )
		{
		}

        /// <summary>
        /// Scheduled entry point. The reconciliation window is computed before the credentials are
        /// checked, and a failure in either step returns before any summary row is written. Once a
        /// processor exists, every exit saves a summary through CreateSettlementSummaryRecord.
        /// </summary>
        public ProcessResult SettleTransactions(MerchantInfo info, ConfigOptions configOptions)
		{
			var result = new ProcessResult();
			PaymentProcessor processor = null;
			var processorType = info.GetProcessorType();
			var processStartTime = DateTime.Now;
			if (_service == null) _service = new PaymentProcessing.DataServices.AutoProcessesDataService(_db);

			ReconciliationData data;
			DateTime transactionStartTime, transactionEndTime;
			try
			{
				// Reads the next pending reconciliation record for this processor type, merchant
				// and organization. Its start and end times seed the window that is adjusted
				// below.
				data = _service.GetNextReconciliationData(processorType, info.MerchantId, info.OrganizationId);
				transactionStartTime = data.TransactionStartTime;
				transactionEndTime = data.TransactionEndTime;
				// The window is widened backwards so consecutive runs overlap. Example: start
				// 10:00, end 12:00, HourlyIncrement 2 and MinimumRetrievalHours 6 give a start of
				// 08:00. The span is then 4h, which is under 6, so the start is reset to 12:00 −
				// 6h = 06:00.
				transactionStartTime = transactionStartTime.AddHours(-configOptions.HourlyIncrement);
				if ((transactionEndTime - transactionStartTime).TotalHours < configOptions.MinimumRetrievalHours)
				{
					transactionStartTime = transactionEndTime.AddHours(-configOptions.MinimumRetrievalHours);
				}

				var achHandler = new ACHTransactionHandler(_db);
				// If the oldest still-approved ACH record, bounded by MaximumRetrievalDays, is
				// earlier than the computed start, the window is stretched back to it. This keeps
				// open approvals inside the query range.
				var oldestApprovedDate = achHandler.OldestApproved(configOptions.MaximumRetrievalDays);
				if (oldestApprovedDate != null && transactionStartTime > oldestApprovedDate)
				{
					transactionStartTime = oldestApprovedDate.Value;
				}
				// After earlier failed runs the window is capped in days rather than allowed to
				// grow without limit. Example: end 12:00 on day 10, MaximumRetrievalDays 3 and
				// HourlyIncrement 2 give a start of 10:00 on day 7.
				if (data.ConsecutiveFailures > 0)
				{
					//try to catch up immediately, don't wait - limit to days
					if ((transactionEndTime - transactionStartTime).TotalDays > configOptions.MaximumRetrievalDays)
					{
						transactionStartTime = transactionEndTime.AddDays(-configOptions.MaximumRetrievalDays).AddHours(-configOptions.HourlyIncrement);
						// Only this capped case writes the new start back into data, so the
						// summary row records the capped start. Every other adjustment changes
						// only the local variable.
						data.TransactionStartTime = transactionStartTime;
					}
				}
			}
			catch (Exception ex)
			{
				var errMsg = "SettleTransactions: SEFT_Reconciliation record could not be retrieved for Merchant " + info.MerchantId + ", Organization " + info.OrganizationId + ".";
				_logger.Write(errMsg);
				ServiceLogHelper.Add(_db, errMsg, ex);
				// The problem is flagged as process-ending. No summary row is saved, because there
				// is no reconciliation data to record it against.
				result.AddProblem(ProcessProblem.ExceptionThrownProcessEnding, errMsg, false, ex);
				return result;
			}
			
            try
            {
				// Missing or incomplete credentials for the resolved processor type stop the run
				// with a non-process-ending problem. No processor is created and no summary is
				// saved.
				if (!info.ValidateCredentials(processorType))
				{
					var logErrorMsg = string.Format(
						Resources.ProcessProblemGeneralMissingOrIncompleteMerchantInfo,
						processorType,
						"SettleTransactions");
					_logger.Write(logErrorMsg);
					ServiceLogHelper.Add(_db, logErrorMsg, false);
					result.AddProblem(ProcessProblem.GeneralMissingOrIncompleteMerchantInfo, logErrorMsg, false);
					return result;
				}
												
				processor = PaymentProcessing.Data.Processors.MerchantHandler.CreateProcessor(info, _db.ConnectionString);
                ServiceLogHelper.Add(_db, string.Format("Starting settlement process for merchant {0} - from {1:yyyy-MM-dd HH:mm} to {2:yyyy-MM-dd HH:mm}.", 
					info.MerchantId, transactionStartTime, transactionEndTime), false);

				// This branch queries by time range. The window is converted into the processor's
				// configured time zone first, and the converted values are reused for the funding
				// query as well.
				if (processorType == ProcessorType.Forte)
				{
					var localTimeZone = TimeZoneInfo.Local;
                    // Both bounds are treated as server-local time. Example: with a local zone of
                    // UTC−5 and a configured zone of UTC−8, 06:00 becomes 03:00.
                    transactionStartTime = TimeZoneInfo.ConvertTime(transactionStartTime, localTimeZone, configOptions.TransactionTimeZone);
                    transactionEndTime = TimeZoneInfo.ConvertTime(transactionEndTime, localTimeZone, configOptions.TransactionTimeZone);

					result = SettleForteTransactions(processor, transactionStartTime, transactionEndTime);

                    // Open Z-transactions are posted after settlement processing, so they see the
                    // statuses this run just wrote. Errors there are logged inside
                    // PostZTransactions and do not reach result.
                    PostZTransactions(info);

                    // Funding problems are merged into the settlement result, so either source can
                    // make the summary report a failure.
                    if (info.FundingEnabled)
					{
						var fundingProcessingResult = ProcessForteFundings(processor, transactionStartTime, transactionEndTime);
						if (fundingProcessingResult.HasProblems) result.ComposeProblems(fundingProcessingResult.Problems);
					}
				}
				else
				{
					// Every other processor type goes through the status-change feed path, which
					// ignores the computed window.
					result = SettleIntegraPayTransactions(processor, transactionStartTime, transactionEndTime);
					PostZTransactions(info);
				}
			}
            catch (Exception ex)
            {
                // The -1 stands in the message where an ACH id would appear. The summary is saved
                // before returning, so a failed run still records its window; it records data's
                // start and end, not the time-zone-converted values.
                result.AddProblem(
                    ProcessProblem.ExceptionThrownProcessEnding,
                    string.Format(Resources.ProcessProblemSettleTransactionsException, processor?.ProcessorName ?? "None", -1),
                    true,
                    ex);
                CreateSettlementSummaryRecord(processorType, processStartTime, data, result, info.MerchantId, info.OrganizationId);
                _logger.Write(ex);
				ServiceLogHelper.Add(_db, nameof(SettleTransactions), ex);
                return result;
            }
			CreateSettlementSummaryRecord(processorType, processStartTime, data, result, info.MerchantId, info.OrganizationId);
			return result;
		}


		/// <summary>
		/// Manual overload that settles a supplied list of ACH records. userCode is passed through
		/// so each record lock is taken for that user. No summary row is written here.
		/// </summary>
		public ProcessResult SettleTransactions(MerchantInfo info, List<AchTransaction> achTransactions, string userCode)
		{
			var result = new ProcessResult();
			PaymentProcessor processor = null;
			var processorType = info.GetProcessorType();

			var transCount = 0;
			try
			{
				processor = PaymentProcessing.Data.Processors.MerchantHandler.CreateProcessor(info, _db.ConnectionString);
                // Only the date-range processor type is handled. For any other type an empty
                // ProcessResult is returned without contacting the processor.
                if (processorType == ProcessorType.Forte)
                {
                    result = SettleForteTransactions(processor, achTransactions, userCode);
                 }
            }
			catch (Exception ex)
			{
				result.AddProblem(
					ProcessProblem.ExceptionThrownProcessEnding,
					string.Format(Resources.ProcessProblemSettleTransactionsException, processor?.ProcessorName ?? "None", transCount),
					true,
					ex);
				_logger.Write(ex);
				ServiceLogHelper.Add(_db, nameof(SettleTransactions) + " with list", ex);
			}

			return result;
		}

		#region Forte Settlement Processing

		/// <summary>
		/// Fetches every settlement in the window and hands each one to SettleForteTransaction,
		/// merging its problems into this result. Settlements that did not fit their record's
		/// status are then retried.
		/// </summary>
		private ProcessResult SettleForteTransactions(PaymentProcessor processor, DateTime startTime, DateTime endTime)
		{
			var result = new ProcessResult();

			ServiceLogHelper.Add(_db, $"SettleForteTransactions: Retrieve settled transactions for {startTime:yyyy-MM-dd HH:mm} - {endTime:yyyy-MM-dd HH:mm}.", false);
			var settledTransactions = processor.GetSettledTransactions(startTime, endTime);

			// A null list means the query itself failed, which is different from an empty list. It
			// is reported as a non-process-ending problem and nothing is processed.
			if (settledTransactions == null)
			{
				var errMsg = Resources.ProcessProblemPostForteSettlements;
				ServiceLogHelper.Add(_db, $"SettleForteTransactions: {errMsg} ({startTime:yyyy-MM-dd HH:mm} - {endTime:yyyy-MM-dd HH:mm})", true);
				result.AddProblem(ProcessProblem.GeneralTransactionNotFound, errMsg, false);
				return result;
			}

			//process each settled transaction - update Sedona records accordingly
			if (settledTransactions.Count > 0)
			{
				ServiceLogHelper.Add(_db, $"SettleForteTransactions: Processing {settledTransactions.Count} Forte settlement(s).", false);

				// Each call reads the record's current status from the database. A settlement
				// handled later in the loop can therefore move a record into a status that an
				// earlier, rejected settlement would now fit.
				foreach (var settlement in settledTransactions)
				{
					var processSettlementResult = SettleForteTransaction(processor, settlement);
					if (processSettlementResult.HasProblems) result.ComposeProblems(processSettlementResult.Problems);
				}

				//reprocess any inappropriate transactions
				int prevInappropriate = 0, inappropriate = settledTransactions.Count(t => t.Inappropriate);
				// Each pass clears the flag and reruns only the flagged settlements, and it stops
				// when the count stops changing. Example: 5 flagged, then 2 after the first retry,
				// then still 2, so the loop ends after two passes with 2 left over.
				// InappropriateStatusUpdate writes no update-log entry, so the AlreadyProcessed
				// check in SettleForteTransaction does not skip the retries.
				while (inappropriate > 0 && inappropriate != prevInappropriate)
				{
					ServiceLogHelper.Add(_db, $"SettleForteTransactions: Reprocessing {inappropriate} inappropriate Forte settlement(s).", false);
					foreach (var settlement in settledTransactions.Where(t => t.Inappropriate))
					{
						settlement.Inappropriate = false;
						var processSettlementResult = SettleForteTransaction(processor, settlement);
						if (processSettlementResult.HasProblems) result.ComposeProblems(processSettlementResult.Problems);
					}
					prevInappropriate = inappropriate;
					inappropriate = settledTransactions.Count(t => t.Inappropriate);
				}

				// Whatever is still flagged after the retries is reported once as a general
				// failure, not once per settlement.
				if (inappropriate > 0)
				{
					result.AddProblem(ProcessProblem.GeneralFailure, "SettleForteTransactions: At least one settlement transaction ignored due to inappropriate status update.", false);
				}
			}
			else
			{
				ServiceLogHelper.Add(_db, "SettleForteTransactions: No Forte settlements found to process.", false);
			}
			return result;
		}

		/// <summary>
		/// Looks up settlements by each ACH record's trace number and collects all matches first,
		/// then settles them in one pass. A null lookup counts as zero results and is only logged.
		/// </summary>
		private ProcessResult SettleForteTransactions(PaymentProcessor processor, List<AchTransaction> achTransactions, string userCode)
		{
			var result = new ProcessResult();

			IList<TransactionResult> settledTransactions = new List<TransactionResult>();
			foreach (var tran in achTransactions)
			{
				// One trace number can return several settlement results, and every one of them is
				// processed.
				var transactions = processor.GetSettledTransactions(tran.TraceNumber);
				if (transactions != null)
				{
					foreach (var resultTran in transactions)
					{
						settledTransactions.Add(resultTran);
					}
				}
				ServiceLogHelper.Add(_db, $"SettleForteTransactions: Retrieved {(transactions != null ? transactions.Count : 0)} settled transaction(s) " +
					$"for ACH Id {tran.AchId}, {tran.TraceNumber}.", false);
			}

			// userCode is passed through to SettleForteTransaction, where it becomes the lock
			// owner for each ACH record.
			foreach (var settlement in settledTransactions)
			{
				var processSettlementResult = SettleForteTransaction(processor, settlement, userCode);
				if (processSettlementResult.HasProblems) result.ComposeProblems(processSettlementResult.Problems);
			}
				
			return result;
		}

		/// <summary>
		/// Handles one settlement. It skips results whose ResultId is already logged as 'S', finds
		/// and locks the ACH record by transaction reference, skips settlements older than the
		/// record's second response, and applies the transition for the record's current status.
		/// The lock is released on every path after it has been acquired, including the exception
		/// path.
		/// </summary>
		public ProcessResult SettleForteTransaction(PaymentProcessor processor, TransactionResult settlement, string userCode = "")
		{
			int achId = 0;
			ProcessResult result = new ProcessResult();
			ACHTransactionHandler handler = new ACHTransactionHandler(_db);

			LockTableParameters lockInfo = new LockTableParameters();
			bool tranLocked = false;
			try
			{
				var logMessage = string.Format(Resources.LogMessageSettlementRecord, ProcessorType.Forte, settlement);

				//don't process a settlement if it has already been processed
				string errMsg;
				// When this returns true the settlement is skipped. A non-empty errMsg means the
				// check itself failed, which is reported as a problem but still skips the
				// settlement.
				if (handler.AlreadyProcessed('S', settlement.ResultId, out errMsg))
				{
					if (!errMsg.IsNullOrEmpty())
					{
						//something occurred
						_logger.Write(logMessage);
						ServiceLogHelper.Add(_db, "SettleForteTransaction: " + logMessage, false);
						_logger.Write("SettleForteTransaction: Error determining if transaction " + settlement.ResultId + " has already been processed - " + errMsg);
						ServiceLogHelper.Add(_db, $"SettleForteTransaction: Error determining if transaction has already been processed: "
							+ settlement.ResultObjectJson, true, errMsg);
						result.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, errMsg, false);
					}
					return result;
				}

				_logger.Write(logMessage);
				ServiceLogHelper.Add(_db, "SettleForteTransaction: " + logMessage, false);

				AchTransaction transaction = null;

				// An empty TransactionId leaves achId at 0, and control falls straight into the
				// not-found branch below.
				if (!string.IsNullOrEmpty(settlement.TransactionId))
				{
					achId = handler.GetTransaction(settlement.TransactionId);
					if (achId > 0)
					{
						logMessage = $"SettleForteTransaction: Found ACH_Id {achId} with Trans_Reference {settlement.TransactionId}";
						_logger.Write(logMessage);
						ServiceLogHelper.Add(_db, logMessage, false);

						// The lock is taken before the record is read, so the status used by the
						// switch cannot be changed by another holder of the lock while this call
						// runs.
						lockInfo = handler.LockAchRecord(achId, userCode);
						if (!lockInfo.LockAcquired())
						{
							logMessage = $"SettleForteTransaction: ACH_Id {achId} could not be locked: {lockInfo.ErrMsg}";
							_logger.Write(logMessage);
							ServiceLogHelper.Add(_db, logMessage, false);
							result.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, logMessage, false);
							return result;
						}

						tranLocked = true;
						// This can return null even though the reference resolved to an id. In
						// that case the lock just taken is released in the not-found branch.
						transaction = handler.GetTransaction(achId);
					}
				}

				//we didn't find transaction with Trans_Reference, or we didn't find any transaction for given id
				if (achId == 0 || transaction == null)
				{
					//release lock if we have attained one
					if (tranLocked)
					{
						// Released first so that the early return below does not leave the record
						// locked.
						handler.ReleaseLockTableId(lockInfo.LockTableId);
						tranLocked = false;
					}

					// The message separates three cases: an empty reference, an id that resolved
					// but had no readable record, and a reference with no matching record at all.
					if (string.IsNullOrEmpty(settlement.TransactionId)) logMessage = "Settlement TransactionId is empty";
					else if (achId > 0) logMessage = string.Format(Resources.ProcessProblemSedonaTransactionNotFound, achId);
					else logMessage = string.Format(Resources.ProcessProblemGeneralSedonaAchRecord, settlement.TransactionId);

					_logger.Write(logMessage);
					ServiceLogHelper.Add(_db, "SettleForteTransaction: " + logMessage + ": " + settlement.ResultObjectJson, false);
					result.AddProblem(ProcessProblem.GeneralTransactionNotFound, logMessage, false);
					return result;
				}

                //check to make sure it isn't already settled/prior settlement and if so, ignore
                if (handler.IsPriorSettledTransaction(settlement, transaction))
                {
                    // The flag is cleared before the release call, so if that release throws, the
                    // catch block does not try to release the same lock a second time.
                    tranLocked = false;
                    handler.ReleaseLockTableId(lockInfo.LockTableId);
                    ServiceLogHelper.Add(_db, $"SettleForteTransaction: Settlement ignored because it is prior to ACH Id {achId} 2nd response date {transaction.SecondDate:yyyy-MM-dd HH:mm:ss}: {settlement.ResultObjectJson}", false);
                    return result;
                }

				// Each branch pairs the record's stored status with what the processor reported. A
				// report that matches no expected outcome for that status is flagged through
				// InappropriateStatusUpdate instead of being applied.
				switch (transaction.TransStatus.ToTransactionStatus())
				{
					// Records that are not yet approved, or have no status, are left unchanged and
					// are not flagged either.
					case TransactionStatus.None:
					case TransactionStatus.Ready:
						break;
					// An orphaned record never accepts a settlement here. It is always flagged, so
					// it will be retried by the outer loop.
					case TransactionStatus.Orphaned:
						InappropriateStatusUpdate(TransactionStatus.Orphaned, settlement);
						break;
					case TransactionStatus.Approved:

						// An approved record that settles becomes Settled. A rejection becomes a
						// late rejection. Only problems from the late rejection are merged into
						// the result.
						if (settlement.IsSettled(ProcessorType.Forte))
						{
							DoSettlement(settlement, transaction);
						}
						else if (settlement.IsRejected(ProcessorType.Forte))
						{
							var resultLateRejection = DoLateRejection(settlement, transaction);
							if (!resultLateRejection.Completed) result.ComposeProblems(resultLateRejection.Problems);
						}
						else
						{
							InappropriateStatusUpdate(TransactionStatus.Approved, settlement);
						}

                        
						break;
					case TransactionStatus.Settled:
						// The credit flag is passed because whether a result counts as settled
						// depends on the record being a credit ('Y').
						if (settlement.IsSettled(ProcessorType.Forte, transaction.IsCredit.Equals("Y")))
						{
							DoSettlement(settlement, transaction);
						}
						else if (settlement.IsSettledRefund(ProcessorType.Forte, false, transaction.IsCredit.Equals("Y")))
						{
							// When the unfund step completes, break leaves the switch with nothing
							// merged. Otherwise its problems are merged and control falls to the
							// break below.
							var resultUnfund = DoUnfundTransaction(settlement, transaction);
							if (resultUnfund.Completed) break;
							result.ComposeProblems(resultUnfund.Problems);
						}
						else
						{
							InappropriateStatusUpdate(TransactionStatus.Settled, settlement);
						}

						break;
					case TransactionStatus.Refunded:

						//settlement request Post-Void is an AR refund
						if (settlement.IsSettledRefund(ProcessorType.Forte, true, true))
						{
							// The status moves from Refunded to Settled. This assigns result
							// outright instead of merging into it.
							result = UpdateSettlementResponse(achId, settlement.TransactionId, TransactionStatus.Settled, TransactionStatus.Refunded, settlement);
						}
						else if (settlement.IsRejected(ProcessorType.Forte))
						{
							//settlement Refund Transaction failed - void the AR refund
							var resultRejectRefund = DoRefundRejected(settlement, transaction);
							if (resultRejectRefund.Completed)
							{
								//then do a late rejection
								resultRejectRefund = DoLateRejection(settlement, transaction);
								if (resultRejectRefund.Completed) break;
								result.ComposeProblems(resultRejectRefund.Problems);
							}
							else
							{
								result.ComposeProblems(resultRejectRefund.Problems);
							}
						}
						else
						{
							InappropriateStatusUpdate(TransactionStatus.Refunded, settlement);
						}

						break;
					// A settlement on a record already marked PreviouslyFunded is re-posted as a
					// new unapplied settlement by DoResettleTransaction.
					case TransactionStatus.PreviouslyFunded:
						if (settlement.IsSettled(ProcessorType.Forte))
						{
							string disputeStatus = string.Empty;
							// If the processor holds disputes for this transaction, the status of
							// the last one returned is written into the new deposit's memo.
							var disputes = processor.GetDisputesByTransaction(settlement.TransactionId);

							if (disputes != null && disputes.Count > 0)
							{
								disputeStatus = disputes.Last().Status.ToString();
							}

							var res = DoResettleTransaction(settlement, transaction, disputeStatus);
							if (res.HasProblems) result.ComposeProblems(res.Problems);
						}
						else
						{
							InappropriateStatusUpdate(TransactionStatus.PreviouslyFunded, settlement);
						}
						break;
					// A rejection repeated on a record that is already rejected only writes a log
					// line, because the status stays the same.
					case TransactionStatus.Rejected:
						if (settlement.IsRejected(ProcessorType.Forte))
						{
							DoNoStatusChange(settlement, transaction);
						}
						else
						{
							InappropriateStatusUpdate(TransactionStatus.Rejected, settlement);
						}

						break;
				}

				// The normal path releases the lock once the status transition is done. Clearing
				// tranLocked stops the catch block from releasing it again.
				handler.ReleaseLockTableId(lockInfo.LockTableId);
				tranLocked = false;
			}
			catch (Exception ex)
			{
				// Any exception releases the lock if one is held and becomes a non-process-ending
				// problem, so the caller's loop moves on to the next settlement.
				if (tranLocked)
				{
					handler.ReleaseLockTableId(lockInfo.LockTableId);
					tranLocked = false;
				}

				var logMessage = string.Format(Resources.ProcessProblemSettleTransactionsException, processor?.ProcessorName ?? "None", achId);
				_logger.Write(logMessage);
				ServiceLogHelper.Add(_db, "SettleForteTransaction: " + logMessage, ex);
				result.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, logMessage, false, ex);
			}
			return result;
		}

		/// <summary>
		/// Fetches the funding batches in the window and processes each batch's transactions. A
		/// null batch list is logged as an error but adds no problem to the result.
		/// </summary>
		private ProcessResult ProcessForteFundings(PaymentProcessor processor, DateTime startTime, DateTime endTime)
		{
			var result = new ProcessResult();
			ServiceLogHelper.Add(_db, $"ProcessForteFundings: Retrieve Forte fundings for {startTime:yyyy-MM-dd HH:mm} - {endTime:yyyy-MM-dd HH:mm}.", false);

			var fundings = processor.GetFundings(startTime, endTime);
			if (fundings == null)
			{
				ServiceLogHelper.Add(_db, $"ProcessForteFundings: Error retrieving Forte fundings for {startTime:yyyy-MM-dd HH:mm} - {endTime:yyyy-MM-dd HH:mm}.", true);
			}
			else if (fundings.Count > 0)
			{
				ServiceLogHelper.Add(_db, $"ProcessForteFundings: Processing {fundings.Count} Forte fundings.", false);

				foreach (var fundingBatch in fundings)
				{
					ServiceLogHelper.Add(_db, $"ProcessForteFundings: Processing Forte funding {fundingBatch.FundingId}: {fundingBatch.ResultObjectJson}.", false);
					var transactionResult = ProcessForteFundingTransactions(processor, fundingBatch);
					if (transactionResult.HasProblems) result.ComposeProblems(transactionResult.Problems);
				}

				// ProcessForteFundingTransaction sets Failure on a batch when one of its
				// transactions has no recorded settlement. All such batches are reported here as a
				// single problem.
				if (fundings.Any(f => f.Failure))
				{
					result.AddProblem(ProcessProblem.GeneralFailure, "ProcessForteFundings: At least one settlement received during funding settlements but not settlements themselves.", false);
				}
			}
			else
			{
				ServiceLogHelper.Add(_db, "ProcessForteFundings: No fundings found to process.", false);
			}
			return result;
		}

		/// <summary>
		/// Fetches the settlements that belong to one funding batch and processes each one. The
		/// batch is then updated through TransactionController whatever the individual outcomes
		/// were.
		/// </summary>
		private ProcessResult ProcessForteFundingTransactions(PaymentProcessor processor, FundingResult funding)
		{
			var result = new ProcessResult();
			ServiceLogHelper.Add(_db, "ProcessForteFundingTransactions: Retrieve funding settlements for funding Id " + funding.FundingId + ".", false);

			var settledTransactions = processor.GetFundingSettlements(funding.FundingId);

			// A null list means the lookup failed. The method returns before UpdateFundingBatch,
			// so the batch is left unmarked.
			if (settledTransactions == null)
			{
				var errMsg = string.Format(Resources.ProcessProblemPostForteFunding, funding.FundingId);
				ServiceLogHelper.Add(_db, "ProcessForteFundingTransactions: " + errMsg, false);
				result.AddProblem(ProcessProblem.GeneralTransactionNotFound, errMsg, false);
				return result;
			}

			ServiceLogHelper.Add(_db, $"ProcessForteFundingTransactions: Forte funding {funding.FundingId} contains {settledTransactions.Count} settled transactions. ", false);

			//process each settled transaction - update Sedona records accordingly
			foreach (var settlement in settledTransactions)
			{
				var settleFundingResult = ProcessForteFundingTransaction(processor, settlement, funding);
				if (settleFundingResult.HasProblems) result.ComposeProblems(settleFundingResult.Problems);
			}

			// This runs even when some transactions were skipped or produced problems.
			UpdateFundingBatch(funding);
			return result;
		}

		/// <summary>
		/// Funding is applied only after settlement. The result must already be logged as 'S' and
		/// must not yet be logged as 'F'. The ACH record is then found and locked, the funding
		/// deposit is posted, and only a successful post is recorded as 'F', which blocks
		/// duplicates on later runs.
		/// </summary>
		private ProcessResult ProcessForteFundingTransaction(PaymentProcessor processor, TransactionResult settlement, FundingResult funding)
		{
			var achId = 0;
			var result = new ProcessResult();
			ACHTransactionHandler handler = new ACHTransactionHandler(_db);
			LockTableParameters lockInfo = new LockTableParameters();
			bool tranLocked = false;
			try
			{
				var logMessage = string.Format(Resources.LogMessageSettlementRecord, ProcessorType.Forte, settlement);

				//don't process a settlement if it has already been processed
				string errMsg;
				// A false answer here means the settlement was never recorded, so the funding
				// entry is ignored and the batch is marked as Failure. That check comes before the
				// errMsg check below, so a failed lookup that also returns false ends up here.
				if (!handler.AlreadyProcessed('S', settlement.ResultId, out errMsg))
				{
					ServiceLogHelper.Add(_db, "ProcessForteFundingTransaction: " + logMessage, false);
					ServiceLogHelper.Add(_db, "Settlement received during funding settlements but not settlements themselves - ignored: " + settlement.ResultObjectJson, false);
					funding.Failure = true;
					return result;
				}

				// Reached only when the 'S' check returned true. A non-empty errMsg still aborts
				// this funding transaction.
				if (!errMsg.IsNullOrEmpty())
				{
					//something occurred
					_logger.Write(logMessage);
					ServiceLogHelper.Add(_db, "ProcessForteFundingTransaction: " + logMessage, false);
					_logger.Write("ProcessForteFundingTransaction: Error determining if transaction " + settlement.ResultId + " has already been 'S' processed - " + errMsg);
					ServiceLogHelper.Add(_db, "ProcessForteFundingTransaction: Error determining if transaction has already been 'S' processed: "
						+ settlement.ResultObjectJson, true, errMsg);
					result.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, errMsg, false);
					return result;
				}

				// A result already logged with 'F' was funded in an earlier run and is skipped. It
				// is reported only when the check itself produced an error.
				if (handler.AlreadyProcessed('F', settlement.ResultId, out errMsg))
				{
					if (!errMsg.IsNullOrEmpty())
					{
						//something occurred
						_logger.Write(logMessage);
						ServiceLogHelper.Add(_db, "ProcessForteFundingTransaction: " + logMessage, false);
						_logger.Write("ProcessForteFundingTransaction: Error determining if transaction " + settlement.ResultId + " has already been 'F' processed - " + errMsg);
						ServiceLogHelper.Add(_db, "ProcessForteFundingTransaction: Error determining if transaction has already been 'F' processed: "
							+ settlement.ResultObjectJson, true, errMsg);
						result.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, errMsg, false);
					}
					return result;
				}

				_logger.Write(logMessage);
				ServiceLogHelper.Add(_db, "ProcessForteFundingTransaction: " + logMessage, false);

				AchTransaction transaction = null;

				if (!string.IsNullOrEmpty(settlement.TransactionId))
				{
					achId = handler.GetTransaction(settlement.TransactionId);
					if (achId > 0)
					{
						logMessage = $"ProcessForteFundingTransaction: Found ACH_Id {achId} with Trans_Reference {settlement.TransactionId}";
						_logger.Write(logMessage);
						ServiceLogHelper.Add(_db, logMessage, false);

						// The lock is taken without a user code, unlike the manual settlement
						// path.
						lockInfo = handler.LockAchRecord(achId);
						if (!lockInfo.LockAcquired())
						{
							logMessage = $"ProcessForteFundingTransaction: ACH_Id {achId} could not be locked: {lockInfo.ErrMsg}";
							_logger.Write(logMessage);
							ServiceLogHelper.Add(_db, logMessage, false);
							result.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, logMessage, false);
							return result;
						}

						tranLocked = true;
						transaction = handler.GetTransaction(achId);
					}
				}

				//we didn't find transaction with Trans_Reference, or we didn't find any transaction for given id
				if (achId == 0 || transaction == null)
				{
					//release lock if we have attained one
					if (tranLocked)
					{
						handler.ReleaseLockTableId(lockInfo.LockTableId);
						tranLocked = false;
					}

					if (string.IsNullOrEmpty(settlement.TransactionId)) logMessage = "Settlement TransactionId is empty";
					else if (achId > 0) logMessage = string.Format(Resources.ProcessProblemSedonaTransactionNotFound, achId);
					else logMessage = string.Format(Resources.ProcessProblemGeneralSedonaAchRecord, settlement.TransactionId);

					_logger.Write(logMessage);
					ServiceLogHelper.Add(_db, "ProcessForteFundingTransaction: " + logMessage, false);
					result.AddProblem(ProcessProblem.GeneralTransactionNotFound, logMessage, false);
					return result;
				}

				// Posts the funding deposit while the ACH record is still locked.
				var processFundingResult = DoForteFundingDepositBatch(transaction, settlement, funding);

				if (processFundingResult.HasProblems)
				{
					result.ComposeProblems(processFundingResult.Problems);
				}
				//add log entry but don't worry about result
				else if (!handler.AddAchUpdateLog(
					settlement.TransactionId, settlement.ResultId, 'F',
					settlement.ResultDate.ToDateTime(),
					TransactionStatus.None, TransactionStatus.None, settlement.ResultObjectJson, out errMsg))
				{
					// The 'F' entry is written only when the deposit had no problems. If writing
					// it fails, the deposit stays posted, but the 'F' check will not see this
					// transaction on the next run.
					if (!errMsg.IsNullOrEmpty())
					{
						result.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, "ProcessForteFundingTransaction: " + errMsg, false);
					}
					else
					{
						result.AddProblem(ProcessProblem.GeneralFailure, "ProcessForteFundingTransaction: AddAchUpdateLog failed but no exception thrown.", false);
					}
				}

				// The lock is released after both the deposit and the log write.
				handler.ReleaseLockTableId(lockInfo.LockTableId);
				tranLocked = false;
			}
			catch (Exception ex)
			{
				// The message is formatted twice. The logged copy names the processor type and the
				// stored problem names the processor instance.
				if (tranLocked)
				{
					handler.ReleaseLockTableId(lockInfo.LockTableId);
					tranLocked = false;
				}

				var logMessage = string.Format(Resources.ProcessProblemSettleTransactionsException, ProcessorType.Forte, achId);
				_logger.Write(logMessage);
				ServiceLogHelper.Add(_db, "ProcessForteFundingTransaction: " + logMessage, ex);

				result.AddProblem(
					ProcessProblem.ExceptionThrownNonProcessEnding,
					string.Format(Resources.ProcessProblemSettleTransactionsException, processor?.ProcessorName ?? "None", achId),
					false,
					ex);
			}
			return result;
		}

		#endregion Forte Settlement Processing

		#region Utility Functions

		/// <summary>
		/// Uses a new TransactionController under the service user name each time and passes the
		/// whole batch to it.
		/// </summary>
		private void UpdateFundingBatch(FundingResult funding)
		{
			var controller = new TransactionController(_db.ConnectionString, "SedonaEFTService");
			controller.UpdateFundingBatch(funding);
		}

		/// <summary>
		/// The deposit is posted by TransactionController. Its ProcessResult is returned unchanged,
		/// so the caller decides whether to write the 'F' log entry.
		/// </summary>
		private ProcessResult DoForteFundingDepositBatch(AchTransaction transaction, TransactionResult settlement, FundingResult funding)
		{
			var controller = new TransactionController(_db.ConnectionString, "SedonaEFTService");
			return controller.PostFundingTransaction(transaction, settlement, funding);
		}

		#endregion

		#region Planetauthorize Settlement Processing

		/// <summary>
		/// Reads every pending status change from the feed and handles each one in its own try
		/// block, so one failing entry does not stop the others. Handled entries are acknowledged
		/// back to the feed. achId and the lock state are declared outside the loop and shared
		/// across iterations.
		/// </summary>
		private ProcessResult SettleIntegraPayTransactions(PaymentProcessor processor, DateTime startTime, DateTime endTime)
		{
			var result = new ProcessResult();
			var achId = 0;
			_integraPayRestApi = new IntegraPayRestApi(processor);
			// The whole feed is fetched and converted before the loop starts. An exception here is
			// not caught inside this method and reaches the catch in SettleTransactions.
			var settledTransactions = _integraPayRestApi.GetTransactionStatusChanges().ToTransactionResults();
			var handler = new ACHTransactionHandler(_db);

			LockTableParameters lockInfo = new LockTableParameters();
			bool tranLocked = false;

			// There is no time-window filter here. Whatever the feed returns in this call is
			// processed.
			foreach (var settlement in settledTransactions)
			{
				try
				{
					var logMessage = string.Format(Resources.LogMessageSettlementRecord, ProcessorType.IntegraPay, settlement);
					_logger.Write(logMessage);
					ServiceLogHelper.Add(_db, "SettleIntegraPayTransactions: " + logMessage, false);

					AchTransaction transaction = null;

					if (!string.IsNullOrEmpty(settlement.TransactionId))
					{
						achId = handler.GetTransaction(settlement.TransactionId);
						if (achId > 0)
						{
							logMessage = $"SettleIntegraPayTransactions: Found ACH_Id {achId} with Trans_Reference {settlement.TransactionId}";
							_logger.Write(logMessage);
							ServiceLogHelper.Add(_db, logMessage, false);

							// If the lock cannot be acquired, the method returns at once, so the
							// remaining feed entries are not handled in this call.
							lockInfo = handler.LockAchRecord(achId);
							if (!lockInfo.LockAcquired())
							{
								logMessage = $"SettleIntegraPayTransactions: ACH_Id {achId} could not be locked: {lockInfo.ErrMsg}";
								_logger.Write(logMessage);
								ServiceLogHelper.Add(_db, logMessage, false);
								result.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, logMessage, false);
								return result;
							}

							tranLocked = true;
							transaction = handler.GetTransaction(achId);
						}
					}

					//we didn't find transaction with Trans_Reference, or we didn't find any transaction for given id
					if (achId == 0 || transaction == null)
					{
						//release lock if we have attained one
						if (tranLocked)
						{
							handler.ReleaseLockTableId(lockInfo.LockTableId);
							tranLocked = false;
						}

						// An entry with no matching local record is still acknowledged, then
						// logged and skipped.
						_integraPayRestApi.AcknowledgeTransactionStatusChange(settlement.ReferenceId, settlement.ResponseCode, "Contoso Auto Process");

						logMessage = string.Format(Resources.ProcessProblemGeneralSedonaAchRecord, settlement.TransactionId);
						_logger.Write(logMessage);
						ServiceLogHelper.Add(_db, "SettleIntegraPayTransactions: " + logMessage, false);
						continue;
					}

					// The status is read while the lock is held. Each case decides both the local
					// update and whether the entry is acknowledged.
					var sedonaTransStatus = transaction.TransStatus.ToTransactionStatus();
					switch (sedonaTransStatus)
					{
						case TransactionStatus.Approved:

							// The settled and rejected checks are separate if statements, not an
							// else-if chain. The entry is acknowledged after them whichever
							// outcome applied.
							if (settlement.IsSettled(ProcessorType.IntegraPay))
							{
								DoSettlement(settlement, transaction);
							}
							if (settlement.IsRejected(ProcessorType.IntegraPay))
							{
								var rejectResult = DoLateRejection(settlement, transaction);
								if (!rejectResult.Completed) result.ComposeProblems(rejectResult.Problems);
							}
							_integraPayRestApi.AcknowledgeTransactionStatusChange(settlement.ReferenceId, settlement.ResponseCode, "Contoso Auto Process");
							break;
						case TransactionStatus.Settled:
							// Either kind of late rejection on a settled record is applied as an
							// unfund, and the entry is acknowledged even if the unfund reported
							// problems.
							if (settlement.IsLateRejection(ProcessorType.IntegraPay) || settlement.IsLateRejectionSettled(ProcessorType.IntegraPay))
							{
								var resultUnfund = DoUnfundTransaction(settlement, transaction);
								if (!resultUnfund.Completed) result.ComposeProblems(resultUnfund.Problems);
								_integraPayRestApi.AcknowledgeTransactionStatusChange(settlement.ReferenceId, settlement.ResponseCode, "Contoso Auto Process");
							}

							// A repeated settled report only writes a log line. Settled entries
							// that match neither check are not acknowledged.
							if (settlement.IsSettled(ProcessorType.IntegraPay))
							{
								DoNoStatusChange(settlement, transaction);
								_integraPayRestApi.AcknowledgeTransactionStatusChange(settlement.ReferenceId, settlement.ResponseCode, "Contoso Auto Process");
							}
							break;
						case TransactionStatus.Refunded:
							// Only a settled refund is applied, moving the record from Refunded to
							// Settled. The helper's result is not kept, and other reports on a
							// refunded record are not acknowledged.
							if (settlement.IsSettledRefund(ProcessorType.IntegraPay, true, true))
							{
								UpdateSettlementResponse(achId, settlement.TransactionId, TransactionStatus.Settled, TransactionStatus.Refunded,
									settlement);
								_integraPayRestApi.AcknowledgeTransactionStatusChange(settlement.ReferenceId, settlement.ResponseCode, "Contoso Auto Process");
							}
							break;
						case TransactionStatus.PreviouslyFunded:
							// Only a settled late rejection is acknowledged for a previously
							// funded record, and it writes a log line only.
							if (settlement.IsLateRejectionSettled(ProcessorType.IntegraPay))
							{
								DoNoStatusChange(settlement, transaction);
								_integraPayRestApi.AcknowledgeTransactionStatusChange(settlement.ReferenceId, settlement.ResponseCode, "Contoso Auto Process");
							}
							break;
						// Records in any other status are acknowledged without a local change.
						default:
							_integraPayRestApi.AcknowledgeTransactionStatusChange(settlement.ReferenceId, settlement.ResponseCode, "Contoso Auto Process");
							break;
					}

					// Releases the lock taken for this entry before the next iteration reuses
					// lockInfo.
					handler.ReleaseLockTableId(lockInfo.LockTableId);
					tranLocked = false;
				}
				catch (Exception ex)
				{
					// Releases this entry's lock, adds a non-process-ending problem and continues
					// with the next feed entry.
					if (tranLocked)
					{
						handler.ReleaseLockTableId(lockInfo.LockTableId);
						tranLocked = false;
					}

					var logMessage = string.Format(Resources.ProcessProblemSettleTransactionsException,
												processor?.ProcessorName ?? "None", achId);
					_logger.Write(logMessage);
					ServiceLogHelper.Add(_db, "SettleIntegraPayTransactions: " + logMessage, ex);

					result.AddProblem(
						ProcessProblem.ExceptionThrownNonProcessEnding,
						logMessage,
						false,
						ex);
				}
			}
			return result;
		}

		#endregion

		/// <summary>
		/// Marks the record Settled using the settlement's date, message and response code. It
		/// writes a log line and an 'S' update-log entry, which is what AlreadyProcessed later
		/// finds to skip a duplicate. A failed log write is only returned as a problem.
		/// </summary>
		private ProcessResult DoSettlement(TransactionResult settlement, AchTransaction transaction)
		{
			var result = new ProcessResult();
			//update Sedona transaction response with settlement data
			_UpdateSettlementResponse(
				settlement.TransactionId,
				TransactionStatus.Settled,
				// ReSharper disable once PossibleInvalidOperationException
				settlement.ResultDate.ToDateTime(), settlement.Message ?? "", settlement.ResponseCode);

			// The prior status comes from the in-memory record, which still holds the value read
			// before the stored procedure ran.
			_WriteLogLine(transaction.AchId, transaction.TransStatus.ToTransactionStatus(), 
						settlement.ResponseType, settlement.ResponseCode, TransactionStatus.Settled);
			
			//add settlement log entry
			var handler = new ACHTransactionHandler(_db);
			string errMsg;
			// A false return with an empty errMsg is reported as a general failure instead of an
			// exception.
			if (!handler.AddAchUpdateLog(
				settlement.TransactionId, settlement.ResultId, 'S',
				settlement.ResultDate.ToDateTime(),
				transaction.TransStatus.ToTransactionStatus(),
				TransactionStatus.Settled, settlement.ResultObjectJson, out errMsg))
			{
				if (!errMsg.IsNullOrEmpty())
				{
					result.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, "DoSettlement: " + errMsg, false);
				}
				else
				{
					result.AddProblem(ProcessProblem.GeneralFailure, "DoSettlement: AddAchUpdateLog failed but no exception thrown.", false);
				}
			}
			
			return result;
		}

		/// <summary>
		/// Posts any open Z-transactions using today's date for the merchant. Every exception,
		/// including one from a null list, is logged and kept out of the caller's result.
		/// </summary>
		private void PostZTransactions(MerchantInfo info)
		{
			try
			{
				var transHandler = new TransactionHandler(_db.ConnectionString);

                // The count is logged even when it is zero. Posting runs only when at least one
                // transaction is open.
                var transactions = transHandler.GetOpenZTransactions();
				ServiceLogHelper.Add(_db, $"Posting {transactions.Count} Z-transaction(s).", false);
                if (transactions.Count > 0)
				{
					var postZTrans = new PostPreviouslyFundedPayments("SedonaEFTService", _db.ConnectionString, info.MerchantId, DateTime.Now.Date);
					postZTrans.DoPosting(transactions);
				}
			}
		    catch (Exception ex)
            {
                ServiceLogHelper.Add(_db, $"Error posting Z-Transactions.", ex);
            }
		}

		/// <summary>
		/// Moves a settled record to PreviouslyFunded and writes the matching log line and 'S'
		/// update-log entry. Callers use this when a settled transaction is later reversed.
		/// </summary>
		private ProcessResult DoUnfundTransaction(TransactionResult settlement, AchTransaction sedonaTransaction)
		{
			var result = new ProcessResult();

			//update Sedona transaction response with settlement data
			_UpdateSettlementResponse(
				settlement.TransactionId,
				TransactionStatus.PreviouslyFunded,
                // ReSharper disable once PossibleInvalidOperationException
                settlement.ResultDate.ToDateTime(), settlement.Message ?? "", settlement.ResponseCode);
			_WriteLogLine(sedonaTransaction.AchId, sedonaTransaction.TransStatus.ToTransactionStatus(), 
						settlement.ResponseType, settlement.ResponseCode, TransactionStatus.PreviouslyFunded);

			//add settlement log entry
			var handler = new ACHTransactionHandler(_db);
			string errMsg;
			if (!handler.AddAchUpdateLog(
					settlement.TransactionId, settlement.ResultId, 'S',
					settlement.ResultDate.ToDateTime(),
					sedonaTransaction.TransStatus.ToTransactionStatus(),
					TransactionStatus.PreviouslyFunded, settlement.ResultObjectJson, out errMsg))
			{
				if (!errMsg.IsNullOrEmpty())
				{
					result.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, "DoUnfundTransaction: " + errMsg, false);
				}
				else
				{
					result.AddProblem(ProcessProblem.GeneralFailure, "DoUnfundTransaction: AddAchUpdateLog failed but no exception thrown.", false);
				}
			}


			return result;
		}

		/// <summary>
		/// Marks the record Rejected. The response type passed on is a blank when the record was
		/// Refunded and 'Z' otherwise. The log line and the 'S' update-log entry record the prior
		/// status, then Rejected.
		/// </summary>
		private ProcessResult DoLateRejection(TransactionResult settlement, AchTransaction sedonaTransaction)
		{
			var result = new ProcessResult();
			//update Sedona transaction response with settlement data
			_UpdateSettlementResponse(
				settlement.TransactionId,
				TransactionStatus.Rejected,
				// ReSharper disable once PossibleInvalidOperationException
				settlement.ResultDate.ToDateTime(), settlement.Message ?? "", settlement.ResponseCode,
				sedonaTransaction.TransStatus.ToTransactionStatus() == TransactionStatus.Refunded ? ' ' : 'Z');
			_WriteLogLine(sedonaTransaction.AchId, sedonaTransaction.TransStatus.ToTransactionStatus(), 
							settlement.ResponseType, settlement.ResponseCode, TransactionStatus.Rejected);

			//add settlement log entry
			var handler = new ACHTransactionHandler(_db);
			string errMsg;
			if (!handler.AddAchUpdateLog(
					settlement.TransactionId, settlement.ResultId, 'S',
					settlement.ResultDate.ToDateTime(),
					sedonaTransaction.TransStatus.ToTransactionStatus(),
					TransactionStatus.Rejected, settlement.ResultObjectJson, out errMsg))
			{
				if (!errMsg.IsNullOrEmpty())
				{
					result.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, "DoLateRejection: " + errMsg, false);
				}
				else
				{
					result.AddProblem(ProcessProblem.GeneralFailure, "DoLateRejection: AddAchUpdateLog failed but no exception thrown.", false);
				}

			}		

			return result;
		}

		/// <summary>
		/// Asks PostRefunds to void the refund for this ACH id, dated today. A non-empty return
		/// message is a failure with its flag set to true, and the caller then skips the late
		/// rejection.
		/// </summary>
		private ProcessResult DoRefundRejected(TransactionResult settlement, AchTransaction sedonaTransaction)
		{
			var result = new ProcessResult();
			var refundHandler = new PostRefunds("SedonaEFTService", _db.ConnectionString, DateTime.Today);
			var returnMessage = refundHandler.DoRefundFailedSettlement(sedonaTransaction.AchId);
			if (!returnMessage.IsNullOrEmpty())
			{
				result.AddProblem(ProcessProblem.GeneralFailure, returnMessage, true);
			}
			return result;
		}

		/// <summary>
		/// Re-posts a settlement on a previously funded record as a new unapplied-cash ACH record.
		/// It copies the passed object, changing it in place, then inserts and posts it. The
		/// dispute status is prefixed to the deposit memo, the original record is linked to the new
		/// one, and an 'S' log entry is written.
		/// </summary>
		private ProcessResult DoResettleTransaction(TransactionResult settlement, AchTransaction sedonaTransaction, string disputeStatus)
		{
			ProcessResult res;
			var handler = new ACHTransactionHandler(_db);

			// The original id and status are captured first, because the assignments below
			// overwrite both on the same object. The log calls need the prior status, not SETTLED.
			var origAchId = sedonaTransaction.AchId;
			var settlementDate = DateTime.Now;
			var sedonaStatus = sedonaTransaction.TransStatus.ToTransactionStatus();

			//ACH ID 0 indicates unapplied payment
			sedonaTransaction.AchId = 0;
			// The assignments below turn the copy into a settled, unposted, unapplied record with
			// a fixed approval response. Its invoice, account and category are cleared, and the
			// second response is removed.
			sedonaTransaction.TypeUAIM = "U";
			sedonaTransaction.TransMessage = string.Format(Resources.SettlementProcessLateSettlementUnappliedCashMessage, settlementDate.ToShortDateString());
			sedonaTransaction.TransStatus = TransactionStatus.Settled.ToString().ToUpper();
			sedonaTransaction.SettledDate = settlementDate;
			sedonaTransaction.InvoiceNumber = "0";
			sedonaTransaction.AccountCode = "N/A";
			sedonaTransaction.CategoryCode = "N/A";
			sedonaTransaction.ResponseType = "A";
			sedonaTransaction.ResponseCode = "A01";
			sedonaTransaction.SecondCode = string.Empty;
			sedonaTransaction.SecondType = string.Empty;
			sedonaTransaction.SecondDate = null;
			sedonaTransaction.UserCode = "SedonaEFTService";
			sedonaTransaction.ReadyToPost = "Y";
			sedonaTransaction.Submitted = "Y";
			sedonaTransaction.Posted = "N";
			sedonaTransaction.Inactive = "N";

			// The insert returns the new id, which replaces the placeholder 0 so the posting, memo
			// update and link below all refer to the new record.
			var newAchId = handler.AddTransaction(sedonaTransaction);
			sedonaTransaction.AchId = newAchId;

			//Update original transaction response with new settlement data
			handler.UpdateSettlementResponse(sedonaTransaction.TraceNumber,
											TransactionStatus.Settled, settlementDate, sedonaTransaction.TransMessage);

			// The posting result becomes this method's result, so log-write problems below are
			// added to it.
			var controller = new TransactionController(_db.ConnectionString, "SedonaEFTService");
			res = controller.PostTransaction(sedonaTransaction);

			//log dispute status
			if (!string.IsNullOrEmpty(disputeStatus))
			{
				// The dispute text is placed in front of the existing memo on the newest deposit
				// check for the new ACH id, then trimmed and cut to 50 characters. Example: status
				// "Won" and memo "ref 12" give "Won Chargeback ref 12".
				using (var cmd = _db.CreateQuery("update AR_Deposit_Check set Memo = LEFT(LTRIM(RTRIM(@Memo + ISNULL(Memo, ''))), 50) where Deposit_Check_Id IN (" +
					"SELECT TOP 1 Deposit_Check_Id FROM AR_Deposit_Check WHERE ACH_Id = @achid ORDER BY Deposit_Check_Id DESC)"))
				{
					cmd.AddParameter("Memo", disputeStatus + " Chargeback ");
					cmd.AddParameter("achId", newAchId);
					cmd.ExecuteVoid();
				}
			}

			// Linking failures are logged inside UpdateResettlement and do not change res.
			UpdateResettlement(origAchId, newAchId);

			//log settlement update transaction response data
			_WriteLogLine(sedonaTransaction.AchId, sedonaStatus, settlement.ResponseType, settlement.ResponseCode, TransactionStatus.Settled);

			string errorMessage;
			// Recorded against the original settlement's ResultId, so the same result is skipped
			// as already processed on later runs.
			if (!handler.AddAchUpdateLog(
					settlement.TransactionId, settlement.ResultId, 'S',
					settlement.ResultDate.ToDateTime(),
					sedonaStatus, TransactionStatus.Settled, settlement.ResultObjectJson, out errorMessage))
			{
				if (!errorMessage.IsNullOrEmpty())
				{
					res.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, "DoResettleTransaction: " + errorMessage, false);
				}
				else
				{
					res.AddProblem(ProcessProblem.GeneralFailure, "DoResettleTransaction: AddAchUpdateLog failed but no exception thrown.", false);
				}
			}

			return res;
		}

		/// <summary>
		/// Writes only a log line showing the record's status as both the old and the new value. No
		/// database update is made.
		/// </summary>
		private void DoNoStatusChange(TransactionResult settlement, AchTransaction sedonaTransaction)
		{
			_WriteLogLine(sedonaTransaction.AchId, sedonaTransaction.TransStatus.ToTransactionStatus(),
				settlement.ResponseType, settlement.ResponseCode, sedonaTransaction.TransStatus.ToTransactionStatus());
		}

		/// <summary>
		/// Logs the ignored settlement and sets its Inappropriate flag. The retry loop in
		/// SettleForteTransactions counts and reprocesses that flag.
		/// </summary>
		private void InappropriateStatusUpdate(TransactionStatus currStatus, TransactionResult settlement)
		{
			ServiceLogHelper.Add(_db, $"SettleForteTransaction: Settlement transaction ignored due to inappropriate status update from {currStatus}: {settlement.ResultObjectJson}", false);
			settlement.Inappropriate = true;
		}

		/// <summary>
		/// Links the original record to its re-settled copy. Errors are logged and swallowed so
		/// that the re-settlement itself stands.
		/// </summary>
		private void UpdateResettlement(int originalAchId, int newAchId)
		{
			try
			{
				var transHandler = new TransactionHandler(_db.ConnectionString);
				transHandler.UpdateReSettled(originalAchId, newAchId);
				ServiceLogHelper.Add(_db, $"Transaction Resettlement {originalAchId} to {newAchId}.", false);
			}
			catch (Exception ex)
			{
				_logger.Write(ex);
				ServiceLogHelper.Add(_db, $"Error linking Resettlement {originalAchId} to {newAchId}.", ex);
			}
		}

		/// <summary>
		/// Applies a status change for a given prior status, writes the log line, and writes an 'S'
		/// update-log entry carrying both statuses. Failures of the log write are returned as
		/// problems.
		/// </summary>
		private ProcessResult UpdateSettlementResponse(int achId, string transactionReference, TransactionStatus newStatus,
			TransactionStatus priorStatus, TransactionResult settlement)
		{
			var result = new ProcessResult();
			_UpdateSettlementResponse(transactionReference, newStatus, settlement.ResultDate.ToDateTime(), settlement.Message, settlement.ResponseCode);
			_WriteLogLine(achId, priorStatus, settlement.ResponseType, settlement.ResponseCode, newStatus);

			string errMsg;
			var handler = new ACHTransactionHandler(_db);
			if (!handler.AddAchUpdateLog(
					settlement.TransactionId, settlement.ResultId, 'S',
					settlement.ResultDate.ToDateTime(),
					priorStatus,
					newStatus, settlement.ResultObjectJson, out errMsg))
			{
				if (!errMsg.IsNullOrEmpty())
				{
					result.AddProblem(ProcessProblem.ExceptionThrownNonProcessEnding, "UpdateSettlementResponse: " + errMsg, false);
				}
				else
				{
					result.AddProblem(ProcessProblem.GeneralFailure, "UpdateSettlementResponse: AddAchUpdateLog failed but no exception thrown.", false);
				}

			}
			return result;
		}

		/// <summary>
		/// Calls the update stored procedure keyed by transaction reference, so it acts on the row
		/// matching that reference, not on an ACH id.
		/// </summary>
		private void _UpdateSettlementResponse(string transactionReference, TransactionStatus newStatus, DateTime? settledDate, string transactionMessage, string responseCode, char responseType = ' ')
		{
			// When the processor gave no result date, the current time is used as the settled
			// date.
			var settledTimeStamp = settledDate ?? DateTime.Now;

			using (var updateAchData = _db.CreateQuery("SEFT_ACH_UpdateSettlementResponse", CommandType.StoredProcedure))
			{
				updateAchData.AddParameter("trans_reference", transactionReference);
				updateAchData.AddParameter("trans_status", newStatus.ToString().ToUpper());
				updateAchData.AddParameter("trans_message", transactionMessage ?? "");
				updateAchData.AddParameter("settledDate", settledTimeStamp, DbType.DateTime);
				updateAchData.AddParameter("responseCode", (responseCode?.ToUpper() ?? ""));
				// The response type is sent as a single upper-cased character. The default blank
				// is sent unless a caller supplies a letter.
				updateAchData.AddParameter("responseType", char.ToUpper(responseType), DbType.StringFixedLength, ParameterDirection.Input, 1);
				updateAchData.ExecuteVoid();
			}
		}

		/// <summary>
		/// Null processor response type or code is shown as "None", so the formatted line always
		/// has every field.
		/// </summary>
		private void _WriteLogLine(int achId, TransactionStatus status, string processorResponseType, string processorResponseCode, TransactionStatus newStatus)
		{
			var logMessageUpdate = string.Format(
				Resources.SettlementProcessLogLine, achId, status, processorResponseType ?? "None", processorResponseCode ?? "None", newStatus);
			_logger.Write(logMessageUpdate);
			ServiceLogHelper.Add(_db, logMessageUpdate, false);
		}
		/// <summary>
		/// Chooses the summary text from the problems: none means success, any process-ending
		/// problem means terminated, and anything else means completed with failures. The record is
		/// saved with data's window and the run's start and end times. Its own exceptions are
		/// logged and never reach the caller.
		/// </summary>
		public void CreateSettlementSummaryRecord(ProcessorType type, DateTime processStartTime, ReconciliationData data, ProcessResult result, string merchantId, string organizationId)
		{
			try
			{
				var success = !result.HasProblems;
				// Example: one non-process-ending problem and no process-ending ones gives the
				// "completed" failure text with the company name.
				var summaryText = success ? Resources.SettlementProcessSummarySuccess :
					result.Problems.Any(x => x.Problem == ProcessProblem.ExceptionThrownProcessEnding) ?
						string.Format(Resources.SettlementProcessSummaryFailureProcessTerminated, _db.CompanyName) :
						string.Format(Resources.SettlementProcessSummaryFailureProcessCompleted, _db.CompanyName);

				if (_service == null) _service = new PaymentProcessing.DataServices.AutoProcessesDataService(_db);

				// The window saved is data's start and end. That includes the capped start written
				// back after consecutive failures, but not the time-zone-converted values.
				_service.SaveReconciliationResult(type, data.TransactionStartTime, data.TransactionEndTime, processStartTime, DateTime.Now, success, summaryText, merchantId, organizationId);
			}
			catch (Exception ex)
			{
				_logger.Write(ex);
				ServiceLogHelper.Add(_db, nameof(CreateSettlementSummaryRecord), ex);
			}
		}
	}
}
