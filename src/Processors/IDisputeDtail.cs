using System;

namespace PaymentProcessing.Processors {
	/// <summary>
	/// The processor's current detail of one dispute.
	/// </summary>
	public interface IDisputeDtail {
		DateTime LastUpdated { get; }

		DisputeStatus Status { get; }

		DateTime DueDate { get; }
	}
}
