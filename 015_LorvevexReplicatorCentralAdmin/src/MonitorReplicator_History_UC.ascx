<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_History_UC, Lorvevex.Replicator.CentralAdmin" AutoEventWireup="false" %>
<asp:DropDownList ID="cbTimeInterval" runat="server" OnSelectedIndexChanged="cbTimeInterval_SelectedIndexChanged" AutoPostBack="true" />
<asp:DataGrid ID="dgPublishServers" runat="server" OnItemDataBound="dgPublishServers_ItemDataBound" />
<asp:DataGrid ID="dgConnections" runat="server" OnItemDataBound="dgConnections_ItemDataBound" />
<asp:DataGrid ID="dgLocalStatistics" runat="server" OnItemDataBound="dgLocalStatistics_ItemDataBound" />
<asp:DataGrid ID="dgServerStatistics" runat="server" OnItemDataBound="dgServerStatistics_ItemDataBound" />
<asp:Label ID="lblLastUpdatedDiskStats" runat="server" />
<asp:Label ID="lblLastUpdatedMemStats" runat="server" />
<asp:Label ID="lblConnectionsTotalsSince" runat="server" />
