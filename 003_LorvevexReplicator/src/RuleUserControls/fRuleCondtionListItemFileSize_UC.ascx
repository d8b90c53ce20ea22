<%@ Control Language="C#" Inherits="Lorvevex.Replicator.RuleUserControls.RuleConditionListItemFileSize_UC, Lorvevex.Replicator.WebUI" AutoEventWireup="false" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:InputFormSection ID="InputFormSectionRuleConditionSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlConditionName" runat="server">
<asp:TextBox ID="txtName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlConditionType" runat="server">
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlFileSizeOperator" runat="server">
<asp:DropDownList ID="lbSizeOperator" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlFileSizeSingleValue" runat="server">
<asp:TextBox ID="txtFileSize" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlFileSizeRangeValues" runat="server">
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlFileSizeRangeFrom" runat="server">
<asp:TextBox ID="txtMinFileSize" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlFileSizeRangeTo" runat="server">
<asp:TextBox ID="txtMaxFileSize" runat="server" />

</SharePoint:InputFormControl>
</SharePoint:InputFormSection>