<%@ Control Language="C#" Inherits="Lorvevex.Replicator.RuleUserControls.RuleActionOverrideDestination_UC, Lorvevex.Replicator.WebUI" AutoEventWireup="false" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:InputFormSection ID="InputFormSectionRuleActionSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlActionName" runat="server">
<asp:TextBox ID="txtName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlActionType" runat="server">
<asp:Label ID="lblDesc" runat="server" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionRuleActionRepGroups" runat="server">
<asp:ListBox ID="lbAvailableReplicationGroups" runat="server" />
<asp:Button ID="btnAddReplicationGroup" runat="server" OnClick="btnAddReplicationGroup_Click" />
<asp:Button ID="btnRemoveReplicationGroup" runat="server" OnClick="btnRemoveReplicationGroup_Click" />
<asp:Label ID="lblReplicateToGroup" runat="server" />
<asp:ListBox ID="lbSelectedReplicationGroups" runat="server" />
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionRuleActionRepConns" runat="server">
<asp:ListBox ID="lbAvailableReplicationConnections" runat="server" />
<asp:Button ID="btnAddReplicationConnection" runat="server" OnClick="btnAddReplicationConnection_Click" />
<asp:Button ID="btnRemoveReplicationConnection" runat="server" OnClick="btnRemoveReplicationConnection_Click" />
<asp:Label ID="lblReplicateToConnections" runat="server" />
<asp:ListBox ID="lbSelectedReplicationConnections" runat="server" />

</SharePoint:InputFormSection>