<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.ConfigRepGroup, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:ButtonSection ID="ButtonSection1" runat="server">
<asp:Button ID="btnSubmitTop" runat="server" OnClick="btnSubmit_Click" />
</SharePoint:ButtonSection>
<SharePoint:InputFormSection ID="InputFormSectionWA" runat="server">
<SharePoint:WebApplicationSelector ID="Selector" runat="server" OnContextChange="OnContextChange" />
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionGeneralSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlReplicationGroup" runat="server">
<SharePoint:InputFormTextBox ID="txtID" runat="server" />
<SharePoint:InputFormTextBox ID="txtName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlReplicationMode" runat="server">
<asp:DropDownList ID="cbMode" runat="server" OnSelectedIndexChanged="cbMode_SelectedIndexChanged" AutoPostBack="true" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlTemplateServer" runat="server">
<asp:DropDownList ID="cbTemplateServers" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlAutoAdd" runat="server">
<asp:RadioButton ID="radAutoAddOn" runat="server" GroupName="AutoAdd" />
<asp:RadioButton ID="radAutoAddOff" runat="server" GroupName="AutoAdd" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlCustomBind" runat="server">
<asp:RadioButton ID="radCustomBindOn" runat="server" GroupName="CustomBind" />
<asp:RadioButton ID="radCustomBindOff" runat="server" GroupName="CustomBind" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionReplicationConnections" runat="server">
<asp:LinkButton ID="btnAvailConnSort" runat="server" OnClick="btnAvailSort_Click" />
<asp:LinkButton ID="btnSelectConnSort" runat="server" OnClick="btnSelectSort_Click" />
<asp:ListBox ID="lbAvailableConnections" runat="server" />
<asp:Button ID="btnAddConnection" runat="server" OnClick="btnAddConnection_Click" />
<asp:Button ID="btnRemoveConnection" runat="server" OnClick="btnRemoveConnection_Click" />
<asp:ListBox ID="lbSelectedConnections" runat="server" />
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionReplicationMapFamilies" runat="server">
<SharePoint:SPGridView ID="gvReplicationMapFamilies" runat="server" AutoGenerateColumns="false" OnPageIndexChanging="gvReplicationMapFamilies_PageIndexChanging" AllowPaging="true" OnSorting="gvReplicationMapFamilies_Sorting" AllowSorting="true" >
<Columns>
<asp:TemplateField><ItemTemplate><asp:TextBox ID="txtId" runat="server" Visible="false" Text='<%# Eval("LocalFamilyId") %>' /></ItemTemplate></asp:TemplateField>
<asp:BoundField DataField="Name" />
<asp:BoundField DataField="MapFamilyOwner.LogicalContainerType" />
<asp:BoundField DataField="MapFamilyOwner.Url" />
</Columns>
</SharePoint:SPGridView>
</SharePoint:InputFormSection>
<SharePoint:ButtonSection ID="ButtonSection2" runat="server">
<asp:Button ID="btnSubmitBottom" runat="server" OnClick="btnSubmit_Click" />
</SharePoint:ButtonSection>
</asp:Content>
