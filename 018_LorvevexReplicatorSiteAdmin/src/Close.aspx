<%@ Page Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.Close, Lorvevex.Replicator.SiteAdmin" %>
<html>
<head id="Head1" runat="server"></head>
<body onload="window.close();">
<form id="form1" runat="server"></form>
</body>
</html>
