/*
 * Plain row classes for the app database: each public instance property is a column that Table
 * reads by name for SELECT, INSERT and UPDATE, so renaming a property renames the column in the
 * SQL. Nullable types let a row carry NULL for those columns. The two batch classes override
 * equality on their key columns, so their rows can be compared or deduplicated by key alone.
 */
using System;

namespace CydeRex.Data.AppDb
{
	public class Product
	{
		/// <summary>
		/// Key column; ProductTable.Clone rewrites it on a fetched row to create a new item.
		/// </summary>
		public string Upc { get; set; }
		public string BrandItemDescription { get; set; }
		public decimal? ProductSize { get; set; }
		public string ProductUom { get; set; }
		public short? DepartmentId { get; set; }
		public string ProductStatus { get; set; }
		public string ProductType { get; set; }
		/// <summary>
		/// Clone sets this from its autoReview argument rather than copying the template's value.
		/// </summary>
		public bool Reviewed { get; set; }
	}

	public class ProductPrice
	{
		public string Upc { get; set; }
		/// <summary>
		/// Part of the price key together with Upc and StoreId; Clone copies only the rows whose
		/// PriceType is "N".
		/// </summary>
		public string PriceType { get; set; }
		public short StoreId { get; set; }
		public decimal? Price { get; set; }
		public short? DealQty { get; set; }
		public string PriceMethod { get; set; }
	}

	public class ProductStore
	{
		public string Upc { get; set; }
		public short StoreId { get; set; }
		public bool WIC { get; set; }
		public bool TaxA { get; set; }
		public bool TaxB { get; set; }
		public bool TaxC { get; set; }
		public bool TaxD { get; set; }
		public bool TaxE { get; set; }
		public bool FoodStamp { get; set; }
		public bool TradingStamp { get; set; }
	}

	public class Register4680
	{
		public string Upc { get; set; }
		public short StoreId { get; set; }
		/// <summary>
		/// Per-store register description; Clone copies all of a template's rows with the new Upc.
		/// </summary>
		public string POSDescription { get; set; }
	}

	public class ProductSign
	{
		public string Upc { get; set; }
		public string DisplayDescription { get; set; }
	}

	public class Department
	{
		public short DepartmentId { get; set; }
		public string Description { get; set; }
		public bool WIC { get; set; }
		public bool TaxA { get; set; }
		public bool TaxB { get; set; }
		public bool TaxC { get; set; }
		public bool TaxD { get; set; }
		public bool TaxE { get; set; }
		public bool FoodStamp { get; set; }
		public bool TradingStamp { get; set; }
	}

	public class UnitOfMeasure
	{
		public string UOMCode { get; set; }
		public string UOMDescription { get; set; }
	}

	public class Supplier
	{
		public string SupplierId { get; set; }
		public string SupplierName { get; set; }
		public bool IsAuthorizedForOrdering { get; set; }
		public bool IsAuthorizedForReceiving { get; set; }
	}

	public class SupplierProduct
	{
		public string Upc { get; set; }
		public string SupplierId { get; set; }
		public string SupplierSku { get; set; }
		public short PackageSize { get; set; }
		public decimal ProductCost { get; set; }
		public bool IsAuthorizedForOrdering { get; set; }
		public bool IsAuthorizedForReceiving { get; set; }
	}

	public class MultiStoreSupplier
	{
		public string Upc { get; set; }
		public string SupplierId { get; set; }
		public short StoreId { get; set; }
		/// <summary>
		/// Stored as a number, not a bool; SupplierProductTable.GetPrimary tests it against 1.
		/// </summary>
		public short IsPrimarySupplier { get; set; }
		public bool IsAuthorizedForOrdering { get; set; }
		public bool IsAuthorizedForReceiving { get; set; }
	}

	public class CostBatchHeader
	{
		/// <summary>
		/// The database numbers this column, and Insert writes the new value back here.
		/// </summary>
		public int BatchId { get; set; }
		public short StoreId { get; set; }
		public string SupplierId { get; set; }
		public string Description { get; set; }
		public DateTime StartDate { get; set; }
	}

	public class CostBatchDetail
	{
		public int BatchId { get; set; }
		public string Upc { get; set; }
		public decimal Cost { get; set; }
		public short PackSize { get; set; }
		public bool HasProcessed { get; set; }
		public bool IsPrimary { get; set; }
		public short StoreId { get; set; }
	}

	public class AllowanceBatchHeader
	{
		public int BatchId { get; set; }
		public short StoreId { get; set; }
		public string Description { get; set; }
		public string SupplierId { get; set; }
		public DateTime AllowanceStartDate { get; set; }
		public DateTime AllowanceEndDate { get; set; }
		public bool HostCreated { get; set; }
		public string HostKey { get; set; }
	}

