<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplication_UC, Lorvevex.Replicator.CentralAdmin" AutoEventWireup="false" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.CentralAdmin" %>
<asp:ImageButton ID="btnPerformFullRep" runat="server" />
<asp:Label ID="LabelMessage" runat="server" />
<asp:Label ID="LabelErrorMessage" runat="server" />
<asp:ValidationSummary ID="ValSummary" runat="server" />
<asp:LinkButton ID="btnClearCompleted" runat="server" />
<asp:LinkButton ID="btnClearAll" runat="server" />
<asp:LinkButton ID="btnReset" runat="server" />
<asp:DataGrid ID="dgReplicatedPackages" runat="server" AutoGenerateColumns="false" AllowSorting="true" AllowPaging="true">
<Columns>
<asp:BoundColumn DataField="ID" Visible="false" />
<asp:BoundColumn DataField="LogicalDirection" />
<asp:BoundColumn DataField="ServerName" />
<asp:BoundColumn DataField="Name" />
<asp:BoundColumn DataField="State" />
<asp:BoundColumn DataField="Status" />
<asp:BoundColumn DataField="StatusMessage" />
<asp:BoundColumn DataField="StatusDate" />
<asp:BoundColumn DataField="QueueSetName" />
<asp:ButtonColumn CommandName="Delete" />
</Columns>
</asp:DataGrid>
<asp:DataGrid ID="DgContentDatabases" runat="server" />
<asp:CustomValidator ID="CustomValidator1" runat="server" />
<a id="LinkAddServer" runat="server"></a>
<asp:DataGrid ID="DataGrid1" runat="server" />
<asp:Button ID="btnRefresh" runat="server" />
<asp:Button ID="btnBottomRefresh" runat="server" />
<asp:DropDownList ID="lbServers" runat="server" />
<asp:DropDownList ID="lbServerStatus" runat="server" />
<asp:DropDownList ID="lbServerState" runat="server" />
<asp:DropDownList ID="lbServerDirection" runat="server" />
<asp:TextBox ID="txtName" runat="server" />
<asp:TextBox ID="txtQueueSetName" runat="server" />
<rep:msgBox ID="mbConfirm" runat="server" />
