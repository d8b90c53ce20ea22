/*
 * Keeps the per-list replication settings of one web replication map as ReplicationMapList entries
 * in an ArrayList. Rows come from ReplicationObjectsDAL into a typed dataset and are written back
 * through the same DAL when state is saved. Lookups by title, GUID or list entity scan the entries
 * and throw KeyNotFoundException on a miss. The Add overloads, LoadMissingLists, CopyMapList and
 * ImportSettings catch that exception to decide whether to create an entry. IsSupportedListType
 * decides which SharePoint lists may join the map, and SortByQueueOrder reorders entries so lists
 * that others depend on load first.
 */
using System;
using System.Xml;
using System.Collections;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;

using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;

namespace Lorvevex.Replicator.ReplicationMaps
{
	/// <summary>
	/// Collection object representing a collection of ReplicationMapLists.
	/// </summary>
	[Serializable()]
	public class ReplicationMapListCollection : DatabaseCollection
	{
        /// <summary>
        /// Not serialized, so after deserialization it stays null until retrieveRowsFromDB runs
        /// again; saveState skips the database update while it is null.
        /// </summary>
        [NonSerialized]
        private ReplicationObjectListsDS _dsReplicationObjectLists;
        /// <summary>
        /// Cache behind SupportedLists. It is only set inside that getter and nothing here clears
        /// it, so later reads return the array built on the first read.
        /// </summary>
        [NonSerialized]
        private Microsoft.SharePoint.SPList[] _supportedLists = null;
        #region Constructors

        /// <summary>
		/// Internal Object instantiation for internal use only.
		/// This constructor is used during serialization.
		/// </summary>
		/// <param name="ParentMap">The ReplicationMap that this collection's child objects belong to.</param>
		internal ReplicationMapListCollection(WebReplicationMap ParentMap) : base()
		{
            // Goes through the ReplicationMap setter, which stores the map in _ParentObject; every
            // later ReplicationMap read casts that field back.
            this.ReplicationMap = ParentMap;
		}

        internal ReplicationMapListCollection(Replicator Replicator, Utilities.Databases.ReplicatorDatabase Database, BaseObject ParentObject)
            : base(Replicator, Database, ParentObject) { }

		public ReplicationMapListCollection()
		{ }

		#endregion

		#region Internal Methods

        /// <summary>
        /// An ArrayList is returned because addObject casts the container to IList.
        /// </summary>
        protected override System.Collections.ICollection createCollectionContainer()
        {
            return new ArrayList();
        }

		/// <summary>
		/// Retrieves the valid ReplicationMapLists.
		/// </summary>
		protected override void retrieveRowsFromDB()
		{
            // The query is keyed by the map's LocalFamilyId, its publish server ID and its own ID.
            // The DAL is disposed as soon as the dataset is returned.
            using (ReplicationObjectsDAL dalRep = new ReplicationObjectsDAL(this.Replicator, this.ReplicatorDatabase))
            {
                _dsReplicationObjectLists = dalRep.GetAllReplicationObjectLists(this.ReplicationMap.LocalFamilyId, this.ReplicationMap.PublishServer.ID, this.ReplicationMap.ID);
            }
		} 

		/// <summary>
		/// Creates a ReplicationMapList for each retrieved row.
		/// </summary>
		internal override void loadArray()
		{
            // Base loading runs first. The loop then reads the dataset filled by
            // retrieveRowsFromDB and wraps each row in one ReplicationMapList, in row order.
            base.loadArray();

            foreach (ReplicationObjectListsDS.ReplicationObjectListsRow dr in _dsReplicationObjectLists.ReplicationObjectLists)
            {
                ReplicationMapList theMapList = new ReplicationMapList(this, dr, false);
                this.addObject(theMapList);
            }
		}

        internal override void addObject(BaseObject Object)
        {
            // This cast holds because createCollectionContainer and SortByQueueOrder both put an
            // ArrayList in the container.
            IList collection = (IList)this.collectionContainer;
            collection.Add(Object);
        }

        #endregion

        #region Protected Methods

