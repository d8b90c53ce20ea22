/*
 * Rule action that records a skip status naming the rule on every event except one with type id
 * 950, which passes with no status.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

using Brabefen.Replicator.Entities;
using Brabefen.Replicator.XmlSerialization;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.Rules.Actions
{
    [Serializable] 
    public class RuleActionSkipEvent : RuleActionBase
    {
        public override void Execute(PublishServer PublishServer, ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, ReplicatorListItemEntity ListItem, Rule Rule, RuleAction RuleAction, SharePointEvents.Event SharePointEvent)
        {
            // Type id 950 is exempt here, as it is in the delete-remote action.
            if(SharePointEvent.EventTypeId != 950)
            {
                AddRuleStatus(SharePointEvent, Rule, this, ResourceText.GetString("EVENT_SKIPPED_BECAUSE_OF_RULE", Rule.Name), RuleAction);
            }
        }

        public override string ToString()
        {
            return (ResourceText.GetString("RULE_ACTION_SKIP_EVENT"));
        }
    }
}
