/*
 * Queues replication events for SharePoint items, lists and webs into a Replicator event tracking
 * database, keeps this publish server's user mappings and rule providers, and maintains its
 * replicated-events audit log. The item, list and web AddEvent entry points work out an item
 * number, a lock GUID, a lock string and a description, then forward to fuller overloads that pass
 * everything to ReplicationObjectsDAL.AddEvent. Every DAL object is created for a single call and,
 * in most methods, disposed through a using block. Log upkeep starts at PurgeReplicatedEvents,
 * which either deletes old rows or first writes them to an XML report in the service temp folder.
 * ArchiveReports then hands those reports to the configured archive logger before the rows are
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Linq;

using Microsoft.SharePoint;

using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Interfaces;

using Brabefen.Events.Interfaces;
using Brabefen.Entities;

using Brabefen.Replicator.ArchiveEventLogging.Configurations;

using Lorvevex.Replicator.Data;
using static Lorvevex.Replicator.SharePointEvents.PPEvent;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Utilities.Settings;

using EntityOpsSOMExtension = Brabefen.EntityOperations.SOM.ExtensionMethods;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Publish Server options
    /// </summary>
    /// <remarks>
    /// <para>These options define the Publish Server for one web application.</para>
    /// <para>Each web application requiring the use of publishing should have one entry
    /// in the Publish Servers configuration.</para>
    /// <para>This class supports Backup and Restore.</para>
    /// </remarks>
    public abstract partial class PublishServer : DatabaseBaseObject, IPublishServer
    {
        #region --- Public Class Methods -------------------------------------------------

		/// <summary>
		/// Add an event to the Replicator event queue.
		/// </summary>
		/// <param name="Site">SharePoint site item.</param>
		/// <param name="Web">SharePoint web item.</param>
		/// <param name="ListItem">SharePoint list item.</param>
		public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap Map, Guid EventGroupID, int EventID,
				ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListItemEntity ListItem,
                string SourceData, bool ForceAdd, string QueueSetName, string PreviousName, EventSettings EventSettings, 
                Guid ClassificationId, IEntity OldEntity)
		{
            // Passes a null server list. The item overload below then works out the item's
            // identity and description.
            AddEvent(ReplicatorDatabase, Map, null, EventGroupID, EventID,
                Site, Web, ListItem, SourceData, ForceAdd, QueueSetName, PreviousName, EventSettings,
                ClassificationId, OldEntity);
		}

        /// <summary>
        /// Add an event to the Replicator event queue.
        /// </summary>
        /// <param name="Site">SharePoint site item.</param>
        /// <param name="Web">SharePoint web item.</param>
        /// <param name="ListItem">SharePoint list item.</param>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, List<Server> Servers, Guid EventGroupID, int EventID,
                ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListItemEntity ListItem,
                string SourceData, bool ForceAdd, string QueueSetName, string PreviousName, EventSettings EventSettings,
                Guid ClassificationId, IEntity OldEntity)
        {
            // The parent list's id travels as the lock GUID of the queued event.
            Guid ListID = ListItem.ParentEntity.EntityId;
            string ItemID = string.Empty;
            // For add and update events, ItemID holds the id of the user who last edited the item,
            // not the item number. Every other event uses the item's own Id as text.
            if (EventID == (int)(StandardEvent.ItemAdded) || EventID == (int)(StandardEvent.ItemUpdated))
            {
                try
                {
                    // The editor comes from the entity's Editor value when it is set, otherwise
                    // from the "Editor" field of the underlying SharePoint list item. If neither
                    // is available, the Id of the freshly created user entity is used as it
                    // stands.
                    ReplicatorUserEntity reu = new ReplicatorUserEntity();
                    if (!String.IsNullOrEmpty(ListItem.Editor))
                    {
                        EntityOpsSOMExtension.SetSPUser(reu, Site, ListItem.Editor);
                    }
                    else if (EntityOpsSOMExtension.GetSPListItem(ListItem) != null)
                    {
                        EntityOpsSOMExtension.SetSPUser(reu, Site, (string)EntityOpsSOMExtension.GetSPListItem(ListItem)["Editor"]);
                    }

                    ItemID = reu.Id;
                }
                catch (Exception)
                {
                    // Any failure while resolving the editor gives "0", so the event is still
                    // queued instead of the call failing.
                    ItemID = "0";
                }
            }
            else
            {
                ItemID = ListItem.Id.ToString();
            }

            // The description prefers Title and falls back to EntityName when the title is empty
            // or reading it throws. Both reads are guarded, so an unreadable property leaves the
            // description empty rather than stopping the event.
            string itemName = string.Empty;
            try { itemName = ListItem.Title; }
            catch { }

            if (string.IsNullOrEmpty(itemName))
            {
                try { itemName = ListItem.EntityName; }
                catch { }
            }

            // The ItemID string (editor id or item id) becomes the lock string and ListID the lock
            // GUID. The numeric item Id stays the item number, the item GUID is empty, and
            // AddIfExists is fixed to false.
            AddEvent(ReplicatorDatabase, RepMap, Servers,
                        Site, Web, ListItem.ParentList, ListItem.Id, Guid.Empty, String.Empty, ListID, ItemID, SourceData,
						EventGroupID, EventID, itemName, false, ForceAdd, QueueSetName, EventSettings, ClassificationId, OldEntity);
        }

        #region AddEvent

		/// <summary>
		/// Add an event to the Replicator event queue.
		/// </summary>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, List<Server> Servers, Guid EventGroupID, int EventID,
                ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, bool ForceAdd, string SourceData, string QueueSetName,
                EventSettings EventSettings, Guid ClassificationId)
		{
			Guid ListID = Guid.Empty;
			string ItemID = string.Empty;
			string ListTitle;

            // For a list event, the lock GUID is the ID of the containing SharePoint web, not of
            // the list.
            ListID = EntityOpsSOMExtension.GetSPWeb(Web).ID;
			ListTitle = List.Title;
			
            // The item number -1 marks the event as list-level. The list title serves as both lock
            // string and description, and AddIfExists is false.
            AddEvent(ReplicatorDatabase, RepMap, Servers, Site, Web, List, -1, Guid.Empty, String.Empty, ListID, ListTitle, SourceData,
						EventGroupID, EventID, List.Title, false, ForceAdd, QueueSetName, EventSettings, ClassificationId, null);
		}

		/// <summary>
		/// Add an event to the Replicator event queue.
		/// </summary>
        public void AddEvent(Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, List<Server> Servers,
                ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, int ItemID, Guid ItemGuid, string ItemName,
					Guid LockGuid, string LockString, string SourceData, Guid EventGroupID, int EventID, string Description, bool AddIfExists, bool ForceAdd,
                    string QueueSetName, EventSettings EventSettings, Guid ClassificationId, IEntity OldEntity)
        {
            // Forwards unchanged, adding an empty previous name.
            AddEvent(ReplicatorDatabase, RepMap, Servers, Site, Web, List, ItemID, ItemGuid, ItemName, LockGuid, LockString, SourceData, EventGroupID,
                     EventID, Description, AddIfExists, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId, OldEntity);
        }

        /// <summary>
        /// Add an event to the Replicator event queue.
        /// </summary>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, List<Server> Servers, 
                ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, int ItemID, Guid ItemGuid, string ItemName,
                    Guid LockGuid, string LockString, string SourceData, Guid EventGroupID, int EventID, string Description, bool AddIfExists, bool ForceAdd,
                    string QueueSetName, EventSettings EventSettings, Guid ClassificationId, int ListTemplateType)
		{
			Guid SiteID = Guid.Empty;
			string LockServers = string.Empty;

            // Site is required because its SharePoint site ID is what selects the tracking
            // database when no database is passed in.
            if (Site == null)
            {
                throw new ReplicatorException("Can't determine Replicator Event Tracking Database to add event to.");
            }

            SiteID = EntityOpsSOMExtension.GetSPSite(Site).ID;

            // Lock servers are built only when both a server list and a map are given; otherwise
            // the string stays empty. The map is cast to the concrete ReplicationMap, so another
            // IReplicationMap implementation fails the cast here.
            if (Servers != null && RepMap != null)
                LockServers = ReplicationMapServerCollection.ConvertServerListToString(Servers, (Lorvevex.Replicator.ReplicationMaps.ReplicationMap)RepMap);

			// A database passed in takes priority. Otherwise it is looked up by site ID, and an
			// empty site ID with no database cannot be resolved.
			if (SiteID == Guid.Empty && ReplicatorDatabase == null)
			{
				throw new ReplicatorException("Can't determine Replicator Event Tracking Database to add event to.");
			}

			ReplicatorDatabase _DB = ReplicatorDatabase;

			if (_DB == null)
				_DB = getReplicatorDatabase(SiteID);

			// If the resolved database does not exist, the event is dropped without an error.
			if (_DB.DatabaseExists)
			{
                // Ids default to Guid.Empty for any missing map, web or list, so the DAL receives
                // empty GUIDs rather than nulls.
                Guid LocalFamilyId = Guid.Empty;
                Guid SiteEntityId = Guid.Empty;
                Guid WebEntityId = Guid.Empty;
                Guid ParentListEntityId = Guid.Empty;

                if (RepMap != null)
                        LocalFamilyId = RepMap.LocalFamilyId;

                if (Site != null)
                        SiteEntityId = Site.EntityId;

                if (Web != null)
                        WebEntityId = Web.EntityId;

                if (List != null)
                        ParentListEntityId = List.EntityId;

				ReplicationObjectsDAL _DAL = new ReplicationObjectsDAL(Replicator, _DB);

				using (_DAL)
				{
					// The site ID, as text, is what this call sends as the web application id.
					string _oWebAppId = SiteID.ToString();
					
					// This publish server's ID goes with the entity ids and the list template
					// type. EventGroupID is not part of this call.
					_DAL.AddEvent(LocalFamilyId, _oWebAppId, LockServers, ID, SiteEntityId, WebEntityId, ParentListEntityId, ListTemplateType, 
									    ItemID, ItemGuid, ItemName, LockGuid, LockString, SourceData, EventID, Description, false,
									    AddIfExists, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId, string.Empty);
				}
			}
		}

        /// <summary>
        /// Add an event to the Replicator event queue.
        /// </summary>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, List<Server> Servers,
                ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, int ItemID, Guid ItemGuid, string ItemName,
                    Guid LockGuid, string LockString, string SourceData, Guid EventGroupID, int EventID, string Description, bool AddIfExists, bool ForceAdd,
                    string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId, IEntity OldEntity)
        {
            // Same guard as the fuller overload: the site must exist before its SharePoint site ID
            // can be read.
            if (Site == null)
            {
                throw new ReplicatorException("Can't determine Replicator Event Tracking Database to add event to.");
            }
            // The site ID is read from the SharePoint site behind the entity and forwarded
            // together with the previous name.
            AddEvent(ReplicatorDatabase, RepMap, Servers, EntityOpsSOMExtension.GetSPSite(Site).ID, Site, Web, List, ItemID, ItemGuid, ItemName, LockGuid, LockString, SourceData, EventGroupID,
                     EventID, Description, AddIfExists, ForceAdd, QueueSetName, PreviousName, EventSettings, ClassificationId, OldEntity);

        }

        /// <summary>
        /// Add an event to the Replicator event queue.
        /// </summary>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, string SpecificServer, Guid SiteID, 
                ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, int ItemID, Guid ItemGuid, string ItemName,
                    Guid LockGuid, string LockString, string SourceData, Guid EventGroupID, int EventID, string Description, bool AddIfExists, bool ForceAdd,
                    string QueueSetName, EventSettings EventSettings, Guid ClassificationId, IEntity OldEntity)
        {
            // Forwards with false inserted before AddIfExists and an empty previous name.
            AddEvent(ReplicatorDatabase, RepMap, SpecificServer, SiteID, Site, Web, List, ItemID, ItemGuid, ItemName, LockGuid, LockString, SourceData, EventGroupID,
                     EventID, Description, false, AddIfExists, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId, OldEntity);
        }

		/// <summary>
		/// Add an event to the Replicator event queue.
		/// </summary>
        public void AddEvent(ReplicatorDatabase ReplicatorDatabase, IReplicationMap RepMap, Guid EventGroupID, int EventID, string Description, ReplicatorWebEntity Web, bool ForceAdd,
            string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId)
        {
            // PassWeb is the web the event is recorded against. It starts as the web itself.
            ReplicatorWebEntity PassWeb = Web;
            ReplicatorSiteEntity Site = Web.ParentSite;
            // When the web entity has no parent site, one is built from the SharePoint web's Site,
            // so the later overload has a site from which to resolve the database.
            if (Site == null)
            {
                Site = new ReplicatorSiteEntity();
                EntityOpsSOMExtension.SetSPSite(Site, Entity, EntityOpsSOMExtension.GetSPWeb(Web).Site);
            }

            // The flag is true when EventID is not a defined LookAndFeelEvents value.
            bool IsLookAndFeelEvent = !Enum.IsDefined(typeof(LookAndFeelEvents), EventID);

            // When the flag is set and the web is a subsite, the event is recorded against the
            // parent web. Root webs, and EventIDs that are LookAndFeelEvents values, keep the web
            // itself.
            if (IsLookAndFeelEvent && EntityOpsSOMExtension.GetSPWeb(Web) != null && EntityOpsSOMExtension.GetSPWeb(Web).IsRootWeb == false)
            {
                PassWeb = new ReplicatorWebEntity();
                EntityOpsSOMExtension.SetSPWeb(PassWeb, Site, EntityOpsSOMExtension.GetSPWeb(Web).ParentWeb);
            }

            // Defaults: the lock GUID is the web's entity id, the lock string is empty, and the
            // web's entity id as text is sent as the source data.
            Guid ListId = Web.EntityId;
            string ListTitle = string.Empty;
            string WebAppId = (Web.EntityId).ToString();
            // For a rename, the lock GUID becomes the ID of PassWeb's SharePoint web (the parent
            // for a subsite) and the lock string becomes the web's current title.
            if (EventID == (int)(StandardEvent.WebRenamed))
            {
                ListId = EntityOpsSOMExtension.GetSPWeb(PassWeb).ID;
                ListTitle = EntityOpsSOMExtension.GetSPWeb(Web).Title;
            }

            // Item number -1, the web's EntityId as item GUID, no list and no server list, with
            // AddIfExists false.
            AddEvent(ReplicatorDatabase, RepMap, null, Site, PassWeb, null, -1, Web.EntityId, String.Empty, ListId, ListTitle, WebAppId, EventGroupID,
                EventID, Description, false, ForceAdd, QueueSetName, PreviousName, EventSettings, ClassificationId, null);
        }

        /// <summary>
        /// Add an event to the Replicator event queue.
        /// </summary>
        public virtual void AddEvent(IReplicationMap RepMap, string SequenceKey, string SpecificServer, Guid SiteId, Guid WebId, int WebTemplateId,
            Guid ListId, string SourceData, int ListTemplateType, int ListBaseType, int ItemID, Guid ItemGuid, string ItemName,
                    Guid LockGuid, string LockString, int EventTypeId, string Description, bool ReplaceIfExists, bool AddIfExists,
                    string ListTitle, string ParentListID, string ParentListItemID, bool ForceAdd, string Version, bool CascadeEvent,
                    string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId,
                    string UserID, Guid TargetID, string RepositoryId, string ParentRepositoryId, string OldEntityJSONString = null)
        {
            // The database is chosen only by SiteId. When none is found, nothing is queued and no
            // error is raised.
            ReplicatorDatabase db = getReplicatorDatabase(SiteId);
            if (db != null)
            {
                ReplicationObjectsDAL _DAL = new ReplicationObjectsDAL(Replicator, db);

                using (_DAL)
                {
                    // All values pass through unchanged, plus this publish server's ID. RepMap is
                    // read without a null check, so it must be supplied.
                    _DAL.AddEvent(RepMap.LocalFamilyId, SequenceKey, SpecificServer, ID, SiteId, WebId, WebTemplateId, ListId, SourceData, ListTemplateType,
                        ListBaseType, ItemID, ItemGuid, ItemName, LockGuid, LockString, EventTypeId, Description, ReplaceIfExists, AddIfExists,
                        ListTitle, ParentListID, ParentListItemID, ForceAdd, Version, CascadeEvent, QueueSetName, PreviousName, EventSettings, ClassificationId,
                        UserID, TargetID, RepositoryId, ParentRepositoryId, OldEntityJSONString);
                }
            }
        }
        #endregion

        /// <summary>
        /// Each read builds a fresh collection from the config database. If building throws, the
        /// collection stored by an earlier read is returned instead, which is null if none was ever
        /// built.
        /// </summary>
        public UserMappingsCollection UserMappings
        {
            get
            {
                try
                {
                    _UserMappingsCollection = new UserMappingsCollection(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase, this);
                }
#pragma warning disable 168
                catch (Exception ex){}
#pragma warning restore 168

                return _UserMappingsCollection;
            }
        }

		/// <summary>
		/// Stores a mapping from OldUser to NewUser under this publish server's ID. Any failure is
		/// rethrown to the caller.
		/// </summary>
		public void AddUserMapping(string OldUser, string NewUser)
		{
			try
			{
				UserMappingsDAL _DAL = new UserMappingsDAL(Replicator, ReplicatorConfigDatabase);
                using (_DAL)
                {
                    _DAL.AddUserMapping(ID, OldUser, NewUser);
                }
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Removes every mapping stored under this publish server's ID. Failures are rethrown.
		/// </summary>
		public void DeleteAllUserMappings()
		{
			try
			{
				UserMappingsDAL _DAL = new UserMappingsDAL(Replicator, ReplicatorConfigDatabase);
                using (_DAL)
                {
                    _DAL.DeleteAllUserMappings(ID);
                }
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Removes the mapping for OldUser under this publish server's ID. Failures are rethrown.
		/// </summary>
		public void DeleteUserMapping(string OldUser)
		{
			try
			{
				UserMappingsDAL _DAL = new UserMappingsDAL(Replicator, ReplicatorConfigDatabase);
                using (_DAL)
                {
                    _DAL.DeleteUserMapping(ID, OldUser);
                }
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		/// <summary>
		/// Enable or disable the Alert Replicator event triggers
		/// </summary>
		/// <param name="enable">true is enable, false is disable</param>
		public void EnableDisableAlertReplication(bool enable)
		{
			// Every failure is swallowed, so the caller cannot tell whether the triggers were
			// changed.
			try
			{
				ReplicationObjectsDAL _DAL = new ReplicationObjectsDAL(Replicator, ReplicatorConfigDatabase); 
				using (_DAL)
				{
					_DAL.EnableDisableAlertTriggers(enable);
				}
			}
			catch
			{
			}
		}

		public UserMapping GetUserMapping(string OldUser)
		{
			UserMapping _New = null;

			try
			{
				UserMappingsDAL _DAL = new UserMappingsDAL(Replicator, ReplicatorConfigDatabase); 
				using (_DAL)
				{
					Lorvevex.Replicator.BusinessEntities.UserMappingsDS _DS = _DAL.GetUserMapping(ID, OldUser);
					// Returns null when no row matches. Only the first row of the first table is
					// turned into a UserMapping.
					if(_DS.Tables.Count>0 && _DS.Tables[0].Rows.Count>0)
					{
						_New = new UserMapping(null, (Lorvevex.Replicator.BusinessEntities.UserMappingsDS.UserMappingsRow)_DS.Tables[0].Rows[0], false);
					}
				}
			}
			catch(Exception exGUM)
			{
				throw exGUM;
			}

			return _New;
		}

        #region --- Replicated Events ----------------------------------------------------

        /// <summary>
        /// Retrieve the list of replicated events filtered between the specified dates in the format of a Replicator logging  XML file.
        /// </summary>
        /// <param name="StartDate">The start date filter</param>
        /// <param name="EndDate">The end date filter</param>
        /// <param name="EventDescription">The description of the event filter</param>
        /// <returns>The replicated events in the format of a Replicator logging XML file.</returns>
        public string RetrieveReplicatedEventsReport(DateTime StartDate, DateTime EndDate, string EventDescription)
        {
            // A report is produced only when AllowEventAuditTracking is licensed; otherwise the
            // result is an empty string.
            ReplicatedEventsDAL _DAL = new ReplicatedEventsDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            string ReportText = string.Empty;
            if (this.Replicator.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.AllowEventAuditTracking))
            {
                using (_DAL)
                {
                    Lorvevex.Replicator.BusinessEntities.ReplicatedEventsDS PublishedVersionsList = null;
                    PublishedVersionsList = _DAL.RetrieveReplicatedEvents(ID, StartDate, EndDate, EventDescription);
                    // Setting the namespace on the DataSet puts it on the serialised XML.
                    PublishedVersionsList.Namespace = "http://schemas.example/ReplicatedEvents.xsd";
                    if (PublishedVersionsList != null && PublishedVersionsList.ReplicatedEvents.Rows.Count > 0)
                    {
                        // XmlDataDocument wraps the DataSet, and OuterXml serialises its rows.
                        // When there are no rows, the empty string is returned instead of an empty
                        // document.
                        System.Xml.XmlDataDocument xmlPages = new System.Xml.XmlDataDocument(PublishedVersionsList);
                        ReportText = xmlPages.OuterXml;
                    }
                }
            }
            return ReportText;
        }
        /// <summary>
        /// Retrieve the specified number of replicated events in the format of a Replicator logging  XML file.
        /// </summary>
        /// <param name="NumberOfEvents">The number of events to retrieve</param>
        /// <returns>The replicated events in the format of a Replicator logging XML file.</returns>
        public string RetrieveReplicatedEventsReport(int NumberOfEvents)
        {
            // Unlike the date-range report, this count-based report has no license check.
            ReplicatedEventsDAL _DAL = new ReplicatedEventsDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            string ReportText = string.Empty;
            using (_DAL)
            {
                Lorvevex.Replicator.BusinessEntities.ReplicatedEventsDS PublishedVersionsList = null;
                PublishedVersionsList = _DAL.RetrieveReplicatedEvents(ID, NumberOfEvents);
                PublishedVersionsList.Namespace = "http://schemas.example/ReplicatedEvents.xsd";
                if (PublishedVersionsList != null && PublishedVersionsList.ReplicatedEvents.Rows.Count > 0)
                {
                    System.Xml.XmlDataDocument xmlPages = new System.Xml.XmlDataDocument(PublishedVersionsList);
                    ReportText = xmlPages.OuterXml;
                }
            }
            return ReportText;
        }

        /// <summary>
        /// Two separate DAL calls: the total for the description filter, then one page. TotalRows
        /// counts all filtered rows, not just the page returned.
        /// </summary>
        public System.Data.DataSet RetrieveFilteredPagedReplicatedEvents(int PageIndex, int RowLimit, string DescriptionSearchString, out int TotalRows)
        {
            ReplicatedEventsDAL _DAL = new ReplicatedEventsDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            TotalRows = _DAL.RetrieveNumberOfFilteredReplicatedEvents(ID, DescriptionSearchString);
            return _DAL.RetrieveFilteredPagedReplicatedEvents(ID, PageIndex, RowLimit, DescriptionSearchString);
        }

        /// <summary>
        /// Cleans any replicated events configured
        /// </summary>
        public void PurgeReplicatedEvents()
        {
            // The archive path needs both the ArchiveSettings license and an archive type other
            // than None; otherwise rows are only deleted. An interval type matching neither value
            // does nothing on either path.
            bool ArchiveEventLogLicensed = this.Replicator.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.ArchiveSettings);
            if (ArchiveEventLogLicensed && ArchiveEventLogType != ArchiveEventLoggingType.None)
            {
                if (ClearReplicatedEventsIntervalType == ClearEventLogIntervalType.NumberOfDays)
                {
                    // Passes the current UTC time; the archive method subtracts the history days
                    // itself.
                    ArchiveAndPurgeReplicatedEvents(DateTime.UtcNow);
                }
                else if (ClearReplicatedEventsIntervalType == ClearEventLogIntervalType.NumberOfLogs)
                {
                    ArchiveAndPurgeReplicatedEvents(ReplicatedEventsHistorySizeLogs);
                }
            }
            else
            {
                if (ClearReplicatedEventsIntervalType == ClearEventLogIntervalType.NumberOfDays)
                {
                    // Here the cutoff is computed directly. With 30 history days, events from more
                    // than 30 days before now are purged.
                    PurgeReplicatedEvents(DateTime.UtcNow - new System.TimeSpan(ReplicatedEventsHistorySizeDays, 0, 0, 0));
                }
                else if (ClearReplicatedEventsIntervalType == ClearEventLogIntervalType.NumberOfLogs)
                {
                    // Log-count mode passes the configured history size as the number of logs.
                    PurgeReplicatedEvents(ReplicatedEventsHistorySizeLogs);
                }
            }
        }

        /// <summary>
        /// Cleans any replicated events configured before or on the prurgeDate
        /// </summary>
        public void PurgeReplicatedEvents(DateTime PurgeDate)
        {
            ReplicatedEventsDAL _DAL = new ReplicatedEventsDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            using (_DAL)
            {
                // Deletes this publish server's events dated on or before PurgeDate.
                _DAL.PurgeReplicatedEvent(ID, PurgeDate);
            }
        }

        /// <summary>
        /// Archiveds and cleans any replicated events configured before or on the prurgeDate
        /// </summary>
        public void ArchiveAndPurgeReplicatedEvents(DateTime date)
        {
            ReplicatedEventsDAL _DAL = new ReplicatedEventsDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            // Events older than (date minus ReplicatedEventsHistorySizeDays) trigger the archive;
            // with 30 history days and date 2024-03-31 the cutoff is 2024-03-01. The purge itself
            // is then called with this cutoff.
            var DateOnly = date - new System.TimeSpan(ReplicatedEventsHistorySizeDays, 0, 0, 0);
            using (_DAL)
            {
                // The oldest event date is read first. Nothing is archived or purged unless it
                // predates the cutoff, so repeated runs inside the window do no work.
                DateTime eventDate = _DAL.RetrieveOldestEventDate(ID);
                if (eventDate < DateOnly)
                {
                    // The report runs from the oldest event up to date, so it can include events
                    // newer than the cutoff, though only rows up to the cutoff are purged. The
                    // report is empty unless AllowEventAuditTracking is licensed, in which case an
                    // empty file is still written.
                    string reportText = this.RetrieveReplicatedEventsReport(eventDate, date, "");
                    // Writing and archiving come before the purge, so rows are on disk before they
                    // are deleted. If either step throws, the purge is skipped.
                    WriteReportToFile(reportText);
                    this.ArchiveReports();
                    _DAL.PurgeReplicatedEvent(ID, DateOnly);
                }
            }
        }

        /// <summary>
        /// Cleans any replicated events configured if the logs exceeds the specified number of logs
        /// </summary>
        public void PurgeReplicatedEvents(int logs)
        {
            ReplicatedEventsDAL _DAL = new ReplicatedEventsDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            using (_DAL)
            {
                // Deletes this publish server's events according to the logs count.
                _DAL.PurgeReplicatedEvent(ID, logs);
            }
        }

        /// <summary>
        /// Archives and Cleans any replicated events configured if the logs exceeds the specified number of logs
        /// </summary>
        public void ArchiveAndPurgeReplicatedEvents(int logs)
        {
            ReplicatedEventsDAL _DAL = new ReplicatedEventsDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            using (_DAL)
            {
                // The trigger compares the stored count with ReplicatedEventsHistorySizeLogs,
                // while the report and purge use the logs argument. PurgeReplicatedEvents passes
                // that same setting, so with a setting of 1000 and 1200 stored events, a
                // 1000-event report is written and the purge is called with 1000.
                if (_DAL.RetrieveNumberOfReplicatedEvents(ID) > ReplicatedEventsHistorySizeLogs)
                {
                    var reportText = RetrieveReplicatedEventsReport(logs);
                    WriteReportToFile(reportText);
                    this.ArchiveReports();
                    // This path uses PurgeReplicatedEventSpecificNumber, whereas the plain count
                    // purge uses PurgeReplicatedEvent.
                    _DAL.PurgeReplicatedEventSpecificNumber(ID, logs);
                }
            }
        }

        /// <summary>
        /// Writes the report to a time-stamped file in the service's temporary folder
        /// </summary>
        public void WriteReportToFile(string report)
        {
            // The name is the publish server ID, a space, a 14-digit local timestamp and ".xml",
            // which is the shape ArchiveReports searches for. Two writes in the same second share
            // a name, so the later one overwrites the first.
            var fileName = this.ID.ToString() + " " + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml";
            string filePath = this.Replicator.Settings.ServiceSettings.TempPath + "\\" + fileName;
            System.IO.File.WriteAllText(filePath, report);
        }

        /// <summary>
        /// Check for all event log files which were to be archived but are still in the log archive directory and archive them.
        /// </summary>
        internal void ArchiveReports()
        {
            var reportFiles = new List<string>();
            // Matches the ID, one whitespace character, 14 digits, any single character and "xml".
            // The pattern is unanchored and tested against full paths. It also picks up files left
            // by earlier runs whose archiving failed, not only the one just written.
            Regex replicatorArchiveFileFormatRegex = new Regex(this.ID.ToString() + @"[\s]{1}[0-9]{14}.xml");
            List<string> archives = System.IO.Directory.GetFiles(this.Replicator.Settings.ServiceSettings.TempPath)
                .Where(path => replicatorArchiveFileFormatRegex.IsMatch(path)).ToList();

            foreach (var a in archives)
            {
                reportFiles.Add(a);
            }

            // When no logger exists for the configured type, the files stay in the temp folder and
            // are retried on the next call.
            var archiveLogger = this.Replicator.GetArchiveEventLoggerForArchiveEventLoggingType(this.ArchiveEventLogType);
            if (archiveLogger != null)
            {
                var successfullyArchivedLogFiles = new List<string>();
                foreach (var reportFile in reportFiles)
                {
                    var fileInfo = new System.IO.FileInfo(reportFile);
                    // A true result counts the file as archived.
                    var fileDeleted = archiveLogger.ArchiveEventLog(this.ArchiveEventLogConfiguration, fileInfo);
                    if (fileDeleted)
                    {
                        successfullyArchivedLogFiles.Add(reportFile);
                    }
                }
                // Only the local list is updated here; the files themselves are left to the
                // archive logger.
                foreach (var archivedLogFile in successfullyArchivedLogFiles)
                {
                    reportFiles.Remove(archivedLogFile);
                }
            }
        }

        #endregion
        #region Big Bang Mode
        /// <summary>
        /// Gets or sets whether the Replicator databases are to be created.
        /// </summary>
        public virtual bool CreateReplicatorDBMode
        {
            get
            {
                return _createReplicatorDBs;
            }
            set
            {
                _createReplicatorDBs = value;
            }
        }


        internal virtual void clearPackageProcessingForAnEngine(string EngineName)
        {
            // Sets the flag to false and then restores it. The base setter leaves the field
            // unchanged, but because the property is virtual, an overriding setter runs for both
            // assignments.
            bool createDBFlag = this.CreateReplicatorDBMode;
            this.CreateReplicatorDBMode = false;
            this.CreateReplicatorDBMode = createDBFlag;
        }

        #region Package Processing

        // For each of the available databses - pipe through just incase there are multiple Replicator databases configured.
        public virtual int UpdatePackageProcessedDetails(Guid VirtualServerId, string SequenceKey, long newLastProcessedSequenceNumber, long newNextSequencenumber)
        {
            // Only the config database is in the list, so the loop runs once. The break after the
            // first database that updates any rows would stop further databases if more were
            // added.
            List<ReplicatorDatabase> dbsToProcessThrough = new List<ReplicatorDatabase>();
            dbsToProcessThrough.Add(ReplicatorConfigDatabase);

            int rows = 0;

            foreach (ReplicatorDatabase db in dbsToProcessThrough)
            {
                ReplicationPackagesDAL _DAL = new ReplicationPackagesDAL(this.Replicator, db);
                using (_DAL)
                {
                    rows += _DAL.UpdatePackageProcessedDetails(VirtualServerId, SequenceKey,
                        newLastProcessedSequenceNumber, newNextSequencenumber);
                }

                if (rows > 0)
                    break;
            }
            return rows;
        }

        internal void GetLastProcessedPackageDetails(Guid OriginWebApplicationId,
                                                    Guid LocalFamilyId, string SequenceKey, out Guid lastProcessedPackageId, out long lastProcessedSequenceNumber)
        {
            ReplicationPackagesDAL _DAL = new ReplicationPackagesDAL(this.Replicator, this.ReplicatorConfigDatabase);

            using (_DAL)
            {

                // The last processed package id and sequence number come back through the out
                // parameters, scoped to this publish server's ID.
                _DAL.GetLastProcessedDetails(ID, OriginWebApplicationId, LocalFamilyId, SequenceKey, out lastProcessedPackageId, out lastProcessedSequenceNumber);
            }
        }

        public long GetNextSequenceNumber(Guid OriginalWebApplicationId, string SequenceKey)
        {
            // Create the config DAL
            ReplicationPackagesDAL _DAL = new ReplicationPackagesDAL(this.Replicator, this.ReplicatorConfigDatabase);

            using (_DAL)
            {
                // Guid.Empty is passed for the two other ids, so only this server, the origin web
                // application and the sequence key select the number.
                return _DAL.GetNextSequenceNumber(ID, OriginalWebApplicationId, Guid.Empty, Guid.Empty, SequenceKey);
            }
        }
        #endregion
        #endregion

        #region --- Rules ----------------------------------------------------------------

		/// <summary>
		/// Collection of rule providers
		/// </summary>
		public RuleProviderCollection RuleProviders
		{
			get
			{
				try
				{
					// As with UserMappings, each read rebuilds the collection, and a failed build
					// returns the collection from an earlier read, or null.
					_RuleProviderCollection = new RuleProviderCollection(Replicator, ReplicatorConfigDatabase, this);
				}
#pragma warning disable 168
				catch (Exception ex) { }
#pragma warning restore 168

				return _RuleProviderCollection;
			}
		}

        internal void addDefaultRuleProviders()
        {
            // Adds an instance of all the stock provider types to this Publisher
            StockRuleProviderIds.AddStockProviders(this);
        }
        #endregion

        public void RefreshPublishServerRemoteID()
        {
            // A new random RemoteID is assigned, and Update persists it, so any stored copy of the
            // old value no longer matches this server.
            RemoteID = Guid.NewGuid();
            Update();
        }
        #endregion
    }
}
