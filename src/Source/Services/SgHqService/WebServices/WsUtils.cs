/*
 * Static web service helpers: one builds a principal with no roles, using "n/a" for a null or
 * empty user name, and the other makes a request id from the date and TickCount.
 */
using System;
using System.Collections.Generic;
using CTS.Common;
using System.Security.Principal;
using CTS.Security;

namespace CydeRex.Hq.WebServices
{
  public class WsUtils
  {
    private WsUtils()
    {
    }

    public static IPrincipal CreateSecurityPrincipal(string userName)
    {
      var un = "n/a";
      if (userName != null && userName != "") un = userName;
      var id = new CtsCustomIdentity(un);
      return new CtsCustomPrincipal(id, new List<string>());
    }

    public static string NewRequestId()
    {
			return string.Format("{0:yyyy-MM-dd}.{1}", DateTime.Now, Environment.TickCount);
    }
  }
}
