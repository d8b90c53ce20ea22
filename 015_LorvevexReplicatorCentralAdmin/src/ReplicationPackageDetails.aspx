<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.ReplicationPackageDetails, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" AutoEventWireup="false" %>
<%@ Register TagPrefix="uc" TagName="ReplicationPackageDetails_UC" Src="ReplicationPackageDetails_UC.ascx" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<table id="Table1" runat="server"></table>
<asp:LinkButton ID="btnPackageDetails" runat="server" />
<uc:ReplicationPackageDetails_UC ID="ReplicationPackageDetails_UC1" runat="server" />
</asp:Content>