        internal override void saveState()
        {
            // The update runs only when IsUpdateOK is true and rows have been loaded. The DAL's
            // returned dataset replaces the field. base.saveState runs in either case.
            if (this.IsUpdateOK && _dsReplicationObjectLists != null)
            {
                using (ReplicationObjectsDAL dalRep = new ReplicationObjectsDAL(this.Replicator, this.ReplicatorDatabase))
                {
                    _dsReplicationObjectLists = dalRep.UpdateReplicationObjectLists(_dsReplicationObjectLists);
                }
            }

            base.saveState();
        }


        /// <summary>
        /// For double click replication to work, the url must be sorted in queue order as well as calling the related field during loading lists.
        /// An example: If grouped announcements list is loaded as selected list, it requires the content type and templates list exist 
        /// as well and are defined in the related fields property. If announcements gets loaded before it's related lists were loaded, there 
        /// are generated errors when managing the properties. Therefore, we need to queue the lists to be loaded beforehand and go through 
        /// an alternate path in loading these lists out of sequence of the tree. 
        /// </summary>
        public void SortByQueueOrder()
        {
            // Three buckets. msAlist holds Meeting Series and plain lists, endList holds page
            // libraries, and docLibraryList holds lists with related fields. Example: entries A
            // "Meeting Series", B with two related fields, C titled "Pages", D plain. The result
            // is B, A, D, C.
            ArrayList msAlist = new ArrayList();
            ArrayList endList = new ArrayList();
            ArrayList docLibraryList = new ArrayList();

            foreach (ReplicationMapList mapList in this.collectionContainer)
            {
                // Entries whose IsValid is false go into no bucket, so they are dropped from the
                // collection when the container is replaced.
                if (mapList.IsValid)
                {
                    // This title match is case-sensitive. Each such list is inserted at index 0,
                    // so it comes before every plain list, and several of them end up in reverse
                    // order.
                    if (mapList.Title == "Meeting Series")
                    {
                        msAlist.Insert(0, mapList);
                    }
                    else
                    {
                        Brabefen.Replicator.Utilities.ListHelper listHelper = Brabefen.Replicator.Utilities.ListHelper.CreateHelper();
                        int relatedFieldCount = listHelper.GetRelatedFieldCount(mapList.List);
                        // The related-field check comes before the page-library check, so a page
                        // library that has related fields still goes to the front bucket.
                        if (relatedFieldCount > 0)
                        {
                            docLibraryList.Add(mapList);
                        }
                        else if (mapList.ListType == Microsoft.SharePoint.SPListTemplateType.WebPageLibrary
                            || (int)mapList.ListType == LIST_TEMPLATE_PUBLISHINGPAGES
                            || mapList.Title.ToUpper() == "PAGES"
                            )
                        {
                            endList.Add(mapList); //page libraries that don't have relation fields are last in the queue
                        }
                        else
                        {
                            msAlist.Add(mapList);
                        }
                    }
                }
            }
            // Final order: lists with related fields, then the Meeting Series and plain lists,
            // then the page libraries.
            if (msAlist.Count > 0)
            {
                docLibraryList.AddRange(msAlist);
            }
            if (endList.Count > 0)
            {
                docLibraryList.AddRange(endList);
            }
            // The sorted list replaces the container, so later enumeration and indexer lookups see
            // the new order.
            this.collectionContainer = docLibraryList;
        }

