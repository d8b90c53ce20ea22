<%@ Control Language="C#" Inherits="Lorvevex.Replicator.RuleUserControls.RuleMain_UC, Lorvevex.Replicator.WebUI" AutoEventWireup="false" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:InputFormSection ID="InputFormSectionGeneralRuleSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlRuleName" runat="server">
<asp:TextBox ID="txtRuleName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlRuleDesc" runat="server">
<asp:TextBox ID="txtDescription" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlRuleOrder" runat="server">
<asp:DropDownList ID="lbRuleOrder" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlRuleScope" runat="server">
<asp:DropDownList ID="lbRuleScopes" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlRuleDirection" runat="server">
<asp:DropDownList ID="lbRuleDirections" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlRuleModes" runat="server">
<asp:DropDownList ID="lbRuleModes" runat="server" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionRuleConditions" runat="server">
<asp:ListBox ID="lbAvailableRuleConditions" runat="server" />
<asp:Button ID="btnAddRuleCondition" runat="server" OnClick="btnAddRuleCondition_Click" />
<asp:Button ID="btnRemoveRuleCondition" runat="server" OnClick="btnRemoveRuleCondition_Click" />
<asp:Label ID="lblMatchOn" runat="server" />
<asp:ListBox ID="lbSelectedRuleConditions" runat="server" />
<asp:Button ID="btnMoveRuleConditionUp" runat="server" OnClick="btnMoveRuleConditionUp_Click" />
<asp:Button ID="btnMoveRuleConditionDown" runat="server" OnClick="btnMoveRuleConditionDown_Click" />
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionRuleActions" runat="server">
<asp:ListBox ID="lbAvailableRuleActions" runat="server" />
<asp:Button ID="btnAddRuleAction" runat="server" OnClick="btnAddRuleAction_Click" />
<asp:Button ID="btnRemoveRuleAction" runat="server" OnClick="btnRemoveRuleAction_Click" />
<asp:Label ID="lblApplyActions" runat="server" />
<asp:ListBox ID="lbSelectedRuleActions" runat="server" />
<asp:Button ID="btnMoveRuleActionUp" runat="server" OnClick="btnMoveRuleActionUp_Click" />
<asp:Button ID="btnMoveRuleActionDown" runat="server" OnClick="btnMoveRuleActionDown_Click" />

</SharePoint:InputFormSection>