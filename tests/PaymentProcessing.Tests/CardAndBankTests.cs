/*
 * Each test builds a fresh company database with Seed.StandardCompany and drops it at the end of
 * the using block. The tests drive PaymentClient, the merchant processor and the linking and card
 * update runs, then check the outcome with MariaDB queries through db.Scalar. Cards and bank
 * accounts are added three ways: by full number, by an existing gateway token, and by an info
 * object whose number is set through Encrypt. Across these tests the stored rows hold only the
 * last four digits and a gateway token, never the full number or security code.
 */
using System;
using ComBase.SedonaOffice;
using PaymentProcessing.AutoProcesses;
using PaymentProcessing.Data.Processors;
using PaymentProcessing.Models.Payments;
using PaymentProcessing.Processors;
using PaymentProcessing.Processors.Exceptions;
using Xunit;

namespace PaymentProcessing.Tests {
	/// <summary>
	/// Customers' stored cards and bank accounts, their gateway customer token, and the customer linking and card
	/// update runs of the service.
	/// </summary>
	public class CardAndBankTests {
		/// <summary>
		/// Card number whose stored form is checked as card type VISA with last four digits 1111.
		/// </summary>
		private const string Visa = "4111111111111111";

		[Fact]
		public void StoresCardsByNumberByTokenAndByInfo() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString, "clerk");

				var byNumber = client.AddCreditCard(Seed.Customer, "Pat Payer", Visa, "12", "29", "123", "1 Main St", "62701");
				// Added by an existing token: "mth_given" is stored as given, with last four 4242
				// and the type from the "Visa" argument stored as VISA.
				var byToken = client.AddCreditCard(Seed.Customer, "Pat Payer", "mth_given", "4242", "01", "30", null, "1 Main St", "62701", "Visa");
				var info = new CreditCardInfo { CustomerNumber = Seed.Customer, AccountName = "Pat Payer", ExpirationMonth = "06", ExpirationYear = "31" };
				info.Encrypt("5555555555554444");
				client.AddCreditCard(info);

