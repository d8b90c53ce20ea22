<%@ Control Language="C#" Inherits="Lorvevex.Replicator.RuleUserControls.RuleActionChangeClassification_UC, Lorvevex.Replicator.WebUI" AutoEventWireup="false" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:InputFormSection ID="InputFormSectionRuleActionSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlActionName" runat="server">
<asp:TextBox ID="txtName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlActionType" runat="server">
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlRuleActionClassifications" runat="server">
<asp:DropDownList ID="lbClassifications" runat="server" />

</SharePoint:InputFormControl>
</SharePoint:InputFormSection>