<%@ Page Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ReplicationMaps, Lorvevex.Replicator.SiteAdmin" MasterPageFile="_layouts/Site1.Master" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.SiteAdmin" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<asp:TextBox ID="txtSelectedMapId" runat="server" style="display:none" />
<asp:TreeView ID="tvMaps" runat="server" OnSelectedNodeChanged="tvMaps_OnSelectedNodeChanged" OnTreeNodeExpanded="tvMaps_TreeNodeExpanded" />
<SharePoint:SPGridView ID="rptrServers" runat="server" AutoGenerateColumns="false" OnRowDataBound="rptrServers_RowDataBound" OnRowCommand="rptrServers_RowCommand">
<Columns>
<asp:TemplateField><ItemTemplate><asp:Image ID="imgState" runat="server" /></ItemTemplate></asp:TemplateField>
<asp:BoundField DataField="Name" />
<asp:TemplateField><ItemTemplate><asp:LinkButton ID="btnParentReplicationMap" runat="server" /></ItemTemplate></asp:TemplateField>
<asp:BoundField DataField="FamilyName" />
<asp:BoundField DataField="Enabled" />
<asp:BoundField DataField="InheritParentSettings" />
<asp:TemplateField><ItemTemplate><asp:LinkButton ID="btnRuleCount" runat="server" /></ItemTemplate></asp:TemplateField>
<asp:TemplateField><ItemTemplate><asp:LinkButton ID="btnRules" runat="server" Text="Rules" /> <asp:LinkButton ID="btnQueue" runat="server" Text="Queue" /> <asp:LinkButton ID="btnReset" runat="server" CommandName="btnReset" Text="Reset" /></ItemTemplate></asp:TemplateField>
</Columns>
</SharePoint:SPGridView>
<rep:msgBox ID="mbConfirm" runat="server" />
</asp:Content>
