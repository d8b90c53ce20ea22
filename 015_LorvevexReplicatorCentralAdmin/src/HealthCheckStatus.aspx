<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.HealthCheckStatus, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" AutoEventWireup="false" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:ToolBar ID="ToolBar" runat="server" />
<asp:Repeater ID="repeaterReplicationEngines" runat="server">
<ItemTemplate><div><%# Eval("Name") %> <%# Eval("RepVersion") %> <%# Eval("State") %> <%# DisplayDateAsLocal(Eval("LastPingTime")) %></div></ItemTemplate>
</asp:Repeater>
<asp:Label ID="lblError" runat="server" />
<asp:Repeater ID="repeaterWebAppHealth" runat="server">
<ItemTemplate><div><%# Eval("Name") %> <%# Eval("Url") %> <%# Eval("Enabled") %> <%# Eval("IsValid") %> <%# Eval("DatabaseExists") %> <%# Eval("PackageDataPathExists") %> <%# Eval("CachePathExists") %> <%# Eval("DiskSpaceAvailable") %> <%# Eval("ErrorMessage") %></div></ItemTemplate>
</asp:Repeater>
<asp:Button ID="btnGetHealth" runat="server" Text="Health" />
</asp:Content>
