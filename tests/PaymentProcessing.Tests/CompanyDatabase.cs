using System;
using System.Diagnostics;
using System.IO;
using MySqlConnector;

namespace PaymentProcessing.Tests {
	/// <summary>
	/// A company database created from db/ for one test, dropped when the test ends.
	/// </summary>
	public sealed class CompanyDatabase : IDisposable {
		public static readonly string Root = FindRoot();

		public string Name { get; } = "test_" + Guid.NewGuid().ToString("N").Substring(0, 16);

		/// <summary>The merchant that Seed sets up.</summary>
		public string MerchantId { get; set; }

		/// <summary>The SQL Server style connection string that the library is given.</summary>
		public string ConnectionString => $"Data Source=localhost;Initial Catalog={Name};Integrated Security=True";

		public CompanyDatabase(string kind = "company") {
			var start = new ProcessStartInfo("bash", $"db/create.sh {kind} {Name}") {
				WorkingDirectory = Root, UseShellExecute = false, RedirectStandardError = true
			};
			using (var process = Process.Start(start)) {
				var error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0) {
					throw new InvalidOperationException(error);
				}
			}
		}

		/// <summary>Runs MariaDB SQL on this database; @p0, @p1... are the arguments.</summary>
		public void Execute(string sql, params object[] args) {
			using (var command = Command(sql, args)) {
				command.ExecuteNonQuery();
				command.Connection.Dispose();
			}
		}

		public object Scalar(string sql, params object[] args) {
			using (var command = Command(sql, args)) {
				var result = command.ExecuteScalar();
				command.Connection.Dispose();
				return result == DBNull.Value ? null : result;
			}
		}

		private MySqlCommand Command(string sql, object[] args) {
			var connection = new MySqlConnection($"Server=/run/mysqld/mysqld.sock;Protocol=Unix;User ID={Environment.UserName};Database={Name}");
			connection.Open();
			var command = new MySqlCommand(sql, connection);
			for (var i = 0; i < args.Length; i++) {
				command.Parameters.AddWithValue("@p" + i, args[i]);
			}
			return command;
		}

		public void Dispose() {
			Execute($"DROP DATABASE `{Name}`");
			// Each database leaves idle pooled connections (this class's and the library's); across a whole run they
			// would exceed the server's connection limit.
			MySqlConnection.ClearAllPools();
		}

		private static string FindRoot() {
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "PaymentProcessing.sln"))) {
				dir = dir.Parent;
			}
			return dir.FullName;
		}
	}
}
