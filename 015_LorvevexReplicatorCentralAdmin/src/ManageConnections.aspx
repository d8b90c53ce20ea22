<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.ManageConnections, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.CentralAdmin" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:WebApplicationSelector ID="Selector" runat="server" OnContextChange="OnContextChange" />
<asp:Panel ID="pnlErrorMessage" runat="server" />
<asp:Image ID="imgErrors" runat="server" />
<asp:Label ID="lblErrorMessage" runat="server" />
<SharePoint:ToolBar ID="Toolbar" runat="server" />
<SharePoint:ToolBarButton ID="btnAddConnection" runat="server" />
<SharePoint:ToolBarButton ID="btnDeleteConnection" runat="server" />
<SharePoint:ToolBarButton ID="btnUnpauseConnection" runat="server" />
<SharePoint:SPGridView ID="gvConnections" runat="server" OnSorting="gvConnections_Sorting" AllowSorting="true" OnPageIndexChanging="gvConnections_PageIndexChanging" AllowPaging="true" />
<rep:msgBox ID="mbConfirm" runat="server" />
<SharePoint:ToolBarButton ID="btnAddTornenorConnection" runat="server" />
</asp:Content>
