<%@ Control Language="C#" Inherits="Lorvevex.Replicator.RuleUserControls.RuleActionOverrideDestinationByConfig_UC, Lorvevex.Replicator.WebUI" AutoEventWireup="false" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:InputFormSection ID="InputFormSectionRuleActionSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlActionName" runat="server">
<asp:TextBox ID="txtName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlActionType" runat="server">
<asp:Label ID="lblDesc" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlActionUrl" runat="server">
<asp:TextBox ID="txtSiteURL" runat="server" />
<asp:Button ID="btnLoad" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlActionConfig" runat="server">
<asp:DropDownList ID="lbConfigurationList" runat="server" AutoPostBack="true" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlConfigGroups" runat="server">
<asp:DropDownList ID="lbConfigListGroupColumn" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlConfigConnections" runat="server">
<asp:DropDownList ID="lbConfigListConnectionColumn" runat="server" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionRuleActionMappings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlRuleActionMappingGrid" runat="server">
<asp:GridView ID="grdViewConfigurations" runat="server" AutoGenerateColumns="false" OnRowDataBound="grdViewConfigurations_RowDataBound" OnRowDeleting="grdViewConfigurations_RowDeleting" OnRowUpdating="grdViewConfigurations_RowUpdating" OnRowEditing="grdViewConfigurations_RowEditing" OnRowCancelingEdit="grdViewConfigurations_RowCancelingEdit">
<Columns>
<asp:TemplateField><ItemTemplate><asp:DropDownList ID="lbConfigListCol" runat="server" /></ItemTemplate></asp:TemplateField>
<asp:TemplateField><ItemTemplate><asp:DropDownList ID="lbConfigListOperator" runat="server" /></ItemTemplate></asp:TemplateField>
<asp:TemplateField><ItemTemplate><asp:TextBox ID="txtConfigListCol" runat="server" /></ItemTemplate></asp:TemplateField>
<asp:CommandField ShowDeleteButton="true" />
</Columns>
</asp:GridView>
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlRuleActionAddMapping" runat="server">
<asp:Button ID="btnAddConfigEntry" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlRuleActionMappingMatchConn" runat="server">
<asp:RadioButton ID="radSendAllWhenNoMatchOn" runat="server" GroupName="SendAllWhenNoMatch" />
<asp:RadioButton ID="radSendAllWhenNoMatchOff" runat="server" GroupName="SendAllWhenNoMatch" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlRuleActionDeleteItemsOnMatch" runat="server">
<asp:RadioButton ID="radDeleteItemsOnMatchOff" runat="server" GroupName="DeleteItemsOnMatch" />
<asp:RadioButton ID="radDeleteItemsOnMatchOn" runat="server" GroupName="DeleteItemsOnMatch" />
<asp:TextBox ID="txtWebApplicationId" runat="server" style="display:none" />
<asp:TextBox ID="txtMapId" runat="server" style="display:none" />
<asp:TextBox ID="txtRuleId" runat="server" style="display:none" />
<asp:TextBox ID="txtActionId" runat="server" style="display:none" />

</SharePoint:InputFormControl>
</SharePoint:InputFormSection>