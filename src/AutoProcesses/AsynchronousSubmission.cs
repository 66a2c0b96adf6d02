/*
 * Submits one merchant's ready transactions to its asynchronous processor and records each result.
 * RunSubmissionsAsync starts one SubmitTransactionAsync per ready transaction and awaits them all.
 * Every transaction follows the same order. PrepareSubmissionAsync locks it and applies the
 * pre-submission update, and SubmitToProcessorAsync sends it and copies the response onto the
 * transaction. ProcessResponseAsync then saves the response, posts the payment when ready, stores
 * the status and releases the lock. The transaction handler, processor and posting lock are shared
 * by all of one merchant's concurrent transactions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ComBase.Data;
using ComBase.SedonaOffice;
using PaymentProcessing.Data;
using PaymentProcessing.Data.Payments;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;
using PaymentProcessing.Utility;
using PaymentProcessing.Utility.Logging;

namespace PaymentProcessing.AutoProcesses {
	public class AsynchronousSubmission {
		private ISedonaConnectionFactory _db;
		private MerchantInfo _Merchant;
		/// <summary>
		/// Taken from the merchant's processor in the constructor. It sends every transaction and
		/// supplies the merchant id passed to postings.
		/// </summary>
		private AsynchronousProcessor _Processor;
		/// <summary>
		/// Shared by all concurrent submissions for this merchant; it locks, updates and unlocks
		/// each transaction row.
		/// </summary>
		private TransactionHandler _TransactionHandler;
		// The merchant's postings share the day's deposit batch, whose lock refuses a second poster,
		// and often a customer, so they are made one at a time.
		private readonly object _postingLock = new object();

		/// <summary>
		/// Only the asynchronous processor obtained from the created processor is kept; the created
		/// processor itself is disposed when the using block ends.
		/// </summary>
		public AsynchronousSubmission(ISedonaConnectionFactory db, MerchantInfo merchant) {
			_Merchant = merchant;
			_db = db;
			_TransactionHandler = new TransactionHandler(_db.ConnectionString);

			using (var processor = MerchantHandler.CreateProcessor(_Merchant, _db.ConnectionString)) {
				_Processor = processor.GetAsynchronousProcessor();
			}
		}

		/// <summary>Finds all ready-for-submission transactions for the associated merchant and
		/// calls <see cref="SubmitTransactionAsync(Transaction)"/> for each of them.</summary>
		public async Task RunSubmissionsAsync() {
			ServiceLogHelper.Add(_db, "Starting Transactions Submission Process for " + _Merchant.MerchantId + " " + _Merchant.MerchantName + ".", false);

			// SubmitTransactionAsync logs its own failures, so one failing transaction does not
			// stop the others, and the finished message follows once all have ended.
			await Task.WhenAll(GetAllSubmissionTasks());

			ServiceLogHelper.Add(_db, "Finished Transactions Submission Process for " + _Merchant.MerchantId + " " + _Merchant.MerchantName + ".", false);
		}

		/// <summary>
		/// If fetching or enumerating the ready transactions throws, the failure is logged and
		/// emailed, and only the tasks created before that point are returned.
		/// </summary>
		private List<Task> GetAllSubmissionTasks() {
			var result = new List<Task>();
			try {
				var transactions = _TransactionHandler.GetReadyTransactions(_Merchant.MerchantId);

				foreach (var transaction in transactions) {
					result.Add(SubmitTransactionAsync(transaction));
				}
			} catch (Exception ex) {
				ServiceLogHelper.Add(_db, "There was an issue queueing ready transactions for " + _Merchant.MerchantId + " " + _Merchant.MerchantName + ".", ex);
				SedonaEftExceptions.TryEmailError(ex, "Exception in AsynchronousSubmissions::GetAllSubmissionTasks.", false);
			}

			return result;
		}

		/// <summary>
		/// A value of zero or less from PrepareSubmissionAsync means the transaction is skipped and
		/// only logged. Once it is locked, ProcessResponseAsync releases the lock itself, and the
		/// general catch here releases it if an exception escapes after locking.
		/// </summary>
		private async Task SubmitTransactionAsync(Transaction transaction) {
			bool locked = false;
			int lockTableId = 0;

			try {
				if (transaction == null) {
					throw new ArgumentNullException(nameof(transaction));
				}
				ServiceLogHelper.Add(_db, $"Start of submission process for ACH ID {transaction.Id}.", false);

				lockTableId = PrepareSubmissionAsync(transaction);

				if (lockTableId > 0) {
					locked = true;

					await SubmitToProcessorAsync(transaction);
					// Runs only after the processor call has completed, because it reads the
					// status and response fields that SubmitToProcessorAsync set.
					ProcessResponseAsync(transaction, lockTableId);
				}

				ServiceLogHelper.Add(_db, $"End of submission process for ACH ID {transaction.Id}.", false);
			} catch (ArgumentNullException ex) {
				ServiceLogHelper.Add(_db, "Submitted transaction is null.", ex);
				SedonaEftExceptions.TryEmailError(ex, $"{nameof(SubmitTransactionAsync)} has null transaction object.", false);
			} catch (Exception ex) {
				if (locked) {
					_TransactionHandler.ReleaseLock(lockTableId);
				}
				ServiceLogHelper.Add(_db, $"{nameof(SubmitTransactionAsync)}: A problem was encountered submitting ACH ID {transaction.Id}.", ex);
			}
		}

		/// <summary>
		/// Returns the lock table id only when the lock is granted and the pre-submission update
		/// returns 1. In every other case no lock is left held. The value returned is then the
		/// update result, for example -1 when the status is no longer READY, or 0 when the lock was
		/// refused or an exception occurred.
		/// </summary>
		private int PrepareSubmissionAsync(Transaction transaction) {
			if (transaction == null) {
				throw new ArgumentNullException(nameof(transaction));
			}

			int result = 0;
			bool locked = false;
			LockTableParameters lockStatus = new LockTableParameters();

			try {
				// A LockTableId of zero or less means the lock was not granted, and ErrMsg is
				// logged as the reason.
				lockStatus = _TransactionHandler.LockTransaction(transaction.Id, "SedonaEFTService");

				if (lockStatus.LockTableId > 0) {
					locked = true;

					result = _TransactionHandler.UpdateTransactionPreSubmission(transaction);

					if (result == 1) {
						return lockStatus.LockTableId;
					} else {
						_TransactionHandler.ReleaseLock(lockStatus.LockTableId);
						locked = false;
						if (result == -1) {
							ServiceLogHelper.Add(_db, $"UpdateTransactionPreSubmission for ACH ID {transaction.Id}: Status '{transaction.TransStatus}' is no longer 'READY' - submission skipped.", false);
						} else {
							ServiceLogHelper.Add(_db, $"Presubmission status check failed for ACH ID {transaction.Id}.", true);
						}
					}
				} else {
					ServiceLogHelper.Add(_db, $"Could not lock ACH ID {transaction.Id}: {lockStatus.ErrMsg}.", false);
				}
			} catch (Exception ex) {
				if (locked) {
					_TransactionHandler.ReleaseLock(lockStatus.LockTableId);
				}

				result = 0;

				ServiceLogHelper.Add(_db, $"{nameof(PrepareSubmissionAsync)}: A problem was encountered preparing ACH ID {transaction.Id}.", ex);
			}

			return result;
		}

		/// <summary>
		/// Sets the processor's outcome on the transaction in memory only; nothing is saved here.
		/// The processor's transaction id becomes both the trace number and the reference, and
		/// ReadyToPost follows IsSuccess. An exception marks the transaction ORPHANED and not ready
		/// to post, and ProcessResponseAsync answers that by releasing the lock and stopping.
		/// </summary>
		private async Task SubmitToProcessorAsync(Transaction transaction) {
			try {
				var response = await _Processor.ProcessTransactionAsync(transaction);

				transaction.Submitted = true;
				// For example, a successful credit becomes REFUNDED and a successful debit becomes
				// APPROVED, while any failure becomes REJECTED whatever its type.
				transaction.TransStatus = response.IsSuccess ? (transaction.IsCredit ? "REFUNDED" : "APPROVED") : "REJECTED";
				transaction.TraceNumber = response.TransactionId;
				transaction.TransactionReference = response.TransactionId;
				transaction.TransMessage = response.Message;
				transaction.Response = new TransactionResponse {
					Code = response.ResponseCode,
					Type = response.ResponseType
				};
				transaction.ReadyToPost = response.IsSuccess;
				transaction.AuthorizationCode = response.AuthCode;

				// Immediate settlement overrides APPROVED or REFUNDED; a REJECTED status stays.
				if (response.IsSuccess && response.ImmediateSettlement) {
					transaction.TransStatus = "SETTLED";
					transaction.SubmittedDate = DateTime.Today.Date;
				}
			} catch (Exception ex) {
				transaction.TransStatus = "ORPHANED";
				transaction.TransMessage = ex.Message;
				transaction.ReadyToPost = false;

				ServiceLogHelper.Add(_db, $"{nameof(SubmitToProcessorAsync)}: A problem was encountered submitting ACH ID {transaction.Id}.", ex);
			}
		}

		/// <summary>
		/// Saves the outcome and releases the lock on each path: orphaned, success, or exception.
		/// The response type is saved as its first character, or a space when it is missing, and a
		/// missing code is saved as empty. Card payments also save the card type, the last four
		/// digits and the expiry.
		/// </summary>
		private void ProcessResponseAsync(Transaction transaction, int lockTableId) {
			// ORPHANED here means the processor call threw, so no response is saved and the lock
			// is simply released.
			if (transaction.TransStatus.Equals("ORPHANED")) {
				_TransactionHandler.ReleaseLock(lockTableId);
				return;
			}

			try {
				var info = transaction.PaymentInfo;

				if (info.IsCreditCard) {
					_TransactionHandler.Response(
					transaction.Id,
					transaction.Response.Type?[0] ?? ' ',
					transaction.Response.Code ?? "",
					transaction.ReadyToPost,
					transaction.AuthorizationCode,
					transaction.TraceNumber,
					info.CardType,
					info.LastFourDigits,
					info.ExpirationMonth,
					info.ExpirationYear);
				} else {
					_TransactionHandler.Response(
					transaction.Id,
					transaction.Response.Type?[0] ?? ' ',
					transaction.Response.Code ?? "",
					transaction.ReadyToPost,
					transaction.AuthorizationCode,
					transaction.TraceNumber);
				}

				// Only successful responses reach posting. If the posting reports problems, the
				// record is saved as ORPHANED instead of the processor status, the processor's
				// message is kept, and each problem is logged.
				if (transaction.ReadyToPost) {
					var posting = new PostPayments(transaction.UserCode, _db.ConnectionString, transaction.BranchCode, _Processor.ProcessorInfo.MerchantId, transaction.TransactionGroup, true, DateTime.Today.Date, "Posting EFT Payment");
					ProcessResult res;
					lock (_postingLock) {
						res = posting.DoPosting(transaction);
					}

					if (res.HasProblems) {
						_TransactionHandler.UpdateTransactionSubmitted(transaction.Id, "Y", transaction.TransactionReference, "ORPHANED", transaction.TransMessage);
						LogProcessResult(res);
					} else {
						_TransactionHandler.UpdateTransactionSubmitted(transaction.Id, "Y", transaction.TransactionReference, transaction.TransStatus, transaction.TransMessage);

						// An immediately settled transaction is also marked settled, using
						// SettledDate when set or today otherwise, and the pending-EFT flag for
						// its ACH id is cleared.
						if (transaction.TransStatus == "SETTLED") {
							_TransactionHandler.UpdateTransactionSettled(transaction.Id, transaction.SettledDate ?? DateTime.Today);
							_TransactionHandler.UpdateHasPendingEftByAchId(transaction.Id, false);
						}
					}
				} else {
					// A rejected response is saved with its status and message but is not posted.
					_TransactionHandler.UpdateTransactionSubmitted(transaction.Id, "Y", transaction.TransactionReference, transaction.TransStatus, transaction.TransMessage);
				}

				_TransactionHandler.ReleaseLock(lockTableId);
			} catch (Exception ex) {
				_TransactionHandler.ReleaseLock(lockTableId);
				ServiceLogHelper.Add(_db, $"{nameof(ProcessResponseAsync)}: A problem was encountered processing ACH ID {transaction.Id}.", ex);
			}
		}

		/// <summary>
		/// Logs each problem once: a problem with an exception goes through LogException, which
		/// also emails it, and any other problem becomes a flagged service-log entry. A problem
		/// without a message logs its Problem value as text.
		/// </summary>
		private void LogProcessResult(ProcessResult result) {
			foreach (var problem in result.Problems) {
				string msg = problem.Message ?? problem.Problem.ToString();
				if (problem.Exception != null) {
					LogException(_db, problem.Exception, msg);
				} else {
					ServiceLogHelper.Add(_db, msg, true);
				}
			}
		}

		private void LogException(ISedonaConnectionFactory db, Exception e, string message) {
			SedonaEftExceptions.TryEmailError(e, message, false);
			ServiceLogHelper.Add(db, message, e);
		}
	}
}
