<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="_Default.aspx.cs" Inherits="FileServer._Default" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <title>FileServer</title>
</head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
