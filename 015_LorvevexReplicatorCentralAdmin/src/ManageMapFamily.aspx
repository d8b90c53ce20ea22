<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.ManageMapFamily, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.CentralAdmin" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:WebApplicationSelector ID="Selector" runat="server" OnContextChange="OnContextChange" />
<SharePoint:ToolBar ID="Toolbar1" runat="server" />
<asp:Panel ID="pnlFrequentMaps" runat="server" />
<SharePoint:SPGridView ID="gvFrequentMaps" runat="server" OnDataBindings="gvFrequentMaps_DataBindings" />
<SharePoint:SPGridView ID="gvCustomizedMaps" runat="server" OnDataBindings="gvCustomizedMaps_DataBindings" />
<asp:LinkButton ID="lnkResetCustomizedMaps" runat="server" OnClick="lnkResetCustomizedMaps_Click" />
<asp:Panel ID="pnlTreeview" runat="server" />
<asp:TextBox ID="txtSearchMaps" runat="server" />
<asp:Button ID="btnSearchMaps" runat="server" OnClick="btnSearchMaps_OnClick" />
<asp:Button ID="btnResetSearch" runat="server" OnClick="btnResetSearch_OnClick" />
<asp:Label ID="lblSearchError" runat="server" />
<asp:TreeView ID="tvMaps" runat="server" OnTreeNodeExpanded="tvMaps_TreeNodeExpanded" />
<rep:msgBox ID="mbConfirm" runat="server" />
</asp:Content>
