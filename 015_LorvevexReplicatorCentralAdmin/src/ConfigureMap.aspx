<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.ConfigureMap, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<%@ Register TagPrefix="uc" TagName="EventPicker" Src="EventPicker.ascx" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.CentralAdmin" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:ToolBar ID="Toolbar" runat="server" />
<SharePoint:ButtonSection ID="ButtonSection1" runat="server">
<asp:Button ID="btnSubmitTop" runat="server" OnClick="btnSubmit_Click" />
</SharePoint:ButtonSection>
<SharePoint:InputFormSection ID="InputFormSectionGeneralSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlMapDetails" runat="server">
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlEnableMap" runat="server">
<asp:RadioButton ID="radEnableMapOn" runat="server" GroupName="EnableMap" />
<asp:RadioButton ID="radEnableMapOff" runat="server" GroupName="EnableMap" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlEnableInherit" runat="server">
<asp:RadioButton ID="radEnableInheritOn" runat="server" GroupName="EnableInherit" OnCheckedChanged="radEnableInheritOn_CheckedChanged" AutoPostBack="true" />
<asp:RadioButton ID="radEnableInheritOff" runat="server" GroupName="EnableInherit" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlEnableFullReplication" runat="server">
<asp:RadioButton ID="radEnableFullReplicationOn" runat="server" GroupName="EnableFullReplication" />
<asp:RadioButton ID="radEnableFullReplicationOff" runat="server" GroupName="EnableFullReplication" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlClassification" runat="server">
<asp:DropDownList ID="cbClassifications" runat="server" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionEvents" runat="server">
<asp:Panel ID="pnlEvents" runat="server"><uc:EventPicker ID="ucSupportEventPicker" runat="server" /></asp:Panel>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionTargetConnections" runat="server">
<asp:Label ID="lblReplicationGroupName" runat="server" />
<asp:Label ID="lblReplicationMode" runat="server" />
<SharePoint:SPGridView ID="gvConnections" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:TemplateField><ItemTemplate><asp:CheckBox ID="chkSelected" runat="server" /><asp:TextBox ID="txtId" runat="server" Visible="false" Text='<%# Eval("Server.ServerID") %>' /></ItemTemplate></asp:TemplateField>
<asp:TemplateField><ItemTemplate><%# Eval("Server.Name") %></ItemTemplate></asp:TemplateField>
<asp:TemplateField><ItemTemplate><asp:CheckBox ID="chkUseRelativeUrl" runat="server" AutoPostBack="true" OnCheckedChanged="SelectCheckBox_OnCheckedChanged" /></ItemTemplate></asp:TemplateField>
<asp:TemplateField><ItemTemplate><asp:TextBox ID="txtRelativeUrl" runat="server" /><asp:Button ID="btnTest" runat="server" CommandName="Test" /></ItemTemplate></asp:TemplateField>
</Columns>
</SharePoint:SPGridView>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionAdvanced" runat="server">
<SharePoint:InputFormControl ID="InputFormControlEnableColumnMatching" runat="server">
<asp:Panel ID="pnlAdvanced" runat="server">
<asp:RadioButton ID="radColumnMatchingOn" runat="server" GroupName="ColumnMatching" />
<asp:RadioButton ID="radColumnMatchingOff" runat="server" GroupName="ColumnMatching" />
</asp:Panel>
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:ButtonSection ID="ButtonSection2" runat="server">
<asp:Button ID="btnSubmitBottom" runat="server" OnClick="btnSubmit_Click" />
</SharePoint:ButtonSection>
<rep:msgBox ID="mbConfirm" runat="server" />
</asp:Content>
