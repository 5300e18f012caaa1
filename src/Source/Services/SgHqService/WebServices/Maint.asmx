<%@ WebService Language="C#" Class="CydeRex.Hq.WebServices.Maint" %>
