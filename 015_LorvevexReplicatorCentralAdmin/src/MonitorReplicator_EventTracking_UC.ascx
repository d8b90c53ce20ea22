<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_EventTracking_UC, Lorvevex.Replicator.CentralAdmin" %>
<asp:DropDownList ID="lbEventTrackingPublishServers" runat="server" OnSelectedIndexChanged="lbEventTrackingPublishServers_SelectedIndexChanged" AutoPostBack="true" />
<asp:DataGrid ID="dgEvents" runat="server" OnItemDataBound="dgEvents_ItemDataBound" />
<asp:TextBox ID="txtSearchDescription" runat="server" />
<asp:Button ID="btnSearch" runat="server" />
<asp:Repeater ID="rptPager" runat="server" />
<%-- OTHER HANDLERS: btnSearh_Click Page_Changed --%>
