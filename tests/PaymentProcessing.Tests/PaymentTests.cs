/*
 * Exercises PaymentClient end to end against a freshly seeded company database. Each test stores a
 * card or bank account through the client and inserts its invoices directly with SQL. It then
 * makes, captures, credits or reverses a payment and reads the results back from AR_ACH, deposit,
 * invoice and lock tables. Several columns are joined into one '|'-separated string, so a single
 * assertion checks a whole row. AddCard, AddInvoice and Row are shared by the tests. Refusal tests
 * check the exception type and that no new AR_ACH row was written.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;
using PaymentProcessing.Data;
using PaymentProcessing.Models;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;
using Xunit;

namespace PaymentProcessing.Tests {
	public class PaymentTests {

		[Fact]
		public void PaysInvoiceWithStoredCardOfForteCustomer() {
			// The seeded company sits in a using block, so it is disposed when the test ends, even
			// when an assertion throws.
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				var card = AddCard(client, Seed.Customer);
				AddInvoice(db, Seed.Customer, 5001, 120.00m);

				// The returned transaction's Id is the AR_ACH key that every following query
				// filters on.
				var trans = client.MakePayment(card, new List<IPaymentInvoice> { new InvoicePayment { InvoiceNumber = 5001, PaymentAmount = 120.00m } });

				// CONCAT_WS skips NULLs but keeps empty strings. The trailing '|' therefore shows
				// Security_Code is stored as an empty string, after type I, 120.00, response A,
				// code A01, posted Y and SETTLED.
				Assert.Equal("I|120.00|A|A01|Y|SETTLED|", Row(db, "SELECT CONCAT_WS('|', Type_UAIM, Amount, Response_Type, Response_Code, Posted, Trans_Status, Security_Code) FROM AR_ACH WHERE ACH_Id = @p0", trans.Id));
				// The deposit check amount and its batch's tape total both equal the payment, and
				// the check carries exactly one detail row.
				Assert.Equal("120.00|120.00|1", Row(db, @"SELECT CONCAT_WS('|', c.Amount, b.Tape_Total, (SELECT COUNT(*) FROM AR_Deposit_Check_Detail d WHERE d.Deposit_Check_Id = c.Deposit_Check_Id))
					FROM AR_ACH a JOIN AR_Deposit_Check c ON c.Deposit_Check_Id = a.Deposit_Check_Id JOIN AR_Deposit_Batch b ON b.Deposit_Batch_Id = c.Deposit_Batch_Id WHERE a.ACH_Id = @p0", trans.Id));
				// A settled card payment leaves the invoice fully paid with no pending-EFT flag:
				// Payment 120.00, Net_Due 0.00, N.
				Assert.Equal("120.00|0.00|N", Row(db, "SELECT CONCAT_WS('|', Payment, Net_Due, Has_Pending_EFT) FROM AR_Invoice WHERE Invoice_Number = 5001"));
			}
		}

		[Fact]
		public void PaysSeveralInvoicesWithStoredBankOfIntegraPayCustomer() {
			using (var db = Seed.StandardCompany()) {
				// The branch value is not needed here. CapturesInvoicesOfIntegraPayCustomer keeps
				// it to query the gateway.
				Seed.AddIntegraPayBranch(db);
				var client = new PaymentClient(db.ConnectionString, "tester");
				var bank = client.AddBank(Seed.IntegraPayCustomer, "Pat Payer", "000123456789", "021000021", BankAccountType.Checking);
				AddInvoice(db, Seed.IntegraPayCustomer, 6001, 100.00m);
				AddInvoice(db, Seed.IntegraPayCustomer, 6002, 50.25m);

				// For a bank account, the stored info is wrapped in a Transaction together with
				// the customer number.
				var trans = client.MakePayment(new Transaction { PaymentInfo = bank, CustomerNumber = Seed.IntegraPayCustomer }, new List<IPaymentInvoice> {
					new InvoicePayment { InvoiceNumber = 6001, PaymentAmount = 100.00m },
					new InvoicePayment { InvoiceNumber = 6002, PaymentAmount = 50.25m }
				});

				// Credit_Card N marks the bank payment, and 100.00 + 50.25 gives 150.25. Its
				// status stays APPROVED rather than SETTLED, and two invoice links are counted.
				Assert.Equal("N|150.25|A01|Y|APPROVED|2", Row(db, @"SELECT CONCAT_WS('|', Credit_Card, Amount, Response_Code, Posted, Trans_Status,
					(SELECT COUNT(*) FROM AR_ACH_Invoice i WHERE i.ACH_Id = a.ACH_Id AND i.Deposit_Check_Detail_Id > 1)) FROM AR_ACH a WHERE ACH_Id = @p0", trans.Id));
				// GROUP_CONCAT joins the invoices in number order with commas. Both are paid but
				// keep the pending-EFT flag because the bank payment is not yet settled.
				Assert.Equal("0.00|Y,0.00|Y", Row(db, "SELECT GROUP_CONCAT(CONCAT(Net_Due, '|', Has_Pending_EFT) ORDER BY Invoice_Number) FROM AR_Invoice WHERE Invoice_Number IN (6001, 6002)"));
			}
		}

		/// <summary>
		/// Each case supplies the detail type, its reference, a query that finds the record posted
		/// for that type, and that query's expected result.
		/// </summary>
		[Theory]
		[InlineData(DetailType.AdvancedDeposit, "JOB-7", "SELECT CONCAT_WS('|', Job_Number, Amount) FROM AR_Advance_Deposit WHERE Advance_Deposit_Id > 1", "JOB-7|40.00")]
		[InlineData(DetailType.Miscellaneous, "4010", "SELECT CONCAT_WS('|', g.Account_Code, d.Amount) FROM AR_Deposit_Check_Detail d JOIN GL_Account g ON g.Account_Id = d.Misc_Inc_Account_Id WHERE d.Type_UAIM = 'M' AND d.Deposit_Check_Detail_Id > 1", "4010|40.00")]
		[InlineData(DetailType.UnappliedCash, null, "SELECT CONCAT_WS('|', 'cash', Amount) FROM AR_Unapplied_Cash WHERE Unapplied_Cash_Id > 1", "cash|40.00")]
		public void PaysWithoutInvoice(DetailType type, string reference, string postedSql, string posted) {
			using (var db = Seed.StandardCompany()) {
				// The account is added in every case so that the Miscellaneous case can resolve
				// its reference "4010". The other cases do not read it.
				db.Execute("INSERT INTO GL_Account (Account_Code, Description) VALUES ('4010', 'Miscellaneous income')");
				var client = new PaymentClient(db.ConnectionString, "tester");
				var card = AddCard(client, Seed.Customer);

				var trans = client.MakePayment(card, 40.00m, type, reference);

				// Casting DetailType to char yields the Type_UAIM letter. For example,
				// AdvancedDeposit gives "A", as CapturesAdvanceDeposit also expects.
				Assert.Equal(((char)type) + "|40.00|Y", Row(db, "SELECT CONCAT_WS('|', Type_UAIM, Amount, Posted) FROM AR_ACH WHERE ACH_Id = @p0", trans.Id));
				Assert.Equal(posted, Row(db, postedSql));
			}
		}

		[Fact]
		public void PaysInvoiceByNumber() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				var card = AddCard(client, Seed.Customer);
				AddInvoice(db, Seed.Customer, 5002, 80.00m);

				// With DetailType.Invoice, the reference string is read as the invoice number.
				// RefusesInvoiceReferenceThatIsNotNumber shows a non-numeric one is refused.
				var trans = client.MakePayment(card, 80.00m, DetailType.Invoice, "5002");

				// The join proves an AR_ACH_Invoice link was created for the full 80.00 and the
				// payment was posted.
				Assert.Equal("80.00|80.00|Y", Row(db, "SELECT CONCAT_WS('|', a.Amount, i.Amount, a.Posted) FROM AR_ACH a JOIN AR_ACH_Invoice i ON i.ACH_Id = a.ACH_Id WHERE a.ACH_Id = @p0", trans.Id));
				Assert.Equal(0.00m, db.Scalar("SELECT Net_Due FROM AR_Invoice WHERE Invoice_Number = 5002"));
			}
		}

		[Fact]
		public void CreditsStoredBank() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				var bank = client.AddBank(Seed.Customer, "Pat Payer", "000123456789", "021000021", BankAccountType.Checking);

				// IsCredit true sends the amount back to the stored bank as unapplied cash rather
				// than charging it.
				var trans = client.MakePayment(new Transaction { PaymentInfo = bank, CustomerNumber = Seed.Customer, TypeUIAM = DetailType.UnappliedCash, Amount = 30.00m, IsCredit = true });

				Assert.Equal("N|Y|REFUNDED|Y", Row(db, "SELECT CONCAT_WS('|', Is_Sale, Is_Credit, Trans_Status, Posted) FROM AR_ACH WHERE ACH_Id = @p0", trans.Id));
				// A credit posts its deposit check as a negative amount, -30.00 here.
				Assert.Equal(-30.00m, db.Scalar("SELECT c.Amount FROM AR_ACH a JOIN AR_Deposit_Check c ON c.Deposit_Check_Id = a.Deposit_Check_Id WHERE a.ACH_Id = @p0", trans.Id));
			}
		}

		[Fact]
		public void CapturesAdvanceDeposit() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				var card = AddCard(client, Seed.Customer);

				var trans = client.CaptureTransaction(new Transaction { PaymentInfo = card, CustomerNumber = Seed.Customer }, 55.00m, DetailType.AdvancedDeposit, "JOB-9");

				// The gateway reference, prefixed "trn_", is returned as TraceNumber and stored as
				// Trans_Reference.
				Assert.StartsWith("trn_", trans.TraceNumber);
				Assert.Equal(trans.TraceNumber + "|A|55.00|Y|SETTLED", Row(db, "SELECT CONCAT_WS('|', Trans_Reference, Type_UAIM, Amount, Posted, Trans_Status) FROM AR_ACH WHERE ACH_Id = @p0", trans.Id));
				Assert.Equal("JOB-9", db.Scalar("SELECT Job_Number FROM AR_Advance_Deposit WHERE Advance_Deposit_Id > 1"));
				// An empty LockTable shows the capture released every lock it took.
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM LockTable"));
			}
		}

		[Fact]
		public void CapturesInvoicesOfIntegraPayCustomer() {
			using (var db = Seed.StandardCompany()) {
				var business = Seed.AddIntegraPayBranch(db);
				var client = new PaymentClient(db.ConnectionString, "tester");
				var card = AddCard(client, Seed.IntegraPayCustomer);
				AddInvoice(db, Seed.IntegraPayCustomer, 6003, 70.00m);
				AddInvoice(db, Seed.IntegraPayCustomer, 6004, 30.00m);

				var trans = client.CaptureTransaction(new Transaction { PaymentInfo = card, CustomerNumber = Seed.IntegraPayCustomer }, new List<IPaymentInvoice> {
					new InvoicePayment { InvoiceNumber = 6003, PaymentAmount = 70.00m },
					new InvoicePayment { InvoiceNumber = 6004, PaymentAmount = 30.00m }
				});

				Assert.Equal("100.00|Y|APPROVED|2", Row(db, @"SELECT CONCAT_WS('|', Amount, Posted, Trans_Status,
					(SELECT COUNT(*) FROM AR_ACH_Invoice i WHERE i.ACH_Id = a.ACH_Id AND i.Deposit_Check_Detail_Id > 1)) FROM AR_ACH a WHERE ACH_Id = @p0", trans.Id));
				Assert.Equal(0.00m, db.Scalar("SELECT SUM(Net_Due) FROM AR_Invoice WHERE Invoice_Number IN (6003, 6004)"));
				// The test gateway is asked for the business's transactions with status S. A
				// single 100.00 entry, 70.00 + 30.00, means both invoices were captured in one
				// charge.
				using (var web = new WebClient()) {
					var charged = JArray.Parse(web.DownloadString(Seed.Gateway + "integrapay/businesses/" + business + "/transactions?status=S"));
					Assert.Equal(100.00m, (decimal)Assert.Single(charged)["Amount"]);
				}
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM LockTable"));
			}
		}

		[Fact]
		public void PaymentReopensClosedPeriodOfToday() {
			using (var db = Seed.StandardCompany()) {
				// Closing every period includes today's.
				db.Execute("UPDATE GL_Accounting_Period SET Status = 'C'");

				// PaymentsEnabled is expected to reopen today's closed period, turning Status C
				// into R, and to report payments as enabled.
				Assert.True(new PaymentClient(db.ConnectionString, "tester").PaymentsEnabled());
				Assert.Equal("R", db.Scalar("SELECT Status FROM GL_Accounting_Period"));
			}
		}

		[Fact]
		public void ReversalInClosedPeriodRaisesInvoiceForCustomerWithoutActiveBillingProfile() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				var card = AddCard(client, Seed.Customer);
				AddInvoice(db, Seed.Customer, 5004, 120.00m);
				var trans = client.MakePayment(card, new List<IPaymentInvoice> { new InvoicePayment { InvoiceNumber = 5004, PaymentAmount = 120.00m } });
				// The customer's billing rows are made inactive and all periods closed after the
				// payment, so the reversal meets both conditions.
				db.Execute("UPDATE AR_Customer_Bill SET Inactive = 'Y' WHERE Customer_Bill_Id > 1");
				db.Execute("UPDATE GL_Accounting_Period SET Status = 'C'");

				var result = new PostPayments("tester", db.ConnectionString, "MAIN", db.MerchantId, TransactionGroup.CreditCards, true, DateTime.Today).ReversePosting(trans.Id);

				Assert.False(result.HasProblems);
				// The reversal raises a new invoice, numbered above 5004, for the full 120.00 on
				// Customer_Bill_Id 1.
				Assert.Equal("120.00|1", Row(db, "SELECT CONCAT_WS('|', Net_Due, Customer_Bill_Id) FROM AR_Invoice WHERE Invoice_Number > 5004"));
			}
		}

		[Fact]
		public void RefusesPaymentsWhenEftIsOff() {
			using (var db = Seed.StandardCompany()) {
				// Turning Use_EFT_API off must make PaymentsEnabled false and MakePayment throw
				// before any row is written.
				db.Execute("UPDATE SS_Setup_Modules SET Use_EFT_API = 'N'");
				var client = new PaymentClient(db.ConnectionString, "tester");
				// The card is never stored at the gateway; the call is expected to fail first.
				var card = new CreditCardInfo { CustomerNumber = Seed.Customer, Token = "unused" };

				Assert.False(client.PaymentsEnabled());
				Assert.Throws<InvalidOperationException>(() => client.MakePayment(card, 10.00m, DetailType.UnappliedCash, null));
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM AR_ACH WHERE ACH_Id > 1"));
			}
		}

		[Fact]
		public void RefusesPaymentsWithoutAccountingPeriodForToday() {
			using (var db = Seed.StandardCompany()) {
				// With no accounting period rows at all, today has no period and capture must
				// throw AccountPeriodClosedException.
				db.Execute("DELETE FROM GL_Accounting_Period");
				var client = new PaymentClient(db.ConnectionString, "tester");
				var card = new CreditCardInfo { CustomerNumber = Seed.Customer, Token = "unused" };

				Assert.Throws<AccountPeriodClosedException>(() => client.CaptureTransaction(new Transaction { PaymentInfo = card, CustomerNumber = Seed.Customer, TypeUIAM = DetailType.UnappliedCash, Amount = 10.00m }));
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM AR_ACH WHERE ACH_Id > 1"));
			}
		}

		[Fact]
		public void DeclinedChargeKeepsResponseAndThrows() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "tester");
				var card = AddCard(client, Seed.Customer);
				// The test expects a charge of 20.13 to be declined.
				AddInvoice(db, Seed.Customer, 5003, 20.13m);

				Assert.Throws<SedonaEftException>(() => client.MakePayment(card, new List<IPaymentInvoice> { new InvoicePayment { InvoiceNumber = 5003, PaymentAmount = 20.13m } }));

				// The declined attempt is kept as response D, code U02, REJECTED and unposted, and
				// the invoice still owes 20.13.
				Assert.Equal("D|U02|REJECTED|N", Row(db, "SELECT CONCAT_WS('|', Response_Type, Response_Code, Trans_Status, Posted) FROM AR_ACH WHERE ACH_Id > 1"));
				Assert.Equal(20.13m, db.Scalar("SELECT Net_Due FROM AR_Invoice WHERE Invoice_Number = 5003"));
			}
		}

		[Fact]
		public void RefusesInvoiceReferenceThatIsNotNumber() {
			using (var db = Seed.StandardCompany()) {
				var card = new CreditCardInfo { CustomerNumber = Seed.Customer, Token = "unused" };

				Assert.Throws<ArgumentOutOfRangeException>(() => new PaymentClient(db.ConnectionString, "tester").MakePayment(card, 10.00m, DetailType.Invoice, "INV-1"));
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM AR_ACH WHERE ACH_Id > 1"));
			}
		}

		/// <summary>
		/// Every call stores the same card details for the given customer and returns the client's
		/// card info.
		/// </summary>
		private static CreditCardInfo AddCard(PaymentClient client, string customer) {
			return client.AddCreditCard(customer, "Pat Payer", "4111111111111111", "12", "2030", "123", "1 Main St", "62701");
		}

		private static void AddInvoice(CompanyDatabase db, string customer, int number, decimal amount) {
			// One invoice row is inserted per AR_Customer_Bill row of the customer, dated today in
			// the customer's branch, with Amount and Net_Due both set to the amount.
			db.Execute(@"INSERT INTO AR_Invoice (Invoice_Number, Customer_Id, Customer_Bill_Id, Invoice_Date, Amount, Net_Due, Branch_Id)
				SELECT @p0, c.Customer_Id, b.Customer_Bill_Id, CURDATE(), @p1, @p1, c.Branch_Id
				FROM AR_Customer c JOIN AR_Customer_Bill b ON b.Customer_Id = c.Customer_Id WHERE c.Customer_Number = @p2", number, amount, customer);
		}

		private static string Row(CompanyDatabase db, string sql, params object[] args) {
			// Convert.ToString turns a null or DBNull scalar into an empty string, so a missing
			// row compares as "".
			return Convert.ToString(db.Scalar(sql, args));
		}
	}
}
