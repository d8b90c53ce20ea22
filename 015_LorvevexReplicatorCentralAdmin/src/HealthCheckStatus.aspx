<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.HealthCheckStatus, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" AutoEventWireup="false" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:ToolBar ID="ToolBar" runat="server" />
<asp:Repeater ID="repeaterReplicationEngines" runat="server" />
<asp:Label ID="lblError" runat="server" />
<asp:Repeater ID="repeaterWebAppHealth" runat="server" />
<asp:Button ID="btnGetHealth" runat="server" />
</asp:Content>
