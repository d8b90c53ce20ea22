/*
 * Edits a rule action that overrides replication destinations by moving replication connections
 * and replication groups between paired available and selected list boxes. LoadRuleData fills each
 * available list once, from the map's servers and from the publish server's groups that share the
 * map family's replication mode. It then moves the action's saved names into the selected lists.
 * The add and remove button handlers move selected items between the paired lists on postback.
 * SaveRuleData copies the selected values into the action's name lists and empties all four list
 * boxes, so the next LoadRuleData rebuilds them from scratch.
 */
using System;
using System.Collections;

using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator.RuleUserControls
{

    public class RuleActionOverrideDestination_UC : ReplicatorUserControl, IRuleActionUserControl
    {
        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleActionSettings;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlActionName;
        protected TextBox txtName;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlActionType;
        protected Label lblDesc;
        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleActionRepGroups;
        protected ListBox lbAvailableReplicationGroups;
        protected Button btnAddReplicationGroup;
        protected Button btnRemoveReplicationGroup;
        protected Label lblReplicateToGroup;
        protected ListBox lbSelectedReplicationGroups;
        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionRuleActionRepConns;
        protected ListBox lbAvailableReplicationConnections;
        protected Button btnAddReplicationConnection;
        protected Button btnRemoveReplicationConnection;
        protected Label lblReplicateToConnections;
        protected ListBox lbSelectedReplicationConnections;

        /// <summary>
        /// Labels are set only on the first request; list contents come from LoadRuleData.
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
            InputFormSectionRuleActionSettings.Title = GetString("RULE_ACTION_OVERRIDE_TITLE");
            InputFormSectionRuleActionSettings.Description = GetString("CFGRULE_ACTOVERRIDECONNRULE_DESC");

            lblDesc.Text = GetString("CFGRULE_ACTOVERRIDECONNRULE_LBLDESC");
            InputFormControlActionName.LabelText = GetString("RULE_ACTION_NAME");

            InputFormSectionRuleActionRepGroups.Title = GetString("RULE_REPLICATION_GROUPS");
            InputFormSectionRuleActionRepGroups.Description = GetString("CFGRULE_ACTOVERRIDECONNGRPS_DESC");

            InputFormSectionRuleActionRepConns.Title = GetString("RULE_REPLICATION_CONNECTIONS");
            InputFormSectionRuleActionRepConns.Description = GetString("CFGRULE_ACTOVERRIDECONNCONNS_DESC");
        }

        #region IRuleActionUserControl Members

        /// <summary>
        /// Action must not be null, because Action.Action is read before anything else; an action
        /// of another type leaves the form untouched.
        /// </summary>
        public void LoadRuleData(ReplicationMap Map, Rule Rule, Rules.Actions.RuleAction Action)
        {
            if (Action.Action is Rules.Actions.RuleActionOverrideDestination)
            {
                txtName.Text = Action.Name;
                InputFormControlActionType.LabelText = GetString("ACTION_TYPE", GetRuleActionText(Action.ActionType.Name, Action.ActionType.FullName));
                Rules.Actions.RuleActionOverrideDestination r = (Rules.Actions.RuleActionOverrideDestination)Action.Action;
                // Available lists are filled only while empty, so repeated loads on postback do
                // not duplicate entries.
                if (lbAvailableReplicationConnections.Items.Count == 0)
                {
                    foreach (ReplicationMapServer server in Map.Servers)
                    {
                        // Connections are identified by server name, which serves as both text and
                        // value and is what SaveRuleData stores.
                        lbAvailableReplicationConnections.Items.Add(new ListItem(server.Server.Name, server.Server.Name));
                    }
                }
                if (lbAvailableReplicationGroups.Items.Count == 0)
                {
                    // Only groups whose mode matches the map family's own replication group are
                    // offered.
                    Lorvevex.Replicator.ReplicationGroup.ReplicationMode mode = ((Lorvevex.Replicator.ReplicationGroup)Map.Family.ReplicationGroup).Mode;
                    foreach (Lorvevex.Replicator.ReplicationGroup grp in Map.PublishServer.ReplicationGroups)
                    {
                        if (grp.Mode == mode)
                        {
                            lbAvailableReplicationGroups.Items.Add(new ListItem(grp.Name, grp.Name));
                        }
                    }
                }

                // Both calls run after the available lists are filled, because they remove the
                // saved names from those lists.
                loadSelectedConnections(Map, Rule, r);
                loadSelectedGroups(Map, Rule, r);
            }
        }

        /// <summary>
        /// Runs only when nothing is selected yet and the action has saved names, so it does not
        /// add to a selection made on an earlier postback.
        /// </summary>
        private void loadSelectedConnections(ReplicationMap Map, Rule Rule, Rules.Actions.RuleActionOverrideDestination ruleAction)
        {
            if (lbSelectedReplicationConnections.Items.Count == 0 &&
                ruleAction.ReplicationConnectionNames != null &&
                ruleAction.ReplicationConnectionNames.Count > 0)
            {
                //populate the controls with the existing data from ruleAction.ReplicationConnectionNames
                foreach (string strName in ruleAction.ReplicationConnectionNames)
                {
                    lbSelectedReplicationConnections.Items.Add(new ListItem(strName, strName));
                    // remove the selected connections from the list of available connections
                    foreach (ListItem li in lbSelectedReplicationConnections.Items)
                    {
                        // Remove matches by item text and value, not by instance, and removing an
                        // absent item does nothing. With saved S1, S2 and available S1, S2, S3,
                        // the first pass removes S1, the second removes S2, and only S3 stays
                        // available. A saved name that is no longer offered still shows as
                        // selected.
                        lbAvailableReplicationConnections.Items.Remove(li);
                    }
                }
            }
        }

        /// <summary>
        /// Same rules as loadSelectedConnections, applied to replication group names.
        /// </summary>
        private void loadSelectedGroups(ReplicationMap Map, Rule Rule, Rules.Actions.RuleActionOverrideDestination ruleAction)
        {
            if (lbSelectedReplicationGroups.Items.Count == 0 &&
                ruleAction.ReplicationGroupNames != null &&
                ruleAction.ReplicationGroupNames.Count > 0)
            {
                //populate the controls with the existing data from ruleAction.ReplicationGroupNames
                foreach (string strName in ruleAction.ReplicationGroupNames)
                {
                    lbSelectedReplicationGroups.Items.Add(new ListItem(strName, strName));
                    // remove the selected groups from the list of available groups
                    foreach (ListItem li in lbSelectedReplicationGroups.Items)
                    {
                        lbAvailableReplicationGroups.Items.Remove(li);
                    }
                }
            }

        }

        /// <summary>
        /// Action must not be null. Each name list is cleared and reused when it already has
        /// entries, or replaced with a new ArrayList when it is null or empty, so both lists exist
        /// afterwards even if nothing is selected.
        /// </summary>
        public void SaveRuleData(ReplicationMap Map, ref Rule Rule, ref Rules.Actions.RuleAction Action)
        {
            if (Action.Action is Rules.Actions.RuleActionOverrideDestination)
            {
                Action.Name = txtName.Text;
                Rules.Actions.RuleActionOverrideDestination ruleAction = (Rules.Actions.RuleActionOverrideDestination)Action.Action;
                if (ruleAction.ReplicationConnectionNames != null && ruleAction.ReplicationConnectionNames.Count > 0)
                {
                    ruleAction.ReplicationConnectionNames.Clear();
                }
                else
                {
                    ruleAction.ReplicationConnectionNames = new ArrayList();
                }

                if (ruleAction.ReplicationGroupNames != null && ruleAction.ReplicationGroupNames.Count > 0)
                {
                    ruleAction.ReplicationGroupNames.Clear();
                }
                else
                {
                    ruleAction.ReplicationGroupNames = new ArrayList();
                }
                //save the values from the controls into ruleAction.ReplicationConnectionNames
                foreach (ListItem li in lbSelectedReplicationConnections.Items)
                {
                    // The stored values are the items' values, which LoadRuleData set equal to the
                    // names.
                    ruleAction.ReplicationConnectionNames.Add(li.Value);
                }
                foreach (ListItem li in lbSelectedReplicationGroups.Items)
                {
                    ruleAction.ReplicationGroupNames.Add(li.Value);
                }
                // Emptying all four lists makes the next LoadRuleData repopulate the available
                // lists, since it fills them only while empty.
                lbSelectedReplicationGroups.Items.Clear();
                lbSelectedReplicationConnections.Items.Clear();
                lbAvailableReplicationConnections.Items.Clear();
                lbAvailableReplicationGroups.Items.Clear();
            }
        }

        #endregion

        /// <summary>
        /// Selected items are collected first and removed after the loop, because removing from
        /// Items while enumerating it would throw InvalidOperationException. Each moved item is
        /// deselected so it does not arrive selected in the other list.
        /// </summary>
        protected void btnAddReplicationGroup_Click(object sender, EventArgs e)
        {
            ArrayList alToRemove = new ArrayList();
            foreach (ListItem li in lbAvailableReplicationGroups.Items)
            {
                if (li.Selected)
                {
                    alToRemove.Add(li);
                    li.Selected = false;
                    lbSelectedReplicationGroups.Items.Add(li);
                }
            }
            foreach (ListItem li in alToRemove)
            {
                lbAvailableReplicationGroups.Items.Remove(li);
            }
        }

        /// <summary>
        /// Reverse of btnAddReplicationGroup_Click: moves selected groups back to the available
        /// list with the same collect-then-remove order.
        /// </summary>
        protected void btnRemoveReplicationGroup_Click(object sender, EventArgs e)
        {
            ArrayList alToRemove = new ArrayList();
            foreach (ListItem li in lbSelectedReplicationGroups.Items)
            {
                if (li.Selected)
                {
                    alToRemove.Add(li);
                    li.Selected = false;
                    lbAvailableReplicationGroups.Items.Add(li);
                }
            }
            foreach (ListItem li in alToRemove)
            {
                lbSelectedReplicationGroups.Items.Remove(li);
            }
        }

        /// <summary>
        /// Same move as for groups, from available to selected connections, deselecting each item
        /// as it moves.
        /// </summary>
        protected void btnAddReplicationConnection_Click(object sender, EventArgs e)
        {
            ArrayList alToRemove = new ArrayList();
            foreach (ListItem li in lbAvailableReplicationConnections.Items)
            {
                if (li.Selected)
                {
                    alToRemove.Add(li);
                    li.Selected = false;
                    lbSelectedReplicationConnections.Items.Add(li);
                }
            }
            foreach (ListItem li in alToRemove)
            {
                lbAvailableReplicationConnections.Items.Remove(li);
            }
        }

        /// <summary>
        /// Moves selected connections back to the available list, removing them only after the
        /// enumeration has finished.
        /// </summary>
        protected void btnRemoveReplicationConnection_Click(object sender, EventArgs e)
        {
            ArrayList alToRemove = new ArrayList();
            foreach (ListItem li in lbSelectedReplicationConnections.Items)
            {
                if (li.Selected)
                {
                    alToRemove.Add(li);
                    li.Selected = false;
                    lbAvailableReplicationConnections.Items.Add(li);
                }
            }
            foreach (ListItem li in alToRemove)
            {
                lbSelectedReplicationConnections.Items.Remove(li);
            }
        }

    }
}
