using System;

namespace PaymentProcessing.Processors {
	/// <summary>
	/// A chargeback dispute of a transaction, as the processor reports it.
	/// </summary>
	public interface IDispute {
		string MerchantId { get; }

		string TraceNumber { get; }

		DisputeStatus Status { get; set; }

		string DisputeToken { get; }

		string DisputeNumber { get; }

		DateTime LastUpdated { get; set; }

		DateTime DueDate { get; set; }

		decimal Amount { get; }
	}
}
