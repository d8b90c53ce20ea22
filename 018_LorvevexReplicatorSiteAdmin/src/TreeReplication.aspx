<%@ Page Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ReplicationMaps, Lorvevex.Replicator.SiteAdmin" MasterPageFile="_layouts/Site1.Master" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.SiteAdmin" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<asp:TextBox ID="txtSelectedMapId" runat="server" />
<asp:TreeView ID="tvMaps" runat="server" OnOnSelectedNodeChanged="tvMaps_OnSelectedNodeChanged" OnTreeNodeExpanded="tvMaps_TreeNodeExpanded" />
<SharePoint:SPGridView ID="rptrServers" runat="server" OnRowDataBound="rptrServers_RowDataBound" OnRowCommand="rptrServers_RowCommand" />
<rep:msgBox ID="mbConfirm" runat="server" />
</asp:Content>
