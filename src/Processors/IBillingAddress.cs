/*
 * Declares the name and country of a billing address, all settable.
 */
namespace PaymentProcessing.Processors {
	public interface IBillingAddress {
		string FirstName { get; set; }

		string LastName { get; set; }

		string Country { get; set; }
	}
}