        /// <summary>
		/// Copies a ReplicatorMapList from one ReplicationMap to another.
		/// </summary>
		/// <param name="MapList">The ReplicationMapList object to copy.</param>
		protected ReplicationMapList CopyMapList(ReplicationMapList MapList)
		{
            // Source settings are matched to a list in this map's web by title, because list IDs
            // differ between webs.
            Guid ListId = Guid.Empty;
            string ListName = string.Empty;
            ReplicationMapList theMapList = null;
            Microsoft.SharePoint.SPList list = null;
                
            // Does this map contain a web with a list that has the same Title but a different ID? 
            try
            {
                // A missing title raises ArgumentException here. The catch leaves list null, and
                // the method then returns null without adding anything.
                list = this.ReplicationMap.Web.SPWeb.Lists[MapList.Title];
            }
            catch (ArgumentException)
            {
            }

            if (list != null)
            {
                try
                {
                    ListId = list.ID;
                    ListName = list.Title;
                    // If this collection already has an entry for the destination list's ID, that
                    // entry is returned as it is, and the source flags are not copied onto it.
                    theMapList = this[ListId];
                }
                catch (System.Collections.Generic.KeyNotFoundException)
                { }
            }

            // Only when the web has the list but there is no entry yet is a new entry built. It
            // uses the destination's ID and title with the source's Replicate,
            // ReplicateDocTemplate and RelinkForms flags.
            if (list != null && theMapList == null)
            {
                ReplicationMap replicationMap = (ReplicationMap)this._ParentObject;
                theMapList = new ReplicationMapList(replicationMap.VirtualServerID, this);
                theMapList.ListID = ListId;
                theMapList.Title = ListName;
                theMapList.Replicate = MapList.Replicate;
                theMapList.ReplicateDocTemplate = MapList.ReplicateDocTemplate;
                theMapList.RelinkForms = MapList.RelinkForms;
                this.addObject(theMapList);
            }
			return theMapList;
		}
		#endregion

		#region Public Methods and Properties

        /// <summary>
        /// Returns the first entry whose title matches ignoring case, by comparing upper-cased
        /// strings. Throws KeyNotFoundException rather than returning null.
        /// </summary>
        public ReplicationMapList this[string ListTitle]
        {
            get
            {
                foreach (ReplicationMapList mapList in this)
                {
                    if (mapList.Title.ToUpper().Equals(ListTitle.ToUpper()))
                    {
                        return mapList;
                    }
                }

                throw new System.Collections.Generic.KeyNotFoundException();
            }
        }

        /// <summary>
        /// Matches on the entity's EntityId only. Its Title plays no part, so a renamed list still
        /// resolves.
        /// </summary>
        public ReplicationMapList this[Brabefen.Replicator.Entities.ReplicatorListEntity List]
        {
            get
            {
                return this[List.EntityId];
            }
        }

        /// <summary>
        /// Returns the first entry with an equal ListID, and throws KeyNotFoundException when none
        /// matches.
        /// </summary>
        public ReplicationMapList this[Guid ListId]
        {
            get
            {
                foreach (ReplicationMapList mapList in this)
                {
                    if (mapList.ListID == ListId)
                    {
                        return mapList;
                    }
                }

                throw new System.Collections.Generic.KeyNotFoundException();
            }
        }
        /// <summary>
        /// An empty GUID means look the entry up by title. Otherwise only the ID is checked, so an
        /// entry with the same title but a different ID gives a second entry. A new entry starts
        /// with Replicate set to false. An existing entry is returned unchanged.
        /// </summary>
        public ReplicationMapList Add(string ListTitle, Guid ListID)
        {
            ReplicationMapList replicationMapList = null;

            if (ListID == Guid.Empty)
            {
                try
                {
                    replicationMapList = this[ListTitle];
                }
                catch (System.Collections.Generic.KeyNotFoundException) { }
            }
            else
            {
                try
                {
                    replicationMapList = this[ListID];
                }
                catch (System.Collections.Generic.KeyNotFoundException) { }
            }

            if (replicationMapList == null)
            {
                replicationMapList = new ReplicationMapList(Guid.Empty, this);
                replicationMapList.ListID = ListID;
                replicationMapList.Title = ListTitle;
                replicationMapList.Replicate = false;

                this.addObject(replicationMapList);
            }

			return replicationMapList;
		}

		/// <summary>
		/// Unless the check is skipped, an unsupported list throws ReplicatorException with the
		/// EVENT_SKIPPED_UNSUPPORTED_LIST text. LoadMissingLists catches it and moves to the next
		/// list.
		/// </summary>
		public ReplicationMapList Add(Brabefen.Replicator.Entities.ReplicatorListEntity List, bool SkipSupportListTypeCheck)
		{
			ReplicationMapList newMapList = null;

            if (SkipSupportListTypeCheck || IsSupportedListType(this.Replicator, List))
            {
                newMapList = this.Add(List.Title, List.EntityId);
            }
            else
            {
                throw new Brabefen.Replicator.ReplicatorException(Brabefen.Replicator.Utilities.ResourceText.GetString("EVENT_SKIPPED_UNSUPPORTED_LIST", List.Title));
            }			

			return newMapList;
		}

