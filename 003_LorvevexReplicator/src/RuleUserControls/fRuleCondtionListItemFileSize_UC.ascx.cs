/*
 * Edits a rule condition that tests list item file size, using an operator drop-down plus either
 * one size box or a minimum/maximum pair. Page_Load sets labels and fills the operator list only
 * on the first request, then on every request calls UpdateFields to show the single or range
 * inputs and blank the hidden ones. LoadRuleData copies the condition's name, operator and sizes
 * into the controls and then calls UpdateFields, so the visible inputs match the loaded operator.
 * SaveRuleData reads the controls back, parsing sizes as long and turning parse failures into a
 * ReplicatorException with a localized message.
 */
using System;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Rules;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using Lorvevex.Replicator.Rules.Conditions;

namespace Lorvevex.Replicator.RuleUserControls
{
    /// <summary>
    /// 	Mapping self service UI for LIST ITEM FILE SIZE conditions
    /// </summary>
    public class RuleConditionListItemFileSize_UC : ReplicatorUserControl, IRuleConditionUserControl
    {
        #region Web Controls

        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleConditionSettings;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionName;
        protected System.Web.UI.WebControls.TextBox txtName;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionType;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlFileSizeOperator;
        protected System.Web.UI.WebControls.DropDownList lbSizeOperator;
        /// <summary>
        /// Container for the single size box txtFileSize, shown for every operator other than the
        /// four between-style ones.
        /// </summary>
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlFileSizeSingleValue;
        protected System.Web.UI.WebControls.TextBox txtFileSize;
        /// <summary>
        /// Container for the From/To pair; UpdateFields shows or hides it as one unit, opposite to
        /// the single-value container.
        /// </summary>
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlFileSizeRangeValues;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlFileSizeRangeFrom;
        protected System.Web.UI.WebControls.TextBox txtMinFileSize;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlFileSizeRangeTo;
        protected System.Web.UI.WebControls.TextBox txtMaxFileSize;

        #endregion // Web Controls


        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                configureResources();

                this.DataBind();

                // The drop-down items are the StringEnum string values of NumericOperators, which
                // SaveRuleData later turns back into the enum with StringEnum.Parse.
                StringEnum sizeOperators = new StringEnum(typeof(RuleConditionBase.NumericOperators));
                lbSizeOperator.DataSource = sizeOperators.GetStringValues();
                lbSizeOperator.DataBind();
            }


