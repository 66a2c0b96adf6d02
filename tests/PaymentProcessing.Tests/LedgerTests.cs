/*
 * These tests cover accounting periods, bank deposits and their register entries, the listing of
 * credit memos, and refund posting and its reversal. Each test works on a fresh seeded company
 * database. The helpers AddPeriod and AddCredit insert rows directly and return the newest id
 * through MAX, which relies on nothing else inserting into the same database meanwhile. DepositRow
 * and the aggregate queries flatten the stored rows into one string, so a single assertion can
 * check a whole row. The refund test holds the posting lock from a second raw connection to show
 * that DoPosting waits for it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ComBase.QualelixOffice;
using MySqlConnector;
using PaymentProcessing.Data;
using PaymentProcessing.Data.Deposits;
using PaymentProcessing.Data.GeneralLedger;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.Data.Refunds;
using PaymentProcessing.Models.Deposits;
using PaymentProcessing.Utility;
using Xunit;
using Status = PaymentProcessing.Data.GeneralLedger.AccountPeriodHandler.AccountingPeriodStatus;

namespace PaymentProcessing.Tests {
	/// <summary>
	/// Accounting periods, bank deposits and refunds of credit memos.
	/// </summary>
	public class LedgerTests {
		/// <summary>
		/// Using the 15th keeps AddMonths from clamping a day such as the 31st, and places the date
		/// well inside the month that AddPeriod creates.
		/// </summary>
		private static readonly DateTime NextMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 15).AddMonths(1);

		[Fact]
		public void PeriodIsOpenedClosedAndReopened() {
			using (var db = Seed.StandardCompany()) {
				// The "F" status is what GetPeriodStatus reports as Future.
				var id = AddPeriod(db, NextMonth, "F");
				// Moves every period seeded before the new one into the following fiscal year.
				// This is why FindCurrentFiscalYear is expected to return next calendar year at
				// the end of the test.
				db.Execute("UPDATE GL_Accounting_Period SET Fiscal_Year = Fiscal_Year + 1 WHERE Accounting_Period_ID < @p0", id);
				var handler = new AccountPeriodHandler(db.ConnectionString, "clerk");

				Assert.Equal(id, handler.FindAccountPeriodId(NextMonth));
				Assert.Equal(Status.Future, handler.GetPeriodStatus(NextMonth));
				handler.OpenAccountingPeriod(id);
				Assert.Equal(Status.Open, handler.GetPeriodStatus(id));
				handler.CloseAccountingPeriod(id);
				Assert.Equal(Status.Closed, handler.GetPeriodStatus(id));
				// Reopening with a date also sets Open_Date to that date and Modified_By to the
				// handler's user, as the next two asserts check.
				handler.ReopenAccountingPeriod(id, NextMonth);
				Assert.Equal(Status.Reopened, handler.GetPeriodStatus(NextMonth));
				Assert.Equal("clerk", db.Scalar("SELECT Modified_By FROM GL_Accounting_Period WHERE Accounting_Period_ID = @p0", id));
				Assert.Equal(NextMonth, db.Scalar("SELECT Open_Date FROM GL_Accounting_Period WHERE Accounting_Period_ID = @p0", id));
				// Five years out no period exists, so the status is Unavailable rather than an
				// exception.
				Assert.Equal(Status.Unavailable, handler.GetPeriodStatus(NextMonth.AddYears(5)));
				Assert.Equal(DateTime.Today.Year + 1, handler.FindCurrentFiscalYear());
			}
		}

		[Fact]
		public void PostingEnabledOpensOrReopensThePeriodOfTheDate() {
			using (var db = Seed.StandardCompany()) {
				// With a null user, the Modified_By check at the end shows that the handler writes
				// a fixed name of its own instead of null.
				var handler = new AccountPeriodHandler(db.ConnectionString, null);
				var current = handler.FindAccountPeriodId(DateTime.Today);
				var next = AddPeriod(db, NextMonth, "F");
				handler.CloseAccountingPeriod(current);

				// PostingEnabled reopens a closed period and opens a future one, so posting
				// becomes possible. When no period covers the date, it returns false.
				Assert.True(handler.PostingEnabled(DateTime.Today));
				Assert.Equal(Status.Reopened, handler.GetPeriodStatus(current));
				Assert.True(handler.PostingEnabled(NextMonth));
				Assert.Equal(Status.Open, handler.GetPeriodStatus(next));
				Assert.False(handler.PostingEnabled(NextMonth.AddYears(5)));
				Assert.Equal("SedonaEFT", db.Scalar("SELECT Modified_By FROM GL_Accounting_Period WHERE Accounting_Period_ID = @p0", current));
			}
		}

		[Fact]
		public void ReopenedPeriodIsOpenOnlyForAUserWithTheReopenedPeriodRight() {
			using (var db = Seed.StandardCompany()) {
				// The factory points at the same test database by name, and the helper identifies
				// the user by numeric id.
				var factory = new QualelixConnectionFactory(1, "Test", "localhost", db.Name, null);
				var handler = new AccountPeriodHandler(db.ConnectionString, "clerk");
				var current = handler.FindAccountPeriodId(DateTime.Today);
				// Users 8 and 7 get different access rows. The asserts below expect only user 8 to
				// be let into a reopened period.
				db.Execute("INSERT INTO SS_User_Access (User_Id, Access_Index) VALUES (8, 1), (7, 2)");

				// While the period is plainly open, any user passes, and once it is closed user 8
				// is refused too.
				Assert.True(AccountingPeriodHelper.IsAccountingPeriodOpen(factory, 7));
				handler.CloseAccountingPeriod(current);
				Assert.False(AccountingPeriodHelper.IsAccountingPeriodOpen(factory, 8));
				handler.ReopenAccountingPeriod(current);
				Assert.False(AccountingPeriodHelper.IsAccountingPeriodOpen(factory, 7));
				Assert.True(AccountingPeriodHelper.IsAccountingPeriodOpen(factory, 8));
			}
		}

		[Fact]
		public void ClosedPeriodMessageIsShownInAMessageBox() {
			string caption = null;
			// The message box blocks this thread in its own message loop, which still runs the
			// Windows Forms timer. Every 200 ms the tick takes the first open form, records its
			// caption and closes it, so ShowAccountingPeriodClosedMessage can return. If no form
			// is open yet, the tick does nothing and the timer tries again.
			using (var timer = new Timer { Interval = 200 }) {
				timer.Tick += (sender, e) => {
					var box = Application.OpenForms.Cast<Form>().FirstOrDefault();
					if (box != null) {
						caption = box.Text;
						box.Close();
					}
				};
				timer.Start();
				AccountingPeriodHelper.ShowAccountingPeriodClosedMessage();
			}

			Assert.Equal("Accounting Period Closed", caption);
		}

		[Fact]
		public void DepositIsAddedUpdatedReadAndDeleted() {
			using (var db = Seed.StandardCompany()) {
				db.Execute("INSERT INTO GL_Account (Account_Code, Description) VALUES ('1010', 'Checking'), ('1020', 'Savings')");
				var handler = new DepositHandler(db.ConnectionString);
				// Items and amount reach the handler only through the summary that CountedDeposit
				// fills in.
				var deposit = new CountedDeposit(3, 150.25m) { Description = "Card deposit", BankAccount = "1010", DepositDate = DateTime.Today };

				// Add returns the new id and also writes it back to deposit.Id.
				var id = handler.Add(deposit);
				Assert.Equal(id, deposit.Id);
				// Reconciled is stored as "N" or "Y", and the bank account is stored by its id and
				// resolved back to its code by the join.
				Assert.Equal("Card deposit|1010|150.25|3|N", DepositRow(db, id));

				deposit.Description = "Card deposit, corrected";
				deposit.BankAccount = "1020";
				deposit.Reconciled = true;
				handler.Update(deposit);
				Assert.Equal("Card deposit, corrected|1020|150.25|3|Y", DepositRow(db, id));

				// GetDetails fills a Deposit that has only its Id set.
				var read = new Deposit { Id = id };
				handler.GetDetails(read);
				Assert.Equal(new object[] { "Card deposit, corrected", "1020", DateTime.Today, true, 3, 150.25m },
					new object[] { read.Description, read.BankAccount, read.DepositDate, read.Reconciled, read.Items, read.Amount });

				handler.Delete(deposit);
				// Once the row is gone the query returns null, and DepositRow passes that null
				// through.
				Assert.Null(DepositRow(db, id));
			}
		}

		[Fact]
		public void DepositRegisterIsWrittenUnderTheDefaultOrTheGivenBranch() {
			using (var db = Seed.StandardCompany()) {
				db.Execute("INSERT INTO GL_Account (Account_Code, Description) VALUES ('1010', 'Checking'), ('1200', 'Undeposited funds')");
				// Pointing the undeposited-funds account at 1200 makes it the credit side of each
				// register entry.
				db.Execute("UPDATE AR_Setup_GL SET Undeposited_Funds_Id = (SELECT Account_Id FROM GL_Account WHERE Account_Code = '1200')");
				db.Execute("INSERT INTO AR_Branch (Branch_Code, Description) VALUES ('WEST', 'West branch')");
				// MAIN becomes the default branch, which the first RegisterAdd uses because it is
				// given no branch.
				db.Execute("UPDATE AR_Setup_Defaults SET Branch_Id = (SELECT Branch_Id FROM AR_Branch WHERE Branch_Code = 'MAIN')");
				var handler = new DepositHandler(db.ConnectionString);
				var deposit = new CountedDeposit(2, 80m) { Description = "Bank deposit", BankAccount = "1010", DepositDate = DateTime.Today };
				handler.Add(deposit);

				// The call with no branch is stored under MAIN with Single_Deposit "Y". Passing
				// "WEST" and false gives WEST and "N". Both registers debit 80 to the bank account
				// 1010 and credit 80 to 1200.
				handler.RegisterAdd(deposit);
				handler.RegisterAdd(deposit, "WEST", false);

				Assert.Equal("MAIN Y 1010:80.00/0.00 1200:0.00/80.00,WEST N 1010:80.00/0.00 1200:0.00/80.00", db.Scalar(
					@"SELECT GROUP_CONCAT(x ORDER BY Register_Number) FROM (SELECT r.Register_Number, CONCAT(b.Branch_Code, ' ', r.Single_Deposit, ' ',
						(SELECT GROUP_CONCAT(CONCAT(a.Account_Code, ':', d.Debit, '/', d.Credit) ORDER BY d.Register_Detail_Id SEPARATOR ' ')
						FROM GL_Register_Detail d JOIN GL_Account a ON a.Account_Id = d.Account_Id WHERE d.Register_Number = r.Register_Number)) x
					FROM GL_Register r JOIN AR_Branch b ON b.Branch_Id = r.Branch_Id WHERE r.Reg_Type = 'DEP' AND r.Deposit_Id = @p0) t", deposit.Id));
			}
		}

		[Fact]
		public void CustomerCreditMemosAreListedAndFoundByNumber() {
			using (var db = Seed.StandardCompany()) {
				// The credits are added out of order, and the list comes back sorted by credit
				// number: 501, then 502.
				AddCredit(db, 502, 30m);
				AddCredit(db, 501, 100m);
				var handler = new RefundsHandler(db.ConnectionString);

				Assert.Equal(new[] { 501, 502 }, handler.GetCustCreditMemos(Seed.Customer).Select(c => c.CreditNumber));
				Assert.Equal(502, handler.GetCustustomerCreditMemo(Seed.Customer, 502).CreditNumber);
				// An unknown credit number yields null, not an exception.
				Assert.Null(handler.GetCustustomerCreditMemo(Seed.Customer, 503));
			}
		}

		[Fact]
		public void RefundOfACreditIsPostedAndReversedWhenItsSettlementFails() {
			using (var db = Seed.StandardCompany()) {
				db.Execute("INSERT INTO GL_Account (Account_Code, Description) VALUES ('4900', 'Refunds')");
				var creditId = AddCredit(db, 501, 100m);
				// Ten of the credit's 100 is already used before the refund.
				db.Execute("UPDATE AR_Credit SET Used_Amount = 10 WHERE Credit_Id = @p0", creditId);
				// The refund ACH row is inserted directly as a card credit for 40, of type "M",
				// against the 4900 account, with status REFUNDED.
				db.Execute(@"INSERT INTO AR_ACH (Customer_Id, Description, Credit_Card, Type_UAIM, Misc_Account_Id, Amount, Is_Sale, Is_Credit,
					Card_Type, Merchant_Id, Trans_Status, Trace_Number)
					SELECT cu.Customer_Id, 'Refund of credit 501', 'Y', 'M', a.Account_Id, 40, 'N', 'Y', 'VISA', @p1, 'REFUNDED', 'trn_refund'
					FROM AR_Customer cu, GL_Account a WHERE cu.Customer_Number = @p0 AND a.Account_Code = '4900'", Seed.Customer, db.MerchantId);
				var achId = Convert.ToInt32(db.Scalar("SELECT MAX(ACH_Id) FROM AR_ACH"));
				var refund = new ACHTransactionHandler(db.ConnectionString).GetTransaction(achId);
				var posting = new PostRefunds("clerk", db.ConnectionString, DateTime.Today);

				// While another posting holds the posting lock, the refund waits for it.
				using (var other = new MySqlConnection($"Server=/run/mysqld/mysqld.sock;Protocol=Unix;User ID={Environment.UserName};Database={db.Name}")) {
					other.Open();
					var otherPosting = other.BeginTransaction();
					new MySqlCommand("SELECT Posting_Lock_Id FROM GL_Posting_Lock WHERE Posting_Lock_Id = 1 FOR UPDATE", other, otherPosting).ExecuteScalar();
					// DoPosting runs on a worker thread so that the test thread can observe it
					// blocking.
					var posted = Task.Run(() => posting.DoPosting(Seed.Customer, creditId, "501", 40m, 10m, "4900", refund));
					// The posting is still unfinished after one second, which shows it waits on
					// the lock. The commit releases the lock, and an empty string result means the
					// posting succeeded.
					Assert.False(posted.Wait(1000));
					otherPosting.Commit();
					Assert.Equal("", posted.Result);
				}
				// Used_Amount rises by the refund: 10 + 40 = 50.
				Assert.Equal(50m, db.Scalar("SELECT Used_Amount FROM AR_Credit WHERE Credit_Id = @p0", creditId));
				// The deposit batch is named R, the merchant id, _CC and the posting date as
				// yyyyMMdd. Both the check and its detail carry the refund as -40.
				Assert.Equal($"R{db.MerchantId}_CC{DateTime.Today:yyyyMMdd}|-40.00|-40.00", db.Scalar(
					@"SELECT CONCAT_WS('|', b.Description, c.Amount, d.Amount) FROM AR_Deposit_Check c
					JOIN AR_Deposit_Batch b ON b.Deposit_Batch_Id = c.Deposit_Batch_Id
					JOIN AR_Deposit_Check_Detail d ON d.Deposit_Check_Id = c.Deposit_Check_Id WHERE c.ACH_Id = @p0", achId));

				// Reversing the failed settlement returns an empty string and restores Used_Amount
				// to 10. The credit's detail then holds a +40 line followed by a -40 line on 4900.
				Assert.Equal("", posting.DoRefundFailedSettlement(achId));
				Assert.Equal(10m, db.Scalar("SELECT Used_Amount FROM AR_Credit WHERE Credit_Id = @p0", creditId));
				Assert.Equal("4900 40.00,4900 -40.00", db.Scalar(@"SELECT GROUP_CONCAT(CONCAT(a.Account_Code, ' ', d.Amount) ORDER BY d.Credit_Detail_Id)
					FROM AR_Credit_Detail d JOIN GL_Account a ON a.Account_Id = d.Misc_Inc_Account_Id WHERE d.Credit_Id = @p0", creditId));
				// An ACH id with no matching refund gives a message instead of an exception.
				Assert.Equal("No Matching Credit found.", posting.DoRefundFailedSettlement(achId + 1));

				// An ACH batch of the refund batch's name without a deposit batch: the refund is refused and nothing is kept.
				var tomorrow = DateTime.Today.AddDays(1);
				db.Execute("INSERT INTO AR_ACH_Batch (Batch_Code) VALUES (@p0)", $"R{db.MerchantId}_CC{tomorrow:yyyyMMdd}");
				// PostRefunds is disposable, and this instance posts with tomorrow's date, so it
				// looks for tomorrow's batch name.
				using (var later = new PostRefunds("clerk", db.ConnectionString, tomorrow)) {
					Assert.Equal("Failed to create Deposit Batch, Check or Check Detail record!", later.DoPosting(Seed.Customer, creditId, "501", 40m, 10m, "4900", refund));
				}
				// Only one edit log entry with this comment exists after both postings, so the
				// refused posting added none.
				Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM Edit_Log WHERE Comments = 'Refund EFT Transaction from Credit Memo: 501'"));
			}
		}

		/// <summary>
		/// A deposit of a number of items for an amount, as a caller of DepositHandler hands one over.
		/// </summary>
		private class CountedDeposit : Deposit {
			/// <summary>
			/// The summary property is used under its name as it stands, DespositSummary.
			/// </summary>
			public CountedDeposit(int items, decimal amount) {
				DespositSummary = new DepositSummary { Items = items, Amount = amount };
			}
		}

		/// <summary>
		/// For a month given as its 15th, the period starts on the 1st at midnight and ends one
		/// second before the next month's 1st, and it has the given status code.
		/// </summary>
		private static int AddPeriod(CompanyDatabase db, DateTime month, string status) {
			var start = new DateTime(month.Year, month.Month, 1);
			db.Execute(@"INSERT INTO GL_Accounting_Period (Fiscal_Year, Period, Start_Date, End_Date, Status) VALUES (@p0, @p1, @p2, @p3, @p4)",
				start.Year, start.Month, start, start.AddMonths(1).AddSeconds(-1), status);
			return Convert.ToInt32(db.Scalar("SELECT MAX(Accounting_Period_ID) FROM GL_Accounting_Period"));
		}

		/// <summary>
		/// The credit belongs to the seeded customer, is dated today and has no used amount. The
		/// newest Credit_Id is returned.
		/// </summary>
		private static int AddCredit(CompanyDatabase db, int number, decimal amount) {
			db.Execute(@"INSERT INTO AR_Credit (Credit_Number, Customer_Id, Credit_Date, Description, Amount)
				SELECT @p1, Customer_Id, CURDATE(), 'Credit memo', @p2 FROM AR_Customer WHERE Customer_Number = @p0", Seed.Customer, number, amount);
			return Convert.ToInt32(db.Scalar("SELECT MAX(Credit_Id) FROM AR_Credit"));
		}

		/// <summary>
		/// Flattens a deposit to description, bank account code, amount, items and reconciled flag,
		/// or returns null when no row has that id.
		/// </summary>
		private static object DepositRow(CompanyDatabase db, int id) {
			return db.Scalar(@"SELECT CONCAT_WS('|', d.Description, a.Account_Code, d.Amount, d.Items, d.Reconciled)
				FROM AR_Deposit d JOIN GL_Account a ON a.Account_Id = d.Bank_Account_Id WHERE d.Deposit_Id = @p0", id);
		}
	}
}
