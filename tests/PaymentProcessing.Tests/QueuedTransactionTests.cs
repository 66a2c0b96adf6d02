/*
 * Builds queued READY AR_ACH records and drives them through TransactionController and the
 * service's automatic processes against a seeded company. QueueCard and QueueBank store a payment
 * method through PaymentClient, then Queue inserts an invoice and writes the record and its
 * invoice link through ACHTransactionHandler. Records are re-read with Handler(db).GetTransaction
 * before each controller call, and results are read back with Row and Invoice. Service runs need
 * the master database from Master, through which AsyncAutoProcess.GetSettlementInfo finds the
 * company and its merchants.
 */
using System;
using System.Linq;
using ComBase.SedonaOffice;
using PaymentProcessing.AutoProcesses;
using PaymentProcessing.Controllers;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using PaymentProcessing.Utility;
using Xunit;

namespace PaymentProcessing.Tests {
	/// <summary>
	/// Queued (READY) transactions: submitted and voided through TransactionController as the desktop
	/// program does, and the service's submission, orphan, voided-transaction and funding runs, made
	/// as the service makes them.
	/// </summary>
	public class QueuedTransactionTests {
		/// <summary>
		/// Written as each record's UserCode and expected in service log messages such as "voided
		/// by TESTER".
		/// </summary>
		private const string User = "TESTER";

		[Fact]
		public void SubmitTransactionApprovesAndPostsQueuedCardAndBankPayments() {
			using (var db = Seed.StandardCompany()) {
				var card = QueueCard(db, 5001, 100m);
				var bank = QueueBank(db, 5002, 50m);
				var controller = new TransactionController(db.ConnectionString, User);

				Assert.False(controller.SubmitTransaction(Handler(db).GetTransaction(card)).HasProblems);
				Assert.False(controller.SubmitTransaction(Handler(db).GetTransaction(bank)).HasProblems);

				// The stand-in settles cards as it approves them; a bank payment stays approved and
				// its invoice keeps the pending flag until it settles.
				Assert.Equal("SETTLED|Y|A01", Row(db, card, "Trans_Status, Posted, Response_Code"));
				Assert.Equal("APPROVED|Y|A01", Row(db, bank, "Trans_Status, Posted, Response_Code"));
				// The bank payment gets its gateway reference even though it is only approved.
				Assert.StartsWith("trn_", (string)db.Scalar("SELECT Trans_Reference FROM AR_ACH WHERE ACH_Id = @p0", bank));
				Assert.Equal("0.00|N", Invoice(db, 5001));
				Assert.Equal("0.00|Y", Invoice(db, 5002));
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM LockTable"));
				// Each approved submission writes one Edit_Log entry for the customer, so two are
				// expected.
				Assert.Equal(2L, db.Scalar("SELECT COUNT(*) FROM Edit_Log WHERE KeyData = @p0 AND Comments LIKE 'Approved%'", Seed.Customer));
			}
		}

		[Fact]
		public void SubmitTransactionRecordsDeclineAndRefusesRecordsItCannotTake() {
			using (var db = Seed.StandardCompany()) {
				// The test expects 25.13 to be declined.
				var declined = QueueCard(db, 5001, 25.13m);
				var locked = QueueCard(db, 5002, 30m);
				// The record is locked under another user, "OTHER", so this controller cannot take
				// it.
				Handler(db).LockAchRecord(locked, "OTHER");
				var controller = new TransactionController(db.ConnectionString, User);

				Assert.False(controller.SubmitTransaction(Handler(db).GetTransaction(declined)).HasProblems);
				Assert.Equal("REJECTED|N|D|U02", Row(db, declined, "Trans_Status, Posted, Response_Type, Response_Code"));
				Assert.Equal("25.13|N", Invoice(db, 5001));

				// Resubmitting the REJECTED record is refused with
				// SubmitTransactionNonReadyStatus, and voiding it with
				// VoidTransactionFailedStatus. Neither changes its status or Voided flag.
				Assert.Equal(ProcessProblem.SubmitTransactionNonReadyStatus, controller.SubmitTransaction(Handler(db).GetTransaction(declined)).Problems[0].Problem);
				Assert.Equal(ProcessProblem.VoidTransactionFailedStatus, controller.VoidTransaction(Handler(db).GetTransaction(declined)).Problems[0].Problem);
				Assert.Equal("REJECTED|N", Row(db, declined, "Trans_Status, Voided"));

				// The lock held by "OTHER" makes submission fail with
				// GeneralLockAcquisitionFailed, leaving the record READY and unsubmitted.
				Assert.Equal(ProcessProblem.GeneralLockAcquisitionFailed, controller.SubmitTransaction(Handler(db).GetTransaction(locked)).Problems[0].Problem);
				Assert.Equal("READY|N", Row(db, locked, "Trans_Status, Submitted"));
			}
		}

