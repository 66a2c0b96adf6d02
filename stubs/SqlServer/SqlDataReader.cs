// Stands in for System.Data.SqlClient.SqlDataReader (SQL Server's client): MariaDB rows in the CLR types SqlClient gives.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using MySqlConnector;

namespace System.Data.SqlClient {
	/// <summary>
	/// Values as SqlClient types them: INT int, DECIMAL decimal, DATETIME/DATE DateTime, CHAR/VARCHAR/TEXT string,
	/// DOUBLE double, TINYINT UNSIGNED byte; BIT(1) is bool and BIGINT (COUNT(*), integer expressions) is int.
	/// The typed getters unbox, so a NULL or another type throws as in SqlClient.
	/// </summary>
	public sealed class SqlDataReader : DbDataReader {
		readonly MySqlDataReader _inner;
		readonly SqlCommand _command;
		readonly List<Tuple<SqlParameter, string>> _outputs;
		readonly bool _closeConnection;
		bool _closed;

		internal SqlDataReader(MySqlDataReader inner, SqlCommand command, List<Tuple<SqlParameter, string>> outputs, bool closeConnection) {
			_inner = inner;
			_command = command;
			_outputs = outputs;
			_closeConnection = closeConnection;
		}

		internal static object ClrValue(MySqlDataReader reader, int i) {
			var value = reader.GetValue(i);
			if (value is ulong bits && reader.GetDataTypeName(i) == "BIT") {
				return bits != 0;
			}
			// Every integer that MariaDB gives as long, BIGINT columns included, comes back as
			// int, and a value outside int's range throws OverflowException; SqlClient gives
			// bigint columns as long.
			if (value is long number) {
				return checked((int)number);
			}
			return value;
		}

		public override object GetValue(int ordinal) => ClrValue(_inner, ordinal);
		public override object this[int ordinal] => GetValue(ordinal);
		public override object this[string name] => GetValue(GetOrdinal(name));

		public override int GetValues(object[] values) {
			int count = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < count; i++) {
				values[i] = GetValue(i);
			}
			return count;
		}

		public override Type GetFieldType(int ordinal) {
			var type = _inner.GetFieldType(ordinal);
			return type == typeof(long) ? typeof(int) : type == typeof(ulong) && GetDataTypeName(ordinal) == "BIT" ? typeof(bool) : type;
		}

		public override bool GetBoolean(int ordinal) => (bool)GetValue(ordinal);
		public override byte GetByte(int ordinal) => (byte)GetValue(ordinal);
		/// <summary>
		/// Gives the string's first character, so an empty string throws IndexOutOfRangeException;
		/// SqlClient's GetChar throws NotSupportedException.
		/// </summary>
		public override char GetChar(int ordinal) => ((string)GetValue(ordinal))[0];
		public override DateTime GetDateTime(int ordinal) => (DateTime)GetValue(ordinal);
		public override decimal GetDecimal(int ordinal) => (decimal)GetValue(ordinal);
		public override double GetDouble(int ordinal) => (double)GetValue(ordinal);
		public override float GetFloat(int ordinal) => (float)GetValue(ordinal);
		public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);
		public override short GetInt16(int ordinal) => (short)GetValue(ordinal);
		public override int GetInt32(int ordinal) => (int)GetValue(ordinal);
		/// <summary>
		/// Unlike the other getters, this reads MariaDB's value without the int conversion, so it
		/// still takes a BIGINT column that GetValue and GetInt32 give as int.
		/// </summary>
		public override long GetInt64(int ordinal) => _inner.GetInt64(ordinal);
		public override string GetString(int ordinal) => (string)GetValue(ordinal);
		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
		public override string GetDataTypeName(int ordinal) => _inner.GetDataTypeName(ordinal);
		public override string GetName(int ordinal) => _inner.GetName(ordinal);
		public override int GetOrdinal(string name) => _inner.GetOrdinal(name);
		public override bool IsDBNull(int ordinal) => _inner.IsDBNull(ordinal);
		public override DataTable GetSchemaTable() => _inner.GetSchemaTable();
		public override IEnumerator GetEnumerator() => new DbEnumerator(this);

		public override int Depth => 0;
		public override int FieldCount => _inner.FieldCount;
		public override bool HasRows => _inner.HasRows;
		public override bool IsClosed => _closed;
		public override int RecordsAffected => _inner.RecordsAffected;

		public override bool Read() {
			try {
				return _inner.Read();
			} catch (MySqlException ex) {
				throw new SqlException(ex, null);
			}
		}

		public override bool NextResult() {
			try {
				return _inner.NextResult();
			} catch (MySqlException ex) {
				throw new SqlException(ex, null);
			}
		}

		/// <summary>As in SqlClient, output parameters are set once the reader is closed.</summary>
		public override void Close() {
			if (_closed) {
				return;
			}
			_closed = true;
			try {
				_inner.Dispose();
			} catch (MySqlException ex) {
				throw new SqlException(ex, null);
			}
			_command.ReadOutputs(_outputs);
			if (_closeConnection) {
				_command.Connection.Close();
			}
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				Close();
			}
			base.Dispose(disposing);
		}
	}
}
