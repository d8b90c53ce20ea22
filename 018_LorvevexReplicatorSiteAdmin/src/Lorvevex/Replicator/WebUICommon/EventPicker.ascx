<%@ Control Language="C#" Inherits="Lorvevex.Replicator.WebUICommon.EventPicker, Lorvevex.Replicator.SiteAdmin" AutoEventWireup="false" %>
<asp:Repeater ID="rptrEventGroups" runat="server" />
<asp:Panel ID="pnlEnabled" runat="server" />
<asp:CheckBox ID="chkSelected" runat="server" />
<asp:ListBox ID="lbEvents" runat="server" />
<asp:Button ID="btnAdvanced" runat="server" />
<asp:LinkButton ID="btnSelectAll" runat="server" />
<asp:LinkButton ID="btnClearAll" runat="server" />
