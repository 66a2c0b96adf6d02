/*
 * These tests call the handlers and data services that the desktop program uses, each test on a
 * fresh seeded company database. Some handlers are built from a connection factory that names the
 * database, others from its connection string. The helpers insert invoices and build a
 * ready-to-submit card payment, and many tests start from these. Results are checked either
 * through the handlers' own reads or through direct queries on the stored rows. The ACH batch test
 * reaches the handler's connection type through reflection and passes it as dynamic.
 */
using System;
using System.Linq;
using ComBase.QualelixOffice;
using PaymentProcessing.Data;
using PaymentProcessing.Data.ACHMetaData;
using PaymentProcessing.Data.Branches;
using PaymentProcessing.Data.Collections;
using PaymentProcessing.Data.Customers;
using PaymentProcessing.Data.GeneralLedger;
using PaymentProcessing.Data.Payments;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.DataServices;
using PaymentProcessing.Models;
using PaymentProcessing.Models.ACHMetaData;
using PaymentProcessing.Models.Collections;
using PaymentProcessing.Models.Deposits;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors;
using System.Data;
using Xunit;

namespace PaymentProcessing.Tests {
	/// <summary>
	/// The lookups and records that the desktop program reads and writes through the handlers.
	/// </summary>
	public class LookupTests {
		/// <summary>
		/// The factory opens the same test database by name, under company id 1.
		/// </summary>
		private static IQualelixConnectionFactory Factory(CompanyDatabase db) {
			return new QualelixConnectionFactory(1, "Test company", "localhost", db.Name, "");
		}

		private static int CustomerId(CompanyDatabase db) {
			return Convert.ToInt32(db.Scalar("SELECT Customer_Id FROM AR_Customer WHERE Customer_Number = @p0", Seed.Customer));
		}

		private static void AddInvoice(CompanyDatabase db, int number, decimal amount, DateTime date) {
			db.Execute("INSERT INTO AR_Invoice (Invoice_Number, Customer_Id, Amount, Net_Due, Invoice_Date) VALUES (@p0, @p1, @p2, @p2, @p3)",
				number, CustomerId(db), amount, date);
		}

		/// <summary>
		/// Builds a READY, unsubmitted, live card sale of type "I" on hold for today, under the
		/// seeded merchant. InvoiceNumber defaults to an empty string when no invoice is meant.
		/// </summary>
		private static AchTransaction CardPayment(CompanyDatabase db, decimal amount, string invoiceNumber = "") {
			return new AchTransaction {
				CustomerNumber = Seed.Customer, Description = "Card payment", IsCreditCard = true, TypeUAIM = "I",
				InvoiceNumber = invoiceNumber, InvoiceAmount = amount, Submitted = "N", HoldDate = DateTime.Today,
				AchToken = "mth_card", MerchantId = db.MerchantId, TransStatus = "READY", CardType = "VISA",
				LastFourDigits = "1111", PaymentMethodCode = "CC", CreditCardExpirationMonth = "12",
				CreditCardExpirationYear = "2030", NameOnCreditCard = "Pat Payer", IsSale = true, IsCredit = "N",
				UserCode = "TESTER", BatchOrLive = "L", Posted = "N", ReadyToPost = "N"
			};
		}

		[Fact]
		public void UnknownAchIdHasNoTransaction() {
			using (var db = Seed.StandardCompany()) {
				// An unknown ACH id yields null, not an exception.
				Assert.Null(new ACHTransactionHandler(db.ConnectionString).GetTransaction(12345));
			}
		}

