<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_KPI_UC, Lorvevex.Replicator.CentralAdmin" AutoEventWireup="false" %>
<%@ Register TagPrefix="uc" TagName="KPIDisplay" Src="KPIDisplay.ascx" %>
<%@ Register TagPrefix="uc" TagName="AdminKPIDisplay" Src="AdminKPIDisplay.ascx" %>
<uc:KPIDisplay ID="ucKPIDisplay" runat="server" />
<uc:AdminKPIDisplay ID="ucAdminKPIDisplay" runat="server" />
<asp:Label ID="lblKPIDisplayTitle" runat="server" />
<asp:Panel ID="pnlAdminFarmName" runat="server" />
<asp:Label ID="lblAdminFarmName" runat="server" />
<asp:Label ID="lblHealthStatusLastUpdated" runat="server" />
<asp:PlaceHolder ID="PlaceHolderNoKpis" runat="server" />
<asp:Label ID="lblKpiNoRows" runat="server" />
