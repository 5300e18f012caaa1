// Stand-in for System.Data.SqlClient: parameters, kept until SqlCommand hands them on to Npgsql.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace System.Data.SqlClient
{
	public sealed class SqlParameter : DbParameter
	{
		public SqlParameter() { }

		public SqlParameter(string parameterName, object value)
		{
			ParameterName = parameterName;
			Value = value;
		}

		/// <summary>
		/// DbType starts as String and is never inferred from Value, whereas the real SqlParameter
		/// infers it from the assigned value.
		/// </summary>
		public override DbType DbType { get; set; } = DbType.String;
		public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
		public override bool IsNullable { get; set; }
		public override string ParameterName { get; set; } = "";
		public override int Size { get; set; }
		public override string SourceColumn { get; set; } = "";
		public override bool SourceColumnNullMapping { get; set; }
		public override object Value { get; set; }
		public override void ResetDbType() => DbType = DbType.String;
	}

	public sealed class SqlParameterCollection : DbParameterCollection, IEnumerable<SqlParameter>
	{
		readonly List<SqlParameter> items = new List<SqlParameter>();

		public SqlParameter AddWithValue(string parameterName, object value)
		{
			var p = new SqlParameter(parameterName, value);
			items.Add(p);
			return p;
		}

		public void AddRange(SqlParameter[] values) => items.AddRange(values);

		public override int Count => items.Count;
		public override object SyncRoot => items;
		public override int Add(object value) { items.Add((SqlParameter)value); return items.Count - 1; }
		public override void AddRange(Array values) => items.AddRange(values.Cast<SqlParameter>());
		public override void Clear() => items.Clear();
		public override bool Contains(object value) => items.Contains(value);
		public override bool Contains(string value) => IndexOf(value) >= 0;
		public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
		public override IEnumerator GetEnumerator() => items.GetEnumerator();
		IEnumerator<SqlParameter> IEnumerable<SqlParameter>.GetEnumerator() => items.GetEnumerator();
		protected override DbParameter GetParameter(int index) => items[index];
		/// <summary>
		/// A name that is not in the list reaches items[-1] and throws ArgumentOutOfRangeException,
		/// whereas the real collection throws IndexOutOfRangeException.
		/// </summary>
		protected override DbParameter GetParameter(string parameterName) => items[IndexOf(parameterName)];
		public override int IndexOf(object value) => items.IndexOf((SqlParameter)value);
		public override int IndexOf(string parameterName) => items.FindIndex(p => p.ParameterName.TrimStart('@') == parameterName.TrimStart('@'));
		public override void Insert(int index, object value) => items.Insert(index, (SqlParameter)value);
		public override void Remove(object value) => items.Remove((SqlParameter)value);
		public override void RemoveAt(int index) => items.RemoveAt(index);
		public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));
		protected override void SetParameter(int index, DbParameter value) => items[index] = (SqlParameter)value;
		protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOf(parameterName)] = (SqlParameter)value;
	}
}