		[Fact]
		public void MetadataListsResponseCodesBanksAndPaymentMethods() {
			using (var db = Seed.StandardCompany()) {
				db.Execute("INSERT INTO SEFT_ACH_ResponseCodes (Code, Name, Description) VALUES ('U02', 'ACCOUNT NOT APPROVED', 'Not approved')");
				db.Execute("INSERT INTO SEFT_ACH_IntegraPay_ResponseCodes (Code, Name, Description) VALUES ('R01', 'Insufficient funds', 'NSF')");
				db.Execute("INSERT INTO AR_Payment_Method (Payment_Method_Code, Description) VALUES ('CC', 'Credit card')");
				db.Execute("INSERT INTO AR_Payment_Method (Payment_Method_Code, Description, Inactive) VALUES ('OLD', 'Retired', 'Y')");
				var handler = new ACHMetadataHandler(Factory(db));

				// Each processor type reads its response codes from its own table, so the two
				// lists do not mix.
				Assert.Equal(new[] { "U02" }, handler.GetResponseCodes(ProcessorType.Forte).Select(c => c.Code));
				Assert.Equal("Insufficient funds", handler.GetResponseCodes(ProcessorType.IntegraPay).Single().Name);

				// AddBankToList returns the new Bank_Id. The default list shows only the added
				// bank, while passing true adds the one other bank, giving two.
				var bankId = handler.AddBankToList(new Bank { Code = "021000021", Description = "First Bank", RoutingNumber = "021000021", CustomerBank = "Y" });
				Assert.True(bankId > 1);
				var bank = handler.GetBankList().Single();
				Assert.Equal((bankId, "First Bank", "021000021"), (bank.BankId, bank.Description, bank.RoutingNumber));
				Assert.Equal(2, handler.GetBankList(true).Count);

				// Inactive payment methods ("OLD" here) are left out unless true is passed.
				Assert.Contains("CC", handler.GetPaymentMethods().Select(m => m.PaymentMethodCode));
				Assert.DoesNotContain("OLD", handler.GetPaymentMethods().Select(m => m.PaymentMethodCode));
				Assert.Contains("OLD", handler.GetPaymentMethods(true).Select(m => m.PaymentMethodCode));
			}
		}

		[Fact]
		public void BranchesOfMerchantCustomerAndDefaults() {
			using (var db = Seed.StandardCompany()) {
				db.Execute("INSERT INTO AR_Branch (Branch_Code, Description) VALUES ('EAST', 'East branch')");
				db.Execute("INSERT INTO AR_Branch (Branch_Code, Description, Inactive) VALUES ('WEST', 'West branch', 'Y')");
				db.Execute("UPDATE AR_Setup_Defaults SET Branch_Id = (SELECT Branch_Id FROM AR_Branch WHERE Branch_Code = 'EAST')");
				var handler = new BranchHandler(Factory(db));

				var branches = handler.GetBranches();
				// The first entry is always the "<ANY>" placeholder, and inactive branches appear
				// only when true is passed.
				Assert.Equal("<ANY>", branches[0].Code);
				Assert.Contains("EAST", branches.Select(b => b.Code));
				Assert.DoesNotContain("WEST", branches.Select(b => b.Code));
				Assert.Contains("WEST", handler.GetBranches(true).Select(b => b.Code));

				// The merchant's branch is MAIN. An unknown merchant gives an empty list, not
				// null.
				Assert.Equal(new[] { "MAIN" }, handler.GetBranchInfoByMerchantId(db.MerchantId).Select(b => b.Code));
				Assert.Empty(handler.GetBranchInfoByMerchantId("no such merchant"));
				Assert.Equal("Main branch", handler.GetCustomerBranch(Seed.Customer).Description);
				// The default branch comes from AR_Setup_Defaults, which this test set to EAST.
				Assert.Equal("EAST", handler.GetDefaultBranch().Code);
			}
		}

		[Fact]
		public void GLAccountsAndCategoryCodes() {
			using (var db = Seed.StandardCompany()) {
				db.Execute("INSERT INTO GL_Account (Account_Code, Description, Account_Type_Code) VALUES ('4000', 'Sales', 'I')");
				db.Execute("INSERT INTO AR_Category (Category_Code, Description) VALUES ('SVC', 'Service')");
				db.Execute("INSERT INTO AR_Category (Category_Code, Description, Inactive) VALUES ('OLD', 'Retired', 'Y')");
				var handler = new AccountHandler(Factory(db));

				// The account type code is returned alongside the description, and inactive
				// categories appear only when true is passed.
				var account = handler.GetGLAccounts().Single(a => a.Code == "4000");
				Assert.Equal(("Sales", "I"), (account.Description, account.AccountType));
				Assert.Contains("SVC", handler.GetCategoryCodes().Select(c => c.Code));
				Assert.DoesNotContain("OLD", handler.GetCategoryCodes().Select(c => c.Code));
				Assert.Contains("OLD", handler.GetCategoryCodes(true).Select(c => c.Code));
			}
		}

