<%@ Page Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ManageMapFamilies, Lorvevex.Replicator.SiteAdmin" MasterPageFile="_layouts/Site1.Master" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.SiteAdmin" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:ToolBar ID="Toolbar" runat="server" />
<SharePoint:ToolBarButton ID="btnAddFamily" runat="server" />
<SharePoint:ToolBarButton ID="btnDeleteMapFamilies" runat="server" OnClick="btnDeleteFamilies_Click" />
<SharePoint:ToolBarButton ID="btnReplicateNow" runat="server" OnClick="btnReplicateNow_Click" />
<SharePoint:SPGridView ID="gvMapFamilies" runat="server" />
<rep:msgBox ID="mbConfirm" runat="server" />
</asp:Content>