            // Runs on postbacks as well as the first load, so after the user picks another
            // operator and posts back, the inputs shown follow the new selection.
            UpdateFields();
        }

        #region Web Form Designer generated code

        /// <summary>
        /// InitializeComponent hooks Page_Load to the Load event, so it must run here for any of
        /// the page setup to happen.
        /// </summary>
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
        /// This method tells whether a single field or range field should be displayed
        /// based on the index of the item  currently selected.
        /// </summary>
        private void UpdateFields()
        {
            // SelectedIndex is compared with the integer values of NumericOperators, so this
            // relies on the list order from GetStringValues matching the enum's numeric order; an
            // index of -1 falls to the default branch.
            switch (this.lbSizeOperator.SelectedIndex)
            {
                // The four between-style operators need two bounds, so the range pair is shown and
                // the single box is emptied.
                case (int)RuleConditionBase.NumericOperators.Between:
                case (int)RuleConditionBase.NumericOperators.NotBetween:
                case (int)RuleConditionBase.NumericOperators.BetweenLimits:
                case (int)RuleConditionBase.NumericOperators.NotBetweenLimits:
                    InputFormControlFileSizeSingleValue.Visible = false;
                    InputFormControlFileSizeRangeValues.Visible = true;
                    this.txtFileSize.Text = string.Empty;
                    break;
                // Every other operator uses one size; the range boxes are emptied so stale bounds
                // do not linger while hidden.
                default:
                    InputFormControlFileSizeSingleValue.Visible = true;
                    InputFormControlFileSizeRangeValues.Visible = false;
                    this.txtMinFileSize.Text = string.Empty;
                    this.txtMaxFileSize.Text = string.Empty;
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
            // Labels are only set on the first request; on postbacks they are kept by view state.
            InputFormSectionRuleConditionSettings.Title = GetString("RULE_CONDITION_LIST_ITEM_FILE_SIZE_TITLE");
            InputFormSectionRuleConditionSettings.Description = GetString("RULE_CONDITION_LIST_ITEM_FILE_SIZE_DESCRIPTION");
            InputFormControlConditionName.LabelText = GetString("RULE_CONDITION_NAME");
            InputFormControlFileSizeOperator.LabelText = GetString("RULE_OPERATOR_CONDITION_FILE_SIZE");
            InputFormControlFileSizeRangeFrom.LabelText = GetString("MINIMUM");
            InputFormControlFileSizeRangeTo.LabelText = GetString("MAXIMUM");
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
            if (Condition != null)
            {
                this.txtName.Text = Condition.Name;
                // The condition type label is built from the localized CONDITION_TYPE text, filled
                // with the text GetRuleActionText returns for the condition type.
                this.InputFormControlConditionType.LabelText = GetString("CONDITION_TYPE",
                    GetRuleActionText(Condition.ConditionType.Name, Condition.ConditionType.FullName));

                // A null condition leaves the controls untouched, and a condition of another type
                // sets only the name and type label.
                if (Condition.Condition is RuleConditionListItemFileSize)
                {
                    RuleConditionListItemFileSize typedCondition = (RuleConditionListItemFileSize)Condition.Condition;
                    // Selecting by the operator's string value keeps this in step with the list
                    // built in Page_Load.
                    this.lbSizeOperator.SelectedValue = StringEnum.GetStringValue(typedCondition.Operator);

                    switch (typedCondition.Operator)
                    {
                        case RuleConditionBase.NumericOperators.Between:
                        case RuleConditionBase.NumericOperators.NotBetween:
                        case RuleConditionBase.NumericOperators.BetweenLimits:
                        case RuleConditionBase.NumericOperators.NotBetweenLimits:
                            // For a range operator, only the bounds are filled and FileSize is not
                            // shown; for example Between with 100 and 5000 puts "100" and "5000"
                            // in the From/To boxes.
                            this.txtMinFileSize.Text = typedCondition.MinFileSize.ToString();
                            this.txtMaxFileSize.Text = typedCondition.MaxFileSize.ToString();
                            break;
                        default:
                            this.txtFileSize.Text = typedCondition.FileSize.ToString();
                            break;
                    }
                }
                // Called after the operator is selected so visibility reflects the loaded
                // operator; it also blanks the inputs of the mode not in use.
                UpdateFields();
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
            if (Condition != null)
            {
                // The name is saved even when the inner condition is not a file-size condition.
                Condition.Name = this.txtName.Text;

                if (Condition.Condition is RuleConditionListItemFileSize)
                {
                    RuleConditionListItemFileSize typedCondition = (RuleConditionListItemFileSize)Condition.Condition;
                    // The operator is assigned before any size is parsed, so it is kept on the
                    // condition even if parsing below throws.
                    typedCondition.Operator =
                        (RuleConditionBase.NumericOperators)StringEnum.Parse(
                        typeof(RuleConditionBase.NumericOperators), this.lbSizeOperator.SelectedValue);

                    // Parsing happens in order, so if the maximum fails after the minimum
                    // succeeded, MinFileSize has already been changed when the exception is
                    // raised.
                    try
                    {
                        switch (typedCondition.Operator)
                        {
                            case RuleConditionBase.NumericOperators.Between:
                            case RuleConditionBase.NumericOperators.NotBetween:
                            case RuleConditionBase.NumericOperators.BetweenLimits:
                            case RuleConditionBase.NumericOperators.NotBetweenLimits:
                                // long.Parse throws FormatException for empty or non-numeric text
                                // such as "" or "10KB", and OverflowException for values beyond
                                // the range of long, such as 9223372036854775808; both are mapped
                                // to localized errors below.
                                typedCondition.MinFileSize = long.Parse(txtMinFileSize.Text);
                                typedCondition.MaxFileSize = long.Parse(txtMaxFileSize.Text);
                                break;
                            default:
                                // Only FileSize is written for single-value operators; MinFileSize
                                // and MaxFileSize keep whatever values they already held.
                                typedCondition.FileSize = long.Parse(this.txtFileSize.Text);
                                break;
                        }
                    }
                    catch (System.FormatException)
                    {
                        //the value supplied is not an integer
                        throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("CFGRULE_CONDITION_LISTITEM_FILESIZE_ISNOTINTERGER"));
                    }
                    catch (System.OverflowException)
                    {
                        //the value supplied is not in the range of a long
                        throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("CFGRULE_CONDITION_LISTITEM_FILESIZE_INVALIDFILESIZE"));
                    }
                }
            }
        }

        #endregion
    }
}
