using System;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Rules;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// A rule that acted on a SharePoint event, as recorded with the event: the rule, the status
    /// message its action left and the action's provider.
    /// </summary>
    [Serializable]
    public class SharePointEventRule : DatabaseBaseObject
    {
        internal SharePointEventRule(SharePointEventRuleCollection ParentCollection, SharePointEventRulesDS.SharePointEventRulesRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
        }

        internal SharePointEventRulesDS.SharePointEventRulesRow Row
        {
            get { return (SharePointEventRulesDS.SharePointEventRulesRow)row; }
        }

        public Guid EventId
        {
            get { return this.Row.EventId; }
        }

        /// <summary>
        /// The order in which the rule acted on the event, from 1.
        /// </summary>
        public long SequenceNumber
        {
            get { return this.Row.SequenceNumber; }
        }

        public Guid RuleId
        {
            get { return this.Row.RuleId; }
        }

        public string RuleName
        {
            get { return this.Row.IsRuleNameNull() ? string.Empty : this.Row.RuleName; }
        }

        public string RuleStatusMessage
        {
            get { return this.Row.IsRuleStatusMessageNull() ? string.Empty : this.Row.RuleStatusMessage; }
        }

        public string RuleActionName
        {
            get { return this.Row.IsRuleActionNameNull() ? string.Empty : this.Row.RuleActionName; }
        }

        /// <summary>
        /// The provider of the rule's action, looked up on the event's web application; null when
        /// it is no longer there.
        /// </summary>
        public RuleProvider RuleActionProvider
        {
            get { return ((SharePointEventRuleCollection)this.parentCollection).PublishServer.RuleProviders.GetRuleProviderByID(this.Row.RuleActionProviderId); }
        }
    }
}
