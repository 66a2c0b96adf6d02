namespace PaymentProcessing.Processors {
	/// <summary>
	/// Payment gateway of a merchant. The numbers are stored as the payment company id.
	/// </summary>
	public enum ProcessorType {
		InvalidType = -1,
		None = 0,
		Forte = 1,
		IntegraPay = 2,
		Sage = 3,
		Fortis = 4,
		TestOnly = 5,
		Both = 6
	}
}
