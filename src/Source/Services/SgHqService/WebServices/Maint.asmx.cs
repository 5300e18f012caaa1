/*
 * Receives maintenance batch uploads over SOAP and writes each batch as a zip file in the HQ
 * import directory. It then queues the batch as a MaintQueue row. The file name comes from the
 * request's session key and profile name. If a queue row already has the same file name, profile
 * and action, nothing is written and success is still reported. Errors are logged, saved as
 * exception reports and returned in the status instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Services;
using CTS.Common;
using CTS.Data;
using Serilog;
using CydeRex.Hq.WebServices.Schema;
using CydeRex.Settings;
using CydeRex.Shared.Biz;
using CydeRex.Shared.Dal.DatabaseSpecific;
using CydeRex.Shared.Dal.EntityClasses;
using CydeRex.Shared.Dal.HelperClasses;

namespace CydeRex.Hq.WebServices
{
	public class Maint : System.Web.Services.WebService
	{
		public Maint()
		{

			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();
		}

		#region Component Designer generated code

		//Required by the Web Services Designer
		private IContainer components = null;

		private void InitializeComponent()
		{

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		[WebMethod]
		public Schema.MaintenanceBatchUploadResponse UploadMaintenanceBatch(MaintenanceBatchUploadRequest maintenanceBatchUploadRequest)
		{
			var response = new Schema.MaintenanceBatchUploadResponse();
			response.Status = new Schema.ResponseStatus();

			try
			{
				var importDir = ChainHq.HqImport_Path;
				// An empty or nonexistent directory returns an unsuccessful status before the
				// database is touched.
				if (string.IsNullOrEmpty(importDir) || !Directory.Exists(importDir))
				{
					response.Status.Successful = false;
					response.Status.ErrorMessage = string.Format("Invalid directory Settings.ChainHq.HqImport_Path: '{0}'", importDir);
					return response;
				}

				using (var dba = Utils.NewAdapter(ConnectionType.Normal))
				{
					var requestId = NewRequestId();

					// Example: SessionKey "a.b.c" with ProfileName "Prices" gives "a_b_c-Prices"
					// and the file "a_b_c-Prices.zip".
					var validSessionKey = maintenanceBatchUploadRequest.SessionKey.Replace(".", "_");
					validSessionKey += string.Format("-{0}", maintenanceBatchUploadRequest.ProfileName);

					var fileName = string.Format("{0}.zip", validSessionKey);
					// GetFileName strips any directory part, so a name containing a path separator
					// differs from itself and is rejected, keeping the file inside importDir.
					if (Path.GetFileName(fileName) != fileName)
					{
						response.Status.Successful = false;
						response.Status.ErrorMessage = string.Format("Invalid file name: '{0}'", fileName);
						return response;
					}

					var mq = new EntityCollection<MaintQueueEntity>();
					var bucket = new SD.LLBLGen.Pro.ORMSupportClasses.RelationPredicateBucket();
					bucket.PredicateExpression.Add(MaintQueueFields.Filename == fileName);
					bucket.PredicateExpression.AddWithAnd(MaintQueueFields.ProfileName == maintenanceBatchUploadRequest.ProfileName);
					bucket.PredicateExpression.AddWithAnd(MaintQueueFields.ActionType == maintenanceBatchUploadRequest.Action);
					dba.FetchEntityCollection(mq, bucket);
					if (mq.Count > 0)
					{
						// A duplicate counts as success but leaves NewRequestId unset.
						response.Status.Successful = true;
						response.Status.Message = string.Format("Maint batch already uploaded for  {0}, {1}, {2}", maintenanceBatchUploadRequest.ProfileName, maintenanceBatchUploadRequest.Action, maintenanceBatchUploadRequest.SessionKey);
						Log.Warning(response.Status.Message);
						return response;
					}

					var filePath = Path.Combine(importDir, fileName);
					// The file is written before the queue row is saved; File.Create overwrites an
					// existing file with the same name.
					using (var file = File.Create(filePath))
						file.Write(maintenanceBatchUploadRequest.Data, 0, maintenanceBatchUploadRequest.Data.Length);

					var qe = new MaintQueueEntity();
					qe.ProfileName = maintenanceBatchUploadRequest.ProfileName;
					qe.ActionType = maintenanceBatchUploadRequest.Action;
					qe.Filename = fileName;
					qe.Filesize = maintenanceBatchUploadRequest.Data.Length;
					qe.ReceiveTime = DateTime.Now;
					dba.SaveEntity(qe);

					response.Status.Successful = true;
					// Returns the sanitized session key, not a generated id.
					response.NewRequestId = validSessionKey;
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "UploadMaintenanceBatch error");

				var asm = Assembly.GetExecutingAssembly();
				var report = new ExceptionReport(ex, asm);
				report.ContextInfo = new Dictionary<string, string>();
				report.ContextInfo.Add("store-number", string.Format("{0:g0}", Settings.Shared.StoreNumber));
				report.SaveToDisk(CTS.Framework.Settings.ErrorHandlingSettings.ErrorReportsPath, asm);
				report.SaveToDb(DataController.DefaultConnection.ConnectString);

				// The caller receives the full exception text.
				response.Status.ErrorMessage = ex.ToString();
				response.Status.Successful = false;
			}

			return response;
		}

		private static string NewRequestId()
		{
			// Eight-digit date, a dash, then TickCount; TickCount turns negative after about 24.9
			// days of uptime, so the suffix may have a minus sign.
			return string.Format("{0:yyyyMMdd}-{1}", DateTime.Now, Environment.TickCount);
		}
	}
}
