using System.Collections.Generic;
using CydeRex.Data.AppDb;

namespace CydeRex.ChainTransfer
{
	/// <summary>a price batch as a store sends it to HQ (one JSON document per line of a PRICEBATCH package)</summary>
	public class PriceBatch
	{
		public int BatchId { get; set; }
		public string Description { get; set; }
		public ProductBatchType BatchType { get; set; }
		public ProductBatchHeader Header { get; set; }
		public List<ProductBatchStore> Stores { get; set; } = new List<ProductBatchStore>();
		public List<ProductBatchDetail> DetailChanges { get; set; } = new List<ProductBatchDetail>();
		public List<ProductBatchDetail> DetailDeletes { get; set; } = new List<ProductBatchDetail>();
		public List<Audit> Audits { get; set; } = new List<Audit>();
	}
}
