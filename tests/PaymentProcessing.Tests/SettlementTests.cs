using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using ComBase.SedonaOffice;
using PaymentProcessing.AutoProcesses;
using PaymentProcessing.Data;
using PaymentProcessing.Data.Payments;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Utility;
using Xunit;

namespace PaymentProcessing.Tests {
	/// <summary>
	/// The settlement run as the service starts it (a TransactionSettlementProcessor over the company's
	/// connection factory, SettleTransactions for each merchant). Payments are made through the library
	/// with stored bank accounts, whose gateway settlements arrive after approval.
	/// </summary>
	public class SettlementTests {
		[Fact]
		public void ForteRunSettlesApprovedPaymentOnceAndRecordsTheRun() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				// The payment must exist before the first Run, because a run only settles
				// transactions the gateway already holds.
				var trans = client.MakePayment(AddBank(client), 25.00m, DetailType.UnappliedCash, null);

				var result = Run(db);
				// The second run over the same data checks that a settlement already applied is
				// neither applied nor logged again.
				var repeat = Run(db);

				Assert.False(result.HasProblems, result.ToString());
				Assert.False(repeat.HasProblems, repeat.ToString());
				Assert.Equal("SETTLED", db.Scalar("SELECT Trans_Status FROM AR_ACH WHERE ACH_Id = @p0", trans.Id));
				// A single log row proves the repeat run added no second settlement entry for the
				// same payment.
				Assert.Equal("S|Approved|Settled", db.Scalar("SELECT GROUP_CONCAT(CONCAT_WS('|', Process_Type, Existing_Status, New_Status)) FROM AR_ACH_Update_Log"));
				// Status + 0 turns the column into a number for GROUP_CONCAT, so "1,1" means two
				// reconciliation rows for this merchant, one per run, both marked successful.
				Assert.Equal("1,1", db.Scalar("SELECT GROUP_CONCAT(Status + 0 ORDER BY ReconcileId) FROM SEFT_Reconciliation WHERE MerchantId = @p0", db.MerchantId));
				// The second run's window starts where the first, successful one ended.
				Assert.Equal(1L, db.Scalar(@"SELECT COUNT(*) FROM SEFT_Reconciliation r JOIN SEFT_Reconciliation n ON n.ReconcileId = r.ReconcileId + 1
					WHERE n.TransactionStartTime = r.TransactionEndTime"));
			}
		}

		[Fact]
		public void FailedRunsCatchUpWithinMaximumRetrievalDays() {
			using (var db = Seed.StandardCompany()) {
				// A failed run (Status 0) from ten days ago makes the next run start its window
				// from that old point.
				db.Execute(@"INSERT INTO SEFT_Reconciliation (PaymentCompanyId, TransactionStartTime, TransactionEndTime, Status, MerchantId, OrganizationId)
					VALUES (@p0, NOW() - INTERVAL 10 DAY, NOW() - INTERVAL 9 DAY, 0, @p1, 'org_300001')", (int)ProcessorType.Forte, db.MerchantId);

				// With MaximumRetrievalDays 3 and HourlyIncrement 2, the expected window is 3 × 24
				// + 2 = 74 hours, which the assert below checks.
				Run(db, new ConfigOptions { TransactionTimeZone = TimeZoneInfo.Utc, MaximumRetrievalDays = 3, HourlyIncrement = 2 });

				// The window of a run after a failure is cut to MaximumRetrievalDays plus the
				// hourly increment, and the summary record keeps the cut window.
				Assert.Equal(74L, db.Scalar("SELECT TIMESTAMPDIFF(HOUR, TransactionStartTime, TransactionEndTime) FROM SEFT_Reconciliation WHERE ReconcileId = (SELECT MAX(ReconcileId) FROM SEFT_Reconciliation)"));
			}
		}

		[Fact]
		public void ForteIsAskedForTheWindowInTransactionTimeZone() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				var trans = client.MakePayment(AddBank(client), 26.00m, DetailType.UnappliedCash, null);
				// Utc.BaseUtcOffset is zero, so this zone sits at UTC−12, twelve hours behind the
				// UTC that Run uses by default.
				var behind = TimeZoneInfo.CreateCustomTimeZone("behind", TimeZoneInfo.Utc.BaseUtcOffset - TimeSpan.FromHours(12), "behind", "behind");

				Run(db, new ConfigOptions { TransactionTimeZone = behind });
				// The status is read between the two runs, so it shows what the run in the lagging
				// zone left behind.
				var status = db.Scalar("SELECT Trans_Status FROM AR_ACH WHERE ACH_Id = @p0", trans.Id);
				// The follow-up run uses UTC, and its window reaches the settlement.
				Run(db);

				// The gateway stamps its settlements in the server's time zone: twelve hours behind,
				// the window ends before the settlement.
				Assert.Equal("APPROVED", status);
				Assert.Equal("SETTLED", db.Scalar("SELECT Trans_Status FROM AR_ACH WHERE ACH_Id = @p0", trans.Id));
			}
		}

