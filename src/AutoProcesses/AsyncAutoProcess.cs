/*
 * Builds the list of merchant jobs across every company database listed in the master database,
 * then runs the submission jobs concurrently. GetSedonaDatabases reads the company rows.
 * GetConnectionFactory keeps only databases that use the new payment processing and have an
 * accounting period, and for submissions also requires automated submission.
 * AuthorizeLiveSubmissions decides whether non-sandbox merchants may run, and ListAddMerchants
 * turns each allowed merchant into an AutoProcessInfo. RunAllSubmissionJobsAsync starts one
 * AsynchronousSubmission per entry and awaits them together. A failure for one database is logged
 * and that database is skipped, so the others still run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using ComBase.Data;
using ComBase.SedonaOffice;
using PaymentProcessing.DataServices;
using PaymentProcessing.Extensions;
using PaymentProcessing.Models.Miscellaneous;
using PaymentProcessing.Models.Processors;
using PaymentProcessing.Processors.Exceptions;
using PaymentProcessing.Processors.Logging;
using PaymentProcessing.Utility.Logging;

namespace PaymentProcessing.AutoProcesses {
	public class AsyncAutoProcess {
		private string _MasterConnectionString;

		public AsyncAutoProcess(string masterConnectionString) {
			_MasterConnectionString = masterConnectionString;
		}

		/// <summary>
		/// The returned task completes only after every merchant job has finished. If any job
		/// faulted, awaiting it rethrows an exception once they have all ended.
		/// </summary>
		public async Task RunAllSubmissionJobsAsync() {
			await Task.WhenAll(GetAllSubmissionJobs());
		}

		/// <summary>
		/// If reading the company list throws, the exception is logged and an empty list is
		/// returned, so the run awaits nothing. Each SubmissionJobAsync call starts its job at
		/// once. Because that method is async, an exception inside it is stored in its task rather
		/// than thrown here.
		/// </summary>
		private List<Task> GetAllSubmissionJobs() {
			List<Task> tasks = new List<Task>();

			try {
				foreach (var info in GetSubmissionInfo(_MasterConnectionString)) {
					tasks.Add(SubmissionJobAsync(info));
				}
			} catch (Exception ex) {
				LogException(null, ex, "Exception in AsyncAutoProcess.GetAllSubmissionJobs.");
			}

			return tasks;
		}

		/// <summary>
		/// Each merchant gets its own AsynchronousSubmission, so one merchant's processor and
		/// transaction handler are not shared with another merchant's job.
		/// </summary>
		private async Task SubmissionJobAsync(AutoProcessInfo info) {
			var submission = new AsynchronousSubmission(info.ConnectionFactory, info.MerchantInfo);
			await submission.RunSubmissionsAsync();
		}

		/// <summary>
		/// Throws only for a null connection string or a failure reading the company list; failures
		/// for a single database are logged and that database is skipped. Passing true to
		/// GetConnectionFactory also drops databases whose settings do not automate submission, and
		/// false to ListAddMerchants labels entries as submissions in the log.
		/// </summary>
		public static IEnumerable<AutoProcessInfo> GetSubmissionInfo(string masterConnectionString) {
			if (masterConnectionString == null) {
				throw new ArgumentNullException(nameof(masterConnectionString));
			}

			var result = new List<AutoProcessInfo>();
			var list = GetSedonaDatabases(masterConnectionString);

			// Declared outside the try so the catch can log against it. It is reassigned at the
			// start of each pass and is null when the database was filtered out.
			ISedonaConnectionFactory conn = null;

			foreach (var db in list) {
				try {
					conn = GetConnectionFactory(db, true);
					if (conn != null) {
						var auth = AuthorizeLiveSubmissions(db, conn);
						ListAddMerchants(result, conn, auth, false);
					}
				} catch (Exception ex) {
					LogException(conn, ex, "Exception in AsyncAutoProcess.GetSubmissionInfo");
				}
			}

			return result;
		}

		/// <summary>
		/// Matches GetSubmissionInfo except that the automate-submission setting is not checked and
		/// merchants are logged as settlement entries.
		/// </summary>
		public static IEnumerable<AutoProcessInfo> GetSettlementInfo(string masterConnectionString) {
			if (masterConnectionString == null) {
				throw new ArgumentNullException(nameof(masterConnectionString));
			}

			var result = new List<AutoProcessInfo>();
			var list = GetSedonaDatabases(masterConnectionString);

			ISedonaConnectionFactory conn = null;

			foreach (var db in list) {
				try {
					conn = GetConnectionFactory(db, false);
					if (conn != null) {
						var auth = AuthorizeLiveSubmissions(db, conn);
						ListAddMerchants(result, conn, auth, true);
					}
				} catch (Exception ex) {
					LogException(conn, ex, "Exception in AsyncAutoProcess.GetSettlementInfo");
				}
			}

			return result;
		}

		/// <summary>
		/// Reads every company row from the master database in Company_Id order. An instance name,
		/// when present, replaces the plain server name and the plain document server name, so
		/// connections target the named instance.
		/// </summary>
		private static List<DatabaseInfo> GetSedonaDatabases(string masterConnectionString) {
			if (masterConnectionString == null) {
				throw new ArgumentNullException(nameof(masterConnectionString));
			}

			var result = new List<DatabaseInfo>();

			var sql = "SELECT Company_Id, CompanyName, ComputerName, DataSource, Document_Server, ServerInstanceName, DocServerInstanceName " +
				"FROM dbo.Company ORDER BY Company_Id;";

			using (var conn = new SqlConnection(masterConnectionString)) {
				using (var cmd = new SqlCommand(sql, conn)) {
					cmd.CommandType = CommandType.Text;
					// Zero removes the command timeout, so the query waits as long as the server
					// takes.
					cmd.CommandTimeout = 0;
					conn.Open();

					using (IDataReader reader = cmd.ExecuteReader()) {
						while (reader.Read()) {
							// A null Company_Id becomes 0, and a missing document server stays
							// null, while the other text columns default to empty.
							var db = new DatabaseInfo {
								CompanyId = reader.ReadInt("Company_Id") ?? default,
								CompanyName = reader.ReadString("CompanyName", string.Empty),
								ServerName = reader.ReadString("ComputerName", string.Empty),
								DatabaseName = reader.ReadString("DataSource", string.Empty),
								DocumentServerName = reader.ReadString("Document_Server", null),
								ServerInstanceName = reader.ReadString("ServerInstanceName", string.Empty),
								DocumentServerInstanceName = reader.ReadString("DocServerInstanceName", string.Empty)
							};
							if (!db.ServerInstanceName.IsNullOrEmpty()) {
								db.ServerName = db.ServerInstanceName;
							}

							if (!db.DocumentServerInstanceName.IsNullOrEmpty()) {
								db.DocumentServerName = db.DocumentServerInstanceName;
							}

							result.Add(db);
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Returns null rather than throwing for each database to skip: one not on the new payment
		/// processing, one with submission automation off when forSubmissions is true, one with no
		/// accounting period, or any exception while checking. Only the first and third cases write
		/// to the company's service log.
		/// </summary>
		private static ISedonaConnectionFactory GetConnectionFactory(DatabaseInfo db, bool forSubmissions) {
			if (db == null) {
				throw new ArgumentNullException(nameof(db));
			}

			try {
				var conn = new SedonaConnectionFactory(db.CompanyId, db.CompanyName,
				db.ServerName, db.DatabaseName, db.DocumentServerName, string.Empty);

				var dataService = new GeneralDataService(conn.ConnectionString);

				if (!dataService.UseNewPaymentProcessing()) {
					ServiceLogHelper.Add(conn, db.DatabaseName + " does not use new EFT.", false);
					return null;
				}

				var app = dataService.GetApplicationSettings();

				// Settlement callers pass false, so this setting filters only submissions.
				if (forSubmissions && !app.AutomateSubmitTransactions) {
					return null;
				}

				if (!dataService.CheckCompanyAccountingPeriod()) {
					ServiceLogHelper.Add(conn, "No accounting period available.", false);
					return null;
				}

				return conn;
			} catch (Exception ex) {
				LogException(null, ex, "Exception in AsyncAutoProcess.GetConnectionFactory");
			}

			return null;
		}

		/// <summary>
		/// Live merchants may run only when live authorization is on and the authorizing company id
		/// matches this database's company. For example, AuthorizationCompanyId 3 allows live work
		/// in company 3 only.
		/// </summary>
		private static bool AuthorizeLiveSubmissions(DatabaseInfo db, ISedonaConnectionFactory connectionFactory) {
			if (db == null) {
				throw new ArgumentNullException(nameof(db));
			}
			if (connectionFactory == null) {
				throw new ArgumentNullException(nameof(connectionFactory));
			}

			var dataService = new GeneralDataService(connectionFactory.ConnectionString);
			var app = dataService.GetApplicationSettings();

			return app.AuthorizeLiveService && app.AuthorizationCompanyId == db.CompanyId;
		}

		/// <summary>
		/// Adds one AutoProcessInfo per merchant, and every entry shares the same connection
		/// factory. Sandbox merchants are always added; live ones are added only when
		/// liveAuthorization is true. A failure while reading merchants is logged, and entries
		/// already added stay in the list.
		/// </summary>
		private static void ListAddMerchants(IList<AutoProcessInfo> list, ISedonaConnectionFactory connectionFactory, bool liveAuthorization, bool settlement = false) {
			if (list == null) {
				throw new ArgumentNullException(nameof(list));
			}
			if (connectionFactory == null) {
				throw new ArgumentNullException(nameof(connectionFactory));
			}

			try {
				var merchHandler = new Data.Processors.MerchantHandler(connectionFactory.ConnectionString);
				var merchants = merchHandler.GetAllMerchants();

				foreach (var merchant in merchants) {
					if (!merchant.TestService && !liveAuthorization) {
						ServiceLogHelper.Add(connectionFactory, "The merchant " + merchant.MerchantId + " " + merchant.MerchantName + " is not authorized for live transaction processing.", false);
					} else {
						// Only the log text depends on settlement; for example, a sandbox merchant
						// in a settlement run is logged as "(sandbox) settlement".
						var type = merchant.TestService ? "(sandbox) " : string.Empty;
						type += settlement ? "settlement" : "submission";
						ServiceLogHelper.Add(connectionFactory, "Adding merchant " + merchant.MerchantId + " " + merchant.MerchantName + " to live " + type + " transaction processing list.", false);
						list.Add(new AutoProcessInfo(connectionFactory, merchant));
					}
				}
			} catch (Exception ex) {
				ServiceLogHelper.Add(connectionFactory, "A problem was encountered reading merchant information.", ex);
			}
		}

		/// <summary>
		/// The service log needs a connection factory, so without one the exception goes only to
		/// the debug log and the error email.
		/// </summary>
		private static void LogException(ISedonaConnectionFactory db, Exception e, string message) {
			if (db != null) {
				ServiceLogHelper.Add(db, message, e);
			}

			new DebugLogger().Write(e, message);
			SedonaEftExceptions.TryEmailError(e, message, false);
		}
	}
}
