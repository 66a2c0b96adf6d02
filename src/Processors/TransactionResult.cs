using System;

namespace PaymentProcessing.Processors {
	/// <summary>
	/// What a processor answers for one transaction: a submission, a search or a settlement record.
	/// </summary>
	public class TransactionResult {
		public bool IsSuccess { get; set; }

		/// <summary>
		/// The processor's id of the transaction.
		/// </summary>
		public string TransactionId { get; set; }

		/// <summary>
		/// Our id that the transaction was sent with; "-1" or "0" from a search mean not found.
		/// </summary>
		public string ReferenceId { get; set; }

		public string ResponseType { get; set; }

		public string ResponseCode { get; set; }

		public string SubStatusCode { get; set; }

		public string Message { get; set; }

		public string AuthCode { get; set; }

		public decimal Amount { get; set; }

		/// <summary>
		/// Card or bank (eCheck) transaction.
		/// </summary>
		public PaymentType Method { get; set; }

		public DateTime? SettlementDate { get; set; }

		/// <summary>
		/// Set when the processor settles the transaction as it approves it.
		/// </summary>
		public bool ImmediateSettlement { get; set; }

		/// <summary>
		/// Id of the processor's settlement record this result was read from.
		/// </summary>
		public string ResultId { get; set; }

		/// <summary>
		/// Date of the settlement record, as the processor gives it.
		/// </summary>
		public string ResultDate { get; set; }

		/// <summary>
		/// The settlement record as the processor sent it, kept for the logs.
		/// </summary>
		public string ResultObjectJson { get; set; }

		/// <summary>
		/// Marked by the settlement run for settlements that do not fit the transaction they name.
		/// </summary>
		public bool Inappropriate { get; set; }

		/// <summary>
		/// The error met while talking to the processor, if any.
		/// </summary>
		public Exception Exception { get; set; }

		/// <summary>
		/// The record as the processor sent it, which the settlement run's log lines show.
		/// </summary>
		public override string ToString() => ResultObjectJson ?? TransactionId;
	}
}
