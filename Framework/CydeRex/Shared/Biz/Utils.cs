/*
 * Picks the app or data-warehouse connect string of the current instance's Connection, then opens
 * a SqlConnection or builds an adapter from it; App.Instance.Connection must be set first.
 */
using System.Data.SqlClient;
using CydeRex.Shared.Dal.DatabaseSpecific;

namespace CydeRex.Shared.Biz
{
	public enum ConnectionType { Normal, Dw }

	public static class Utils
	{
		static string ConnectString(ConnectionType type) =>
			type == ConnectionType.Dw ? App.Instance.Connection.DwConnectString : App.Instance.Connection.AppConnectString;

		/// <summary>an open connection to the app (Normal) or data warehouse (Dw) database</summary>
		public static SqlConnection NewConnection(ConnectionType type, string appNamePrefix = null) => Connection.Open(ConnectString(type), null, appNamePrefix);

		public static DataAccessAdapter NewAdapter(ConnectionType type) => new DataAccessAdapter(ConnectString(type));
	}
}
