<%@ Control Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.MonitorReplicationConflicts_UC, Lorvevex.Replicator.SiteAdmin" AutoEventWireup="false" %>
<asp:Repeater ID="rptrConflicts" runat="server" />
<div id="spnServers" runat="server"></div>
<asp:Label ID="lblError" runat="server" />
