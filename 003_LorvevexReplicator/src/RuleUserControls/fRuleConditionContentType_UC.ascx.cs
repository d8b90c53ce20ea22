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
	/// Settings panel for a content type name condition. It edits the condition's name, the
	/// operator applied to the content type name and the name to compare against.
	/// </summary>
	public class RuleConditionContentType_UC : ReplicatorUserControl, IRuleConditionUserControl
	{
		#region Web Controls

		protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleConditionSettings;
		protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionName;
		protected System.Web.UI.WebControls.TextBox txtName;
		protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionType;
		protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlConditionOperator;
		protected System.Web.UI.WebControls.DropDownList lbContentTypeNameOperator;
		protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlContentTypeName;
		protected System.Web.UI.WebControls.TextBox txtContentTypeName;

		#endregion // Web Controls

		/// <summary>
		/// On Page Load we need to set the resources and place the ListOperators
		/// to the Condition Stack.
		/// </summary>
		protected override void Page_Load(object sender, EventArgs e)
		{
			// Binding runs only on the first request. On postbacks the dropdown keeps its items
			// and selection from view state, so rebinding here would reset what the user picked.
			if (!IsPostBack)
			{
				configureResources();

				// DataBind runs before the dropdown gets its DataSource, so the operator list is
				// bound separately just below.
				this.DataBind();

				// The content type panel offers the same operators as list titles, and
				// SaveRuleData parses the choice back into ListTitleOperators.
				StringEnum titleOperators = new StringEnum(typeof(RuleConditionBase.ListTitleOperators));
				lbContentTypeNameOperator.DataSource = titleOperators.GetStringValues();
				lbContentTypeNameOperator.DataBind();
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
			InputFormSectionRuleConditionSettings.Title = GetString("RULE_CONDTION_CONTENT_TYPE_TITLE");
			InputFormSectionRuleConditionSettings.Description = GetString("CFGRULE_CONDCNTTYPEMATCH_DESC");
			InputFormControlConditionName.LabelText = GetString("RULE_CONDITION_NAME");
			InputFormControlConditionOperator.LabelText = GetString("RULE_OPERATOR_CONDITION_CNTTYPE");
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
			// A null condition leaves every field at its default and the condition type label
			// unset.
			if (Condition != null)
			{
				this.txtName.Text = Condition.Name;
				this.InputFormControlConditionType.LabelText = GetString("CONDITION_TYPE",
					GetRuleActionText(Condition.ConditionType.Name, Condition.ConditionType.FullName));

				// Only the name and type label are filled for other condition kinds. The operator
				// and content type name fields stay as they were.
				if (Condition.Condition is RuleConditionContentTypeMatch)
				{
					RuleConditionContentTypeMatch typedCondition = (RuleConditionContentTypeMatch)Condition.Condition;
					// Selecting by string value needs the dropdown to be bound already. The string
					// must also match one of the items produced by GetStringValues in Page_Load.
					this.lbContentTypeNameOperator.SelectedValue = StringEnum.GetStringValue(
						typedCondition.ContentTypeNameOperator);
					this.txtContentTypeName.Text = typedCondition.ContentTypeName;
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
			// The name is written for any condition type, but the operator and content type name
			// are written only when the inner condition is a content type match.
			if (Condition != null)
			{
				Condition.Name = this.txtName.Text;

				if (Condition.Condition is RuleConditionContentTypeMatch)
				{
					RuleConditionContentTypeMatch typedCondition = (RuleConditionContentTypeMatch)Condition.Condition;
					// The selected text is turned back into the enum through its string value, the
					// reverse of the mapping used in LoadRuleData.
					typedCondition.ContentTypeNameOperator =
						(RuleConditionBase.ListTitleOperators)StringEnum.Parse(
						typeof(RuleConditionBase.ListTitleOperators), this.lbContentTypeNameOperator.SelectedValue);

					typedCondition.ContentTypeName = this.txtContentTypeName.Text;
				}
			}
		}

		#endregion
	}
}
