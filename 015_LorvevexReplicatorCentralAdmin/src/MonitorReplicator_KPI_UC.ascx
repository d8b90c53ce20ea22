<%@ Control Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.MonitorReplicator_KPI_UC, Lorvevex.Replicator.CentralAdmin" AutoEventWireup="false" %>
<%@ Register TagPrefix="uc" TagName="KPIDisplay" Src="KPIDisplay.ascx" %>
<%@ Register TagPrefix="uc" TagName="AdminKPIDisplay" Src="AdminKPIDisplay.ascx" %>
<h3><asp:Label ID="lblKPIDisplayTitle" runat="server" /></h3>
<asp:Panel ID="pnlAdminFarmName" runat="server" Visible="false"><asp:Label ID="lblAdminFarmName" runat="server" /></asp:Panel>
<asp:Label ID="lblHealthStatusLastUpdated" runat="server" />
<uc:AdminKPIDisplay ID="ucAdminKPIDisplay" runat="server" Visible="false" />
<uc:KPIDisplay ID="ucKPIDisplay" runat="server" />
<asp:PlaceHolder ID="PlaceHolderNoKpis" runat="server"><asp:Label ID="lblKpiNoRows" runat="server" /></asp:PlaceHolder>
