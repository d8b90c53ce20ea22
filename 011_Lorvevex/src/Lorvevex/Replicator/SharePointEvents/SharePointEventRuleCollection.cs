/*
 * Holds the records of the rules that acted on one event, each wrapped as a SharePointEventRule in
 * an ArrayList in dataset order. The one dataset field links the steps: retrieveRowsFromDB reads
 * it through SharePointEventRulesDAL by the parent event's ID, loadArray wraps its rows, Add
 * creates it when nothing was read and appends to it, and saveState writes it back.
 */
using System;
using System.Collections;
using System.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// The rules that acted on one SharePoint event, in the order they acted.
    /// </summary>
    public class SharePointEventRuleCollection : DatabaseCollection
    {
        /// <summary>
        /// Kept so each SharePointEventRule can look up its action provider on this publish server.
        /// </summary>
        private readonly PublishServer _publishServer;
        /// <summary>
        /// Null until rows are read or Add first runs; while it is null, saveState writes nothing.
        /// </summary>
        private SharePointEventRulesDS _dsSharePointEventRules;

        internal SharePointEventRuleCollection(Replicator Replicator, PublishServer PublishServer, ReplicatorDatabase Database, Event ParentEvent)
            : base(Replicator, Database, ParentEvent)
        {
            this._publishServer = PublishServer;
        }

        internal PublishServer PublishServer
        {
            get { return this._publishServer; }
        }

        /// <summary>
        /// The event passed to the base constructor as the parent object.
        /// </summary>
        private Event ParentEvent
        {
            get { return (Event)this._ParentObject; }
        }

        protected override ICollection createCollectionContainer()
        {
            return new ArrayList();
        }

        protected override void retrieveRowsFromDB()
        {
            using (SharePointEventRulesDAL dal = new SharePointEventRulesDAL(this.Replicator, this.ReplicatorDatabase))
            {
                this._dsSharePointEventRules = dal.GetSharePointEventRules(this.ParentEvent.EventID);
            }
        }

        internal override void loadArray()
        {
            base.loadArray();
            foreach (SharePointEventRulesDS.SharePointEventRulesRow row in this._dsSharePointEventRules.SharePointEventRules)
            {
                // Rows already marked Deleted are not wrapped, so a rule removed before saving
                // does not show up again.
                if (row.RowState != DataRowState.Deleted)
                {
                    this.addObject(new SharePointEventRule(this, row, false));
                }
            }
        }

        internal override void addObject(BaseObject Object)
        {
            ((IList)this.collectionContainer).Add(Object);
        }

        /// <summary>
        /// Records that a rule acted on the event; it takes the next sequence number.
        /// </summary>
        public SharePointEventRule Add(Guid RuleId, string RuleName, string RuleStatusMessage, Guid RuleActionProviderId, string RuleActionName)
        {
            // A collection that was never read gets an empty dataset here, so rules can be
            // recorded on an event before anything is loaded.
            if (this._dsSharePointEventRules == null)
            {
                this._dsSharePointEventRules = new SharePointEventRulesDS();
            }

            SharePointEventRulesDS.SharePointEventRulesRow row = this._dsSharePointEventRules.SharePointEventRules.NewSharePointEventRulesRow();
            row.EventId = this.ParentEvent.EventID;
            // Numbers follow the count held now: with two rules already listed, the new one gets
            // 3.
            row.SequenceNumber = this.Count + 1;
            row.RuleId = RuleId;
            row.RuleName = RuleName;
            row.RuleStatusMessage = RuleStatusMessage;
            row.RuleActionProviderId = RuleActionProviderId;
            row.RuleActionName = RuleActionName;

            SharePointEventRule rule = new SharePointEventRule(this, row, true);
            this.addObject(rule);
            return rule;
        }

        internal override void saveState()
        {
            if (this.IsUpdateOK && this._dsSharePointEventRules != null)
            {
                using (SharePointEventRulesDAL dal = new SharePointEventRulesDAL(this.Replicator, this.ReplicatorDatabase))
                {
                    // The dataset the DAL returns replaces the one held, so later saves and reads
                    // use it.
                    this._dsSharePointEventRules = dal.UpdateSharePointEventRules(this._dsSharePointEventRules);
                }
            }
            // The base save runs whether or not rules were written.
            base.saveState();
        }

        /// <summary>
        /// Both this and Table need the dataset to exist already, through a read or an earlier Add.
        /// </summary>
        internal override DataRow createNewRow()
        {
            return this._dsSharePointEventRules.SharePointEventRules.NewSharePointEventRulesRow();
        }

        internal override DataTable Table
        {
            get { return this._dsSharePointEventRules.SharePointEventRules; }
        }

        public SharePointEventRule this[int index]
        {
            get { return (SharePointEventRule)((IList)this.collectionContainer)[index]; }
        }
    }
}
