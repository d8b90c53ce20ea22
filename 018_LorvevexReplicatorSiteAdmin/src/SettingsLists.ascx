<%@ Control Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ListAdvancedSettings_UC, Lorvevex.Replicator.SiteAdmin" AutoEventWireup="false" %>
<asp:PlaceHolder ID="pnlNoSettings" runat="server" />
<asp:CheckBox ID="chkRepDocTemplate" runat="server" />
<asp:PlaceHolder ID="pnlRepDocTemplates" runat="server" />
<asp:CheckBox ID="chkRelinkForm" runat="server" />
<asp:PlaceHolder ID="pnlRelink" runat="server" />
<asp:Button ID="btnToggleHidden" runat="server" />
<asp:Button ID="BtnSubmit" runat="server" />
