<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" AutoEventWireup="false" %>
<%@ Register TagPrefix="uc" TagName="MonitorReplicator_KPI_UC" Src="MonitorReplicator_KPI_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="MonitorReplicator_WorkItems_UC" Src="MonitorReplicator_WorkItems.ascx" %>
<%@ Register TagPrefix="uc" TagName="MonitorReplicator_Transfers_UC" Src="MonitorReplicator_Transfers.ascx" %>
<%@ Register TagPrefix="uc" TagName="MonitorReplicator_Packages_UC" Src="MonitorReplicator_Packages_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="MonitorReplicator_History_UC" Src="MonitorReplicator_History_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="MonitorReplicator_Conflicts_UC" Src="MonitorReplicator_Conflicts_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="MonitorReplicator_Summary_UC" Src="MonitorReplicator_Summary_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="MonitorReplicator_EventTracking_UC" Src="MonitorReplicator_EventTracking_UC.ascx" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<table id="tblToolbar" runat="server" width="100%"><tr><td><table width="100%"><tr>
<td width="<%= colWidth %>%"><asp:LinkButton ID="btnKPI" runat="server" style="background-color:transparent;" OnClick="btnKPI_Click" /></td>
<td width="<%= colWidth %>%"><asp:LinkButton ID="btnWorkItems" runat="server" style="background-color:transparent;" OnClick="btnWorkItems_Click" /></td>
<td width="<%= colWidth %>%"><asp:LinkButton ID="btnTransfers" runat="server" style="background-color:transparent;" OnClick="btnTransfers_Click" /></td>
<td width="<%= colWidth %>%"><asp:LinkButton ID="btnPackages" runat="server" style="background-color:transparent;" OnClick="btnPackages_Click" /></td>
<td width="<%= colWidth %>%"><asp:LinkButton ID="btnHistory" runat="server" style="background-color:transparent;" OnClick="btnHistory_Click" /></td>
<td width="<%= colWidth %>%"><asp:LinkButton ID="btnConflicts" runat="server" style="background-color:transparent;" OnClick="btnConflicts_Click" /></td>
<td width="<%= summaryWidth %>%"><asp:LinkButton ID="btnSummary" runat="server" style="background-color:transparent;" OnClick="btnSummary_Click" /></td>
<td width="<%= summaryWidth %>%"><asp:LinkButton ID="btnEventTracking" runat="server" style="background-color:transparent;" OnClick="btnEventTracking_Click" /></td>
</tr></table></td></tr></table>
<uc:MonitorReplicator_KPI_UC ID="MonitorReplicator_KPI_UC" runat="server" />
<uc:MonitorReplicator_WorkItems_UC ID="MonitorReplicator_WorkItems_UC" runat="server" />
<uc:MonitorReplicator_Transfers_UC ID="MonitorReplicator_Transfers_UC" runat="server" />
<uc:MonitorReplicator_Packages_UC ID="MonitorReplicator_Packages_UC" runat="server" />
<uc:MonitorReplicator_History_UC ID="MonitorReplicator_History_UC" runat="server" />
<uc:MonitorReplicator_Conflicts_UC ID="MonitorReplicator_Conflicts_UC" runat="server" />
<uc:MonitorReplicator_Summary_UC ID="MonitorReplicator_Summary_UC" runat="server" />
<uc:MonitorReplicator_EventTracking_UC ID="MonitorReplicator_EventTracking_UC" runat="server" />
</asp:Content>
