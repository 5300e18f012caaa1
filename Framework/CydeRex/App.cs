/*
 * Sets up the process-wide App singleton. Init configures a Serilog console logger at Debug level,
 * derives the InstanceData folder from the root, reads the instance type and points error reports
 * at the root's ErrorReports folder. Init leaves Connection unset, so its callers assign it.
 * Connection.Open then stamps each SQL connection with an application name before opening it.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using CTS.Framework.Settings;
using Serilog;
using Serilog.Sinks.SystemConsole.Themes;

namespace CydeRex
{
	public enum InstanceType { Store, LocalHq, ChainHq }

	public enum StoreType { HeadQuarters, TellaNex }

	/// <summary>the running program's instance: its folders, its kind and its database connection</summary>
	public sealed class App
	{
		public static App Instance { get; private set; }

		/// <summary>rootFolder holds InstanceData/ (connections.json, InstanceType.txt); interactive: a user watches the console</summary>
		public static void Init(Assembly assembly, bool interactive, string rootFolder)
		{
			Log.Logger = new LoggerConfiguration()
				.MinimumLevel.Debug()
				.WriteTo.Console(theme: interactive ? (ConsoleTheme)AnsiConsoleTheme.Code : ConsoleTheme.None)
				.CreateLogger();
			var directories = new AppDirectories(rootFolder);
			var instanceTypeFile = Path.Combine(directories.InstanceData, "InstanceType.txt");
			Instance = new App
			{
				Assembly = assembly,
				Directories = directories,
				InstanceType = File.Exists(instanceTypeFile) ? (InstanceType)Enum.Parse(typeof(InstanceType), File.ReadAllText(instanceTypeFile).Trim()) : InstanceType.Store,
			};
			ErrorHandlingSettings.ErrorReportsPath = Path.Combine(rootFolder, "ErrorReports");
		}

		public Assembly Assembly { get; private set; }
		public AppDirectories Directories { get; private set; }
		public InstanceType InstanceType { get; private set; }
		public Connection Connection { get; set; }
	}

	public sealed class AppDirectories
	{
		internal AppDirectories(string rootFolder)
		{
			InstanceData = Path.Combine(rootFolder, "InstanceData");
		}

		public string InstanceData { get; }
	}

	/// <summary>a named pair of connect strings (SQL Server form), as listed in InstanceData/connections.json</summary>
	public sealed class Connection
	{
		public string Name { get; set; }
		public string AppConnectString { get; set; }
		public string DwConnectString { get; set; }

		public SqlConnection NewConnection(string appName, string appNamePrefix = null) => Open(AppConnectString, appName, appNamePrefix);

		internal static SqlConnection Open(string connectString, string appName, string appNamePrefix)
		{
			var builder = new DbConnectionStringBuilder { ConnectionString = connectString };
			// Example: prefix "Sync" and appName "Loader" give "Sync:Loader", and a null prefix
			// gives just "Loader". A null appName falls back to the name of the assembly passed to
			// Init, so Init must have run.
			builder["Application Name"] = appNamePrefix + (appNamePrefix == null ? "" : ":") + (appName ?? App.Instance.Assembly?.GetName().Name);
			var cn = new SqlConnection(builder.ConnectionString);
			cn.Open();
			return cn;
		}
	}
}
