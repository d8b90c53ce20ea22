<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.VSMapSettingsTools, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<%@ Register TagPrefix="uc" TagName="VSMapSettingsTools_UC" Src="VSMapSettingsTools_UC.ascx" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:WebApplicationSelector ID="Selector" runat="server" OnContextChange="OnContextChange" />
<SharePoint:InputFormSection ID="InputFormSection1" runat="server">
<uc:VSMapSettingsTools_UC ID="VSMapSettingsTools_UC1" runat="server" />
</SharePoint:InputFormSection>
</asp:Content>
