// Stand-in for System.Data.SqlClient: the reader hands on to Npgsql's reader.
using System.Collections;
using System.Data.Common;
using Npgsql;

namespace System.Data.SqlClient
{
	public sealed class SqlDataReader : DbDataReader
	{
		readonly NpgsqlDataReader r;

		internal SqlDataReader(NpgsqlDataReader reader) { r = reader; }

		public override int Depth => r.Depth;
		public override int FieldCount => r.FieldCount;
		public override bool HasRows => r.HasRows;
		public override bool IsClosed => r.IsClosed;
		public override int RecordsAffected => r.RecordsAffected;
		public override object this[int ordinal] => r[ordinal];
		public override object this[string name] => r[name];
		public override bool GetBoolean(int ordinal) => r.GetBoolean(ordinal);
		public override byte GetByte(int ordinal) => r.GetByte(ordinal);
		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => r.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
		public override char GetChar(int ordinal) => r.GetChar(ordinal);
		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => r.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
		/// <summary>
		/// Npgsql reports PostgreSQL type names here (such as integer or text), where the real
		/// SqlDataReader reports SQL Server ones (such as int or nvarchar), so code that branches
		/// on the name sees other values.
		/// </summary>
		public override string GetDataTypeName(int ordinal) => r.GetDataTypeName(ordinal);
		public override DateTime GetDateTime(int ordinal) => r.GetDateTime(ordinal);
		public override decimal GetDecimal(int ordinal) => r.GetDecimal(ordinal);
		public override double GetDouble(int ordinal) => r.GetDouble(ordinal);
		public override IEnumerator GetEnumerator() => r.GetEnumerator();
		public override Type GetFieldType(int ordinal) => r.GetFieldType(ordinal);
		public override float GetFloat(int ordinal) => r.GetFloat(ordinal);
		public override Guid GetGuid(int ordinal) => r.GetGuid(ordinal);
		public override short GetInt16(int ordinal) => r.GetInt16(ordinal);
		public override int GetInt32(int ordinal) => r.GetInt32(ordinal);
		public override long GetInt64(int ordinal) => r.GetInt64(ordinal);
		public override string GetName(int ordinal) => r.GetName(ordinal);
		public override int GetOrdinal(string name) => r.GetOrdinal(name);
		public override string GetString(int ordinal) => r.GetString(ordinal);
		public override object GetValue(int ordinal) => r.GetValue(ordinal);
		public override int GetValues(object[] values) => r.GetValues(values);
		public override bool IsDBNull(int ordinal) => r.IsDBNull(ordinal);
		public override bool NextResult() => r.NextResult();
		public override bool Read() => r.Read();
		public override void Close() => r.Close();

		protected override void Dispose(bool disposing)
		{
			if (disposing) r.Dispose();
			base.Dispose(disposing);
		}
	}
}
