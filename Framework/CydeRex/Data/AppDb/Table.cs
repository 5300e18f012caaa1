using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dapper;

namespace CydeRex.Data.AppDb
{
	/// <summary>one table of the app database; an entity's properties are its columns</summary>
	public class Table<T> where T : class
	{
		static readonly string[] Columns = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(p => p.Name).ToArray();

		protected readonly AppDb Db;
		protected readonly string Name;
		readonly string identity;
		readonly string[] keys;

		/// <param name="identity">the key column that the database numbers, or null</param>
		internal Table(AppDb db, string name, string identity, params string[] keys)
		{
			Db = db;
			Name = name;
			this.identity = identity;
			this.keys = keys;
		}

		string KeyFilter => string.Join(" AND ", keys.Select(k => $"[{k}] = @{k}"));

		public IEnumerable<T> Where(string sql, object param) => Db.Cn.Query<T>($"SELECT * FROM [{Name}] WHERE {sql}", param);

		/// <summary>the row with these key values, in the order of the table's key columns</summary>
		public T Get(params object[] key)
		{
			var param = new DynamicParameters();
			for (int i = 0; i < keys.Length; i++) param.Add(keys[i], key[i]);
			return Where(KeyFilter, param).FirstOrDefault();
		}

		string InsertSql(IEnumerable<string> columns) =>
			$"INSERT INTO [{Name}] ({string.Join(", ", columns.Select(c => $"[{c}]"))}) VALUES ({string.Join(", ", columns.Select(c => "@" + c))})";

		/// <summary>inserts the row; returns its new identity, or the rows inserted where the table has none</summary>
		public int Insert(T entity)
		{
			var sql = InsertSql(Columns.Where(c => c != identity));
			var result = identity == null ? Db.Cn.Execute(sql, entity) : Db.Cn.ExecuteScalar<int>(sql + "; SELECT CAST(SCOPE_IDENTITY() AS int)", entity);
			if (identity != null) typeof(T).GetProperty(identity).SetValue(entity, result);
			Db.WriteAudit(this, "I", entity);
			return result;
		}

		/// <summary>inserts the row with the identity value it carries (the caller has SET IDENTITY_INSERT ON)</summary>
		public void InsertWithIdentity(T entity)
		{
			Db.Cn.Execute(InsertSql(Columns), entity);
			Db.WriteAudit(this, "I", entity);
		}

		public int Update(T entity)
		{
			var sets = string.Join(", ", Columns.Where(c => !keys.Contains(c)).Select(c => $"[{c}] = @{c}"));
			var count = Db.Cn.Execute($"UPDATE [{Name}] SET {sets} WHERE {KeyFilter}", entity);
			if (count > 0) Db.WriteAudit(this, "U", entity);
			return count;
		}

		public void Upsert(T entity)
		{
			if (Update(entity) == 0) Insert(entity);
		}

		public void Delete(T entity)
		{
			if (Db.Cn.Execute($"DELETE FROM [{Name}] WHERE {KeyFilter}", entity) > 0)
				Db.WriteAudit(this, "D", entity);
		}

		internal string KeyText(T entity) => string.Join("|", keys.Select(k => typeof(T).GetProperty(k).GetValue(entity)));

		/// <summary>copies the rows that match to new rows, changed by change</summary>
		internal void CopyRows(string sql, object param, System.Action<T> change)
		{
			foreach (var row in Where(sql, param).ToList())
			{
				change(row);
				Insert(row);
			}
		}
	}
}