	public class AllowanceBatchDetail
	{
		public int BatchId { get; set; }
		public string UPC { get; set; }
		public string AllowanceType { get; set; }
		public decimal AllowanceAmount { get; set; }
		public decimal AllowancePercent { get; set; }
		public short StoreId { get; set; }
		public decimal CommonDealType { get; set; }
		public decimal AllowanceThreshold { get; set; }
	}

	public class ProductBatchType
	{
		public int ProductBatchTypeId { get; set; }
		public string GroupName { get; set; }
		public string TypeName { get; set; }
	}

	public class ProductBatchHeader
	{
		/// <summary>
		/// The database numbers this column, and Insert writes the new value back here. Store and
		/// detail rows carry the same BatchId, which ProductBatchHeaderTable.Delete uses to remove
		/// them.
		/// </summary>
		public int BatchId { get; set; }
		public short StoreId { get; set; }
		public int ProductBatchTypeId { get; set; }
		public string Description { get; set; }
		public DateTime? StartDate { get; set; }
		public DateTime? EndDate { get; set; }
		public bool Sent { get; set; }
		public DateTime? DateSent { get; set; }
		public bool ShowInProcessItemUpdates { get; set; }
		public bool IsReadOnly { get; set; }
		public DateTime? DateSentToRCP { get; set; }
		public DateTime? ReleasedTime { get; set; }
		public DateTime? CreateTime { get; set; }
		public DateTime? LastChangeTime { get; set; }
		public DateTime? AutoApplyOnTime { get; set; }
		public DateTime? AutoApplyOnSentTime { get; set; }
		public DateTime? AutoApplyOffTime { get; set; }
		public DateTime? AutoApplyOffSentTime { get; set; }
		public string HqNotes { get; set; }
	}

	/// <summary>equal by key (BatchId, StoreId)</summary>
	public class ProductBatchStore
	{
		public int BatchId { get; set; }
		public short StoreId { get; set; }

		public override bool Equals(object obj) => obj is ProductBatchStore o && o.BatchId == BatchId && o.StoreId == StoreId;
		/// <summary>
		/// Example: BatchId 5 and StoreId 2 give (5*397)^2 = 1985^2 = 1987. Multiplication binds
		/// tighter than ^, so the id is scaled before mixing, and equal keys give equal hashes as
		/// Equals requires.
		/// </summary>
		public override int GetHashCode() => BatchId * 397 ^ StoreId;
	}

	/// <summary>equal by key (BatchId, UPC)</summary>
	public class ProductBatchDetail
	{
		public int BatchId { get; set; }
		public string UPC { get; set; }
		public string BatchPriceMethod { get; set; }
		public short? BatchDealQty { get; set; }
		public decimal? BatchSpecialPrice { get; set; }
		public short? BatchMultiPriceGroup { get; set; }

		/// <summary>
		/// UPC comparison is ordinal and case-sensitive, so "0123" and " 0123" are different keys.
		/// Two null UPCs are equal and hash alike through the "" fallback.
		/// </summary>
		public override bool Equals(object obj) => obj is ProductBatchDetail o && o.BatchId == BatchId && o.UPC == UPC;
		public override int GetHashCode() => BatchId * 397 ^ (UPC ?? "").GetHashCode();
	}

	public class Audit
	{
		/// <summary>
		/// Numbered by the database; AppDb.WriteAudit creates these rows but never audits an Audit
		/// row itself.
		/// </summary>
		public int AuditId { get; set; }
		public string AuditType { get; set; }
		/// <summary>
		/// Holds the audited row's key values joined with '|', in the order of that table's key
		/// columns.
		/// </summary>
		public string Key1 { get; set; }
		public string Action { get; set; }
		public string UserName { get; set; }
		public DateTime AuditTime { get; set; }
	}

	public class ProductAudit
	{
		/// <summary>
		/// Identity column of ProductAudit, set by Insert from SCOPE_IDENTITY.
		/// </summary>
		public int row_id { get; set; }
		public string Upc { get; set; }
		public string FieldName { get; set; }
		public string OldValue { get; set; }
		public string NewValue { get; set; }
		public DateTime ChangeTime { get; set; }
	}

	public class SystemPropertySet
	{
		/// <summary>
		/// Key: the full type name of a property-set class, whose XML is held in prop_set_value.
		/// </summary>
		public string prop_set_name { get; set; }
		public string prop_set_value { get; set; }
	}
}
