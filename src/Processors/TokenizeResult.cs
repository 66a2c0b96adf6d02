namespace PaymentProcessing.Processors {
	/// <summary>
	/// Answer to storing a payment account or a customer at the processor.
	/// </summary>
	public class TokenizeResult {
		public bool IsSuccess { get; set; }

		public string Message { get; set; }

		/// <summary>
		/// The token the processor gave the stored account or customer.
		/// </summary>
		public string Paymethod_Token { get; set; }
	}
}
