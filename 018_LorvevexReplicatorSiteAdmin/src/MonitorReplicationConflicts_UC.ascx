<%@ Control Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.MonitorReplicationConflicts_UC, Lorvevex.Replicator.SiteAdmin" AutoEventWireup="false" %>
<asp:Repeater ID="rptrConflicts" runat="server">
<ItemTemplate><div><asp:Label ID="lblID" runat="server" Visible="false" Text='<%# Eval("QueueItemID") %>' /><asp:Label ID="lblEventID" runat="server" Visible="false" Text='<%# Eval("EventID") %>' />
<%# Eval("EventTitle") %> <%# Eval("EventDescription") %> <%# Eval("StatusDate") %> <%# Eval("StatusMessage") %>
<asp:LinkButton ID="btnAccept" runat="server" Text="Accept" /> <asp:LinkButton ID="btnReject" runat="server" Text="Reject" /></div></ItemTemplate>
</asp:Repeater>
<div id="spnServers" runat="server"></div>
<asp:Label ID="lblError" runat="server" />
