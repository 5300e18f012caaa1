namespace CTS.Framework.Settings
{
	public static class ErrorHandlingSettings
	{
		/// <summary>folder for exception reports; App.Init points it at the instance's ErrorReports folder</summary>
		public static string ErrorReportsPath { get; set; }
	}
}