				Assert.StartsWith("mth_", byNumber.Token);
				// All three rows have an empty Card_Number and Security_Code, whichever way the
				// card was added.
				Assert.Equal(3L, db.Scalar("SELECT COUNT(*) FROM AR_Customer_CC WHERE Card_Number = '' AND Security_Code = '' AND Customer_Id = (SELECT Customer_Id FROM AR_Customer WHERE Customer_Number = @p0)", Seed.Customer));
				Assert.Equal("VISA 1111 " + byNumber.Token, db.Scalar("SELECT CONCAT(Card_Type, ' ', Last_Four_Digits, ' ', ACH_Direct_Token) FROM AR_Customer_CC WHERE Customer_CC_Id = @p0", byNumber.Id));
				Assert.Equal("VISA 4242 mth_given", db.Scalar("SELECT CONCAT(Card_Type, ' ', Last_Four_Digits, ' ', ACH_Direct_Token) FROM AR_Customer_CC WHERE Customer_CC_Id = @p0", byToken.Id));
				Assert.Equal("MAST 4444 " + info.Token, db.Scalar("SELECT CONCAT(Card_Type, ' ', Last_Four_Digits, ' ', ACH_Direct_Token) FROM AR_Customer_CC WHERE Customer_CC_Id = @p0", info.Id));
				// One Edit_Log row per add, under the user code "clerk" given to the PaymentClient
				// constructor and keyed by the customer number.
				Assert.Equal(3L, db.Scalar("SELECT COUNT(*) FROM Edit_Log WHERE UserCode = 'clerk' AND KeyData = @p0 AND Comments LIKE 'Added Credit Card%'", Seed.Customer));
			}
		}

		[Fact]
		public void StoresBankAccountsAndRegistersTheirBank() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString);

				// BankRow expects S for this savings account and 6789, the last four digits of the
				// account number.
				var byNumber = client.AddBank(Seed.Customer, "Pat Payer", "000123456789", "021000021", BankAccountType.Savings);
				var byToken = client.AddBank(Seed.Customer, "Pat Payer", "mth_bank", "9876", "021000021", BankAccountType.Checking);
				var info = new BankPaymentInfo { CustomerNumber = Seed.Customer, AccountName = "Pat Payer", BankCode = "011000015", AccountType = BankAccountType.Checking };
				info.Encrypt("55554444");
				client.AddBank(info);

				Assert.StartsWith("mth_", byNumber.Token);
				// Three accounts but two bank codes give two AR_Bank rows, so a code already
				// registered is not registered again.
				Assert.Equal(2L, db.Scalar("SELECT COUNT(*) FROM AR_Bank WHERE Code IN ('021000021', '011000015')"));
				Assert.Equal("021000021 S 6789 " + byNumber.Token, BankRow(db, byNumber.Id));
				Assert.Equal("021000021 C 9876 mth_bank", BankRow(db, byToken.Id));
				Assert.Equal("011000015 C 4444 " + info.Token, BankRow(db, info.Id));
			}
		}

		[Fact]
		public void ReadsStoredCardsAndBanksBack() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString);
				var card = client.AddCreditCard(Seed.Customer, "Pat Payer", Visa, "12", "29", "123", "1 Main St", "62701");
				var bank = client.AddBank(Seed.Customer, "Pat Payer", "000123456789", "021000021", BankAccountType.Savings);
				// A card row with no token, put in directly; GetCustomerCards still gives a single
				// card, the tokenised one.
				db.Execute("INSERT INTO AR_Customer_CC (Customer_Id, Card_Type, Last_Four_Digits) SELECT Customer_Id, 'VISA', '0000' FROM AR_Customer WHERE Customer_Number = @p0", Seed.Customer);

				var cards = client.GetCustomerCards(Seed.Customer);
				var fetched = client.GetCreditCardInfo(card.Id);
				var banks = client.GetCustomerBanks(Seed.Customer);
				var fetchedBank = client.GetBankPaymentInfo(bank.Id);

				Assert.Equal(card.Token, Assert.Single(cards).Token);
				Assert.Equal(new[] { Seed.Customer, "VISA", "1111", "12", "29", card.Token },
					new[] { fetched.CustomerNumber, fetched.CardType, fetched.LastFourDigits, fetched.ExpirationMonth, fetched.ExpirationYear, fetched.Token });
				Assert.Equal(bank.Token, Assert.Single(banks).Token);
				Assert.Equal(new[] { Seed.Customer, "021000021", "6789", bank.Token, "Pat Payer" },
					new[] { fetchedBank.CustomerNumber, fetchedBank.BankCode, fetchedBank.LastFourDigits, fetchedBank.Token, fetchedBank.AccountName });
				Assert.Equal(BankAccountType.Savings, fetchedBank.AccountType);
			}
		}

		[Fact]
		public void DeletesCardsAndBanksAtTheGatewayAndLocally() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString);
				var card = client.AddCreditCard(Seed.Customer, "Pat Payer", Visa, "12", "29", "123", "1 Main St", "62701");
				var card2 = client.AddCreditCard(Seed.Customer, "Pat Payer", "5555555555554444", "06", "31", null, "1 Main St", "62701");
				var bank = client.AddBank(Seed.Customer, "Pat Payer", "000123456789", "021000021", BankAccountType.Savings);
				var bank2 = client.AddBank(Seed.Customer, "Pat Payer", "000987654321", "021000021", BankAccountType.Checking);
				var tokens = new[] { card.Token, card2.Token, bank.Token, bank2.Token };

				client.DeleteCreditCard(card.Id);
				// Deletion works both by id and by the info object read back.
				client.DeleteCreditCard(client.GetCreditCardInfo(card2.Id));
				client.DeleteBank(bank.Id);
				client.DeleteBank(client.GetBankPaymentInfo(bank2.Id));

				Assert.Equal(0L, db.Scalar("SELECT (SELECT COUNT(*) FROM AR_Customer_CC) + (SELECT COUNT(*) FROM AR_Customer_Bank)"));
				var processor = MerchantHandler.CreateProcessor(new MerchantHandler(db.ConnectionString).Fetch(db.MerchantId), db.ConnectionString);
				foreach (var token in tokens) {
					// The gateway now refuses every one of the four tokens, so each delete also
					// reached the gateway.
					Assert.Throws<SedonaEftException>(() => processor.DeletePaymentInfo(new CreditCardInfo { Token = token }));
				}
				// Four delete rows, in order, each keyed by the customer number.
				Assert.Equal("C100,C100,C100,C100", db.Scalar("SELECT GROUP_CONCAT(KeyData ORDER BY Edit_Log_Id) FROM Edit_Log WHERE Edit_Type_AUD = 'D'"));
			}
		}

		[Fact]
		public void KeepsOneGatewayCustomerTokenPerCustomer() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString);

				var created = client.GetCustomerToken(Seed.Customer);
				var stored = client.GetCustomerToken(Seed.Customer);
				// With the stored row gone, the next call must find the customer's token again
				// rather than read it.
				db.Execute("DELETE FROM AR_ACH_Customer");
				var found = client.GetCustomerToken(Seed.Customer);

				Assert.StartsWith("cst_", created);
				Assert.Equal(created, stored);
				Assert.Equal(created, found);
				// The token is stored again under a scope built from the merchant id.
				Assert.Equal(created, db.Scalar("SELECT Customer_Token FROM AR_ACH_Customer WHERE Provider_Scope = @p0", "Forte:" + db.MerchantId));
			}
		}

		[Fact]
		public void LinkingRunGivesUnlinkedCustomersAGatewayCustomerWithTheirTokens() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString);
				client.AddCreditCard(Seed.Customer, "Pat Payer", Visa, "12", "29", "123", "1 Main St", "62701");
				client.AddBank(Seed.Customer, "Pat Payer", "000123456789", "021000021", BankAccountType.Savings);

				new CustomerLinkingProcessor(new SedonaConnectionFactory(db.ConnectionString)).Run(new MerchantHandler(db.ConnectionString).Fetch(db.MerchantId));

				// The gateway refuses a link of an unknown paymethod or customer, which the run logs as an error.
				Assert.StartsWith("cst_", (string)db.Scalar("SELECT Customer_Token FROM AR_ACH_Customer WHERE Provider_Scope = @p0", "Forte:" + db.MerchantId));
				// No error rows, so every link of the customer's card and bank succeeded.
				Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM SEFT_Service_Log WHERE Is_Error = 'Y'"));
			}
		}

		[Fact]
		public void CardUpdateRunTakesTheGatewaysNewExpiryOncePerDayForSubscribedMerchants() {
			using (var db = Seed.StandardCompany()) {
				var card = new PaymentClient(db.ConnectionString).AddCreditCard(Seed.Customer, "Pat Payer", Visa, "12", "29", "123", "1 Main St", "62701");
				var run = new CardUpdateProcessor(new SedonaConnectionFactory(db.ConnectionString));
				var merchants = new MerchantHandler(db.ConnectionString);
				Seed.GatewayEvent("{\"type\":\"card_update\",\"paymethod_token\":\"" + card.Token + "\",\"expire_month\":\"03\",\"expire_year\":\"2032\"}");

				// The merchant is not subscribed yet, so this run leaves the expiry at 12/29.
				run.Run(merchants.Fetch(db.MerchantId));
				var unsubscribed = Expiry(db, card.Id);
				// Turning on Card_Update_Service subscribes the merchant; the next run takes
				// 03/2032, stored as 03/32.
				db.Execute("UPDATE SEFT_Merchant_Setup SET Card_Update_Service = 'Y', PCI_Compliant = ''");
				run.Run(merchants.Fetch(db.MerchantId));
				Seed.GatewayEvent("{\"type\":\"card_update\",\"paymethod_token\":\"" + card.Token + "\",\"expire_month\":\"04\",\"expire_year\":\"2033\"}");
				// A third run on the same day skips the new 04/2033 event: the expiry stays 03/32
				// and only one update is logged.
				run.Run(merchants.Fetch(db.MerchantId));

				Assert.Equal("12/29", unsubscribed);
				Assert.Equal("03/32", Expiry(db, card.Id));
				Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM Edit_Log WHERE Comments LIKE 'The Account Updater service Updated Credit Card%'"));
				// The merchant's last run date is today, which is what holds back the third run.
				Assert.Equal(DateTime.Today, ((DateTime)db.Scalar("SELECT Update_Service_Last_Run FROM SEFT_Merchant_Setup")).Date);
			}
		}

		[Fact]
		public void RefusesBlankCustomerOrAccountNameAndBlankBankCode() {
			using (var db = Seed.StandardCompany()) {
				var client = new PaymentClient(db.ConnectionString);

				// A customer number of only a space counts as blank.
				var noCustomer = Assert.Throws<ArgumentException>(() => client.AddCreditCard(" ", "Pat Payer", Visa, "12", "29", "123", "1 Main St", "62701"));
				var noName = Assert.Throws<ArgumentException>(() => client.AddCreditCard(Seed.Customer, "", Visa, "12", "29", "123", "1 Main St", "62701"));
				var noBank = Assert.Throws<ArgumentException>(() => client.AddBank(new BankPaymentInfo { CustomerNumber = Seed.Customer, AccountName = "Pat Payer", BankCode = " ", Token = "mth_x" }));
				// This overload reports an empty account name as ArgumentNullException, an exact
				// type for Assert.Throws, so its message is not checked.
				Assert.Throws<ArgumentNullException>(() => client.AddBank(Seed.Customer, "", "000123456789", "021000021", BankAccountType.Checking));

				Assert.Equal("Invalid CustomerNumber.", noCustomer.Message);
				Assert.Equal("Invalid AcccountName.", noName.Message);
				Assert.Equal("Invalid BankCode.", noBank.Message);
				// None of the refused adds left a row behind.
				Assert.Equal(0L, db.Scalar("SELECT (SELECT COUNT(*) FROM AR_Customer_CC) + (SELECT COUNT(*) FROM AR_Customer_Bank)"));
			}
		}

		/// <summary>
		/// Routing code, S or C, last four and token of one account, or null when its
		/// Account_Number is not empty.
		/// </summary>
		private static string BankRow(CompanyDatabase db, int id) {
			return (string)db.Scalar(@"SELECT CONCAT(b.Code, ' ', cb.Checking_Or_Savings, ' ', cb.Last_Four_Digits, ' ', cb.ACH_Direct_Token)
				FROM AR_Customer_Bank cb JOIN AR_Bank b ON b.Bank_Id = cb.Bank_Id WHERE cb.Customer_Bank_Id = @p0 AND cb.Account_Number = ''", id);
		}

		/// <summary>
		/// The expiry as month/year, as stored, for example 12/29.
		/// </summary>
		private static string Expiry(CompanyDatabase db, int cardId) {
			return (string)db.Scalar("SELECT CONCAT(Expiration_Month, '/', Expiration_Year) FROM AR_Customer_CC WHERE Customer_CC_Id = @p0", cardId);
		}
	}
}