		[Fact]
		public void LateRejectionIsReversedAsZTransaction() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				var bank = AddBank(client);
				// Invoice 7001 must exist with its full net due so the invoice payment below can
				// be applied against it.
				db.Execute(@"INSERT INTO AR_Invoice (Invoice_Number, Customer_Id, Customer_Bill_Id, Invoice_Date, Amount, Net_Due, Branch_Id)
					SELECT 7001, c.Customer_Id, b.Customer_Bill_Id, CURDATE(), 40.14, 40.14, c.Branch_Id
					FROM AR_Customer c JOIN AR_Customer_Bill b ON b.Customer_Id = c.Customer_Id WHERE c.Customer_Number = @p0", Seed.Customer);
				var invoicePayment = client.MakePayment(bank, new List<IPaymentInvoice> { new InvoicePayment { InvoiceNumber = 7001, PaymentAmount = 40.14m } });
				// The asserts expect both payments to come back rejected after approval.
				var cashPayment = client.MakePayment(bank, 15.14m, DetailType.UnappliedCash, null);

				var result = Run(db);

				Assert.False(result.HasProblems, result.ToString());
				Assert.Equal("REJECTED|Z|REJECTED|Z", db.Scalar(@"SELECT GROUP_CONCAT(CONCAT_WS('|', Trans_Status, Second_Response_Type) ORDER BY ACH_Id SEPARATOR '|')
					FROM AR_ACH WHERE ACH_Id IN (@p0, @p1)", invoicePayment.Id, cashPayment.Id));
				// Both are posted as Z-transactions: a negative deposit check each, the invoice paid
				// again in full, and the unapplied cash charged back on a new invoice.
				Assert.Equal("-40.14,-15.14", db.Scalar(@"SELECT GROUP_CONCAT(c.Amount ORDER BY a.ACH_Id) FROM AR_ACH a
					JOIN AR_Deposit_Check c ON c.Deposit_Check_Id = a.ZDeposit_Check_Id WHERE a.ACH_Id IN (@p0, @p1)", invoicePayment.Id, cashPayment.Id));
				// The rejection reopens the whole invoice, so its net due is back at the original
				// 40.14.
				Assert.Equal(40.14m, db.Scalar("SELECT Net_Due FROM AR_Invoice WHERE Invoice_Number = 7001"));
				// This query skips the row with id 1 and the seeded invoice 7001, which leaves the
				// chargeback invoice the run created for the unapplied cash.
				Assert.Equal(15.14m, db.Scalar("SELECT Net_Due FROM AR_Invoice WHERE Invoice_Id > 1 AND Invoice_Number <> 7001"));
			}
		}

		[Fact]
		public void RefundSettlesAndRejectedRefundIsReversed() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				var bank = AddBank(client);
				// Account 4900 is the miscellaneous account the refunds post to.
				db.Execute("INSERT INTO GL_Account (Account_Code, Description) VALUES ('4900', 'Refunds')");
				// Credit memo 9001 holds 80.00, which both refunds draw on.
				db.Execute(@"INSERT INTO AR_Credit (Credit_Number, Customer_Id, Credit_Date, Amount, Branch_Id)
					SELECT 9001, Customer_Id, CURDATE(), 80.00, Branch_Id FROM AR_Customer WHERE Customer_Number = @p0", Seed.Customer);
				var creditId = Convert.ToInt32(db.Scalar("SELECT Credit_Id FROM AR_Credit WHERE Credit_Number = 9001"));
				// The second refund is told that 20.00 was refunded before, so after both postings
				// the memo has used 20.00 + 30.14 = 50.14.
				var settled = Refund(db, client, bank, creditId, 20.00m, 0m);
				var rejected = Refund(db, client, bank, creditId, 30.14m, 20.00m);

				var result = Run(db);

				Assert.False(result.HasProblems, result.ToString());
				Assert.Equal("SETTLED", db.Scalar("SELECT Trans_Status FROM AR_ACH WHERE ACH_Id = @p0", settled));
				// A rejected refund gives the credit memo its amount back and is not a Z-transaction.
				Assert.Equal("REJECTED|", db.Scalar("SELECT CONCAT_WS('|', Trans_Status, TRIM(Second_Response_Type)) FROM AR_ACH WHERE ACH_Id = @p0", rejected));
				// Only the rejected 30.14 is handed back, leaving the settled refund's 20.00 as
				// used.
				Assert.Equal(20.00m, db.Scalar("SELECT Used_Amount FROM AR_Credit WHERE Credit_Id = @p0", creditId));
			}
		}

		[Fact]
		public void ChargebackUnfundsAndWonDisputeResettles() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				var trans = client.MakePayment(AddBank(client), 50.00m, DetailType.UnappliedCash, null);
				// The gateway reference is read now because the dispute event below has to name
				// the gateway transaction.
				var reference = (string)db.Scalar("SELECT Trans_Reference FROM AR_ACH WHERE ACH_Id = @p0", trans.Id);
				// This first run settles the payment, and only then is a dispute raised against
				// it.
				Run(db);
				var dispute = Seed.GatewayEvent("{\"type\":\"dispute\",\"transaction_id\":\"" + reference + "\"}");
				// This run picks up the dispute and unfunds the payment. The status read just
				// after it is expected to be PREVIOUSLYFUNDED.
				var unfunded = Run(db);
				var status = db.Scalar("SELECT Trans_Status FROM AR_ACH WHERE ACH_Id = @p0", trans.Id);
				Seed.GatewayEvent("{\"type\":\"dispute_status\",\"dispute_id\":\"" + Regex.Match(dispute, "\"dispute_id\":\\s*\"([^\"]+)\"").Groups[1].Value + "\",\"status\":\"won\"}");

				var result = Run(db);

				Assert.False(unfunded.HasProblems, unfunded.ToString());
				Assert.False(result.HasProblems, result.ToString());
				Assert.Equal("PREVIOUSLYFUNDED", status);
				// The resettlement is a new, posted unapplied-cash record linked to the original, and
				// its deposit check carries the dispute's outcome.
				var resettled = db.Scalar("SELECT ACH_Id FROM AR_ACH WHERE Previous_ACH_Id = @p0 AND Type_UAIM = 'U' AND Trans_Status = 'SETTLED' AND Posted = 'Y'", trans.Id);
				Assert.NotNull(resettled);
				// After a won dispute, the original row is settled again and its reference points
				// to the new record as "SEE ACH ID:<id>".
				Assert.Equal("SETTLED|SEE ACH ID:" + resettled, db.Scalar("SELECT CONCAT_WS('|', Trans_Status, Trans_Reference) FROM AR_ACH WHERE ACH_Id = @p0", trans.Id));
				Assert.StartsWith("Won Chargeback ", (string)db.Scalar("SELECT Memo FROM AR_Deposit_Check WHERE ACH_Id = @p0", resettled));
			}
		}

