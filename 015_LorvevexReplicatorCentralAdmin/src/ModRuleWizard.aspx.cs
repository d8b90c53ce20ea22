/*
 * Walks the user through creating or editing one replication rule as a series of step controls in
 * a placeholder, shown one at a time. The step list lives in txtRuleSteps as comma-separated
 * entries, from "RuleMain_UC" to "RuleFinish_UC", with "Name;index" entries between them.
 * txtCurrentRuleStep holds the current index and txtRuleId the saved rule's id, so this state
 * survives postbacks. Page_Load (and OnContextChange) call initialRuleWizard, which loads or adds
 * the rule and shows the current step's control through loadUserControl; this runs before button
 * events, whose storeCurrentData saves from that control. Next and Previous save the shown step,
 * move the index and call gotoRuleStep, which loads the new step's data and sets the buttons.
 * Finish saves the rule and the map, then redirects to the rule list, and Cancel deletes a new
 * rule before redirecting the same way.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Brabefen.Utilities;
using Lorvevex.Replicator.WebUICommon;
using Brabefen.Replicator;
using Lorvevex.Replicator.RuleUserControls;
using Lorvevex.Replicator.Rules.Conditions;
using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.Rules.Actions;

namespace Lorvevex.Replicator.CentralAdmin
{
    public class ModRuleWizard : MapPage
    {

        /// <summary>
        /// Set on every request from the RuleID query value. It decides whether Cancel deletes
        /// the rule.
        /// </summary>
        private bool isNewRule = true;

        /// <summary>
        /// The step control shown in this request, chosen by loadUserControl; storeCurrentData
        /// reads the user's input back from it, so it has to be set earlier in the same request.
        /// </summary>
        protected System.Web.UI.UserControl ucCurrentConditionUserControl;
        private string[] rulesteps;  // holds the selected values of the wizard to be traced through.
        private int currentRuleStep; // holds the position in rule array of current step.

        /// <summary>
        /// The rule being edited, fetched by id or newly added by initialRuleWizard; it is passed
        /// by ref to the step controls' SaveRuleData, so a control can replace it.
        /// </summary>
        private Rule _rule;

        // Server Controls
        protected Microsoft.SharePoint.WebControls.ToolBar ToolBar;
        protected System.Web.UI.WebControls.Literal lblRuleName;
        protected System.Web.UI.WebControls.PlaceHolder RulePlaceHolder;
        //rules user controls (to be added to placeholder control)
        protected System.Web.UI.UserControl ucRuleMain;
        protected System.Web.UI.UserControl ucRuleConditionList;
        protected System.Web.UI.UserControl ucRuleConditionFolderMatch;
        protected System.Web.UI.UserControl ucRuleConditionListItemFileSize;
        protected System.Web.UI.UserControl ucRuleConditionListItemFileExtension;
        protected System.Web.UI.UserControl ucRuleConditionContentType;
        protected System.Web.UI.UserControl ucRuleConditionListItemMetadata;
        protected System.Web.UI.UserControl ucRuleActionOverrideDestination;
        protected System.Web.UI.UserControl ucRuleActionOverrideDestinationByConfig;
        protected System.Web.UI.UserControl ucRuleActionChangeClassification;
        protected System.Web.UI.UserControl ucRuleActionSkip;
        protected System.Web.UI.UserControl ucRuleActionStopRuleProcessing;
        protected System.Web.UI.UserControl ucRuleActionDeleteRemote;
        protected System.Web.UI.UserControl ucRuleFinish;
        protected System.Web.UI.WebControls.Button btnEdit;
        protected System.Web.UI.WebControls.Button btnPrevious;
        protected System.Web.UI.WebControls.Button btnNext;
        protected System.Web.UI.WebControls.Button btnFinish;
        protected System.Web.UI.WebControls.Button btnCancel;

        /// <summary>
        /// These three text boxes carry wizard state between postbacks: the comma-separated step
        /// list, the current step index and the rule id once the rule has been saved.
        /// </summary>
        protected System.Web.UI.WebControls.TextBox txtRuleSteps;
        protected System.Web.UI.WebControls.TextBox txtCurrentRuleStep;
        protected System.Web.UI.WebControls.TextBox txtRuleId;

        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            this.btnPrevious.Click += new System.EventHandler(this.btnPrevious_Click);
            this.btnFinish.Click += new System.EventHandler(this.btnFinish_Click);
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
        }

        /// <summary>
        /// Hide all user controls inside the placeholder control as a 
        /// first step in showing the next/previous one (displayed in loadCurrentUserControl)
        /// </summary>
        /// 
        private void hideAllURuleserControls()
        {
            if (this.RulePlaceHolder != null)
            {
                // Every child of the placeholder is hidden so that only the control picked
                // afterwards by loadUserControl ends up visible.
                foreach (System.Web.UI.Control c in this.RulePlaceHolder.Controls)
                    c.Visible = false;
            }
        }

        /// <summary>
        /// Reads the user control information and shows the correct control
        /// for the current view.
        /// </summary>
        /// <param name="controlPath">contents of txtRuleSteps control, a list of userControls delimited by ","</param>
        /// <param name="loadRuleData">whether to load user data into the control (false when control is first made visible)</param>
        private void loadUserControl(string controlPath, bool loadRuleData)
        {
            // An empty path leaves every control and button as it was.
            if (!string.IsNullOrEmpty(controlPath))
            {
                hideAllURuleserControls();

                // An empty trim-character array makes TrimStart and TrimEnd strip white space, so
                // an entry such as " RuleFinish_UC" still matches its case.
                controlPath = controlPath.TrimStart(new char[] { });
                controlPath = controlPath.TrimEnd(new char[] { });

                string ucName = controlPath;
                int conditionPosition = -1;

                // Entries built by buildRuleSteps carry a condition or action index after a
                // semicolon: "RuleActionSkip_UC;1" gives ucName "RuleActionSkip_UC" and position
                // 1, while "RuleMain_UC" keeps position -1.
                if (controlPath.Contains(";"))
                {
                    string[] s = controlPath.Split(";".ToCharArray());

                    if (s.Length > 0)
                    {
                        ucName = s[0];
                        // A non-numeric index makes TryParse yield 0, so the first condition or
                        // action is used.
                        int.TryParse(s[1], out conditionPosition);
                    }
                }

                // Edit is hidden for every step and shown again only on the finish step of an
                // existing rule.
                this.btnEdit.Visible = false;
                // A name matching no case leaves the control chosen earlier in place.
                switch (ucName)
                {
                    case "RuleMain_UC":
                        ucCurrentConditionUserControl = ucRuleMain;
                        // Showing the main step enables a new rule.
                        if (isNewRule)
                            _rule.Enabled = true;
                        break;
                        //Conditions
                    case "RuleConditionContentType_UC":
                        ucCurrentConditionUserControl = ucRuleConditionContentType;
                        break;
                    case "RuleConditionFolderMatch_UC":
                        ucCurrentConditionUserControl = ucRuleConditionFolderMatch;
                        break;
                    case "RuleConditionListItemFileSize_UC":
                        ucCurrentConditionUserControl = ucRuleConditionListItemFileSize;
                        break;
                    case "RuleConditionListItemFileExtension_UC":
                        ucCurrentConditionUserControl = ucRuleConditionListItemFileExtension;
                        break;
                    case "RuleConditionList_UC":
                        ucCurrentConditionUserControl = ucRuleConditionList;
                        break;
                    case "RuleConditionListItemMetadata_UC":
                        ucCurrentConditionUserControl = ucRuleConditionListItemMetadata;
                        break;
                        //Actions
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
                        // For a rule opened by RuleID the finish step serves as a summary: Finish
                        // reads OK and Edit is offered unless Edit has already restarted the
                        // wizard.
                        if (this.Request["RuleID"] != null)
                        {
                            bool restartwizard = false;
                            try
                            {
                                // With no RestartWizard entry in ViewState the ToString call
                                // throws, the empty catch swallows it and restartwizard stays
                                // false.
                                restartwizard = bool.Parse(ViewState["RestartWizard"].ToString());
                            }
                            catch { }
                            this.btnFinish.Text = GetString("OK");
                            if (restartwizard == false)
                            {
                                this.btnEdit.Visible = true;

                            }
                        }

                        break;
                }

                this.ucCurrentConditionUserControl.Visible = true;  // display user control
                if (loadRuleData)
                {
                    // The interfaces are tried in this order, so a control implementing more than
                    // one is treated as the first match; IRuleUserControl gets the whole rule with
                    // no position.
                    if (this.ucCurrentConditionUserControl is IRuleConditionUserControl)
                    {
                        IRuleConditionUserControl c = (IRuleConditionUserControl)this.ucCurrentConditionUserControl;

                        RuleCondition currentCondition = null;
                        // Position -1, an entry without an index, passes a null condition to
                        // LoadRuleData.
                        if (conditionPosition >= 0)
                        {
                            currentCondition = _rule.Conditions[conditionPosition];
                        }
                        c.LoadRuleData(this.Map, _rule, currentCondition);

                    }
                    else if (this.ucCurrentConditionUserControl is IRuleUserControl)
                    {
                        IRuleUserControl c = (IRuleUserControl)this.ucCurrentConditionUserControl;
                        c.LoadRuleData(this.Map, _rule);
                    }
                    else if (this.ucCurrentConditionUserControl is IRuleActionUserControl)
                    {
                        IRuleActionUserControl c = (IRuleActionUserControl)this.ucCurrentConditionUserControl;

                        RuleAction currentAction = null;
                        if (conditionPosition >= 0)
                        {
                            currentAction = _rule.Actions[conditionPosition];
                        }
                        c.LoadRuleData(this.Map, _rule, currentAction);
                    }
                }

            }

        }

        /// <summary>
        /// Returns the current step in the ruleSteps list
        /// or 0 if not found.
        /// </summary>
        /// <returns></returns>
        private int getCurrentStep()
        {
            // The text box is what survives postbacks: when empty it is seeded from the field (0
            // on a fresh request), otherwise the field is set from it, so later increments start
            // from the posted step.
            if (string.IsNullOrEmpty(this.txtCurrentRuleStep.Text))
            {
                this.txtCurrentRuleStep.Text = this.currentRuleStep.ToString();
            }
            else
            {
                this.currentRuleStep = Convert.ToInt32(this.txtCurrentRuleStep.Text);
            }
            return this.currentRuleStep;
        }

        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            // isNewRule comes only from the RuleID query value, so a rule added on this page and
            // already saved by earlier steps (found again through txtRuleId) is still deleted
            // here.
            if (isNewRule)
                _rule.Delete();

            // ContainerId takes placeholder {3}, the map's AnchorRepositoryId; the false argument
            // lets the response continue past the redirect call.
            if (this._webType == WebType.CentralAdmin)
                Response.Redirect(string.Format("ReplicationRules.aspx?FamilyId={0}&ContainerId={3}&SiteId={1}&WebId={2}", this.Map.Family.Id, this.Map.SiteID, this.Map.WebID, this.Map.AnchorRepositoryId), false);
            else
                Response.Redirect(string.Format("ManageRules.aspx?FamilyId={0}&ContainerId={3}&SiteId={1}&WebId={2}", this.Map.Family.Id, this.Map.SiteID, this.Map.WebID, this.Map.AnchorRepositoryId), false);
        }

        protected void btnFinish_Click(object sender, System.EventArgs e)
        {
            // Saves the finish step's input first; the rule and map are saved and the redirect
            // happens only when the rule has a name.
            storeCurrentData();
            if (!string.IsNullOrEmpty(_rule.Name))
            {
                _rule.Update();
                if (this._rule != null)
                {
                    this.txtRuleId.Text = this._rule.RuleID.ToString();
                }
                // If Rule Scope = Local, then update the ReplicationMap object to save the rule changes.
                // Else, update the remote maps via the proxy (only do this if scope is not job.
                if (this._rule.Scope == Rule.RuleScope.Local)
                {
                    this.Map.Update();
                }
                else
                {
                    this.Map.SystemUpdate(false);//System Update- needed for ignore optimization rule
                }
                if (this._webType == WebType.CentralAdmin)
                    Response.Redirect(string.Format("ReplicationRules.aspx?FamilyId={0}&ContainerId={3}&SiteId={1}&WebId={2}", this.Map.Family.Id, this.Map.SiteID, this.Map.WebID, this.Map.AnchorRepositoryId, this.Map.Family.Id), false);
                else
                    Response.Redirect(string.Format("ManageRules.aspx?FamilyId={0}&ContainerId={3}&SiteId={1}&WebId={2}", this.Map.Family.Id, this.Map.SiteID, this.Map.WebID, this.Map.AnchorRepositoryId, this.Map.Family.Id), false);
            }
            // Because the redirects above pass false, execution reaches this point and telemetry
            // still runs; a request without RuleID is reported as an added rule, otherwise as an
            // updated one.
            if (!isNewRule)
            {
                Brabefen.Diagnostics.ReplicatorTelemetry.Configuration_RuleUpdated(this._rule.Scope.ToString(), this._rule.Mode.ToString());
            }
            else
            {
                Brabefen.Diagnostics.ReplicatorTelemetry.Configuration_RuleAdded(this._rule.Scope.ToString(), this._rule.Mode.ToString());
            }


        }

        protected void btnNext_Click(object sender, System.EventArgs e)
        {
            // saves current data before advancing.
            try
            {
                // A ReplicatorException from saving shows its message and redraws the same step,
                // leaving the index unchanged.
                storeCurrentData();
            }
            catch (ReplicatorException ex)
            {
                this.generateAlert(ex.Message);
                gotoRuleStep();
                return;
            }

            // Moving forward needs a named rule with at least one action; otherwise an alert is
            // shown and the step and buttons stay as they were.
            if (!string.IsNullOrEmpty(this._rule.Name))
            {
                if (this._rule.Actions.Count > 0)
                {
                    // currentRuleStep was loaded from txtCurrentRuleStep by getCurrentStep earlier
                    // in this request, so the increment starts from the posted step; writing the
                    // text box back makes gotoRuleStep read the new index.
                    currentRuleStep++;
                    this.txtCurrentRuleStep.Text = currentRuleStep.ToString();
                    gotoRuleStep();
                }
                else
                {
                    this.generateAlert(GetString("CFGRULE_RULE_NO_ACTION_SPECIFIED"));
                    return;
                }

            }
            else
            {
                this.generateAlert(GetString("CFGRULE_RULE_NAME_NOT_SPECIFIED"));
                return;
            }

        }

        protected void btnPrevious_Click(object sender, System.EventArgs e)
        {
            // saves current data before going back.
            try
            {
                // Save errors are ignored here so the user can always step back, even from a step
                // with invalid input.
                storeCurrentData();
            }
            catch (ReplicatorException) { }

            // go back a step
            currentRuleStep--;
            this.txtCurrentRuleStep.Text = currentRuleStep.ToString();
            gotoRuleStep();
        }

        /// <summary>
        /// takes the current step stored in the txtRuleStep content and the
        /// current step's position and tells loadCurrentUserControl what 
        /// step to play, and what position to set the next and previous on
        /// </summary>
        private void gotoRuleStep()
        {
            // populate rulesteps.
            this.rulesteps = this.txtRuleSteps.Text.Split(",".ToCharArray());
            // get the current step.
            int curr = getCurrentStep();

            // When the index is past the end of the list no control is loaded, but the buttons are
            // still set below.
            if (currentRuleStep < rulesteps.Length)
            {
                // load the step control and all data.
                string controlPath = rulesteps[curr];

                // instructs loadCurrentUserControl to load Rule Data into new user control.
                loadUserControl(controlPath, true);
            }

            //set back, next and finish buttons depending on position in step.

            if (currentRuleStep < rulesteps.Length - 1 || currentRuleStep == 0)
            {
                // Reached for any step before the last, or step 0 even when it is the last.
                // Example with four entries (main, one condition, one action, finish): steps 0 to
                // 2 show Next, step 0 hides Previous, and step 3 falls to the else branch.
                this.btnFinish.Visible = false;
                this.btnNext.Visible = true;
                this.btnPrevious.Visible = true;
                if (currentRuleStep == 0) { this.btnPrevious.Visible = false; }
            }
            else
            {
                // Last entry or beyond: Previous and Finish are shown and Next is hidden.
                this.btnPrevious.Visible = true;
                this.btnFinish.Visible = true;
                this.btnNext.Visible = false;
            }
        }

        private void storeCurrentData()
        {
            // The rule is updated before the step's input is read, and again below once the
            // control may have changed it and the rule has a name.
            _rule.Update();
            if (this.ucCurrentConditionUserControl != null)
            {
                string ucName = string.Empty;
                string stepName = string.Empty;
                this.rulesteps = this.txtRuleSteps.Text.Split(",".ToCharArray());

                int curr = getCurrentStep();
                // The entry is parsed the same way as in loadUserControl to find which condition
                // or action the shown control edits.
                string controlPath = rulesteps[curr];

                int conditionPosition = -1;
                if (controlPath.Contains(";"))
                {
                    string[] s = controlPath.Split(";".ToCharArray());

                    if (s.Length > 0)
                    {
                        ucName = s[0];
                        int.TryParse(s[1], out conditionPosition);
                    }
                }


                if (this.ucCurrentConditionUserControl is IRuleConditionUserControl)
                {
                    IRuleConditionUserControl c = (IRuleConditionUserControl)this.ucCurrentConditionUserControl;
                    RuleCondition currentCondition = null;

                    // With position -1 the Count test always passes for a non-null list and
                    // SaveRuleData gets a null condition; a position at or past Count skips the
                    // save.
                    if ((this._rule.Conditions != null) && (this._rule.Conditions.Count > conditionPosition))
                    {
                        if (conditionPosition >= 0)
                        {
                            currentCondition = _rule.Conditions[conditionPosition];
                        }
                        // The ref arguments let the control replace both the rule and the
                        // condition object.
                        c.SaveRuleData(this.Map, ref this._rule, ref currentCondition);
                    }
                }
                else if (this.ucCurrentConditionUserControl is IRuleUserControl)
                {
                    IRuleUserControl c = (IRuleUserControl)this.ucCurrentConditionUserControl;
                    c.SaveRuleData(this.Map, ref this._rule);
                    if (this._rule != null && !string.IsNullOrEmpty(this._rule.Name))
                    {
                        lblRuleName.Text = this._rule.Name;
                        // The step list is rebuilt from the rule just saved, so the steps after
                        // the main one follow its current conditions and actions.
                        this.buildRuleSteps();
                    }
                }
                else if (this.ucCurrentConditionUserControl is IRuleActionUserControl)
                {
                    IRuleActionUserControl c = (IRuleActionUserControl)this.ucCurrentConditionUserControl;
                    RuleAction currentAction = null;

                    if ((this._rule.Actions != null) && (this._rule.Actions.Count > conditionPosition))
                    {
                        if (conditionPosition >= 0)
                        {
                            currentAction = _rule.Actions[conditionPosition];
                        }
                        c.SaveRuleData(this.Map, ref this._rule, ref currentAction);
                    }
                }

                if (this._rule != null && !string.IsNullOrEmpty(this._rule.Name))
                {
                    _rule.Update();
                    if (this._rule != null)
                    {
                        // Recording the id lets initialRuleWizard find this rule again on later
                        // postbacks when the request has no RuleID.
                        this.txtRuleId.Text = this._rule.RuleID.ToString();
                    }
                }

            }
        }

        /// <summary>
        /// Adds type of each condition/action to the textbox
        /// in order to determine which user controls have to be
        /// created.
        /// </summary>
        private void buildRuleSteps()
        {
            // Example: a rule with conditions using controls C1 and C2 and one action using A1
            // gives "RuleMain_UC,C1;0,C2;1,A1;0,RuleFinish_UC". With a null rule the list is only
            // the main and finish steps.
            this.txtRuleSteps.Text = "RuleMain_UC";

            if (this._rule != null)
            {
                for (int i = 0; i < this._rule.Conditions.Count; i++)
                {
                    RuleCondition _ruleCondition = this._rule.Conditions[i];
                    
                    if (_ruleCondition != null)
                    {
                        // The provider is found from the runtime type of the wrapped condition
                        // object; entries with no provider or no control name are left out, but i
                        // still counts them, so indexes can skip numbers.
                        var ruleCondition = this.Map.PublishServer.RuleProviders.GetRuleProviderByType(_ruleCondition.Condition.GetType());
                        if (ruleCondition != null && !string.IsNullOrEmpty(ruleCondition.UserControlName))
                        {
                            this.txtRuleSteps.Text += "," + ruleCondition.UserControlName + ";" + i;
                        }
                    }
                }
                for (int i = 0; i < this._rule.Actions.Count; i++)
                {
                    RuleAction _ruleAction = this._rule.Actions[i];
                    if (_ruleAction != null)
                    {
                        var ruleAction = this.Map.PublishServer.RuleProviders.GetRuleProviderByType(_ruleAction.Action.GetType());
                        if (ruleAction != null && !string.IsNullOrEmpty(ruleAction.UserControlName))
                        {
                            // Action indexes count from 0 apart from condition indexes; loading
                            // and saving tell them apart by the control's interface, not by the
                            // number.
                            this.txtRuleSteps.Text += "," + ruleAction.UserControlName + ";" + i;
                        }
                    }
                }
            }

            this.txtRuleSteps.Text += ",RuleFinish_UC";  
        }

        /// <summary>
        /// Load Rule data.
        /// If rule does not exist, create new rule.
        /// </summary>
        /// <param name="loadControlData">Whether to also load user control data.</param>
        private void initialRuleWizard(bool loadControlData)
        {
            // A RuleID in the request wins; otherwise the id stored by an earlier save is used, so
            // a rule added on this page is found again rather than added anew.
            string rid = this.Request["RuleID"];

            if (string.IsNullOrEmpty(rid) && !string.IsNullOrEmpty(this.txtRuleId.Text))
                rid = this.txtRuleId.Text;

            if (rid != null)
            {
                this._rule = this.Map.Rules.GetRuleByID(new Guid(rid));
            }
            else
            {
                // With no id from either source, a new rule is added to the map's rule collection.
                this._rule = this.Map.Rules.Add();
            }

            string controlPath = string.Empty;
            // Until a step list exists, no step control is shown.
            if (!string.IsNullOrEmpty(this.txtRuleSteps.Text))
            {
                this.rulesteps = this.txtRuleSteps.Text.Split(",".ToCharArray());
                // get the current step.
                int curr = getCurrentStep();

                controlPath = rulesteps[curr];
            }

            if (!string.IsNullOrEmpty(controlPath))
            {
                loadUserControl(controlPath, loadControlData);
            }

            if (this._rule != null)
            {
                lblRuleName.Text = this._rule.Name;
            }
        }

        protected void btnEdit_Click(object sender, System.EventArgs e)
        {
            // RestartWizard stops Page_Load from jumping back to the finish step on later
            // postbacks and keeps Edit hidden; writing "0" makes getCurrentStep return the main
            // step.
            ViewState.Add("RestartWizard", "true");
            this.txtCurrentRuleStep.Text = "0";
            gotoRuleStep();
        }

        public override void OnContextChange(object sender, EventArgs e)
        {
            // Only when the selector has a current item are the publish server set and the wizard
            // loaded, here with control data.
            if (this.Selector.CurrentItem != null)
            {
                base.SetPublishServer(this.Selector.CurrentItem);
                initialRuleWizard(true);
            }
        }

        protected override void Page_Load(object sender, EventArgs e)
        {
            // Lets each request run up to 600 seconds before ASP.NET aborts it.
            Server.ScriptTimeout = 600;
            if (!IsPostBack)
            {
                DataBind();

                if (string.IsNullOrEmpty(Request["RuleID"]))
                {
                    isNewRule = true;
                }
                else
                {
                    isNewRule = false;
                }

            }//end of master if IsPostBack
            isNewRule = string.IsNullOrEmpty(Request["RuleID"]);



            base.Page_Load(sender, e);

            string rid = this.Request["RuleID"];
            bool restartWizard = false;
            try
            {
                restartWizard = bool.Parse(ViewState["RestartWizard"].ToString());
            }
            catch { }

            // For an existing rule opened by RuleID, every request not restarted with Edit opens
            // on the finish step, which acts as a summary.
            if (!string.IsNullOrEmpty(rid) && restartWizard == false)
            {
                this.txtRuleSteps.Text = "RuleFinish_UC";  
                this.btnPrevious.Visible = false;
                this.btnFinish.Visible = true;
                this.btnNext.Visible = false;

                // buildRuleSteps replaces the whole step list, so the index written below points
                // at its last entry, RuleFinish_UC; five entries give step 4.
                buildRuleSteps();
                string[] tmpSteps = this.txtRuleSteps.Text.Split(",".ToCharArray());

                if (tmpSteps.Length > 0)
                {
                    this.txtCurrentRuleStep.Text = (tmpSteps.Length - 1).ToString();
                    this.btnPrevious.Visible = false;
                    this.btnFinish.Visible = true;
                    this.btnNext.Visible = false;
                }
                else
                {
                    this.txtCurrentRuleStep.Text = "0";
                }
            }

            // false shows the current step's control without calling LoadRuleData; gotoRuleStep
            // loads data when the step changes, and OnContextChange does when the selection
            // changes.
            if (this.Selector.CurrentItem != null)
            {
                initialRuleWizard(false);
            }
        }
    }
}