        /// <summary>
        /// Default values for a new row: the parent map's server, family and ID; an empty ListID
        /// and Title; and all three flags true. This differs from Add, which sets Replicate to
        /// false on the entry.
        /// </summary>
        internal override System.Data.DataRow createNewRow()
        {
            ReplicationObjectListsDS.ReplicationObjectListsRow replicationObjectListRow = _dsReplicationObjectLists.ReplicationObjectLists.NewReplicationObjectListsRow();
            ReplicationMap replicationMap = (ReplicationMap)this._ParentObject;

            replicationObjectListRow.VirtualServerID = replicationMap.VirtualServerID;
            replicationObjectListRow.LocalFamilyId = replicationMap.LocalFamilyId;
            replicationObjectListRow.ReplicationObjectID = replicationMap.ID;
            replicationObjectListRow.ListID = System.Guid.Empty;
            replicationObjectListRow.Title = string.Empty;
            replicationObjectListRow.Replicate = true;
            replicationObjectListRow.ReplicateDocTemplate = true;
            replicationObjectListRow.RelinkForms = true;

            return replicationObjectListRow;
        }
        /// <summary>
        /// Scans the container directly and returns false on a miss instead of throwing like the
        /// GUID indexer.
        /// </summary>
        public bool Contains(Guid ListId)
        {
            foreach (ReplicationMapList mapList in this.collectionContainer) if (mapList.ListID == ListId) return true;

            return false;
        }

        internal override System.Data.DataTable Table
        {
            get
            {
                return _dsReplicationObjectLists.ReplicationObjectLists;
            }
        }

        public WebReplicationMap ReplicationMap
        {
            get
            {
                return (WebReplicationMap)this._ParentObject;
            }
            internal set
            {
                this._ParentObject = value;
            }
        }
        /// <summary>
        /// Numeric template IDs. They are cast to SPListTemplateType in the checks, next to the
        /// named enum values.
        /// </summary>
        const int LIST_TEMPLATE_SOLUTIONCATALOG = 121;
        const int LIST_TEMPLATE_PUBLISHINGPAGES = 850;

        /// <summary>
        /// Delegates to each entry. Nothing is reset on the collection itself.
        /// </summary>
        public void ResetReplication()
        {
            foreach (ReplicationMapList mapList in this)
            {
                mapList.ResetReplication();
            }
        }

        internal void adapt()
        {
            foreach (ReplicationMapList mapList in this)
            {
                mapList.adapt();
            }
        }

        /// <summary>
        /// Retrieves a collection of all the supported SPLists within the replication map.
        /// </summary>
        public Microsoft.SharePoint.SPList[] SupportedLists
        {
            get
            {
                // Built once. If reading the map's Web throws, the exception is swallowed and an
                // empty array is cached, so later reads do not try again.
                if (_supportedLists == null)
                {
                    // Retrieved outside the loop below, since enumerating SPListCollection is expensive.
                    Microsoft.SharePoint.SPWeb webToQuery = null;
                    try
                    {
                        webToQuery = this.ReplicationMap.Web;
                    }
                    catch { }

                     ArrayList supportedLists = new ArrayList();

                    if (webToQuery != null)
                    {
                        foreach (Microsoft.SharePoint.SPList listInWeb in webToQuery.Lists)
                        {
                            // Each list is looked up again by title through the map's web before
                            // the type check. Lists that pass are added to the result in the web's
                            // own order.
                            if (IsSupportedListType(this.Replicator, this.ReplicationMap.Web.Lists[listInWeb.Title]))
                            {
                                supportedLists.Add(listInWeb);
                            }
                        }
                    }

                    // Copies the ArrayList into a typed array so that later reads can return the
                    // cached array without rebuilding it.
                    _supportedLists = new Microsoft.SharePoint.SPList[supportedLists.Count];
                    supportedLists.CopyTo(_supportedLists);
                }

                return _supportedLists;
            }
        }

