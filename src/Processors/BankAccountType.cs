/*
 * Bank account kinds; the Forte echeck sends Savings as savings, everything else as checking.
 */
namespace PaymentProcessing.Processors {
	public enum BankAccountType {
		Unknown,
		Checking,
		Savings,
		AnyType
	}
}
