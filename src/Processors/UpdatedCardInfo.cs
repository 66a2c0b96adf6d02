namespace PaymentProcessing.Processors {
	/// <summary>
	/// A stored card whose number or expiry the processor's card update service has changed.
	/// </summary>
	public class UpdatedCardInfo {
		public string Token { get; set; }

		public string ExpirationMonth { get; set; }

		public string ExpirationYear { get; set; }

		public string LastFourDigits { get; set; }
	}
}
