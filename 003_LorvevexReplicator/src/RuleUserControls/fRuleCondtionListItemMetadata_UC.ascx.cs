using System;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Rules;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Lorvevex.Replicator.Rules.Conditions;

namespace Lorvevex.Replicator.RuleUserControls
{
    /// <summary>
    /// 	Mapping self service UI for LIST ITEM METADATA conditions
    /// </summary>
    public class RuleCondtionListItemMetadata_UC : ReplicatorUserControl, IRuleConditionUserControl
    {

        #region Web Controls

        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleConditionSettings;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionName;
        protected System.Web.UI.WebControls.TextBox txtName;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionType;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlActionColumnValChange;
        protected System.Web.UI.WebControls.RadioButton radProcessActionOn;
        protected System.Web.UI.WebControls.RadioButton radProcessActionOff;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlColumnName;
        protected System.Web.UI.WebControls.TextBox txtColumnName;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionOperator;
        protected System.Web.UI.WebControls.DropDownList lbOperators;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlColumnValue;
        protected System.Web.UI.WebControls.TextBox txtColumnValue;

        #endregion // Web Controls

        /// <summary>
        /// On Page Load we need to set the resources and place the ListOperators
        /// to the Condition Stack.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The operator list is bound only on the first request. setColumnValueMode still runs
            // on every request, so the value box follows the current selection.
            if (!IsPostBack)
            {
                configureResources();

                this.DataBind();

                // setColumnValueMode compares SelectedIndex with Operators values. That needs
                // GetStringValues to list the operators in the order of their numeric values,
                // starting at 0.
                StringEnum stringOperators = new StringEnum(typeof(RuleConditionBase.Operators));
                lbOperators.DataSource = stringOperators.GetStringValues();
                lbOperators.DataBind();
            }

            setColumnValueMode();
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

        /// <summary>
        /// This method sets the text box to be eneabled when
        /// "Has Changed" or "Has not Changed" is not selected 
        /// as the operator
        /// </summary>
        private void setColumnValueMode()
        {
            // A SelectedIndex of -1, when no item is selected, falls to the default branch, which
            // enables the box.
            switch (lbOperators.SelectedIndex)
            {
                case (int)RuleConditionBase.Operators.Exists:
                case (int)RuleConditionBase.Operators.DoesNotExist:
                case (int)RuleConditionBase.Operators.ContainsData:
                case (int)RuleConditionBase.Operators.NotContainsData:
                    txtColumnValue.Enabled = false;
                    // Operators that test for change or presence take no value, so the box is
                    // emptied and an empty ColumnValue gets saved.
                    txtColumnValue.Text = string.Empty;
                    break;
                default:
                    txtColumnValue.Enabled = true;
                    break;
            }
        }

        #region Condition Functions

        /// <summary>
        /// This method sets all of the labels to the correct language using the
        /// ResourceText class.
        /// </summary>
        protected void configureResources()
        {
            InputFormSectionRuleConditionSettings.Title = GetString("RULE_CONDITION_LIST_METADATA_CONDTION_TITLE");
            InputFormSectionRuleConditionSettings.Description = GetString("CFGRULE_CONDLIMETADATA_DESC");
            InputFormControlConditionName.LabelText = GetString("RULE_CONDITION_NAME");
            InputFormControlColumnName.LabelText = GetString("RULE_COLUMN_NAME");
            InputFormControlActionColumnValChange.LabelText = GetString("CHECK_PREVIOUS_VERSION");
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
            // A null condition leaves the fields untouched.
            if (Condition != null)
            {
                this.txtName.Text = Condition.Name;
                this.InputFormControlConditionType.LabelText = GetString("CONDITION_TYPE",
                    GetRuleActionText(Condition.ConditionType.Name, Condition.ConditionType.FullName));

                if (Condition.Condition is RuleConditionListItemMetadataMatch)
                {
                    RuleConditionListItemMetadataMatch typedCondition = (RuleConditionListItemMetadataMatch)Condition.Condition;

                    // The operator is set before setColumnValueMode runs below, so the loaded
                    // value is cleared when the operator takes no value.
                    this.lbOperators.SelectedValue = StringEnum.GetStringValue(typedCondition.Operator);
                    this.txtColumnName.Text = typedCondition.ColumnName;
                    this.txtColumnValue.Text = typedCondition.ColumnValue;

                    // The radio buttons map in reverse order: CheckPreviousVersion true checks the
                    // "Off" button, and false checks the "On" button.
                    if (typedCondition.CheckPreviousVersion == true)
                    {
                        radProcessActionOff.Checked = true;
                    }
                    else
                    {
                        radProcessActionOn.Checked = true;
                    }

                    // This runs after the value text is filled, so a value loaded with a no value
                    // operator is emptied here.
                    setColumnValueMode();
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
            // The name is saved for any condition type. The other fields are saved only for a
            // metadata match.
            if (Condition != null)
            {
                Condition.Name = this.txtName.Text;

                if (Condition.Condition is RuleConditionListItemMetadataMatch)
                {
                    RuleConditionListItemMetadataMatch typedCondition = (RuleConditionListItemMetadataMatch)Condition.Condition;

                    typedCondition.Operator = (RuleConditionBase.Operators)StringEnum.Parse(typeof(RuleConditionBase.Operators), this.lbOperators.SelectedValue);

                    typedCondition.ColumnName = this.txtColumnName.Text;
                    typedCondition.ColumnValue = this.txtColumnValue.Text;
                    // This mirrors LoadRuleData: the "Off" button stands for CheckPreviousVersion
                    // true. If neither button is checked, false is saved.
                    if (radProcessActionOff.Checked)
                    {
                        typedCondition.CheckPreviousVersion = true;
                    }
                    else
                    {
                        typedCondition.CheckPreviousVersion = false;
                    }
                }
            }
        }

        #endregion
    }
}
