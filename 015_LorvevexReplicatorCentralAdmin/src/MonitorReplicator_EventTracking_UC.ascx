<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_EventTracking_UC, Lorvevex.Replicator.CentralAdmin" %>
<asp:DropDownList ID="lbEventTrackingPublishServers" runat="server" OnSelectedIndexChanged="lbEventTrackingPublishServers_SelectedIndexChanged" AutoPostBack="true" />
<asp:TextBox ID="txtSearchDescription" runat="server" />
<asp:Button ID="btnSearch" runat="server" OnClick="btnSearh_Click" />
<asp:DataGrid ID="dgEvents" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgEvents_ItemDataBound">
<Columns>
<asp:BoundColumn DataField="Event" />
<asp:BoundColumn DataField="ReplicationDirection" />
<asp:BoundColumn DataField="StatusDate" />
<asp:BoundColumn DataField="Description" />
<asp:BoundColumn DataField="Status" />
</Columns>
</asp:DataGrid>
<asp:Repeater ID="rptPager" runat="server">
<ItemTemplate><asp:LinkButton runat="server" Text='<%# Eval("Text") %>' CommandArgument='<%# Eval("Value") %>' Enabled='<%# Eval("Enabled") %>' OnClick="Page_Changed" /></ItemTemplate>
</asp:Repeater>
