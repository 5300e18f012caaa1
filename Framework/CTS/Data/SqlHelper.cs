using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace CTS.Data
{
	public static class SqlHelper
	{
		/// <summary>tags the session (CONTEXT_INFO) with the application, user and store that make its changes</summary>
		public static void SetContextInfo(SqlConnection cn, string appName) => SetContextInfo(cn, appName, null, 0);

		public static void SetContextInfo(SqlConnection cn, string appName, string userName, short storeId)
		{
			var info = Encoding.ASCII.GetBytes($"{appName}|{userName}|{storeId}").Take(128);
			using (var cmd = new SqlCommand("SET CONTEXT_INFO 0x" + string.Concat(info.Select(b => b.ToString("X2"))), cn))
				cmd.ExecuteNonQuery();
		}
	}
}
