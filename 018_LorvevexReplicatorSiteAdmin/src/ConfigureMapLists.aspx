<%@ Page Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ConfigureMapLists, Lorvevex.Replicator.SiteAdmin" MasterPageFile="_layouts/Site1.Master" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:ToolBar ID="Toolbar" runat="server" />
<SharePoint:ToolBarButton ID="btnSave" runat="server" OnClick="btnSave_Click" />
<asp:Panel ID="pnlLists" runat="server" />
<asp:LinkButton ID="btnSelectAll" runat="server" OnClick="btnSelectAll_Click" />
<asp:LinkButton ID="btnDeSelectAll" runat="server" OnClick="btnDeSelectAll_Click" />
<asp:CheckBox ID="chkReplicateAllLists" runat="server" OnCheckedChanged="chkReplicateAllLists_CheckedChanged" AutoPostBack="true" />
<asp:Label ID="lblMapName" runat="server" />
<asp:Repeater ID="rptrLists" runat="server" />
</asp:Content>
