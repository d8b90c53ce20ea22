<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.ManageConnections, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.CentralAdmin" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:WebApplicationSelector ID="Selector" runat="server" OnContextChange="OnContextChange" />
<asp:Panel ID="pnlErrorMessage" runat="server">
<asp:Image ID="imgErrors" runat="server" />
<asp:Label ID="lblErrorMessage" runat="server" />
</asp:Panel>
<SharePoint:ToolBar ID="Toolbar" runat="server" />
<SharePoint:ToolBarButton ID="btnAddConnection" runat="server" />
<SharePoint:ToolBarButton ID="btnDeleteConnection" runat="server" />
<SharePoint:ToolBarButton ID="btnUnpauseConnection" runat="server" />
<SharePoint:SPGridView ID="gvConnections" runat="server" AutoGenerateColumns="false" OnSorting="gvConnections_Sorting" AllowSorting="true" OnPageIndexChanging="gvConnections_PageIndexChanging" AllowPaging="true" >
<Columns>
<asp:TemplateField><ItemTemplate><asp:CheckBox ID="chkSelected" runat="server" /><asp:TextBox ID="txtId" runat="server" Visible="false" Text='<%# Eval("ServerID") %>' /></ItemTemplate></asp:TemplateField>
<asp:TemplateField><ItemTemplate><asp:Image ID="imgStatus" runat="server" /></ItemTemplate></asp:TemplateField>
<asp:TemplateField><ItemTemplate><a href='<%# GetConfigureConnectionUrl(Container.DataItem) %>'><%# Eval("Name") %></a></ItemTemplate></asp:TemplateField>
<asp:BoundField DataField="FullURL" />
<asp:BoundField DataField="Priority" />
<asp:BoundField DataField="Transport" />
<asp:BoundField DataField="Compression" />
<asp:BoundField DataField="ReplicationGroups" />
<asp:BoundField DataField="ProcessStatus" />
<asp:BoundField DataField="ConflictProcessing" />
<asp:BoundField DataField="StatusMessage" />
</Columns>
</SharePoint:SPGridView>
<rep:msgBox ID="mbConfirm" runat="server" />
<SharePoint:ToolBarButton ID="btnAddTornenorConnection" runat="server" />
</asp:Content>