		[Fact]
		public void CustomerInfoInvoicesAndBillingAddresses() {
			using (var db = Seed.StandardCompany()) {
				AddInvoice(db, 5001, 100m, DateTime.Today.AddDays(-10));
				AddInvoice(db, 5002, 40m, DateTime.Today);
				// AddTransaction returns the new ACH id, and AddAchInvoice links invoice 5002 to
				// it. GetInvoicesForTransaction relies on that link.
				var achId = new ACHTransactionHandler(db.ConnectionString).AddTransaction(CardPayment(db, 40m));
				new ACHTransactionHandler(db.ConnectionString).AddAchInvoice(achId, 5002, 40m);
				var handler = new CustomerHandler(Factory(db));

				var customer = handler.GetCustomerInfo(Seed.Customer);
				// The asserted values show where the seeded address lands: Ge1Description holds
				// the city, Ge2Short the state and Ge3Description the postal code.
				Assert.Equal(("Test Customer", "1 Main St", "Springfield", "IL", "62701"),
					(customer.BusinessName, customer.Address1, customer.Ge1Description, customer.Ge2Short, customer.Ge3Description));
				Assert.Equal(new[] { 5001, 5002 }, handler.GetCustomerInvoices(Seed.Customer).Select(i => i.InvoiceNumber));
				var invoice = handler.GetInvoicesForTransaction(achId).Single();
				Assert.Equal((5002, 40m), (invoice.InvoiceNumber, invoice.NetDue));
				Assert.Equal("1 Main St", handler.GetBillingAddresses(Seed.Customer).Single().Address1);

				// Passing true stores the print-cycle flag as "Y".
				handler.UpdateCustomerPrintCycleInvoice(Seed.Customer, true);
				Assert.Equal("Y", handler.GetCustomerInfo(Seed.Customer).PrintCycleInvoices);
			}
		}

		[Fact]
		public void TransactionIsAddedReadAndUpdated() {
			using (var db = Seed.StandardCompany()) {
				AddInvoice(db, 5001, 100m, DateTime.Today);
				db.Execute("INSERT INTO AR_Payment_Method (Payment_Method_Code, Description) VALUES ('CC', 'Credit card')");
				var handler = new ACHTransactionHandler(db.ConnectionString);
				var payment = CardPayment(db, 100m, "5001");
				// Setting the reference lets the string overload of GetTransaction find the ACH
				// id. An unknown reference returns 0, not null.
				payment.TransactionReference = "trn_ref1";
				var achId = handler.AddTransaction(payment);

				var stored = handler.GetTransaction(achId);
				// The branch code MAIN is not set on the payment; the stored transaction reports
				// the branch of the seeded data.
				Assert.Equal((Seed.Customer, "MAIN", "5001", 100m, "READY", "CC", "2030"),
					(stored.CustomerNumber, stored.BranchCode, stored.InvoiceNumber, stored.InvoiceAmount, stored.TransStatus, stored.PaymentMethodCode, stored.CreditCardExpirationYear));
				Assert.Equal(achId, handler.GetTransaction("trn_ref1"));
				Assert.Equal(0, handler.GetTransaction("no such reference"));

				var detail = handler.GetTransactionDetail(achId);
				// The detail joins month and year into one expiration string, so "12" and "2030"
				// become "12/2030".
				Assert.Equal((5001, "12/2030", 100m), (detail.InvoiceNumber, detail.CreditCardExpirationDate, detail.Amount));

				stored.InvoiceAmount = 75m;
				stored.SubmittedDate = DateTime.Today;
				stored.Voided = "Y";
				stored.VoidReason = "Customer request";
				// UpdateTransaction writes the changed amount, submit date, void flag and void
				// reason, and all four are read back.
				handler.UpdateTransaction(stored);
				var updated = handler.GetTransaction(achId);
				Assert.Equal((75m, DateTime.Today, "Y", "Customer request"), (updated.InvoiceAmount, updated.SubmittedDate, updated.Voided, updated.VoidReason));

				// OldestApproved returns null while no row is APPROVED. Once this row is approved,
				// it returns today, the date the row was entered.
				Assert.Null(handler.OldestApproved(30));
				db.Execute("UPDATE AR_ACH SET Trans_Status = 'APPROVED' WHERE ACH_Id = @p0", achId);
				Assert.Equal(DateTime.Today, handler.OldestApproved(30));

				// The call returns true and stores Inactive as "Y".
				Assert.True(handler.SetInactiveFieldOnTransaction(achId, true));
				Assert.Equal("Y", handler.GetTransaction(achId).Inactive);
			}
		}

