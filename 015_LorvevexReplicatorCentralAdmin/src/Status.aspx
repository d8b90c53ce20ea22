<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.Status, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<%@ Register TagPrefix="uc" TagName="MonitorReplicator_Summary_UC" Src="MonitorReplicator_Summary_UC.ascx" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:WebApplicationSelector ID="Selector" runat="server" OnContextChange="OnContextChange" />
<SharePoint:ToolBar ID="ToolBar" runat="server" />
<uc:MonitorReplicator_Summary_UC ID="Status_UC1" runat="server" />
</asp:Content>
