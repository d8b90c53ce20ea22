/*
 * Moves a web's site navigation settings between a replication event and its flat table of named
 * fields. Serialize reads only the event's new entity and writes the navigation object under its
 * own key, then each of its settings under a separate key. Deserialize creates a fresh entity of
 * the requested type and rebuilds its navigation from the whole-object entry alone; the separate
 * keys are not read in this file. After Deserialize, the event's old and new entities are the same
 * object.
 */
using System;
using System.Collections;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Lorvevex.Replicator.EventHandlers;
namespace Brabefen.Replicator.EntityMappers
{
    /// <summary>
    /// Works on the event and Hashtable passed in by its caller, changing both in place; it returns
    /// nothing.
    /// </summary>
    class SiteNavigationEntityMapper : EntityMapperBase
    {
        /// <summary>
        /// These strings are the keys the field table holds, so changing one changes where the
        /// value is stored and looked up.
        /// </summary>
        private const string PAGE_LIST = "_PageList";
        private const string PP_SITE_NAVIGATION = "_ppSiteNavigation";
        private const string MODIFIED_DATE = "_modifiedDate";
        private const string NAVIGATION_NODE = "_NavigationNode";
        private const string NAV_NODE_TITLE = "_NavNodeTitle";
        private const string INCLUDE_SUBSITES_IN_NAVIGATION = "_IncludeSubSitesInNavigation";
        private const string INCLUDE_PAGES_IN_NAVIGATION = "_IncludePagesInNavigation";
        private const string NAVIGATION_ORDERING_METHOD = "_NavigationOrderingMethod";
        private const string NAVIGATION_AUTOMATIC_SORTING_METHOD = "_NavigationAutomaticSortingMethod";
        private const string INHERIT_CURRENT_NAVIGATION = "_InheritCurrentNavigation";
        private const string INHERIT_GLOBAL_NAVIGATION = "_InheritGlobalNavigation";
        private const string NAVIGATION_SHOW_SIBLINGS = "_NavigationShowSiblings";
        private const string NAVIGATION_SORT_ASCENDING = "_NavigationSortAscending";
        private const string NAVIGATION_QUICK_LAUNCH_ENABLED = "_NavigationQuickLaunchEnabled";
        private const string NAVIGATION_TREE_VIEW_ENABLED = "_NavigationTreeViewEnabled";
        private const string EID = "_Eid";
        private const string ALLOW_GROUP_ADDS = "_AllowGroupAdds";
        private const string NAV_NODE_ROOT_TITLE = "_NavNodeRootTitle";
        private const string SOURCE_SERVER_SITE_URL = "_SourceServerSiteUrl";
        private const string SOURCE_SERVER_SITE_RELATIVE_URL = "_SourceServerSiteRelativeUrl";
        private const string GLOBAL_NAVIGATION_SOURCE = "_GlobalNavigationSource";
        private const string CURRENT_NAVIGATION_SOURCE = "_CurrentNavigationSource";



