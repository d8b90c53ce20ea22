using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen.Entities;
using Brabefen.Entities.SOM.LookAndFeel;

namespace Lorvevex.Replicator.Utilities.Databases
{
    /// <summary>
    /// Wraps a ContentDatabase. Every forwarding member first checks for a null content database.
    /// In that case it returns a default (-1, false, Guid.Empty, DateTime.Now, string.Empty or
    /// null) or does nothing, instead of throwing.
    /// </summary>
    internal class ReplicatorDatabaseContent : ReplicatorDatabase, Brabefen.Connections.SOM.Interfaces.ISOMConnectionArtifact
    {
        #region Private Members

        /// <summary>
        /// Set by both constructors. The second constructor shares the caller's instance rather
        /// than creating one.
        /// </summary>
        private ContentDatabase _contentDatabase;

        private List<ReplicationMapFamily> _replicationMapFamilies;

        private System.Version _majorUpgradeThreshold = new System.Version("1.5.0.0");

        #endregion
        #region Constructors
        /// <summary>
        /// Constructor used to create an instance of the ReplicatorDatabase class.
        /// </summary>
        /// <param name="ContextConnection">Connection from which this ReplicatorDatabase's connection string will be derived</param>
        public ReplicatorDatabaseContent(IConnection ContextConnection, SPContentDatabase SPContentDB, bool EnableConnectionPooling)
            : base(ContextConnection, SPContentDB.Server, SPContentDB.Name, EnableConnectionPooling)
        {
            // Uses the two-argument constructor, so no command timeout is passed.
            this._contentDatabase = new ContentDatabase(SPContentDB, EnableConnectionPooling);
        }// constructor

        /// <summary>
        /// Constructor used to create an instance of the ReplicatorDatabase class.
        /// </summary>
        /// <param name="ContextConnection">Connection from which this ReplicatorDatabase's connection string will be derived</param>
        public ReplicatorDatabaseContent(IConnection ContextConnection, ContentDatabase ContentDB, bool EnableConnectionPooling)
            : base(ContextConnection, ContentDB.ServerName, ContentDB.Name, EnableConnectionPooling)
        {
            this._contentDatabase = ContentDB;
        }// constructor
        #endregion

        #region Public Members
        #region Public Properties

        /// <summary>
        /// Returns an instance of ContentDatabase containing the replication maps
        /// </summary>
        public ContentDatabase ContentDatabase
        {
            get
            {
                return this._contentDatabase;
            }
        }

