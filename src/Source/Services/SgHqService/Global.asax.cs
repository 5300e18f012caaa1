/*
 * Bootstraps the web service's application context and keeps database-stored shared settings
 * loaded. Startup initializes App and then picks a connection from connections.json. It builds the
 * data connection profile and loads the settings. Application_Start calls it, and so does each
 * BeginRequest until it succeeds. Settings are reloaded whenever a 15-minute HttpRuntime cache
 * entry is absent. Startup failures and unhandled request errors are logged and saved as exception
 * reports to disk and to the database.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using CTS.Common;
using CTS.Data;
using CTS.Framework.Settings;
using SD.LLBLGen.Pro.ORMSupportClasses;
using Serilog;
using ServiceStack.Text;
using CydeRex;
using CydeRex.Data;
using CydeRex.Data.AppDb;

namespace SgHqService
{
	public class Global : System.Web.HttpApplication
	{
		/// <summary>
		/// Set only at the end of a successful Startup, so a failed startup is retried on the next
		/// request; the field belongs to this HttpApplication instance, not to the app domain.
		/// </summary>
		private bool _startupCalled;

		protected void Application_BeginRequest(object sender, EventArgs e)
		{
			if (!_startupCalled)
			{
				Log.Debug("Calling Startup from BeginRequest");
				// Startup catches its own exceptions, so the request continues even if startup
				// failed again.
				Startup();
			}
			CheckReloadSettings();
		}

		protected void Application_Error(object sender, EventArgs e)
		{
			var ex = Server.GetLastError();
			Log.Error(ex, "Application_Error");

			// Writing the report can itself throw, so any failure here is only logged.
			try
			{
				var asm = Assembly.GetExecutingAssembly();
				var report = new ExceptionReport(ex, asm);
				report.ContextInfo = new Dictionary<string, string>();
				report.ContextInfo.Add("store-number", string.Format("{0:g0}", CydeRex.Settings.Shared.StoreNumber));
				report.SaveToDisk(ErrorHandlingSettings.ErrorReportsPath, asm);
				report.SaveToDb(DataController.DefaultConnection.ConnectString);
			}
			catch (Exception ex2)
			{
				Log.Error(ex2, "Application_Error: unable to create crash report");
			}
		}

		protected void Application_Start(object sender, EventArgs e)
		{
			Startup();
		}

		private void CheckReloadSettings()
		{
			var key = "settingsLoadTime";
			// The cache entry serves as a timer: its presence means settings were loaded within
			// the last 15 minutes; the stored time text is never read.
			var lastLoadTime = System.Web.HttpRuntime.Cache.Get(key);
			if (lastLoadTime != null)
				return;

			// Loading comes before Insert, so if LoadStaticSettings throws, no entry is stored and
			// the next call tries again.
			LoadStaticSettings();

			System.Web.HttpRuntime.Cache.Insert(key, string.Format("{0}", DateTime.Now), null, DateTime.Now.AddMinutes(15), System.Web.Caching.Cache.NoSlidingExpiration);
		}

		private void LoadStaticSettings()
		{
			// Directory.GetFiles returns full paths, so the Path.Combine below yields the file
			// path unchanged; each CydeRex*.dll is loaded so that its types show up in
			// GetAssemblies, and load failures are ignored.
			var files = System.IO.Directory.GetFiles(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin"), "CydeRex*.dll");
			for (var i = 0; i < files.Length; i++)
			{
				try
				{
					Assembly.LoadFile(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, files[i]));
				}
				catch (Exception)
				{
				}
			}

			using (var adapter = new AppDb(new System.Data.SqlClient.SqlConnection(CydeRex.App.Instance.Connection.AppConnectString), "", null, false, true))
			{
				foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
				{
					foreach (var t in asm.GetTypes())
					{
						// Only an attribute declared directly on the type counts (inherit is
						// false).
						var p = (CTS.Framework.PropertySetAttribute)Attribute.GetCustomAttribute(t, typeof(CTS.Framework.PropertySetAttribute), false);
						if (p == null)
							continue;

						if (p.Scope != CTS.Framework.PropertySetScope.Shared || p.StorageType != CTS.Framework.PropertySetStorageType.Database)
							continue;

						// The settings row is keyed by the type's full name; types with no row are
						// skipped.
						var r = adapter.SystemPropertySet.Get(t.FullName);
						if (r != null)
						{
							using (var d = new CTS.Common.Serialization.XmlDeserializer())
							{
								d.IgnoreCreationErrors = true;
								d.Deserialize(r.prop_set_value);
							}
						}
					}
				}
			}
		}

		private void SetupConnection()
		{
			// A missing file, an empty list or an unmatched name throws, and Startup catches it.
			var file = System.IO.Path.Combine(CydeRex.App.Instance.Directories.InstanceData, "connections.json");
			if (!File.Exists(file))
				throw new FileNotFoundException("Connection file missing", file);

			var known = JsonSerializer.DeserializeFromString<List<Connection>>(File.ReadAllText(file));
			if (known.Count == 0)
				throw new ArgumentException("No connections defined in " + file);

			var connName = ConfigurationManager.AppSettings["serverAppConnectionProfile"];
			if (string.IsNullOrEmpty(connName))
				connName = "ServerApps";

			// Takes the first connection whose name matches exactly, case-sensitive.
			App.Instance.Connection = known.Where(x => x.Name == connName).FirstOrDefault();
			if (App.Instance.Connection == null)
				throw new ArgumentException("No connection named '" + connName + "' was found");

			var profile = new ConnectionProfile(App.Instance.Connection.Name);
			// Store and LocalHq default to "Store", ChainHq to "Hq"; any other instance type
			// leaves the profile without connections.
			switch (CydeRex.App.Instance.InstanceType)
			{
				case InstanceType.Store:
				case InstanceType.LocalHq:
					profile.Connections.Add("Store", new DataConnection("Store", App.Instance.Connection.AppConnectString));
					profile.Connections.Add("Dw", new DataConnection("Dw", App.Instance.Connection.DwConnectString));
					profile.DefaultConnectionName = "Store";
					break;

				case InstanceType.ChainHq:
					profile.Connections.Add("Hq", new DataConnection("Hq", App.Instance.Connection.AppConnectString));
					profile.Connections.Add("Dw", new DataConnection("Dw", App.Instance.Connection.DwConnectString));
					profile.DefaultConnectionName = "Hq";
					break;
			}

			DataController.ConnectionProfile = profile;
		}

		private void Startup()
		{
			try
			{
				var startupFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
				Log.Debug("Starting in base directory: {0}", startupFolder.FullName);
				// Must run before SetupConnection, which reads App.Instance.Directories.
				App.Init(Assembly.GetExecutingAssembly(), false, startupFolder.Parent.FullName);
				SetupConnection();
				// Needs App.Instance.Connection, which SetupConnection sets.
				CheckReloadSettings();
				Log.Debug("StoreId:{0}, InstanceType:{1}, StoreType:{2}", CydeRex.Settings.Shared.StoreNumber, App.Instance.InstanceType, CydeRex.Settings.Licensing.StoreType);
				_startupCalled = true;
			}
			catch (Exception ex1)
			{
				Log.Error(ex1, "Startup error");
				try
				{
					var asm = Assembly.GetExecutingAssembly();
					var report = new ExceptionReport(ex1, asm);
					report.ContextInfo = new Dictionary<string, string>();
					report.ContextInfo.Add("store-number", string.Format("{0:g0}", CydeRex.Settings.Shared.StoreNumber));
					report.SaveToDisk(ErrorHandlingSettings.ErrorReportsPath, asm);
					// If the connection was never set, this throws and the inner catch logs it.
					report.SaveToDb(App.Instance.Connection.AppConnectString);
				}
				catch (Exception ex2)
				{
					Log.Error(ex2, "Inner startup error");
				}
			}
		}
	}
}
