<%@ Control Language="C#" Inherits="Lorvevex.Replicator.RuleUserControls.RuleConditionList_UC, Lorvevex.Replicator.WebUI" AutoEventWireup="false" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:InputFormSection ID="InputFormSectionRuleConditionSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlConditionName" runat="server">
<asp:TextBox ID="txtName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlConditionType" runat="server">
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlConditionOperator" runat="server">
<asp:DropDownList ID="lbListTitleOperator" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlListName" runat="server">
<asp:TextBox ID="txtListName" runat="server" />

</SharePoint:InputFormControl>
</SharePoint:InputFormSection>