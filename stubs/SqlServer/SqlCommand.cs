// Stands in for System.Data.SqlClient.SqlCommand (SQL Server's client): T-SQL text and stored procedures run on MariaDB.
//
// Stored procedures become CALL name(...), matched by parameter name, and the database's procedures follow these rules:
// - A procedure parameter is named as its callers name it, without "@" (case is free).
// - A parameter that callers leave out, or send with a null Value, arrives as NULL; the procedure applies the default.
// - Parameters that callers read back are OUT (INOUT where the body also reads the value sent in).
// - A procedure whose callers read its return value (ParameterDirection.ReturnValue) declares an OUT parameter named
//   RETURN_VALUE and sets it where the T-SQL procedure would RETURN; without it the return value is 0.
// - ExecuteNonQuery gives MariaDB's affected-row count of the procedure's last data statement (ROW_COUNT()).
// - A supplied parameter that the procedure does not declare is an error, as in SQL Server.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using MySqlConnector;

namespace System.Data.SqlClient {
	public sealed class SqlCommand : DbCommand {
		// Procedure parameters (name, mode) by connection string and procedure name.
		static readonly ConcurrentDictionary<string, List<Tuple<string, string>>> _procedures =
			new ConcurrentDictionary<string, List<Tuple<string, string>>>(StringComparer.OrdinalIgnoreCase);

		SqlConnection _connection;
		string _commandText = "";

		public SqlCommand() { }

		public SqlCommand(string cmdText) {
			CommandText = cmdText;
		}

		public SqlCommand(string cmdText, SqlConnection connection) : this(cmdText) {
			_connection = connection;
		}

		public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction) : this(cmdText, connection) {
			Transaction = transaction;
		}

