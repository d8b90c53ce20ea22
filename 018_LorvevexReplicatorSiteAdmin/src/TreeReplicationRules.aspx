<%@ Page Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ReplicationRules, Lorvevex.Replicator.SiteAdmin" MasterPageFile="_layouts/Site1.Master" %>
<%@ Register TagPrefix="uc" TagName="ReplicationRules_UC" Src="ReplicationRules_UC.ascx" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<uc:ReplicationRules_UC ID="ReplicationRules_UC" runat="server" OnLoad="ReplicationRules_UC_Load" />
</asp:Content>
