/*
 * Links customers to the merchant's processor, one at a time. For processors that support
 * customers, it takes the next customer the billing handler reports as unlinked for the merchant
 * and token scope. It creates that customer at the processor with the primary billing address,
 * stores the returned token under the scope, and links each of the customer's stored payment
 * tokens to it. The loop stops when no customer is returned or at the first failure, which is
 * logged and emailed.
 */
using ComBase.Data;
using ComBase.SedonaOffice;
using PaymentProcessing.Data.Payments;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;
using PaymentProcessing.Utility.Logging;
using System;
using PaymentProcessing.Models.Processors;

namespace PaymentProcessing.AutoProcesses {
	internal class CustomerLinkingProcessor {
		private readonly ISedonaConnectionFactory _db;

		public CustomerLinkingProcessor(ISedonaConnectionFactory db) {
			_db = db;
		}

		public void Run(MerchantInfo merchantInfo) {
			try {
				ServiceLogHelper.Add(_db, "Running Customer/paymethod linking process......", false);

				var merchantHandler = new Data.Processors.MerchantHandler(_db.ConnectionString);
				var processor = Data.Processors.MerchantHandler.CreateProcessor(merchantInfo, _db.ConnectionString);

				if (processor.SupportsCustomer) {
					var customerBillingHandler = new CustomerBillingHandler(_db.ConnectionString, null);

					string customerCode = null;

					// Loops until no unlinked customer remains; a customer that fails to tokenize
					// would be returned again, so its failure ends the run.
					do {
						customerCode = customerBillingHandler.GetUnlinkedCustomer(processor.ProcessorInfo.MerchantId, processor.CustomerTokenScope);
						if (customerCode == null) {
							break;
						}

						IBillingAddress address = customerBillingHandler.GetPrimaryBilling(customerCode);
						TokenizeResult customerResult = processor.CreateCustomer(customerCode, address);

						string paymethodToken = customerResult.Paymethod_Token;
						if (customerResult.IsSuccess) {
							customerBillingHandler.SetCustomerToken(customerCode, processor.CustomerTokenScope, paymethodToken);

							var paymentTokens = customerBillingHandler.GetPaymentTokens(customerCode, processor.CustomerTokenScope);

							foreach (string paymentToken in paymentTokens) {
								// A link failure throws out of the loop as well, so the run stops
								// after that customer's token has already been stored.
								processor.LinkCustomerAccount(paymethodToken, paymentToken);
							}
						} else {
							// Throwing leaves the loop through the catch below. That catch logs
							// only a generic flagged message, and the processor's message reaches
							// the error email through the exception.
							throw new SedonaEftException(customerResult.Message);
						}
					} while (customerCode != null);
				}
			} catch (Exception ex) {
				string sMessage = "Unexpected error in CustomerLinkingProcessor Run() method. ";
				ServiceLogHelper.Add(_db, sMessage, true);
				SedonaEftExceptions.TryEmailError(ex);
			} finally {
				ServiceLogHelper.Add(_db, "Running Customer/paymethod linking process.....DONE.", false);
			}
		}
	}
}
