<%@ WebHandler Language="C#" Class="Dibs.PaymentWindow" %>
