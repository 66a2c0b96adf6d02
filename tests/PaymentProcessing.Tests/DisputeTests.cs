/*
 * These tests drive the dispute handler against a seeded company database and a simulated card
 * gateway. PayAndDispute makes a card payment and posts a dispute event for its trace number.
 * UpdateCache then copies the gateway's disputes into the local tables, and every Get call reads
 * from those tables. A later status or document change reaches a read only after UpdateCache,
 * UpdateDocumentCache or GetDetails pulls it in. Each test disposes its database and handler
 * through nested using blocks.
 */
using System;
using System.IO;
using System.Linq;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using Xunit;

namespace PaymentProcessing.Tests {
	/// <summary>
	/// Chargeback disputes of card payments, cached from the merchant's gateway, and their documents.
	/// </summary>
	public class DisputeTests {
		[Fact]
		public void ChargebackIsCachedFromTheGatewayAndListed() {
			using (var db = Seed.StandardCompany())
			using (var handler = new DisputeHandler(db.ConnectionString, "clerk")) {
				// The returned ACH id and the trace number are what the cached dispute must later
				// report as its AchId and TraceNumber.
				var achId = PayAndDispute(db, 25m, out var trace);

				// This window runs from twenty days ago to yesterday, so it leaves out today's
				// dispute and the cache stays empty. The call with no range that follows does pick
				// the dispute up.
				handler.UpdateCache(db.MerchantId, DateTime.Today.AddDays(-20), DateTime.Today.AddDays(-1));
				Assert.Empty(handler.GetDisputes(db.MerchantId));
				handler.UpdateCache(db.MerchantId);
				// A new chargeback is cached as DocumentsNeeded, with the paid amount of 25 and a
				// due date ten days from today.
				var dispute = handler.GetDisputes(db.MerchantId, DisputeStatus.DocumentsNeeded).Single();
				Assert.Equal(new object[] { achId, Seed.Customer, trace, 25m, DateTime.Today.AddDays(10) },
					new object[] { dispute.AchId, dispute.CustomerNumber, dispute.TraceNumber, dispute.Amount, dispute.DueDate });
				Assert.Empty(handler.GetDisputes(db.MerchantId, DisputeStatus.Won));

				// Doubled braces are literal braces in the interpolated JSON. The event changes
				// the status at the gateway only, and the next UpdateCache brings the change into
				// the cache.
				Seed.GatewayEvent($"{{\"type\":\"dispute_status\",\"dispute_id\":\"{dispute.DisputeToken}\",\"status\":\"won\"}}");
				// The DateRange overload with a single day, today, is enough to pick up today's
				// status change.
				handler.UpdateCache(db.MerchantId, new DateRange(DateTime.Today, DateTime.Today));
				// The won status is visible from the customer, transaction and merchant lookups,
				// and StatusText turns it into "Won".
				Assert.Equal(DisputeStatus.Won, handler.GetCustomerDisputes(Seed.Customer).Single().Status);
				Assert.Equal(dispute.DisputeToken, handler.GetTransactionDisputes(achId).Single().DisputeToken);
				Assert.Equal("Won", DisputeHandler.StatusText(handler.GetDisputes(db.MerchantId).Single().Status));
				Assert.Empty(handler.GetTestDisputes());
			}
		}

		[Fact]
		public void DetailsFromTheGatewayRefreshAnOlderCachedDispute() {
			using (var db = Seed.StandardCompany())
			using (var handler = new DisputeHandler(db.ConnectionString, "clerk")) {
				PayAndDispute(db, 30m, out _);
				handler.UpdateCache(db.MerchantId);
				// Backdates the cached row by an hour so that the reviewing event posted next is
				// newer than the cache.
				db.Execute("UPDATE AR_ACH_Dispute SET Last_Updated = Last_Updated - INTERVAL 1 HOUR");
				var cached = handler.GetDisputes(db.MerchantId).Single();
				Seed.GatewayEvent($"{{\"type\":\"dispute_status\",\"dispute_id\":\"{cached.DisputeToken}\",\"status\":\"reviewing\"}}");

				// GetDetails is expected to update the status in three places: the returned
				// detail, the passed cache item and the stored row.
				var detail = handler.GetDetails(cached);

				Assert.Equal(DisputeStatus.Reviewing, detail.Status);
				Assert.Equal(DisputeStatus.Reviewing, cached.Status);
				Assert.Equal(DisputeStatus.Reviewing, handler.GetDisputes(db.MerchantId).Single().Status);
			}
		}

