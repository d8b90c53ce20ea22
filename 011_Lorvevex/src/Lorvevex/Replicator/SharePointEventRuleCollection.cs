using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// The rules that acted on one captured SharePoint event, in the order they acted.
    /// </summary>
    public class SharePointEventRuleCollection : DatabaseCollection
    {
        private readonly PublishServer _publishServer;
        private readonly Event _event;
        private SharePointEventRulesDS _dsSharePointEventRules;

        internal SharePointEventRuleCollection(Replicator Replicator, PublishServer PublishServer, ReplicatorDatabase Database, Event SharePointEvent)
            : base(Replicator, Database, SharePointEvent)
        {
            _publishServer = PublishServer;
            _event = SharePointEvent;
        }

        internal PublishServer PublishServer
        {
            get { return _publishServer; }
        }

        protected List<SharePointEventRule> collection
        {
            get { return (List<SharePointEventRule>)collectionContainer; }
        }

        /// <summary>
        /// Records that a rule acted on the event; the rule comes after those already recorded. It
        /// is written by Update.
        /// </summary>
        public SharePointEventRule Add(Guid RuleId, string RuleName, string RuleStatusMessage, Guid RuleActionProviderId, string RuleActionName)
        {
            Refresh();
            SharePointEventRulesDS.SharePointEventRulesRow row = (SharePointEventRulesDS.SharePointEventRulesRow)createNewRow();
            row.EventId = _event.EventID;
            row.SequenceNumber = this.Count + 1;
            row.RuleId = RuleId;
            row.RuleName = RuleName ?? string.Empty;
            row.RuleStatusMessage = RuleStatusMessage ?? string.Empty;
            row.RuleActionProviderId = RuleActionProviderId;
            row.RuleActionName = RuleActionName ?? string.Empty;

            SharePointEventRule rule = new SharePointEventRule(this, row, true);
            addObject(rule);
            return rule;
        }

        protected override ICollection createCollectionContainer()
        {
            return new List<SharePointEventRule>();
        }

        protected override void retrieveRowsFromDB()
        {
            using (SharePointEventRulesDAL dal = new SharePointEventRulesDAL(this.Replicator, this.ReplicatorDatabase))
            {
                _dsSharePointEventRules = dal.GetSharePointEventRules(_event.EventID);
            }
        }

        internal override void loadArray()
        {
            base.loadArray();
            foreach (SharePointEventRulesDS.SharePointEventRulesRow row in _dsSharePointEventRules.SharePointEventRules.Select(string.Empty, "SequenceNumber"))
            {
                addObject(new SharePointEventRule(this, row, false));
            }
        }

        internal override void addObject(BaseObject Object)
        {
            collection.Add((SharePointEventRule)Object);
        }

        internal override void deleteObject(object Object)
        {
            collection.Remove((SharePointEventRule)Object);
        }

        internal override void saveState()
        {
            if (this.IsUpdateOK && _dsSharePointEventRules != null)
            {
                using (SharePointEventRulesDAL dal = new SharePointEventRulesDAL(this.Replicator, this.ReplicatorDatabase))
                {
                    _dsSharePointEventRules = dal.UpdateSharePointEventRules(_dsSharePointEventRules);
                }
            }
            base.saveState();
        }

        internal override DataRow createNewRow()
        {
            if (_dsSharePointEventRules == null)
                _dsSharePointEventRules = new SharePointEventRulesDS();
            return _dsSharePointEventRules.SharePointEventRules.NewSharePointEventRulesRow();
        }

        internal override DataTable Table
        {
            get { return _dsSharePointEventRules.SharePointEventRules; }
        }
    }
}
