<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.ConfigClassification, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:ButtonSection ID="ButtonSectionTop" runat="server">
<asp:Button ID="btnSubmitTop" runat="server" OnClick="btnSubmit_Click" />
</SharePoint:ButtonSection>
<SharePoint:InputFormSection ID="InputFormSectionWA" runat="server">
<SharePoint:WebApplicationSelector ID="Selector" runat="server" OnContextChange="OnContextChange" />
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionGeneralSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlID" runat="server">
<SharePoint:InputFormTextBox ID="txtInternalId" runat="server" style="display:none" />
<SharePoint:InputFormTextBox ID="txtId" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlName" runat="server">
<SharePoint:InputFormTextBox ID="txtName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlQueueNumber" runat="server">
<SharePoint:InputFormTextBox ID="txtQueueNumber" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlUseSecondaryUrl" runat="server">
<asp:CheckBox ID="chkUseSecondaryUrl" runat="server" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:ButtonSection ID="ButtonSectionBottom" runat="server">
<asp:Button ID="Button1" runat="server" OnClick="btnSubmit_Click" />
</SharePoint:ButtonSection>
</asp:Content>