		[Fact]
		public void BankTransactionIsUpdatedNewAndAfterFetchKeepingItsBank() {
			using (var db = Seed.StandardCompany()) {
				db.Execute("INSERT INTO AR_Bank (Code, Description, Routing_Number) VALUES ('FIRST', 'First bank', '021000021')");
				var handler = new TransactionHandler(db.ConnectionString);
				// Bank details travel in BankPaymentInfo, and the bank is named by its code,
				// FIRST.
				var trans = new Transaction { CustomerNumber = Seed.Customer, TypeUIAM = DetailType.UnappliedCash, Amount = 25.00m, BatchOrLive = "L",
					PaymentInfo = new BankPaymentInfo { BankCode = "FIRST", AccountName = "Pat Payer", SavingsOrChecking = "C", Token = "mth_bank" } };
				handler.Add(trans);

				// The row is updated twice, once from the object Add used and once from a Fetch
				// result. The bank link must survive both updates.
				handler.Update(trans);
				var fetched = handler.Fetch(trans.Id);
				handler.Update(fetched);

				Assert.Equal("FIRST", ((BankPaymentInfo)fetched.PaymentInfo).BankCode);
				Assert.Equal("FIRST", db.Scalar("SELECT b.Code FROM AR_ACH a JOIN AR_Bank b ON b.Bank_Id = a.Bank_Id WHERE a.ACH_Id = @p0", trans.Id));
			}
		}

		[Fact]
		public void TransactionListFiltersPagesAndTotals() {
			using (var db = Seed.StandardCompany()) {
				db.Execute("INSERT INTO AR_Payment_Method (Payment_Method_Code, Description) VALUES ('CC', 'Credit card')");
				// Links the customer's stored card token mth_card to the CC method. This link is
				// where the payment method code in the listing comes from.
				db.Execute("INSERT INTO AR_Customer_CC (Customer_Id, ACH_Direct_Token, Payment_Method_Id) SELECT @p0, 'mth_card', MAX(Payment_Method_Id) FROM AR_Payment_Method", CustomerId(db));
				var handler = new ACHTransactionHandler(db.ConnectionString);
				// Three READY card payments of 10, 20 and 30 are followed by a card refund of 5
				// and a non-card payment of 50. The 30 payment is then made inactive.
				var ids = new[] { 10m, 20m, 30m }.Select(a => handler.AddTransaction(CardPayment(db, a))).ToList();
				var refund = CardPayment(db, 5m);
				refund.IsCredit = "Y";
				handler.AddTransaction(refund);
				var bank = CardPayment(db, 50m);
				bank.IsCreditCard = false;
				handler.AddTransaction(bank);
				handler.SetInactiveFieldOnTransaction(ids[2], true);

				// The active READY card rows are 10, 20 and the refund, so there are three rows,
				// and the total is 10 + 20 - 5 = 25. Page 2 of two rows holds only the third row,
				// which is the refund shown as -5.
				var filters = new AchTransactionFilters { CreditCard = "Y", TransactionStatus = "READY", HoldDate = DateTime.Today,
					MerchantId = db.MerchantId, ApplyPaging = true, PageNum = 2, PageRows = 2 };
				var page = handler.GetAchTransactions(filters);
				Assert.Equal((3, 25m), (filters.TotalRows, filters.TotalAmount));
				Assert.Equal(-5m, page.Single().InvoiceAmount);
				Assert.Equal("CC", page.Single().PaymentMethodCode);

				// With inactive rows included and the raw WHERE and ORDER BY clauses applied, the
				// amounts of 20 or more come back as 50, 30 and 20, and the count reflects that
				// filter.
				filters = new AchTransactionFilters { IncludeInactive = true, HoldDate = DateTime.Today, WhereClause = "Amount >= 20", OrderByClause = "Amount DESC" };
				Assert.Equal(new[] { 50m, 30m, 20m }, handler.GetAchTransactions(filters).Select(t => t.InvoiceAmount));
				Assert.Equal(3, filters.TotalRows);
			}
		}

