<%@ Control Language="C#" Inherits="Lorvevex.Replicator.RuleUserControls.RuleConditionListItemFileExtension_UC, Lorvevex.Replicator.WebUI" AutoEventWireup="false" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:InputFormSection ID="InputFormSectionRuleConditionSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlConditionName" runat="server">
<asp:TextBox ID="txtName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlConditionType" runat="server">
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlMatchExtensionsInList" runat="server">
<asp:CheckBox ID="cbMatchList" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlIncludeNoExtension" runat="server">
<asp:CheckBox ID="cbIncludeNoExtension" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlExtensions" runat="server">
<asp:TextBox ID="txtExtensions" runat="server" />

</SharePoint:InputFormControl>
</SharePoint:InputFormSection>