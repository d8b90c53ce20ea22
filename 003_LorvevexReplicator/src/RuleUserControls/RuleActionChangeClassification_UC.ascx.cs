/*
 * Edits a change-classification rule action: its name and a target classification chosen from the
 * publish server's classifications. On the first request Page_Load sets the localized labels.
 * LoadRuleData fills the drop-down and selects the action's current classification. SaveRuleData
 * writes the name and the selected classification ID back into the action.
 */
using System;

using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator.RuleUserControls
{
    public class RuleActionChangeClassification_UC : ReplicatorUserControl, IRuleActionUserControl
    {
        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleActionSettings;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlActionName;
        protected TextBox txtName;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlActionType;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlRuleActionClassifications;
        protected DropDownList lbClassifications;

        /// <summary>
        /// Labels are set and data bound only on the first request, not on postbacks.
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
            InputFormSectionRuleActionSettings.Title = GetString("RULE_ACTION_CHANGE_CLASSIFICATION_TITLE");
            InputFormSectionRuleActionSettings.Description = GetString("CFGRULE_ACTCHANGECLASS_DESC");
            InputFormControlActionName.LabelText = GetString("RULE_ACTION_NAME");
            InputFormControlRuleActionClassifications.LabelText = GetString("RULE_CLASSIFICATION");
        }

        #region IRuleActionUserControl Members

        public void LoadRuleData(ReplicationMap Map, Rule Rule, Rules.Actions.RuleAction Action)
        {
            if (Action != null)
            {
                txtName.Text = Action.Name;
                // The action-type label shows the localized name of the action's class, or the
                // type's short name when no text is found.
                InputFormControlActionType.LabelText = GetString("ACTION_TYPE", GetRuleActionText(Action.ActionType.Name, Action.ActionType.FullName));
                if (Action.Action is Rules.Actions.RuleActionChangeClassification)
                {
                    // The list is filled only while empty, so items are not added twice when
                    // LoadRuleData runs again on the same control.
                    if (lbClassifications.Items.Count == 0)
                    {
                        foreach (Lorvevex.Replicator.Classification cls in Map.PublishServer.Classifications)
                        {
                            lbClassifications.Items.Add(new ListItem(cls.Name, cls.Id.ToString()));
                        }
                    }
                    Rules.Actions.RuleActionChangeClassification ruleActionChangeClassification = (Rules.Actions.RuleActionChangeClassification)Action.Action;
                    // A ClassificationId of -1 selects the publish server's default
                    // classification; any other value is looked up and its own Id is selected.
                    if (ruleActionChangeClassification.ClassificationId != -1)
                    {
                        lbClassifications.SelectedValue = Map.PublishServer.Classifications[ruleActionChangeClassification.ClassificationId].Id.ToString();
                    }
                    else
                    {
                        lbClassifications.SelectedValue = Map.PublishServer.Classifications.DefaultClassification.Id.ToString();
                    }
                }
            }
        }

        public void SaveRuleData(ReplicationMap Map, ref Rule Rule, ref Rules.Actions.RuleAction Action)
        {
            if (Action != null)
            {
                Action.Name = txtName.Text;

                // The selected value is the classification Id as a string, so saving with the
                // default preselected stores the default's real Id rather than -1. An empty list
                // gives an empty SelectedValue, which Convert.ToInt32 rejects with a
                // FormatException.
                if (Action.Action is Rules.Actions.RuleActionChangeClassification)
                {
                    ((Rules.Actions.RuleActionChangeClassification)Action.Action).ClassificationId = Convert.ToInt32(lbClassifications.SelectedValue);
                }
            }
        }

        #endregion

    }
}
