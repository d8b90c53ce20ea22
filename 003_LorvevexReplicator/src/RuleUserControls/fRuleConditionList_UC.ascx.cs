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
	/// Settings panel for a list title condition. It edits the condition's name, the title operator
	/// and the list title to compare against.
	/// </summary>
	public class RuleConditionList_UC : ReplicatorUserControl, IRuleConditionUserControl
	{
		#region Web Controls

		protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleConditionSettings;
		protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionName;
		protected System.Web.UI.WebControls.TextBox txtName;
		protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionType;
		protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionOperator;
		protected System.Web.UI.WebControls.DropDownList lbListTitleOperator;
		protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlListName;
		protected System.Web.UI.WebControls.TextBox txtListName;

		#endregion // Web Controls

		/// <summary>
		/// On Page Load we need to set the resources and place the ListOperators
		/// to the Condition Stack.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			// Binding happens only on the first request, so postbacks keep the selected operator
			// through view state.
			if (!IsPostBack)
			{
				configureResources();

				this.DataBind();

				// The operators are listed by their string values. LoadRuleData and SaveRuleData
				// map between the enum and these same strings.
				StringEnum titleOperators = new StringEnum(typeof(RuleConditionBase.ListTitleOperators));
				lbListTitleOperator.DataSource = titleOperators.GetStringValues();
				lbListTitleOperator.DataBind();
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
			InputFormSectionRuleConditionSettings.Title = GetString("RULE_CONDTION_LIST_TITLE");
			InputFormSectionRuleConditionSettings.Description = GetString("CFGRULE_CONDLISTMATCH_DESC");
			InputFormControlConditionName.LabelText = GetString("RULE_CONDITION_NAME");
			InputFormControlConditionOperator.LabelText = GetString("RULE_OPERATOR_CONDITION");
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

				// Only the name and type label are loaded for other condition kinds.
				if (Condition.Condition is RuleConditionListMatch)
				{
					RuleConditionListMatch typedCondition = (RuleConditionListMatch)Condition.Condition;
					// The selection applies only if this string is one of the items bound in
					// Page_Load.
					this.lbListTitleOperator.SelectedValue = StringEnum.GetStringValue(
						typedCondition.ListTitleOperator);
					this.txtListName.Text = typedCondition.ListTitle;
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
			// The name is saved for any condition type. The operator and title are saved only for
			// a list match.
			if (Condition != null)
			{
				Condition.Name = this.txtName.Text;

				if (Condition.Condition is RuleConditionListMatch)
				{
					RuleConditionListMatch typedCondition = (RuleConditionListMatch)Condition.Condition;
					typedCondition.ListTitleOperator =
						(RuleConditionBase.ListTitleOperators)StringEnum.Parse(
						typeof(RuleConditionBase.ListTitleOperators), this.lbListTitleOperator.SelectedValue);

					typedCondition.ListTitle = this.txtListName.Text;
				}
			}
		}

		#endregion
	}
}
