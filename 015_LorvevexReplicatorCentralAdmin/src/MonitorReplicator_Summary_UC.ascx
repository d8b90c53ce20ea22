<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_Summary_UC, Lorvevex.Replicator.CentralAdmin" %>
<asp:DropDownList ID="lbSummaryPublishServers" runat="server" OnSelectedIndexChanged="lbSummaryPublishServers_SelectedIndexChanged" AutoPostBack="true" />
<asp:DropDownList ID="lbMapFamilies" runat="server" OnSelectedIndexChanged="lbMapFamilies_SelectedIndexChanged" AutoPostBack="true" />
<asp:DataGrid ID="dgOutboundSequenceKeys" runat="server" OnItemDataBound="dgOutboundSequenceKeys_ItemDataBound" />
<asp:DataGrid ID="dgInboundSequenceKeys" runat="server" OnItemDataBound="dgInboundSequenceKeys_ItemDataBound" />
