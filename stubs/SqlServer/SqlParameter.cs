// Stands in for System.Data.SqlClient.SqlParameter and SqlParameterCollection (SQL Server's client), kept for MariaDB.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace System.Data.SqlClient {
	public sealed class SqlParameter : DbParameter {
		// SqlDbType and the DbType SqlClient pairs it with; the first pair of a DbType is the one it maps back to.
		static readonly Tuple<SqlDbType, DbType>[] _types = {
			Tuple.Create(SqlDbType.Int, DbType.Int32), Tuple.Create(SqlDbType.BigInt, DbType.Int64),
			Tuple.Create(SqlDbType.SmallInt, DbType.Int16), Tuple.Create(SqlDbType.TinyInt, DbType.Byte),
			Tuple.Create(SqlDbType.Bit, DbType.Boolean), Tuple.Create(SqlDbType.Decimal, DbType.Decimal),
			Tuple.Create(SqlDbType.Money, DbType.Currency), Tuple.Create(SqlDbType.Float, DbType.Double),
			Tuple.Create(SqlDbType.Real, DbType.Single), Tuple.Create(SqlDbType.DateTime, DbType.DateTime),
			Tuple.Create(SqlDbType.Date, DbType.Date), Tuple.Create(SqlDbType.DateTime2, DbType.DateTime2),
			Tuple.Create(SqlDbType.NVarChar, DbType.String), Tuple.Create(SqlDbType.VarChar, DbType.AnsiString),
			Tuple.Create(SqlDbType.NChar, DbType.StringFixedLength), Tuple.Create(SqlDbType.Char, DbType.AnsiStringFixedLength),
			Tuple.Create(SqlDbType.UniqueIdentifier, DbType.Guid) };

		SqlDbType? _sqlDbType;
		string _name = "";
		object _value;

		public SqlParameter() { }

		public SqlParameter(string parameterName, object value) {
			ParameterName = parameterName;
			Value = value;
		}

		public SqlParameter(string parameterName, SqlDbType dbType) {
			ParameterName = parameterName;
			SqlDbType = dbType;
		}

		public SqlParameter(string parameterName, SqlDbType dbType, int size) : this(parameterName, dbType) {
			Size = size;
		}

		/// <summary>True once the type is set; otherwise it is inferred from the value, as AddWithValue does.</summary>
		internal bool TypeSet => _sqlDbType.HasValue;

		public SqlDbType SqlDbType {
			get => _sqlDbType ?? _types.FirstOrDefault(t => t.Item2 == DbType)?.Item1 ?? SqlDbType.NVarChar;
			set => _sqlDbType = value;
		}

		public override DbType DbType {
			get {
				if (_sqlDbType.HasValue) {
					// A SqlDbType missing from _types, such as Text, Xml or VarBinary, makes First
					// throw InvalidOperationException here; SqlClient maps each of them to a
					// DbType.
					return _types.First(t => t.Item1 == _sqlDbType.Value).Item2;
				}
				var v = _value is Enum ? Convert.ChangeType(_value, Enum.GetUnderlyingType(_value.GetType())) : _value;
				switch (v == null ? TypeCode.String : Type.GetTypeCode(v.GetType())) {
					case TypeCode.Int32: return DbType.Int32;
					case TypeCode.Int64: return DbType.Int64;
					case TypeCode.Int16: return DbType.Int16;
					case TypeCode.Byte: return DbType.Byte;
					case TypeCode.Boolean: return DbType.Boolean;
					case TypeCode.Decimal: return DbType.Decimal;
					case TypeCode.Double: return DbType.Double;
					case TypeCode.Single: return DbType.Single;
					case TypeCode.DateTime: return DbType.DateTime;
					// Any other value, byte[] and TimeSpan included, is inferred as String here,
					// where SqlClient infers Binary and Time.
					default: return v is Guid ? DbType.Guid : DbType.String;
				}
			}
			// A DbType with no pair, such as UInt32, becomes NVarChar (_types[12]) here; SqlClient
			// throws ArgumentException for a DbType it cannot map.
			set => _sqlDbType = (_types.FirstOrDefault(t => t.Item2 == value) ?? _types[12]).Item1;
		}

		public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
		public override bool IsNullable { get; set; }
		public override string ParameterName { get => _name; set => _name = value ?? ""; }
		public override int Size { get; set; }
		public override string SourceColumn { get; set; } = "";
		public override bool SourceColumnNullMapping { get; set; }
		public override object Value { get => _value; set => _value = value; }

		public override void ResetDbType() {
			_sqlDbType = null;
		}

		/// <summary>The name as "@name": SqlClient accepts names without "@"; callers also leave trailing spaces.</summary>
		internal string NormalizedName => Normalize(_name);

		internal static string Normalize(string name) {
			return "@" + (name ?? "").Trim().TrimStart('@');
		}

		/// <summary>The CLR type SqlClient gives this parameter's output value, or null when nothing fixes it.</summary>
		internal Type ClrType {
			get {
				if (!_sqlDbType.HasValue && (_value == null || _value is DBNull)) {
					return null;
				}
				switch (DbType) {
					case DbType.Int32: return typeof(int);
					case DbType.Int64: return typeof(long);
					case DbType.Int16: return typeof(short);
					case DbType.Byte: return typeof(byte);
					case DbType.Boolean: return typeof(bool);
					case DbType.Decimal: case DbType.Currency: return typeof(decimal);
					case DbType.Double: return typeof(double);
					case DbType.Single: return typeof(float);
					case DbType.DateTime: case DbType.Date: case DbType.DateTime2: return typeof(DateTime);
					case DbType.Guid: return typeof(Guid);
					default: return typeof(string);
				}
			}
		}

		/// <summary>The value as sent: SqlClient refuses an untyped char, sends an enum as its number and a Date without time.</summary>
		internal object SendValue() {
			var v = _value;
			if (v == null || v is DBNull) {
				return DBNull.Value;
			}
			if (v is char c) {
				if (!TypeSet) {
					throw new ArgumentException("The parameter data type of Char is invalid.");
				}
				return c.ToString();
			}
			if (v is Enum) {
				return Convert.ChangeType(v, Enum.GetUnderlyingType(v.GetType()));
			}
			if (v is DateTime d && DbType == DbType.Date) {
				return d.Date;
			}
			return v;
		}
	}

	public sealed class SqlParameterCollection : DbParameterCollection {
		readonly List<SqlParameter> _items = new List<SqlParameter>();

		/// <summary>
		/// No check is made here: a null, or a parameter already held by another collection, is
		/// added, where SqlClient throws ArgumentNullException or ArgumentException.
		/// </summary>
		public SqlParameter Add(SqlParameter value) {
			_items.Add(value);
			return value;
		}

		public SqlParameter Add(string parameterName, SqlDbType sqlDbType) {
			return Add(new SqlParameter(parameterName, sqlDbType));
		}

		public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size) {
			return Add(new SqlParameter(parameterName, sqlDbType, size));
		}

		public SqlParameter AddWithValue(string parameterName, object value) {
			return Add(new SqlParameter(parameterName, value));
		}

		public new SqlParameter this[int index] { get => _items[index]; set => _items[index] = value; }

		public new SqlParameter this[string parameterName] {
			get {
				int i = IndexOf(parameterName);
				if (i < 0) {
					throw new IndexOutOfRangeException("An SqlParameter with ParameterName '" + parameterName + "' is not contained by this SqlParameterCollection.");
				}
				return _items[i];
			}
			// A name not in the collection gives IndexOf -1, so this setter, like
			// RemoveAt(string), throws ArgumentOutOfRangeException from the list; SqlClient throws
			// IndexOutOfRangeException.
			set => _items[IndexOf(parameterName)] = value;
		}

		internal IEnumerable<SqlParameter> Items => _items;

		public override int Count => _items.Count;
		public override object SyncRoot => ((ICollection)_items).SyncRoot;
		public override int Add(object value) {
			_items.Add((SqlParameter)value);
			return _items.Count - 1;
		}
		public override void AddRange(Array values) {
			foreach (SqlParameter p in values) {
				_items.Add(p);
			}
		}
		public override void Clear() => _items.Clear();
		public override bool Contains(object value) => _items.Contains(value as SqlParameter);
		public override bool Contains(string value) => IndexOf(value) >= 0;
		public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
		public override IEnumerator GetEnumerator() => _items.GetEnumerator();
		public override int IndexOf(object value) => _items.IndexOf(value as SqlParameter);
		public override int IndexOf(string parameterName) {
			var name = SqlParameter.Normalize(parameterName);
			return _items.FindIndex(p => string.Equals(p.NormalizedName, name, StringComparison.OrdinalIgnoreCase));
		}
		public override void Insert(int index, object value) => _items.Insert(index, (SqlParameter)value);
		public override void Remove(object value) => _items.Remove(value as SqlParameter);
		public override void RemoveAt(int index) => _items.RemoveAt(index);
		public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOf(parameterName));
		protected override DbParameter GetParameter(int index) => _items[index];
		protected override DbParameter GetParameter(string parameterName) => this[parameterName];
		protected override void SetParameter(int index, DbParameter value) => _items[index] = (SqlParameter)value;
		protected override void SetParameter(string parameterName, DbParameter value) => this[parameterName] = (SqlParameter)value;
	}
}
