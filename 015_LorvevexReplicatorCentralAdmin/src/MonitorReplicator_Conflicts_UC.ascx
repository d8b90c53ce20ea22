<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_Conflicts_UC, Lorvevex.Replicator.CentralAdmin" AutoEventWireup="false" %>
<a id="LinkAddServer" runat="server"></a>
<asp:Label ID="lblError" runat="server" />
<asp:Label ID="LabelMessage" runat="server" />
<asp:DataGrid ID="dgConflicts" runat="server" AutoGenerateColumns="false" OnItemDataBound="dgConflicts_OnItemDataBound" OnItemCommand="dgConflicts_ItemCommand">
<Columns>
<asp:BoundColumn DataField="Url" />
<asp:BoundColumn DataField="EventTitle" />
<asp:BoundColumn DataField="EventDescription" />
<asp:BoundColumn DataField="StatusDate" />
<asp:BoundColumn DataField="QueueItemID" Visible="false" />
<asp:BoundColumn DataField="EventID" Visible="false" />
<asp:TemplateColumn><ItemTemplate><asp:ImageButton ID="imgAcceptConflict" runat="server" CommandName="Accept" /></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><ItemTemplate><asp:ImageButton ID="imgRejectConflict" runat="server" CommandName="Reject" /></ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<asp:PlaceHolder ID="PlaceHolderNoConflicts" runat="server"><asp:Label ID="lblConflictsNoRows" runat="server" /></asp:PlaceHolder>