        /// <summary>
        /// Returns true if the database's version is incompatable with current version of the Replicator.
        /// </summary>
        public bool IsMajorUpgrade
        {
            get
            {
                // The check is strictly below the threshold, so an equal version is not a major
                // upgrade.
                if (this.Version < this._majorUpgradeThreshold)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns a List of all replication map families stored in the Replicator database
        /// </summary>
        public List<ReplicationMapFamily> ReplicationMapFamiliesAsList
        {
            get
            {
                // Built on first read and cached for the object's lifetime. Later changes to the
                // families are not picked up, and callers receive the cached list itself.
                if (_replicationMapFamilies == null)
                {
                    this._replicationMapFamilies = new List<ReplicationMapFamily>();

                    // Throws InvalidCastException if the context connection is not a Connection.
                    SPPublishServer rstMasterSite = ((Connection)this.ContextConnection).PublishServer; 

                    ReplicationMapFamiliesCollection families = rstMasterSite.AllReplicationMapFamilies;
                    
                    foreach (ReplicationMapFamily family in families)
                    {
                        // if the content family owner is a repository, add everything.
                        // Also, check to make sure that the site for the current connection is also part of mapping family. 
                        if (family.MapFamilyOwner is IRepositoryEntity)
                        {
                            // Repository-owned families are kept without checking which site they
                            // belong to.
                            this._replicationMapFamilies.Add(family);
                        }
                        else
                        {
                            bool addMap = false;

                            // find this content database in the web application, then go through its sites to find the corresponding site.
                            foreach (SPContentDatabase contDB in rstMasterSite.SPWebApplication.ContentDatabases)
                            {
                                // Content databases are matched by name only, using an ordinal
                                // case-sensitive comparison.
                                if (this.ContentDatabase.Name.Equals(contDB.Name))
                                {
                                    foreach (SPSite site in contDB.Sites)
                                    {
                                        try
                                        {
                                            if (site.ID == family.SiteId)
                                            {
                                                addMap = true;
                                                break;
                                            }
                                        }
                                        finally
                                        {
                                            // Every SPSite from the enumeration is disposed,
                                            // including the matching one before the break.
                                            site.Dispose();
                                        }
                                    }
                                    // Stops after the first database with a matching name, whether
                                    // or not a site matched.
                                    break;
                                }
                            }

                            if (addMap)
                                this._replicationMapFamilies.Add(family);
                        }
                    }
                }
                return this._replicationMapFamilies;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a list item to the clone ignore list.
        /// </summary>
        /// <param name="ListItem">List Item Id</param>
        /// <param name="ParentList">Parent List Title</param>
        public void AddIgnoreClone(ReplicatorListItemEntity ListItem, ReplicatorListEntity ParentList)
        {
            // only do this if database exists.
            if (this.ContentDatabase != null)
            {
                // Does nothing when there is no content database.
                this.ContentDatabase.AddIgnoreClone(ParentList.ParentEntity.EntityId, ParentList.EntityId, ListItem.Id);
            }
        }// AddIgnoreClone()

        /// <summary>
        /// Removes a list item from the clone ignore list.
        /// </summary>
        /// <param name="ListItem">List Item</param>
        /// <param name="ParentList">Parent List Title</param>
        public void RemoveIgnoreClone(ReplicatorListItemEntity ListItem, ReplicatorListEntity ParentList)
        {
            // only do this if database exists.
            if (this.ContentDatabase != null)
            {
                this.ContentDatabase.RemoveIgnoreClone(ParentList.ParentWeb.EntityId, ParentList.EntityId, ListItem.Id);
            }
        }// RemoveIgnoreClone()

        /// <summary>
        /// Updates the List Item properties
        /// </summary>
        /// <param name="ListItemEntity">List Item Entity</param>
        /// <param name="Version">Version</param>
        /// <param name="CreatedDate">Row Creation Date</param>
        /// <param name="ModifiedDate">Row Modification Date</param>
        /// <param name="ModifiedFileDate">File Modification Date</param>
        /// <param name="Editor">Modified By</param>
        public void UpdateListItem(ReplicatorListItemEntity ListItemEntity, int VersionId, DateTime CreatedDate, DateTime ModifiedDate, DateTime ModifiedFileDate, int Editor)
        {
            if (this.ContentDatabase != null)
            {
                this.ContentDatabase.UpdateListItem(ListItemEntity, VersionId, CreatedDate, ModifiedDate, ModifiedFileDate, Editor);
            }
        }

        /// <summary>
        /// Updates the Database Check Out History
        /// </summary>
        /// <param name="ListItemEntity">Rst List Item</param>
        /// <param name="CheckOutUser">User to Check Out As</param>
        /// <param name="NewCheckoutDate">New Check Out Date</param>
        public void UpdateCheckOut(ReplicatorListItemEntity ListItemEntity, ReplicatorUserEntity CheckOutUser, DateTime NewCheckoutDate)
        {
            if (this.ContentDatabase != null)
            {
                this.ContentDatabase.UpdateCheckOut(ListItemEntity, CheckOutUser, NewCheckoutDate);
            }
        }

        /// <summary>
        /// Updates the Database Checked Out History
        /// </summary>
        /// <param name="ParentWeb">Rst Title</param>
        /// <param name="ListItemEntity">Rst List Item</param>
        /// <param name="CheckOutDate">Check Out Date</param>
        /// <param name="NewCheckoutDate">New Check Out Date</param>
        /// <param name="OldUser">Old User</param>
        /// <param name="NewUser">New User</param>
        public void UpdateCheckOut(ReplicatorWebEntity ParentWeb, ReplicatorListItemEntity ListItemEntity, DateTime CheckOutDate, DateTime NewCheckoutDate, ReplicatorUserEntity OldUser, ReplicatorUserEntity NewUser)
        {
            if (this.ContentDatabase != null)
            {
                this.ContentDatabase.UpdateCheckOut(ParentWeb, ListItemEntity, CheckOutDate, NewCheckoutDate, OldUser, NewUser);
            }
        }

        /// <summary>
        /// Gets the next available ID for a list.
        /// </summary>
        /// <param name="List">List to get Id for</param>
        /// <returns>The next available item Id.</returns>
        public new int GetNextAvailableId(ReplicatorListEntity List)
        {
            // -1 stands for no content database, so callers must not use it as an item id.
            if (this.ContentDatabase == null)
                return -1;

            return this.ContentDatabase.GetNextAvailableId(List);
        }// GetNextAvailableId()

        /// <summary>
        /// This method will look for an item with a certain id in the recycle bin specific for a list. this will be used when looking up items for a pickup.
        /// </summary>
        /// <param name="ListId">List id to find recycle bin item for.</param>
        /// <param name="ListItemId">ListItem Id to find.</param>
        public bool CheckRecycleBinForItemId(Guid ListId, int ListItemId)
        {
            if (this.ContentDatabase == null)
                return false;

            return this.ContentDatabase.CheckRecycleBinForItemId(ListId, ListItemId);
        }// CheckRecycleBinForItemId()

        /// <summary>
        /// Passes a NewListItem to another function to return Author and Editor information.
        /// </summary>
        /// <param name="NewListItem">List item to get author and editor information for</param>
        /// <param name="AuthorId">Author Id associated with the list item</param>
        /// <param name="EditorId">Editor Id associated with the list item</param>
        public void GetSurveyAuthorEditor(ReplicatorListItemEntity NewListItem, out int AuthorId, out int EditorId)
        {
            // The out values are set first so they stay -1 when there is no content database.
            AuthorId = -1;
            EditorId = -1;

            if (this.ContentDatabase != null)
            {
                this.ContentDatabase.GetSurveyAuthorEditor(NewListItem, out AuthorId, out EditorId);
            }
        }

        /// <summary>
        /// This method will update the cache table WorkflowInstanceEvents with a new created workflow instance id.
        /// </summary>
        /// <param name="Site">The site that we are updating workflow instances on.</param>
        /// <param name="WorkflowListItem">The workflow list item that the workflow association is related to.</param>
        /// <param name="WorkflowInstanceId">The workflow instance id.</param>
        public void UpdateContentDatabaseEventCache(ReplicatorSiteEntity Site, ReplicatorListItemEntity WorkflowListItem, Guid WorkflowInstanceId)
        {
            if (this.ContentDatabase != null)
            {
                this.ContentDatabase.UpdateContentDatabaseEventCache(Site, WorkflowListItem, WorkflowInstanceId);
            }
        }

        /// <summary>
		/// Will update the cache with the item id of a created task item.
		/// </summary>
		/// <param name="TaskListId">The list id of the task list.</param>
		/// <param name="ItemId">The new item id of the item.</param>
		/// <param name="ItemName">The value of the create event.</param>
		/// <param name="ItemFullUrl">The full url of the item.</param>
		public void UpdateEventCache(Guid TaskListId, int ItemId, string ItemName, string ItemFullUrl)
        {
            if (this.ContentDatabase != null)
            {
                this.ContentDatabase.UpdateEventCache(TaskListId, ItemId, ItemName, ItemFullUrl);
            }
        }

        /// <summary>
        /// This procedure is used to retrieve the create date for a particular workflow history.
        /// </summary>
        /// <param name="Query">The query string needed to retrieve the create date.</param>
        /// <returns>The create date for the workflow history.</returns>
        public DateTime GetWorkflowHistoryCreateDate(string Query)
        {
            // With no content database the current time is returned, which callers cannot tell
            // apart from a stored date.
            if (this.ContentDatabase == null)
                return DateTime.Now;

            return this.ContentDatabase.GetWorkflowHistoryCreateDate(Query);
        }
        /// <summary>
        /// This procedure is used to retrieve the workflow history for a particular instance id.
        /// </summary>
        /// <param name="Query">The query string used to extract the data.</param>
        public string GetWorkflowData(string Query)
        {
            // Returns string.Empty when there is no content database.
            if (this.ContentDatabase == null)
                return string.Empty;

            return this.ContentDatabase.GetWorkflowData(Query);
        }
        /// <summary>
        /// Flags the WorkflowHistoryId in the cache so that the replicator doesn't set it.
        /// </summary>
        /// <param name="Query">The query string to the update.</param>
        public void UpdateWorkflowHistoryFlag(string Query)
        {
            if (this.ContentDatabase != null)
            {
                this.ContentDatabase.UpdateWorkflowHistoryFlag(Query);
            }
        }
        /// <summary>
        /// Retrieves the SharePoint Web Part
        /// </summary>
        public ISPWebPart SharePointWebPart
        {
            get
            {
                // Returns null rather than throwing when there is no content database.
                if (this.ContentDatabase == null)
                    return null;

                return this.ContentDatabase.SharePointWebPart;
            }
        }

        public Guid GetRecycleBinItemGuid(ReplicatorListItemEntity ListItemEntity, ReplicatorListEntity ParentListEntity)
        {
            // Guid.Empty here looks the same as an unsuccessful recycle bin search.
            if (this.ContentDatabase == null)
                return Guid.Empty;

            return ContentDatabase.GetRecycleBinItemGuid(ListItemEntity, ParentListEntity);
        }

        /// <summary>
        /// This procedure updates a workflow association create/modify date.
        /// </summary>
        /// <param name="Id">The unique identfier for the workflow association.</param>
        /// <param name="Created">The created date to set.</param>
        /// <param name="Modified">The modified date to set.</param>
        public void UpdateWorkflowAssociation(Guid Id, DateTime Created, DateTime Modified)
        {
            if (this.ContentDatabase != null)
                this.ContentDatabase.UpdateWorkflowAssociation(Id, Created, Modified);
        }

        public Guid GetPreviousWorkflowVersionId(string Query)
        {
            if (this.ContentDatabase == null)
                return Guid.Empty;

            return this.ContentDatabase.GetPreviousWorkflowVersionId(Query);
        }

        public void UpdateFile(ReplicatorListItemEntity FileEntity, ReplicatorListItemEntity OldFileEntity, ReplicatorListItemEntity NewFileEntity)
        {
            if (this.ContentDatabase != null)
            {
                this.ContentDatabase.UpdateFile(FileEntity, OldFileEntity, NewFileEntity);
            }
        }
        #endregion
        #endregion
    }
}
