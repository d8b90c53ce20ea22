/*
 * Rule action for events whose type id is not 2, 950 or 7: it records that the rule skipped the
 * event. When the event is list-scoped under a ReplicationMap, it also queues a list-item event
 * with type id 950 in its place, using the same list item as both entities and source data tagged
 * with the rule's name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

using Microsoft.SharePoint;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.XmlSerialization;
using Brabefen.EntityOperations.SOM;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.Rules.Actions
{
    [Serializable]
    public class RuleActionDeleteRemote : RuleActionBase
    {
        public override void Execute(PublishServer PublishServer, ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, ReplicatorListItemEntity ListItem, Rule Rule, RuleAction RuleAction, SharePointEvents.Event SharePointEvent)
        {
            // Events with type id 2, 950 or 7 pass through untouched, and no status is recorded
            // for them.
            if (SharePointEvent.EventTypeId != 2 && SharePointEvent.EventTypeId != 950 && SharePointEvent.EventTypeId != 7)
            {
                AddRuleStatus(SharePointEvent, Rule, this, ResourceText.GetString("EVENT_SKIPPED_BECAUSE_OF_RULE", Rule.Name), RuleAction);
                // The skip status is recorded even when no replacement event is queued below, for
                // example when ListID is empty.
                if (SharePointEvent.ReplicationMap != null && SharePointEvent.ReplicationMap is ReplicationMap)
                {
                    ReplicationMap replicationMap = (ReplicationMap)SharePointEvent.ReplicationMap;
                    if (SharePointEvent.ListID != Guid.Empty)
                    {
                        ReplicatorListEntity entityList = SharePointEvent.SourceList;
                        int deleteListItemEventType = 950;
                        string deleteSourceData = SharePointEvent.SourceData;
                        string deleteDescription = SharePointEvent.Description;

                        Lorvevex.Replicator.SharePointEvents.ListItemEvent originalEvent = (Lorvevex.Replicator.SharePointEvents.ListItemEvent)SharePointEvent;
                        ReplicatorListItemEntity listItem;

                        // Text with a colon but no leading "0:" gets a "0:" prefix, so "a:b"
                        // becomes "0:a:b". Text that already starts with "0:", or that has no
                        // colon, is kept as it is.
                        if (!string.IsNullOrEmpty(deleteSourceData))
                        {
                            if (deleteSourceData.StartsWith("0:"))
                            {
                                deleteSourceData = SharePointEvent.SourceData;
                            }
                            else if (deleteSourceData.Contains(":"))
                            {
                                deleteSourceData = ("0:" + SharePointEvent.SourceData);
                            }
                        }
                        else if (entityList.GetSPList().BaseTemplate == SPListTemplateType.DiscussionBoard)
                        {
                            // Empty source data on a discussion board is rebuilt from the item
                            // URL: web "/sites/a" and item "Lists/D/x" give
                            // "1:/sites/a/Lists/D/x". A root web "/" adds no prefix.
                            string webUrl = Web.ServerRelativeUrl;
                            if (webUrl != null && webUrl.Length > 1)
                            {
                                webUrl = webUrl + "/";
                            }
                            else
                            {
                                webUrl = "";
                            }

                            deleteSourceData = ("1:" + webUrl + originalEvent.SourceListItem.Url);
                        }

                        // Every path ends by appending ":" and the rule name, so "0:a:b" under
                        // rule R becomes "0:a:b:R". Empty data outside a discussion board becomes
                        // ":R".
                        deleteSourceData = (deleteSourceData + (":" + Rule.Name));

                        listItem = new ReplicatorListItemEntity();
                        listItem.SetSPListItem(entityList, originalEvent.SourceListItem);

                        // The same entity is passed as both the old and the new item, with type id
                        // 950 and the default classification.
                        PublishServer.Connection.AddEvent(SharePointEvent.ReplicationMap, listItem, listItem, EventGroupIds.ListItemEvents, deleteListItemEventType, deleteSourceData, true, string.Empty, PublishServer.Classifications.DefaultClassification.InternalId);   
                    }
                }
            }
        }

        public override string ToString()
        {
            return (ResourceText.GetString("RULE_ACTION_DELETE_REMOTE"));
        }
    }
}