		[Fact]
		public void ClosedAccountingPeriodStopsSubmissionBeforeTheGateway() {
			using (var db = Seed.StandardCompany()) {
				var achId = QueueBank(db, 5001, 40m);
				db.Execute("UPDATE GL_Accounting_Period SET Status = 'C'");

				var result = new TransactionController(db.ConnectionString, User).SubmitTransaction(Handler(db).GetTransaction(achId));

				Assert.Equal(ProcessProblem.SubmitTransactionAccountingPeriodClosed, result.Problems.Single().Problem);
				// The trailing empty field shows Trans_Reference is empty, so the closed period
				// stopped the record before any gateway reference was recorded.
				Assert.Equal("READY|N|", Row(db, achId, "Trans_Status, Submitted, Trans_Reference"));
			}
		}

		[Fact]
		public void VoidTransactionOfReadyRecordClearsItsInvoiceLinks() {
			using (var db = Seed.StandardCompany()) {
				var achId = QueueCard(db, 5001, 100m);
				// Queuing alone sets the pending-EFT flag while Net_Due stays at the full 100.00.
				Assert.Equal("100.00|Y", Invoice(db, 5001));

				Assert.False(new TransactionController(db.ConnectionString, User).VoidTransaction(Handler(db).GetTransaction(achId)).HasProblems);

				Assert.Equal("VOIDED|Y|N|", Row(db, achId, "Trans_Status, Voided, Submitted, Trans_Reference"));
				// Voiding a READY record clears the invoice's pending flag and deletes its
				// AR_ACH_Invoice links.
				Assert.Equal("100.00|N", Invoice(db, 5001));
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM AR_ACH_Invoice WHERE ACH_Id = @p0", achId));
			}
		}

		[Fact]
		public void VoidTransactionOfApprovedPaymentVoidsItAtTheGatewayAndReversesItsPosting() {
			using (var db = Seed.StandardCompany()) {
				var achId = QueueBank(db, 5001, 100m);
				var controller = new TransactionController(db.ConnectionString, User);
				// Submitting first makes the void take the path for an approved payment, which
				// involves the gateway and a posting reversal.
				Assert.False(controller.SubmitTransaction(Handler(db).GetTransaction(achId)).HasProblems);
				var reference = (string)db.Scalar("SELECT Trans_Reference FROM AR_ACH WHERE ACH_Id = @p0", achId);

				Assert.False(controller.VoidTransaction(Handler(db).GetTransaction(achId)).HasProblems);

				Assert.Equal("VOIDED|Y|N", Row(db, achId, "Trans_Status, Voided, Posted"));
				Assert.Equal("100.00|N", Invoice(db, 5001));
				// The newest deposit check for the record is the reversal, posted as -100.
				Assert.Equal(-100m, db.Scalar("SELECT Amount FROM AR_Deposit_Check WHERE ACH_Id = @p0 ORDER BY Deposit_Check_Id DESC LIMIT 1", achId));
				// The gateway is searched for voided transactions from an hour before to an hour
				// after now, which covers this test's void.
				var voided = controller.GetPaymentProcessor(Seed.Customer, out _).SearchTransactionsByStatus("voided", DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1));
				Assert.Contains(voided, t => t.TransactionId == reference);
				Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM SEFT_Service_Log WHERE Message LIKE '%voided by TESTER%'"));
			}
		}

