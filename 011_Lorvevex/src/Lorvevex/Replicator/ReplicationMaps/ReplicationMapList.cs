using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Serialization;
using Brabefen;
using Brabefen.Replicator;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Meetings;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint.Workflow;
using Lorvevex.Replicator.SharePointEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Settings;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Common;

namespace Lorvevex.Replicator.ReplicationMaps
{
    /// <summary>
    /// Represents a pair of source and destination SharePoint site Lists. Lists of this type are queued when a List is being replicated between two Sites.
    /// </summary>
    [Serializable]
	[DataBoundAttribute]
	public class ReplicationMapList : DatabaseBaseObject
	{
		/// <summary>
		/// The column name in SharePoint where the Replication Object ID is stored.
		/// </summary>
		internal const string REPLICATIONOBJECTIDFIELDNAME = "ParentReplicationObjectID";
		/// <summary>
		/// The column name in SharePoint where the source SharePoint List Item ID is stored.
		/// </summary>
		internal const string LISTITEMIDFIELDNAME = "ParentListItemID";
        /// <summary>
        /// The list temlplate for external data.
        /// </summary>
        private const int LIST_TEMPLATE_EXTERNAL = 600;

        /// <summary>
        /// The running ID given to external data items when they are queued.
        /// </summary>
        [NonSerialized]
        private int extListItemID = 1;

		#region enums
		/// <summary>
		/// An enumeration of List Columns
		/// </summary>
		private enum ListColumns
		{
			/// <summary>
			/// The Modified column
			/// </summary>
			Modified,
			/// <summary>
			/// The Title column
			/// </summary>
			Title,
			/// <summary>
			/// The ParentReplicationObjectID column
			/// </summary>
			ParentReplicationObjectID,
			/// <summary>
			/// The ParentListItemID column
			/// </summary>
			ParentListItemID,
			/// <summary>
			/// The RemoteID column
			/// </summary>
			RemoteID,
			/// <summary>
			/// The UniqueId column
			/// </summary>
			UniqueId
		};
		/// <summary>
		/// An enumeration for ListItemTypes
		/// </summary>
		public enum ListItemType
		{
			/// <summary>
			/// A normal List Item
			/// </summary>
			Item = 0,
			/// <summary>
			/// A List Item that happens to be a SPFolder
			/// </summary>
			Folder = 1
		};
		#endregion

		#region constructors
        /// <summary>
        /// Creates a new ReplicationMapList
        /// </summary>
        /// <param name="WebApplicationId">The ID of the parent WebApplication</param>
        /// <param name="MapLists">The parent collection</param>
		internal ReplicationMapList(Guid WebApplicationId, ReplicationMapListCollection MapLists)
		{
			//ensure we have a valid parent collection
			if (MapLists == null)
				throw new ArgumentException();

			//set up minimal references
			this.parentCollection = MapLists;
			this._virtualServerID = WebApplicationId;

            //This can happen when a list collection is first refreshed, none of the maps have been properly linked together at this stage.
            if (this.ReplicationMap != null)
            {
                this._replicationObjectID = this.ReplicationMap.ID;
                this._localFamilyId = this.ReplicationMap.LocalFamilyId;
            }
		}
        /// <summary>
        /// Creates a new ReplicationMapList
        /// </summary>
        /// <param name="ParentCollection">The parent collection</param>
        /// <param name="row">The DataRow</param>
        /// <param name="bNewDSRow">Bool if it is a new row</param>
		internal ReplicationMapList(ReplicationMapListCollection ParentCollection, Lorvevex.Replicator.BusinessEntities.ReplicationObjectListsDS.ReplicationObjectListsRow row, bool bNewDSRow)
			: base(ParentCollection, row, bNewDSRow)
		{

		}
        
        /// <summary>
        /// Internal Serialization method
        /// </summary>
        public ReplicationMapList()
        {
        }
		#endregion

		#region public methods
        /// <summary>
        /// Gets a reference to the parent Replication Map
        /// </summary>
        public WebReplicationMap ReplicationMap
        {
            get
            {
                if (null == parentCollection) return null;
                else return (WebReplicationMap)this.parentCollection._ParentObject;
            }
        }
        [NonSerialized]
        private Web _parentWeb;
        /// <summary>
        /// Gets a reference to the parent Web
        /// </summary>
        public Web ParentWeb
        {
            get
            {
                if (null == this._parentWeb)
                    this._parentWeb = this.ReplicationMap.Web;
                return this._parentWeb;
            }
        }

        /// <summary>
        /// Gets a reference to the parent site's ContentDatabase
        /// </summary>
        private ContentDatabase ContentDatabase { get { return this.ReplicationMap.Site.ContentDatabase; } }

        private ReplicatorListEntity _list;
        /// <summary>
        /// An object representing the SharePoint list associated with this entity.
        /// </summary>
        public ReplicatorListEntity List
        {
            get
            {
                // The list is resolved once and cached, including when the web is missing. Later
                // calls retry while the cached value is still null.
                if (null == this._list && this.ReplicationMap != null)
                {
                    Web destWeb = null;
                    try
                    {
                        destWeb = this.ReplicationMap.Web;
                    }
                    catch (Brabefen.Replicator.ReplicatorException)
                    {
                        //Replicator exception indicates that the site may not exist.
                    }
                    if (destWeb != null)
                    {
                        try
                        {
                            // Unsafe updates are enabled on the web so that later field and list
                            // changes made through it are accepted.
                            destWeb.SPWeb.AllowUnsafeUpdates = true;
                        }
                        catch { }

                        try
                        {
                            this._list = destWeb.Lists[this.ListID];
                        }
                        catch (KeyNotFoundException)
                        {
                            //The list couldn't be found.
                        }
                    }
                }
                return this._list;
            }
        }

        [NonSerialized]
        private string _listRelativeUrl;
        /// <summary>
        /// Gets or sets Folder URL that items will be mapped to
        /// </summary>
        /// ListRelativeURL is Site Relative from the list root URL
        public string ListRelativeURL
        {
            get { return this._listRelativeUrl; }
            set { this._listRelativeUrl = value; }
        }

        [NonSerialized]
        private bool _reportOnlySpecifiedFolderFilter;
        /// <summary>
        /// Gets or sets the report only specified folders only item.
        /// </summary>
        /// <value>The report only specified folder filter item value.</value>
        public bool ReportOnlySpecifiedFolderFilter
        {
            get { return this._reportOnlySpecifiedFolderFilter; }
            set { this._reportOnlySpecifiedFolderFilter = value; }
        }

