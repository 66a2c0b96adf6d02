namespace PaymentProcessing.Processors {
	/// <summary>
	/// A stored payment account of a customer: a card or a bank account, with the processor's token.
	/// </summary>
	public interface IPaymentInfo {
		string CustomerNumber { get; }

		string AccountName { get; set; }

		string Token { get; }

		string LastFourDigits { get; }

		string PaymentMethod { get; set; }

		string ExpirationMonth { get; set; }

		string ExpirationYear { get; set; }

		string SecurityCode { get; set; }

		string ProcurementCode { get; }

		string CardType { get; set; }

		string Address { get; set; }

		string PostalCode { get; set; }

		bool IsCreditCard { get; }

		bool IsAccountNumberEncrypted { get; }

		string GetAccountNumber(string decryptionKey);

		void Encrypt(string number);
	}
}
