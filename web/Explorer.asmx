<%@ WebService Language="C#" CodeBehind="Explorer.asmx.cs" Class="FileServer.Explorer" %>
