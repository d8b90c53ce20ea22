<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_Conflicts_UC, Lorvevex.Replicator.CentralAdmin" AutoEventWireup="false" %>
<a id="LinkAddServer" runat="server"></a>
<asp:Label ID="lblError" runat="server" />
<asp:Label ID="LabelMessage" runat="server" />
<asp:DataGrid ID="dgConflicts" runat="server" OnItemDataBound="dgConflicts_OnItemDataBound" OnItemCommand="dgConflicts_ItemCommand" />
<asp:PlaceHolder ID="PlaceHolderNoConflicts" runat="server" />
<asp:Label ID="lblConflictsNoRows" runat="server" />
