using System;
using System.Configuration;
using System.Globalization;
using PaymentProcessing.AutoProcesses;

namespace PaymentProcessing.Service {
	/// <summary>
	/// The EFT service: one pass of the auto processes over every company that the master database lists.
	/// </summary>
	internal static class Program {
		private static void Main() {
			var master = ConfigurationManager.ConnectionStrings["Master"].ConnectionString;
			var options = ReadConfigOptions();

			new AsyncAutoProcess(master).RunAllSubmissionJobsAsync().Wait();

			foreach (var info in AsyncAutoProcess.GetSettlementInfo(master)) {
				var db = info.ConnectionFactory;
				var merchant = info.MerchantInfo;
				Console.WriteLine($"{db.CompanyName}: merchant {merchant.MerchantId}");

				new TransactionSettlementProcessor(db).SettleTransactions(merchant, options);
				new OrphanProcessor(db.CompanyId, db.CompanyName, db.ConnectionStringServer, db.ConnectionStringDatabase, db.DocumentServerName).ProcessOrphans(merchant, options);
				new TransactionVoidedProcessor(db.CompanyId, db.CompanyName, db.ConnectionStringServer, db.ConnectionStringDatabase, db.DocumentServerName).ProcessVoidedTransactions(merchant);
				new CardUpdateProcessor(db).Run(merchant);
				new CustomerLinkingProcessor(db).Run(merchant);
			}
		}

		/// <summary>
		/// Each ConfigOptions property is read from the appSetting of the same name, where there is one;
		/// TransactionTimeZone is a time-zone id.
		/// </summary>
		private static ConfigOptions ReadConfigOptions() {
			var options = new ConfigOptions();
			foreach (var property in typeof(ConfigOptions).GetProperties()) {
				var value = ConfigurationManager.AppSettings[property.Name];
				if (value == null) {
					continue;
				}
				property.SetValue(options, property.PropertyType == typeof(TimeZoneInfo)
					? TimeZoneInfo.FindSystemTimeZoneById(value)
					: Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
			}
			return options;
		}
	}
}
