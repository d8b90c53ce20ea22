/*
 * Edits a RuleActionDeleteRemote rule action, whose only editable setting here is its name.
 * Page_Load sets the localized title, description and label on the first request. LoadRuleData
 * shows the name and action type, and SaveRuleData writes the name back.
 */
using System;

using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator.RuleUserControls
{
    public class RuleActionDeleteRemote_UC : ReplicatorUserControl, IRuleActionUserControl
    {
        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleActionSettings;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlActionName;
        protected TextBox txtName;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlActionType;
        protected Label lblDesc;

        /// <summary>
        /// Labels and description text are set only on the first request.
        /// </summary>
        protected override void Page_Load(object sender, System.EventArgs e)
        {
            if (!IsPostBack)
            {
                configureResources();
                DataBind();
            }
        }

        #region Web Form Designer generated code
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }
        
        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);

        }
        #endregion

        protected void configureResources()
        {
            InputFormSectionRuleActionSettings.Title = GetString("RULE_ACTION_SKIP_AND_DELETE_TITLE");
            InputFormSectionRuleActionSettings.Description = GetString("CFGRULE_ACTSKIPNDELRULE_DESC");
            lblDesc.Text = GetString("CFGRULE_ACTSKIPNDELRULE_LBLDESC");
            InputFormControlActionName.LabelText = GetString("RULE_ACTION_NAME");
        }

        #region IRuleActionUserControl Members

        /// <summary>
        /// A null Action leaves the form untouched. Otherwise the name box and action-type label
        /// are filled; the cast below only confirms the action's type and reads no setting.
        /// </summary>
        public void LoadRuleData(ReplicationMap Map, Rule Rule, Rules.Actions.RuleAction Action)
        {
            if (Action != null)
            {
                txtName.Text = Action.Name;
                InputFormControlActionType.LabelText = GetString("ACTION_TYPE", GetRuleActionText(Action.ActionType.Name, Action.ActionType.FullName));
                if (Action.Action is Rules.Actions.RuleActionDeleteRemote)
                {
                    Rules.Actions.RuleActionDeleteRemote ruleActionDelete = (Rules.Actions.RuleActionDeleteRemote)Action.Action;
                }
            }
        }

        /// <summary>
        /// Writes back only the name; a null Action is ignored.
        /// </summary>
        public void SaveRuleData(ReplicationMap Map, ref Rule Rule, ref Rules.Actions.RuleAction Action)
        {
            if (Action != null)
            {
                Action.Name = txtName.Text;

                if (Action.Action is Rules.Actions.RuleActionDeleteRemote)
                {
                    Rules.Actions.RuleActionDeleteRemote ruleActionDelete = (Rules.Actions.RuleActionDeleteRemote)Action.Action;
                }
            }
        }

        #endregion

    }
}
