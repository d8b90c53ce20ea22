<%@ Control Language="C#" Inherits="Lorvevex.Replicator.RuleUserControls.RuleActionSkip_UC, Lorvevex.Replicator.WebUI" AutoEventWireup="false" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:InputFormSection ID="InputFormSectionRuleActionSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlActionName" runat="server">
<asp:TextBox ID="txtName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlActionType" runat="server">
<asp:Label ID="lblDesc" runat="server" />

</SharePoint:InputFormControl>
</SharePoint:InputFormSection>