		[Fact]
		public void CheckForUsedFundsTellsWhetherUnappliedCashWasUsed() {
			using (var db = Seed.StandardCompany()) {
				var bank = new PaymentClient(db.ConnectionString, User).AddBank(Seed.Customer, "Pat Payer", "000123456789", "021000021", BankAccountType.Checking);
				// The unapplied-cash record uses type "U" and invoice number 0, so Transaction
				// gives it the description "Unapplied cash".
				var achId = Handler(db).AddTransaction(Transaction(Bank(bank), "U", 0, 40m));
				var controller = new TransactionController(db.ConnectionString, User);
				Assert.False(controller.SubmitTransaction(Handler(db).GetTransaction(achId)).HasProblems);

				Assert.False(controller.CheckForUsedFundsUnappliedCashOrAdvanceDeposit(Handler(db).GetTransaction(achId)));
				// Marking 10 of the record's unapplied cash as used must flip the check from false
				// to true.
				db.Execute("UPDATE AR_Unapplied_Cash SET Used_Amount = 10 WHERE Deposit_Check_Id = (SELECT Deposit_Check_Id FROM AR_ACH WHERE ACH_Id = @p0)", achId);
				Assert.True(controller.CheckForUsedFundsUnappliedCashOrAdvanceDeposit(Handler(db).GetTransaction(achId)));
			}
		}

		[Fact]
		public void SubmissionRunSubmitsAndPostsEveryReadyTransactionOfEachMerchant() {
			using (var db = Seed.StandardCompany())
			using (var master = Master(db)) {
				Seed.AddIntegraPayBranch(db);
				var card = QueueCard(db, 5001, 100m);
				var banks = new[] { QueueBank(db, 5002, 20m), QueueBank(db, 5003, 30m) };
				// The test expects 40.13 to be declined.
				var declined = QueueBank(db, 5004, 40.13m);
				var later = QueueBank(db, 5005, 10m);
				// A hold date of tomorrow keeps this record out of today's run.
				db.Execute("UPDATE AR_ACH SET Hold_Date = @p0 WHERE ACH_Id = @p1", DateTime.Today.AddDays(1), later);
				// Customer C200 belongs to the branch just added, so this record falls to the
				// second merchant.
				var east = QueueBank(db, 6001, 60m, "C200");

				// Wait blocks until every submission job has finished before the assertions read
				// the database.
				new AsyncAutoProcess(master.ConnectionString).RunAllSubmissionJobsAsync().Wait();

				Assert.Equal("SETTLED|Y", Row(db, card, "Trans_Status, Posted"));
				Assert.All(banks, achId => Assert.Equal("APPROVED|Y", Row(db, achId, "Trans_Status, Posted")));
				Assert.Equal("REJECTED|N", Row(db, declined, "Trans_Status, Posted"));
				Assert.Equal("READY|N", Row(db, later, "Trans_Status, Submitted"));
				Assert.Equal("APPROVED|Y", Row(db, east, "Trans_Status, Posted"));
				Assert.Equal("0.00|Y", Invoice(db, 6001));
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM LockTable"));
				// Two finished messages match the two merchants that had records to submit.
				Assert.Equal(2L, db.Scalar("SELECT COUNT(*) FROM SEFT_Service_Log WHERE Message LIKE 'Finished Transactions Submission Process%'"));
			}
		}

