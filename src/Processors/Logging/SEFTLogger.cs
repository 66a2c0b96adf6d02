using System;
using System.Data.SqlClient;
using PaymentProcessing.Extensions;
using PaymentProcessing.Utility.Logging;

namespace PaymentProcessing.Processors.Logging {
	/// <summary>
	/// Writes to the SEFT_Log table of the company database, over its own connection so that the
	/// rows stay when a posting is rolled back. A failure is thrown to the caller
	/// (PaymentClient then falls back to the general logger).
	/// </summary>
	public class SEFTLogger {
		private readonly string _connectionString;

		public SEFTLogger(string connectionString) {
			_connectionString = connectionString;
		}

		public void Write(string message, bool isError = false, Exception ex = null) {
			using (var conn = new SqlConnection(_connectionString))
			using (var cmd = new SqlCommand("INSERT INTO SEFT_Log (Log_Date, Message, Is_Error, Details) VALUES (@Log_Date, @Message, @Is_Error, @Details)", conn)) {
				cmd.Parameters.AddWithValue("@Log_Date", DateTime.Now);
				cmd.Parameters.AddWithValue("@Message", message ?? "");
				cmd.Parameters.AddWithValue("@Is_Error", isError.ToYN());
				cmd.Parameters.AddWithValue("@Details", ex == null ? (object)DBNull.Value : ServiceLogHelper.BuildExceptionInfo(ex));

				conn.Open();
				cmd.ExecuteNonQuery();
			}
		}
	}
}
