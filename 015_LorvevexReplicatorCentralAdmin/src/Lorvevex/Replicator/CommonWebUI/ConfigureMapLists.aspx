<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CommonWebUI.ConfigureMapLists, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:ToolBar ID="Toolbar" runat="server" />
<SharePoint:ToolBarButton ID="btnSave" runat="server" OnClick="btnSave_Click" />
<asp:CheckBox ID="chkReplicateAllLists" runat="server" OnCheckedChanged="chkReplicateAllLists_CheckedChanged" AutoPostBack="true" />
<asp:Panel ID="pnlLists" runat="server">
<asp:LinkButton ID="btnSelectAll" runat="server" OnClick="btnSelectAll_Click" />
<asp:LinkButton ID="btnDeSelectAll" runat="server" OnClick="btnDeSelectAll_Click" />
<asp:Repeater ID="rptrLists" runat="server" DataSource='<%# SPWeb.Lists %>'>
<ItemTemplate><div><asp:CheckBox ID="chkSelected" runat="server" Text='<%# Eval("Title") %>' /></div></ItemTemplate>
</asp:Repeater>
</asp:Panel>
</asp:Content>