        public void LoadMissingLists(bool EnableAll)
        {
            // Only ReplicatorException from reading the web is caught here; any other exception
            // reaches the caller.
            if (this.ReplicationMap != null)
            {
                Microsoft.SharePoint.SPWeb webToQuery = null;
                try
                {
                    webToQuery = this.ReplicationMap.Web;
                }
                catch (Brabefen.Replicator.ReplicatorException) { }

                if (webToQuery != null)
                {
                    for (int index = 0; index < webToQuery.Lists.Count; index++)
                    {
                        // Entries already present, matched by list ID, are left untouched. Only
                        // lists with no entry are added.
                        Brabefen.Replicator.Entities.ReplicatorListEntity List = this.ReplicationMap.Web.Lists[index];
                        ReplicationMapList MapList = null;
                        try
                        {
                            MapList = this[List];
                        }
                        catch (System.Collections.Generic.KeyNotFoundException)
                        { }

                        if (MapList == null)
                        {
                            try
                            {
                                // Add runs with the type check enabled, so unsupported lists throw
                                // and are skipped. For lists that pass, EnableAll then overrides
                                // the false Replicate flag set by Add.
                                MapList = this.Add(List, false);
                                MapList.Replicate = EnableAll;
                            }
                            catch (Brabefen.Replicator.ReplicatorException) { }
                        }
                    }
                }
            }
        }

