<%@ Control Language="C#" Inherits="Lorvevex.Replicator.RuleUserControls.RuleCondtionListItemMetadata_UC, Lorvevex.Replicator.WebUI" AutoEventWireup="false" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:InputFormSection ID="InputFormSectionRuleConditionSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlConditionName" runat="server">
<asp:TextBox ID="txtName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlConditionType" runat="server">
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlActionColumnValChange" runat="server">
<asp:RadioButton ID="radProcessActionOn" runat="server" GroupName="ProcessAction" />
<asp:RadioButton ID="radProcessActionOff" runat="server" GroupName="ProcessAction" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlColumnName" runat="server">
<asp:TextBox ID="txtColumnName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlConditionOperator" runat="server">
<asp:DropDownList ID="lbOperators" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlColumnValue" runat="server">
<asp:TextBox ID="txtColumnValue" runat="server" />

</SharePoint:InputFormControl>
</SharePoint:InputFormSection>