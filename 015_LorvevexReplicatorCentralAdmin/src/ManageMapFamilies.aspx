<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.ManageMapFamilies, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.CentralAdmin" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:WebApplicationSelector ID="Selector" runat="server" OnContextChange="OnContextChange" />
<asp:Panel ID="pnlErrorMessage" runat="server">
<asp:Image ID="imgErrors" runat="server" />
<asp:Label ID="lblErrorMessage" runat="server" />
</asp:Panel>
<SharePoint:ToolBar ID="Toolbar" runat="server" />
<SharePoint:ToolBarButton ID="btnAddFamily" runat="server" />
<SharePoint:ToolBarButton ID="btnDeleteMapFamilies" runat="server" OnClick="btnDeleteFamilies_Click" />
<SharePoint:ToolBarButton ID="btnReplicateNow" runat="server" OnClick="btnReplicateNow_Click" />
<SharePoint:ToolBarButton ID="btnResetMaps" runat="server" OnClick="btnResetMaps_Click" />
<SharePoint:SPGridView ID="gvMapFamilies" runat="server" AutoGenerateColumns="false" OnSorting="gvMapFamilies_Sorting" AllowSorting="true" OnPageIndexChanging="gvMapFamilies_PageIndexChanging" AllowPaging="true" >
<Columns>
<asp:TemplateField><ItemTemplate><asp:CheckBox ID="chkSelected" runat="server" /><asp:TextBox ID="txtId" runat="server" Visible="false" Text='<%# Eval("RepositoryId") %>' /></ItemTemplate></asp:TemplateField>
<asp:BoundField DataField="Name" SortExpression="Name" />
<asp:BoundField DataField="Status" />
<asp:BoundField DataField="CustomizedMapCount" />
<asp:BoundField DataField="Scope" />
<asp:BoundField DataField="PlatformRelativePath" />
<asp:BoundField DataField="FriendlySchedule" />
<asp:BoundField DataField="ReplicationGroupName" />
<asp:TemplateField />
<asp:BoundField DataField="Modified" />
<asp:TemplateField><ItemTemplate><asp:HyperLink ID="configMapFamilyLink" runat="server" Text="..." /> <asp:HyperLink ID="manageMapsLink" runat="server" Text="..." /></ItemTemplate></asp:TemplateField>
</Columns>
</SharePoint:SPGridView>
<rep:msgBox ID="mbConfirm" runat="server" />
</asp:Content>
