/*
 * Walks the user through creating or editing one replication rule as a wizard of user-control
 * steps. The step list lives in the hidden box txtRuleSteps as comma-separated entries of the form
 * ControlName or ControlName;index, where the index picks a condition or action of the rule.
 * txtCurrentRuleStep holds the current position and txtRuleId the saved rule's id, so the wizard
 * survives postbacks. Each load rebuilds _rule through initialRuleWizard and shows the current
 * step's control. Next, Previous and Finish first call storeCurrentData to save that control into
 * the rule, then move the position and call gotoRuleStep to show and fill the new step.
 */
using System;


using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.Rules.Actions;
using Lorvevex.Replicator.Rules.Conditions;
using Lorvevex.Replicator.WebUICommon;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.RuleUserControls;
using Microsoft.SharePoint;
using System.Web.UI;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Portal.WebControls;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Brabefen.Diagnostics;

namespace Lorvevex.Replicator.SiteAdmin
{
    public class ModRuleWizard : MapPage
    {

        #region Member Variables
        /// <summary>
        /// The step control currently shown. Despite the name it may also be the main, action or
        /// finish control, and storeCurrentData saves only when it is set.
        /// </summary>
        protected UserControl ucCurrentConditionUserControl;

        /// <summary>
        /// Split copy of txtRuleSteps, refreshed before each use.
        /// </summary>
        private string[] rulesteps;
        /// <summary>
        /// Mirror of txtCurrentRuleStep. Fields start at 0 on every request, so the hidden box is
        /// the lasting value, and getCurrentStep keeps the two in step.
        /// </summary>
        private int currentRuleStep;
        /// <summary>
        /// Rebuilt on each request by initialRuleWizard, either looked up by id or newly added.
        /// </summary>
        private Rule _rule;

        protected ToolBar ToolBar;
        protected Literal lblRuleName;
        protected PlaceHolder RulePlaceHolder;
        protected UserControl ucRuleMain;
        protected UserControl ucRuleConditionList;
        protected UserControl ucRuleConditionFolderMatch;
        protected UserControl ucRuleConditionContentType;
        protected UserControl ucRuleConditionListItemMetadata;
        protected UserControl ucRuleConditionListItemFileSize;
        protected UserControl ucRuleConditionListItemFileExtension;
        protected UserControl ucRuleActionOverrideDestination;
        protected UserControl ucRuleActionOverrideDestinationByConfig;
        protected UserControl ucRuleActionChangeClassification;
        protected UserControl ucRuleActionSkip;
        protected UserControl ucRuleActionStopRuleProcessing;
        protected UserControl ucRuleActionDeleteRemote;
        protected UserControl ucRuleFinish;
        protected Button btnEdit;
        protected Button btnPrevious;
        protected Button btnNext;
        protected Button btnFinish;
        protected Button btnCancel;
        protected TextBox txtRuleSteps;
        protected TextBox txtCurrentRuleStep;
        protected TextBox txtRuleId;

        #endregion

        #region Constructors

        #endregion

        #region Properties

        #endregion

        #region Events



        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
            btnNext.Click += new EventHandler(btnNext_Click);
            btnPrevious.Click += new EventHandler(btnPrevious_Click);
            btnFinish.Click += new EventHandler(btnFinish_Click);
            btnCancel.Click += new EventHandler(btnCancel_Click);


        }
        #endregion

        #region Methods
        /// <summary>
        /// Hides every control in RulePlaceHolder so that only the step chosen afterwards is
        /// visible.
        /// </summary>
        private void hideAllURuleserControls()
        {
            if (RulePlaceHolder != null)
            {
                foreach (Control c in RulePlaceHolder.Controls)
                {
                        c.Visible = false;
                }
            }
        }

