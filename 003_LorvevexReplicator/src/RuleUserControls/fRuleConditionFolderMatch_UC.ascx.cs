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
	/// Settings panel for a folder path condition. It edits the condition's name, the path operator
	/// and the folder path to compare against.
	/// </summary>
	public class RuleConditionFolderMatch_UC : ReplicatorUserControl, IRuleConditionUserControl
	{

		#region Web Controls

		protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleConditionSettings;
		protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionName;
		protected System.Web.UI.WebControls.TextBox txtName;
		protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionType;
		protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionOperator;
		protected System.Web.UI.WebControls.DropDownList lbFolderPathOperator;
		protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlFolderPath;
		protected System.Web.UI.WebControls.TextBox txtFolderPath;

		#endregion // Web Controls


		/// <summary>
		/// On Page Load we need to set the resources and place the ListOperators
		/// to the Condition Stack.
		/// </summary>
		protected override void Page_Load(object sender, EventArgs e)
		{
			// Binding happens only on the first request. Postbacks keep the user's dropdown
			// selection through view state.
			if (!IsPostBack)
			{
				configureResources();

				this.DataBind();

				// The folder path is compared using the list title operator set, and SaveRuleData
				// parses the choice back into that same enum.
				StringEnum titleOperators = new StringEnum(typeof(RuleConditionBase.ListTitleOperators));
				lbFolderPathOperator.DataSource = titleOperators.GetStringValues();
				lbFolderPathOperator.DataBind();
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
			InputFormSectionRuleConditionSettings.Title = GetString("RULE_CONDITION_FOLDER_PATH") ;
			InputFormSectionRuleConditionSettings.Description = GetString("CFGRULE_CONDFOLDERPATH_DESC");
			InputFormControlConditionName.LabelText = GetString("RULE_CONDITION_NAME");
			InputFormControlConditionOperator.LabelText = GetString("RULE_OPERATOR_CONDITION_FOLDER");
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
				if (Condition.Condition is RuleConditionFolderMatch)
				{
					RuleConditionFolderMatch typedCondition = (RuleConditionFolderMatch)Condition.Condition;
					// The operator's string value must match an item bound in Page_Load for the
					// selection to apply.
					this.lbFolderPathOperator.SelectedValue = StringEnum.GetStringValue(
						typedCondition.FolderPathOperator);
					this.txtFolderPath.Text = typedCondition.FolderPath;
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
			// The name is saved for any condition type. The operator and path are saved only for a
			// folder match.
			if (Condition != null)
			{
				Condition.Name = this.txtName.Text;

				if (Condition.Condition is RuleConditionFolderMatch)
				{
					RuleConditionFolderMatch typedCondition = (RuleConditionFolderMatch)Condition.Condition;
					typedCondition.FolderPathOperator =
						(RuleConditionBase.ListTitleOperators)StringEnum.Parse(
						typeof(RuleConditionBase.ListTitleOperators), this.lbFolderPathOperator.SelectedValue);

					// The path is stored as typed, with no trimming or other normalisation.
					string folderPath = this.txtFolderPath.Text;
					typedCondition.FolderPath = folderPath;
				}
			}
		}

		#endregion
	}
}
