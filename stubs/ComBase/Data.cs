// Stands in for an outside data-access library (queries and reader helpers) that the code uses under this namespace, over the SqlClient stand-in.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace ComBase.Data {
	/// <summary>Reader helpers by column name: NULL gives null (or the default given); a value converts to the type asked.</summary>
	public static class ExtentionMethods {
		public static int? ReadInt(this IDataReader reader, string name) {
			var value = reader[name];
			return value is DBNull ? (int?)null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
		}

		public static string ReadString(this IDataReader reader, string name, string defaultValue = null) {
			var value = reader[name];
			return value is DBNull ? defaultValue : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public static DateTime? ReadDate(this IDataReader reader, string name) {
			var value = reader[name];
			return value is DBNull ? (DateTime?)null : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
		}

		public static decimal? ReadDecimal(this IDataReader reader, string name) {
			var value = reader[name];
			return value is DBNull ? (decimal?)null : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
		}

		public static bool? ReadBool(this IDataReader reader, string name) {
			var value = reader[name];
			return value is DBNull ? (bool?)null : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
		}

		public static string AsNorY(this bool value) {
			return value ? "Y" : "N";
		}
	}

	/// <summary>What a query gave: the rows affected (ExecuteVoid) or the scalar (ExecuteScalar), and the procedure's return value.</summary>
	public class QueryResult {
		public QueryResult(object result, int returnValue) {
			Result = result;
			ReturnValue = returnValue;
		}

		public object Result { get; }
		public int ReturnValue { get; }
	}

	public interface IQuery : IDisposable {
		/// <summary>Without a DbType the type comes from the value, as SqlClient's AddWithValue; the name takes "@" if it lacks it.</summary>
		SqlParameter AddParameter(string name, object value, DbType? dbType = null, ParameterDirection direction = ParameterDirection.Input, int size = 0);
		SqlParameterCollection Parameters { get; }
		IDataReader ExecuteReader();
		QueryResult ExecuteVoid();
		QueryResult ExecuteScalar();
		QueryResult Result { get; }
	}

	/// <summary>One command on a connection of its own, opened when it runs and closed when the query is disposed.</summary>
	internal sealed class Query : IQuery {
		readonly SqlConnection _connection;
		readonly SqlCommand _command;
		readonly SqlParameter _returnValue;
		object _result;

		internal Query(string connectionString, string commandText, CommandType commandType, int? commandTimeout) {
			_connection = new SqlConnection(connectionString);
			_command = new SqlCommand(commandText, _connection) { CommandType = commandType };
			if (commandTimeout.HasValue) {
				_command.CommandTimeout = commandTimeout.Value;
			}
			if (commandType == CommandType.StoredProcedure) {
				_returnValue = _command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue });
			}
		}

		public SqlParameterCollection Parameters => _command.Parameters;

		public QueryResult Result => new QueryResult(_result, _returnValue?.Value is int value ? value : 0);

		public SqlParameter AddParameter(string name, object value, DbType? dbType = null, ParameterDirection direction = ParameterDirection.Input, int size = 0) {
			var parameter = new SqlParameter(SqlParameterName(name), value) { Direction = direction };
			if (dbType.HasValue) {
				parameter.DbType = dbType.Value;
			}
			if (size != 0) {
				parameter.Size = size;
			}
			return _command.Parameters.Add(parameter);
		}

		public IDataReader ExecuteReader() {
			Open();
			return _command.ExecuteReader();
		}

		public QueryResult ExecuteVoid() {
			Open();
			_result = _command.ExecuteNonQuery();
			return Result;
		}

		public QueryResult ExecuteScalar() {
			Open();
			var value = _command.ExecuteScalar();
			_result = value is DBNull ? null : value;
			return Result;
		}

		public void Dispose() {
			_command.Dispose();
			_connection.Dispose();
		}

		void Open() {
			if (_connection.State != ConnectionState.Open) {
				_connection.Open();
			}
		}

		static string SqlParameterName(string name) {
			return "@" + name.Trim().TrimStart('@');
		}
	}
}
