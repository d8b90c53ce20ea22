/*
 * Rule action that directs a SharePoint event to a fixed set of replication connections and
 * groups, given by name. Execute records the rule status. If the event names a specific server,
 * that server is loaded first. Execute then passes each configured connection name to
 * AddConnection and each group name to AddGroup. UpdateConnectionInformation comes last, so it
 * sees every addition made in that run. ImportSettings appends names read from XML to the two
 * lists. SecondaryDescription shows both lists as quoted, comma-separated text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Collections;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations;
using Brabefen.Licensing;


namespace Lorvevex.Replicator.Rules.Actions {
    [Serializable]
    public class RuleActionOverrideDestination : RuleActionBase {
        public enum OverRideTypes {
            Connection,
            Group
        }

        /// <summary>
        /// Both lists must hold only strings, because every reader casts each element to string in
        /// a foreach, and any other element type throws InvalidCastException.
        /// </summary>
        ArrayList _replicationGroupNames = new ArrayList();
        ArrayList _replicationConnectionNames = new ArrayList();

        #region Public Properties

        /// <summary>
        /// The setter accepts null. Execute and the formatters check for null before iterating, and
        /// ImportSettings creates a new list when it finds null.
        /// </summary>
        [ExportSettings]
        public ArrayList ReplicationGroupNames {
            get { 
                return _replicationGroupNames;
            }
            set {
                _replicationGroupNames = value;
            }
        }

        [ExportSettings]
        public ArrayList ReplicationConnectionNames {
            get {
                return _replicationConnectionNames;
            }
            set {
                _replicationConnectionNames = value;
            }
        }

        #endregion

        #region Public Methods

        public override void Execute(PublishServer PublishServer, ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, ReplicatorListItemEntity ListItem, Rule Rule, RuleAction RuleAction, SharePointEvents.Event SharePointEvent) {
            base.AddRuleStatus(SharePointEvent, Rule, this, Rule.Name, RuleAction);

            // Let's first check to see if this Rule has a SpecificServer defined
            // when that RuleAction came in.  If so, we prime the ConnectionCache
            // and GroupCache with the ONLY Group and Connection we want added
            // to the SharePointEvent.  End result of which, this event can go
            // to 1 and only 1 destination.
            if (!string.IsNullOrEmpty(SharePointEvent.SpecificServer)) {
                loadSpecificConnectionsAndGroups(SharePointEvent.SpecificServer);
            }

            #region If we have at least 1 Replication Connection
            // Now add additional ones, as they are encountered.
            if (ReplicationConnectionNames != null && ReplicationConnectionNames.Count > 0) {
                // Connections are added before groups, each in list order. A duplicate name is
                // passed to AddConnection again.
                foreach (string name in ReplicationConnectionNames) {
                    AddConnection(PublishServer, name);
                }
            }
            #endregion
            #region If we have at least 1 Group defined, let's ADD it to the SharePointEvent
            if (ReplicationGroupNames != null && ReplicationGroupNames.Count > 0) {
                foreach (string groupName in ReplicationGroupNames) {
                    AddGroup(PublishServer, groupName);
                }
            }
            #endregion

            // Update the Connection and Group identity information on the event.
            UpdateConnectionInformation(SharePointEvent);
        }

        public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings) {
            // Base settings are imported first. The name lists below are appended to and never
            // cleared, so importing into an instance that already has names keeps those names and
            // can add duplicates.
            base.ImportSettings(xmlNS, Node, ImportSettings);

            if (Node != null) {
                XmlNode nodeRepGroupNames = RetrieveChildNodeFromNode(xmlNS, "Rep:ReplicationGroupNames", Node);

                if (nodeRepGroupNames != null) {
                    // Each child element adds one entry taken from its Value setting. For example,
                    // three child nodes add three names, whatever their order or content.
                    foreach (XmlNode child in nodeRepGroupNames.ChildNodes) {
                        string val = retrieveSetting<string>("Value", child);

                        // The list is recreated here because the property setter may have set it
                        // to null.
                        if (_replicationGroupNames == null) {
                            _replicationGroupNames = new ArrayList();
                        }
                        _replicationGroupNames.Add(val);
                    }
                }

                XmlNode nodeRepConnNames = RetrieveChildNodeFromNode(xmlNS, "Rep:ReplicationConnectionNames", Node);

                if (nodeRepConnNames != null) {

                    foreach (XmlNode child in nodeRepConnNames.ChildNodes) {
                        string val = retrieveSetting<string>("Value", child);

                        if (_replicationConnectionNames == null) {
                            _replicationConnectionNames = new ArrayList();
                        }
                        _replicationConnectionNames.Add(val);
                    }
                }
            }
        }

        public override string ToString() {
            return ResourceText.GetString("RULE_ACTION_OVERRIDE_DESTINATION");
        }

        public override string[] SecondaryDescription() {
            // Slot 0 holds the connection text and slot 1 holds the group text. Each is placed
            // into a resource format string through string.Format.
            string[] description = new string[2];
            string connections = RetrieveConnectionsListAsString();
            string groups = RetrieveReplicationGroupListAsString();
            description[0] = string.Format(ResourceText.GetString("RULE_OVERRIDE_CONNECTION_LIST"), connections);
            description[1] = string.Format(ResourceText.GetString("RULE_OVERRIDE_GROUP_LIST"), groups);
            return description;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the quoted list by appending each name wrapped in quotes and followed by a comma,
        /// then removing the last comma. For names A and B, the loop yields "A","B", and the result
        /// is "A","B". An empty or null list gives an empty string.
        /// </summary>
        private string RetrieveConnectionsListAsString() {
            string results = string.Empty;
            Rule parentRule = base.ParentRuleAction.ParentRule;

            if (ReplicationConnectionNames != null && ReplicationConnectionNames.Count > 0) {
                foreach (string connName in ReplicationConnectionNames) {
                    results += "\"" + connName + "\",";
                }
            }

            if (results.EndsWith(Convert.ToString(','))) {
                results = results.Substring(0, results.Length - 1);
            }
            return results;
        }

        /// <summary>
        /// Uses the same formatting as the connection list. For a single group G, the loop yields
        /// "G", and the trimmed result is "G".
        /// </summary>
        private string RetrieveReplicationGroupListAsString() {
            string results = string.Empty;
            Rule parentRule = base.ParentRuleAction.ParentRule;

            if (ReplicationGroupNames != null && ReplicationGroupNames.Count > 0) {
                foreach (string groupName in ReplicationGroupNames) {
                    results += "\"" + groupName + "\",";
                }
            }

            if (results.EndsWith(Convert.ToString(','))) {
                results = results.Substring(0, results.Length - 1);
            }

            return results;
        }
        #endregion
    }
}
