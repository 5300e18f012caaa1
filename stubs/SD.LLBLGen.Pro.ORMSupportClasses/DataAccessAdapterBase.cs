// Stand-in for SD.LLBLGen.Pro.ORMSupportClasses (the LLBLGen Pro runtime, not served): the adapter, entity,
// field and predicate members that the generated DAL and its callers use. SQL is built from the entity's
// own table and column mapping and runs through System.Data.SqlClient.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace SD.LLBLGen.Pro.ORMSupportClasses
{
	public class ORMException : Exception
	{
		public ORMException(string message) : base(message) { }
	}

	public sealed class EntityField2
	{
		public EntityField2(string name, string sourceColumnName, bool isPrimaryKey = false, bool isIdentity = false)
		{
			Name = name;
			SourceColumnName = sourceColumnName;
			IsPrimaryKey = isPrimaryKey;
			IsIdentity = isIdentity;
		}

		public string Name { get; }
		public string SourceColumnName { get; }
		public bool IsPrimaryKey { get; }
		public bool IsIdentity { get; }

		public static IPredicate operator ==(EntityField2 field, object value) => new FieldCompareValuePredicate(field, "=", value);
		public static IPredicate operator !=(EntityField2 field, object value) => new FieldCompareValuePredicate(field, "<>", value);
		public override bool Equals(object obj) => ReferenceEquals(this, obj);
		public override int GetHashCode() => SourceColumnName.GetHashCode();
	}

	public interface IPredicate
	{
		string ToQueryText(SqlCommand cmd);
	}

	public sealed class FieldCompareValuePredicate : IPredicate
	{
		readonly EntityField2 field;
		readonly string op;
		readonly object value;

		public FieldCompareValuePredicate(EntityField2 field, string op, object value)
		{
			this.field = field;
			this.op = op;
			this.value = value;
		}

		public string ToQueryText(SqlCommand cmd)
		{
			var name = "@p" + cmd.Parameters.Count;
			cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
			return $"[{field.SourceColumnName}] {op} {name}";
		}
	}

	public sealed class PredicateExpression : IPredicate
	{
		readonly List<KeyValuePair<string, IPredicate>> parts = new List<KeyValuePair<string, IPredicate>>();

		public PredicateExpression Add(IPredicate predicate) => AddWithAnd(predicate);

		public PredicateExpression AddWithAnd(IPredicate predicate)
		{
			parts.Add(new KeyValuePair<string, IPredicate>("AND", predicate));
			return this;
		}

		public string ToQueryText(SqlCommand cmd) =>
			parts.Count == 0 ? "1=1" : "(" + string.Join(" ", parts.Select((p, i) => (i == 0 ? "" : p.Key + " ") + p.Value.ToQueryText(cmd))) + ")";
	}

	public class RelationPredicateBucket
	{
		public PredicateExpression PredicateExpression { get; } = new PredicateExpression();
	}

	public abstract class EntityBase2
	{
		readonly Dictionary<EntityField2, object> values = new Dictionary<EntityField2, object>();

		protected EntityBase2(string tableName, EntityField2[] fields)
		{
			TableName = tableName;
			Fields = fields;
		}

		internal string TableName { get; }
		internal EntityField2[] Fields { get; }
		public bool IsNew { get; set; } = true;

		protected internal object GetValue(EntityField2 field) => values.TryGetValue(field, out var v) ? v : null;
		protected internal void SetValue(EntityField2 field, object value) => values[field] = value;
		internal bool HasValue(EntityField2 field) => values.ContainsKey(field);
	}

	public interface IEntityCollection2 : System.Collections.IList
	{
		EntityBase2 NewEntity();
	}

	public abstract class EntityCollectionBase2<TEntity> : List<TEntity>, IEntityCollection2 where TEntity : EntityBase2, new()
	{
		public EntityBase2 NewEntity() => new TEntity();
	}

	public abstract class DataAccessAdapterBase : IDisposable
	{
		readonly SqlConnection cn;

		protected DataAccessAdapterBase(string connectionString)
		{
			cn = new SqlConnection(connectionString);
		}

		/// <summary>
		/// The connection opens on the first command and stays open until Dispose. LLBLGen's
		/// adapter by default closes it after each call unless KeepConnectionOpen is set.
		/// </summary>
		SqlCommand NewCommand()
		{
			if (cn.State != System.Data.ConnectionState.Open) cn.Open();
			return new SqlCommand(null, cn);
		}

		static string ColumnList(EntityBase2 e) => string.Join(", ", e.Fields.Select(f => $"[{f.SourceColumnName}]"));

		static string PrimaryKeyFilter(EntityBase2 e, SqlCommand cmd)
		{
			var pk = new PredicateExpression();
			foreach (var f in e.Fields.Where(f => f.IsPrimaryKey)) pk.AddWithAnd(f == e.GetValue(f));
			return pk.ToQueryText(cmd);
		}

		static void Read(SqlDataReader rdr, EntityBase2 e)
		{
			for (int i = 0; i < e.Fields.Length; i++) e.SetValue(e.Fields[i], rdr.IsDBNull(i) ? null : rdr.GetValue(i));
			e.IsNew = false;
		}

		public bool FetchEntity(EntityBase2 entity)
		{
			using (var cmd = NewCommand())
			{
				cmd.CommandText = $"SELECT {ColumnList(entity)} FROM [{entity.TableName}] WHERE {PrimaryKeyFilter(entity, cmd)}";
				using (var rdr = cmd.ExecuteReader())
				{
					if (!rdr.Read()) return false;
					Read(rdr, entity);
					return true;
				}
			}
		}

		public bool SaveEntity(EntityBase2 entity) => SaveEntity(entity, false);

		/// <summary>
		/// Every non-identity field that holds a value is written, including values loaded by a
		/// fetch, so an UPDATE sets all of them. LLBLGen writes only changed fields and skips a
		/// save that has no changes.
		/// </summary>
		public bool SaveEntity(EntityBase2 entity, bool refetchAfterSave)
		{
			using (var cmd = NewCommand())
			{
				var fields = entity.Fields.Where(f => !f.IsIdentity && entity.HasValue(f)).ToList();
				var names = fields.Select((f, i) => "@v" + i).ToList();
				for (int i = 0; i < fields.Count; i++) cmd.Parameters.AddWithValue(names[i], entity.GetValue(fields[i]) ?? DBNull.Value);
				var identity = entity.Fields.FirstOrDefault(f => f.IsIdentity);
				if (entity.IsNew)
				{
					cmd.CommandText = $"INSERT INTO [{entity.TableName}] ({string.Join(", ", fields.Select(f => $"[{f.SourceColumnName}]"))}) VALUES ({string.Join(", ", names)})";
					if (identity is not null)
					{
						cmd.CommandText += "; SELECT CAST(SCOPE_IDENTITY() AS int)";
						entity.SetValue(identity, cmd.ExecuteScalar());
					}
					else
						cmd.ExecuteNonQuery();
					entity.IsNew = false;
				}
				else
				{
					var sets = string.Join(", ", fields.Select((f, i) => $"[{f.SourceColumnName}] = {names[i]}"));
					cmd.CommandText = $"UPDATE [{entity.TableName}] SET {sets} WHERE {PrimaryKeyFilter(entity, cmd)}";
					if (cmd.ExecuteNonQuery() == 0) throw new ORMException($"{entity.TableName}: no row was updated");
				}
			}
			return !refetchAfterSave || FetchEntity(entity);
		}

		public void FetchEntityCollection(IEntityCollection2 collectionToFill, RelationPredicateBucket filterBucket)
		{
			using (var cmd = NewCommand())
			{
				var template = collectionToFill.NewEntity();
				cmd.CommandText = $"SELECT {ColumnList(template)} FROM [{template.TableName}] WHERE {filterBucket.PredicateExpression.ToQueryText(cmd)}";
				using (var rdr = cmd.ExecuteReader())
					while (rdr.Read())
					{
						var entity = collectionToFill.NewEntity();
						Read(rdr, entity);
						collectionToFill.Add(entity);
					}
			}
		}

		public void Dispose() => cn.Dispose();
	}
}
