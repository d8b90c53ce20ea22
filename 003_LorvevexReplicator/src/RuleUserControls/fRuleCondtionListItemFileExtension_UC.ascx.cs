using System;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Rules;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Lorvevex.Replicator.Rules.Conditions;

namespace Lorvevex.Replicator.RuleUserControls
{
    /// <summary>
    /// 	Mapping self service UI for LIST ITEM FILE EXTENSION conditions
    /// </summary>
    public class RuleConditionListItemFileExtension_UC : ReplicatorUserControl, IRuleConditionUserControl
    {
        #region Web Controls

        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleConditionSettings;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionName;
        protected System.Web.UI.WebControls.TextBox txtName;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionType;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlMatchExtensionsInList;
        protected System.Web.UI.WebControls.CheckBox cbMatchList;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlIncludeNoExtension;
        protected System.Web.UI.WebControls.CheckBox cbIncludeNoExtension;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlExtensions;
        protected System.Web.UI.WebControls.TextBox txtExtensions;

        #endregion // Web Controls


        /// <summary>
        /// This panel has no operator dropdown, so the first request only needs its resources and
        /// data binding.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                configureResources();

                this.DataBind();
            }
        }

        #region Web Form Designer generated code

        protected override void OnInit(EventArgs e)
        {
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
        }
        #endregion

        #region Condition Functions

        /// <summary>
        /// This method sets all of the labels to the correct language using the
        /// ResourceText class.
        /// </summary>
        protected void configureResources()
        {
            InputFormSectionRuleConditionSettings.Title = GetString("RULE_CONDITION_LIST_ITEM_FILE_EXTENSION_TITLE");
            InputFormSectionRuleConditionSettings.Description = GetString("RULE_CONDITION_LIST_ITEM_FILE_EXTENSION_DESCRIPTION");
            InputFormControlConditionName.LabelText = GetString("RULE_CONDITION_NAME");
            InputFormControlMatchExtensionsInList.LabelText = GetString("RULE_CONDITION_LIST_ITEM_MATCH_FILE_EXTENSION_LIST_SECDESC");
            InputFormControlIncludeNoExtension.LabelText = GetString("RULE_CONDITION_LIST_ITEM_INCLUDE_NO_ENTENSION_SECDESC");
            InputFormControlExtensions.LabelText = GetString("RULE_CONDITION_LIST_ITEM_FILE_EXTENSIONS_LIST_SECDESC");
        }

        /// <summary>
        /// This method loads the data from a RuleCondition object into
        /// from within the user control.
        /// </summary>
        /// <param name="Condition">
        /// a RuleCondition object that has been destructed into its constituents, as appropriate.
        /// </param>
        public void LoadRuleData(ReplicationMap Map, Rule Rule, Rules.Conditions.RuleCondition Condition)
        {
            // A null condition leaves the fields at their defaults.
            if (Condition != null)
            {
                this.txtName.Text = Condition.Name;
                this.InputFormControlConditionType.LabelText = GetString("CONDITION_TYPE",
                    GetRuleActionText(Condition.ConditionType.Name, Condition.ConditionType.FullName));

                // Only the name and type label are filled for other condition kinds.
                if (Condition.Condition is RuleConditionListItemFileExtension)
                {
                    RuleConditionListItemFileExtension typedCondition = (RuleConditionListItemFileExtension)Condition.Condition;

                    // The extensions are shown as one raw string. Splitting it into separate
                    // extensions is left to the condition, not done here.
                    this.txtExtensions.Text = typedCondition.Extensions;
                    this.cbMatchList.Checked = typedCondition.MatchList;
                    this.cbIncludeNoExtension.Checked = typedCondition.IncludeNoExtensionFilesInList;
                }

            }
        }

        /// <summary>
        /// This method saves the rule condition data from within the user control
        /// into a RuleCondition object.
        /// </summary>
        /// <param name="Condition">
        /// a RuleCondition object that is being de-constructed and regenerated form the
        /// control constituents.
        /// </param>
        public void SaveRuleData(ReplicationMap Map, ref Rule Rule, ref Rules.Conditions.RuleCondition Condition)
        {
            // The name is saved for any condition type. The extensions and both flags are saved
            // only for a file extension condition.
            if (Condition != null)
            {
                Condition.Name = this.txtName.Text;

                if (Condition.Condition is RuleConditionListItemFileExtension)
                {
                    RuleConditionListItemFileExtension typedCondition = (RuleConditionListItemFileExtension)Condition.Condition;

                    // Free text from the box is stored unchanged, so an empty box saves an empty
                    // extension list.
                    typedCondition.Extensions = this.txtExtensions.Text;
                    typedCondition.MatchList = this.cbMatchList.Checked;
                    typedCondition.IncludeNoExtensionFilesInList = this.cbIncludeNoExtension.Checked;
                }
            }
        }

        #endregion
    }
}
