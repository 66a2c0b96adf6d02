namespace PaymentProcessing.Processors {
	/// <summary>
	/// Marks payment information kept for a customer (cards and bank accounts on file).
	/// </summary>
	public interface ICustomerPaymentInfo {
	}
}
