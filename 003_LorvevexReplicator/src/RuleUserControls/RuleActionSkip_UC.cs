using Microsoft.SharePoint.WebControls;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.Rules.Actions;

namespace Lorvevex.Replicator.RuleUserControls
{
    /// <summary>
    /// Editor for a RuleActionSkipEvent action. Only the action name can be edited.
    /// </summary>
    public class RuleActionSkip_UC : ReplicatorUserControl, IRuleActionUserControl
    {
        protected InputFormSection InputFormSectionRuleActionSettings;
        protected InputFormControl InputFormControlActionName;
        protected System.Web.UI.WebControls.TextBox txtName;
        protected InputFormControl InputFormControlActionType;
        protected System.Web.UI.WebControls.Label lblDesc;

        #region Properties
        #endregion

        protected override void Page_Load(object sender, System.EventArgs e)
        {
            // Labels are set only on the first request; postbacks keep them through view state.
            if (!IsPostBack)
            {
                configureResources();
                this.DataBind();
            }
        }

        protected override void OnInit(System.EventArgs e)
        {
            // Load must be hooked before base.OnInit so Page_Load runs for this control.
            this.InitializeComponent();
            base.OnInit(e);
        }

        #region Configure Resources      
        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
        }

        protected void configureResources()
        {
            InputFormSectionRuleActionSettings.Title = GetString("RULE_ACTION_SKIP_TITLE");
            InputFormSectionRuleActionSettings.Description = GetString("CFGRULE_ACTSKIPRULE_DESC");
            lblDesc.Text = GetString("CFGRULE_ACTSKIPRULE_LBLDESC");
            InputFormControlActionName.LabelText = GetString("RULE_ACTION_NAME");
        }
        #endregion

        /// <summary>
        /// The rule data needs to be set in the UI Editor for the
        /// Rule.  Note that if the user has not specified any data, we need
        /// to set the default data to the Rule.
        /// </summary>
        public void LoadRuleData(ReplicationMap Map, Rule Rule, RuleAction Action)
        {
            //Make sure to set the HIDDEN field values
            if (Action != null)
            {
                // A null Action leaves the form unchanged.
                txtName.Text = Action.Name;
                InputFormControlActionType.LabelText = GetString("ACTION_TYPE", GetRuleActionText(Action.ActionType.Name, Action.ActionType.FullName));

                if (Action.Action is RuleActionSkipEvent)
                {
                    RuleActionSkipEvent cnfgAction = (RuleActionSkipEvent)Action.Action;
                }
            }
        }

        /// <summary>
        /// The new rule data has been set in the UI and needs to be
        /// Saved into the Rule object. Place your custom Rule Action
        /// save code into this function.
        /// </summary>
        public void SaveRuleData(ReplicationMap Map, ref Rule Rule, ref RuleAction Action)
        {
            //Make sure to set the HIDDEN field values
            if (Action != null)
            {
                // Only the name is written back. A null Action is ignored.
                Action.Name = this.txtName.Text;

                if (Action.Action is RuleActionSkipEvent)
                {
                    RuleActionSkipEvent cnfgAction = (RuleActionSkipEvent)Action.Action;
                }
            }
        }
    }
}
