namespace PaymentProcessing.Processors {
	/// <summary>
	/// One funding (deposit of settled money to the merchant's bank) reported by the processor.
	/// </summary>
	public class FundingResult {
		public string FundingId { get; set; }

		public string MerchantId { get; set; }

		public string Status { get; set; }

		/// <summary>
		/// Date the funding takes effect, as the processor gives it.
		/// </summary>
		public string EffectiveDate { get; set; }

		public bool Failure { get; set; }

		/// <summary>
		/// The funding record as the processor sent it, kept for the logs.
		/// </summary>
		public string ResultObjectJson { get; set; }
	}
}
