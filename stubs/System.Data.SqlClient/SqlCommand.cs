// Stand-in for System.Data.SqlClient: SqlCommand rewrites the T-SQL idioms the code sends into
// PostgreSQL and runs them through Npgsql.
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace System.Data.SqlClient
{
	public sealed class SqlCommand : DbCommand
	{
		static readonly Regex StatementStart = new Regex(@"^\s*(INSERT|DELETE|UPDATE|SELECT|SET|TRUNCATE|CALL)\b", RegexOptions.IgnoreCase);
		static readonly Regex Dropped = new Regex(@"^\s*SET\s+(NOCOUNT|IDENTITY_INSERT\s+\S+)\s+(ON|OFF)\s*;?\s*$", RegexOptions.IgnoreCase);
		static readonly Regex ContextInfo = new Regex(@"^\s*SET\s+CONTEXT_INFO\s+(0x[0-9A-F]*)\s*;?\s*$", RegexOptions.IgnoreCase);
		static readonly Regex Top = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		static readonly Regex Bracketed = new Regex(@"\[((?:[^\]]|\]\])+)\]");
		static readonly Regex ScopeIdentity = new Regex(@"SCOPE_IDENTITY\s*\(\s*\)", RegexOptions.IgnoreCase);

		public SqlCommand() { }
		public SqlCommand(string cmdText) { CommandText = cmdText; }
		public SqlCommand(string cmdText, SqlConnection connection) : this(cmdText) { Connection = connection; }
		public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction) : this(cmdText, connection) { Transaction = transaction; }

		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; } = 30;
		public override CommandType CommandType { get; set; } = CommandType.Text;
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }
		public new SqlConnection Connection { get; set; }
		public new SqlTransaction Transaction { get; set; }
		public new SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

		protected override DbConnection DbConnection { get => Connection; set => Connection = (SqlConnection)value; }
		protected override DbTransaction DbTransaction { get => Transaction; set => Transaction = (SqlTransaction)value; }
		protected override DbParameterCollection DbParameterCollection => Parameters;

		/// <summary>
		/// Cancel and Prepare do nothing here, whereas the real SqlCommand cancels a running
		/// command and prepares it on the server.
		/// </summary>
		public override void Cancel() { }
		public override void Prepare() { }
		protected override DbParameter CreateDbParameter() => new SqlParameter();

		public override int ExecuteNonQuery()
		{
			using (var cmd = ToNpgsql()) return cmd == null ? -1 : cmd.ExecuteNonQuery();
		}

		public override object ExecuteScalar()
		{
			using (var cmd = ToNpgsql()) return cmd?.ExecuteScalar();
		}

		public new SqlDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);
		public new SqlDataReader ExecuteReader(CommandBehavior behavior) => new SqlDataReader(ToNpgsql().ExecuteReader(behavior));
		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

		/// <summary>
		/// The text goes to PostgreSQL through Npgsql, not to SQL Server. The Transaction property
		/// is not handed on to the NpgsqlCommand, while the real SqlCommand runs inside it.
		/// </summary>
		NpgsqlCommand ToNpgsql()
		{
			var sql = CommandType == CommandType.StoredProcedure
				? string.Format("CALL {0}({1})", CommandText, string.Join(", ", Parameters.Select(p => "@" + p.ParameterName.TrimStart('@'))))
				: Rewrite(CommandText);
			if (sql.Length == 0) return null;
			var cmd = new NpgsqlCommand(sql, Connection.Inner) { CommandTimeout = CommandTimeout };
			foreach (SqlParameter p in Parameters)
			{
				var np = new NpgsqlParameter(p.ParameterName.TrimStart('@'), p.Value ?? DBNull.Value) { Direction = p.Direction };
				// strings (and nulls) go untyped: PostgreSQL converts them to the column's type, as SQL Server does
				if (p.Value is string || p.Value == null || p.Value is DBNull) np.NpgsqlDbType = NpgsqlDbType.Unknown;
				cmd.Parameters.Add(np);
			}
			return cmd;
		}

		internal static string Rewrite(string tsql)
		{
			var statements = new List<string>();
			foreach (var line in tsql.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
			{
				var last = statements.Count - 1;
				if (last < 0 || StatementStart.IsMatch(line))
					statements.Add(line);
				else
					statements[last] += "\n" + line;
			}
			var result = new List<string>();
			foreach (var statement in statements)
			{
				if (Dropped.IsMatch(statement)) continue;
				var s = ContextInfo.Replace(statement, "SELECT set_config('cts.context_info', '$1', false)");
				s = Top.Replace(s, "SELECT $2 LIMIT $1");
				// lastval() is the last sequence value taken in the session, whereas SQL Server's
				// SCOPE_IDENTITY() is the last identity inserted in the current scope.
				s = ScopeIdentity.Replace(s, "lastval()");
				s = Bracketed.Replace(s, m => "\"" + m.Groups[1].Value.Replace("]]", "]").Replace("\"", "\"\"").ToLowerInvariant() + "\"");
				result.Add(s.Trim().TrimEnd(';'));
			}
			return string.Join(";\n", result.Where(s => s.Length > 0));
		}
	}
}
