/*
 * Edits a rule's general settings and the ordered lists of its conditions and actions.
 * LoadRuleData fills the text boxes and drop-downs from the Rule and the map. It lists the
 * condition and action providers of the map's publish server, and lists the rule's own conditions
 * and actions with their Id as item value. The add, remove and move buttons only rearrange list
 * box items; the Rule does not change until SaveRuleData. That method copies the fields back, then
 * rebuilds Rule.Conditions and Rule.Actions to match the selected lists, matching entries by name.
 * An item value in those lists is either an existing entry's Guid or, for a newly added item, a
 * provider name.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Lorvevex.Replicator.WebUICommon;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.Rules.Conditions;
using Lorvevex.Replicator.Rules.Actions;
using Lorvevex.Replicator.Utilities;
using System.Collections;
using System.Web.UI.WebControls;

namespace Lorvevex.Replicator.RuleUserControls
{
    public class RuleMain_UC : ReplicatorUserControl, IRuleUserControl
    {
        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionGeneralRuleSettings;

        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlRuleName;
        protected System.Web.UI.WebControls.TextBox txtRuleName;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlRuleDesc;
        protected System.Web.UI.WebControls.TextBox txtDescription;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlRuleOrder;
        protected System.Web.UI.WebControls.DropDownList lbRuleOrder;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlRuleScope;
        protected DropDownList lbRuleScopes;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlRuleDirection;
        protected System.Web.UI.WebControls.DropDownList lbRuleDirections;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlRuleModes;
        protected DropDownList lbRuleModes;

        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleConditions;

        protected ListBox lbAvailableRuleConditions;
        protected Button btnAddRuleCondition;
        protected Button btnRemoveRuleCondition;
        protected Label lblMatchOn;
        protected ListBox lbSelectedRuleConditions;
        protected Button btnMoveRuleConditionUp;
        protected Button btnMoveRuleConditionDown;

        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleActions;
        protected ListBox lbAvailableRuleActions;
        protected Button btnAddRuleAction;
        protected Button btnRemoveRuleAction;
        protected Label lblApplyActions;
        protected ListBox lbSelectedRuleActions;
        protected Button btnMoveRuleActionUp;
        protected Button btnMoveRuleActionDown;

        /* * * * * * * * * * * * * * * * * * * * * * * * * *
         * Events
         * * * * * * * * * * * * * * * * * * * * * * * * * */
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
            InputFormSectionGeneralRuleSettings.Title = GetString("RULE_GENERAL_SETTINGS");
            InputFormSectionGeneralRuleSettings.Description = GetString("CFGRULE_GENERAL_SETTINGS_DESC_WO_PROCESS_RULE_ON");
            InputFormControlRuleName.LabelText = GetString("RULE_NAME_COLON");
            InputFormControlRuleDesc.LabelText = GetString("RULE_DESCRIPTION_COLON");
            InputFormControlRuleOrder.LabelText = GetString("RULE_ORDER_COLON");
            InputFormControlRuleDirection.LabelText = GetString("RULE_PROCESS_LOCATION_COLON");

            InputFormControlRuleScope.LabelText = GetString("RULE_SCOPE_COLON");
            InputFormControlRuleModes.LabelText = GetString("RULE_MODE_COLON");

            InputFormSectionRuleConditions.Title = GetString("RULE_CONDITIONS");
            InputFormSectionRuleConditions.Description = GetString("CFGRULE_CONDITIONS_DESC");
            InputFormSectionRuleActions.Title = GetString("RULE_ACTIONS");
            InputFormSectionRuleActions.Description = GetString("CFGRULE_ACTIONS_DESC");
        }
        /// <summary>
        /// Does nothing for a null rule. Every list and drop-down is filled only when it is empty.
        /// If the list boxes still hold items, calling this again keeps the user's unsaved edits
        /// instead of reloading them from the rule.
        /// </summary>
        public void LoadRuleData(ReplicationMap Map, Rule Rule)
        {
            if (Rule != null)
            {
                txtRuleName.Text = Rule.Name;
                txtDescription.Text = Rule.Description;
             
                loadDropDowns(Map);
                // Drop-down values are the enums' integer values as strings, the same form
                // loadDropDowns uses. For example, a scope whose integer value is 1 selects the
                // item with value "1".
                lbRuleDirections.SelectedValue = Convert.ToInt32(Rule.RuleProcessLocation).ToString();
                lbRuleScopes.SelectedValue = Convert.ToInt32(Rule.Scope).ToString();
                lbRuleModes.SelectedValue = Convert.ToInt32(Rule.Mode).ToString();
                // Setting SelectedValue throws when no item has that value, for example RuleOrder
                // 0 or a RuleOrder above Map.Rules.Count. The exception is swallowed and the
                // current selection stays.
                try
                {
                    lbRuleOrder.SelectedValue = Rule.RuleOrder.ToString();
                }
                catch
                {
                }
                // The direction drop-down can be changed only when the license enables the
                // Rule_Actions_and_Conditions feature. SaveRuleData reads its selected value in
                // either case.
                if (!((Lorvevex.Common.LorvevexLicense)this.Replicator.License).IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.Rule_Actions_and_Conditions))
                {
                    lbRuleDirections.Enabled = false;
                }
                else
                {
                    lbRuleDirections.Enabled = true;
                }
                if (lbAvailableRuleConditions.Items.Count == 0)
                {
                    foreach (RuleProvider provider in Map.PublishServer.RuleProviders.GetProvidersByType(Lorvevex.Replicator.Rules.RuleProvider.RuleProviderType.Condition))
                    {
                        if (provider != null)
                        {
                            // Available items carry the provider's Name as value. On save,
                            // updateConnectionCollection resolves that name through RuleProviders
                            // because it does not parse as a Guid.
                            lbAvailableRuleConditions.Items.Add(new ListItem(GetRuleActionText(provider.Name, provider.ClassName.ToString()), provider.Name));
                        }
                    }
                }
                if (lbAvailableRuleActions.Items.Count == 0)
                {
                    foreach (RuleProvider provider in Map.PublishServer.RuleProviders.GetProvidersByType(Lorvevex.Replicator.Rules.RuleProvider.RuleProviderType.Action))
                    {
                        if (provider != null)
                        {
                            // The provider with id StockRuleProviderIds.ruleActionSkipAndDeleteId
                            // is offered only when the map's SelectedEvents contains 2; every
                            // other non-null action provider is listed.
                            if (provider.ProviderId == StockRuleProviderIds.ruleActionSkipAndDeleteId)
                            {
                                if (Map.SelectedEvents.Contains(2))
                                {
                                    lbAvailableRuleActions.Items.Add(new ListItem(GetRuleActionText(provider.Name, provider.ClassName.ToString()), provider.Name));
                                }
                            }
                            else
                            {
                                lbAvailableRuleActions.Items.Add(new ListItem(GetRuleActionText(provider.Name, provider.ClassName.ToString()), provider.Name));
                            }
                        }
                    }
                }
                loadSelectedConditons(Map, Rule);
                loadSelectedActions(Map, Rule);
            }
        }
        /// <summary>
        /// Unlike LoadRuleData, this dereferences Rule at once, so Rule must not be null. Drop-down
        /// values are cast straight back to the enums. An empty order list, which is what a map
        /// with no rules produces, stores order 0. Conditions are rebuilt before actions, each from
        /// its own list box.
        /// </summary>
        public void SaveRuleData(ReplicationMap Map, ref Rule Rule)
        {
            Rule.Name = txtRuleName.Text;
            Rule.Description = txtDescription.Text;
            
            Rule.RuleProcessLocation = (Rule.ProcessLocation)Convert.ToInt32(lbRuleDirections.SelectedValue);
            Rule.Scope = (Rule.RuleScope)Convert.ToInt32(lbRuleScopes.SelectedValue);
            Rule.Mode = (Rule.RuleMode)Convert.ToInt32(lbRuleModes.SelectedValue);
            Rule.RuleOrder = lbRuleOrder.SelectedValue.Length > 0 ? Convert.ToInt32(lbRuleOrder.SelectedValue) : 0;
            
            ArrayList selectedRuleActions = new ArrayList();
            foreach(ListItem item in this.lbSelectedRuleActions.Items)
            {
                selectedRuleActions.Add(item.Value);
            }
            updateConnectionCollection(Map,ref Rule);
            updateActionCollection(Map,ref Rule);
        }
        /// <summary>
        /// Each drop-down is filled only while empty, so repeated calls neither duplicate items nor
        /// reset the selection.
        /// </summary>
        private void loadDropDowns(ReplicationMap Map)
        {
            if (lbRuleDirections.Items.Count == 0)
            {
                foreach (Rule.ProcessLocation location in Enum.GetValues(typeof(Rule.ProcessLocation)))
                {
                    if(location != Rule.ProcessLocation.Both)
                        lbRuleDirections.Items.Add(new ListItem(Lorvevex.Replicator.Utilities.ResourceText.GetString(location.ToString().ToUpper()), Convert.ToInt32(location).ToString()));
                }
            }
            if (lbRuleScopes.Items.Count == 0)
            {
                foreach (Rule.RuleScope scope in Enum.GetValues(typeof(Rule.RuleScope)))
                {
                    // Every scope defaults to its upper-cased enum name as resource key; Global
                    // and Local use their RULE_LOCATION_ keys instead.
                    string temp = Lorvevex.Replicator.Utilities.ResourceText.GetString(scope.ToString().ToUpper());
                    switch (scope)
                    {
                        case Rule.RuleScope.Global:
                            temp = Lorvevex.Replicator.Utilities.ResourceText.GetString("RULE_LOCATION_GLOBAL");
                            break;
                        case Rule.RuleScope.Local:
                            temp = Lorvevex.Replicator.Utilities.ResourceText.GetString("RULE_LOCATION_LOCAL");
                            break;
                    }
                    lbRuleScopes.Items.Add(new ListItem(temp, Convert.ToInt32(scope).ToString()));
                }
            }
            if (lbRuleModes.Items.Count == 0)
            {
                foreach (Rule.RuleMode mode in Enum.GetValues(typeof(Rule.RuleMode)))
                {
                    lbRuleModes.Items.Add(new ListItem(Lorvevex.Replicator.Utilities.ResourceText.GetString(mode.ToString().ToUpper()), Convert.ToInt32(mode).ToString()));
                }
            }
            if (lbRuleOrder.Items.Count == 0)
            {
                // Order choices are 1..Map.Rules.Count; with 0 rules the list stays empty and
                // save stores 0.
                int tempCount = Map.Rules.Count;
                for (int i = 1; i <= tempCount; i++)
                {
                    lbRuleOrder.Items.Add(new ListItem(i.ToString(), i.ToString()));
                }
            }
        }
        /// <summary>
        /// Makes Rule.Conditions match lbSelectedRuleConditions in three passes. First it resolves
        /// each list item to a RuleCondition, then drops conditions whose name is no longer listed,
        /// then re-adds the selected ones in list order. Example: the rule holds A and B, and the
        /// list shows A then a new C. B is removed, A is removed and re-added, and C is created and
        /// added, giving A, C.
        /// </summary>
        private void updateConnectionCollection(ReplicationMap Map, ref Rule Rule)
        {
            ArrayList selectedRuleConditions = new ArrayList();
            foreach (ListItem item in this.lbSelectedRuleConditions.Items)
            {
				Guid ruleConditionId = Guid.Empty;
				if (item.Value != null && item.Value.Length > 0)
				{
					// Items loaded from the rule hold a Guid. Items added from the available list
					// hold a provider name, which makes the Guid constructor throw FormatException
					// and leaves ruleConditionId empty.
					try
					{
						ruleConditionId = new Guid(item.Value);
					}
					catch
					{
					}
				}
                string tempItemName = item.Text;
                string tempItemValue = item.Value;
                //if item in the corresponding collection is null add it with its value
                if (ruleConditionId == Guid.Empty)
                {
                    // A new condition gets a fresh Guid and takes its name from the list text,
                    // which may carry a numeric suffix from addItemToList. An unknown provider
                    // name is skipped without error.
                    RuleProvider tempProvider = Map.PublishServer.RuleProviders[tempItemValue];

                    if (tempProvider != null)
                    {
                        IRuleCondition tempCondition = tempProvider.GetIRuleConditionInstance();

                        RuleCondition tempRuleCondition = new RuleCondition(Guid.NewGuid(), tempItemName, tempCondition);
                        selectedRuleConditions.Add(tempRuleCondition);
                    }
                }
                else
                {
                    // An Id that is no longer in Rule.Conditions is dropped from the selection.
                    RuleCondition tempRuleCondition = Rule.Conditions[ruleConditionId];
                    if (tempRuleCondition != null)
                    {
                        selectedRuleConditions.Add(tempRuleCondition);
                    }
                }
            }

            //remove those items
            //update the collection if the size has changed
            if (selectedRuleConditions.Count >= 0)
            {
                // Copies of the current conditions are taken first, so the removal loop walks a
                // fixed list while Rule.Conditions shrinks; each removal finds the live entry
                // again by Id.
                System.Collections.ArrayList Conditions = new System.Collections.ArrayList();
                for (int k = 0; k < Rule.Conditions.Count; k++)
                {
                    Conditions.Add(new RuleCondition(Rule.Conditions[k].Id, Rule.Conditions[k].Name, Rule.Conditions[k].Condition));
                }
                for (int k = 0; k < Conditions.Count; k++)
                {
                    // eraseCondition returns true when no selected item shares this condition's
                    // name.
                    if (eraseCondition((RuleCondition)Conditions[k], selectedRuleConditions))
                    {
                        Rule.Conditions.RemoveCondition(Rule.Conditions[((RuleCondition)Conditions[k]).Id]);
                    }
                }
                // Conditions are re-added in list box order; a condition whose name already exists
                // keeps its original object but takes its place from the list box.
                foreach (RuleCondition condition in selectedRuleConditions)
                {
                    RuleCondition found = null;
                    foreach(RuleCondition ruleCondition in Rule.Conditions)
                    {
                        if(condition.Name.Equals(ruleCondition.Name))
                        {
                            found = ruleCondition;
                            break;
                        }
                    }
                    if(found != null)
                        Rule.Conditions.RemoveCondition(found);
                    Rule.Conditions.Add(found != null ? found : condition);
                
                }
            }
        }
        /// <summary>
        /// Same three passes as updateConnectionCollection, applied to Rule.Actions and
        /// lbSelectedRuleActions, with RemoveItem in place of RemoveCondition.
        /// </summary>
        private void updateActionCollection(ReplicationMap Map, ref Rule Rule)
        {
            ArrayList selectedRuleActions = new ArrayList();
            foreach (ListItem item in this.lbSelectedRuleActions.Items)
            {
				Guid ruleActionId = Guid.Empty;
				if (item.Value != null && item.Value.Length > 0)
				{
					try
					{
						// A provider name in place of a Guid throws here and leaves ruleActionId
						// empty, which marks the item as new.
						ruleActionId = new Guid(item.Value);
					}
					catch
					{
					}
				}
                string tempItemName = item.Text;
                string tempItemValue = item.Value;
                //if item in the corresponding collection is null add it with its value
                if (ruleActionId == Guid.Empty)
                {
                    RuleProvider tempProvider = Map.PublishServer.RuleProviders[tempItemValue];

                    if (tempProvider != null)
                    {
                        IRuleAction tempAction = tempProvider.GetIRuleActionInstance();

                        // The new action's name is the list text, made unique within the list box
                        // by addItemToList.
                        RuleAction tempRuleAction = new RuleAction(Guid.NewGuid(), tempItemName, tempAction);
                        selectedRuleActions.Add(tempRuleAction);
                    }
                }
                else
                {
                    RuleAction tempRuleAction = Rule.Actions[ruleActionId];
                    if (tempRuleAction != null)
                    {
                        selectedRuleActions.Add(tempRuleAction);
                    }
                }
            }

            //update the collection if the size has changed
            if (selectedRuleActions.Count >= 0)
            {
                // Snapshot copies keep the removal loop stable while entries are removed from
                // Rule.Actions by Id.
                System.Collections.ArrayList Actions = new System.Collections.ArrayList();
                for (int k = 0; k < Rule.Actions.Count; k++)
                {
                    Actions.Add(new RuleAction(Rule.Actions[k].Id, Rule.Actions[k].Name, Rule.Actions[k].Action));
                }
                for (int k = 0; k < Actions.Count; k++)
                {
                    if (eraseAction((RuleAction)Actions[k], selectedRuleActions))
                    {
                        Rule.Actions.RemoveItem(Rule.Actions[((RuleAction)Actions[k]).Id]);
                    }
                }
                // Actions are re-added in list box order; kept ones retain their original object
                // but take their place from the list box.
                foreach (RuleAction action in selectedRuleActions)
                {
                    RuleAction found = null;
                    foreach (RuleAction ruleAction in Rule.Actions)
                    {
                        if (action.Name.Equals(ruleAction.Name))
                        {
                            found = ruleAction;
                            break;
                        }
                    }
                    if (found != null)
                        Rule.Actions.RemoveItem(found);
                    Rule.Actions.Add(found != null ? found : action);

                }
            }
        }

        /// <summary>
        /// Returns true, meaning remove, when no entry in the selected list has the same Name as
        /// Condition. Names, not Ids, decide, so two conditions with one name would be treated as
        /// one.
        /// </summary>
        private bool eraseCondition(RuleCondition Condition, System.Collections.ArrayList updateConditionCollection)
        {
            foreach (object rule in updateConditionCollection)
            {
                if (((RuleCondition)rule).Name == Condition.Name)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Same name-based test as eraseCondition, for actions.
        /// </summary>
        private bool eraseAction(RuleAction Action, System.Collections.ArrayList updateActionCollection)
        {
            foreach (object rule in updateActionCollection)
            {
                if (((RuleAction)rule).Name == Action.Name)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Copies every selected available action, so a multi-selection adds several. The same
        /// provider can be added again and again, each copy under a suffixed name.
        /// </summary>
        protected void btnAddRuleAction_Click(Object sender, EventArgs e)
        {
            foreach (ListItem item in this.lbAvailableRuleActions.Items)
            {
                if (item.Selected)
                {
                    addItemToList(this.lbSelectedRuleActions, item);
                }
            }
        }
        /// <summary>
        /// Appends a copy whose text is unique in the target list and keeps the value. It tries the
        /// plain text, then the text plus 2, 3 and so on. Example: with "Copy" and "Copy2" present,
        /// it checks Copy, then Copy2, then Copy3, and adds "Copy3". Unique names matter because
        /// saving matches entries by name.
        /// </summary>
        private void addItemToList(ListBox ListBox, ListItem listItem)
        {
            bool found = false;
            string itemText = listItem.Text;
            string itemValue = listItem.Value;
            int i = 2;
            while (!found)
            {
                if (ListBox.Items.FindByText(itemText) == null)
                {
                    found = true;
                }
                else
                {
                    itemText = listItem.Text + i.ToString();
                }
                i++;
            }
            ListBox.Items.Add(new ListItem(itemText, itemValue));
        }

        protected void btnRemoveRuleAction_Click(Object sender, EventArgs e)
        {
            // Walks backwards so that removing an item does not shift the indexes still to be
            // visited.
            for (int i = this.lbSelectedRuleActions.Items.Count - 1; i >= 0; i--)
            {
                ListItem item = this.lbSelectedRuleActions.Items[i];

                if (item.Selected == true)
                {
                    this.lbSelectedRuleActions.Items.Remove(item);
                }
            }
        }

        protected void btnAddRuleCondition_Click(Object sender, EventArgs e)
        {
            foreach (ListItem item in this.lbAvailableRuleConditions.Items)
            {
                if (item.Selected)
                {
                    addItemToList(this.lbSelectedRuleConditions, item);
                }
            }
        }

        /// <summary>
        /// Backward walk for the same reason as in btnRemoveRuleAction_Click.
        /// </summary>
        protected void btnRemoveRuleCondition_Click(Object sender, EventArgs e)
        {
            for (int i = this.lbSelectedRuleConditions.Items.Count - 1; i >= 0; i--)
            {
                ListItem item = this.lbSelectedRuleConditions.Items[i];
                if (item.Selected == true)
                {
                    item.Selected = false;
                    this.lbSelectedRuleConditions.Items.Remove(item);
                }
            }
        }

        /// <summary>
        /// Moves only the item at SelectedIndex, the first selected one, up by one place. With no
        /// selection, or at index 0, nothing happens. Afterwards the item is re-selected by its
        /// value.
        /// </summary>
        protected void btnMoveRuleActionUp_Click(Object sender, EventArgs e)
        {
            int index = this.lbSelectedRuleActions.SelectedIndex;
            ListItem item = this.lbSelectedRuleActions.SelectedItem;

            if (index != -1 && index - 1 >= 0)
            {
                this.lbSelectedRuleActions.Items.RemoveAt(index);
                this.lbSelectedRuleActions.Items.Insert(index - 1, item);
                this.lbSelectedRuleActions.SelectedValue = item.Value;
            }
        }

        /// <summary>
        /// Mirror of the move-up handler; the last item cannot move down.
        /// </summary>
        protected void btnMoveRuleActionDown_Click(Object sender, EventArgs e)
        {
            int index = this.lbSelectedRuleActions.SelectedIndex;
            ListItem item = this.lbSelectedRuleActions.SelectedItem;

            if (index != -1 && index + 1 < this.lbSelectedRuleActions.Items.Count)
            {
                this.lbSelectedRuleActions.Items.RemoveAt(index);
                this.lbSelectedRuleActions.Items.Insert(index + 1, item);
                this.lbSelectedRuleActions.SelectedValue = item.Value;
            }
        }

        /// <summary>
        /// Same as btnMoveRuleActionUp_Click, for the condition list.
        /// </summary>
        protected void btnMoveRuleConditionUp_Click(Object sender, EventArgs e)
        {
            int index = this.lbSelectedRuleConditions.SelectedIndex;
            ListItem item = this.lbSelectedRuleConditions.SelectedItem;

            if (index != -1 && index - 1 >= 0)
            {
                this.lbSelectedRuleConditions.Items.RemoveAt(index);
                this.lbSelectedRuleConditions.Items.Insert(index - 1, item);
                this.lbSelectedRuleConditions.SelectedValue = item.Value;
            }
        }

        /// <summary>
        /// Same as btnMoveRuleActionDown_Click, for the condition list.
        /// </summary>
        protected void btnMoveRuleConditionDown_Click(Object sender, EventArgs e)
        {
            int index = this.lbSelectedRuleConditions.SelectedIndex;
            ListItem item = this.lbSelectedRuleConditions.SelectedItem;

            if (index != -1 && index + 1 < this.lbSelectedRuleConditions.Items.Count)
            {
                this.lbSelectedRuleConditions.Items.RemoveAt(index);
                this.lbSelectedRuleConditions.Items.Insert(index + 1, item);
                this.lbSelectedRuleConditions.SelectedValue = item.Value;
            }
        }

        /// <summary>
        /// Fills the selected list only when it is empty. Each item's value is the condition's Id,
        /// so on save the condition is found again in Rule.Conditions instead of being created
        /// anew.
        /// </summary>
        private void loadSelectedConditons(ReplicationMap Map, Rule Rule)
        {
            if (lbSelectedRuleConditions.Items.Count == 0 && Rule != null && Rule.Conditions.Count > 0)
            {
                foreach (RuleCondition condition in Rule.Conditions)
                {
                    if (condition != null)
                    {
                        string tempName = condition.Name;
                        string tempValue = condition.Id.ToString();
                        lbSelectedRuleConditions.Items.Add(new ListItem(tempName, tempValue));
                    }
                }
            }
        }
        /// <summary>
        /// Same as loadSelectedConditons, for actions and lbSelectedRuleActions.
        /// </summary>
        private void loadSelectedActions(ReplicationMap Map, Rule Rule)
        {
            if (lbSelectedRuleActions.Items.Count == 0 && Rule != null && Rule.Actions.Count > 0)
            {
                foreach (RuleAction action in Rule.Actions)
                {
                    if (action != null)
                    {
                        string tempName = action.Name;
                        string tempValue = action.Id.ToString();
                        lbSelectedRuleActions.Items.Add(new ListItem(tempName, tempValue));
                    }
                }
            }
        }
    }
}
