namespace CTS.Common
{
	public static class StringUtils
	{
		/// <summary>width of a UPC in the item tables and in SIL (check digit already removed)</summary>
		public const int UpcLength = 13;

		/// <summary>width of a supplier's order code</summary>
		public const int SkuLength = 6;

		public static string ExpandUpc(string upc) => (upc ?? "").Trim().PadLeft(UpcLength, '0');

		public static string ExpandSku(string sku) => (sku ?? "").Trim().PadLeft(SkuLength, '0');
	}
}
