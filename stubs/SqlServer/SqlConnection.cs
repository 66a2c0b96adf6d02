// Stands in for System.Data.SqlClient.SqlConnection, SqlTransaction and SqlException (SQL Server's client) over MariaDB.
using System.Data.Common;
using MySqlConnector;

namespace System.Data.SqlClient {
	/// <summary>
	/// A connection given in SQL Server's form: Data Source/Server → server ("." "(local)" "localhost", empty or this
	/// machine's name → MariaDB's local socket, else TCP host[,port], "\instance" dropped), Initial Catalog/Database →
	/// database, User ID/Password as given, Integrated Security=True|SSPI → the OS user over the local socket
	/// (MariaDB's unix_socket authentication), Application Name, Connect Timeout.
	/// </summary>
	public sealed class SqlConnection : DbConnection {
		// Debian's socket; MYSQL_UNIX_PORT names another, as for MariaDB's own clients.
		static readonly string SocketPath = Environment.GetEnvironmentVariable("MYSQL_UNIX_PORT") ?? "/run/mysqld/mysqld.sock";

		readonly MySqlConnection _inner = new MySqlConnection();
		string _connectionString = "";

		public SqlConnection() { }

		public SqlConnection(string connectionString) {
			ConnectionString = connectionString;
		}

		internal MySqlConnection Inner => _inner;

		public override string ConnectionString {
			get => _connectionString;
			set {
				_connectionString = value ?? "";
				_inner.ConnectionString = ToMariaDb(_connectionString);
			}
		}

		public override string Database => _inner.Database;
		public override string DataSource => _inner.DataSource;
		public override string ServerVersion => _inner.ServerVersion;
		public override ConnectionState State => _inner.State;

		public override void Open() {
			try {
				_inner.Open();
			} catch (MySqlException ex) {
				throw new SqlException(ex, null);
			}
		}

		public override void Close() => _inner.Close();

		public override void ChangeDatabase(string databaseName) => _inner.ChangeDatabase(databaseName);

		/// <summary>SqlClient's default isolation is read committed; MariaDB's would be repeatable read.</summary>
		public new SqlTransaction BeginTransaction() => BeginTransaction(IsolationLevel.ReadCommitted);

		public new SqlTransaction BeginTransaction(IsolationLevel iso) {
			try {
				return new SqlTransaction(this, _inner.BeginTransaction(iso == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : iso));
			} catch (MySqlException ex) {
				throw new SqlException(ex, null);
			}
		}

		public new SqlCommand CreateCommand() => new SqlCommand(null, this);

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => BeginTransaction(isolationLevel);
		protected override DbCommand CreateDbCommand() => CreateCommand();

		protected override void Dispose(bool disposing) {
			if (disposing) {
				_inner.Dispose();
			}
			base.Dispose(disposing);
		}

		static string ToMariaDb(string connectionString) {
			var sql = new SqlConnectionStringBuilder(connectionString);
			var b = new MySqlConnectionStringBuilder {
				Database = sql.InitialCatalog,
				UserID = sql.UserID,
				Password = sql.Password,
				ConnectionTimeout = (uint)sql.ConnectTimeout,
				// @name outside the parameters stays a session variable (output parameters of text batches and CALLs).
				AllowUserVariables = true,
				// tinyint stays a number (byte); bit(1) comes back as bool (SqlDataReader).
				TreatTinyAsBoolean = false,
				ConvertZeroDateTime = true
			};
			if (sql.ShouldSerialize("Application Name")) {
				b.ApplicationName = sql.ApplicationName;
			}
			var server = sql.DataSource.Trim();
			if (server.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) {
				server = server.Substring(4);
			}
			int slash = server.IndexOf('\\');
			if (slash >= 0) {
				server = server.Substring(0, slash);
			}
			int comma = server.IndexOf(',');
			if (comma >= 0) {
				b.Port = uint.Parse(server.Substring(comma + 1).Trim());
				server = server.Substring(0, comma).Trim();
			}
			if (server == "" || server == "." || server.Equals("(local)", StringComparison.OrdinalIgnoreCase)
					|| server.Equals("localhost", StringComparison.OrdinalIgnoreCase)
					|| server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) {
				b.Server = SocketPath;
				b.ConnectionProtocol = MySqlConnectionProtocol.UnixSocket;
			} else {
				b.Server = server;
			}
			if (sql.IntegratedSecurity) {
				b.UserID = Environment.UserName;
				b.Password = "";
			}
			return b.ConnectionString;
		}
	}

	public sealed class SqlTransaction : DbTransaction {
		readonly SqlConnection _connection;

		internal SqlTransaction(SqlConnection connection, MySqlTransaction inner) {
			_connection = connection;
			Inner = inner;
		}

		internal MySqlTransaction Inner { get; }

		public new SqlConnection Connection => Inner.Connection == null ? null : _connection;
		protected override DbConnection DbConnection => Connection;
		public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

		public override void Commit() {
			try {
				Inner.Commit();
			} catch (MySqlException ex) {
				throw new SqlException(ex, null);
			}
		}

		public override void Rollback() {
			try {
				Inner.Rollback();
			} catch (MySqlException ex) {
				throw new SqlException(ex, null);
			}
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				Inner.Dispose();
			}
			base.Dispose(disposing);
		}
	}

	/// <summary>A server error: Number is MariaDB's error number, or SQL Server's for the checks the stand-in makes itself.</summary>
	public sealed class SqlException : DbException {
		internal SqlException(MySqlException inner, string procedure) : base(inner.Message, inner) {
			Number = inner.Number;
			Procedure = procedure ?? "";
		}

		internal SqlException(int number, string message, string procedure) : base(message) {
			Number = number;
			Procedure = procedure ?? "";
		}

		public int Number { get; }
		public string Procedure { get; }
	}
}
