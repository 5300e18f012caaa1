/*
 * Holds the process-wide connection profile: a named set of connections, one of which is named as
 * the default.
 */
using System.Collections.Generic;

namespace CTS.Data
{
	public static class DataController
	{
		public static ConnectionProfile ConnectionProfile { get; set; }

		/// <summary>
		/// Throws while ConnectionProfile is unset, and when DefaultConnectionName is null or is
		/// not a key of Connections.
		/// </summary>
		public static DataConnection DefaultConnection => ConnectionProfile.Connections[ConnectionProfile.DefaultConnectionName];
	}

	public class ConnectionProfile
	{
		public ConnectionProfile(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public Dictionary<string, DataConnection> Connections { get; } = new Dictionary<string, DataConnection>();
		public string DefaultConnectionName { get; set; }
	}

	public class DataConnection
	{
		public DataConnection(string name, string connectString)
		{
			Name = name;
			ConnectString = connectString;
		}

		public string Name { get; }
		public string ConnectString { get; }
	}
}
