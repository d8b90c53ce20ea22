<%@ Control Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ReplicationReport_UC, Lorvevex.Replicator.SiteAdmin" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.SiteAdmin" %>
<rep:msgBox ID="mbConfirm" runat="server" />
