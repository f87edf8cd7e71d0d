<%@ Application Codebehind="Global.asax.cs" Inherits="Portal.MvcApplication" Language="C#" %>