		[Fact]
		public void InappropriateSettlementIsReportedAndAppliedLater() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				var trans = client.MakePayment(AddBank(client), 45.00m, DetailType.UnappliedCash, null);
				// Setting a status that a settlement does not fit makes the run report the
				// settlement as a problem rather than apply it.
				db.Execute("UPDATE AR_ACH SET Trans_Status = 'ORPHANED' WHERE ACH_Id = @p0", trans.Id);

				var ignored = Run(db);
				// The log count is read before the status is restored, so it shows that the
				// rejected settlement left no log row.
				var logged = db.Scalar("SELECT COUNT(*) FROM AR_ACH_Update_Log");
				db.Execute("UPDATE AR_ACH SET Trans_Status = 'APPROVED' WHERE ACH_Id = @p0", trans.Id);
				// The second run still finds the same settlement and applies it now that the row
				// is APPROVED.
				var result = Run(db);

				Assert.True(ignored.IncludesProblem(ProcessProblem.GeneralFailure), ignored.ToString());
				Assert.Equal(0L, logged);
				Assert.False(result.HasProblems, result.ToString());
				Assert.Equal("SETTLED", db.Scalar("SELECT Trans_Status FROM AR_ACH WHERE ACH_Id = @p0", trans.Id));
			}
		}

		[Fact]
		public void FundingMovesSettledPaymentIntoFundingBatch() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				var trans = client.MakePayment(AddBank(client), 60.00m, DetailType.UnappliedCash, null);
				// With funding enabled, a run that settles a payment also brings it into a funding
				// batch.
				db.Execute("UPDATE SEFT_Merchant_Setup SET Funding_Enabled = 'Y'");

				var result = Run(db);
				// The batch's funding status is forced back to pending, so the repeat run has to
				// bring the gateway's status to the batch again.
				db.Execute("UPDATE AR_ACH_Batch SET Funding_Status = 'pending' WHERE Funding_Id <> ''");
				var repeat = Run(db);

				// The repeat posts nothing again, and brings the funding's status to its batch.
				Assert.False(result.HasProblems, result.ToString());
				Assert.False(repeat.HasProblems, repeat.ToString());
				// One settlement row (S) and one funding row (F) across both runs shows that the
				// repeat posted nothing twice.
				Assert.Equal("S,F", db.Scalar("SELECT GROUP_CONCAT(Process_Type ORDER BY ACH_Update_Log_Id) FROM AR_ACH_Update_Log"));
				Assert.Equal("fnd_loc_" + db.MerchantId + "_" + DateTime.Today.ToString("yyyyMMdd") + "|completed|60.00", db.Scalar(@"SELECT CONCAT_WS('|', b.Funding_Id, b.Funding_Status, d.Tape_Total)
					FROM AR_Deposit_Check c JOIN AR_ACH_Batch b ON b.Deposit_Batch_Id = c.Deposit_Batch_Id JOIN AR_Deposit_Batch d ON d.Deposit_Batch_Id = c.Deposit_Batch_Id
					WHERE c.ACH_Id = @p0", trans.Id));
			}
		}

		[Fact]
		public void FundingTakesInCardPaymentThatSettledAtApproval() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				// A card payment, unlike the bank payments, is expected to be settled already at
				// approval. This test shows that funding still takes it in.
				var card = client.AddCreditCard(Seed.Customer, "Pat Payer", "4111111111111111", "12", "2030", "123", "1 Main St", "62701");
				var trans = client.MakePayment(card, 42.00m, DetailType.UnappliedCash, null);
				db.Execute("UPDATE SEFT_Merchant_Setup SET Funding_Enabled = 'Y'");

				var result = Run(db);

				Assert.False(result.HasProblems, result.ToString());
				Assert.Equal("S,F", db.Scalar("SELECT GROUP_CONCAT(Process_Type ORDER BY ACH_Update_Log_Id) FROM AR_ACH_Update_Log"));
				// The b.Funding_Id <> '' condition makes sure the deposit check sits in a funding
				// batch rather than only in its settlement batch.
				Assert.Equal(42.00m, db.Scalar(@"SELECT d.Tape_Total FROM AR_Deposit_Check c JOIN AR_ACH_Batch b ON b.Deposit_Batch_Id = c.Deposit_Batch_Id
					JOIN AR_Deposit_Batch d ON d.Deposit_Batch_Id = c.Deposit_Batch_Id WHERE c.ACH_Id = @p0 AND b.Funding_Id <> ''", trans.Id));
			}
		}

		[Fact]
		public void IntegraPayRunAppliesAndAcknowledgesStatusChanges() {
			using (var db = Seed.StandardCompany()) {
				// The returned business id is the IntegraPay merchant id, which Run uses in place
				// of the Forte merchant.
				var business = Seed.AddIntegraPayBranch(db);
				var client = new PaymentClient(db.ConnectionString, "tester");
				// The literal "C200" is the same value as Seed.IntegraPayCustomer, the customer of
				// the EAST branch.
				var bank = AddBank(client, "C200");
				var cleared = client.MakePayment(bank, 70.00m, DetailType.UnappliedCash, null);
				// The asserts expect this payment to come back rejected while the 70.00 payment
				// clears.
				var rejected = client.MakePayment(bank, 70.14m, DetailType.UnappliedCash, null);

				var result = Run(db, merchantId: business);

				Assert.False(result.HasProblems, result.ToString());
				Assert.Equal("SETTLED", db.Scalar("SELECT Trans_Status FROM AR_ACH WHERE ACH_Id = @p0", cleared.Id));
				Assert.Equal("REJECTED|Z", db.Scalar("SELECT CONCAT_WS('|', Trans_Status, Second_Response_Type) FROM AR_ACH WHERE ACH_Id = @p0", rejected.Id));
				// The rejected payment is expected to point at a Z deposit check whose id is not
				// 1.
				Assert.NotEqual(1, db.Scalar("SELECT ZDeposit_Check_Id FROM AR_ACH WHERE ACH_Id = @p0", rejected.Id));
				// The reconciliation record is filed under the IntegraPay company type and the
				// business id, not the Forte merchant.
				Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM SEFT_Reconciliation WHERE PaymentCompanyId = @p0 AND MerchantId = @p1 AND Status = 1", (int)ProcessorType.IntegraPay, business));
				using (var web = new WebClient()) {
					Assert.Equal("[]", web.DownloadString(Seed.Gateway + "integrapay/businesses/" + business + "/transactions/new"));
				}
			}
		}

		[Fact]
		public void ManualResettlementSettlesChosenTransactions() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				var bank = AddBank(client);
				var chosen = client.MakePayment(bank, 35.00m, DetailType.UnappliedCash, null);
				var other = client.MakePayment(bank, 36.00m, DetailType.UnappliedCash, null);
				var merchant = new MerchantHandler(db.ConnectionString).Fetch(db.MerchantId);
				// Only the chosen payment is handed to the manual overload, so the other payment
				// must stay approved.
				var transactions = new List<AchTransaction> { new ACHTransactionHandler(db.ConnectionString).GetTransaction(chosen.Id) };

				// This overload takes the transactions and a user name in place of ConfigOptions.
				// The asserts expect it to write no reconciliation record.
				var result = new TransactionSettlementProcessor(Factory(db)).SettleTransactions(merchant, transactions, "clerk");

				Assert.False(result.HasProblems, result.ToString());
				Assert.Equal("SETTLED|APPROVED", db.Scalar("SELECT GROUP_CONCAT(Trans_Status ORDER BY ACH_Id SEPARATOR '|') FROM AR_ACH WHERE ACH_Id IN (@p0, @p1)", chosen.Id, other.Id));
				Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM AR_ACH_Update_Log"));
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM SEFT_Reconciliation"));
			}
		}

		[Fact]
		public void SettlementOfUnknownTransactionIsReportedAndChangesNothing() {
			using (var db = Seed.StandardCompany()) {
				using (var web = new WebClient()) {
					web.Headers[HttpRequestHeader.ContentType] = "application/json";
					web.UploadString(Seed.Gateway + "forte/organizations/org_300001/locations/loc_" + db.MerchantId + "/transactions",
						"{\"action\":\"sale\",\"authorization_amount\":12.00,\"echeck\":{\"account_holder\":\"Walk In\",\"account_number\":\"000555\",\"routing_number\":\"021000021\"}}");
				}

				var result = Run(db);

				// The run reports the unmatched settlement as not found and adds no log or payment
				// row. Its reconciliation record stays at Status 0.
				Assert.True(result.IncludesProblem(ProcessProblem.GeneralTransactionNotFound), result.ToString());
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM AR_ACH_Update_Log"));
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM AR_ACH WHERE ACH_Id > 1"));
				Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM SEFT_Reconciliation WHERE Status = 0"));
			}
		}

		[Fact]
		public void ReconciliationRecordsAreKeptThroughDataService() {
			using (var db = Seed.StandardCompany()) {
				var service = new Data.PaymentCompanies.DataService(Factory(db));
				// Read before any record exists, so null is expected for a database with no
				// reconciliation rows.
				var none = service.GetLastReconTime();
				var start = DateTime.Today.AddHours(8);

				var id = service.CreateReconRecord((int)ProcessorType.Forte, start, start.AddHours(2), start.AddHours(3));
				// The end time given at creation (start + 2h) is expected to survive this call,
				// which records start + 4h as ReconcileStartedOn.
				service.UpdateReconStartTime(id, null, start.AddHours(4));
				// The time passed here (start + 5h) is what GetLastReconTime returns afterwards.
				// The true flag is stored as Status 1 and "done" as Reason.
				service.UpdateReconStatus(id, start.AddHours(5), true, "done");

				Assert.Null(none);
				Assert.Equal(start.AddHours(5), service.GetLastReconTime());
				Assert.Equal($"{start.AddHours(2):yyyy-MM-dd HH:mm:ss}|{start.AddHours(4):yyyy-MM-dd HH:mm:ss}|1|done", db.Scalar(@"SELECT CONCAT_WS('|', TransactionEndTime,
					ReconcileStartedOn, Status + 0, Reason) FROM SEFT_Reconciliation WHERE ReconcileId = @p0", id));
			}
		}

		[Fact]
		public void PurgesDropYearOldRowsButKeepEachMerchantsLatestReconciliation() {
			using (var db = Seed.StandardCompany()) {
				// Merchant A has an 800-day-old row and a 2-day-old row. Merchant B's only row is
				// 800 days old and must survive as its latest.
				db.Execute(@"INSERT INTO SEFT_Reconciliation (PaymentCompanyId, TransactionStartTime, TransactionEndTime, Status, MerchantId, Reason) VALUES
					(1, NOW() - INTERVAL 800 DAY, NOW() - INTERVAL 799 DAY, 1, 'A', 'old'), (1, NOW() - INTERVAL 2 DAY, NOW() - INTERVAL 1 DAY, 1, 'A', 'new'),
					(1, NOW() - INTERVAL 800 DAY, NOW() - INTERVAL 799 DAY, 1, 'B', 'latest')");
				// A 400-day-old log row is past a year and is purged, while the 1-day-old row
				// stays.
				db.Execute(@"INSERT INTO AR_ACH_Update_Log (Trans_Reference, Trans_Update_Id, Process_Date) VALUES
					('trn_1', 'stl_old', NOW() - INTERVAL 400 DAY), ('trn_1', 'stl_new', NOW() - INTERVAL 1 DAY)");
				var service = new DataServices.AutoProcessesDataService(Factory(db));

				service.DeleteOldReconciliations();
				service.DeleteOldAchUpdateLog();

				Assert.Equal("new,latest", db.Scalar("SELECT GROUP_CONCAT(Reason ORDER BY ReconcileId) FROM SEFT_Reconciliation"));
				Assert.Equal("stl_new", db.Scalar("SELECT GROUP_CONCAT(Trans_Update_Id) FROM AR_ACH_Update_Log"));
			}
		}

		/// <summary>
		/// A checking account with fixed numbers, stored for the given customer, which defaults to
		/// C100.
		/// </summary>
		private static BankPaymentInfo AddBank(PaymentClient client, string customer = Seed.Customer) {
			return client.AddBank(customer, "Pat Payer", "000123456789", "021000021", BankAccountType.Checking);
		}

		/// <summary>A refund of the customer's credit memo to the bank account, made and posted as the desktop program does.</summary>
		private static int Refund(CompanyDatabase db, PaymentClient client, BankPaymentInfo bank, int creditId, decimal amount, decimal refundedBefore) {
			// A credit transaction against miscellaneous account 4900 is the refund leaving the
			// company to the bank account.
			var trans = client.MakePayment(new Transaction { PaymentInfo = bank, CustomerNumber = Seed.Customer, IsCredit = true,
				TypeUIAM = DetailType.Miscellaneous, MiscellaneousAccount = "4900", Amount = amount, Description = "Refund" });
			var ach = new ACHTransactionHandler(db.ConnectionString).GetTransaction(trans.Id);
			// DoPosting is expected to return an empty string; any other text fails the test at
			// this point.
			Assert.Equal("", new PostRefunds("tester", db.ConnectionString, DateTime.Today).DoPosting(Seed.Customer, creditId, "9001", amount, refundedBefore, "4900", ach));
			return trans.Id;
		}

		/// <summary>The company's connection factory as the service makes it from the master database's list.</summary>
		private static ISedonaConnectionFactory Factory(CompanyDatabase db) {
			// Builds a factory on localhost with the test database's name and company number 1.
			return new SedonaConnectionFactory(1, "Test company", "localhost", db.Name, "localhost");
		}

		/// <summary>
		/// Without options, a run uses UTC for its transaction window. Without a merchant id, it
		/// uses the seeded Forte merchant.
		/// </summary>
		private static ProcessResult Run(CompanyDatabase db, ConfigOptions options = null, string merchantId = null) {
			var merchant = new MerchantHandler(db.ConnectionString).Fetch(merchantId ?? db.MerchantId);
			return new TransactionSettlementProcessor(Factory(db)).SettleTransactions(merchant, options ?? new ConfigOptions { TransactionTimeZone = TimeZoneInfo.Utc });
		}
	}
}
