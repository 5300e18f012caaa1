// LLBLGen Pro style generated code: the adapter of the Shared DAL.
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace CydeRex.Shared.Dal.DatabaseSpecific
{
	public partial class DataAccessAdapter : DataAccessAdapterBase
	{
		public DataAccessAdapter(string connectionString) : base(connectionString)
		{
		}
	}
}