        [NonSerialized]
        private SPFolder _folderForQueueCompare;
        /// <summary>
        /// The folder for queue compare.
        /// </summary>
        internal SPFolder FolderForQueueCompare
        {
            get
            {
                if (null == this._folderForQueueCompare && this.IsValid)
                {
                    SPList spsrclist = this.List.GetSPList();
                    _folderForQueueCompare = spsrclist.RootFolder;
                    // With a folder filter, the compare folder is the folder at the root URL plus
                    // ListRelativeURL, with its leading slash removed. For example, root
                    // "Lists/Tasks" and filter "/A" give "Lists/Tasks/A".
                    if (!string.IsNullOrEmpty(this.ListRelativeURL))
                    {
                        // Find Get SPFolder for item 
                        string strServerReleviveURL = "/" + spsrclist.RootFolder.Url + this.ListRelativeURL;
                        if (null != strServerReleviveURL && strServerReleviveURL.Length > 0 && strServerReleviveURL.IndexOf("/") == 0)
                        {
                            strServerReleviveURL = strServerReleviveURL.Substring(1);
                        }

                        _folderForQueueCompare = this.List.ParentWeb.GetSPWeb().GetFolder(strServerReleviveURL);
                    }
                }
                return this._folderForQueueCompare;
            }
        }

        private bool _listRemapped;
        /// <summary>
        /// Used to indicate if List contains lookup field and maps to new Lists
        /// </summary>
        public bool ListRemapped
        {
            get { return this._listRemapped; }
            set { this._listRemapped = value; }
        }

        [DataBoundAttribute]
        private Guid _listID = Guid.Empty;
        /// <summary>
        /// The GUID of the Source List being replicated.
        /// </summary>
        public Guid ListID
        {
            get { return this._listID; }
            internal set { this._listID = value; }
        }

        [DataBoundAttribute]
        private string _title = string.Empty;
        /// <summary>
        /// The title of the Source List
        /// </summary>
        public string Title
        {
            get
            {
                // A title that cannot be read is reported as the deleted-list text. An invalid
                // list keeps the empty title.
                if (string.IsNullOrEmpty(this._title))
                {
                    if (this.IsValid)
                    {
                        try
                        {
                            this._title = List.Title;
                        }
                        catch
                        {
                            this._title = ResourceText.GetString("DELETED_LIST");
                        }
                    }
                }
                return this._title;
            }
            internal set { this._title = value; }
        }
        /// <summary>
        /// Reference the list entity with the new title.  If the title doesn't change, it doesn't do anything
        /// </summary>
        internal void adapt()
        {
            if (this.IsValid)
            {
                this.List.Title = this.ReplicationMap.GetRemappedListTitle(this.List.Title);
            }
        }
        /// <summary>
        /// Gets the type of the List
        /// </summary>
        public SPListTemplateType ListType
        {
            get
            {
                // The value -1 is returned when the list is invalid or its template cannot be
                // read.
                SPListTemplateType iType = (SPListTemplateType)(-1);
                if (this.IsValid)
                {
                    SPList spsrclist = this.List.GetSPList();
                    try
                    {
                        iType = spsrclist.BaseTemplate;
                    }
                    catch
                    {
                    }
                }
                return iType;

            }
        }
        [DataBoundAttribute]
        private Guid _replicationObjectID = Guid.Empty;
        /// <summary>
        /// The ID of the parent Replication Map
        /// </summary>
        public Guid ReplicationObjectID
        {
            get { return this._replicationObjectID; }
            set { this._replicationObjectID = value; }
        }
        [DataBoundAttribute]
        private Guid _virtualServerID = Guid.Empty;
        /// <summary>
        /// The ID of the parent VirtualServer (Publish Server)
        /// </summary>
        public Guid VirtualServerID
        {
            get { return this._virtualServerID; }
            set { this._virtualServerID = value; }
        }

        [DataBoundAttribute]
        private Guid _localFamilyId = Guid.Empty;
        /// <summary>
        /// The GUID of the local family of Replication Maps
        /// </summary>
        public Guid LocalFamilyId
        {
            get { return this._localFamilyId; }
            set { this._localFamilyId = value; }
        }

        [DataBoundAttribute]
        private bool _replicate = true;
        /// <summary>
        /// Determines whether or not Queues should be created for this List when the Site is Published/Replicated
        /// </summary>
        public bool Replicate
        {
            get { return this._replicate; }
            set { this._replicate = value; }
        }
        [DataBoundAttribute]
        private bool _replicateDocTemplate = true;
        /// <summary>
        /// Determines whether or not to queue Templates
        /// </summary>
        public bool ReplicateDocTemplate
        {
            get { return this._replicateDocTemplate; }
            set { this._replicateDocTemplate = value; }
        }
        [DataBoundAttribute]
        private bool _relinkForms = true;
        /// <summary>
        /// Whether or not to re-create the InfoPath form associations on the destination List
        /// </summary>
        public bool RelinkForms
        {
            get { return this._relinkForms; }
            set { this._relinkForms = value; }
        }

        /// <summary>
        /// Determines whether the source List represented by this Entity still exists.
        /// </summary>
        public bool IsValid { get { return this.List != null; } }

        /// <summary>
        /// Changes the visibilty in the UI for columns used by Sharepoint Replicator Product
        /// </summary>
        public void ToggleReplicatorColumnsVisibility()
        {
            try
            {
                this.ParentWeb.SPWeb.AllowUnsafeUpdates = true;
            }
            catch { }

            // List is not checked for null here; if the list was removed, this throws.
            SPList spList = this.List.GetSPList();

            try
            {
                // Failures on either column are swallowed, so if the first column is missing, the
                // second is not toggled.
                Brabefen.EntityOperations.SOM.FieldTypes.Field field = Brabefen.EntityOperations.SOM.FieldTypes.FieldFactory.Create(this.ReplicationMap.PublishServer.Connection, this.ReplicationMap.Web, spList.Fields[REPLICATIONOBJECTIDFIELDNAME]);
                field.ToggleVisibility();

                field = Brabefen.EntityOperations.SOM.FieldTypes.FieldFactory.Create(this.ReplicationMap.PublishServer.Connection, this.ReplicationMap.Web, spList.Fields[LISTITEMIDFIELDNAME]);
                field.ToggleVisibility();
            }
            catch { }
        }
		#endregion

