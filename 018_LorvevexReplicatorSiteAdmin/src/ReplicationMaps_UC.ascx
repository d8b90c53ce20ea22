<%@ Control Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ReplicationMaps_UC, Lorvevex.Replicator.SiteAdmin" AutoEventWireup="false" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Repeater ID="rptrServers" runat="server" />
<div id="spnServers" runat="server"></div>
<asp:Button ID="Button1" runat="server" />
<asp:TextBox ID="TextBox1" runat="server" />
<asp:CheckBox ID="CheckBox1" runat="server" />
<SharePoint:CssLink ID="CssLink1" runat="server" />
<SharePoint:Theme ID="Theme1" runat="server" />
<asp:PlaceHolder ID="PerformFullReplcation" runat="server" />
