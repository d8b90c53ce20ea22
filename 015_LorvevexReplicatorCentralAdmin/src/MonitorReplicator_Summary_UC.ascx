<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_Summary_UC, Lorvevex.Replicator.CentralAdmin" %>
<asp:DropDownList ID="lbSummaryPublishServers" runat="server" OnSelectedIndexChanged="lbSummaryPublishServers_SelectedIndexChanged" AutoPostBack="true" />
<asp:DropDownList ID="lbMapFamilies" runat="server" OnSelectedIndexChanged="lbMapFamilies_SelectedIndexChanged" AutoPostBack="true" />
<asp:DataGrid ID="dgOutboundSequenceKeys" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgOutboundSequenceKeys_ItemDataBound">
<Columns>
<asp:BoundColumn DataField="FriendlyName" />
<asp:BoundColumn DataField="SequenceKey" />
<asp:BoundColumn DataField="LastProcessedSequenceNumber" />
<asp:BoundColumn DataField="HighestKnownSequenceNumber" />
<asp:BoundColumn DataField="OldestActivePackageDate" />
</Columns>
</asp:DataGrid>
<asp:DataGrid ID="dgInboundSequenceKeys" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgInboundSequenceKeys_ItemDataBound">
<Columns>
<asp:BoundColumn DataField="FriendlyName" />
<asp:BoundColumn DataField="SequenceKey" />
<asp:BoundColumn DataField="LastProcessedSequenceNumber" />
<asp:BoundColumn DataField="HighestKnownSequenceNumber" />
<asp:BoundColumn DataField="OldestActivePackageDate" />
</Columns>
</asp:DataGrid>