		[Fact]
		public void SubmissionRunLeavesCompaniesAndMerchantsNotSetUpForIt() {
			using (var db = Seed.StandardCompany())
			using (var master = Master(db)) {
				// The second argument makes the added branch's merchant the one the later run
				// treats as sandbox.
				Seed.AddIntegraPayBranch(db, true);
				var live = QueueBank(db, 5001, 20m);
				var test = QueueBank(db, 6001, 30m, "C200");

				// With automatic submission off, neither merchant's record is touched.
				db.Execute("UPDATE SEFT_Application_Settings SET Automate_Submit_Trans = 0");
				new AsyncAutoProcess(master.ConnectionString).RunAllSubmissionJobsAsync().Wait();
				Assert.Equal("READY|READY", Row(db, live, "Trans_Status") + "|" + Row(db, test, "Trans_Status"));

				// Submission on, but live processing authorized for another company: only the
				// sandbox merchant is run.
				db.Execute("UPDATE SEFT_Application_Settings SET Automate_Submit_Trans = 1, Authorize_Company_Id = Authorize_Company_Id + 1");
				new AsyncAutoProcess(master.ConnectionString).RunAllSubmissionJobsAsync().Wait();
				Assert.Equal("READY", Row(db, live, "Trans_Status"));
				Assert.Equal("APPROVED", Row(db, test, "Trans_Status"));
				// The refused live merchant leaves one log message saying the company is not
				// authorized.
				Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM SEFT_Service_Log WHERE Message LIKE '%is not authorized for live transaction processing.'"));
			}
		}

		[Fact]
		public void OrphanRunVoidsOldOrphansAndSettlesTheOthersWithTheGateway() {
			using (var db = Seed.StandardCompany())
			using (var master = Master(db)) {
				var old = QueueCard(db, 5001, 100m);
				var found = QueueBank(db, 5002, 50m);
				var lost = QueueCard(db, 5003, 30m);

				// Stopped after the pre-submission update (no gateway call recorded), the old one
				// entered 20 days ago.
				var data = new DataServices.TransactionDataService(db.ConnectionString);
				// UpdateTransactionPreSubmission with no gateway call marks these records as
				// stopped after the pre-submission update. Entered_Date is then moved back 20 days
				// for old only.
				data.UpdateTransactionPreSubmission(old, DateTime.Today.AddDays(-20));
				db.Execute("UPDATE AR_ACH SET Entered_Date = @p0 WHERE ACH_Id = @p1", DateTime.Today.AddDays(-20), old);
				data.UpdateTransactionPreSubmission(lost, DateTime.Today);
				// Approved at the gateway, but its posting finds the day's deposit batch locked.
				var batchLock = new Data.Payments.TransactionHandler(db.ConnectionString).LockBatch(db.MerchantId + "_ACH" + DateTime.Today.ToString("yyyyMMdd"));
				Assert.True(new TransactionController(db.ConnectionString, User).SubmitTransaction(Handler(db).GetTransaction(found)).HasProblems);
				// Releasing the batch lock lets the orphan run post found.
				new Data.Payments.TransactionHandler(db.ConnectionString).ReleaseLock(batchLock.LockTableId);
				Assert.Equal("ORPHANED|ORPHANED|ORPHANED", string.Join("|", new[] { old, found, lost }.Select(id => Row(db, id, "Trans_Status"))));

				// With MaximumRetrievalDays 14, old, entered 20 days ago, is voided and its
				// invoice restored. Found, approved at the gateway, is posted. Lost, entered today
				// with no gateway transaction, returns to READY.
				foreach (var info in AsyncAutoProcess.GetSettlementInfo(master.ConnectionString)) {
					var f = info.ConnectionFactory;
					new OrphanProcessor(f.CompanyId, f.CompanyName, f.ConnectionStringServer, f.ConnectionStringDatabase, f.DocumentServerName).ProcessOrphans(info.MerchantInfo, new ConfigOptions { MaximumRetrievalDays = 14 });
				}

				Assert.Equal("VOIDED|Y", Row(db, old, "Trans_Status, Voided"));
				Assert.Equal("100.00|N", Invoice(db, 5001));
				Assert.Equal("APPROVED|Y", Row(db, found, "Trans_Status, Posted"));
				Assert.Equal("0.00|Y", Invoice(db, 5002));
				Assert.Equal("READY|N", Row(db, lost, "Trans_Status, Submitted"));
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM LockTable"));

				// Given the merchant id alone, the run takes the default options.
				var older = QueueCard(db, 5004, 20m);
				data.UpdateTransactionPreSubmission(older, DateTime.Today.AddDays(-20));
				db.Execute("UPDATE AR_ACH SET Entered_Date = @p0 WHERE ACH_Id = @p1", DateTime.Today.AddDays(-20), older);
				// Single succeeds because no branch was added, leaving one settlement entry.
				var factory = AsyncAutoProcess.GetSettlementInfo(master.ConnectionString).Single().ConnectionFactory;
				// Called with only the merchant id, ProcessOrphans uses its default options, which
				// are also expected to void a 20-day-old orphan.
				new OrphanProcessor(factory.CompanyId, factory.CompanyName, factory.ConnectionStringServer, factory.ConnectionStringDatabase, factory.DocumentServerName).ProcessOrphans(db.MerchantId);
				Assert.Equal("VOIDED|Y", Row(db, older, "Trans_Status, Voided"));
			}
		}