        /// <summary>
        /// Shows the control named by one step entry and, when loadRuleData is true, fills it from
        /// _rule. Example: "RuleActionSkip_UC;1" shows ucRuleActionSkip and passes it
        /// _rule.Actions[1]. "RuleMain_UC" has no index, so nIndex stays -1.
        /// </summary>
        private void loadUserControl(string controlPath, bool loadRuleData)
        {
            if (!string.IsNullOrEmpty(controlPath))
            {
                hideAllURuleserControls();
                //need to trim in case white space characters are added to the rule steps
                controlPath = controlPath.TrimStart();
                controlPath = controlPath.TrimEnd();

                string strUserControlPath = controlPath;
                int nIndex = -1;
                if (controlPath.Contains(";"))
                {
                    string[] stringSeparators = new string[] { ";" };
                    string[] arrConditionSteps = controlPath.Split(stringSeparators, StringSplitOptions.None);
                    if (arrConditionSteps.Length > 0)
                    {
                        strUserControlPath = arrConditionSteps[0];
                        // Contains(";") guarantees a second element. If that element is not a
                        // number, TryParse fails and sets nIndex to 0, so the first condition or
                        // action is used.
                        int.TryParse(arrConditionSteps[1], out nIndex);
                    }
                }

                // Edit is hidden for every step and shown again only on the finish step below.
                btnEdit.Visible = false;

                // A name that matches no case leaves ucCurrentConditionUserControl unchanged
                // before it is made visible below.
                switch (strUserControlPath)
                {
                    case "RuleMain_UC":
                        ucCurrentConditionUserControl = ucRuleMain;
                        break;
                    case "RuleConditionContentType_UC":
                        ucCurrentConditionUserControl = ucRuleConditionContentType;
                        break;
                    case "RuleConditionFolderMatch_UC":
                        ucCurrentConditionUserControl = ucRuleConditionFolderMatch;
                        break;
                    case "RuleConditionList_UC":
                        ucCurrentConditionUserControl = ucRuleConditionList;
                        break;
                    case "RuleConditionListItemMetadata_UC":
                        ucCurrentConditionUserControl = ucRuleConditionListItemMetadata;
                        break;
                    case "RuleConditionListItemFileSize_UC":
                        ucCurrentConditionUserControl = ucRuleConditionListItemFileSize;
                        break;
                    case "RuleConditionListItemFileExtension_UC":
                        ucCurrentConditionUserControl = ucRuleConditionListItemFileExtension;
                        break;
                    case "RuleActionOverrideDestination_UC":
                        ucCurrentConditionUserControl = ucRuleActionOverrideDestination;
                        break;
                    case "RuleActionOverrideDestinationByConfig_UC":
                        ucCurrentConditionUserControl = ucRuleActionOverrideDestinationByConfig;
                        break;
                    case "RuleActionChangeClassification_UC":
                        ucCurrentConditionUserControl = ucRuleActionChangeClassification;
                        break;
                    case "RuleActionSkip_UC":
                        ucCurrentConditionUserControl = ucRuleActionSkip;
                        break;
                    case "RuleActionDeleteRemote_UC":
                        ucCurrentConditionUserControl = ucRuleActionDeleteRemote;
                        break;
                    case "RuleActionStopRuleProcessing_UC":
                        ucCurrentConditionUserControl = ucRuleActionStopRuleProcessing;
                        break;
                    case "RuleFinish_UC":
                        ucCurrentConditionUserControl = ucRuleFinish;
                        // For an existing rule the finish button reads OK, and Edit is offered
                        // unless the wizard was restarted through btnEdit_Click. A missing
                        // RestartWizard entry throws inside the try and counts as false.
                        if (this.Request["RuleID"] != null)
                        {
                            bool restartWizard = false;
                            try
                            {
                                restartWizard = bool.Parse(this.ViewState["RestartWizard"].ToString());
                            }
                            catch { }
                            this.btnFinish.Text = GetString("OK");
                            if (restartWizard == false)
                                this.btnEdit.Visible = true;
                        }
                        break;
                    default:
                        break;
                }
                ucCurrentConditionUserControl.Visible = true;
                if (loadRuleData)
                {
                    // The interfaces are tested in this order, so a control that implements more
                    // than one gets the condition form. An index of -1 passes a null condition or
                    // action.
                    if (ucCurrentConditionUserControl is IRuleConditionUserControl)
                    {
                        IRuleConditionUserControl currentConditionControl = (IRuleConditionUserControl)ucCurrentConditionUserControl;
                        RuleCondition condition = null;
                        if (nIndex >= 0)
                        {
                            condition = _rule.Conditions[nIndex];
                        }
                        currentConditionControl.LoadRuleData(this.Map, _rule, condition);
                    }
                    else if (ucCurrentConditionUserControl is IRuleUserControl)
                    {
                        ((IRuleUserControl)ucCurrentConditionUserControl).LoadRuleData(this.Map, _rule);
                    }
                    else if (ucCurrentConditionUserControl is IRuleActionUserControl)
                    {
                        IRuleActionUserControl currentActionControl = (IRuleActionUserControl)ucCurrentConditionUserControl;
                        RuleAction actionValue = null;
                        if (nIndex >= 0)
                        {
                            actionValue = _rule.Actions[nIndex];
                        }
                        currentActionControl.LoadRuleData(this.Map, _rule, actionValue);
                    }
                }

            }
        }

