<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.ManageClassifications, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.CentralAdmin" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:WebApplicationSelector ID="Selector" runat="server" OnContextChange="OnContextChange" />
<asp:Panel ID="pnlErrorMessage" runat="server">
<asp:Image ID="imgErrors" runat="server" />
<asp:Label ID="lblErrorMessage" runat="server" />
</asp:Panel>
<SharePoint:ToolBar ID="Toolbar" runat="server" />
<SharePoint:ToolBarButton ID="btnAddClassification" runat="server" />
<SharePoint:ToolBarButton ID="btnDeleteClassification" runat="server" />
<SharePoint:ToolBarButton ID="btnSetDefault" runat="server" />
<SharePoint:SPGridView ID="gvClassifications" runat="server" AutoGenerateColumns="false" >
<Columns>
<asp:TemplateField><ItemTemplate><asp:CheckBox ID="chkSelected" runat="server" /><asp:TextBox ID="txtInternalId" runat="server" Visible="false" Text='<%# Eval("InternalId") %>' /></ItemTemplate></asp:TemplateField>
<asp:HyperLinkField DataTextField="Id" DataNavigateUrlFields="InternalId" DataNavigateUrlFormatString="ConfigClassification.aspx?InternalId={0}" />
<asp:BoundField DataField="Name" />
<asp:BoundField DataField="QueueNumber" />
<asp:BoundField DataField="UseSecondaryUrl" />
<asp:BoundField DataField="Default" />
</Columns>
</SharePoint:SPGridView>
<rep:msgBox ID="mbConfirm" runat="server" />
</asp:Content>
