// Stands in for an outside library's connection factory for a company database, over the SqlClient stand-in.
using System.Data;
using System.Data.SqlClient;
using ComBase.Data;

namespace ComBase.SedonaOffice {
	public interface ISedonaConnectionFactory {
		string ConnectionString { get; }
		int CompanyId { get; }
		string CompanyName { get; }
		string ConnectionStringServer { get; }
		string ConnectionStringDatabase { get; }
		string DocumentServerName { get; }
		IQuery CreateQuery(string commandText, CommandType commandType = CommandType.Text, int? commandTimeout = null);
		/// <summary>A SqlCommand on an open connection of its own, which disposing the command closes.</summary>
		IDbCommand CreateCommand();
	}

	public class SedonaConnectionFactory : ISedonaConnectionFactory {
		public SedonaConnectionFactory(string connectionString) {
			var builder = new SqlConnectionStringBuilder(connectionString);
			ConnectionString = connectionString;
			ConnectionStringServer = builder.DataSource;
			ConnectionStringDatabase = builder.InitialCatalog;
		}

		/// <summary>A company database on serverName, reached with the running user's own (integrated) login.</summary>
		public SedonaConnectionFactory(int companyId, string companyName, string serverName, string databaseName, string documentServerName, string applicationName = null) {
			var builder = new SqlConnectionStringBuilder { DataSource = serverName, InitialCatalog = databaseName, IntegratedSecurity = true };
			if (!string.IsNullOrEmpty(applicationName)) {
				builder.ApplicationName = applicationName;
			}
			ConnectionString = builder.ConnectionString;
			CompanyId = companyId;
			CompanyName = companyName;
			ConnectionStringServer = serverName;
			ConnectionStringDatabase = databaseName;
			DocumentServerName = documentServerName;
		}

		public string ConnectionString { get; }
		public int CompanyId { get; }
		public string CompanyName { get; }
		public string ConnectionStringServer { get; }
		public string ConnectionStringDatabase { get; }
		public string DocumentServerName { get; }

		public IQuery CreateQuery(string commandText, CommandType commandType = CommandType.Text, int? commandTimeout = null) {
			return new Query(ConnectionString, commandText, commandType, commandTimeout);
		}

		public IDbCommand CreateCommand() {
			var connection = new SqlConnection(ConnectionString);
			connection.Open();
			var command = connection.CreateCommand();
			command.OwnsConnection = true;
			return command;
		}
	}
}
