using System;
using System.Net;

namespace PaymentProcessing.Tests {
	/// <summary>
	/// The rows most tests start from: branch MAIN whose merchant (an id of this database's own, so that
	/// the gateway stand-in keeps its transactions apart) is a Forte merchant pointed at the stand-in, customer C100 of that branch with a primary billing address, and an
	/// accounting period open for today.
	/// </summary>
	public static class Seed {
		public const string Customer = "C100";
		public const string IntegraPayCustomer = "C200";
		/// <summary>The gateway stand-in's address.</summary>
		public const string Gateway = "http://127.0.0.1:8089/";

		public static CompanyDatabase StandardCompany() {
			var db = new CompanyDatabase();
			db.MerchantId = (100000 + Math.Abs(db.Name.GetHashCode() % 900000)).ToString();
			db.Execute("INSERT INTO AR_Branch (Branch_Code, Description) VALUES ('MAIN', 'Main branch')");
			db.Execute(@"INSERT INTO SEFT_Merchant_Setup (Provider_API, Merchant_Id, Merchant_Name, API_Login, API_Password,
				Organization_Id, Branch_Code, CC_Payment_Method, ACH_Payment_Method)
				VALUES ('FORTE', @p0, 'Forte test merchant', 'login', 'secure-key', 'org_300001', 'MAIN', 'CC', 'ACH')", db.MerchantId);
			db.Execute(@"INSERT INTO AR_Customer (Customer_Number, Customer_Name, Branch_Id)
				SELECT @p0, 'Test Customer', Branch_Id FROM AR_Branch WHERE Branch_Code = 'MAIN'", Customer);
			db.Execute(@"INSERT INTO AR_Customer_Bill (Customer_Id, First_Name, Last_Name, Address_1, GE1_Description, GE2_Short, GE3_Description, Is_Primary)
				SELECT Customer_Id, 'Pat', 'Payer', '1 Main St', 'Springfield', 'IL', '62701', 'Y' FROM AR_Customer WHERE Customer_Number = @p0", Customer);
			var today = DateTime.Today;
			db.Execute(@"INSERT INTO GL_Accounting_Period (Fiscal_Year, Period, Start_Date, End_Date, Status) VALUES (@p0, @p1, @p2, @p3, 'O')",
				today.Year, today.Month, new DateTime(today.Year, today.Month, 1), new DateTime(today.Year, today.Month, 1).AddMonths(1).AddSeconds(-1));
			return db;
		}

		/// <summary>
		/// Branch EAST whose merchant ("ip" and the Forte merchant's id, also its API login) is an IntegraPay
		/// business, and its customer C200 with a primary billing address. Returns the merchant id.
		/// </summary>
		public static string AddIntegraPayBranch(CompanyDatabase db, bool testService = false) {
			var merchantId = "ip" + db.MerchantId;
			db.Execute("INSERT INTO AR_Branch (Branch_Code, Description) VALUES ('EAST', 'East branch')");
			db.Execute(@"INSERT INTO SEFT_Merchant_Setup (Provider_API, Merchant_Id, Merchant_Name, API_Login, API_Password, Branch_Code, CC_Payment_Method, ACH_Payment_Method, Test_Service)
				VALUES ('INTEGRAPAY', @p0, 'IntegraPay test business', @p0, 'secure-key', 'EAST', 'CC', 'ACH', @p1)", merchantId, testService ? "Y" : "N");
			db.Execute(@"INSERT INTO AR_Customer (Customer_Number, Customer_Name, Branch_Id)
				SELECT @p0, 'East Customer', Branch_Id FROM AR_Branch WHERE Branch_Code = 'EAST'", IntegraPayCustomer);
			db.Execute(@"INSERT INTO AR_Customer_Bill (Customer_Id, First_Name, Last_Name, Address_1, Is_Primary)
				SELECT Customer_Id, 'Sam', 'Payer', '2 East St', 'Y' FROM AR_Customer WHERE Customer_Number = @p0", IntegraPayCustomer);
			return merchantId;
		}

		/// <summary>
		/// Gives the gateway stand-in something that happens at a gateway outside the program (README,
		/// /_events); returns the changed object and throws when the stand-in refuses it.
		/// </summary>
		public static string GatewayEvent(string json) {
			using (var web = new WebClient()) {
				web.Headers[HttpRequestHeader.ContentType] = "application/json";
				return web.UploadString(Gateway + "_events", json);
			}
		}
	}
}