		#region internal methods
        /// <summary>
        /// Helper method to queue folders
        /// </summary>
        /// <param name="dlServer"></param>
        /// <param name="Servers"></param>
        /// <param name="Web"></param>
        /// <param name="Folder"></param>
        /// <param name="QueueSetName"></param>
        /// <param name="EventsToQueue"></param>
        /// <param name="EventsToExclude"></param>
        /// <param name="EventSettings"></param>
        /// <param name="ClassificationId"></param>
		private void replicateFolder(Lorvevex.Replicator.Data.ReplicationObjectsDAL dlServer, List<Server> Servers, SPWeb Web, SPFolder Folder, string QueueSetName, IList EventsToQueue, IList EventsToExclude, EventSettings EventSettings, Guid ClassificationId, bool ForceAdd)
		{
			string specificServerlist = string.Empty;
            try
            {
                specificServerlist = ReplicationMapServerCollection.ConvertServerListToString(Servers, this.ReplicationMap);
			}
			catch
			{
                // ignore
			}
			// The "Forms" folder and folders without a list item are never queued.
			if (Folder.Name != "Forms" && Folder.Item != null)
			{
                ReplicatorListEntity list = this.ParentWeb.Lists[this.List.EntityId];
                ReplicationMap replicationMap = null;
                if (ForceAdd)
                    replicationMap = this.ReplicationMap;

                // Discussion-board threads are folders, so they are queued as ListItemAdd rather than
                // FolderAdd.
                if (list.GetSPList().BaseTemplate == SPListTemplateType.DiscussionBoard)
                {
                    dlServer.AddEvent(replicationMap, specificServerlist, Web, list, Folder.Item, Folder.Name, Folder.ServerRelativeUrl, (int)SharePointEvents.ListItemEvent.Events.ListItemAdd, true, ForceAdd, QueueSetName, EventSettings, ClassificationId);
                }
                else
                {
                    dlServer.AddEvent(replicationMap, specificServerlist, Web, list, Folder.Item, Folder.Name, Folder.ServerRelativeUrl, (int)SharePointEvents.ListItemEvent.Events.FolderAdd, true, ForceAdd, QueueSetName, EventSettings, ClassificationId);
                }
            }
		}
        /// <summary>
        /// Helper method to queue folders
        /// </summary>
        /// <param name="dlServer"></param>
        /// <param name="Servers"></param>
        /// <param name="Web"></param>
        /// <param name="List"></param>
        /// <param name="QueueSetName"></param>
        /// <param name="EventsToQueue"></param>
        /// <param name="EventsToExclude"></param>
        /// <param name="EventSettings"></param>
        /// <param name="ClassificationId"></param>
		private void replicateFolders(Lorvevex.Replicator.Data.ReplicationObjectsDAL dlServer, List<Server> Servers, SPWeb Web, string QueueSetName, IList EventsToQueue, IList EventsToExclude, EventSettings EventSettings, Guid ClassificationId, bool ForceAdd)
		{			
			string specificServerlist = string.Empty;
			try
			{
                specificServerlist = ReplicationMapServerCollection.ConvertServerListToString(Servers, this.ReplicationMap);
			}
			catch
			{
			}

			SPQuery query = new SPQuery();
            SPList spList = this.List.GetSPList();
			
			// The query set up for meeting workspaces is not passed on; the folder walk below does
			// not use it.
			if (SPMeeting.IsMeetingWorkspaceWeb(Web))
			{
				query.MeetingInstanceId = -1;
				query.Folder = spList.RootFolder;
            }
			
			SPFolder rootFolder = spList.RootFolder;
			this.replicateFolder(dlServer, Web, QueueSetName, EventSettings, ClassificationId, ForceAdd, specificServerlist, spList, rootFolder, false);
		}
        /// <summary>
        /// Helper method to queue folders
        /// </summary>
        /// <param name="dlServer"></param>
        /// <param name="Web"></param>
        /// <param name="QueueSetName"></param>
        /// <param name="EventSettings"></param>
        /// <param name="specificServer"></param>
        /// <param name="spList"></param>
        /// <param name="folder"></param>
        /// <param name="QueueItem"></param>
		private void replicateFolder(Lorvevex.Replicator.Data.ReplicationObjectsDAL dlServer, SPWeb Web, string QueueSetName, EventSettings EventSettings, Guid ClassificationId, bool ForceAdd, string specificServer, SPList spList, SPFolder folder, bool QueueItem)
		{
			// When a folder filter is set, a folder is queued if it is the filtered folder or lies
			// beneath it. Otherwise only subfolders are queued, and the root itself is not.
			if (!string.IsNullOrEmpty(ListRelativeURL))
			{
				// Extract SPFolder like "/Shared Documents/My Folder/
                string folderPath = folder.ServerRelativeUrl.Replace(spList.RootFolder.ServerRelativeUrl, "");
				// for queueing item 
                QueueItem = folderPath.Equals(this.ListRelativeURL, StringComparison.InvariantCultureIgnoreCase);

				//NOTE : Check if current Folder Item is child of Folder Specified.. If yes, (hence for replicating all Child Folders
				if (!QueueItem)
				{
					// The parent walk stops at the list root. With ReportOnlySpecifiedFolderFilter
					// set, only the direct parent is checked.
					for (SPFolder spParentFolder = folder.ParentFolder; spParentFolder != null && !spParentFolder.ServerRelativeUrl.Equals(spList.RootFolder.ServerRelativeUrl); spParentFolder = spParentFolder.ParentFolder)
					{
						string parentFolderPath = spParentFolder.ServerRelativeUrl.Replace(spList.RootFolder.ServerRelativeUrl, "");
						QueueItem = (parentFolderPath.Equals(this.ListRelativeURL, StringComparison.InvariantCultureIgnoreCase));
						// for queueing item 
						if (ReportOnlySpecifiedFolderFilter || QueueItem)
						{
							//Break the folder for found with child folder
							break;
						}
					}
				}
			}
			if (QueueItem)
			{
                ReplicationMap replicationMap = null;
                if (ForceAdd)
                    replicationMap = this.ReplicationMap;
                if (this.List.GetSPList().BaseTemplate == SPListTemplateType.DiscussionBoard)
                {
                    dlServer.AddEvent(replicationMap, specificServer, Web, this.List, folder.Item, folder.Name, folder.ServerRelativeUrl, (int)SharePointEvents.ListItemEvent.Events.ListItemAdd, true, ForceAdd, QueueSetName, EventSettings, ClassificationId);
				}
				else
				{
                    dlServer.AddEvent(replicationMap, specificServer, Web, this.List, folder.Item, folder.Name, folder.ServerRelativeUrl, (int)SharePointEvents.ListItemEvent.Events.FolderAdd, true, ForceAdd, QueueSetName, EventSettings, ClassificationId);
				}
			}

			// Recursion passes QueueItem as true, but the filter above recomputes it whenever
			// ListRelativeURL is set. Subfolders without an item are skipped along with their
			// whole subtree.
			foreach (SPFolder subFolder in folder.SubFolders)
			{
				if (subFolder.Item != null)
				{
					this.replicateFolder(dlServer, Web, QueueSetName, EventSettings, ClassificationId, ForceAdd, specificServer, spList, subFolder, true);
				}
			}
		}
		#endregion