		[Fact]
		public void AchInvoicesAreAddedUpdatedAndDeleted() {
			using (var db = Seed.StandardCompany()) {
				AddInvoice(db, 5001, 100m, DateTime.Today.AddDays(-1));
				AddInvoice(db, 5002, 60m, DateTime.Today);
				var handler = new ACHTransactionHandler(db.ConnectionString);
				var achId = handler.AddTransaction(CardPayment(db, 160m));
				// AddAchInvoice returns the link id and marks the invoice as having a pending EFT.
				var first = handler.AddAchInvoice(achId, 5001, 100m);
				var second = handler.AddAchInvoice(achId, 5002, 60m);
				Assert.Equal("Y", db.Scalar("SELECT Has_Pending_EFT FROM AR_Invoice WHERE Invoice_Number = 5002"));

				// The update changes only the linked amount, to 50. InvoiceNetDue still shows the
				// invoice's own 60.
				handler.UpdateAchInvoice(second, achId, 5002, 50m, 1);
				var invoices = handler.GetAchInvoices(achId);
				Assert.Equal(new[] { (first, 5001, 100m, 100m), (second, 5002, 50m, 60m) },
					invoices.Select(i => (i.AchInvoiceId, i.InvoiceNumber, i.InvoiceAmount, i.InvoiceNetDue)));

				handler.DeleteAchInvoice(first);
				Assert.Equal(new[] { 5002 }, handler.GetAchInvoices(achId).Select(i => i.InvoiceNumber));
			}
		}

		[Fact]
		public void AchRecordLockIsExclusiveUntilReleased() {
			using (var db = Seed.StandardCompany()) {
				var handler = new ACHTransactionHandler(db.ConnectionString);
				var achId = handler.AddTransaction(CardPayment(db, 10m));

				// The first caller gets the lock. A second caller is refused with a message that
				// names the first holder, until ReleaseLockTableId frees it.
				var held = handler.LockAchRecord(achId, "FIRST");
				Assert.True(held.LockAcquired());
				var refused = handler.LockAchRecord(achId, "SECOND");
				Assert.False(refused.LockAcquired());
				Assert.Contains("FIRST", refused.ErrMsg);

				handler.ReleaseLockTableId(held.LockTableId);
				Assert.True(handler.LockAchRecord(achId, "SECOND").LockAcquired());
			}
		}

		[Fact]
		public void DepositBatchTransactionsAreTheChecksOfTheBatch() {
			using (var db = Seed.StandardCompany()) {
				var handler = new ACHTransactionHandler(db.ConnectionString);
				var achId = handler.AddTransaction(CardPayment(db, 10m));
				handler.AddTransaction(CardPayment(db, 20m));
				// The batch gets one check linked to an ACH row and one with no ACH id. Only the
				// linked check is returned as a transaction.
				db.Execute("INSERT INTO AR_Deposit_Batch (Description) VALUES ('CC batch')");
				db.Execute("INSERT INTO AR_Deposit_Check (Deposit_Batch_Id, ACH_Id, Amount) SELECT MAX(Deposit_Batch_Id), @p0, 10 FROM AR_Deposit_Batch", achId);
				db.Execute("INSERT INTO AR_Deposit_Check (Deposit_Batch_Id, Amount) SELECT MAX(Deposit_Batch_Id), 7 FROM AR_Deposit_Batch");
				var batchId = Convert.ToInt32(db.Scalar("SELECT MAX(Deposit_Batch_Id) FROM AR_Deposit_Batch"));

				Assert.Equal(new[] { achId }, handler.GetDepositBatchTransactions(batchId).Select(t => t.AchId));
			}
		}

		[Fact]
		public void RecentPaymentsAndTransactionStatus() {
			using (var db = Seed.StandardCompany()) {
				AddInvoice(db, 5001, 100m, DateTime.Today);
				var handler = new ACHTransactionHandler(db.ConnectionString);
				var ids = new[] { 10m, 20m, 30m, 40m }.Select(a => handler.AddTransaction(CardPayment(db, a, "5001"))).ToList();
				for (var i = 0; i < ids.Count; i++) {
					// Each payment is entered one day later than the one before it, so the last
					// payment is the newest.
					db.Execute("UPDATE AR_ACH SET Entered_Date = @p0 WHERE ACH_Id = @p1", DateTime.Today.AddDays(i), ids[i]);
				}
				// The newest payment becomes PREVIOUSLYFUNDED and gets a submit date.
				db.Execute("UPDATE AR_ACH SET Trans_Status = 'PREVIOUSLYFUNDED', Submit_Date = @p0 WHERE ACH_Id = @p1", DateTime.Today, ids[3]);
				var service = new TransactionDataService(db.ConnectionString);

				var items = service.GetPaymentLineItems(Seed.Customer);
				// Only the three most recent payments are listed, newest first, with amounts
				// formatted as currency in the current culture.
				Assert.Equal(new[] { 40m, 30m, 20m }.Select(a => $"{a:C}"), items.Select(i => i.Amount));
				// The status is shown as "PREV FUNDED", the method as card type plus last four
				// digits, and the submit date as a short date string.
				Assert.Equal(("PREV FUNDED", "VISA 1111", 5001, DateTime.Today.ToString("d")), (items[0].Status, items[0].Method, items[0].InvoiceNumber, items[0].SubmitDate));
				// A payment with no submit date shows an empty string.
				Assert.Equal("", items[1].SubmitDate);

				// A READY row maps to Ready, and an unknown id maps to None.
				Assert.Equal(TransactionStatus.Ready, service.GetTransactionStatus(ids[0]));
				Assert.Equal(TransactionStatus.None, service.GetTransactionStatus(12345));
			}
		}