		[Fact]
		public void DocumentsAreUploadedToTheGatewayAndCached() {
			using (var db = Seed.StandardCompany())
			using (var handler = new DisputeHandler(db.ConnectionString, "clerk")) {
				PayAndDispute(db, 40m, out _);
				handler.UpdateCache(db.MerchantId);
				var dispute = handler.GetDisputes(db.MerchantId).Single();
				// The temporary file names carry the database name, which keeps the files of
				// concurrent test databases apart. The finally block deletes them.
				var receipt = Path.Combine(Path.GetTempPath(), db.Name + "-receipt.pdf");
				var letter = Path.Combine(Path.GetTempPath(), db.Name + "-letter.txt");
				File.WriteAllText(receipt, "signed receipt");
				File.WriteAllText(letter, "letter to the issuer");
				try {
					// With this overload the upload is recorded under the handler's own user
					// ("clerk"). The Document overload keeps the UserCode it carries ("manager").
					handler.DocumentAdd(dispute, "Signed receipt", receipt);
					handler.DocumentAdd(dispute, new Document { Description = "Letter", File = letter, UserCode = "manager" });
					// Documents come back in upload order, with the full local path and today's
					// date.
					Assert.Equal(new[] { $"Signed receipt|{receipt}|clerk|{DateTime.Today}", $"Letter|{letter}|manager|{DateTime.Today}" },
						handler.GetDocuments(dispute.DisputeToken).Select(d => $"{d.Description}|{d.File}|{d.UserCode}|{d.UploadDate}"));

					// After the local document rows are wiped, UpdateDocumentCache rebuilds them
					// from the gateway. The rebuilt File holds only the file name, not the path,
					// which is why this comparison differs from the one above.
					db.Execute("DELETE FROM AR_ACH_Document");
					handler.UpdateDocumentCache(db.MerchantId, DateTime.Today, DateTime.Today);
					Assert.Equal(new[] { "Signed receipt|" + Path.GetFileName(receipt) + "|clerk", "Letter|" + Path.GetFileName(letter) + "|manager" },
						handler.GetDocuments(dispute.DisputeToken).Select(d => $"{d.Description}|{d.File}|{d.UserCode}"));
				} finally {
					File.Delete(receipt);
					File.Delete(letter);
				}
			}
		}

		[Fact]
		public void GatewayWithoutDisputesLeavesTheCacheAloneAndRefusesUploads() {
			using (var db = Seed.StandardCompany())
			using (var handler = new DisputeHandler(db.ConnectionString, "clerk")) {
				// The "ip" prefix gives a merchant id that cannot clash with the seeded one, and
				// the setup row ties it to a different gateway provider.
				var merchantId = "ip" + db.MerchantId;
				db.Execute(@"INSERT INTO SEFT_Merchant_Setup (Provider_API, Merchant_Id, Merchant_Name, API_Login, API_Password, Branch_Code)
					VALUES ('INTEGRAPAY', @p0, 'IntegraPay test business', @p0, 'secure-key', 'MAIN')", merchantId);

				// With this provider, both cache updates return without error and add nothing.
				// Uploading a document throws NotImplementedException.
				handler.UpdateCache(merchantId);
				handler.UpdateDocumentCache(merchantId, DateTime.Today, DateTime.Today);
				Assert.Throws<NotImplementedException>(() => handler.DocumentAdd(new DisputeCacheItem { MerchantId = merchantId, DisputeToken = "dsp_1" },
					new Document { Description = "Receipt", File = "receipt.pdf" }));
				// The counts show that the dispute table still holds a single row and that no
				// document rows were written.
				Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM AR_ACH_Dispute"));
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM AR_ACH_Document"));
			}
		}

		/// <summary>
		/// Pays by card through PaymentClient, then the card holder disputes the charge at the gateway.
		/// </summary>
		private static int PayAndDispute(CompanyDatabase db, decimal amount, out string trace) {
			// The card is stored for the seeded customer, and the payment is made as unapplied
			// cash with no invoice.
			var client = new PaymentClient(db.ConnectionString, "clerk");
			var card = client.AddCreditCard(Seed.Customer, "Pat Payer", "4111111111111111", "12", "2030", "123", "1 Main St", "62701");
			var payment = client.MakePayment(card, amount, DetailType.UnappliedCash, null);
			// The trace number is read straight from AR_ACH, because the gateway event names the
			// transaction by it.
			trace = (string)db.Scalar("SELECT Trace_Number FROM AR_ACH WHERE ACH_Id = @p0", payment.Id);
			Seed.GatewayEvent($"{{\"type\":\"dispute\",\"transaction_id\":\"{trace}\"}}");
			return payment.Id;
		}
	}
}
