/*
 * Shows the last step of rule editing: a read-only summary of the rule and a pair of radio buttons
 * that choose whether it is enabled. LoadRuleData fills the name and description labels, picks the
 * enabled state and calls PrepareSummary, which builds bulleted lists of general settings,
 * conditions and actions from the Rule object. SaveRuleData copies the radio choice back to the
 * rule. Before that it writes the choice into the request's query string as enableRule, which
 * LoadRuleData reads before anything else. Page_Load sets section titles and labels from resource
 * strings only on the first request.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Lorvevex.Replicator.WebUICommon;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.Rules.Conditions;
using Lorvevex.Replicator.Rules.Actions;

namespace Lorvevex.Replicator.RuleUserControls
{
	public class RuleFinish_UC : ReplicatorUserControl, IRuleUserControl
	{
		protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleEnabled;
		
		protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlRuleEnabled;
		protected System.Web.UI.WebControls.RadioButton radEnabledOn;
		protected System.Web.UI.WebControls.RadioButton radEnabledOff;
		
		protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleSummary;
		
		protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlSummary;
		protected System.Web.UI.WebControls.Label lblRuleName;
		protected System.Web.UI.WebControls.Label lblDesc;
		protected System.Web.UI.WebControls.Label lblGeneralSettings;
		protected System.Web.UI.WebControls.BulletedList blGeneralSettings;
		protected System.Web.UI.WebControls.Label lblRuleConditions;
		protected System.Web.UI.WebControls.Label lblRuleConditionsDesc;
		protected System.Web.UI.HtmlControls.HtmlGenericControl ulRuleConditions;
        protected System.Web.UI.WebControls.Label lblRuleActions;
        protected System.Web.UI.WebControls.Label lblRuleActionsDesc;
        protected System.Web.UI.HtmlControls.HtmlGenericControl ulRuleActions;

		protected override void Page_Load(object sender, EventArgs e)
		{
			if (!IsPostBack)
			{
				this.configureResources();
			}
		}

		override protected void OnInit(EventArgs e)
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

		protected void configureResources()
		{
			InputFormSectionRuleEnabled.Title = GetString("RULE_FINISHED_TITLE");
			InputFormSectionRuleEnabled.Description = GetString("CFGRULE_ENABLED_DESC");
			InputFormControlRuleEnabled.LabelText = GetString("ENABLED_COLON");

			InputFormSectionRuleSummary.Title = GetString("RULE_FINISHED_SUMMARY");
			InputFormSectionRuleSummary.Description = GetString("CFGRULE_SUMMARY_DESC");
		}
		/// <summary>
		/// Builds the summary from the rule alone; Map used inside refers to a member reached from
		/// this class, not to the LoadRuleData parameter, which is not passed in.
		/// </summary>
		private void PrepareSummary(Rule Rule)
		{
			blGeneralSettings.Items.Clear();
			// The value follows the localized label, so label text L and RuleOrder 3 give "L 3".
			blGeneralSettings.Items.Add(new ListItem( string.Format(GetString("RULE_ORDER_COLON") + " {0}", Rule.RuleOrder)));
			string scope;
			// The scope's enum name, upper-cased, is its resource key. When the localized text
			// equals the text for Local, the map's URL is listed in place of the scope word.
			scope = GetString(Rule.Scope.ToString().ToUpper());
			if (scope.Equals(GetString(Rule.RuleScope.Local.ToString().ToUpper())))
			{
				scope = Map.Url;
			}
			blGeneralSettings.Items.Add(new ListItem(string.Format(GetString("RULE_SCOPE_COLON") + " {0}", scope)));

			string directions; ;
			// As with scope, the upper-cased enum name of Mode is the resource key for the
			// displayed text.
			directions = GetString(Rule.Mode.ToString().ToUpper());
			blGeneralSettings.Items.Add(new ListItem(string.Format(GetString("RULE_PROCESS_LOCATION_COLON") + " {0}", directions)));

			if (Rule.Conditions.Count > 0)
			{
				lblRuleConditions.Text = GetString("RULE_CONDITIONS");
				lblRuleConditionsDesc.Text = GetString("RULE_CONDITIONS_DESC");
				// Each condition becomes an li holding its ToString text. Any secondary
				// descriptions go into a nested ul that is added right after that li, as a sibling
				// inside ulRuleConditions rather than inside the li.
				foreach (RuleCondition ruleCondition in Rule.Conditions)
				{
					HtmlGenericControl condition = new HtmlGenericControl("li");
					condition.InnerText = ruleCondition.ToString();
					ulRuleConditions.Controls.Add(condition);
					string[] secDesc;
					secDesc = ruleCondition.SecondaryDescription();
					if(secDesc != null)
					{
						HtmlGenericControl secDescs = new HtmlGenericControl("ul");
						foreach(string desc in secDesc)
						{
							HtmlGenericControl secDesc1 = new HtmlGenericControl("li");
							secDesc1.InnerText = desc;
							secDescs.Controls.Add(secDesc1);
						}
						ulRuleConditions.Controls.Add(secDescs);
					}
				}
				lblRuleConditions.Visible = true;
				ulRuleConditions.Visible = true;
			}
			if(Rule.Actions.Count > 0)
			{
				lblRuleActions.Text = GetString("RULE_ACTIONS");
				lblRuleActionsDesc.Text = GetString("RULE_ACTIONS_DESC");
				foreach(RuleAction ruleAction in Rule.Actions)
				{
                    // Each action is given the rule's whole action collection before its text and
                    // secondary descriptions are read.
                    ruleAction.setContext(Rule.Actions);

                    HtmlGenericControl action = new HtmlGenericControl("li");
					action.InnerText = ruleAction.ToString();
					ulRuleActions.Controls.Add(action);
					string[] secDesc;
					secDesc = ruleAction.SecondaryDescription();
					if(secDesc != null)
					{
						HtmlGenericControl secDescs = new HtmlGenericControl("ul");
						foreach(string desc in secDesc)
						{
							HtmlGenericControl secDesc1 = new HtmlGenericControl("li");
							secDesc1.InnerText = desc;
							secDescs.Controls.Add(secDesc1);
						}
						ulRuleActions.Controls.Add(secDescs);
					}
					// An action wrapping RuleActionOverrideDestinationByConfig that has at least
					// one mapping gets an extra block: a ul holding a heading li, followed by a
					// circle-bulleted ul with one li per mapping entry's ToString.
					if (ruleAction.Action is RuleActionOverrideDestinationByConfig)
					{
						RuleActionOverrideDestinationByConfig dAction = (RuleActionOverrideDestinationByConfig)ruleAction.Action;
						if(dAction.ConfigListMappings.Count > 0)
						{
							HtmlGenericControl listGroup = new HtmlGenericControl("ul");
							HtmlGenericControl list = new HtmlGenericControl("li");
							list.InnerText = GetString("RULES_METADATA_MAPPINGS");
							listGroup.Controls.Add(list);

							HtmlGenericControl lists = new HtmlGenericControl("ul");
							lists.Style.Add("list-style-type","circle");
							foreach (RuleConfigListEntry configListEntry in dAction.ConfigListMappings)
							{
								HtmlGenericControl configList = new HtmlGenericControl("li");
								configList.InnerText = configListEntry.ToString();
								lists.Controls.Add(configList);
							}
							listGroup.Controls.Add(lists);
							ulRuleActions.Controls.Add(listGroup);
						}
					}
				}
				lblRuleActions.Visible = true;
				ulRuleActions.Visible = true;
			}
		}
		/// <summary>
		/// The enabled state comes from, in order: an enableRule query-string value, the On radio
		/// button on a postback, or the rule's stored Enabled on first load. The result is written
		/// onto the Rule itself, so the object passed in changes even though nothing is saved here.
		/// </summary>
		public void LoadRuleData(ReplicationMap Map, Rule Rule)
		{
			bool isEnabled = true;
			
			lblRuleName.Text = Rule.Name;
			lblDesc.Text = Rule.Description;

			if(HttpContext.Current.Request.QueryString["enableRule"] != null)
				isEnabled = Convert.ToBoolean(HttpContext.Current.Request.QueryString["enableRule"]);
			else
				isEnabled = IsPostBack ? radEnabledOn.Checked : Rule.Enabled;

			PrepareSummary(Rule);
			Rule.Enabled = isEnabled;
			radEnabledOn.Checked = Rule.Enabled;
			radEnabledOff.Checked = !Rule.Enabled;
			
		}
		/// <summary>
		/// A null rule is left untouched. The query string is rewritten before Enabled is copied,
		/// so a LoadRuleData later in the same request gets the user's choice rather than the
		/// rule's old value.
		/// </summary>
		public void SaveRuleData(ReplicationMap Map, ref Rule Rule)
		{
			if (Rule != null)
			{
				checkEnablerule();
				Rule.Enabled = radEnabledOn.Checked;
			}
		}

		private void checkEnablerule()
		{
			string name = "enableRule";
            // IsReadOnly on NameValueCollection is not public, so reflection clears it on
            // Request.QueryString. Without this step, Remove and Add on the request's query string
            // throw NotSupportedException.
            var isreadonly = typeof(NameValueCollection).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance);
            isreadonly.SetValue(Request.QueryString, false, null);
            // Removing first matters because NameValueCollection.Add on an existing key appends
            // the value. That would give a comma-joined pair such as "True,False", which
            // Convert.ToBoolean rejects.
            if (Request.QueryString[name] != null){
				Request.QueryString.Remove(name);
            }
			Request.QueryString.Add(name,radEnabledOn.Checked.ToString());

        }

	}
}