		#region queue event
        /// <summary>
        /// Queues events to Publish the entire List to the specified server(s)
        /// </summary>
        /// <param name="Servers"></param>
        /// <param name="Web"></param>
        /// <param name="EventsToQueue"></param>
        /// <param name="QueueSetName"></param>
        /// <param name="StartDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="EventSettings"></param>
        /// <param name="ClassificationId"></param>
		public void PerformFullReplication(List<Server> Servers, Web Web, IList EventsToQueue, string QueueSetName, DateTime StartDate, DateTime EndDate, EventSettings EventSettings, Guid ClassificationId)
		{
			this.PerformFullReplication(Servers, Web, EventsToQueue, QueueSetName, StartDate, EndDate, EventSettings, ClassificationId, true);
		}
        /// <summary>
        /// Queues events to Publish the entire List to the specified server
        /// </summary>
        /// <param name="Servers"></param>
        /// <param name="Web"></param>
        /// <param name="EventsToQueue"></param>
        /// <param name="QueueSetName"></param>
        /// <param name="StartDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="EventSettings"></param>
        /// <param name="ClassificationId"></param>
		public void PerformFullReplication(string Servers, Web Web, IList EventsToQueue, string QueueSetName, DateTime StartDate, DateTime EndDate, EventSettings EventSettings, Guid ClassificationId, bool ForceAdd)
		{
			List<Server> serverList = new List<Server>();
			if (!string.IsNullOrEmpty(Servers))
			{
				string[] replicationServers = null;
				// Only the part before the first ';' is used, split on ','. For example, "2,5;9"
				// selects servers 2 and 5.
				try
				{ replicationServers = Servers.Split(';')[0].Split(','); }
				catch
				{ /*ignore */ }
				if (replicationServers != null && replicationServers.Length > 0)
				{
					foreach (string serverID in replicationServers)
					{
						try
						{
                            // Entries that are not integers or not known servers are skipped
                            // silently, so an unparseable string leads to an empty server list.
                            serverList.Add(this.ReplicationMap.PublishServer.Servers[int.Parse(serverID)]);
                        }
                        catch
                        {
                            //Ignore
                        }
                    }
                }
            }
			this.PerformFullReplication(serverList, Web, EventsToQueue, QueueSetName, StartDate, EndDate, EventSettings, ClassificationId, ForceAdd);
        }
        /// <summary>
        /// Queues events to Publish the entire List to the specified server
        /// </summary>
        /// <param name="Servers"></param>
        /// <param name="Web"></param>
        /// <param name="EventsToQueue"></param>
        /// <param name="QueueSetName"></param>
        /// <param name="StartDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="EventSettings"></param>
        /// <param name="ClassificationId"></param>
		public void PerformFullReplication(List<Server> Servers, Web Web, IList EventsToQueue, string QueueSetName, DateTime StartDate, DateTime EndDate, EventSettings EventSettings, Guid ClassificationId, bool ForceAdd)
		{
            // Full List Replication
            this.PerformFullReplication(Servers, Web, EventsToQueue, null, false, string.Empty, false, -1, QueueSetName, StartDate, EndDate, EventSettings, ClassificationId, ForceAdd);
        }
        /// <summary>
        /// Queues events to Publish the entire List to the default server
        /// </summary>
        /// <param name="Web"></param>
        /// <param name="EventsToQueue"></param>
        /// <param name="EventsToExclude"></param>
        /// <param name="QueueItemVersions"></param>
        /// <param name="ListTitle"></param>
        /// <param name="ClearList"></param>
        /// <param name="ListItemID"></param>
        /// <param name="ClearPage"></param>
		public void PerformFullReplication(Web Web, IList EventsToQueue, IList EventsToExclude, bool QueueItemVersions, string ListTitle, bool ClearList, int ListItemID, bool ClearPage, EventSettings EventSettings, Guid ClassificationId)
		{
            this.PerformFullReplication(null, Web, EventsToQueue, EventsToExclude, QueueItemVersions, ListTitle, ClearList, ListItemID, string.Empty, DateTime.MinValue, DateTime.MaxValue, EventSettings, ClassificationId);
        }
		/// <summary>
		/// Queues events to Publish the entire List to the specified server(s) for the given date range.
		/// </summary>
		/// <param name="Servers"></param>
		/// <param name="Web"></param>
		/// <param name="EventsToQueue"></param>
		/// <param name="EventsToExclude"></param>
		/// <param name="QueueItemVersions"></param>
		/// <param name="ListTitle"></param>
		/// <param name="ClearList"></param>
		/// <param name="ListItemID"></param>
		/// <param name="ClearPage"></param>
		/// <param name="QueueSetName"></param>
		/// <param name="StartDate"></param>
		/// <param name="EndDate"></param>
		public void PerformFullReplication(List<Server> Servers, Web Web, IList EventsToQueue, IList EventsToExclude, bool QueueItemVersions, string ListTitle, bool ClearList, int ListItemID, bool ClearPage, string QueueSetName, DateTime StartDate, DateTime EndDate, EventSettings EventSettings, Guid ClassificationId)
		{
            // This overload ignores ClearPage and forwards without it.
            this.PerformFullReplication(Servers, Web, EventsToQueue, EventsToExclude, QueueItemVersions, ListTitle, ClearList, ListItemID, QueueSetName, StartDate, EndDate, EventSettings, ClassificationId);
        }
		/// <summary>
		/// Queues events to Publish the entire List to the specified server, specified in the first server in the list.
		/// </summary>
		/// <param name="Web"></param>
		/// <param name="EventsToQueue"></param>
		/// <param name="QueueItemVersions"></param>
		/// <param name="ListTitle"></param>
		/// <param name="ClearList"></param>
		/// <param name="ListItemID"></param>
		/// <param name="ClearPage"></param>
		/// <param name="Servers"></param>
		public void PerformFullReplication(List<Server> Servers, Web Web, IList EventsToQueue, IList EventsToExclude, bool QueueItemVersions, string ListTitle, bool ClearList, int ListItemID, bool ClearPage, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
		{
			this.PerformFullReplication(Servers, Web, EventsToQueue, EventsToExclude, QueueItemVersions, ListTitle, ClearList, ListItemID, QueueSetName, DateTime.MinValue, DateTime.MaxValue, EventSettings, ClassificationId);
        }
		/// <summary>
		/// Queues events to Publish the entire List to the specified server(s)
		/// </summary>
		/// <param name="Servers"></param>
		/// <param name="Web"></param>
		/// <param name="EventsToQueue"></param>
		/// <param name="QueueItemVersions"></param>
		/// <param name="ListTitle"></param>
		/// <param name="ClearList"></param>
		/// <param name="ListItemID"></param>
		/// <param name="ClearPage"></param>
		/// <param name="QueueSetName"></param>
		/// <param name="StartDate"></param>
		/// <param name="EndDate"></param>
		public void PerformFullReplication(List<Server> Servers, Web Web, IList EventsToQueue, IList EventsToExclude, bool QueueItemVersions, string ListTitle, bool ClearList, int ListItemID, string QueueSetName, DateTime StartDate, DateTime EndDate, EventSettings EventSettings, Guid ClassificationId)
		{
		    this.PerformFullReplication(Servers, Web, EventsToQueue, EventsToExclude,QueueItemVersions, ListTitle, ClearList, ListItemID, QueueSetName, StartDate, EndDate, EventSettings, ClassificationId, true);
		}

		/// <summary>
		/// Queues events to Publish the entire List to the specified server(s)
		/// </summary>
		/// <param name="Servers"></param>
		/// <param name="Web"></param>
		/// <param name="EventsToQueue"></param>
		/// <param name="QueueItemVersions"></param>
		/// <param name="ListTitle"></param>
		/// <param name="ClearList"></param>
		/// <param name="ListItemID"></param>
		/// <param name="ClearPage"></param>
		/// <param name="QueueSetName"></param>
		/// <param name="StartDate"></param>
		/// <param name="EndDate"></param>
		public void PerformFullReplication(List<Server> Servers, Web Web, IList EventsToQueue, IList EventsToExclude, bool QueueItemVersions, string ListTitle, bool ClearList, int ListItemID, string QueueSetName, DateTime StartDate, DateTime EndDate, EventSettings EventSettings, Guid ClassificationId,bool ForceAdd)
		{
			// Nothing is queued when the source list no longer exists.
			if (!this.IsValid)
                return;

			// The DAL is disposed by the using block below. An exception inside that block that
			// no inner step catches is passed on to the caller.
			Lorvevex.Replicator.Data.ReplicationObjectsDAL dlServer = new Lorvevex.Replicator.Data.ReplicationObjectsDAL(this.Replicator, Web.Site.ReplicatorDatabase);
			string siteID = this.ReplicationMap.SiteID.ToString();
			string strSpecificServerList = string.Empty;
            try
            {
                // If the server list cannot be converted, an empty string is passed to the queue.
                strSpecificServerList = ReplicationMapServerCollection.ConvertServerListToString(Servers, this.ReplicationMap);
            }
			catch
			{ }

            SPList spList = this.List.GetSPList();
            using (dlServer)
			{
				try
				{
                    ReplicationMap replicationMap = null;
                    if (ForceAdd)
                        replicationMap = this.ReplicationMap;
                    // ClearList is queued first, so the destination list is cleared before any
                    // settings, folders or items arrive.
                    if (ClearList)
						dlServer.AddEvent(replicationMap, strSpecificServerList, Web, this.List, (int)SharePointEvents.ListEvent.Events.ListClear, ForceAdd,QueueSetName, EventSettings, ClassificationId);

                    if (this.ReplicationMap.OkToQueueEvent(EventsToQueue, EventsToExclude, (int)Brabefen.Replicator.SharePointEvents.WorkflowAssociationEvent.Events.WorkflowAssociationAdd))
                    {
                        foreach (SPWorkflowAssociation assoc in spList.WorkflowAssociations)
                        {
                            this.ReplicationMap.PublishServer.AddEvent(null, replicationMap, Servers, Web.Site, (ReplicatorWebEntity)Web.Entity, this.List, -1, assoc.Id, string.Empty, this.List.EntityId, assoc.Name, string.Empty, EventGroupIds.ListEvents, (int)Brabefen.Replicator.SharePointEvents.WorkflowAssociationEvent.Events.WorkflowAssociationAdd, assoc.Name, false, ForceAdd, QueueSetName, EventSettings, ClassificationId, null);
                        }
                        // now loop through the content types list on this list. If this content type has teh workflow association, replicate.
                        foreach (SPContentType ct in spList.ContentTypes)
                        {
                            foreach (SPWorkflowAssociation assoc in ct.WorkflowAssociations)
                            {
                                // Content-type workflow associations are queued with no list
                                // entity and the web ID. The content type ID is appended after a
                                // comma.
                                this.ReplicationMap.PublishServer.AddEvent(null, replicationMap, Servers, Web.Site, (ReplicatorWebEntity)Web.Entity, null, -1, assoc.Id, string.Empty, Web.SPWeb.ID, assoc.Name, "," + ct.Id, EventGroupIds.ListEvents, (int)Brabefen.Replicator.SharePointEvents.WorkflowAssociationEvent.Events.WorkflowAssociationAdd, assoc.Name, false, ForceAdd, QueueSetName, EventSettings, ClassificationId, null);
                            }

                        }
                    }
                    // The folder pass runs only for a whole-list replication (ListItemID < 0), and
                    // any failure in it is swallowed.
                    if (ListItemID < 0 && this.ReplicationMap.OkToQueueEvent(EventsToQueue, EventsToExclude, (int)SharePointEvents.ListItemEvent.Events.FolderAdd))
					{
						try	
						{
                            this.replicateFolders(dlServer, Servers, Web, QueueSetName, EventsToQueue, EventsToExclude, EventSettings, ClassificationId, ForceAdd);
						}
						catch
						{
						}
					}
					// A non-negative ListItemID replicates just that item or folder, and only if
					// its Modified value lies within the date range. Workflow tasks are excluded.
					if (ListItemID >= 0)
					{
						try
						{
                            SPListItem item = spList.GetItemById(ListItemID);

                            if ((DateTime)item["Modified"] >= StartDate
								&& (DateTime)item["Modified"] <= EndDate)
							{
								if (item.Folder != null)
								{
                                    if (this.ReplicationMap.OkToQueueEvent(EventsToQueue, EventsToExclude, (int)SharePointEvents.ListItemEvent.Events.FolderAdd))
									{
                                        this.replicateFolder(dlServer, Servers, Web, item.Folder, QueueSetName, EventsToQueue, EventsToExclude, EventSettings, ClassificationId, ForceAdd);
									}
								}
								else
								{
                                    if (!IsSharepointWorkflowTask(item) && !IsWorkflowTask(item))
                                    {
                                        // workflow tasks should not be reported in full replication.
                                        this.replicateListItem(strSpecificServerList, Web, siteID, dlServer, item, ListItemID, EventsToQueue, EventsToExclude, QueueItemVersions, true, QueueSetName, EventSettings, ClassificationId, ForceAdd);
                                    }
                                }
							}
						}
						catch
						{
						}
					}
					else
					{
                        try
                        {
                            // Views are queued only when the licence enables item-level
                            // permissions, and only to servers that capture events.
                            if (this.ReplicationMap.OkToQueueEvent(EventsToQueue, EventsToExclude, (int)SharePointEvents.ViewEvent.Events.ViewAdd) && this.Replicator.License.IsEnabledFeature(LicenseFeatureType.SharepointLookAndFeelSupport))
                            {
                                ppViews views = new ppViews(this.List);
                                views.SetContext(this.ReplicationMap.PublishServer as SPPublishServer, this.List, this.ReplicationMap);

                                // Servers is read without a null check here. A null list throws,
                                // and the surrounding catch swallows it, so no views are queued.
                                List<Server> srvrSpecified = new List<Server>();
                                foreach (Server s in Servers)
                                {
                                    if (s.CaptureEvents)
                                        srvrSpecified.Add(s);
                                }

                                views.AddEvent(this.ReplicationMap.PublishServer as SPPublishServer, replicationMap, srvrSpecified, EventGroupIds.ListEvents, (int)SharePointEvents.ViewEvent.Events.ViewAdd, false, ForceAdd, QueueSetName, EventSettings, ClassificationId);
                            }
                        }
                        catch { }
                        if (this.ReplicationMap.OkToQueueEvent(EventsToQueue, EventsToExclude, (int)SharePointEvents.ListItemEvent.Events.ListItemAdd) || this.ReplicationMap.OkToQueueEvent(EventsToQueue, EventsToExclude, (int)SharePointEvents.ListItemEvent.Events.ListItemWorkflowInstanceAdd))
						{
							// Find if the spFolder to be Queued has been set
                            SPQuery query = new SPQuery()
                            {
                                Folder = this.FolderForQueueCompare,
                                MeetingInstanceId = -1
                            };
							// Unless only the specified folder is reported, recurse all
							if (!this.ReportOnlySpecifiedFolderFilter)
							{
								// RecursiveAll returns items in all subfolders. Without it, only
								// the items directly in FolderForQueueCompare are returned.
								query.ViewAttributes = "Scope=\"RecursiveAll\"";
							}

							query.RowLimit = 100;
							do
							{

                                SPListItemCollection rgSPListItems = null;

                                try 
                                {
                                    rgSPListItems = spList.GetItems(query);
                                    //With BCS - and possibly other things? - you might not have a default view, and it throws an exception.
                                    //If so, rather that get this wrong, skip attempting to queue items for replication
                                    int lengthToCheck = spList.Items.Count;
                                }
                                catch (Exception)
                                {
                                    //If it's one of the external data list types, just warn.
                                    if (LIST_TEMPLATE_EXTERNAL == (int)spList.BaseTemplate)
                                    {
                                        Console.WriteLine(string.Format("Current user may not have access to Business Data Connectivity services to access items for list {0}. Items may not have been queued for replication.", spList.Title));
                                    }   
                                }

                                // If GetItems threw, rgSPListItems is still null here. The foreach
                                // then throws, and the error is passed on to the caller.
                                foreach (SPListItem item in rgSPListItems)
								{
                                    bool isExtList = false;
                                    if (LIST_TEMPLATE_EXTERNAL == (int)spList.BaseTemplate)
                                    {
                                        isExtList = true;
                                    }

									// External-data items skip the Modified date filter, because
									// they are queued whatever the date range.
									if (isExtList || ((DateTime)item["Modified"] >= StartDate
                                     && (DateTime)item["Modified"] <= EndDate))
									{
										// Is Item needed to be Queued ?
                                        bool QueueItem = true;
										if (ListItemID >= 0)
										{
											QueueItem = (item.ID == ListItemID);
										}
                                        if (IsSharepointWorkflowTask(item) || IsWorkflowTask(item))
                                        {
                                            // workflow tasks should not be reported in full replication.
                                            QueueItem = false;
                                        }

                                        if (QueueItem == true)
										{
                                            // Folders are queued by the folder pass. In discussion
                                            // boards, however, threads are folders and are queued
                                            // as items here.
                                            if (item.Folder == null || spList.BaseTemplate == SPListTemplateType.DiscussionBoard)
											{
                                                this.replicateListItem(strSpecificServerList, Web, siteID, dlServer, item, ListItemID, EventsToQueue, EventsToExclude, QueueItemVersions, QueueItem, QueueSetName, EventSettings, ClassificationId, ForceAdd);
												// When a single ID is requested, the item loop stops
												// after the match. The paging loop still continues
												// until the last page.
												if (QueueItem == true && ListItemID >= 0)
												{
													break;
												}
											}
										}
									}
								}
                                // Paging continues with the next position, and a null position
                                // ends the loop. RowLimit 100 means a list of 250 items is read in
                                // 3 pages.
                                query.ListItemCollectionPosition = rgSPListItems.ListItemCollectionPosition;
							}
                            while (query.ListItemCollectionPosition != null);
						}
					}

					try
					{
						// Home page libraries also get their root-folder files queued by date, in
						// addition to the items queued above.
						if ((int)(spList.BaseTemplate) == (int)(SPListTemplateType.HomePageLibrary))
						{
							foreach (SPFile file in spList.RootFolder.Files)
							{
                                if ((DateTime)file.Item["Modified"] >= StartDate
                                    && (DateTime)file.Item["Modified"] <= EndDate)
								{
									try
									{
                                        SPListItem item = file.Item;
										// Is Item needed to be Queued ?
                                        bool QueueItem = true;
                                        if (ListItemID >= 0)
                                        {
                                            QueueItem = (item.ID == ListItemID);
                                        }
                                        if (QueueItem == true)
                                        {
                                            this.replicateListItem(strSpecificServerList, Web, siteID, dlServer, item, ListItemID, EventsToQueue, EventsToExclude, QueueItemVersions, QueueItem, QueueSetName, EventSettings, ClassificationId, ForceAdd);
                                        }
										if (QueueItem == true && ListItemID >= 0)
										{
											break;
										}
									}
									catch
									{
									}
								}
							}
						}
					}
					catch
					{
					}
					return;
				}
				catch
				{
					throw;
				}
			}

		}
        /// <summary>
        /// Helper method to queue list items
        /// </summary>
        /// <param name="SpecificServer"></param>
        /// <param name="Web"></param>
        /// <param name="SequenceKey"></param>
        /// <param name="dlServer"></param>
        /// <param name="item"></param>
        /// <param name="ListItemID"></param>
        /// <param name="EventsToQueue"></param>
        /// <param name="EventsToExclude"></param>
        /// <param name="QueueItemVersions"></param>
        /// <param name="QueueItem"></param>
        /// <param name="QueueSetName"></param>
        /// <param name="EventSettings"></param>
        /// <param name="ClassificationId"></param>
        private void replicateListItem(string SpecificServer, SPWeb Web, string SequenceKey, ReplicationObjectsDAL dlServer, SPListItem item, int ListItemID, IList EventsToQueue, IList EventsToExclude, bool QueueItemVersions, bool QueueItem, string QueueSetName, EventSettings EventSettings, Guid ClassificationId, bool ForceAdd)
		{
			bool isDocument = false;
            SPList spList = this.List.GetSPList();
            // Issue-type lists are treated like documents so that their versions are queued
            // whenever the list has versioning enabled.
            if (spList.BaseType == SPBaseType.Issue)
				isDocument = true;

			string itemTitle = string.Empty;
			try
			{
				itemTitle = item.Title;
			}
			catch
			{ }
			if (itemTitle == string.Empty)
			{
				try
				{
					itemTitle = item.Name;
				}
				catch
				{ }
            }
            // The map is passed to the queue only when ForceAdd is set; otherwise the queue
            // receives null.
            ReplicationMap repMap = null;
            if (ForceAdd)
                repMap = this.ReplicationMap;
			if (this.ReplicationMap.OkToQueueEvent(EventsToQueue, EventsToExclude, (int)SharePointEvents.ListItemEvent.Events.ListItemAdd))
			{
				if ((isDocument || QueueItemVersions) && spList.EnableVersioning)
				{
					// The "1:" prefix is part of the list ID string passed to the queue for
					// version events.
					string listIDStr = "1:" + item.ParentList.ID.ToString();
					// added for customer to link back to the source list item
					string parentItemID = item.UniqueId.ToString();
					try
					{
						// A value already present in ParentListItemID takes precedence over this
						// item's UniqueId. Lists without the column throw here, and the UniqueId
						// is kept.
						if (item[LISTITEMIDFIELDNAME] != null)
						{
							parentItemID = (string)item[LISTITEMIDFIELDNAME];
						}
					}
					catch
					{
                        // ignore since lists without version do not have a ParentListItemID column
					}
                    
                    dlServer.AddEvent(repMap, SpecificServer, Web, this.List, item, itemTitle, item.ID.ToString(), (int)SharePointEvents.ListItemEvent.Events.ListItemDelete, false, listIDStr, parentItemID, string.Empty, false, ForceAdd, QueueSetName, EventSettings, ClassificationId);
					// Update need to occur ?
					for (int i = item.Versions.Count - 1; i > -1; i--)
					{
						SPListItemVersion ltVersion = item.Versions[i];
						if (ltVersion.Level != SPFileLevel.Checkout)
						{
                            // If EventSettings is null, a new one is created here. It is used for
                            // the version events and the ListItemQueueVersionsEvent event that follow.
                            if (EventSettings == null)
                                EventSettings = new EventSettings();
                            // This changes the caller's EventSettings object, so the
                            // ignore-conflicts flag also applies to the ListItemQueueVersionsEvent event and to
                            // later items that share the same settings.
                            EventSettings.AddIgnoreConflicts();
                            dlServer.AddEvent(repMap, SpecificServer, Web, this.List, item, this.List.Title + " - " + itemTitle + " - Version " + ltVersion.VersionLabel, string.Empty, (int)SharePointEvents.ListItemEvent.Events.ListItemAdd, true, ltVersion.VersionLabel, false, ForceAdd, QueueSetName, EventSettings, ClassificationId);
						}
					}
					dlServer.AddEvent(repMap, SpecificServer, Web, this.List, item, "", "", (int)SharePointEvents.ListItemEvent.Events.ListItemQueueVersionsEvent, false, ForceAdd, QueueSetName, EventSettings, ClassificationId);
				}
				else
				{
					SPListItemVersion iVersion = null;
					try
					{
						iVersion = item.Versions[0];
					}
					catch
					{ }
					if (iVersion != null && iVersion.Level == SPFileLevel.Checkout)
					{
						// When the latest version (index 0) is a check-out, only the newest
						// non-checked-out version is queued, and the loop stops after the first
						// match. If every version is a check-out, nothing is queued for this item.
						for (int i = 1; i < item.Versions.Count; i++)
						{
							if (item.Versions[i].Level != SPFileLevel.Checkout)
							{
								iVersion = item.Versions[i];
                                dlServer.AddEvent(repMap, SpecificServer, Web, this.List, item, string.Format("{0} - {1} - Version {2}", this.List.Title, itemTitle, iVersion.VersionLabel), string.Empty, (int)SharePointEvents.ListItemEvent.Events.ListItemAdd, true, iVersion.VersionLabel, true, ForceAdd, QueueSetName, EventSettings, ClassificationId);
								break;
							}
						}
					}
                    else
                    {
                        string listItemID = string.Empty;
                        bool isExternalData = false;
                        if (LIST_TEMPLATE_EXTERNAL == (int)item.ParentList.BaseTemplate)
                        {
                            try
                            {
                                listItemID = item["BdcIdentity"].ToString();
                            }
                            catch { }
                            // The separator is appended even when BdcIdentity could not be read,
                            // so the queued ID is then ":" followed by the counter, such as ":3".
                            listItemID = listItemID + ":";

                            // For external-data lists the item ID is replaced by a running counter
                            // that starts at 1 per instance and is not serialized, so a
                            // deserialized instance restarts at 1. For example, with BdcIdentity
                            // "X", the first such item is queued as "X:1" titled with "External
                            // Data Item #1", and the next as "X:2".
                            item.ID = extListItemID;
                            itemTitle += "External Data Item #" + extListItemID;
                            isExternalData = true;
                            listItemID = listItemID + extListItemID;

                            extListItemID ++;
                        }
                        dlServer.AddEvent(repMap, SpecificServer, Web, this.List, item, this.List.Title + " - " + itemTitle, listItemID, (int)SharePointEvents.ListItemEvent.Events.ListItemAdd, isExternalData, ForceAdd, QueueSetName, EventSettings, ClassificationId);
                    }
				}
				// A check-out event is queued only for document library files checked out offline,
				// and only when ListItemAdd is also allowed.
				if (this.ReplicationMap.OkToQueueEvent(EventsToQueue, EventsToExclude, (int)SharePointEvents.ListItemEvent.Events.ListItemCheckout) && spList.BaseType == SPBaseType.DocumentLibrary && item.File != null && item.File.CheckOutStatus == SPFile.SPCheckOutStatus.Offline)
				{
                    dlServer.AddEvent(repMap, SpecificServer, Web, this.List, item, "", "", (int)SharePointEvents.ListItemEvent.Events.ListItemCheckout, false, ForceAdd, QueueSetName, EventSettings, ClassificationId);
				}
			}
            // The local family ID is passed only when ForceAdd is set; otherwise Guid.Empty is
            // passed to the workflow events.
            Guid localFamilyId = Guid.Empty;
            if (ForceAdd)
                localFamilyId = this.ReplicationMap.LocalFamilyId;
			if (this.ReplicationMap.OkToQueueEvent(EventsToQueue, EventsToExclude, (int)SharePointEvents.ListItemEvent.Events.ListItemWorkflowInstanceAdd))
			{
				foreach (SPWorkflow wflow in item.Workflows)
				{
					if (!wflow.IsCompleted)
					{
                        dlServer.AddEvent(localFamilyId, SequenceKey, SpecificServer, Guid.Empty, this.ReplicationMap.SiteID, Web.ID, wflow.ParentList.ID, (int)wflow.ParentList.BaseTemplate, item.ID, wflow.InstanceId, "", wflow.ParentList.ID, item.ID.ToString(), "", (int)SharePointEvents.ListItemEvent.Events.ListItemWorkflowInstanceAdd, "", false, false, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId, string.Empty);
						// A cancelled or terminated workflow gets an extra WorkflowInstanceCancel event
						// after its instance event, and its tasks are not queued.
						if (wflow.InternalState == SPWorkflowState.Cancelled || wflow.InternalState == SPWorkflowState.Terminated)
						{
                            dlServer.AddEvent(localFamilyId, SequenceKey, SpecificServer, Guid.Empty, this.ReplicationMap.SiteID, Web.ID, wflow.ParentList.ID, (int)wflow.ParentList.BaseTemplate, item.ID, wflow.InstanceId, "", wflow.ParentList.ID, item.ID.ToString(), "", (int)SharePointEvents.ListItemEvent.Events.WorkflowInstanceCancel, "", false, false, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId, string.Empty);
						}
						else
						{
							foreach (SPWorkflowTask task in wflow.Tasks)
							{
								// Only tasks whose Status is exactly "Completed" are queued. The
								// comparison is ordinal and case-sensitive.
								if (task["Status"] != null && task["Status"].ToString().Equals("Completed"))
								{
                                    dlServer.AddEvent(localFamilyId, SequenceKey, SpecificServer, Guid.Empty, this.ReplicationMap.SiteID, Web.ID, task.ParentList.ID, (int)task.ParentList.BaseTemplate, task.ID, task.UniqueId, "", task.ParentList.ID, task.ID.ToString(), "", (int)SharePointEvents.ListItemEvent.Events.ListItemUpdate, "", false, false, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId, string.Empty);
								}
							}
						}
					}
				}
			}
		}
		#endregion

		#region SQL
        private void addReplicationColumns()
		{
			SPField field = null;
            SPList spList = this.List.GetSPList();

			try
			{
				field = spList.Fields.GetField(REPLICATIONOBJECTIDFIELDNAME);
			}
			catch
			{ }
			// A column is added only when it is missing, so repeated calls do not create
			// duplicates.
			if (field == null)
			{
                Brabefen.EntityOperations.SOM.FieldTypes.Field.AddField(this.List, REPLICATIONOBJECTIDFIELDNAME, true, false, "");
			}
			field = null;
            try
            {
                field = spList.Fields.GetField(LISTITEMIDFIELDNAME);
            }
            catch
            { }

			if (field == null)
			{
                Brabefen.EntityOperations.SOM.FieldTypes.Field.AddField(this.List, LISTITEMIDFIELDNAME, true, false, "");
			}
		}
        /// <summary>
        /// Clears the Replication Columns and Changes Per Item
        /// </summary>
        public void ResetReplication()
        {
            if (!this.IsValid)
                return;

            try
            {
                this.List.ParentWeb.GetSPWeb().AllowUnsafeUpdates = true;
            }
            catch { }
            SPList spList = this.List.GetSPList();
            try
            {
                // Each field is made writable before it is deleted. Any failure, including a
                // missing first column, is swallowed and leaves the rest in place.
                SPField field = spList.Fields[REPLICATIONOBJECTIDFIELDNAME];
                field.ReadOnlyField = false;
                field.Update();
                spList.Fields.Delete(REPLICATIONOBJECTIDFIELDNAME);

                field = spList.Fields[LISTITEMIDFIELDNAME];
                field.ReadOnlyField = false;
                field.Update();
                spList.Fields.Delete(LISTITEMIDFIELDNAME);

            }
            catch (Exception ex)
            {
                string str = ex.Message;
            }

		}
		#endregion

		#region DBOBject Overrides
        /// <summary>
        /// This method has been overriden to add the SPField to the selected list, and inits values
        /// </summary>
        /// <param name="UpdateChildren"></param>
        internal override void saveState(bool UpdateChildren)
		{
			//Ensure Foreign Key Fields are correctly set
            if (this.ReplicationMap.ID == Guid.Empty)
                this.ReplicationMap.Update(false);

            if (this._virtualServerID == Guid.Empty && this.ReplicationMap != null)
            {
                this._virtualServerID = this.ReplicationMap.PublishServer.ID;
            }
			//use parent object to set reference to parent map.
            if (this._replicationObjectID == Guid.Empty && this.ReplicationMap != null)
			{	
                this._replicationObjectID = this.ReplicationMap.ID; 
			}

            if (this._localFamilyId == Guid.Empty && this.ReplicationMap != null)
            {
                this._localFamilyId = this.ReplicationMap.LocalFamilyId;
            }

			//Note: IsDeletePending and DSRow true if current Map has been fully removed
            if (!this.IsDeletePending && this.row != null && this.row.RowState != DataRowState.Deleted)
            {
                this.refreshListSettings();
            }

			base.saveState(UpdateChildren);
		}

        /// <summary>
        /// Adds the custom columns, and adds the List settings to the DB for views.
        /// </summary>
        internal void refreshListSettings()
        {
            // The parent map must already be saved. An unsaved map throws instead of writing empty
            // references.
            if (this._replicationObjectID == Guid.Empty)
            {
                if (this.ReplicationMap.ID == Guid.Empty)
                {
                    throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("MAP_HAS_NOT_BEEN_SAVED"));
                }
                this._replicationObjectID = this.ReplicationMap.ID;
            }
            if (this.IsValid)
            {
                SPList newList = this.List.GetSPList();
                // Document libraries get neither the tracking columns nor list settings. Settings
                // are stored only after the columns were added successfully.
                if (newList.BaseType != SPBaseType.DocumentLibrary)
                {
                    bool bSaved = false;

                    // Add Standard Columns etc
                    try
                    {
                        this.addReplicationColumns();
                        bSaved = true;
                    }
                    catch { }

                    // Save the SQL DB - add settings
                    if (bSaved)
                    {
                        try
                        {
                            //elevated privileges are needed for all databases
                            this.Replicator.Impersonator.ImpersonateAdmin();
                            this.ContentDatabase.AddListSettings(this.List);
                        }
                        finally
                        {
                            this.Replicator.Impersonator.RevertToPreviousIdentity();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// marks the parent map as modified
        /// </summary>
        /// <param name="UpdateChildren"></param>
        internal override void postUpdate(bool UpdateChildren)
        {
            base.postUpdate(UpdateChildren);

            // The parent map is marked dirty so that a change to this list is saved along with the
            // map.
            if(null != this.ReplicationMap)
                this.ReplicationMap.MarkDirty();
        }
		#endregion

		#region workflow tasks
        /// <summary>
        /// Determines whether the list item is a workflow task, judged by its content type or the content type it derives from.
        /// </summary>
        /// <param name="ListItem">The list item to check</param>
        internal static bool IsWorkflowTask(SPListItem ListItem)
        {
            SPContentType contentType = ListItem.ContentType;
            if (contentType != null)
            {
                if (contentType.Name == WorkflowContentTypes.OfficeSharepointWFTask)
                    return true;
                if (contentType.Name == WorkflowContentTypes.WorkflowTask)
                    return true;
                // Any content type whose name contains the workflow task name also counts, which
                // this method has and the SharePoint variant lacks.
                if (contentType.Name.Contains(WorkflowContentTypes.WorkflowTask.ToString()))
                    return true;
                // Only the grandparent is checked, so a task type derived at a different depth is
                // not detected here.
                if (contentType.Parent != null && contentType.Parent.Parent != null)
                {
                    if (contentType.Parent.Parent.Name == WorkflowContentTypes.WorkflowTask)
                        return true;
                    if (contentType.Parent.Parent.Name == WorkflowContentTypes.ParentType)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Determines whether the list item is a SharePoint workflow task, judged by its content type or the content type it derives from.
        /// </summary>
        /// <param name="ListItem">The list item to check</param>
        internal static bool IsSharepointWorkflowTask(SPListItem ListItem)
        {
            SPContentType contentType = ListItem.ContentType;
            if (contentType != null)
            {
                if (contentType.Name == WorkflowContentTypes.WorkflowTask)
                    return true;
                if (contentType.Name == WorkflowContentTypes.OfficeSharepointWFTask)
                    return true;
                if (contentType.Parent != null && contentType.Parent.Parent != null)
                {
                    if (contentType.Parent.Parent.Name == WorkflowContentTypes.WorkflowTask)
                        return true;
                    if (contentType.Parent.Parent.Name == WorkflowContentTypes.ParentType)
                        return true;
                }
            }
            return false;
        }
		#endregion

	}
}
