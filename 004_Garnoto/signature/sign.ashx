<%@ WebHandler Language="C#" Class="Digipost.Signature.Api.Client.Service.SigningPage" %>
