/*
 * Pulls card updates for one merchant from its payment processor and writes them to the stored
 * cards, at most once a day. A run happens only when the processor supports the card update
 * service and the merchant's last run date is before today. The updates requested span from that
 * date through today. Any exception is logged and emailed, and the finish message is always
 * logged.
 */
using ComBase.Data;
using ComBase.SedonaOffice;
using PaymentProcessing.Data.Payments;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;
using PaymentProcessing.Utility.Logging;
using System;

namespace PaymentProcessing.AutoProcesses {
	public class CardUpdateProcessor {
		private readonly ISedonaConnectionFactory _db;

		public CardUpdateProcessor(ISedonaConnectionFactory db) {
			_db = db;
		}
		public void Run(MerchantInfo merchantInfo) {
			try {
				ServiceLogHelper.Add(_db, "Running Card Update services process...START.", false);

				var merchantHandler = new MerchantHandler(_db.ConnectionString);
				var creditCardHandler = new CreditCardHandler(_db.ConnectionString, null);
				var processor = MerchantHandler.CreateProcessor(merchantInfo, _db.ConnectionString);

				if (processor.SupportsCardUpdateService && merchantInfo.UpdateServiceLastRun < DateTime.Today) {
					var updatedCards = processor.GetUpdatedCards(merchantInfo.UpdateServiceLastRun, DateTime.Today);

					// If a card update throws partway through, the last run date is not advanced,
					// so the next run requests the same range again.
					foreach (var updatedCard in updatedCards) {
						creditCardHandler.Update(updatedCard);
					}

					// Stamped with today's date, where this run's updates end, so the next run starts
					// there and a second run on the same day is skipped.
					merchantInfo.UpdateServiceLastRun = DateTime.Today;
					merchantHandler.Update(merchantInfo);
				}
			} catch (Exception ex) {
				string sMessage = $"Unexpected error in CardUpdateProcess Run() method.";
				ServiceLogHelper.Add(_db, sMessage, ex);
				SedonaEftExceptions.TryEmailError(ex);
			} finally {
				ServiceLogHelper.Add(_db, "Running Card Update services process...FINISH.", false);
			}
		}
	}
}
