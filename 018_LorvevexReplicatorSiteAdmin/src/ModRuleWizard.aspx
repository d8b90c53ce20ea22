<%@ Page Language="C#" Inherits="Lorvevex.Replicator.SiteAdmin.ModRuleWizard, Lorvevex.Replicator.SiteAdmin" MasterPageFile="_layouts/Site1.Master" %>
<%@ Register TagPrefix="uc" TagName="RuleUac_Main_UC" Src="~/_layouts/Lorvevex/Replicator/RuleUserControls/RuleUac_Main_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="fRuleConditionList_UC" Src="~/_layouts/Lorvevex/Replicator/RuleUserControls/fRuleConditionList_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="fRuleConditionFolderMatch_UC" Src="~/_layouts/Lorvevex/Replicator/RuleUserControls/fRuleConditionFolderMatch_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="fRuleConditionContentType_UC" Src="~/_layouts/Lorvevex/Replicator/RuleUserControls/fRuleConditionContentType_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="fRuleCondtionListItemMetadata_UC" Src="~/_layouts/Lorvevex/Replicator/RuleUserControls/fRuleCondtionListItemMetadata_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="fRuleCondtionListItemFileSize_UC" Src="~/_layouts/Lorvevex/Replicator/RuleUserControls/fRuleCondtionListItemFileSize_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="fRuleCondtionListItemFileExtension_UC" Src="~/_layouts/Lorvevex/Replicator/RuleUserControls/fRuleCondtionListItemFileExtension_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="RuleActionOverrideDestination_UC" Src="~/_layouts/Lorvevex/Replicator/RuleUserControls/RuleActionOverrideDestination_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="RuleActionOverrideDestinationByConfig_UC" Src="~/_layouts/Lorvevex/Replicator/RuleUserControls/RuleActionOverrideDestinationByConfig_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="RuleActionChangeClassification_UC" Src="~/_layouts/Lorvevex/Replicator/RuleUserControls/RuleActionChangeClassification_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="RuleActionSkip_UC" Src="~/_layouts/Lorvevex/Replicator/RuleUserControls/RuleActionSkip_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="RuleActionStopRuleProcessing_UC" Src="~/_layouts/Lorvevex/Replicator/RuleUserControls/RuleActionStopRuleProcessing_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="RuleActionDeleteRemote_UC" Src="~/_layouts/Lorvevex/Replicator/RuleUserControls/RuleActionDeleteRemote_UC.ascx" %>
<%@ Register TagPrefix="uc" TagName="RuleUac_Finish_UC" Src="~/_layouts/Lorvevex/Replicator/RuleUserControls/RuleUac_Finish_UC.ascx" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:WebApplicationSelector ID="Selector" runat="server" OnContextChange="OnContextChange" />
<SharePoint:ToolBar ID="ToolBar" runat="server" />
<asp:Literal ID="lblRuleName" runat="server" />
<asp:PlaceHolder ID="RulePlaceHolder" runat="server">
<uc:RuleUac_Main_UC ID="ucRuleMain" runat="server" />
<uc:fRuleConditionList_UC ID="ucRuleConditionList" runat="server" />
<uc:fRuleConditionFolderMatch_UC ID="ucRuleConditionFolderMatch" runat="server" />
<uc:fRuleConditionContentType_UC ID="ucRuleConditionContentType" runat="server" />
<uc:fRuleCondtionListItemMetadata_UC ID="ucRuleConditionListItemMetadata" runat="server" />
<uc:fRuleCondtionListItemFileSize_UC ID="ucRuleConditionListItemFileSize" runat="server" />
<uc:fRuleCondtionListItemFileExtension_UC ID="ucRuleConditionListItemFileExtension" runat="server" />
<uc:RuleActionOverrideDestination_UC ID="ucRuleActionOverrideDestination" runat="server" />
<uc:RuleActionOverrideDestinationByConfig_UC ID="ucRuleActionOverrideDestinationByConfig" runat="server" />
<uc:RuleActionChangeClassification_UC ID="ucRuleActionChangeClassification" runat="server" />
<uc:RuleActionSkip_UC ID="ucRuleActionSkip" runat="server" />
<uc:RuleActionStopRuleProcessing_UC ID="ucRuleActionStopRuleProcessing" runat="server" />
<uc:RuleActionDeleteRemote_UC ID="ucRuleActionDeleteRemote" runat="server" />
<uc:RuleUac_Finish_UC ID="ucRuleFinish" runat="server" />
</asp:PlaceHolder>
<asp:Button ID="btnEdit" runat="server" OnClick="btnEdit_Click" />
<asp:Button ID="btnPrevious" runat="server" />
<asp:Button ID="btnNext" runat="server" />
<asp:Button ID="btnFinish" runat="server" />
<asp:Button ID="btnCancel" runat="server" />
<asp:TextBox ID="txtRuleSteps" runat="server" style="display:none" />
<asp:TextBox ID="txtCurrentRuleStep" runat="server" style="display:none" />
<asp:TextBox ID="txtRuleId" runat="server" style="display:none" />
</asp:Content>
