using System;
using System.Data;
using System.Text;
using ComBase.SedonaOffice;
using PaymentProcessing.Extensions;
using PaymentProcessing.Processors.Logging;

namespace PaymentProcessing.Utility.Logging {
	/// <summary>
	/// Writes the EFT service's log (SEFT_Service_Log) of a company database. A failure goes to the
	/// debug log instead, so logging never throws to the caller.
	/// </summary>
	public static class ServiceLogHelper {
		public static void Add(ISedonaConnectionFactory db, string message, bool isError = false, string details = null) {
			try {
				using (var query = db.CreateQuery("INSERT INTO SEFT_Service_Log (Log_Date, Message, Is_Error, Details) VALUES (@Log_Date, @Message, @Is_Error, @Details)")) {
					query.AddParameter("@Log_Date", DateTime.Now, DbType.DateTime);
					query.AddParameter("@Message", message ?? "", DbType.String);
					query.AddParameter("@Is_Error", isError.ToYN(), DbType.String);
					query.AddParameter("@Details", (object)details ?? DBNull.Value, DbType.String);

					query.ExecuteVoid();
				}
			} catch (Exception ex) {
				var logger = new DebugLogger();
				logger.Write(string.IsNullOrEmpty(details) ? message : message + Environment.NewLine + details);
				logger.Write(ex, "Service log could not be written.");
			}
		}

		public static void Add(ISedonaConnectionFactory db, string message, Exception ex) {
			Add(db, message, true, BuildExceptionInfo(ex));
		}

		/// <summary>
		/// The messages of the exception and its inner exceptions, joined with " --> ".
		/// </summary>
		public static string AllExceptionMessages(Exception ex) {
			var text = new StringBuilder();

			for (var e = ex; e != null; e = e.InnerException) {
				if (text.Length > 0) {
					text.Append(" --> ");
				}
				text.Append(e.Message);
			}

			return text.ToString();
		}

		/// <summary>
		/// Type, message and stack trace of the exception and of each inner exception.
		/// </summary>
		public static string BuildExceptionInfo(Exception ex) {
			var text = new StringBuilder();

			for (var e = ex; e != null; e = e.InnerException) {
				if (text.Length > 0) {
					text.AppendLine("--- Inner exception:");
				}
				text.AppendLine(e.GetType().FullName + ": " + e.Message);
				if (e.StackTrace != null) {
					text.AppendLine(e.StackTrace);
				}
			}

			return text.ToString();
		}
	}
}
