<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_WorkItems_UC, Lorvevex.Replicator.CentralAdmin" AutoEventWireup="false" %>
<asp:DataGrid ID="dgWorkItems" runat="server" OnItemDataBound="dgWorkItems_ItemDataBound" />
<asp:DataGrid ID="dgEngines" runat="server" OnItemDataBound="dgEngines_ItemDataBound" />
<asp:Label ID="lblEnginesNoRows" runat="server" />
<asp:Label ID="lblWorkItemsNoRows" runat="server" />
<asp:PlaceHolder ID="PlaceHolderNoEngines" runat="server" />
<asp:PlaceHolder ID="PlaceHolderNoWorkItems" runat="server" />
