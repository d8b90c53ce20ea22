/*
 * Rule action whose Execute only records a rule status on the event through AddRuleStatus and
 * changes no other event data. ToString returns its localized label.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Replicator.Entities;

namespace Lorvevex.Replicator.Rules.Actions {
    [Serializable]
    public class RuleActionStopRuleProcessing : RuleActionBase {
        #region Public Methods

        public override void Execute(PublishServer PublishServer, ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, ReplicatorListItemEntity ListItem, Rule Rule, RuleAction RuleAction, SharePointEvents.Event SharePointEvent) {
            base.AddRuleStatus(SharePointEvent, Rule, this, Rule.Name, RuleAction);
        }

        /// <summary>
        /// The label comes only from a fixed resource key, so it does not depend on any settings.
        /// </summary>
        public override string ToString() {
            return ResourceText.GetString("RULE_ACTION_STOP_RULE_PROCESSING");
        }
        #endregion
    }
}