        public bool IsFileSupported(IListItemEntity ListItem)
        {
            // Only file items are considered. Null items and other item types return false.
            if (ListItem == null || ListItem.Type != ListItemEntityType.File)
                return false;

            bool isSupported = false;
            try
            {
                // Support means the file's list name matches an entry's title, ignoring case. The
                // entry's Replicate flag is not checked. A miss throws, so when the assignment is
                // reached mapList is not null.
                ReplicationMapList mapList = this[ListItem.ListName];
                isSupported = mapList != null;
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            { }

            return isSupported;
        }

        public static bool IsSupportedListType(Replicator Replicator, Microsoft.SharePoint.SPList List)
        {
            // Reads BaseTemplate from List, so this overload needs a non-null list, unlike the
            // three-argument form.
            return IsSupportedListType(Replicator, List, List.BaseTemplate);
        }

        public static bool IsSupportedListType(Replicator Replicator, Brabefen.Replicator.Entities.ReplicatorListEntity List) 
        {
            // The SharePoint list is fetched twice, once for the list argument and once for its
            // template.
            return IsSupportedListType(Replicator, List.GetSPList(), List.GetSPList().BaseTemplate);
        }

        public static bool IsSupportedListType(Replicator Replicator, Microsoft.SharePoint.SPList List, Microsoft.SharePoint.SPListTemplateType TemplateType)
        {
            bool isSupported = false;

            // Each later step can override the earlier ones, so their order sets the result. This
            // first step excludes seven template types and allows all others.
            switch (TemplateType)
            {
                case Microsoft.SharePoint.SPListTemplateType.DataSources:
                case Microsoft.SharePoint.SPListTemplateType.WebTemplateCatalog:
                case Microsoft.SharePoint.SPListTemplateType.UserInformation:
                case Microsoft.SharePoint.SPListTemplateType.WebPartCatalog:
                case Microsoft.SharePoint.SPListTemplateType.ListTemplateCatalog:
                case Microsoft.SharePoint.SPListTemplateType.MasterPageCatalog:
                case Microsoft.SharePoint.SPListTemplateType.HomePageLibrary:
                    break;
                default:
                    isSupported = true;
                    break;
            }

            // Prevent hidden lists from being added to ticket
            if (List != null && List.Hidden)
            {
                // Hidden lists are excluded here, but the steps below can allow them again.
                isSupported = false;
            }

            // These three templates are allowed even when hidden or excluded above. Example: a
            // hidden Meetings list is set true, then false, then true again, so it is supported.
            switch (TemplateType)
            {
                case Microsoft.SharePoint.SPListTemplateType.MasterPageCatalog:
                case Microsoft.SharePoint.SPListTemplateType.HomePageLibrary:
                case Microsoft.SharePoint.SPListTemplateType.Meetings:
                    isSupported = true;
                    break;
            }

            // When the setting is on, the gallery templates, including template 121, are allowed
            // whether or not they are hidden.
            if (Replicator.Settings.ReplicationEvents.AllowGalleriesInMaps)
            {
                if ((TemplateType == Microsoft.SharePoint.SPListTemplateType.ListTemplateCatalog)
                    || (TemplateType == (Microsoft.SharePoint.SPListTemplateType)LIST_TEMPLATE_SOLUTIONCATALOG)
                    || (TemplateType == Microsoft.SharePoint.SPListTemplateType.WebTemplateCatalog))
                {
                    isSupported = true;
                }
            }

            // A list with this exact title is supported whatever its template or hidden state.
            if (List != null && List.Title == "NintexForms")
            {
                isSupported = true;
            }

            return isSupported;
        }

		public void Copy(ReplicationMapListCollection Lists)
		{
            //Wipe the entire thing, then copy all the items into here

            foreach (ReplicationMapList theMapList in this)
            {
                // Each entry is deleted through deleteInternal and then removed from the base
                // collection before any copying starts.
                theMapList.deleteInternal();
                base.Remove(theMapList);
            }

            // Source entries whose titles have no list in this map's web are not copied, because
            // CopyMapList returns null for them.
            foreach (ReplicationMapList mapList in Lists)
                this.CopyMapList(mapList);
		}

        public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
        {
            // The base import runs before the null check, so a null Node leaves the entries
            // unchanged.
            base.ImportSettings(xmlNS, Node, ImportSettings);
            if (Node != null)
            {
                // First, clear all existing lists. We shouldn't have been called if the user is 
                // managing lists.
                this.Clear();
                
                // Next, load everything in the destination web. This is necessary because we 
                // are about to match stuff up to determine if it's being replicated.
                this.LoadMissingLists(false);
                
                // Each child node names one list by ID and title. At this point LoadMissingLists
                // has already added every supported list in the web with Replicate set to false,
                // and the node then only sets the flag.
                foreach (XmlNode theNode in Node.ChildNodes)
                {
                    Guid listId = retrieveSetting<Guid>("ID", theNode, false);
                    String listTitle = retrieveSetting("value", theNode, false);
                    ReplicationMapList mapList = null;

                    try
                    {
                        // The title is tried first, ignoring case. If that misses, the node's ID
                        // is tried through the entity indexer.
                        mapList = this[listTitle];
                    }
                    catch(System.Collections.Generic.KeyNotFoundException) {}

                    bool shouldReplicate = retrieveSetting<bool>("replicate", theNode, false);

                    if (mapList == null)
                    {
                        Brabefen.Replicator.Entities.ReplicatorListEntity entity = new Brabefen.Replicator.Entities.ReplicatorListEntity();
                        entity.EntityId = listId;
                        entity.Title = listTitle;

                        // Title and ID didn't match. Did we just get a different ID?
                        try
                        {
                            mapList = this[entity];
                        }
                        catch (System.Collections.Generic.KeyNotFoundException) 
                        {
                            // If neither the title nor the ID matches, the entry is added with the
                            // type check skipped. Example: a node for "Archive" with an ID that
                            // the web lacks still gets an entry with that ID and title.
                            if (mapList == null)
                            {
                                // If not, manually add.
                                mapList = this.Add(entity, true);
                            }
                        }
                    }

                    if (mapList != null)
                    {
                        // Any entry found or created takes the node's replicate value. Lists in
                        // the web that no node mentions keep Replicate false.
                        mapList.Replicate = shouldReplicate;
                    }
                }

                if (this.ReplicationMap != null)
                {
                    // Marks the parent map's lists as changed once all the nodes have been
                    // applied.
                    this.ReplicationMap.ListsModified = true;
                }
            }
        }
        #endregion
    }
}
