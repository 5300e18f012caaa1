/*
 * Checks the console start-up shared by the programs: that the built programs run to their licence
 * gate, ConsoleApp's switches and named mutex, property sets loaded from system_property_set, and
 * the exception handler's report. Most tests build a ConsoleApp through Behind.Start, which leaves
 * the mutex untaken, while the licence test runs the built binaries as child processes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CTS.Framework.Settings;
using CydeRex.Settings;
using Dapper;
using Xunit;

namespace CydeRex.Tests
{
	public class FrameworkTests
	{
		static readonly Type HqImport = Type.GetType("CydeRex.Hq.HqImportProgram, HqImport");

		[Fact]
		public void ConsoleProgramsStopAtTheirLicenceGate()
		{
			var (rc, output) = Behind.Run("dotnet", "bin/HqImport/HqImport.dll");
			Assert.Equal(255, rc);
			Assert.Contains("DBG] HqImport started", output);
			Assert.Contains("Only allowed for HQ", output);

			(rc, output) = Behind.Run("dotnet", "bin/OblaRel/OblaRel.dll -noftp");
			Assert.Equal(255, rc);
			Assert.Contains("OblaRel can only run at HQ,SS, this system is TellaNex", output);

			(rc, output) = Behind.Run("dotnet", "bin/OblaRel/OblaRel.dll -?");
			Assert.Equal(0, rc);
			Assert.Contains("-listHeaders : just print out section headers and line counts", output);
		}

		[Fact]
		public void SwitchesAreCaseInsensitiveKeys()
		{
			// "plain" has no leading - or /, so it is dropped, and the others are stored without
			// their sign. The OrdinalIgnoreCase comparer lets "nolocal" find "NoLocal", which
			// gives 3 keys.
			using (var app = Behind.Start("-noftp", "-NoLocal", "-?", "plain"))
			{
				var p = app.CommandLineParser.Params;
				Assert.True(p.ContainsKey("noftp") && p.ContainsKey("nolocal") && p.ContainsKey("?"));
				Assert.False(p.ContainsKey("listHeaders"));
				Assert.Equal(3, p.Count);
			}
		}

		[Fact]
		public void SecondCopyIsRefusedWhileTheFirstHoldsTheMutex()
		{
			using (var first = Behind.Start())
			{
				Assert.True(first.AcquireMutex());
				var log = Behind.Log(() => Assert.False(AcquireOnOtherThread()));
				Assert.Contains("is already running", log);
			}
			// Disposing first released the mutex on the thread that took it, so a new copy now
			// gets it.
			Assert.True(AcquireOnOtherThread());
		}

		/// <summary>
		/// A mutex is owned by a thread, and WaitOne on the thread that already holds it succeeds
		/// again, so the second copy must try from another thread. Its ConsoleApp is disposed on
		/// that thread, which releases any mutex it took there.
		/// </summary>
		static bool AcquireOnOtherThread()
		{
			var acquired = false;
			var thread = new Thread(() => { using (var app = Behind.Start()) acquired = app.AcquireMutex(); });
			thread.Start();
			thread.Join();
			return acquired;
		}

		[Fact]
		public void SettingsComeFromTheDatabase()
		{
			const string name = "CydeRex.Settings.ChainHq";
			using (var cn = Behind.Db())
			{
				// The seeded document is kept and written back in finally, because every later
				// Start reloads the property sets from this row.
				var seed = cn.QuerySingle<string>("SELECT prop_set_value FROM system_property_set WHERE prop_set_name=@name", new { name });
				try
				{
					using (Behind.Start())
					{
						Assert.Equal(Path.Combine(Behind.Repo, ".state/hqimport"), ChainHq.HqImport_Path);
						Assert.Equal("LOWHSE", TellaNex.SwatLoWhseSupplierId);
						Assert.Equal(1, Settings.Shared.StoreNumber);
						Behind.Call(HqImport, "ValidateConfiguration");
					}
					// On the next Start the empty HqImport_Path element converts to an empty
					// string, which ValidateConfiguration refuses.
					cn.Execute("UPDATE system_property_set SET prop_set_value=@v WHERE prop_set_name=@name", new { name, v = $"<{name}><HqImport_Path /></{name}>" });
					using (Behind.Start())
					{
						var ex = Assert.Throws<ArgumentException>(() => Behind.Call(HqImport, "ValidateConfiguration"));
						Assert.Equal("Setting 'Settings.ChainHq.HqImport_Path' is not configured.", ex.Message);
					}
				}
				finally
				{
					cn.Execute("UPDATE system_property_set SET prop_set_value=@seed WHERE prop_set_name=@name", new { name, seed });
				}
			}
		}

		[Fact]
		public void ExceptionHandlerKeepsAReportOnDiskAndInTheDatabase()
		{
			using (Behind.Start())
			{
				// The files already present are noted first, so the new report is the single file
				// that was not there before.
				var before = Directory.Exists(ErrorHandlingSettings.ErrorReportsPath) ? Directory.GetFiles(ErrorHandlingSettings.ErrorReportsPath) : new string[0];
				var message = "test failure " + Guid.NewGuid();
				ExceptionHandler.Handle(new InvalidOperationException(message));
				var report = Directory.GetFiles(ErrorHandlingSettings.ErrorReportsPath).Except(before).Single();
				Assert.Contains(message, File.ReadAllText(report));
				Assert.Contains("store-number: 1", File.ReadAllText(report));
				using (var cn = Behind.Db())
					Assert.Equal(1, cn.QuerySingle<int>("SELECT count(*) FROM error_report WHERE message=@message", new { message }));
			}
		}
	}
}
