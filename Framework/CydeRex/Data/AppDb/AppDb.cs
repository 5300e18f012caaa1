/*
 * Wraps one SqlConnection as a set of typed tables built on the generic Table class, with a few
 * subclasses adding lookups by non-key columns, cascading batch deletes and item cloning. Each
 * table holds this AppDb, so its inserts, updates and deletes run on the shared connection and
 * report back through WriteAudit, which adds an Audit row unless auditing is off. The connection
 * is disposed only when this AppDb was created to own it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;

namespace CydeRex.Data.AppDb
{
	/// <summary>the app database's tables on one connection; its own inserts, updates and deletes are audited</summary>
	public class AppDb : IDisposable
	{
		readonly string appName;
		readonly string userName;
		readonly bool ownsConnection;
		/// <summary>
		/// Not readonly because DisableAuditing can switch it off after construction; nothing
		/// switches it back on.
		/// </summary>
		bool auditing;

		/// <param name="ownsConnection">open the connection (where it is not) and close it on Dispose</param>
		public AppDb(SqlConnection cn, string appName, string userName = null, bool auditing = true, bool ownsConnection = false)
		{
			Cn = cn;
			this.appName = appName;
			this.userName = userName;
			this.auditing = auditing;
			this.ownsConnection = ownsConnection;
			if (ownsConnection && cn.State != ConnectionState.Open) cn.Open();

			// Key columns listed after the identity argument are the ones Get takes in order and
			// Update and Delete filter on. A non-null identity names the column that Insert leaves
			// out and fills from SCOPE_IDENTITY.
			Product = new ProductTable(this);
			ProductPrice = new Table<ProductPrice>(this, "ProductPrice", null, "Upc", "PriceType", "StoreId");
			ProductStore = new Table<ProductStore>(this, "ProductStore", null, "Upc", "StoreId");
			Register4680 = new Table<Register4680>(this, "Register4680", null, "Upc", "StoreId");
			ProductSign = new Table<ProductSign>(this, "ProductSign", null, "Upc");
			Department = new Table<Department>(this, "Department", null, "DepartmentId");
			UnitOfMeasure = new Table<UnitOfMeasure>(this, "UnitOfMeasure", null, "UOMCode");
			Supplier = new Table<Supplier>(this, "Supplier", null, "SupplierId");
			SupplierProduct = new SupplierProductTable(this);
			MultiStoreSupplier = new Table<MultiStoreSupplier>(this, "MultiStoreSupplier", null, "Upc", "SupplierId", "StoreId");
			CostBatchHeader = new Table<CostBatchHeader>(this, "CostBatchHeader", "BatchId", "BatchId");
			CostBatchDetail = new Table<CostBatchDetail>(this, "CostBatchDetail", null, "BatchId", "Upc");
			AllowanceBatchHeader = new Table<AllowanceBatchHeader>(this, "AllowanceBatchHeader", "BatchId", "BatchId");
			AllowanceBatchDetail = new Table<AllowanceBatchDetail>(this, "AllowanceBatchDetail", null, "BatchId", "UPC");
			ProductBatchHeader = new ProductBatchHeaderTable(this);
			ProductBatchType = new ProductBatchTypeTable(this);
			ProductBatchStore = new ProductBatchStoreTable(this);
			ProductBatchDetail = new ProductBatchDetailTable(this);
			Audit = new Table<Audit>(this, "Audit", "AuditId", "AuditId");
			ProductAudit = new Table<ProductAudit>(this, "ProductAudit", "row_id", "row_id");
			SystemPropertySet = new Table<SystemPropertySet>(this, "system_property_set", null, "prop_set_name");
		}

		public SqlConnection Cn { get; }

		public ProductTable Product { get; }
		public Table<ProductPrice> ProductPrice { get; }
		public Table<ProductStore> ProductStore { get; }
		public Table<Register4680> Register4680 { get; }
		public Table<ProductSign> ProductSign { get; }
		public Table<Department> Department { get; }
		public Table<UnitOfMeasure> UnitOfMeasure { get; }
		public Table<Supplier> Supplier { get; }
		public SupplierProductTable SupplierProduct { get; }
		public Table<MultiStoreSupplier> MultiStoreSupplier { get; }
		public Table<CostBatchHeader> CostBatchHeader { get; }
		public Table<CostBatchDetail> CostBatchDetail { get; }
		public Table<AllowanceBatchHeader> AllowanceBatchHeader { get; }
		public Table<AllowanceBatchDetail> AllowanceBatchDetail { get; }
		public ProductBatchHeaderTable ProductBatchHeader { get; }
		public ProductBatchTypeTable ProductBatchType { get; }
		public ProductBatchStoreTable ProductBatchStore { get; }
		public ProductBatchDetailTable ProductBatchDetail { get; }
		public Table<Audit> Audit { get; }
		public Table<ProductAudit> ProductAudit { get; }
		public Table<SystemPropertySet> SystemPropertySet { get; }

		/// <summary>no Audit rows for this AppDb's own changes from now on</summary>
		public void DisableAuditing() => auditing = false;

		internal void WriteAudit<T>(Table<T> table, string action, T entity) where T : class
		{
			// Skipping Audit entities stops Audit.Insert, which calls WriteAudit itself, from
			// recursing without end.
			if (!auditing || entity is Audit) return;
			Audit.Insert(new Audit
			{
				AuditType = typeof(T).Name,
				Key1 = table.KeyText(entity),
				Action = action,
				UserName = string.IsNullOrEmpty(userName) ? appName : userName,
				AuditTime = DateTime.Now,
			});
		}

		public void Dispose()
		{
			// A connection that is not owned is left open for its caller to close.
			if (ownsConnection) Cn.Dispose();
		}
	}

	public class ProductTable : Table<Product>
	{
		internal ProductTable(AppDb db) : base(db, "Product", null, "Upc") { }

		/// <summary>a new item newUpc copied from the template item: product, store, price ("N"), register and sign rows</summary>
		public void Clone(string templateUpc, string newUpc, bool autoReview)
		{
			// Get returns the template row itself, so changing Upc and Reviewed on it and
			// inserting it creates the new product with every other column copied.
			var product = Get(templateUpc) ?? throw new ArgumentException($"template item {templateUpc} not on file", nameof(templateUpc));
			product.Upc = newUpc;
			product.Reviewed = autoReview;
			Insert(product);
			// Each related table copies the template's rows with only Upc changed. A template with
			// three ProductStore rows therefore yields three for the new item, and only normal
			// ("N") prices come across.
			var template = new { p0 = templateUpc };
			Db.ProductStore.CopyRows("Upc=@p0", template, x => x.Upc = newUpc);
			Db.ProductPrice.CopyRows("Upc=@p0 AND PriceType='N'", template, x => x.Upc = newUpc);
			Db.Register4680.CopyRows("Upc=@p0", template, x => x.Upc = newUpc);
			Db.ProductSign.CopyRows("Upc=@p0", template, x => x.Upc = newUpc);
		}
	}

	public class SupplierProductTable : Table<SupplierProduct>
	{
		internal SupplierProductTable(AppDb db) : base(db, "SupplierProduct", null, "Upc", "SupplierId") { }

		/// <summary>the item's supplier product of its primary supplier at the store</summary>
		public SupplierProduct GetPrimary(string upc, short storeId) => Where(
			"Upc=@upc AND SupplierId IN (SELECT SupplierId FROM MultiStoreSupplier WHERE Upc=@upc AND StoreId=@storeId AND IsPrimarySupplier=1)",
			new { upc, storeId }).FirstOrDefault();
	}

	public class ProductBatchHeaderTable : Table<ProductBatchHeader>
	{
		internal ProductBatchHeaderTable(AppDb db) : base(db, "ProductBatchHeader", "BatchId", "BatchId") { }

		/// <summary>
		/// Looks up by description, not by key, so duplicate descriptions give whichever matching
		/// row comes first.
		/// </summary>
		public ProductBatchHeader Get(string description) => Where("Description=@description", new { description }).FirstOrDefault();

		/// <summary>deletes the batch with its stores and details</summary>
		public void Delete(int batchId)
		{
			// Details and stores go first, each deleted one at a time so every row gets its own
			// audit entry, and the header goes last.
			foreach (var d in Db.ProductBatchDetail.Get(batchId)) Db.ProductBatchDetail.Delete(d);
			foreach (var s in Db.ProductBatchStore.Get(batchId)) Db.ProductBatchStore.Delete(s);
			// Get with the boxed id runs the base key lookup on BatchId.
			Delete(Get((object)batchId));
		}
	}

	public class ProductBatchTypeTable : Table<ProductBatchType>
	{
		internal ProductBatchTypeTable(AppDb db) : base(db, "ProductBatchType", null, "ProductBatchTypeId") { }

		/// <summary>
		/// Finds the type by group and type name rather than by its id, returning null when no row
		/// matches.
		/// </summary>
		public ProductBatchType Get(string groupName, string typeName) =>
			Where("GroupName=@groupName AND TypeName=@typeName", new { groupName, typeName }).FirstOrDefault();
	}

	public class ProductBatchStoreTable : Table<ProductBatchStore>
	{
		internal ProductBatchStoreTable(AppDb db) : base(db, "ProductBatchStore", null, "BatchId", "StoreId") { }

		/// <summary>
		/// Materialised into a list, so callers can delete rows while iterating over the result.
		/// </summary>
		public List<ProductBatchStore> Get(int batchId) => Where("BatchId=@batchId", new { batchId }).ToList();
	}

	public class ProductBatchDetailTable : Table<ProductBatchDetail>
	{
		internal ProductBatchDetailTable(AppDb db) : base(db, "ProductBatchDetail", null, "BatchId", "UPC") { }

		/// <summary>
		/// Materialised into a list, so the cascading delete can remove rows while iterating.
		/// </summary>
		public List<ProductBatchDetail> Get(int batchId) => Where("BatchId=@batchId", new { batchId }).ToList();
	}
}
