<%@ Page Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ReplicationPackageDetails, Lorvevex.Replicator.SiteAdmin" MasterPageFile="_layouts/Site1.Master" %>
<%@ Register TagPrefix="uc" TagName="ReplicationPackageDetails_UC" Src="ReplicationPackageDetails_UC.ascx" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<uc:ReplicationPackageDetails_UC ID="ReplicationPackageDetails_UC1" runat="server" />
</asp:Content>
