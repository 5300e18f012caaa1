// Stand-in for System.Data.SqlClient (SQL Server's ADO.NET provider, which can't be had here):
// the SqlConnection takes a SQL Server connection string and hands on to PostgreSQL through Npgsql.
using System.Data.Common;
using Npgsql;

namespace System.Data.SqlClient
{
	public delegate void SqlInfoMessageEventHandler(object sender, SqlInfoMessageEventArgs e);

	public sealed class SqlConnection : DbConnection
	{
		static SqlConnection()
		{
			// SQL Server's datetime has no kind; keep DateTime values as they are
			AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
		}

		string connectionString;
		internal NpgsqlConnection Inner;

		public event SqlInfoMessageEventHandler InfoMessage;

		public SqlConnection() { }

		public SqlConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		/// <summary>
		/// Only server, database, user, password and application name keys are carried over. Any
		/// other key, Integrated Security among them, is dropped, whereas the real SqlConnection
		/// applies the keys it knows and throws ArgumentException on unknown ones.
		/// </summary>
		public override string ConnectionString
		{
			get => connectionString;
			set
			{
				connectionString = value;
				var src = new DbConnectionStringBuilder { ConnectionString = value };
				var pg = new NpgsqlConnectionStringBuilder();
				foreach (string key in src.Keys)
				{
					var v = Convert.ToString(src[key]);
					switch (key.ToLowerInvariant())
					{
						case "data source": case "server": case "address":
							var parts = v.Split(',');
							pg.Host = parts[0];
							if (parts.Length > 1) pg.Port = int.Parse(parts[1]);
							break;
						case "initial catalog": case "database": pg.Database = v; break;
						case "user id": case "uid": case "user": pg.Username = v; break;
						case "password": case "pwd": pg.Password = v; break;
						case "application name": pg.ApplicationName = v.Length > 63 ? v.Substring(0, 63) : v; break;
					}
				}
				Inner = new NpgsqlConnection(pg.ConnectionString);
				Inner.Notice += (s, e) => InfoMessage?.Invoke(this, new SqlInfoMessageEventArgs(e.Notice.MessageText));
			}
		}

		public override string Database => Inner.Database;
		public override string DataSource => Inner.DataSource;
		public override string ServerVersion => Inner.ServerVersion;
		public override ConnectionState State => Inner.State;
		public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
		public override void Open() => Inner.Open();
		public override void Close() => Inner.Close();

		/// <summary>
		/// transactionName is ignored here; in SQL Server it names the transaction.
		/// </summary>
		public SqlTransaction BeginTransaction(IsolationLevel iso, string transactionName) => new SqlTransaction(this, Inner.BeginTransaction(iso));
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => new SqlTransaction(this, Inner.BeginTransaction(isolationLevel));
		public new SqlCommand CreateCommand() => new SqlCommand(null, this);
		protected override DbCommand CreateDbCommand() => CreateCommand();

		protected override void Dispose(bool disposing)
		{
			if (disposing) Inner?.Dispose();
			base.Dispose(disposing);
		}
	}

	public sealed class SqlTransaction : DbTransaction
	{
		readonly SqlConnection connection;
		internal readonly NpgsqlTransaction Inner;

		internal SqlTransaction(SqlConnection connection, NpgsqlTransaction inner)
		{
			this.connection = connection;
			Inner = inner;
		}

		public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
		protected override DbConnection DbConnection => connection;
		public override void Commit() => Inner.Commit();
		public override void Rollback() => Inner.Rollback();
	}

	public sealed class SqlError
	{
		internal SqlError(string message) { Message = message; }
		public string Message { get; }
	}

	public sealed class SqlErrorCollection : Collections.Generic.List<SqlError> { }

	public sealed class SqlInfoMessageEventArgs : EventArgs
	{
		internal SqlInfoMessageEventArgs(string message) { Errors.Add(new SqlError(message)); }
		public SqlErrorCollection Errors { get; } = new SqlErrorCollection();
	}
}
