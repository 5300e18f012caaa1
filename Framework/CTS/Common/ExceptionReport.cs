/*
 * Builds a text report from an exception, holding its assembly's full name, the machine, the
 * capture time and optional context pairs. It writes the report either to a timestamped .txt file
 * or as one row of error_report through Dapper. Both outputs reuse Details, so ContextInfo must be
 * set before saving to appear in either.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using Dapper;

namespace CTS.Common
{
	/// <summary>a readable report of an exception, kept on disk and in the database's error_report table</summary>
	public class ExceptionReport
	{
		readonly Exception exception;
		readonly Assembly assembly;
		/// <summary>
		/// Set when the report is constructed, so the file name, the report text and the database
		/// row all carry the same instant, not the save time.
		/// </summary>
		readonly DateTime time = DateTime.Now;

		public ExceptionReport(Exception ex, Assembly asm)
		{
			exception = ex;
			assembly = asm;
		}

		public Dictionary<string, string> ContextInfo { get; set; }

		string AppName => assembly?.GetName().Name ?? "unknown";

		string Details(Assembly asm) =>
			$"Application: {asm?.GetName().FullName}\r\nMachine: {Environment.MachineName}\r\nTime: {time:yyyy-MM-dd HH:mm:ss}\r\n" +
			string.Concat((ContextInfo ?? new Dictionary<string, string>()).Select(kv => $"{kv.Key}: {kv.Value}\r\n")) +
			"\r\n" + exception;

		public string SaveToDisk(string path, Assembly asm)
		{
			Directory.CreateDirectory(path);
			var file = Path.Combine(path, $"{AppName}-{time:yyyyMMdd-HHmmss-fff}.txt");
			File.WriteAllText(file, Details(asm));
			return file;
		}

		public void SaveToDb(string connectString)
		{
			using (var cn = new SqlConnection(connectString))
			{
				cn.Open();
				cn.Execute("INSERT INTO error_report (report_time, app_name, machine_name, message, details) VALUES (@time, @app, @machine, @message, @details)",
					new { time, app = AppName, machine = Environment.MachineName, message = exception.Message, details = Details(assembly) });
			}
		}
	}
}
