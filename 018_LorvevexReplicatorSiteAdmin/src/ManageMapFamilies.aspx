<%@ Page Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ManageMapFamilies, Lorvevex.Replicator.SiteAdmin" MasterPageFile="_layouts/Site1.Master" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.SiteAdmin" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:ToolBar ID="Toolbar" runat="server" />
<SharePoint:ToolBarButton ID="btnAddFamily" runat="server" />
<SharePoint:ToolBarButton ID="btnDeleteMapFamilies" runat="server" OnClick="btnDeleteFamilies_Click" />
<SharePoint:ToolBarButton ID="btnReplicateNow" runat="server" OnClick="btnReplicateNow_Click" />
<SharePoint:SPGridView ID="gvMapFamilies" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:TemplateField><ItemTemplate><asp:CheckBox ID="chkSelected" runat="server" /><asp:TextBox ID="txtId" runat="server" Visible="false" Text='<%# Eval("RepositoryId") %>' /></ItemTemplate></asp:TemplateField>
<asp:TemplateField><ItemTemplate><asp:Image ID="imgState" runat="server" /></ItemTemplate></asp:TemplateField>
<asp:HyperLinkField DataTextField="Name" DataNavigateUrlFields="RepositoryId" DataNavigateUrlFormatString="ConfigMapFamily.aspx?RepositoryId={0}" />
<asp:BoundField DataField="Scope" />
<asp:BoundField DataField="PlatformRelativePath" />
<asp:TemplateField />
<asp:BoundField DataField="FriendlySchedule" />
<asp:BoundField DataField="ReplicationGroupName" />
<asp:TemplateField />
<asp:BoundField DataField="Modified" />
</Columns>
</SharePoint:SPGridView>
<rep:msgBox ID="mbConfirm" runat="server" />
</asp:Content>