		[Fact]
		public void DepositRecordsAreWrittenAndReadBack() {
			using (var db = Seed.StandardCompany()) {
				AddInvoice(db, 5001, 100m, DateTime.Today);
				db.Execute("INSERT INTO AR_Payment_Method (Payment_Method_Code, Description) VALUES ('CC', 'Credit card')");
				db.Execute("INSERT INTO AR_Deposit_Batch (Description) VALUES ('CC batch')");
				var achId = new ACHTransactionHandler(db.ConnectionString).AddTransaction(CardPayment(db, 100m, "5001"));
				var service = new TransactionDataService(db.ConnectionString);

				var batch = service.GetDepositBatch("CC batch");
				// The totals accumulate: 100 and then 25 give a tape total of 125.
				Assert.True(service.UpdateDepositBatchTotals(batch.DepositBatchId, 100m, 100m));
				Assert.True(service.UpdateDepositBatchTotals(batch.DepositBatchId, 25m, 25m));
				Assert.Equal(125m, service.GetDepositBatch("CC batch").TapeTotal);

				var check = new DepositCheck { DepositBatchId = batch.DepositBatchId, TransactionDate = DateTime.Today, PaymentMethod = "CC",
					PayeeType = PayeeType.Customer, CustomerNumber = Seed.Customer, VendorCode = "", EmployeeCode = "", Other = "",
					CheckNumber = "ACH Processing", CheckDate = DateTime.Today, Amount = 100m, Memo = "memo", BranchCode = "MAIN", HasImage = "N" };
				// The new check is tied to the ACH id, and GetDepositCheck finds it by that id.
				var checkId = service.CreateDepositCheck(check, achId);
				Assert.True(checkId > 1);
				var read = service.GetDepositCheck(achId);
				Assert.Equal((checkId, "CC", Seed.Customer, 100m, "MAIN", PayeeType.Customer), (read.Id, read.PaymentMethod, read.CustomerNumber, read.Amount, read.BranchCode, read.PayeeType));

				var detailId = service.CreateDepositCheckDetail(new DepositCheckDetail { DepositBatchId = batch.DepositBatchId, DepositCheckId = checkId,
					DetailType = DetailType.Invoice, UnappliedCashId = 1, AdvancedDepositId = 1, InvoiceNumber = 5001, AccountCode = "", Amount = 100m, CategoryCode = "" });
				Assert.True(detailId > 1);
				var detail = service.GetDepositCheckDetailRecords(checkId).Single();
				Assert.Equal((detailId, DetailType.Invoice, 5001, 100m), (detail.Id, detail.DetailType, detail.InvoiceNumber, detail.Amount));

				var invoiceId = Convert.ToInt32(db.Scalar("SELECT Invoice_Id FROM AR_Invoice WHERE Invoice_Number = 5001"));
				// Sets the invoice as fully paid: 100 paid, 0 due.
				db.Execute("UPDATE AR_Invoice SET Payment = 100, Net_Due = 0 WHERE Invoice_Id = @p0", invoiceId);
				// Adjusting by 40 moves it from payment to net due, which gives 60 paid and 40
				// due.
				Assert.True(service.AdjustInvoicePaymentAndNetDue(invoiceId, 40m));
				Assert.Equal("60.00/40.00", db.Scalar("SELECT CONCAT(Payment, '/', Net_Due) FROM AR_Invoice WHERE Invoice_Id = @p0", invoiceId));
			}
		}

