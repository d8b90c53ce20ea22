<%@ Control Language="C#" Inherits="Lorvevex.Replicator.RuleUserControls.RuleConditionContentType_UC, Lorvevex.Replicator.WebUI" AutoEventWireup="false" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:InputFormSection ID="InputFormSectionRuleConditionSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlConditionName" runat="server">
<asp:TextBox ID="txtName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlConditionType" runat="server">
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlConditionOperator" runat="server">
<asp:DropDownList ID="lbContentTypeNameOperator" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlContentTypeName" runat="server">
<asp:TextBox ID="txtContentTypeName" runat="server" />

</SharePoint:InputFormControl>
</SharePoint:InputFormSection>