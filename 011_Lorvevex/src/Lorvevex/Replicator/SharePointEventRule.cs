using System;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Rules;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// A rule that acted on a captured SharePoint event (a row of the SharePointEventRules table):
    /// the rule, the action it took and the status message it left.
    /// </summary>
    [Serializable]
    [DataBound]
    public class SharePointEventRule : DatabaseBaseObject
    {
        [DataBound]
        private Guid _eventId;
        [DataBound]
        private int _sequenceNumber;
        [DataBound]
        private Guid _ruleId;
        [DataBound]
        private string _ruleName = string.Empty;
        [DataBound]
        private string _ruleStatusMessage = string.Empty;
        [DataBound]
        private Guid _ruleActionProviderId;
        [DataBound]
        private string _ruleActionName = string.Empty;

        internal SharePointEventRule(SharePointEventRuleCollection ParentCollection, SharePointEventRulesDS.SharePointEventRulesRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
        }

        public Guid EventId
        {
            get { return _eventId; }
        }

        /// <summary>
        /// Order in which the rules acted on the event.
        /// </summary>
        public int SequenceNumber
        {
            get { return _sequenceNumber; }
        }

        public Guid RuleId
        {
            get { return _ruleId; }
        }

        public string RuleName
        {
            get { return _ruleName; }
        }

        public string RuleStatusMessage
        {
            get { return _ruleStatusMessage; }
        }

        public string RuleActionName
        {
            get { return _ruleActionName; }
        }

        /// <summary>
        /// The provider of the action the rule took, looked up among the publishing server's rule
        /// providers; null when the provider is no longer registered.
        /// </summary>
        public RuleProvider RuleActionProvider
        {
            get
            {
                SharePointEventRuleCollection rules = (SharePointEventRuleCollection)this.ParentCollection;
                return rules.PublishServer.RuleProviders.GetRuleProviderByID(_ruleActionProviderId);
            }
        }
    }
}
