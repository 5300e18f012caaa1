/*
 * Two SOAP methods: one returns the server's local time as text in a successful status, and the
 * other returns the configured store number.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using CTS.Common;

namespace CydeRex.Hq.WebServices
{
	[System.ComponentModel.ToolboxItem(false)]
	public class Admin : System.Web.Services.WebService
	{
		[WebMethod]
		public Schema.ResponseStatus GetServerTime()
		{
			var result = new Schema.ResponseStatus();
			result.Message = string.Format("{0:MM/dd/yyyy hh:mm:ss tt}", DateTime.Now);
			result.Successful = true;
			return result;
		}

		[WebMethod]
		public short GetStoreId()
		{
			return CydeRex.Settings.Shared.StoreNumber;
		}
	}
}