		public override string CommandText { get => _commandText; set => _commandText = value ?? ""; }
		public override int CommandTimeout { get; set; } = 30;
		public override CommandType CommandType { get; set; } = CommandType.Text;
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }
		public new SqlConnection Connection { get => _connection; set => _connection = value; }
		public new SqlParameterCollection Parameters { get; } = new SqlParameterCollection();
		public new SqlTransaction Transaction { get; set; }

		/// <summary>Set for a command handed out already bound to its own open connection: disposing it closes that.</summary>
		internal bool OwnsConnection { get; set; }

		protected override DbConnection DbConnection { get => _connection; set => _connection = (SqlConnection)value; }
		protected override DbParameterCollection DbParameterCollection => Parameters;
		protected override DbTransaction DbTransaction { get => Transaction; set => Transaction = (SqlTransaction)value; }

		public override void Cancel() { }
		public override void Prepare() { }
		public new SqlParameter CreateParameter() => new SqlParameter();
		protected override DbParameter CreateDbParameter() => CreateParameter();

		public override int ExecuteNonQuery() {
			var outputs = new List<Tuple<SqlParameter, string>>();
			try {
				using (var cmd = Build(outputs)) {
					int rows = cmd.ExecuteNonQuery();
					ReadOutputs(outputs);
					return rows;
				}
			} catch (MySqlException ex) {
				throw new SqlException(ex, ProcedureName);
			}
		}

		public override object ExecuteScalar() {
			var outputs = new List<Tuple<SqlParameter, string>>();
			try {
				using (var cmd = Build(outputs)) {
					object value;
					using (var reader = cmd.ExecuteReader()) {
						value = reader.Read() ? SqlDataReader.ClrValue(reader, 0) : null;
					}
					ReadOutputs(outputs);
					return value;
				}
			} catch (MySqlException ex) {
				throw new SqlException(ex, ProcedureName);
			}
		}

		public new SqlDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

		public new SqlDataReader ExecuteReader(CommandBehavior behavior) {
			var outputs = new List<Tuple<SqlParameter, string>>();
			try {
				var cmd = Build(outputs);
				return new SqlDataReader(cmd.ExecuteReader(behavior & ~CommandBehavior.CloseConnection), this, outputs,
					(behavior & CommandBehavior.CloseConnection) != 0);
			} catch (MySqlException ex) {
				throw new SqlException(ex, ProcedureName);
			}
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

		protected override void Dispose(bool disposing) {
			if (disposing && OwnsConnection) {
				_connection?.Dispose();
			}
			base.Dispose(disposing);
		}

		string ProcedureName => CommandType == CommandType.StoredProcedure ? CommandText.Replace("[", "").Replace("]", "").Replace("dbo.", "").Trim() : null;

		MySqlCommand NewCommand(string text) {
			return new MySqlCommand(text, _connection.Inner, Transaction?.Inner) { CommandTimeout = CommandTimeout };
		}

		/// <summary>The MariaDB command; outputs gets the parameters to read back and the session variables holding them.</summary>
		MySqlCommand Build(List<Tuple<SqlParameter, string>> outputs) {
			if (_connection == null) {
				throw new InvalidOperationException("Connection property has not been initialized.");
			}
			var inputs = new List<MySqlParameter>();
			var presets = new List<Tuple<string, object>>();
			string text;
			if (CommandType == CommandType.StoredProcedure) {
				text = BuildCall(inputs, presets, outputs);
			} else {
				var sent = Parameters.Items.Where(p => p.Direction != ParameterDirection.ReturnValue).ToList();
				var variables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				text = TSqlTranslator.Translate(CommandText, v => sent.Any(p => string.Equals(p.NormalizedName, v, StringComparison.OrdinalIgnoreCase) && p.Value is string), variables);
				var undeclared = variables.FirstOrDefault(v => !sent.Any(p => string.Equals(p.NormalizedName, v, StringComparison.OrdinalIgnoreCase)));
				if (undeclared != null) {
					throw new SqlException(137, "Must declare the scalar variable \"" + undeclared + "\".", null);
				}
				foreach (var p in sent) {
					if (p.Direction == ParameterDirection.Input) {
						if (p.Value == null) {
							throw new SqlException(8178, "The parameterized query expects the parameter '" + p.NormalizedName + "', which was not supplied.", null);
						}
						inputs.Add(new MySqlParameter(p.NormalizedName, p.SendValue()));
					} else {
						// An output of a batch is a session variable of its own name, which the text assigns.
						presets.Add(Tuple.Create(p.NormalizedName, p.Direction == ParameterDirection.InputOutput ? p.SendValue() : DBNull.Value));
						outputs.Add(Tuple.Create(p, p.NormalizedName));
					}
				}
			}
			if (presets.Count > 0) {
				using (var set = NewCommand("SET " + string.Join(", ", presets.Select((s, i) => s.Item1 + " = @__in" + i)))) {
					for (int i = 0; i < presets.Count; i++) {
						set.Parameters.AddWithValue("@__in" + i, presets[i].Item2);
					}
					set.ExecuteNonQuery();
				}
			}
			var cmd = NewCommand(text);
			cmd.Parameters.AddRange(inputs.ToArray());
			return cmd;
		}

		string BuildCall(List<MySqlParameter> inputs, List<Tuple<string, object>> presets, List<Tuple<SqlParameter, string>> outputs) {
			var name = ProcedureName;
			var declared = _procedures.GetOrAdd(_connection.ConnectionString + "|" + name, key => {
				using (var cmd = NewCommand("SELECT PARAMETER_NAME, PARAMETER_MODE FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() "
						+ "AND SPECIFIC_NAME = @name AND ROUTINE_TYPE = 'PROCEDURE' AND ORDINAL_POSITION > 0 ORDER BY ORDINAL_POSITION")) {
					cmd.Parameters.AddWithValue("@name", name);
					var list = new List<Tuple<string, string>>();
					using (var reader = cmd.ExecuteReader()) {
						while (reader.Read()) {
							list.Add(Tuple.Create(reader.GetString(0), reader.GetString(1)));
						}
					}
					return list;
				}
			});
			var supplied = Parameters.Items.ToList();
			var args = new List<string>();
			foreach (var d in declared) {
				var p = d.Item1.Equals("RETURN_VALUE", StringComparison.OrdinalIgnoreCase)
					? supplied.FirstOrDefault(s => s.Direction == ParameterDirection.ReturnValue)
					: supplied.FirstOrDefault(s => s.Direction != ParameterDirection.ReturnValue
						&& s.NormalizedName.Substring(1).Equals(d.Item1, StringComparison.OrdinalIgnoreCase));
				supplied.Remove(p);
				if (d.Item2 == "IN") {
					if (p == null || p.Value == null) {
						args.Add("NULL");
					} else {
						args.Add("@__p" + inputs.Count);
						inputs.Add(new MySqlParameter("@__p" + inputs.Count, p.SendValue()));
					}
					continue;
				}
				var variable = "@__out" + args.Count;
				args.Add(variable);
				presets.Add(Tuple.Create(variable, d.Item2 == "INOUT" && p != null && p.Value != null ? p.SendValue() : DBNull.Value));
				if (p != null && p.Direction != ParameterDirection.Input) {
					outputs.Add(Tuple.Create(p, variable));
				}
			}
			foreach (var p in supplied) {
				if (p.Direction == ParameterDirection.ReturnValue) {
					p.Value = 0;
				} else {
					throw new SqlException(8145, p.NormalizedName + " is not a parameter for procedure " + name + ".", name);
				}
			}
			return "CALL " + name + "(" + string.Join(", ", args) + ")";
		}

		/// <summary>Sets the output parameters from their session variables, in the type SqlClient gives them.</summary>
		internal void ReadOutputs(List<Tuple<SqlParameter, string>> outputs) {
			if (outputs.Count == 0) {
				return;
			}
			try {
				using (var cmd = NewCommand("SELECT " + string.Join(", ", outputs.Select(o => o.Item2))))
				using (var reader = cmd.ExecuteReader()) {
					reader.Read();
					for (int i = 0; i < outputs.Count; i++) {
						var value = SqlDataReader.ClrValue(reader, i);
						var type = outputs[i].Item1.ClrType;
						if (value is DBNull || type == null || type == value.GetType()) {
							outputs[i].Item1.Value = value;
						} else if (type == typeof(bool)) {
							outputs[i].Item1.Value = System.Convert.ToString(value, CultureInfo.InvariantCulture) != "0";
						} else if (type == typeof(DateTime) && value is string s) {
							outputs[i].Item1.Value = DateTime.Parse(s, CultureInfo.InvariantCulture);
						} else {
							outputs[i].Item1.Value = System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
						}
					}
				}
			} catch (MySqlException ex) {
				throw new SqlException(ex, ProcedureName);
			}
		}
	}
}
