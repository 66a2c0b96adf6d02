namespace PaymentProcessing.Processors {
	/// <summary>
	/// Kind of account a payment is drawn on: a card, or a bank account (ACH / eCheck).
	/// </summary>
	public enum PaymentType {
		CreditCard,
		Bank
	}
}
