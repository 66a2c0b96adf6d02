using System.Threading.Tasks;

namespace PaymentProcessing.Processors {
	/// <summary>
	/// Submits transactions to a merchant's gateway without blocking, many at a time. A failure to
	/// reach the gateway is thrown, so the caller can leave the transaction orphaned.
	/// </summary>
	public class AsynchronousProcessor {
		private readonly PaymentProcessor _processor;

		internal AsynchronousProcessor(PaymentProcessor processor) {
			_processor = processor;
		}

		public ProcessorInfo ProcessorInfo => _processor.ProcessorInfo;

		public Task<TransactionResult> ProcessTransactionAsync(IProcessorTransaction transaction) {
			return _processor.SubmitAsync(transaction);
		}
	}
}
