<%@ Page Language="C#" Inherits="Lorvevex.Replicator.CentralAdmin.ConfigConnection, Lorvevex.Replicator.CentralAdmin" MasterPageFile="_admin/Site1.Master" %>
<%@ Register TagPrefix="rep" Namespace="Lorvevex.Replicator.CentralAdmin" Assembly="Lorvevex.Replicator.CentralAdmin" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<asp:Panel ID="pnlErrorMessage" runat="server">
<asp:Image ID="imgErrors" runat="server" />
<asp:Label ID="lblErrorMessage" runat="server" />
</asp:Panel>
<SharePoint:ButtonSection ID="ButtonSection1" runat="server">
<asp:Button ID="btnSubmitTop" runat="server" OnClick="btnSubmit_Click" />
</SharePoint:ButtonSection>
<SharePoint:InputFormSection ID="InputFormSectionWA" runat="server">
<SharePoint:WebApplicationSelector ID="Selector" runat="server" OnContextChange="OnContextChange" />
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionGeneralSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlName" runat="server">
<SharePoint:InputFormTextBox ID="txtName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlTransport" runat="server">
<asp:DropDownList ID="cbTransport" runat="server" OnSelectedIndexChanged="cbTransport_SelectedIndexChanged" AutoPostBack="true" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionTargetWebApplication" runat="server">
<SharePoint:InputFormControl ID="InputFormControlProtocol" runat="server">
<asp:DropDownList ID="cbProtocol" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlDNSName" runat="server">
<SharePoint:InputFormTextBox ID="txtDNSName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlPort" runat="server">
<SharePoint:InputFormTextBox ID="txtPort" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlDomain" runat="server">
<SharePoint:InputFormTextBox ID="txtDomain" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlUsername" runat="server">
<SharePoint:InputFormTextBox ID="txtUserName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlPassword" runat="server">
<SharePoint:InputFormTextBox ID="txtPassword" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlPassPhrase" runat="server">
<SharePoint:InputFormTextBox ID="txtPassPhrase" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlIgnoreRemoteCertWarnings" runat="server">
<asp:CheckBox ID="chkIgnoreRemoteCertValidationWarnings" runat="server" OnCheckedChanged="chkIgnoreRemoteCertValidationWarnings_CheckedChanged" AutoPostBack="true" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlTestConnection" runat="server">
<asp:Button ID="btnTestConnection" runat="server" OnClick="btnTestConnection_Click" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionSFTPTransportLocalSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlSFTPLocalUserName" runat="server">
<SharePoint:InputFormTextBox ID="txtSFTPLocalUserName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSFTPLocalAuthenticationType" runat="server">
<asp:RadioButton ID="radLocalAuthenticationTypePassword" runat="server" GroupName="LocalAuthenticationType" AutoPostBack="true" OnCheckedChanged="radLocalAuthenticationType_CheckedChanged" />
<asp:RadioButton ID="radLocalAuthenticationTypePubKey" runat="server" GroupName="LocalAuthenticationType" AutoPostBack="true" OnCheckedChanged="radLocalAuthenticationType_CheckedChanged" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSFTPLocalPassword" runat="server">
<SharePoint:InputFormTextBox ID="txtSFTPLocalPassword" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSFTPLocalPublicKey" runat="server">
<asp:FileUpload ID="fileUploadLocalPublicKey" runat="server" />
<asp:Button ID="btnUploadLocalPublicKey" runat="server" OnClick="btnUploadLocalPublicKey_OnClick" />
<SharePoint:InputFormTextBox ID="txtSFTPLocalPublicKey" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSFTPImportPath" runat="server">
<SharePoint:InputFormTextBox ID="txtSFTPImportPath" runat="server" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionSFTPTransportRemoteSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlSFTPHost" runat="server">
<SharePoint:InputFormTextBox ID="txtSFTPHost" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSFTPPort" runat="server">
<SharePoint:InputFormTextBox ID="txtSFTPPort" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSFTPUserName" runat="server">
<SharePoint:InputFormTextBox ID="txtSFTPUserName" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSFTPAuthenticationType" runat="server">
<asp:RadioButton ID="radAuthenticationTypePassword" runat="server" GroupName="AuthenticationType" AutoPostBack="true" OnCheckedChanged="radAuthenticationType_CheckedChanged" />
<asp:RadioButton ID="radAuthenticationTypePubKey" runat="server" GroupName="AuthenticationType" AutoPostBack="true" OnCheckedChanged="radAuthenticationType_CheckedChanged" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSFTPPassword" runat="server">
<SharePoint:InputFormTextBox ID="txtSFTPPassword" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSFTPPrivateKey" runat="server">
<asp:FileUpload ID="fileUploadPrivateKey" runat="server" />
<asp:Button ID="btnUploadPrivateKey" runat="server" OnClick="btnUploadPrivateKey_OnClick" />
<SharePoint:InputFormTextBox ID="txtSFTPPrivateKey" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSFTPPassPhrase" runat="server">
<SharePoint:InputFormTextBox ID="txtSFTPPassPhrase" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSFTPPutPath" runat="server">
<SharePoint:InputFormTextBox ID="txtSFTPPutPath" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSftpTestConnection" runat="server">
<asp:Button ID="btnSftpTestConnection" runat="server" OnClick="btnSftpTestConnection_Click" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionPackageStatusUpdateSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlEnableLogParsing" runat="server">
<asp:CheckBox ID="chkEnableLogParsing" runat="server" OnCheckedChanged="chkEnableLogParsing_CheckedChanged" AutoPostBack="true" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlLogParsingPath" runat="server">
<SharePoint:InputFormTextBox ID="txtLogParsingPath" runat="server" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionReplicationGroups" runat="server">
<asp:LinkButton ID="btnAvailGrpSort" runat="server" OnClick="btnAvailSort_Click" />
<asp:LinkButton ID="btnSelectGrpSort" runat="server" OnClick="btnSelectSort_Click" />
<asp:ListBox ID="lbAvailableGroups" runat="server" />
<asp:Button ID="btnAddGroup" runat="server" OnClick="btnAddGroup_Click" />
<asp:Button ID="btnRemoveGroup" runat="server" OnClick="btnRemoveGroup_Click" />
<asp:ListBox ID="lbSelectedGroups" runat="server" />
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionOfflineTransportSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlLocalWebAppId" runat="server">
<SharePoint:InputFormTextBox ID="txtLocalWebAppId" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlRemoteWebAppId" runat="server">
<SharePoint:InputFormTextBox ID="txtRemoteWebAppId" runat="server" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionConflictSettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlChooseConflictSetting" runat="server">
<SharePoint:InputFormRadioButton ID="radSkipEvent" runat="server" GroupName="ConflictAction" />
<SharePoint:InputFormRadioButton ID="radApplyEvent" runat="server" GroupName="ConflictAction" />
<SharePoint:InputFormRadioButton ID="radGenerateConflict" runat="server" GroupName="ConflictAction" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlChooseConflictSetting2" runat="server">
<asp:CheckBox ID="chkSiteAdmins" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlItemUpdater" runat="server">
<asp:CheckBox ID="chkItemUpdater" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlItemOwner" runat="server">
<asp:CheckBox ID="chkItemOwner" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSpecificEmailAddress" runat="server">
<asp:CheckBox ID="chkSpecificEmailAddress" runat="server" />
<asp:TextBox ID="txtEmailAddresses" runat="server" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionCompression" runat="server">
<SharePoint:InputFormControl ID="InputFormControlCompression" runat="server">
<asp:RadioButton ID="radCompressionZip" runat="server" GroupName="Compression" AutoPostBack="true" OnCheckedChanged="radCompression_CheckedChanged" />
<asp:RadioButton ID="radCompressionNone" runat="server" GroupName="Compression" AutoPostBack="true" OnCheckedChanged="radCompression_CheckedChanged" />
<asp:RadioButton ID="radCompressionRDC" runat="server" GroupName="Compression" AutoPostBack="true" OnCheckedChanged="radCompression_CheckedChanged" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlRDCThreshold" runat="server">
<asp:TextBox ID="txtRDCThreshold" runat="server" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionAdvancedTransportBITS" runat="server">
<SharePoint:InputFormControl ID="InputFormControlBITSMode" runat="server">
<asp:DropDownList ID="cbBITSMode" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlKerberos" runat="server">
<asp:CheckBox ID="chkKerberos" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlReplicationMode" runat="server">
<asp:RadioButton ID="radOnDemand" runat="server" GroupName="Schedule" />
<asp:Panel ID="radPollPanel" runat="server">
<asp:RadioButton ID="radPoll" runat="server" GroupName="Schedule" />
</asp:Panel>
<asp:RadioButton ID="radFirewalled" runat="server" GroupName="Schedule" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSecondaryUrl" runat="server">
<asp:TextBox ID="txtSecondaryUrl" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSecondaryUsername" runat="server">
<SharePoint:InputFormTextBox ID="txtSecondaryUsername" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSecondaryPassword" runat="server">
<SharePoint:InputFormTextBox ID="txtSecondaryPassword" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSecondaryIgnoreRemoteCertWarnings" runat="server">
<asp:CheckBox ID="chkSecondaryIgnoreRemoteCertValidationWarnings" runat="server" OnCheckedChanged="chkSecondaryIgnoreRemoteCertValidationWarnings_CheckedChanged" AutoPostBack="true" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlSecondaryTestConnection" runat="server">
<asp:Button ID="btnSecondaryTestConnection" runat="server" OnClick="btnSecondaryTestConnection_Click" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionAdvancedGlobalTransport" runat="server">
<SharePoint:InputFormControl ID="InputFormControlRetryCount" runat="server">
<asp:DropDownList ID="lbRetryType" runat="server" OnSelectedIndexChanged="lbRetryType_SelectedIndexChanged" AutoPostBack="true" />
<asp:TextBox ID="txtRetryCount" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormPauseConnectionDisablePause" runat="server">
<asp:RadioButtonList ID="enablePauseConnection" runat="server" OnSelectedIndexChanged="enablePauseConnection_SelectedIndexChanged" AutoPostBack="true" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlPauseRetryCount" runat="server">
<asp:TextBox ID="txtPauseRetryCount" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlPauseDuration" runat="server">
<asp:TextBox ID="txtPauseDuration" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlVerbosity" runat="server">
<asp:DropDownList ID="cbVerbosity" runat="server" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionAdvancedProcessing" runat="server">
<SharePoint:InputFormControl ID="InputFormControlCaptureEvents" runat="server">
<asp:RadioButton ID="radCaptureEventsOn" runat="server" GroupName="CaptureEvents" />
<asp:RadioButton ID="radCaptureEventsOff" runat="server" GroupName="CaptureEvents" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlEnableOutbound" runat="server">
<asp:RadioButton ID="radPauseContentPackagingOn" runat="server" GroupName="PauseContentPackaging" />
<asp:RadioButton ID="radPauseContentPackagingOff" runat="server" GroupName="PauseContentPackaging" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlEnableInbound" runat="server">
<asp:RadioButton ID="radPausePackageTransferOn" runat="server" GroupName="PausePackageTransfer" />
<asp:RadioButton ID="radPausePackageTransferOff" runat="server" GroupName="PausePackageTransfer" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlChkPassword" runat="server">
<asp:CheckBox ID="chkEnablePackagePassword" runat="server" OnCheckedChanged="chkEnablePackagePassword_CheckedChanged" AutoPostBack="true" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlPackagePassword" runat="server">
<SharePoint:InputFormTextBox ID="txtPackagePassword" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlPackageConfirmPassword" runat="server">
<SharePoint:InputFormTextBox ID="txtPackagePasswordRetype" runat="server" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionPrioritySettings" runat="server">
<SharePoint:InputFormControl ID="InputFormControlPriority" runat="server">
<SharePoint:InputFormTextBox ID="txtPriority" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlExpectedSpeed" runat="server">
<SharePoint:InputFormTextBox ID="txtExpectedSpeed" runat="server" />
<asp:Label ID="lblSpeedUnitsExpected" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlActualSpeed" runat="server">
<SharePoint:InputFormTextBox ID="txtActualSpeed" runat="server" />
<asp:Label ID="lblSpeedUnitsActual" runat="server" />
</SharePoint:InputFormControl>
</SharePoint:InputFormSection>
<SharePoint:ButtonSection ID="ButtonSection2" runat="server">
<asp:Button ID="btnSubmitBottom" runat="server" OnClick="btnSubmit_Click" />
</SharePoint:ButtonSection>
<rep:msgBox ID="mbConfirm" runat="server" />
</asp:Content>