		[Fact]
		public void UnappliedCashAndAdvanceDepositsAreWrittenReadAndZeroed() {
			using (var db = Seed.StandardCompany()) {
				var service = new TransactionDataService(db.ConnectionString);
				// The cash is created with a null job, and the deposit with job "J-7".
				var cashId = service.CreateUnappliedCash(1, Seed.Customer, DateTime.Today, 30m, null);
				var depositId = service.CreateAdvanceDeposit(1, Seed.Customer, DateTime.Today, "J-7", 50m, null);

				var cash = service.GetPaymentApplication(DetailType.UnappliedCash, cashId);
				// An unapplied cash record with no job reports JobNumber as "0".
				Assert.Equal((cashId, CustomerId(db), 30m, "0"), (cash.Id, cash.CustomerId, cash.Amount, cash.JobNumber));
				var deposit = service.GetPaymentApplication(DetailType.AdvancedDeposit, depositId);
				Assert.Equal((depositId, 50m, "J-7"), (deposit.Id, deposit.Amount, deposit.JobNumber));

				// Zeroing the deposit sets only its own amount to 0 and leaves the cash record at
				// 30.
				Assert.True(service.ZeroPaymentApplication(deposit));
				Assert.Equal(0m, service.GetPaymentApplication(DetailType.AdvancedDeposit, depositId).Amount);
				Assert.Equal(30m, service.GetPaymentApplication(DetailType.UnappliedCash, cashId).Amount);
			}
		}

		[Fact]
		public void SettlementsAreFoundByCustomerTraceAchAndToken() {
			using (var db = Seed.StandardCompany()) {
				// The first two rows share ACH id, customer and trace but differ in token. The
				// third row belongs to another customer.
				db.Execute("INSERT INTO AR_ACH_Settlement (ACH_Id, Customer_Number, Trace_Number, Settlement_Id) VALUES (7, @p0, 'trace-1', 'stl_1')", Seed.Customer);
				db.Execute("INSERT INTO AR_ACH_Settlement (ACH_Id, Customer_Number, Trace_Number, Settlement_Id) VALUES (7, @p0, 'trace-1', 'stl_2')", Seed.Customer);
				db.Execute("INSERT INTO AR_ACH_Settlement (ACH_Id, Customer_Number, Trace_Number, Settlement_Id) VALUES (8, 'C200', 'trace-2', 'stl_3')");
				var handler = new SettlementHandler(db.ConnectionString);

				// The customer and trace lookups each return both shared rows. The ACH id and
				// token lookups each return one row.
				Assert.Equal(2, handler.GetSettlementsByCustomer(Seed.Customer).Count);
				Assert.Equal(2, handler.GetSettlementsByTrace("trace-1").Count);
				var byAch = handler.GetSettlementsByAchId(8).Single();
				Assert.Equal("stl_3 trace-2", byAch.SettlementId + " " + byAch.TraceNumber);
				Assert.Single(handler.GetSettlementsByToken("stl_2"));
			}
		}

