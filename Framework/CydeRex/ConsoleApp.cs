using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CTS.Common.Serialization;
using CTS.Framework;
using Serilog;
using ServiceStack.Text;

namespace CydeRex
{
	/// <summary>
	/// start of a console program: logging, the instance (root = the parent of the binary's folder), its
	/// connection from InstanceData/connections.json and the shared property sets from the database
	/// </summary>
	public sealed class ConsoleApp : IDisposable
	{
		Mutex mutex;

		public ConsoleApp() : this(new string[0], false) { }

		/// <param name="acquireMutex">take the program's mutex now; false leaves it to the caller's AcquireMutex()</param>
		public ConsoleApp(string[] args, bool acquireMutex)
		{
			Assembly = Assembly.GetEntryAssembly();
			CommandLineParser = new CommandLineParser(args);
			App.Init(Assembly, true, Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));

			var file = Path.Combine(App.Instance.Directories.InstanceData, "connections.json");
			if (!File.Exists(file))
				throw new FileNotFoundException("Connection file missing", file);
			var connName = ConfigurationManager.AppSettings["serverAppConnectionProfile"];
			if (string.IsNullOrEmpty(connName))
				connName = "ServerApps";
			App.Instance.Connection = JsonSerializer.DeserializeFromString<List<Connection>>(File.ReadAllText(file)).FirstOrDefault(x => x.Name == connName)
				?? throw new ArgumentException("No connection named '" + connName + "' was found");

			using (var cn = App.Instance.Connection.NewConnection(null))
			using (var db = new Data.AppDb.AppDb(cn, Assembly.GetName().Name))
			{
				foreach (var t in typeof(App).Assembly.GetTypes())
				{
					var p = (PropertySetAttribute)Attribute.GetCustomAttribute(t, typeof(PropertySetAttribute), false);
					if (p == null || p.Scope != PropertySetScope.Shared || p.StorageType != PropertySetStorageType.Database)
						continue;
					var r = db.SystemPropertySet.Get(t.FullName);
					if (r != null)
						using (var d = new XmlDeserializer())
							d.Deserialize(r.prop_set_value);
				}
			}
			Log.Debug("{App} started, StoreId:{Store}, InstanceType:{Type}", Assembly.GetName().Name, Settings.Shared.StoreNumber, App.Instance.InstanceType);

			if (acquireMutex && !AcquireMutex())
				throw new InvalidOperationException(Assembly.GetName().Name + " is already running");
		}

		public Assembly Assembly { get; }
		public CommandLineParser CommandLineParser { get; }

		/// <summary>one running copy per program: false (and a logged error) when another copy holds the mutex</summary>
		public bool AcquireMutex()
		{
			var m = new Mutex(false, "CydeRex." + Assembly.GetName().Name);
			bool acquired;
			try { acquired = m.WaitOne(0); }
			catch (AbandonedMutexException) { acquired = true; }
			if (!acquired)
			{
				m.Dispose();
				Log.Error("{App} is already running", Assembly.GetName().Name);
				return false;
			}
			mutex = m;
			return true;
		}

		public void Dispose()
		{
			mutex?.ReleaseMutex();
			mutex?.Dispose();
		}
	}

	/// <summary>switches: -name or /name, keys case-insensitive</summary>
	public sealed class CommandLineParser
	{
		public CommandLineParser(string[] args)
		{
			foreach (var arg in args.Where(a => a.StartsWith("-") || a.StartsWith("/")))
				Params[arg.Substring(1)] = arg.Substring(1);
		}

		public Dictionary<string, string> Params { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	}
}