		[Fact]
		public void VoidedRunVoidsTransactionsThatTheGatewayVoided() {
			using (var db = Seed.StandardCompany())
			using (var master = Master(db)) {
				Seed.AddIntegraPayBranch(db);
				var achId = QueueBank(db, 6001, 60m, "C200");
				// The run gives the record an approved, posted state and a gateway reference to
				// void.
				new AsyncAutoProcess(master.ConnectionString).RunAllSubmissionJobsAsync().Wait();
				Assert.Equal("APPROVED|Y", Row(db, achId, "Trans_Status, Posted"));
				var reference = (string)db.Scalar("SELECT Trans_Reference FROM AR_ACH WHERE ACH_Id = @p0", achId);
				// A void event for that reference is sent to the test gateway.
				Seed.GatewayEvent("{\"type\":\"void\",\"transaction_id\":\"" + reference + "\"}");

				foreach (var info in AsyncAutoProcess.GetSettlementInfo(master.ConnectionString)) {
					var f = info.ConnectionFactory;
					new TransactionVoidedProcessor(f.CompanyId, f.CompanyName, f.ConnectionStringServer, f.ConnectionStringDatabase, f.DocumentServerName).ProcessVoidedTransactions(info.MerchantInfo);
				}

				// The voided run marks the record voided, reverses its posting and restores the
				// invoice to 60.00 without the pending flag.
				Assert.Equal("VOIDED|Y|N", Row(db, achId, "Trans_Status, Voided, Posted"));
				Assert.Equal("60.00|N", Invoice(db, 6001));
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM LockTable"));
			}
		}

		private static ACHTransactionHandler Handler(CompanyDatabase db) {
			// A new handler is built for each call, from a connection factory over the company's
			// connection string and the test user.
			return new ACHTransactionHandler(new SedonaConnectionFactory(db.ConnectionString), User);
		}

		/// <summary>The record's columns joined with '|'.</summary>
		private static string Row(CompanyDatabase db, int achId, string columns) {
			// The column list is placed directly into the SQL; callers pass fixed column names
			// only.
			return (string)db.Scalar($"SELECT CONCAT_WS('|', {columns}) FROM AR_ACH WHERE ACH_Id = @p0", achId);
		}

		/// <summary>The invoice's net due and pending-EFT flag.</summary>
		private static string Invoice(CompanyDatabase db, int number) {
			return (string)db.Scalar("SELECT CONCAT_WS('|', Net_Due, Has_Pending_EFT) FROM AR_Invoice WHERE Invoice_Number = @p0", number);
		}

		/// <summary>
		/// A master database that lists the company, which submits automatically and is authorized
		/// for live processing.
		/// </summary>
		private static CompanyDatabase Master(CompanyDatabase db) {
			var master = new CompanyDatabase("master");
			// DataSource is set to the company database's name so the service runs can reach it
			// through the master.
			master.Execute("INSERT INTO Company (CompanyName, ComputerName, DataSource) VALUES ('Test company', 'localhost', @p0)", db.Name);
			// Authorize_Company_Id is set to the master's Company_Id.
			// SubmissionRunLeavesCompaniesAndMerchantsNotSetUpForIt adds 1 to break that match.
			db.Execute("UPDATE SEFT_Application_Settings SET Automate_Submit_Trans = 1, Authorize_Live_Service = 1, Authorize_Company_Id = @p0", master.Scalar("SELECT Company_Id FROM Company"));
			return master;
		}