        /// <summary>
        /// The hidden box wins when it holds a value; when it is empty it is seeded from
        /// currentRuleStep. Convert.ToInt32 throws on non-numeric text.
        /// </summary>
        private int getCurrentStep()
        {
            if (string.IsNullOrEmpty(this.txtCurrentRuleStep.Text))
                this.txtCurrentRuleStep.Text = currentRuleStep.ToString();
            else
                currentRuleStep = System.Convert.ToInt32(this.txtCurrentRuleStep.Text);
            return currentRuleStep;
        }


        /// <summary>
        /// Leaves without calling storeCurrentData. Site-admin webs go back to
        /// ReplicationRules.aspx and others to ManageRules.aspx, with format slot 3 filling
        /// ContainerId from AnchorRepositoryId. Passing false to Redirect does not end the
        /// response, so the page lifecycle continues.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (_webType == WebType.SiteAdmin)
                Response.Redirect(String.Format("ReplicationRules.aspx?FamilyId={0}&ContainerId={3}&SiteId={1}&WebId={2}",
                    Map.FamilyId, Map.SiteID, Map.WebID, Map.AnchorRepositoryId),
                    false);
            else
                Response.Redirect(String.Format("ManageRules.aspx?FamilyId={0}&ContainerId={3}&SiteId={1}&WebId={2}",
                    Map.FamilyId, Map.SiteID, Map.WebID, Map.AnchorRepositoryId)
                    , false);
        }

        /// <summary>
        /// Saves the current step, then persists the rule and the map and returns to the rules
        /// list. If the rule still has no name, nothing more happens and the page stays on this
        /// step, with no alert as btnNext_Click gives.
        /// </summary>
        protected void btnFinish_Click(object sender, EventArgs e)
        {
            storeCurrentData();
            if (!string.IsNullOrEmpty(_rule.Name))
            {
                _rule.Update();
                if (_rule != null)
                {
                    this.txtRuleId.Text = _rule.RuleID.ToString();
                }
                Map.Update();
                if (_webType == WebType.SiteAdmin)
                    Response.Redirect(String.Format("ReplicationRules.aspx?FamilyId={0}&ContainerId={3}&SiteId={1}&WebId={2}",
                        Map.FamilyId, Map.SiteID, Map.WebID, Map.AnchorRepositoryId,Map.Family.Id), false);
                else
                    Response.Redirect(String.Format("ManageRules.aspx?FamilyId={0}&ContainerId={3}&SiteId={1}&WebId={2}",
                        Map.FamilyId, Map.SiteID, Map.WebID, Map.AnchorRepositoryId,Map.Family.Id), false);
            }
        }
        /// <summary>
        /// currentRuleStep was synced from the hidden box by getCurrentStep during this request, so
        /// adding one moves forward from the posted position. A rule name is required before moving
        /// forward from any step.
        /// </summary>
        protected void btnNext_Click(object sender, EventArgs e)
        {
            storeCurrentData();
            if (!string.IsNullOrEmpty(_rule.Name))
            {
                currentRuleStep = currentRuleStep + 1;
                this.txtCurrentRuleStep.Text = currentRuleStep.ToString();
                gotoRuleStep();
            }
            else
            {
                generateAlert(GetString("CFGRULE_RULE_NAME_NOT_SPECIFIED"));
            }
        }
        /// <summary>
        /// Saves the step as Next does but needs no rule name. The button is hidden on step 0.
        /// </summary>
        protected void btnPrevious_Click(object sender, EventArgs e)
        {
            storeCurrentData();
            currentRuleStep = currentRuleStep - 1;
            this.txtCurrentRuleStep.Text = currentRuleStep.ToString();
            gotoRuleStep();
        }

        /// <summary>
        /// Example with five steps: step 0 shows only Next, steps 1 to 3 show Next and Previous,
        /// and step 4, the last, shows Previous and Finish. Step 0 always gets Next, even when it
        /// is the only step. Reaching the RuleFinish_UC entry sets _rule.Enabled, which the next
        /// storeCurrentData or Finish persists.
        /// </summary>
        private void gotoRuleStep()
        {
            rulesteps = this.txtRuleSteps.Text.Split(System.Convert.ToChar(","));
            int nCurrentStep = getCurrentStep();
            // Uses currentRuleStep directly, which getCurrentStep has just synced with the hidden
            // box.
            string arrRuleSteps = this.txtRuleSteps.Text.Split(System.Convert.ToChar(","))[currentRuleStep];
            if (arrRuleSteps.Equals("RuleFinish_UC"))
            {
                _rule.Enabled = true; //if finished - enable rule
            }
            if (currentRuleStep < rulesteps.Length)
            {
                string currentStep = rulesteps[nCurrentStep];
                loadUserControl(currentStep, true);

            }
            if ((currentRuleStep < (rulesteps.Length - 1)) || (currentRuleStep == 0))
            {
                this.btnFinish.Visible = false;
                this.btnNext.Visible = true;
                this.btnPrevious.Visible = true;
                if (currentRuleStep == 0)
                {
                    this.btnPrevious.Visible = false;
                }
            }
            else
            {
                this.btnPrevious.Visible = true;
                this.btnFinish.Visible = true;
                this.btnNext.Visible = false;
            }
        }

        /// <summary>
        /// Saves the visible control into _rule and persists the rule once it has a name. The item
        /// index is taken from the current step entry as in loadUserControl, including 0 when the
        /// text after ";" is not a number.
        /// </summary>
        private void storeCurrentData()
        {
            if (ucCurrentConditionUserControl != null)
            {
                rulesteps = this.txtRuleSteps.Text.Split(System.Convert.ToChar(","));
                int nCurrentStep = getCurrentStep();
                string currentStep = rulesteps[nCurrentStep];
                int nItemIndex = -1;

                if (currentStep.Contains(";"))
                {
                    string[] stringSeparators = new string[] { ";" };
                    string[] arrConditionSteps = currentStep.Split(stringSeparators, StringSplitOptions.None);
                    if (arrConditionSteps.Length > 0)
                    {
                        int.TryParse(arrConditionSteps[1], out nItemIndex);
                    }
                }

                if (ucCurrentConditionUserControl is IRuleConditionUserControl)
                {
                    IRuleConditionUserControl currentConditionControl = (IRuleConditionUserControl)ucCurrentConditionUserControl;
                    RuleCondition condition = null;                    
                    // With an index of -1 this test holds whenever Conditions is not null, and a
                    // null condition is passed by ref to the control.
                    if (_rule.Conditions != null && _rule.Conditions.Count > nItemIndex)
                    {
                        if (nItemIndex >= 0)
                        {
                            condition = _rule.Conditions[nItemIndex];
                        }
                        currentConditionControl.SaveRuleData(this.Map, ref _rule, ref condition);
                    }
                }
                else if (ucCurrentConditionUserControl is IRuleUserControl)
                {
                    ((IRuleUserControl)ucCurrentConditionUserControl).SaveRuleData(this.Map, ref _rule);
                    // The main step can change the rule's name, conditions and actions, so the
                    // label and the whole step list are rebuilt from the saved rule.
                    if (_rule != null && !String.IsNullOrEmpty(_rule.Name))
                    {
                        this.lblRuleName.Text = _rule.Name;
                        buildRuleSteps();
                    }
                }
                else if (ucCurrentConditionUserControl is IRuleActionUserControl)
                {
                    IRuleActionUserControl CurrentActionControl = (IRuleActionUserControl)ucCurrentConditionUserControl;
                    RuleAction actionValue = null;
                    if (_rule.Actions != null && _rule.Actions.Count > nItemIndex)
                    {
                        if (nItemIndex >= 0)
                        {
                            actionValue = _rule.Actions[nItemIndex];
                        }
                        CurrentActionControl.SaveRuleData(this.Map, ref _rule, ref actionValue);
                    }
                }
                // Writing RuleID to txtRuleId lets initialRuleWizard find this rule on the next
                // postback, when no RuleID is in the query string, instead of adding another one.
                if (_rule != null && !string.IsNullOrEmpty(_rule.Name))
                {
                    _rule.Update();
                    if (_rule != null)
                    {
                        this.txtRuleId.Text = _rule.RuleID.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Example: a rule with two conditions and one action, each with a provider control name,
        /// gives five entries: RuleMain_UC, the first condition's control with ";0", the second
        /// with ";1", the action's control with ";0", and RuleFinish_UC. Conditions and actions
        /// each count from 0 in their own collection. Providers are found by the runtime type of
        /// the inner Condition or Action. Entries with no provider or control name are skipped, but
        /// later entries keep their collection index. With a null _rule the list is just
        /// RuleMain_UC,RuleFinish_UC.
        /// </summary>
        private void buildRuleSteps()
        {
            this.txtRuleSteps.Text = "RuleMain_UC";
            if (_rule != null)
            {
                for (int i = 0; i < _rule.Conditions.Count; i++)
                {
                    RuleCondition condition = _rule.Conditions[i];
                    if (condition != null)
                    {
                        Lorvevex.Replicator.Rules.RuleProvider RuleProvider = this.Map.PublishServer.RuleProviders.GetRuleProviderByType(condition.Condition.GetType());
                        if (RuleProvider != null && !string.IsNullOrEmpty(RuleProvider.UserControlName))
                        {
                            this.txtRuleSteps.Text = this.txtRuleSteps.Text + "," + RuleProvider.UserControlName + ";" + i.ToString();
                        }
                    }
                }

                for (int i = 0; i < _rule.Actions.Count; i++)
                {
                    RuleAction action = _rule.Actions[i];
                    if (action != null)
                    {
                        Lorvevex.Replicator.Rules.RuleProvider RuleProvider = this.Map.PublishServer.RuleProviders.GetRuleProviderByType(action.Action.GetType());
                        if (RuleProvider != null && !string.IsNullOrEmpty(RuleProvider.UserControlName))
                        {
                            this.txtRuleSteps.Text = this.txtRuleSteps.Text + "," + RuleProvider.UserControlName + ";" + i.ToString();
                        }
                    }
                }
            }
            this.txtRuleSteps.Text = this.txtRuleSteps.Text + ",RuleFinish_UC";
        }


        /// <summary>
        /// Takes the rule id from the RuleID query value or, failing that, from txtRuleId as set by
        /// storeCurrentData. A new rule is added only when both are absent. Telemetry reports the
        /// rule's scope and mode. The current step's control is then shown, and filled only when
        /// loadControlData is true.
        /// </summary>
        private void initialRuleWizard(bool loadControlData)
        {
            string strRuleID = this.Request["RuleID"];
            if (string.IsNullOrEmpty(strRuleID))
            {
                if (!string.IsNullOrEmpty(this.txtRuleId.Text))
                    strRuleID = this.txtRuleId.Text;
            }
            if (strRuleID != null)
            {
                _rule = Map.Rules.GetRuleByID(new Guid(strRuleID));
                Brabefen.Diagnostics.ReplicatorTelemetry.Configuration_RuleAdded(_rule.Scope.ToString(), _rule.Mode.ToString());
            }
            else
            {
                // create a new rule
                _rule = Map.Rules.Add();
                Brabefen.Diagnostics.ReplicatorTelemetry.Configuration_RuleUpdated(_rule.Scope.ToString(), _rule.Mode.ToString());
                
            }

            string strCurrentRuleStep = string.Empty;
            if (!string.IsNullOrEmpty(this.txtRuleSteps.Text))
            {
                rulesteps = this.txtRuleSteps.Text.Split(System.Convert.ToChar(","));
                strCurrentRuleStep = rulesteps[getCurrentStep()];
            }
            if (!string.IsNullOrEmpty(strCurrentRuleStep))
            {
                loadUserControl(strCurrentRuleStep, loadControlData);
            }
            if (_rule != null)
            {
                this.lblRuleName.Text = _rule.Name;
            }

        }

        /// <summary>
        /// Marks the wizard as restarted in view state, which keeps Edit hidden on the finish step
        /// and stops Page_Load from jumping back to it, then goes to step 0.
        /// </summary>
        protected void btnEdit_Click(object sender, EventArgs e)
        {
            this.ViewState["RestartWizard"] = "true";
            this.txtCurrentRuleStep.Text = "0";
            gotoRuleStep();
        }

        #endregion
        
        #region Page events
        /// <summary>
        /// When the selector has an item, switches the publish server and rebuilds the rule and
        /// current step, with data loaded into the control.
        /// </summary>
        public override void OnContextChange(object sender, EventArgs e)
        {
            if (this.Selector.CurrentItem != null)
            {
                SetPublishServer(this.Selector.CurrentItem);

                initialRuleWizard(true);
            }
        }

        public ModRuleWizard()
        {
        }

        protected override void Page_Load(object sender, EventArgs e)
        {
            // ScriptTimeout is in seconds, so these requests may run for up to ten minutes.
            this.Server.ScriptTimeout = 600;
            if (!IsPostBack)
            {
                this.DataBind();
            }
            base.Page_Load(sender, e);
            bool restartWizard = false;
            try
            {
                restartWizard = bool.Parse(this.ViewState["RestartWizard"].ToString());
            }
            catch { }

            // Opening an existing rule without a restart rebuilds the step list and sets the
            // position to its last entry, the finish summary, with only the Finish button shown.
            // buildRuleSteps replaces the RuleFinish_UC value set just before it.
            if (!string.IsNullOrEmpty(this.Request["RuleID"]) && restartWizard == false)
            {
                this.txtRuleSteps.Text = "RuleFinish_UC";
                this.btnPrevious.Visible = false;
                this.btnFinish.Visible = true;
                this.btnNext.Visible = false;
                buildRuleSteps();
                string[] stringSeparators = new string[] { "," };
                string[] arrRuleStepsOut = this.txtRuleSteps.Text.Split(stringSeparators, StringSplitOptions.None);
                if (arrRuleStepsOut.Length > 0)
                {
                    this.txtCurrentRuleStep.Text = (arrRuleStepsOut.Length - 1).ToString();
                    this.btnPrevious.Visible = false;
                    this.btnFinish.Visible = true;
                    this.btnNext.Visible = false;
                }
                else
                    this.txtCurrentRuleStep.Text = "0";
            }

            if (this.Selector.CurrentItem != null)
            {
                // Restores the rule and the current step's control without calling LoadRuleData;
                // the click handlers then read that control through storeCurrentData.
                initialRuleWizard(false);
            }
        }
        #endregion


    }
}
