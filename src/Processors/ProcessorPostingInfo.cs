namespace PaymentProcessing.Processors {
	/// <summary>
	/// How a merchant's card or ACH payments are posted to receivables.
	/// </summary>
	public class ProcessorPostingInfo {
		public string InvoiceDescription { get; set; }

		public string PaymentMethod { get; set; }
	}
}
