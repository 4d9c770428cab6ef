<%@ Application Inherits="Garnoto.Global" Language="C#" %>
