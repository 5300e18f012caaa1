<%@ Application Inherits="SgHqService.Global" Language="C#" %>
