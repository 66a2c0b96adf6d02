namespace PaymentProcessing.Processors {
	/// <summary>
	/// A settlement row of AR_ACH_Settlement, as SettlementHandler lists it.
	/// </summary>
	public class Settlement {
	}
}
