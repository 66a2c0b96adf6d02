using System;

namespace PaymentProcessing.Processors {
	/// <summary>
	/// A transaction as a payment processor sends it: action ("sale", "credit", "authorize"), amount,
	/// payment account and billing address.
	/// </summary>
	public interface IProcessorTransaction {
		string Action { get; set; }

		DateTime TransactionDate { get; set; }

		decimal AuthorizationAmount { get; set; }

		decimal? TaxAmount { get; }

		string AuditUser { get; set; }

		IPaymentInfo PaymentInfo { get; set; }

		IBillingAddress BillingAddrInfo { get; set; }

		/// <summary>
		/// Our id of the transaction (the ACH id as text).
		/// </summary>
		string ReferenceId { get; set; }

		/// <summary>
		/// The reference the transaction is submitted under (for Forte a new GUID per submission).
		/// </summary>
		string TransactionReference { get; }

		bool IsCommercial { get; }

		bool IsRecurring { get; }

		string ProcurementCode { get; }
	}
}
