<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_Transfers_UC, Lorvevex.Replicator.CentralAdmin" AutoEventWireup="false" %>
<asp:DataGrid ID="dgTransfers" runat="server" OnItemDataBound="dgTransfers_ItemDataBound" />
<asp:PlaceHolder ID="PlaceHolderNoTransfers" runat="server" />
<asp:Label ID="lblTransfersNoRows" runat="server" />
