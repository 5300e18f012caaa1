/*
 * Names a fixed set of tables as enum values.
 */
namespace OblaRel
{
	public enum SilTable
	{
		/// <summary>
		/// Zero, so an unassigned SilTable defaults to None.
		/// </summary>
		None,
		ITEM_DCT_ADD,
		ITEM_DCT_CHG,
		ALLOW_DCT,
		FCOST_DCT,
		FPRICE_DCT,
		FSPRICE_DCT_TPR,
		FSPRICE_DCT_AD,
	}
}