        /// <summary>
        /// Full type name of the event this mapper answers to; it names a PresentationPublisher
        /// handler, while the other mappers name Replicator handlers.
        /// </summary>
        public override string EventTypeName
        {
            get { return "Lorvevex.PresentationPublisher.EventHandlers.SiteNavigationUpdateEvent"; }
        }
        /// <summary>
        /// Both entities are cast directly, so an entity of another type throws
        /// InvalidCastException. The new entity's SiteNavigation must be set, because every write
        /// below reads from it.
        /// </summary>
        public override void Serialize(ControllerEvent Event, System.Collections.Hashtable Fields)
        {
            ReplicatorWebEntity oldEntity = (ReplicatorWebEntity)Event.OldEntity;
            ReplicatorWebEntity newEntity = (ReplicatorWebEntity)Event.NewEntity;
            // With no new entity nothing is written, and the table is left as it was.
            if (newEntity != null)
            {
                Fields[PAGE_LIST] = newEntity.SiteNavigation.PageList;
                // The navigation object is stored whole, beside its separate values; Deserialize
                // rebuilds navigation from this entry only.
                Fields[PP_SITE_NAVIGATION] = newEntity.SiteNavigation;
                Fields[MODIFIED_DATE] = newEntity.SiteNavigation.ModifiedDate;
                Fields[NAVIGATION_NODE] = newEntity.SiteNavigation.NavNode;
                Fields[NAV_NODE_TITLE] = newEntity.SiteNavigation.NavNodeTitle;
                Fields[INCLUDE_SUBSITES_IN_NAVIGATION] = newEntity.SiteNavigation.IncludeSubSitesInNavigation;
                Fields[INCLUDE_PAGES_IN_NAVIGATION] = newEntity.SiteNavigation.IncludePagesInNavigation;
                Fields[NAVIGATION_ORDERING_METHOD] = newEntity.SiteNavigation.OrderingMethod;
                Fields[NAVIGATION_AUTOMATIC_SORTING_METHOD] = newEntity.SiteNavigation.AutomaticSortingMethod;
                Fields[INHERIT_CURRENT_NAVIGATION] = newEntity.SiteNavigation.InheritCurrentNavigation;
                Fields[INHERIT_GLOBAL_NAVIGATION] = newEntity.SiteNavigation.InheritGlobalNavigation;
                Fields[NAVIGATION_SHOW_SIBLINGS] = newEntity.SiteNavigation.ShowSiblings;
                Fields[NAVIGATION_SORT_ASCENDING] = newEntity.SiteNavigation.SortAscending;
                Fields[NAVIGATION_QUICK_LAUNCH_ENABLED] = newEntity.SiteNavigation.QuickLaunchEnabled;
                Fields[NAVIGATION_TREE_VIEW_ENABLED] = newEntity.SiteNavigation.TreeViewEnabled;
                Fields[EID] = newEntity.SiteNavigation.Eid;
                Fields[ALLOW_GROUP_ADDS] = newEntity.SiteNavigation.AddGroupIfMissing;
                Fields[NAV_NODE_ROOT_TITLE] = newEntity.SiteNavigation.NavNodeRootTitle;
                Fields[SOURCE_SERVER_SITE_URL] = newEntity.SiteNavigation.SourceServerSiteUrl;
                Fields[SOURCE_SERVER_SITE_RELATIVE_URL] = newEntity.SiteNavigation.SourceServerSiteRelativeUrl;
                Fields[GLOBAL_NAVIGATION_SOURCE] = newEntity.SiteNavigation.GlobalNavigationSource;
                // CurrentNavigationSource is nullable, so its key is written only when a value is
                // present, and then as the plain value.
                if (newEntity.SiteNavigation.CurrentNavigationSource.HasValue)
                {
                    Fields[CURRENT_NAVIGATION_SOURCE] = newEntity.SiteNavigation.CurrentNavigationSource.Value;
                }
            }
        }
        /// <summary>
        /// Activator needs DeserializedEntityType to have a public parameterless constructor, and
        /// the cast below needs that type to be a ReplicatorWebEntity, or it throws.
        /// </summary>
        public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
        {
            IEntity entity = (IEntity)Activator.CreateInstance(DeserializedEntityType);

            ReplicatorWebEntity webEntity = (ReplicatorWebEntity)entity;

            // When this yields null, the new entity keeps whatever navigation its constructor gave
            // it.
            SiteNavigationEntity ppSiteNavigation = getField<SiteNavigationEntity>(Fields, PP_SITE_NAVIGATION);
            
            if (ppSiteNavigation != null)
            {
                // The stored navigation object is attached as is, so its settings arrive with it.
                webEntity.SiteNavigation = ppSiteNavigation;
                webEntity.SiteNavigation.PageList = ppSiteNavigation.PageList;
                webEntity.SiteNavigation.ModifiedDate = ppSiteNavigation.ModifiedDate;
                webEntity.SiteNavigation.NavNode = ppSiteNavigation.NavNode;
                webEntity.SiteNavigation.NavNodeTitle = ppSiteNavigation.NavNodeTitle;
                webEntity.SiteNavigation.IncludeSubSitesInNavigation = ppSiteNavigation.IncludeSubSitesInNavigation;
                webEntity.SiteNavigation.IncludePagesInNavigation = ppSiteNavigation.IncludePagesInNavigation;
                webEntity.SiteNavigation.OrderingMethod = ppSiteNavigation.OrderingMethod;
                webEntity.SiteNavigation.AutomaticSortingMethod = ppSiteNavigation.AutomaticSortingMethod;
                webEntity.SiteNavigation.InheritCurrentNavigation = ppSiteNavigation.InheritCurrentNavigation;
                webEntity.SiteNavigation.InheritGlobalNavigation = ppSiteNavigation.InheritGlobalNavigation;
                webEntity.SiteNavigation.ShowSiblings = ppSiteNavigation.ShowSiblings;
                webEntity.SiteNavigation.SortAscending = ppSiteNavigation.SortAscending;
                webEntity.SiteNavigation.TreeViewEnabled = ppSiteNavigation.TreeViewEnabled;
                webEntity.SiteNavigation.Eid = ppSiteNavigation.Eid;
                webEntity.SiteNavigation.AddGroupIfMissing = ppSiteNavigation.AddGroupIfMissing;
                webEntity.SiteNavigation.NavNodeRootTitle = ppSiteNavigation.NavNodeRootTitle;
                webEntity.SiteNavigation.SourceServerSiteUrl = ppSiteNavigation.SourceServerSiteUrl;
                webEntity.SiteNavigation.SourceServerSiteRelativeUrl = ppSiteNavigation.SourceServerSiteRelativeUrl;
                webEntity.SiteNavigation.GlobalNavigationSource = ppSiteNavigation.GlobalNavigationSource;
                webEntity.SiteNavigation.CurrentNavigationSource = ppSiteNavigation.CurrentNavigationSource;
            }

            // Old and new are set to one instance, so a later change made through either is seen
            // through both.
            Event.OldEntity = webEntity;
            Event.NewEntity = webEntity;
        }
    }
}