		[Fact]
		public void SettlementUpdateWritesTheItemsValuesToItsRow() {
			using (var db = Seed.StandardCompany()) {
				db.Execute("INSERT INTO AR_ACH_Settlement (ACH_Id, Customer_Number, Trace_Number, Settlement_Id) VALUES (7, @p0, 'trace-1', 'stl_1')", Seed.Customer);
				db.Execute("INSERT INTO AR_ACH_Settlement (ACH_Id, Customer_Number, Trace_Number, Settlement_Id) VALUES (8, @p0, 'trace-2', 'stl_2')", Seed.Customer);
				var handler = new SettlementHandler(db.ConnectionString);
				var item = handler.GetSettlementsByToken("stl_2").Single();
				item.Posted = true;
				item.SettlementAmount = 19.05m;
				item.SettlementResponse = "Funded";

				// Update writes the item's posted flag, amount and response to its own row. The
				// other row keeps its defaults: "N", 0.00 and an empty response.
				handler.Update(item);

				Assert.Equal("8|trace-2|Y|19.05|Funded,7|trace-1|N|0.00|", db.Scalar(@"SELECT GROUP_CONCAT(CONCAT_WS('|', ACH_Id, Trace_Number, Posted, Settlement_Amount, Settlement_response)
					ORDER BY ACH_Settlement_Id DESC) FROM AR_ACH_Settlement"));
			}
		}

		[Fact]
		public void ErrorLogAndCollectionEventsAreWritten() {
			using (var db = Seed.StandardCompany()) {
				var log = new ErrorLog(db.ConnectionString);
				// This overload takes the message, then the object name, then the method name, and
				// it records no procedure and error number 0.
				log.Add("Card declined", "PaymentForm", "Pay");
				Assert.Equal("Card declined", db.Scalar("SELECT Description FROM ErrorLog"));
				var bank = new Bank { Code = "021000021", Description = "First Bank", RoutingNumber = "021000021", CustomerBank = "Y" };
				// The first insert succeeds, and the identical second insert is expected to throw.
				new ACHMetadataHandler(Factory(db)).AddBankToList(bank);
				// This overload takes the object name, the method name and the thrown exception.
				log.Add("BankForm", "Save", Assert.ThrowsAny<Exception>(() => new ACHMetadataHandler(Factory(db)).AddBankToList(bank)));
				// A database error keeps its error number (MariaDB's duplicate key) and procedure.
				Assert.Equal("PaymentForm|Pay||0 // BankForm|Save|Bank_Add|1062",
					db.Scalar("SELECT GROUP_CONCAT(CONCAT_WS('|', ObjectName, MethodName, StoredProc, Sql_Error_Num) ORDER BY ErrorLog_Id SEPARATOR ' // ') FROM ErrorLog"));

				// The event is added by customer number, and the stored row holds the matching
				// Customer_Id.
				var eventId = new CollectionsHandler(db.ConnectionString).Add(new CollectionEvent { CustomerNumber = Seed.Customer,
					CollectionStatusCode = "ACTIVE", CollectionActivityCode = "PAY", CollectionActivityId = 1, PostingDate = DateTime.Today,
					UserCode = "TESTER", Description = "Payment received", Balance = 60m, Payment = 40m });
				Assert.True(eventId > 0);
				Assert.Equal(CustomerId(db), Convert.ToInt32(db.Scalar("SELECT Customer_Id FROM AR_Acct_CEvt WHERE Acct_CEvt_Id = @p0", eventId)));
			}
		}

		[Fact]
		public void AchBatchIsAddedRefreshedUpdatedAndDeleted() {
			using (var db = Seed.StandardCompany())
			using (var connection = LibraryConnection(db)) {
				// The handler takes the library's own SqlConnection and SqlTransaction (the SqlClient stand-in), which
				// this project can't name beside System.Data's, so they are passed as dynamic.
				var handler = new ACHBatchHandler();
				// FundingId is not set here and reads back as an empty string after Refresh.
				var batch = new ACHBatch { BatchCode = "CC-1", SubmittedDate = DateTime.Today, SubmittedBy = "TESTER", Returned = "N",
					PostedDate = DateTime.Today, PostedBy = "TESTER", DepositBatchId = 1, ArchiveFileName = "", TypeCAB = "C", Closed = "N",
					BranchCode = "MAIN", HoldDate = DateTime.Today, MerchantId = db.MerchantId, FundingDate = new DateTime(1899, 12, 30) };
				// Add writes the batch through the given open connection.
				handler.Add(batch, (dynamic)connection);

				var read = new ACHBatch { BatchCode = "CC-1" };
				// Refresh finds the batch by BatchCode alone and fills the other fields of the
				// passed object.
				handler.Refresh(read, (dynamic)connection);
				Assert.Equal(("MAIN", "C", db.MerchantId, "", DateTime.Today), (read.BranchCode, read.TypeCAB, read.MerchantId, read.FundingId, read.HoldDate));

				// The update runs inside a transaction, which is committed before the next Refresh
				// reads the row.
				using (var transaction = connection.BeginTransaction()) {
					read.Closed = "Y";
					read.FundingId = "fnd_1";
					handler.Update(read, (dynamic)connection, (dynamic)transaction);
					transaction.Commit();
				}
				var updated = new ACHBatch { BatchCode = "CC-1" };
				handler.Refresh(updated, (dynamic)connection);
				Assert.Equal(("Y", "fnd_1", "MAIN"), (updated.Closed, updated.FundingId, updated.BranchCode));

				// After the delete, Refresh finds no row and leaves SubmittedBy null.
				handler.Delete(updated, (dynamic)connection);
				var gone = new ACHBatch { BatchCode = "CC-1" };
				handler.Refresh(gone, (dynamic)connection);
				Assert.Null(gone.SubmittedBy);
			}
		}

		private static IDbConnection LibraryConnection(CompanyDatabase db) {
			// Looks the connection type up by name in the handler's own assembly and builds it
			// from the test connection string. It is handed out as IDbConnection so the test can
			// open transactions on it.
			var type = typeof(ACHBatchHandler).Assembly.GetType("System.Data.SqlClient.SqlConnection");
			return (IDbConnection)Activator.CreateInstance(type, db.ConnectionString);
		}
	}
}
