using CTS.Framework;

namespace CydeRex.Settings
{
	[PropertySet(Scope = PropertySetScope.Shared, StorageType = PropertySetStorageType.Database)]
	public class Shared
	{
		/// <summary>
		/// Used as StoreId on every batch and formatted as four digits in price batch names, so 12
		/// becomes 0012.
		/// </summary>
		public static short StoreNumber { get; set; }
		/// <summary>
		/// The UPC of the template product that is cloned when an add record names an unknown UPC.
		/// </summary>
		public static string DefaultItem { get; set; }
		public static bool ItemMaintenance_AutoReviewNewItems { get; set; }
		/// <summary>
		/// OblaRel never writes more than 20 POS characters, whatever this holds.
		/// </summary>
		public static int PosDescriptionMaxLength { get; set; }
	}

	[PropertySet(Scope = PropertySetScope.Shared, StorageType = PropertySetStorageType.Database)]
	public class ChainHq
	{
		public static string HqImport_Path { get; set; }
	}

	[PropertySet(Scope = PropertySetScope.Shared, StorageType = PropertySetStorageType.Database)]
	public class TellaNex
	{
		public static string SwatLoWhseSupplierId { get; set; }
		public static string SwatLocalPath { get; set; }
		public static string SwatFtpHost { get; set; }
		public static string SwatFtpUser { get; set; }
		public static string SwatFtpPassword { get; set; }
		public static string SwatFtpPath { get; set; }
		public static string SwatFtpHostKeyFingerprint { get; set; }
		public static string SwatFpriceBatchPrefix { get; set; }
		public static int SwatFpriceBatchType { get; set; }
		public static bool SwatFpriceAutoRelease { get; set; }
		public static int SwatFSpriceBatchType { get; set; }
		public static bool SwatFSpriceAutoRelease { get; set; }
	}

	/// <summary>
	/// The licensed store type. No licence is installed with this repository (and none may be made), so this
	/// is not a setting: a system without a licence counts as a store.
	/// </summary>
	public static class Licensing
	{
		public static StoreType StoreType => StoreType.TellaNex;
	}
}
