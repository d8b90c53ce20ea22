<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.Close, Lorvevex.Replicator.CentralAdmin" %>
<html>
<body onload="window.close();">
<form id="form1" runat="server"></form>
</body>
</html>
