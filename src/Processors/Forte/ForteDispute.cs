using System;

namespace PaymentProcessing.Processors.Forte {
	/// <summary>
	/// A dispute (chargeback) as Forte reports it; TraceNumber is the disputed transaction's id.
	/// </summary>
	public class ForteDispute : IDispute, IDisputeDtail {
		public string MerchantId { get; set; }

		public string TraceNumber { get; set; }

		public DisputeStatus Status { get; set; }

		public string DisputeToken { get; set; }

		public string DisputeNumber { get; set; }

		public DateTime LastUpdated { get; set; }

		public DateTime DueDate { get; set; }

		public decimal Amount { get; set; }
	}
}
