<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.ManageReplicationGroups, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.CentralAdmin" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:WebApplicationSelector ID="Selector" runat="server" OnContextChange="OnContextChange" />
<asp:Panel ID="pnlErrorMessage" runat="server">
<asp:Image ID="imgErrors" runat="server" />
<asp:Label ID="lblErrorMessage" runat="server" />
</asp:Panel>
<SharePoint:ToolBar ID="Toolbar" runat="server" />
<SharePoint:ToolBarButton ID="btnAddGroup" runat="server" />
<SharePoint:ToolBarButton ID="btnSetDefault" runat="server" />
<SharePoint:ToolBarButton ID="btnClearDefault" runat="server" />
<SharePoint:ToolBarButton ID="btnDeleteGroups" runat="server" />
<SharePoint:SPGridView ID="gvReplicationGroups" runat="server" AutoGenerateColumns="false" OnSorting="gvReplicationGroups_Sorting" AllowSorting="true" OnPageIndexChanging="gvReplicationGroups_PageIndexChanging" AllowPaging="true" >
<Columns>
<asp:TemplateField><ItemTemplate><asp:CheckBox ID="chkSelected" runat="server" /><asp:TextBox ID="txtGroupId" runat="server" Visible="false" Text='<%# Eval("Id") %>' /></ItemTemplate></asp:TemplateField>
<asp:HyperLinkField DataTextField="Name" DataNavigateUrlFields="Id" DataNavigateUrlFormatString="ConfigRepGroup.aspx?GroupId={0}" SortExpression="Name" />
<asp:BoundField DataField="Mode" SortExpression="Mode" />
<asp:BoundField DataField="AutoAddNewConnections" SortExpression="AutoAddNewConnections" />
<asp:BoundField DataField="AllowCustomBinding" SortExpression="AllowCustomBinding" />
<asp:BoundField DataField="DefaultGroup" SortExpression="DefaultGroup" />
</Columns>
</SharePoint:SPGridView>
<rep:msgBox ID="mbConfirm" runat="server" />
</asp:Content>
