/*
 * Turns one SharePoint events data row into the matching Event subclass, choosing the class from
 * the row's Event code and, for some codes, its SubEvent, ListTemplateType, ListID or SourceData.
 * The public overload builds a fresh row inside a new EventCollection that has its own Replicator,
 * and sets the codes on it. It then passes the row to the internal overload, which does all of the
 * selection, and finally attaches the replication map to the result. Some classes are built
 * directly; others are built from a type name through WSSVersionHelper.CreateInstance, so their
 * types are resolved only when that branch runs. Codes that no case lists are handed to the
 * replicator's registered event list, which builds the class.
 */
using System;
using System.Xml.Serialization;

using Brabefen.Replicator;
using Brabefen.Replicator.Utilities;

using btmodels = Lorvevex.Replicator.BusinessEntities.SharePointEventsDS;

namespace Lorvevex.Replicator.SharePointEvents
{
    public class EventFactory
    {
        /// <summary>
        /// Holds 600, the same value the list-item branch compares ListTemplateType against when it
        /// picks ExternalListItemEvent.
        /// </summary>
        private const int LIST_TEMPLATE_EXTERNAL = 600;

        /// <summary>
        /// For example, Event 100 with the defaults gives SubEvent 0 and ListTemplateType 0, and
        /// the internal overload returns a ListEvent.
        /// </summary>
        public static Event CreateSharePointEvent(Brabefen.Events.Interfaces.IReplicationMap ReplicationMap,
            int Event, int SubEvent = 0, int ListTemplateType = 0)
        {
            var x = new EventCollection();
            // The collection needs a Replicator, because the default branch of the internal
            // overload looks up unlisted codes through
            // ParentCollection.Replicator.ReplicatorEventsList.
            x.Replicator = new Lorvevex.Replicator.Replicator();
            // createNewRow has to return a SharePointEventsRow, or this cast throws.
            var y = (Lorvevex.Replicator.BusinessEntities.SharePointEventsDS.SharePointEventsRow) x.createNewRow();

            y.Event = Event;
            y.SubEvent = SubEvent;
            y.ListTemplateType = ListTemplateType;

            // Passing true tells the event constructors that the row was just created rather than
            // read from stored data.
            var evt = CreateSharePointEvent(x, y, true);
            // The map is set only after construction, so no constructor sees it.
            evt.ReplicationMap = ReplicationMap;

            return evt;
        }

