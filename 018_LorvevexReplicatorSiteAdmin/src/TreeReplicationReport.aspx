<%@ Page Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ReplicationReport, Lorvevex.Replicator.SiteAdmin" MasterPageFile="_layouts/Site1.Master" %>
<%@ Register TagPrefix="uc" TagName="ReplicationReport_UC" Src="ReplicationReport_UC.ascx" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.SiteAdmin" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<uc:ReplicationReport_UC ID="ReplicationReport_UC1" runat="server" OnLoad="ReplicationReport_UC1_Load" />
<rep:msgBox ID="mbConfirm" runat="server" />
</asp:Content>
