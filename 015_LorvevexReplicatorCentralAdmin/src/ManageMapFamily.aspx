<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.ManageMapFamily, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.CentralAdmin" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:WebApplicationSelector ID="Selector" runat="server" OnContextChange="OnContextChange" />
<SharePoint:ToolBar ID="Toolbar1" runat="server" />
<asp:Panel ID="pnlFrequentMaps" runat="server">
<SharePoint:SPGridView ID="gvFrequentMaps" runat="server" AutoGenerateColumns="false" OnRowDataBound="gvFrequentMaps_DataBindings" OnRowCommand="gvFrequentMaps_RowCommand">
<Columns>
<asp:TemplateField><ItemTemplate><asp:TextBox ID="txtAnchorRepositoryId" runat="server" Visible="false" Text='<%# Eval("AnchorRepositoryId") %>' /><asp:ImageButton ID="imgBtnPinMap" runat="server" CommandName="PinMap" /></ItemTemplate></asp:TemplateField>
<asp:TemplateField />
<asp:BoundField DataField="Modified" />
</Columns>
</SharePoint:SPGridView>
<SharePoint:SPGridView ID="gvCustomizedMaps" runat="server" AutoGenerateColumns="false" OnRowDataBound="gvCustomizedMaps_DataBindings">
<Columns>
<asp:TemplateField><ItemTemplate><asp:CheckBox ID="chkSelected" runat="server" /><asp:TextBox ID="txtAnchorRepositoryId" runat="server" Visible="false" Text='<%# Eval("AnchorRepositoryId") %>' /></ItemTemplate></asp:TemplateField>
<asp:TemplateField />
</Columns>
</SharePoint:SPGridView>
<asp:LinkButton ID="lnkResetCustomizedMaps" runat="server" OnClick="lnkResetCustomizedMaps_Click" />
</asp:Panel>
<asp:Panel ID="pnlTreeview" runat="server">
<asp:TextBox ID="txtSearchMaps" runat="server" />
<asp:Button ID="btnSearchMaps" runat="server" OnClick="btnSearchMaps_OnClick" />
<asp:Button ID="btnResetSearch" runat="server" OnClick="btnResetSearch_OnClick" />
<asp:Label ID="lblSearchError" runat="server" />
<asp:TreeView ID="tvMaps" runat="server" OnTreeNodeExpanded="tvMaps_TreeNodeExpanded" />
</asp:Panel>
<rep:msgBox ID="mbConfirm" runat="server" />
</asp:Content>
