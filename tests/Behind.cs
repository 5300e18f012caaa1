using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CydeRex.Shared.Biz;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydeRex.Tests
{
	/// <summary>the programs' own code, started behind their licence gate as DESIGN.md says</summary>
	static class Behind
	{
		/// <summary>
		/// Two levels above the test binaries' folder. Run starts its processes there, so relative
		/// paths such as "stubs/pg.sh" and "bin/HqImport/HqImport.dll" resolve.
		/// </summary>
		public static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../.."));

		static Behind()
		{
			// Every test needs the database this script prepares. A non-zero exit fails the static
			// constructor and shows the script's output.
			var (rc, output) = Run("bash", "stubs/pg.sh");
			Assert.True(rc == 0, output);
			Start().Dispose();
		}

		/// <summary>what Main does before its gate: the ConsoleApp (logging, instance, connection, settings)</summary>
		public static ConsoleApp Start(params string[] args) => new ConsoleApp(args, false);

		public static (int, string) Run(string file, string args)
		{
			var psi = new ProcessStartInfo(file, args) { WorkingDirectory = Repo, RedirectStandardOutput = true, RedirectStandardError = true };
			using (var p = Process.Start(psi))
			{
				// Stdout is read asynchronously while stderr is read to the end. If both were read
				// one after the other, a full pipe buffer on the other stream could block the
				// child for good.
				var output = p.StandardOutput.ReadToEndAsync();
				var error = p.StandardError.ReadToEnd();
				p.WaitForExit();
				return (p.ExitCode, output.Result + error);
			}
		}

		public static SqlConnection Db(ConnectionType type = ConnectionType.Normal) => Utils.NewConnection(type);

		/// <summary>calls a program's private static method; its exception comes out as it is</summary>
		public static object Call(Type program, string method, params object[] args)
		{
			try
			{
				return program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
			}
			catch (TargetInvocationException ex)
			{
				// Unwraps the reflection wrapper so tests can assert on the method's own exception
				// type.
				throw ex.InnerException;
			}
		}

		/// <summary>runs the action and returns what it logged to the console</summary>
		public static string Log(Action action)
		{
			var original = Console.Out;
			var log = new StringWriter();
			// Console.Out is shared by the whole process. Captures stay apart only because tests
			// run one at a time (parallelization is disabled for the assembly above).
			Console.SetOut(log);
			try { action(); }
			finally { Console.SetOut(original); }
			return log.ToString();
		}
	}
}
