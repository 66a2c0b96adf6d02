namespace PaymentProcessing.Processors {
	/// <summary>
	/// Which date of a dispute a date range is matched against.
	/// </summary>
	public enum FilterEvent {
		Updated
	}
}