		/// <summary>Queues a card payment of a new invoice: the card stored at the gateway, then the READY record and its invoice.</summary>
		private static int QueueCard(CompanyDatabase db, int invoiceNumber, decimal amount, string customer = Seed.Customer) {
			// The card is stored at the gateway first, and its token and details are copied into
			// the queued record.
			var card = new PaymentClient(db.ConnectionString, User).AddCreditCard(customer, "Pat Payer", "4111111111111111", "12", "2030", "123", "1 Main St", "62701");
			return Queue(db, new AchTransaction {
				IsCreditCard = true, AchToken = card.Token, CardType = card.CardType, LastFourDigits = card.LastFourDigits, PaymentMethodCode = card.PaymentMethod,
				CreditCardExpirationMonth = card.ExpirationMonth, CreditCardExpirationYear = card.ExpirationYear, NameOnCreditCard = card.AccountName,
				CustomerNumber = card.CustomerNumber, MerchantId = card.MerchantId
			}, invoiceNumber, amount, customer);
		}

		private static int QueueBank(CompanyDatabase db, int invoiceNumber, decimal amount, string customer = Seed.Customer) {
			var bank = new PaymentClient(db.ConnectionString, User).AddBank(customer, "Pat Payer", "000123456789", "021000021", BankAccountType.Checking);
			return Queue(db, Bank(bank), invoiceNumber, amount, customer);
		}

		private static AchTransaction Bank(Models.Payments.BankPaymentInfo bank) {
			return new AchTransaction {
				IsCreditCard = false, AchToken = bank.Token, BankName = bank.BankCode, BankAccountName = bank.AccountName, CheckingOrSavings = bank.SavingsOrChecking,
				LastFourDigits = bank.LastFourDigits, PaymentMethodCode = bank.PaymentMethod, CustomerNumber = bank.CustomerNumber, MerchantId = bank.MerchantId
			};
		}

		private static int Queue(CompanyDatabase db, AchTransaction payment, int invoiceNumber, decimal amount, string customer) {
			// Only the primary billing row is joined, so exactly one invoice row is inserted.
			db.Execute(@"INSERT INTO AR_Invoice (Invoice_Number, Customer_Id, Customer_Bill_Id, Branch_Id, Invoice_Date, Amount, Net_Due)
				SELECT @p0, c.Customer_Id, b.Customer_Bill_Id, c.Branch_Id, CURDATE(), @p1, @p1
				FROM AR_Customer c JOIN AR_Customer_Bill b ON b.Customer_Id = c.Customer_Id AND b.Is_Primary = 'Y' WHERE c.Customer_Number = @p2", invoiceNumber, amount, customer);
			var handler = Handler(db);
			// AddTransaction returns the new ACH id, and AddAchInvoice links the invoice for the
			// full amount.
			var achId = handler.AddTransaction(Transaction(payment, "I", invoiceNumber, amount));
			handler.AddAchInvoice(achId, invoiceNumber, amount);
			return achId;
		}

		/// <summary>A READY record of the payment, held for today.</summary>
		private static AchTransaction Transaction(AchTransaction payment, string typeUaim, int invoiceNumber, decimal amount) {
			// Any type other than "I" gets the "Unapplied cash" description.
			payment.Description = typeUaim == "I" ? "Invoice " + invoiceNumber : "Unapplied cash";
			payment.TypeUAIM = typeUaim;
			payment.InvoiceNumber = invoiceNumber.ToString();
			payment.InvoiceAmount = amount;
			// Holding for today makes the record due in today's submission run.
			payment.HoldDate = DateTime.Today;
			payment.TransStatus = "READY";
			payment.Submitted = "N";
			payment.IsSale = true;
			// IsSale is a bool, but IsCredit takes the string "N".
			payment.IsCredit = "N";
			payment.UserCode = User;
			return payment;
		}
	}
}
