<%@ Control Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.MonitorReplication_UC, Lorvevex.Replicator.SiteAdmin" AutoEventWireup="false" %>
<asp:LinkButton ID="btnDeleteImage" runat="server" />
<asp:LinkButton ID="btnDelete" runat="server" />
<asp:Repeater ID="rptrServers" runat="server" />
<div id="spnServers" runat="server"></div>