        /// <summary>
        /// Every class gets the same three arguments: the collection, the row and the new-row flag.
        /// The result is null when code 3301 carries a SubEvent that its inner switch does not
        /// list.
        /// </summary>
        internal static Event CreateSharePointEvent(EventCollection ParentCollection, btmodels.SharePointEventsRow Row, bool bNewDSRow)
        {
            Event oEvent = null;
            string eventName = string.Empty;
            switch(Row.Event)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                case 950:
                case 4100:
                case 4101:
                case 4102:
                    // This test runs before the version check, so Event 2 with ListTemplateType
                    // 600 gives an ExternalListItemEvent on any version.
                    if (Row.ListTemplateType == 600)
                    {
                        oEvent = (ExternalListItemEvent)Brabefen.Replicator.Utilities.WSSVersionHelper.CreateInstance(typeof(ExternalListItemEvent).FullName, new object[] { ParentCollection, Row, bNewDSRow });
                        break;
                    }
                    // A major version above 12 selects the WSS40 ListItemEvent by name, so 14
                    // picks that class. A version of 12 or less uses this assembly's
                    // ListItemEvent.
                    eventName = ((int)Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion > 12)
                        ? "Brabefen.Replicator.WSS40.SharePointEvents.ListItemEvent"
                        : typeof(ListItemEvent).FullName;
                    oEvent = (Event)Brabefen.Replicator.Utilities.WSSVersionHelper.CreateInstance(eventName,
                        new object[] { ParentCollection, Row, bNewDSRow });
                    break;
                case 4000:
                case 4001:
                    // The WSS40 class is used only when ListID is Guid.Empty and SourceData has no
                    // comma. A non-empty ListID, or SourceData such as "a,b", falls through to the
                    // Brabefen WorkflowAssociationEvent built directly.
                    if(System.Guid.Empty == Row.ListID && !Row.SourceData.Contains(","))
                    {
                        oEvent = (Event)Brabefen.Replicator.Utilities.WSSVersionHelper.CreateInstance("Brabefen.Replicator.WSS40.SharePointEvents.WorkflowAssociationEvent",
                        new object[] { ParentCollection, Row, bNewDSRow });
                    }
                    else
                    {
                        oEvent = new Brabefen.Replicator.SharePointEvents.WorkflowAssociationEvent(ParentCollection, Row, bNewDSRow);
                    }
                    break;
                case 100:
                case 101:
                case 102:
                case 103:
                    oEvent = new ListEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 3301:
                    // SubEvent 0 gives a ListItemEvent, and 1 or 2 gives a WebEvent. Any other
                    // value leaves oEvent null.
                    switch (Row.SubEvent)
                    {
                        case 0:
                            oEvent = new ListItemEvent(ParentCollection, Row, bNewDSRow);
                            break;
                        case 1://First Stage Recyclebin
                            oEvent = new WebEvent(ParentCollection, Row, bNewDSRow);
                            break;
                        case 2://Second Stage Recyclebin
                            oEvent = new WebEvent(ParentCollection, Row, bNewDSRow);
                            break;
                        default:
                            break;
                    }
                    break;

                case 300:
                case 301:
                case 302:
                    oEvent = new WebUserEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 400:
                case 401:
                case 402:
                    oEvent = new WebRoleEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 600:
                case 601:
                case 602:
                    oEvent = new WebPermissionEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 500:
                case 501:
                case 502:
                    oEvent = new WebGroupEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 4300:
                case 4301:
                case 4302:
                    oEvent = new WebAlertEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 800:
                case 801:
                case 802:
                    oEvent = new SiteEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 700:
                case 701:
                case 702:
                case 3100:
                case 3101:
                case 3102:
                case 3200:
                case 3201:
                case 3202:
                    oEvent = new WebEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 703:
                case 704:
                case 705:
                    oEvent = new WebFileEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 900:
                case 901:
                case 910:
                case 911:
                case 912:
                    oEvent = new ReplicationMapEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 4400:
                    oEvent = new FeatureUpdateEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 9000:
                case 9001:
                case 9002:
                case 9003:
                    oEvent = new ViewEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 9030:
                    oEvent = new WebPartEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 9010:
                case 9015:
                case 9016:
                case 9017:
                case 9018:
                case 9019:
                case 9020:
                    oEvent = new PPEvent(ParentCollection, Row, bNewDSRow);
                    break;
                // Code 7100 below also produces a SocialEvent.
                case 7000:
                case 7001:
                case 7002:
                case 7010:
                    oEvent = new SocialEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 7100:
                    oEvent = new SocialEvent(ParentCollection, Row, bNewDSRow);
                    break;
                case 970:
                case 980:
                    oEvent = new ReplicatorAdminFarmEvent(ParentCollection, Row, bNewDSRow);
                    break;

                //2010 only, load dynamically to prevent exceptions at 2007
                case 6000:
                    oEvent = (Event)Brabefen.Replicator.Utilities.WSSVersionHelper.CreateInstance("Brabefen.Replicator.WSS40.SharePointEvents.TermStoreEvent",
                        new object[] { ParentCollection, Row, bNewDSRow });
                    break;
                //Content Editor WC (MSF 15) only, load dynamically to prevent exceptions for non-MSF and/or non-CE2013 environments
                case 6010:
                    // This call passes an explicit assembly name, unlike the other by-name
                    // creations, so the type is looked up in the MSF15 assembly.
                    oEvent = (Event)Brabefen.Replicator.Utilities.WSSVersionHelper.CreateInstance(
                        "Brabefen.Replicator.MSF15.SharePointEvents.NavigationTermStoreEvent",
                        Brabefen.Replicator.Utilities.WSSVersionHelper.BRABEFEN_REPLICATOR_MSF15_ASSEMBLY_NAME,
                        new object[] { ParentCollection, Row, bNewDSRow });
                    break;
                default:
                    // Codes with no case here are resolved through the ReplicatorEvent registered
                    // under Row.Event, which builds the class itself.
                    Lorvevex.Replicator.ReplicatorEvent evt;
                    evt = ParentCollection.Replicator.ReplicatorEventsList.GetEventByID(Row.Event);
                    oEvent = evt.GetSharePointEventClass(ParentCollection, Row, bNewDSRow);
                    break;
            }

            return oEvent;
        }
    }
}
