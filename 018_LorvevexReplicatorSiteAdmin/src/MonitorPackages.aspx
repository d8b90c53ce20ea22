<%@ Page Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.MonitorPackages, Lorvevex.Replicator.SiteAdmin" MasterPageFile="_layouts/Site1.Master" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.SiteAdmin" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<asp:Button ID="btnApplyFilters" runat="server" />
<asp:Button ID="btnClearFilters" runat="server" />
<asp:DropDownList ID="lbServerDirection" runat="server" />
<asp:DropDownList ID="lbServerLocalStatus" runat="server" />
<asp:DropDownList ID="lbServerRemoteStatus" runat="server" />
<asp:DropDownList ID="lbReplicationGroups" runat="server" />
<asp:DropDownList ID="lbConnections" runat="server" />
<asp:DropDownList ID="lbMapFamilies" runat="server" />
<asp:TextBox ID="txtName" runat="server" />
<asp:TextBox ID="txtQueueSetName" runat="server" />
<asp:DropDownList ID="lbClassifications" runat="server" />
<asp:LinkButton ID="btnClearCompleted" runat="server" OnClick="btnClearCompleted_Click" />
<asp:LinkButton ID="btnClearAll" runat="server" OnClick="btnClearAll_Click" />
<asp:LinkButton ID="btnReset" runat="server" OnClick="btnReset_Click" />
<asp:DataGrid ID="dgReplicatedPackages" runat="server" AutoGenerateColumns="false" AllowSorting="true" OnItemCommand="dgReplicatedPackages_ItemCommand">
<Columns>
<asp:BoundColumn DataField="PackageID" Visible="false" />
<asp:BoundColumn DataField="SequenceNumber" />
<asp:BoundColumn DataField="Direction" />
<asp:BoundColumn DataField="Name" />
<asp:BoundColumn DataField="GroupName" />
<asp:BoundColumn DataField="Classification.Name" />
<asp:BoundColumn DataField="LocalStatus" />
<asp:BoundColumn DataField="LocalModifiedTime" />
<asp:BoundColumn DataField="RollupStatus" />
<asp:BoundColumn DataField="QueueSetName" />
<asp:BoundColumn DataField="LocalCreatedDate" />
<asp:ButtonColumn CommandName="Delete" Text="Delete" />
</Columns>
</asp:DataGrid>
<rep:msgBox ID="mbConfirm" runat="server" />
</asp:Content>
