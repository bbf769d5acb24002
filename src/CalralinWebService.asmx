<%@ WebService Language="C#" Class="Calralin.CalralinWebService" %>
