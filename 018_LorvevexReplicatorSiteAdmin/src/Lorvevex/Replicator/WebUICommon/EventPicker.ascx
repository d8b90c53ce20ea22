<%@ Control Language="C#" Inherits="Lorvevex.Replicator.WebUICommon.EventPicker, Lorvevex.Replicator.SiteAdmin" AutoEventWireup="false" %>
<asp:Panel ID="pnlEnabled" runat="server">
<asp:Repeater ID="rptrEventGroups" runat="server">
<ItemTemplate><div>
<asp:TextBox ID="txtEventGroupID" runat="server" Visible="false" />
<asp:CheckBox ID="chkSelected" runat="server" Text='<%# Eval("Name") %>' />
<asp:Button ID="btnAdvanced" runat="server" CommandName="ADVANCED" Text="..." />
<asp:LinkButton ID="btnSelectAll" runat="server" CommandName="SELECTALL" Visible="false" Text="All" />
<asp:LinkButton ID="btnClearAll" runat="server" CommandName="CLEARALL" Visible="false" Text="None" />
<asp:ListBox ID="lbEvents" runat="server" SelectionMode="Multiple" Visible="false" />
</div></ItemTemplate>
</asp:Repeater>
</asp:Panel>
