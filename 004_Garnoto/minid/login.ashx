<%@ WebHandler Language="C#" Class="SSP.MinID.Web.Handlers.LoginPage" %>
