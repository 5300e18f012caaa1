/*
 * Logs an exception, then writes its report, tagged with the store number, to disk and to
 * error_report. Any failure while saving is logged instead of thrown, and a disk failure skips the
 * database save.
 */
using System;
using System.Collections.Generic;
using CTS.Common;
using CTS.Framework.Settings;
using Serilog;

namespace CydeRex
{
	public static class ExceptionHandler
	{
		/// <summary>logs the exception and keeps its report in ErrorReportsPath and in the database</summary>
		public static void Handle(Exception ex)
		{
			Log.Error(ex, "unhandled exception: {Message}", ex.Message);
			try
			{
				var report = new ExceptionReport(ex, App.Instance.Assembly);
				report.ContextInfo = new Dictionary<string, string> { { "store-number", string.Format("{0:g0}", Settings.Shared.StoreNumber) } };
				Log.Error("error report saved to {File}", report.SaveToDisk(ErrorHandlingSettings.ErrorReportsPath, App.Instance.Assembly));
				report.SaveToDb(App.Instance.Connection.AppConnectString);
			}
			catch (Exception ex2)
			{
				Log.Error(ex2, "unable to save the error report");
			}
		}
	}
}
