/*
 * Declares only settable properties and no methods, so every value can be read and written through
 * this contract.
 */
namespace PaymentProcessing.Processors {
	/// <summary>
	/// Card and billing data of a transaction as entered by the user.
	/// </summary>
	public interface ITransactionInfo {
		string CardName { get; set; }

		string CardType { get; set; }

		string CardNumber { get; set; }

		string CardSecurityCode { get; set; }

		string CardExpirationMonth { get; set; }

		string CardExpirationYear { get; set; }

		/// <summary>
		/// Nullable, so a transaction can carry no sales tax amount, as distinct from zero.
		/// </summary>
		decimal? SalesTaxAmount { get; set; }

		string FirstName { get; set; }

		string LastName { get; set; }

		string BillingStreetAddress { get; set; }

		string BillingZipCode { get; set; }

		string BillingCountry { get; set; }

		/// <summary>
		/// Our id in number form; IProcessorTransaction.ReferenceId carries the ACH id as text.
		/// </summary>
		int AchId { get; set; }

		string SwipeData { get; set; }

		bool ShouldVerifyAddress { get; set; }

		bool ShouldCreditCustomer { get; set; }

		bool IsAccountNumberEncrypted { get; set; }
	}
}
