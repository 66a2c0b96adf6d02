namespace PaymentProcessing.Processors {
	public interface IPaymentProcessor {
		/// <summary>
		/// Looks a transaction up at the processor by its id; the trace number narrows the search where
		/// the processor keeps one.
		/// </summary>
		TransactionResult SearchTransactionsById(string id, string traceNumber = null);
	}
}
