<%@ Control Language="C#" Inherits="Lorvevex.Replicator.RuleUserControls.RuleFinish_UC, Lorvevex.Replicator.WebUI" AutoEventWireup="false" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:InputFormSection ID="InputFormSectionRuleEnabled" runat="server">
<SharePoint:InputFormControl ID="InputFormControlRuleEnabled" runat="server">
<asp:RadioButton ID="radEnabledOn" runat="server" GroupName="Enabled" />
<asp:RadioButton ID="radEnabledOff" runat="server" GroupName="Enabled" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionRuleSummary" runat="server">
<SharePoint:InputFormControl ID="InputFormControlSummary" runat="server">
<asp:Label ID="lblRuleName" runat="server" />
<asp:Label ID="lblDesc" runat="server" />
<asp:Label ID="lblGeneralSettings" runat="server" />
<asp:BulletedList ID="blGeneralSettings" runat="server" />
<asp:Label ID="lblRuleConditions" runat="server" />
<asp:Label ID="lblRuleConditionsDesc" runat="server" />
<div id="ulRuleConditions" runat="server"></div>
<asp:Label ID="lblRuleActions" runat="server" />
<asp:Label ID="lblRuleActionsDesc" runat="server" />
<div id="ulRuleActions" runat="server"></div>

</SharePoint:InputFormControl>
</SharePoint:InputFormSection>