/*
 * Pairs a company database's connection factory with one merchant, the unit handed to each
 * submission or settlement job.
 */
using ComBase.SedonaOffice;
using PaymentProcessing.Models.Processors;

namespace PaymentProcessing.AutoProcesses {
	public class AutoProcessInfo {
		public ISedonaConnectionFactory ConnectionFactory { get; }
		public MerchantInfo MerchantInfo { get; }

		public AutoProcessInfo(ISedonaConnectionFactory connectionFactory, MerchantInfo merchantInfo) {
			ConnectionFactory = connectionFactory;
			MerchantInfo = merchantInfo;
		}
	}
}
