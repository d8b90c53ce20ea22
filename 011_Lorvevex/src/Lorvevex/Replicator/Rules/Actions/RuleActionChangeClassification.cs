/*
 * Rule action that sets a replication classification on a SharePoint event. Execute always records
 * the rule status first; it then copies a classification's InternalId onto the event only when a
 * publish server is supplied and a ClassificationId has been set. ToString builds a localized
 * label that includes the classification name, or an empty name when the lookup fails.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations;




namespace Lorvevex.Replicator.Rules.Actions {
    [Serializable]
    public class RuleActionChangeClassification : RuleActionBase {
        /// <summary>
        /// The value -1 means no classification is set, and Execute leaves the event's
        /// classification alone while it stays at -1.
        /// </summary>
        private int _classificationId = -1;

        #region Public Properties

        [ExportSettings]
        public int ClassificationId {
            get {
                return _classificationId;
            }
            set {
                _classificationId = value;
            }
        }

        #endregion

        #region Public Methods
        public override void Execute(PublishServer PublishServer, ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, ReplicatorListItemEntity ListItem, Rule Rule, RuleAction RuleAction, SharePointEvents.Event SharePointEvent) {
            base.AddRuleStatus(SharePointEvent, Rule, this, Rule.Name, RuleAction);
            // When the server is null or the id is negative, only the status is recorded and
            // SharePointEvent.ClassificationId keeps its earlier value.
            if (PublishServer != null && ClassificationId > -1) {
                Classification classification = PublishServer.Classifications[ClassificationId];
                SharePointEvent.ClassificationId = classification.InternalId;
            }
        }

        public override string ToString() {
            Rule parentRule = base.ParentRuleAction.ParentRule;
            string classificationName = string.Empty;

            if (parentRule != null) {
                // Any failure while resolving the name is swallowed, so the label is still built,
                // with an empty name.
                try {
                    classificationName = parentRule.PublishServer.Classifications[ClassificationId].Name;
                }
                catch { }
            }

            return ResourceText.GetString("RULE_ACTION_CHG_CLASSIFICATION", classificationName);
        }
        #endregion
    }
}
