/*
 * Stores and reads replication data through stored procedures on the connection that BaseDAL
 * supplies. The many AddEvent overloads each fill in defaults for one kind of source: a web, a
 * role assignment or definition, a file, a list, a list item, or raw ids. Through other overloads,
 * they all end in one core AddEvent that calls the addEvent procedure. MoveEvent instead writes an
 * already built Event record. The other methods read and write replication maps, their lists,
 * their event subscriptions and serialized replication reports. They return typed DataSets filled
 * by table name, or push DataSet row changes back through insert, update and delete procedures.
 * Every database call catches only SqlException, logs it as a warning when the database settings
 * enable exception logging, and then rethrows it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.Utilities.Settings;
using Microsoft.SharePoint;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.Data
{
    /// <summary>
    /// Connection, Replicator and Database are not declared here, so they come from BaseDAL. The
    /// Replicator's settings decide whether SQL errors are logged, and Database is checked before
    /// events are queued.
    /// </summary>
    internal class ReplicationObjectsDAL : BaseDAL
    {
        #region Constructors
        /// <summary>
        /// Only passes both arguments to BaseDAL; this class keeps no state of its own.
        /// </summary>
        public ReplicationObjectsDAL(Replicator Replicator, Lorvevex.Common.Databases.Database Database)
            : base(Replicator, Database)
        {
        }
        #endregion

        public void MoveEvent(Event sharePointEvent)
        {          
            try
            {
                // @HookLocation is always sent as -1, whatever the event holds. The parameter
                // names are matched by name against the stored procedure, so their spelling,
                // including @ModifedDate, must stay exactly as written.
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "insertReplicationEvent",
                       new SqlParameter("@ReplicationObjectId", sharePointEvent.ReplicationMapID),
                       new SqlParameter("@LocalFamilyId", sharePointEvent.LocalFamilyId),
                       new SqlParameter("@SpecificServer", sharePointEvent.SpecificServer),
                       new SqlParameter("@VirtualServerID", sharePointEvent.VirtualServerID),
                       new SqlParameter("@SiteID", sharePointEvent.SiteID),
                       new SqlParameter("@WebID", sharePointEvent.WebID),
                       new SqlParameter("@WebSiteTemplateID", sharePointEvent.WebSiteTemplateID),
                       new SqlParameter("@ListID", sharePointEvent.ListID),
                       new SqlParameter("@ListTemplateType", sharePointEvent.ListTemplateType),
                       new SqlParameter("@ListBaseType", sharePointEvent.ListBaseType),
                       new SqlParameter("@ItemID", sharePointEvent.ItemID),
                       new SqlParameter("@ItemGUID", sharePointEvent.ItemGuid),
                       new SqlParameter("@ItemName", sharePointEvent.ItemName),
                       new SqlParameter("@LockGuid", sharePointEvent.LockGuid),
                       new SqlParameter("@LockString", sharePointEvent.LockString),
                       new SqlParameter("@SourceData", sharePointEvent.SourceData),
                       new SqlParameter("@Event", sharePointEvent.EventTypeId),
                       new SqlParameter("@SubEvent", sharePointEvent.SubEventTypeId),
                       new SqlParameter("@Description", sharePointEvent.Description),
                       new SqlParameter("@UserID", sharePointEvent.UserId),
                       new SqlParameter("@ModifedDate", sharePointEvent.EventTime),
                       new SqlParameter("@Processed", sharePointEvent.Processed),
                       new SqlParameter("@ProcessedDateTime", sharePointEvent.ProcessedDateTime),
                       new SqlParameter("@PreviousModifiedDate", sharePointEvent.PreviousModifiedDate),
                       new SqlParameter("@Size", sharePointEvent.Size),
                       new SqlParameter("@SourceServerID", sharePointEvent.SourceServerID),
                       new SqlParameter("@ListTitle", sharePointEvent.ListTitle),
                       new SqlParameter("@ParentListID", sharePointEvent.ParentListID),
                       new SqlParameter("@ParentListItemID", sharePointEvent.ParentListItemID),
                       new SqlParameter("@CreatedDate", sharePointEvent.CreatedDate),
                       new SqlParameter("@Version", sharePointEvent.Version),
                       new SqlParameter("@CascadeEvent", sharePointEvent.CascadeEvent),
                       new SqlParameter("@OriginEventID", sharePointEvent.OriginEventID),
                       new SqlParameter("@OriginEventCaptureTime", sharePointEvent.OriginEventCaptureTime),
                       new SqlParameter("@OriginWebApplication", sharePointEvent.OriginConnectionName),
                       new SqlParameter("@QueueSetName", sharePointEvent.QueueSetName),
                       new SqlParameter("@PreviousName", sharePointEvent.PreviousName),
                       new SqlParameter("@ForceAdd", sharePointEvent.ForceAdd),
                       new SqlParameter("@HookLocation", -1),
                       new SqlParameter("@PreProcessingRequired", sharePointEvent.PreProcessingRequired),
                       new SqlParameter("@EventSettings", sharePointEvent.EventSettings),
                       new SqlParameter("@SequenceKey", sharePointEvent.SequenceKey),
                       new SqlParameter("@ClassificationId", sharePointEvent.ClassificationId),
                       new SqlParameter("@TargetID", sharePointEvent.TargetID),
                       new SqlParameter("@ExistingEventID", sharePointEvent.EventID)
                       );

            }
            catch (SqlException SqlEx)
            {
                // Logging is optional, but the rethrow below is not, so a SqlException always
                // reaches the caller whether or not it was logged.
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                // A bare throw keeps the original SqlException and its stack trace; throwing SqlEx
                // again would reset the trace to this method.
                throw;
            }
        }

        /// <summary>
        /// Web-level event. Item id is -1 and there is no item guid. LockGuid is the site
        /// collection id and LockString is the web title. Web.Site is read here, so a null Web
        /// fails with a NullReferenceException before the explicit ArgumentNullException check
        /// further down.
        /// </summary>
        public void AddEvent(ReplicationMap RepObject, string SpecificServer, Microsoft.SharePoint.SPWeb Web, string Description, string SourceData, int EventTypeId, bool AddIfExists, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            AddEvent(RepObject, SpecificServer, Web, EventTypeId, -1, Guid.Empty, string.Empty, Web.Site.ID, Web.Title, SourceData, Description, AddIfExists, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId);
        }

        /// <summary>
        /// Same as the overload above, but also records ItemGuid so the event can name one object
        /// inside the web.
        /// </summary>
        public void AddEvent(ReplicationMap RepObject, string SpecificServer, Microsoft.SharePoint.SPWeb Web, Guid ItemGuid, string Description, string SourceData, int EventTypeId, bool AddIfExists, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            AddEvent(RepObject, SpecificServer, Web, EventTypeId, -1, ItemGuid, string.Empty, Web.Site.ID, Web.Title, SourceData, Description, AddIfExists, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId);
        }

        /// <summary>
        /// Unlike the two overloads above, this sends an empty LockGuid and LockString and always
        /// passes AddIfExists as false. It does not dereference Web itself, so a null Web reaches
        /// the ArgumentNullException check.
        /// </summary>
        public void AddEvent(ReplicationMap RepObject, string SpecificServer, Microsoft.SharePoint.SPWeb Web, string Description, string SourceData, int EventTypeId, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            AddEvent(RepObject, SpecificServer, Web, EventTypeId, -1, Guid.Empty, string.Empty, Guid.Empty, string.Empty, SourceData, Description, false, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId);
        }

        /// <summary>
        /// Permission event for one role assignment on the web. The member's type goes into
        /// SourceData and the member's name into Description.
        /// </summary>
        public void AddEvent(ReplicationMap RepObject, string SpecificServer, Microsoft.SharePoint.SPWeb Web, Microsoft.SharePoint.SPRoleAssignment RoleAssignment, int EventTypeId, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            string MemberType = string.Empty;
            // Any member that is not an SPUser, for example an SPGroup, is recorded as Group.
            if (RoleAssignment.Member is Microsoft.SharePoint.SPUser)
            {
                MemberType = WebPermissionEvent.MemberType.User.ToString();
            }
            else
            {
                MemberType = WebPermissionEvent.MemberType.Group.ToString();
            }

            // The member id fills both ItemID and LockString, and LockGuid is the web id. For a
            // user with id 15 named "Some User", ItemID is 15, LockString is "15", SourceData is
            // "User" and Description is "Some User". AddIfExists is always false.
            AddEvent(RepObject, SpecificServer, Web, EventTypeId, RoleAssignment.Member.ID, Guid.Empty, string.Empty, Web.ID, RoleAssignment.Member.ID.ToString(), MemberType, RoleAssignment.Member.Name, false, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId);
        }

        /// <summary>
        /// Role definition event. ItemID is the definition's Id, LockGuid is the web id, and the
        /// definition name fills both LockString and Description. SourceData is empty and
        /// AddIfExists is false.
        /// </summary>
        public void AddEvent(ReplicationMap RepObject, string SpecificServer, Microsoft.SharePoint.SPWeb Web, Microsoft.SharePoint.SPRoleDefinition RoleDefinition, int EventTypeId, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            AddEvent(RepObject, SpecificServer, Web, EventTypeId, RoleDefinition.Id, Guid.Empty, string.Empty, Web.ID, RoleDefinition.Name, string.Empty, RoleDefinition.Name, false, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId);
        }

        /// <summary>
        /// Takes the Web entity type rather than SPWeb. It composes a key from the file's folder
        /// and name and records the file's URL, so events for a file can be told apart by location.
        /// </summary>
        public void AddEvent(ReplicationMap RepObject, string SpecificServer, Web Web, Microsoft.SharePoint.SPFile File, int EventTypeId, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            // With folder "/sites/a/Docs" and file "x.docx", this gives "/sites/a/Docs:x.docx".
            string SequenceKey = File.ParentFolder.ServerRelativeUrl + ":" + File.Name;
            // Only one leading slash is removed, giving "sites/a/Docs:x.docx" in the example.
            if (SequenceKey.StartsWith("/"))
            { SequenceKey = SequenceKey.Remove(0, 1); }
            // The stripped key is joined to itself, so the example becomes
            // "sites/a/Docs:x.docx:sites/a/Docs:x.docx".
            SequenceKey = SequenceKey + ":" + SequenceKey;
            // ItemID is int.MinValue and AddIfExists is true, with empty item guid, item name and
            // lock values. The composed key goes in the position the sibling overloads use for
            // SourceData, and File.Url goes in the Description position.
            AddEvent(RepObject, SpecificServer, Web, EventTypeId, int.MinValue, Guid.Empty, string.Empty, Guid.Empty, string.Empty, SequenceKey, File.Url, true, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId);
        }

        /// <summary>
        /// Supplies an empty UserID; the core overload later turns an empty UserID into "-1".
        /// </summary>
        public void AddEvent(ReplicationMap Repmap, string SpecificServer, Microsoft.SharePoint.SPWeb Web, int EventTypeId, int ItemID, Guid ItemGuid, string ItemName, Guid LockGuid, string LockString, string SourceData, string Description, bool AddIfExists, bool ForceAdd, string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId)
        {
            AddEvent(Repmap, SpecificServer, Web, EventTypeId, ItemID, ItemGuid, ItemName, LockGuid, LockString, SourceData, Description, AddIfExists, ForceAdd, QueueSetName, PreviousName, EventSettings, ClassificationId, string.Empty);
        }

        public void AddEvent(ReplicationMap Repmap, string SpecificServer, Microsoft.SharePoint.SPWeb Web, int EventTypeId, int ItemID, Guid ItemGuid, string ItemName, Guid LockGuid, string LockString, string SourceData, string Description, bool AddIfExists, bool ForceAdd,
                                 string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId, string UserID)
        {
            // Explicit guard. Some overloads above have already read Web.Site or Web.ID before
            // this point, so for them a null Web throws NullReferenceException instead.
            if (Web == null)
                throw new ArgumentNullException();

            // Stays Guid.Empty when Repmap is null. If ForceAdd is also true, the core overload
            // then drops the event without writing anything.
            Guid LocalFamilyId = Guid.Empty;
            Guid SiteId = Web.Site.ID;
            Guid WebID = Web.ID;
            int WebSiteTemplateID = Web.WebTemplateId;
            // The site collection id as text; the call below sends it to the procedure in the
            // SequenceKey position.
            string VirtualServerId = SiteId.ToString();

            if ((Repmap != null))
                LocalFamilyId = Repmap.LocalFamilyId;

            // Positionally, VirtualServerId is sent as Guid.Empty and ListId as Guid.Empty. List
            // template type and base type are -1, ReplaceIfExists is false, ListTitle and
            // ParentListID are empty, and ParentListItemID is "-1". Version is empty and
            // CascadeEvent is true.
            AddEvent(LocalFamilyId, VirtualServerId, SpecificServer, Guid.Empty, SiteId, WebID, WebSiteTemplateID, Guid.Empty, SourceData, -1, -1, ItemID, ItemGuid, ItemName, LockGuid, LockString, EventTypeId, Description, false, AddIfExists, string.Empty, string.Empty, "-1", ForceAdd, string.Empty, true, QueueSetName, PreviousName, EventSettings, ClassificationId, UserID);
        }

        /// <summary>
        /// List-level overload with a list title. It fixes WebTemplateId and ListBaseType at -1,
        /// ParentListID and Version as empty, ParentListItemID as "-1", and CascadeEvent as true.
        /// </summary>
        public void AddEvent(Guid FamilyId, string SequenceKey, string SpecificServer, Guid VirtualServeID, Guid SiteID, Guid WebID, Guid ListID, string ListTitle, int ListTemplateType, int ItemID, Guid ItemGuid, string ItemName, Guid LockGuid, string LockString, string SourceData, int EventTypeId, string Description, bool ReplaceIfExists, bool AddIfExists, bool ForceAdd, string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId, string UserID)
        {
            AddEvent(FamilyId, SequenceKey, SpecificServer, VirtualServeID, SiteID, WebID, -1, ListID, SourceData, ListTemplateType, -1, ItemID, ItemGuid, ItemName, LockGuid, LockString, EventTypeId, Description, ReplaceIfExists, AddIfExists, ListTitle, string.Empty, "-1", ForceAdd, string.Empty, true, QueueSetName, PreviousName, EventSettings, ClassificationId, UserID);
        }
        /// <summary>
        /// Same as the overload above, with no list title; it passes an empty ListTitle.
        /// </summary>
        public void AddEvent(Guid FamilyId, string SequenceKey, string SpecificServer, Guid VirtualServeID, Guid SiteID, Guid WebID, Guid ListID, int ListTemplateType, int ItemID, Guid ItemGuid, string ItemName, Guid LockGuid, string LockString, string SourceData, int EventTypeId, string Description, bool ReplaceIfExists, bool AddIfExists, bool ForceAdd, string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId, string UserID)
        {
            AddEvent(FamilyId, SequenceKey, SpecificServer, VirtualServeID, SiteID, WebID, ListID, string.Empty, ListTemplateType, ItemID, ItemGuid, ItemName, LockGuid, LockString, SourceData, EventTypeId, Description, ReplaceIfExists, AddIfExists, ForceAdd, QueueSetName, PreviousName, EventSettings, ClassificationId, UserID);
        }
        /// <summary>
        /// Carries repository ids. It goes straight to the innermost overload with TargetID
        /// Guid.Empty, an empty ListTitle, the same -1, "-1" and CascadeEvent defaults as above,
        /// and no old entity text.
        /// </summary>
        public void AddEvent(Guid FamilyId, string SequenceKey, string SpecificServer, Guid VirtualServeID, Guid SiteID, Guid WebID, Guid ListID, int ListTemplateType, int ItemID, Guid ItemGuid, string ItemName, Guid LockGuid, string LockString, string SourceData, int EventTypeId, string Description, bool ReplaceIfExists, bool AddIfExists, bool ForceAdd, string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId, string UserID, string RepositoryId, string ParentRepositoryId)
        {
            AddEvent(FamilyId, SequenceKey, SpecificServer, VirtualServeID, SiteID, WebID, -1, ListID, SourceData, ListTemplateType, -1, ItemID, ItemGuid, ItemName, LockGuid, LockString, EventTypeId, Description, ReplaceIfExists, AddIfExists, string.Empty, string.Empty, "-1", ForceAdd, string.Empty, true, QueueSetName, PreviousName, EventSettings, ClassificationId, UserID, Guid.Empty, RepositoryId, ParentRepositoryId);
        }

        /// <summary>
        /// List-level event built from a ReplicatorListEntity. The list's title is used both as the
        /// event data and as its description.
        /// </summary>
        public void AddEvent(ReplicationMap RepObject, string SpecificServer, Microsoft.SharePoint.SPWeb Web, ReplicatorListEntity List, int EventTypeId, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            // All three objects are dereferenced below, so any of them missing is rejected up
            // front with ArgumentNullException.
            if (ReferenceEquals(RepObject, null) || ReferenceEquals(Web, null) || ReferenceEquals(List, null))
                throw new ArgumentNullException();
            // Returns before GetSPList runs, so when there is no database the SharePoint list is
            // never looked up and nothing is queued.
            if (ReferenceEquals(this.Database, null) || !this.Database.DatabaseExists)
                return;
            // The core overload makes the same null-to-empty change, so this only normalises
            // earlier.
            if (ReferenceEquals(QueueSetName, null))
                QueueSetName = string.Empty;
            // As in the other overloads, the site id text lands in the SequenceKey position of the
            // call below.
            string virtualServerId = Web.Site.ID.ToString();

            // The list's BaseTemplate, cast to int, becomes ListTemplateType. There is no item, so
            // ItemID is -1 with empty guid and lock values. ReplaceIfExists and AddIfExists are
            // both false, and UserID is empty.
            AddEvent(RepObject.LocalFamilyId, virtualServerId, SpecificServer, Guid.Empty, Web.Site.ID, Web.ID, List.EntityId, (int)List.GetSPList().BaseTemplate, -1, Guid.Empty, string.Empty, Guid.Empty, string.Empty, List.Title, EventTypeId, List.Title, false, false, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId,string.Empty);
        }

        /// <summary>
        /// RepMap and its PublishServer are dereferenced here, so a null map or publish server
        /// throws NullReferenceException. This overload has no queue set parameter.
        /// </summary>
        public void AddEvent(ReplicationMap RepMap, string SpecificServer, Guid SiteID, Guid WebID, Guid ListID, int ListTemplateType, string SourceData, int EventTypeId, string Description, bool ReplaceIfExists, bool AddIfExists, bool ForceAdd, EventSettings EventSettings, Guid ClassificationId)
        {
            AddEvent(RepMap.PublishServer.ID, RepMap.LocalFamilyId, SpecificServer, SiteID, WebID, ListID, ListTemplateType, SourceData, EventTypeId, Description, ReplaceIfExists, AddIfExists, ForceAdd, string.Empty, EventSettings, ClassificationId);
        }

        /// <summary>
        /// Sends an empty QueueSetName and UserID and no item (ItemID -1, empty guid and lock
        /// values). Only PreviousName and the flags pass through from the caller.
        /// </summary>
        public void AddEvent(Guid PublishServerId, Guid LocalFamilyId, string SpecificServer, Guid SiteID, Guid WebID, Guid ListID, int ListTemplateType, string SourceData, int EventTypeId, string Description, bool ReplaceIfExists, bool AddIfExists, bool ForceAdd, string PreviousName, EventSettings EventSettings, Guid ClassificationId)
        {
            string virtualServerId = SiteID.ToString();

            AddEvent(LocalFamilyId, virtualServerId, SpecificServer, Guid.Empty, SiteID, WebID, ListID, ListTemplateType, -1, Guid.Empty, string.Empty, Guid.Empty, string.Empty, SourceData, EventTypeId, Description, ReplaceIfExists, AddIfExists, ForceAdd, string.Empty, PreviousName, EventSettings, ClassificationId, string.Empty);
        }


        private string loadEventSettings(EventSettings EventSettings, int EventTypeId)
        {
            string EventSettingsXML = string.Empty;

            try
            {
                // A null EventSettings leaves the result as the empty string.
                if (EventSettings != null)
                {
                    // Looks up the settings entry by event type id through the collection's
                    // indexer.
                    ReplicationEvent ExistingEvent = EventSettings[EventTypeId];
                    EventSettingsXML = ExistingEvent.XML;
                }

            }
            catch
            {

            }

            // Any exception from the lookup, or from reading XML off a null entry, is swallowed.
            // Missing settings therefore give the same empty string as null EventSettings, and the
            // event is still queued.
            return EventSettingsXML;
        }

        /// <summary>
        /// List item event without a version. It supplies an empty Version and CascadeEvent true,
        /// then continues through the Version overload.
        /// </summary>
        public void AddEvent(ReplicationMap RepMap, string SpecificServer, Microsoft.SharePoint.SPWeb Web,
                                                        ReplicatorListEntity List, SPListItem Item, string Description, string SourceData, int EventTypeId, bool AddIfExists, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            AddEvent(RepMap, SpecificServer, Web, List, Item, Description, SourceData, EventTypeId, AddIfExists, string.Empty, true, ForceAdd, QueueSetName, EventSettings, ClassificationId);
        }
        /// <summary>
        /// Supplies an empty ParentListID and a ParentListItemID of "-1", meaning no parent item,
        /// then continues to the full list item builder.
        /// </summary>
        public void AddEvent(ReplicationMap RepMap, string SpecificServer, Microsoft.SharePoint.SPWeb Web,
                                                        ReplicatorListEntity List, SPListItem Item, string Description, string SourceData, int EventTypeId, bool AddIfExists, string Version, bool CascadeEvent, bool ForceAdd, string QueueSetName, EventSettings EventSettings,System.Guid ClassificationId)
        {
            // The string.Empty and "-1" here are the parent list id and parent item id. They are
            // followed by the caller's Version and CascadeEvent.
            AddEvent(RepMap, SpecificServer, Web, List, Item, Description, SourceData, EventTypeId, AddIfExists, string.Empty, "-1", Version, CascadeEvent, ForceAdd, QueueSetName, EventSettings,ClassificationId);

        }
        /// <summary>
        /// Has parent list ids but no version. It supplies an empty Version and CascadeEvent true.
        /// </summary>
        public void AddEvent(ReplicationMap RepMap, string SpecificServer, Microsoft.SharePoint.SPWeb Web,
                ReplicatorListEntity List, SPListItem Item, string Description, string SourceData, int EventTypeId, bool AddIfExists, string ParentListID, string ParentListItemID, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            AddEvent(RepMap, SpecificServer, Web, List, Item, Description, SourceData, EventTypeId, AddIfExists, ParentListID, ParentListItemID, string.Empty, true, ForceAdd, QueueSetName, EventSettings, ClassificationId);
        }

        /// <summary>
        /// Full list item builder. It reads the ids, template and modifying user from SharePoint,
        /// then forwards to the raw-id overloads. A null Item is tolerated, but a null List or Web
        /// is not.
        /// </summary>
        public void AddEvent(ReplicationMap RepMap, string SpecificServer, Microsoft.SharePoint.SPWeb Web,
        ReplicatorListEntity List, SPListItem Item, string Description, string SourceData, int EventTypeId, bool AddIfExists, string ParentListID, string ParentListItemID, string Version, bool CascadeEvent, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            // List is dereferenced straight away, so a null List throws NullReferenceException.
            // Its id is later sent both as ListId and as LockGuid.
            Guid ListID = List.EntityId;
            string ItemIDString = string.Empty;
            Guid LocalFamilyId = Guid.Empty;
            SPListTemplateType BaseType = SPListTemplateType.GenericList;
            Guid ItemGuid = Guid.Empty;
            string LastProcessedById = string.Empty;
            int UserID = -1;
            string strDescription = Description;

            // Without a map, the family id stays empty and a forced event is later dropped by the
            // core overload.
            if (RepMap != null)
                LocalFamilyId = RepMap.LocalFamilyId;
            // Stays -1 if Item is null or reading its ID fails.
            int ItemId = -1;
            // GetSPList is called before the core overload's database check, so the SharePoint
            // list is read even when no database exists.
            BaseType = List.GetSPList().BaseTemplate;

            Guid SiteID = Web.Site.ID;

            // Each step can fail on a null Item, a missing "Modified By" field or a non-numeric
            // prefix. Values assigned before a failure are kept. For a field value "12;#Some
            // User", Split(';')[0] gives "12", which becomes 12.
            try
            {
                ItemId = Item.ID;
                ItemIDString = ItemId.ToString();
                LastProcessedById = (string)Item["Modified By"];
                UserID = Convert.ToInt32(LastProcessedById.Split(';')[0]);
            }
            catch { }
            // Needed because a null Item only got past the try block through the swallowed
            // exception.
            if (Item != null)
                ItemGuid = Item.UniqueId;

            // Default description: list "Documents" with item 7 gives "Documents/7"; with no
            // readable item it gives "Documents/-1".
            if (string.IsNullOrEmpty(strDescription))
                strDescription = List.Title + "/" + ItemId;

            // The site id text again goes in the SequenceKey position below.
            string virtualServerId = SiteID.ToString();

            // LockGuid is the list id and LockString is the item id text, which is empty if the ID
            // could not be read. ListTemplateType is the list's base template and ListBaseType is
            // -1. ItemName, ListTitle and PreviousName are empty, and ReplaceIfExists is false.
            // The empty UserID becomes "-1" downstream.
            AddEvent(LocalFamilyId, virtualServerId, SpecificServer, Guid.Empty, SiteID, Web.ID, Web.WebTemplateId, ListID, SourceData, (int)BaseType, -1, ItemId, ItemGuid, string.Empty, ListID, ItemIDString, EventTypeId, strDescription, false, AddIfExists, string.Empty, ParentListID, ParentListItemID, ForceAdd, Version, CascadeEvent, QueueSetName, string.Empty, EventSettings, ClassificationId, string.Empty);
        }

        /// <summary>
        /// Adds TargetID Guid.Empty and forwards.
        /// </summary>
        public void AddEvent(Guid LocalFamilyId, string SequenceKey, string SpecificServer, Guid VirtualServerId, Guid SiteId, Guid WebId,
            int WebTemplateId, Guid ListId, string SourceData, int ListTemplateType, int ListBaseType, int ItemID, Guid ItemGuid,
            string ItemName, Guid LockGuid, string LockString, int EventTypeId, string Description, bool ReplaceIfExists, 
            bool AddIfExists, string ListTitle, string ParentListID, string ParentListItemID, bool ForceAdd, string Version,
            bool CascadeEvent, string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId, string UserID)
        {
            AddEvent(LocalFamilyId, SequenceKey, SpecificServer, VirtualServerId, SiteId, WebId, WebTemplateId, ListId, SourceData, 
                ListTemplateType, ListBaseType, ItemID, ItemGuid, ItemName, LockGuid, LockString, EventTypeId, Description, ReplaceIfExists,
                AddIfExists, ListTitle, ParentListID, ParentListItemID, ForceAdd, Version, CascadeEvent, QueueSetName, PreviousName, EventSettings, ClassificationId, 
                UserID, Guid.Empty);
        }

        /// <summary>
        /// Adds null RepositoryId and ParentRepositoryId, and leaves OldEntityJSONString at its
        /// null default. The core turns the null old entity into an empty string, but the
        /// repository ids are sent as they are.
        /// </summary>
        public void AddEvent(Guid LocalFamilyId, string SequenceKey, string SpecificServer, Guid VirtualServerId, Guid SiteId, Guid WebId,
           int WebTemplateId, Guid ListId, string SourceData, int ListTemplateType, int ListBaseType, int ItemID, Guid ItemGuid,
            string ItemName, Guid LockGuid, string LockString, int EventTypeId, string Description, bool ReplaceIfExists,
            bool AddIfExists, string ListTitle, string ParentListID, string ParentListItemID, bool ForceAdd, string Version,
            bool CascadeEvent, string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId, string UserID,
            Guid TargetID)
        {
            AddEvent(LocalFamilyId, SequenceKey, SpecificServer, VirtualServerId, SiteId, WebId, WebTemplateId, ListId, SourceData,
                ListTemplateType, ListBaseType, ItemID, ItemGuid, ItemName, LockGuid, LockString, EventTypeId, Description, ReplaceIfExists,
                AddIfExists, ListTitle, ParentListID, ParentListItemID, ForceAdd, Version, CascadeEvent, QueueSetName, PreviousName, EventSettings, ClassificationId,
                UserID, TargetID, null, null, null);
        }

        /// <summary>
        /// Core of every AddEvent chain. It drops forced events that have no family, skips silently
        /// when no database exists, normalises nulls, stamps the current UTC time and calls
        /// addEvent. Callers get no signal when an event was skipped.
        /// </summary>
        public void AddEvent(Guid LocalFamilyId, string SequenceKey, string SpecificServer, Guid VirtualServerId, Guid SiteId, Guid WebId,
           int WebTemplateId, Guid ListId, string SourceData, int ListTemplateType, int ListBaseType, int ItemID, Guid ItemGuid,
            string ItemName, Guid LockGuid, string LockString, int EventTypeId, string Description, bool ReplaceIfExists,
            bool AddIfExists, string ListTitle, string ParentListID, string ParentListItemID, bool ForceAdd, string Version,
            bool CascadeEvent, string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId, string UserID,
            Guid TargetID, string RepositoryId, string ParentRepositoryId,string OldEntityJSONString = null)
        {      
            // A forced event without a family id is not recorded
            if (LocalFamilyId == Guid.Empty && ForceAdd == true)
                return;

            // Settings are resolved before the database check; the helper swallows its own errors,
            // so this step cannot throw.
            string EventSettingsXML = string.Empty;

            EventSettingsXML = loadEventSettings(EventSettings, EventTypeId);

            // A missing or nonexistent database drops the event without an error, the same as the
            // forced-without-family case above.
            if (ReferenceEquals(this.Database, null) || !this.Database.DatabaseExists)
                return;

            // Sends an empty string rather than a null queue set name.
            if (ReferenceEquals(QueueSetName, null))
                QueueSetName = string.Empty;
            // "-1" is the stored user id whenever no user was supplied, which is the case for
            // every overload in this class except those that pass UserID through.
            if (UserID == null || UserID == string.Empty)
            {
                UserID = "-1";
            }
            // The old entity text is never sent as null; it becomes an empty string.
            if (OldEntityJSONString == null)
            {
                OldEntityJSONString = string.Empty;
            }
            try
            {
                // ModifedDate, PreviousModifiedDate and CreatedDate each read DateTime.UtcNow
                // separately, so they can differ by a few ticks. Size is always -1. Parameters are
                // bound by name, so @ModifedDate and @AddIfExsts must keep their spelling.
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "addEvent",
                      new SqlParameter("@SpecificLocalMapFamilyId", LocalFamilyId),
                      new SqlParameter("@SpecificServer", SpecificServer),
                      new SqlParameter("@VirtualServerID", VirtualServerId),
                      new SqlParameter("@SiteID", SiteId),
                      new SqlParameter("@WebID", WebId),
                      new SqlParameter("@WebSiteTemplateID", WebTemplateId),
                      new SqlParameter("@ListID", ListId),
                      new SqlParameter("@SourceData", SourceData),
                      new SqlParameter("@ListTemplateType", ListTemplateType),
                      new SqlParameter("@ListBaseType", ListBaseType),
                      new SqlParameter("@ItemID", ItemID),
                      new SqlParameter("@ItemGUID", ItemGuid),
                      new SqlParameter("@ItemName", ItemName),
                      new SqlParameter("@LockGuid", LockGuid),
                      new SqlParameter("@LockString", LockString),
                      new SqlParameter("@Event", EventTypeId),
                      new SqlParameter("@Description", Description),
                      new SqlParameter("@UserID", UserID),
                      new SqlParameter("@ModifedDate",DateTime.UtcNow),
                      new SqlParameter("@PreviousModifiedDate", DateTime.UtcNow),
                      new SqlParameter("@Size", -1),
                      new SqlParameter("@ReplaceIfExists", ReplaceIfExists),
                      new SqlParameter("@AddIfExsts", AddIfExists),
                      new SqlParameter("@ListTitle", ListTitle),
                      new SqlParameter("@ParentListID", ParentListID),
                      new SqlParameter("@ParentListItemID", ParentListItemID),
                      new SqlParameter("@CreatedDate", DateTime.UtcNow),
                      new SqlParameter("@ForceAdd", ForceAdd),
                      new SqlParameter("@Version", Version),
                      new SqlParameter("@CascadeEvent", CascadeEvent),
                      new SqlParameter("@QueueSetName", QueueSetName),
                      new SqlParameter("@EventSettings", EventSettingsXML),
                      new SqlParameter("@SequenceKey", SequenceKey),
                      new SqlParameter("@ClassificationId", ClassificationId),
                      new SqlParameter("@PreviousName", PreviousName),
                      new SqlParameter("@TargetID", TargetID),
                      new SqlParameter("@RepositoryId", RepositoryId),
                      new SqlParameter("@ParentRepositoryId", ParentRepositoryId),
                      new SqlParameter("@OldEntity",OldEntityJSONString)
                      );
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }

        /// <summary>
        /// Same guards, defaults and parameters as the core AddEvent, but calls the addEventEntity
        /// procedure. None of the AddEvent overloads here lead to it, so callers use it directly.
        /// </summary>
        public void AddEventEntity(Guid LocalFamilyId, string SequenceKey, string SpecificServer, Guid VirtualServerId, Guid SiteId, Guid WebId,
            int WebTemplateId, Guid ListId, string SourceData, int ListTemplateType, int ListBaseType, int ItemID, Guid ItemGuid,
            string ItemName, Guid LockGuid, string LockString, int EventTypeId, string Description, bool ReplaceIfExists,
            bool AddIfExists, string ListTitle, string ParentListID, string ParentListItemID, bool ForceAdd, string Version,
            bool CascadeEvent, string QueueSetName, string PreviousName, EventSettings EventSettings, Guid ClassificationId, string UserID,
             Guid TargetID, string RepositoryId, string ParentRepositoryId, string OldEntityJSONString = null)
        {
            // A forced event without a family id is not recorded
            if (LocalFamilyId == Guid.Empty && ForceAdd == true)
                return;

            string EventSettingsXML = string.Empty;

            // As in AddEvent, settings lookup errors become an empty XML string rather than an
            // exception.
            EventSettingsXML = loadEventSettings(EventSettings, EventTypeId);

            // A missing database skips the call silently.
            if (ReferenceEquals(this.Database, null) || !this.Database.DatabaseExists)
                return;

            if (ReferenceEquals(QueueSetName, null))
                QueueSetName = string.Empty;
            // Null or empty user ids become "-1", matching AddEvent.
            if (UserID == null || UserID == string.Empty)
            {
                UserID = "-1";
            }
            if (OldEntityJSONString == null)
            {
                OldEntityJSONString = string.Empty;
            }
            try
            {
                // The parameter list matches AddEvent's one for one, so a change to one
                // procedure's parameters has to be made in both methods.
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "addEventEntity",
                      new SqlParameter("@SpecificLocalMapFamilyId", LocalFamilyId),
                      new SqlParameter("@SpecificServer", SpecificServer),
                      new SqlParameter("@VirtualServerID", VirtualServerId),
                      new SqlParameter("@SiteID", SiteId),
                      new SqlParameter("@WebID", WebId),
                      new SqlParameter("@WebSiteTemplateID", WebTemplateId),
                      new SqlParameter("@ListID", ListId),
                      new SqlParameter("@SourceData", SourceData),
                      new SqlParameter("@ListTemplateType", ListTemplateType),
                      new SqlParameter("@ListBaseType", ListBaseType),
                      new SqlParameter("@ItemID", ItemID),
                      new SqlParameter("@ItemGUID", ItemGuid),
                      new SqlParameter("@ItemName", ItemName),
                      new SqlParameter("@LockGuid", LockGuid),
                      new SqlParameter("@LockString", LockString),
                      new SqlParameter("@Event", EventTypeId),
                      new SqlParameter("@Description", Description),
                      new SqlParameter("@UserID", UserID),
                      new SqlParameter("@ModifedDate", DateTime.UtcNow),
                      new SqlParameter("@PreviousModifiedDate", DateTime.UtcNow),
                      new SqlParameter("@Size", -1),
                      new SqlParameter("@ReplaceIfExists", ReplaceIfExists),
                      new SqlParameter("@AddIfExsts", AddIfExists),
                      new SqlParameter("@ListTitle", ListTitle),
                      new SqlParameter("@ParentListID", ParentListID),
                      new SqlParameter("@ParentListItemID", ParentListItemID),
                      new SqlParameter("@CreatedDate", DateTime.UtcNow),
                      new SqlParameter("@ForceAdd", ForceAdd),
                      new SqlParameter("@Version", Version),
                      new SqlParameter("@CascadeEvent", CascadeEvent),
                      new SqlParameter("@QueueSetName", QueueSetName),
                      new SqlParameter("@EventSettings", EventSettingsXML),
                      new SqlParameter("@SequenceKey", SequenceKey),
                      new SqlParameter("@ClassificationId", ClassificationId),
                      new SqlParameter("@PreviousName", PreviousName),
                      new SqlParameter("@TargetID", TargetID),
                       new SqlParameter("@RepositoryId", RepositoryId),
                      new SqlParameter("@ParentRepositoryId", ParentRepositoryId),
                      new SqlParameter("@OldEntity", OldEntityJSONString)
                      );
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }

        /// <summary>
        /// Sends only the flag to EnableDisableAlertReplication; true or false is passed through as
        /// it is.
        /// </summary>
        public void EnableDisableAlertTriggers(bool enable)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "EnableDisableAlertReplication",
                      new SqlParameter("@Enable", enable)
                      );
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }
        
        /// <summary>
        /// Fills the typed DataSet's ReplicationObjects table with the map that matches all four
        /// keys. The MapType enum value is passed as the parameter's object value.
        /// </summary>
        public ReplicationObjectsDS GetReplicationMapByMapID(Guid VirtualServerId, Guid LocalFamilyId, Guid MapID, ReplicationMap.ReplicationMapType MapType)
        {
            try
            {
                ReplicationObjectsDS ds = new ReplicationObjectsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getReplicationMapByMapID", ds, new string[]
                            { 
                                "ReplicationObjects"
                            }, new SqlParameter("@VirtualServerId", VirtualServerId),
                      new SqlParameter("@LocalFamilyId", LocalFamilyId),
                      new SqlParameter("@MapID", MapID),
                      new SqlParameter("@MapType", MapType)
                      );

                // An empty table, rather than null, is returned when no map matches.
                return ds;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }


        /// <summary>
        /// Selects maps by the numeric map type alone, across all virtual servers and families.
        /// </summary>
        public ReplicationObjectsDS GetReplicationMapByMapType(short MapType)
        {
            try
            {
                ReplicationObjectsDS ds = new ReplicationObjectsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getReplicationMapByMapType", ds, new string[]
                            { 
                                "ReplicationObjects"
                            },

                      new SqlParameter("@MapType", MapType)
                      );
                return ds;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }

        /// <summary>
        /// Maps registered for one web within a virtual server.
        /// </summary>
        public ReplicationObjectsDS GetReplicationObjectsForAWebSite(Guid VirtualServerId, Guid WebID)
        {
            try
            {
                ReplicationObjectsDS ds = new ReplicationObjectsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getReplicationObjectsForAWebSite", ds, new string[]
                            { 
                                "ReplicationObjects"
                            },
                        new SqlParameter("@VirtualServerID", VirtualServerId),
                        new SqlParameter("@WebID", WebID)
                      );
                return ds;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }

        /// <summary>
        /// Maps for one virtual server that apply to a given numeric server id.
        /// </summary>
        public ReplicationObjectsDS GetAllReplicationObjectsForASingleServer(Guid VirtualServerId, int ServerID)
        {
            try
            {
                ReplicationObjectsDS ds = new ReplicationObjectsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllReplicationObjectsForASingleServer", ds, new string[]
                            { 
                                "ReplicationObjects"
                            },
                        new SqlParameter("@VirtualServerId", VirtualServerId),
                        new SqlParameter("@ServerID", ServerID)
                      );
                return ds;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }

        /// <summary>
        /// Loads every replication map row without any filter, so the result grows with the whole
        /// table.
        /// </summary>
        public ReplicationObjectsDS GetAllReplicationMaps()
        {
            try
            {
                ReplicationObjectsDS ds = new ReplicationObjectsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllReplicationObjects", ds, new string[]
                            { 
                                "ReplicationObjects"
                            }
                      );
                return ds;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }

        /// <summary>
        /// Uses the getReplicationObjectsForAVirtualServer procedure; the method below uses the
        /// "getAll" variant of the same lookup.
        /// </summary>
        public ReplicationObjectsDS GetReplicationObjectsForAVirtualServer(Guid VirtualServerID)
        {

            try
            {
                ReplicationObjectsDS ds = new ReplicationObjectsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getReplicationObjectsForAVirtualServer", ds, new string[]
                            { 
                                "ReplicationObjects"
                            },
                        new SqlParameter("@VirtualServerID", VirtualServerID)

                      );
                return ds;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }

        /// <summary>
        /// Same parameters as the method above, but uses the
        /// getAllReplicationObjectsForAVirtualServer procedure.
        /// </summary>
        public ReplicationObjectsDS GetAllReplicationObjectsForAVirtualServer(Guid VirtualServerID)
        {

            try
            {
                ReplicationObjectsDS ds = new ReplicationObjectsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllReplicationObjectsForAVirtualServer", ds, new string[]
                            { 
                                "ReplicationObjects"
                            },
                        new SqlParameter("@VirtualServerID", VirtualServerID)
                      );
                return ds;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }

        }

        /// <summary>
        /// Deletes the family's replication objects by LocalFamilyId, the only parameter the
        /// procedure receives.
        /// </summary>
        public void DeleteAllReplicationObjects(Guid LocalFamilyId, Guid VirtualServerId)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "deleteAllReplicationObjects",
                   new SqlParameter("@LocalFamilyId", LocalFamilyId)
                 );
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }

        /// <summary>
        /// All maps in one map family on a virtual server.
        /// </summary>
        public ReplicationObjectsDS GetAllReplicationMapsForAMapFamily(Guid FamilyId, Guid VirtualServerId)
        {
            try
            {
                ReplicationObjectsDS ds = new ReplicationObjectsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllReplicationMapsForAMapFamily", ds, new string[]
                            { 
                                "ReplicationObjects"
                            },
                         new SqlParameter("@FamilyId", FamilyId),
                         new SqlParameter("@VirtualServerID", VirtualServerId)
                      );
                return ds;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }

        /// <summary>
        /// Maps registered for one site collection within a virtual server.
        /// </summary>
        public ReplicationObjectsDS GetReplicationObjectForASite(Guid VirtualServerId, Guid SiteID)
        {
            try
            {
                ReplicationObjectsDS ds = new ReplicationObjectsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getReplicationObjectForASite", ds,
                   new string[]
                            { 
                                "ReplicationObjects"
                            },
                        new SqlParameter("@VirtualServerID", VirtualServerId),
                        new SqlParameter("@SiteID", SiteID)
                      );
                return ds;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }
        /// <summary>
        /// Writes pending row changes in the DataSet's ReplicationObjects table back to the
        /// database. CreateCommand builds stored procedure commands whose parameters take their
        /// values from the named columns. UpdateDataset then runs the insert, update or delete
        /// command that fits each row's state.
        /// </summary>
        public ReplicationObjectsDS UpdateReplicationObjects(Lorvevex.Replicator.BusinessEntities.ReplicationObjectsDS dsReplicationObjects)
        {
            try
            {
                // Every listed column must exist in the ReplicationObjects table for the parameter
                // mapping to work.
                SqlCommand insertCmd = SqlHelper.CreateCommand(Connection, "insertReplicationObject", new string[]{
                        "ReplicationObjectID", 
                        "VirtualServerID", 
                        "SiteID", 
                        "WebID",
                        "AnchorRepositoryId",
                        "LocalFamilyId", 
                        "ReplicationMapFamilyId", 
                        "ClassificationId",
                        "MapTemplateId",
                        "WebTemplate", 
                        "InitialReplicationPerformed", 
                        "Enabled",
                        "InheritanceReplicationMapID", 
                        "InheritParentSettings", 
                        "FullReplication",
                        "Type", 
                        "ListRemapID",
                        "ColumnMatching",
                        "ReplicateAllLists",
                        "OriginalMapServerId",
                        "OriginalMapServerName",
                        "OriginalMapLocation",
                        "Author",
                        "Editor",
                        "Created",
                        "Modified",
                        "EventSettings"
                        });

                // The update column set leaves out ReplicationMapFamilyId, MapTemplateId,
                // WebTemplate and Type, so edits to those columns on existing rows are never
                // written.
                SqlCommand updateCmd = SqlHelper.CreateCommand(Connection, "updateReplicationObject", new string[]{
                        "ReplicationObjectID", 
                        "VirtualServerID", 
                        "LocalFamilyId",
                        "SiteId",
                        "WebId",
                        "AnchorRepositoryId",
                        "ClassificationId",
                        "InitialReplicationPerformed", 
                        "Enabled",
                        "InheritanceReplicationMapID", 
                        "InheritParentSettings", 
                        "FullReplication",
                        "ListRemapID",
                        "ColumnMatching",
                        "ReplicateAllLists",
                        "OriginalMapServerId",
                        "OriginalMapServerName",
                        "OriginalMapLocation",
                        "Author",
                        "Editor",
                        "Created",
                        "Modified",
                        "EventSettings"
                        });

                // Deleted rows are identified by virtual server, family and object id together.
                SqlCommand deleteCmd = SqlHelper.CreateCommand(Connection, "deleteReplicationObject", new string[]{
                    "VirtualServerID",          
                    "LocalFamilyId",
                    "ReplicationObjectID"});
                // update table using those SqlCommand objects

                SqlHelper.UpdateDataset(insertCmd, deleteCmd, updateCmd, dsReplicationObjects, "ReplicationObjects");

                // Returns the same DataSet instance that was passed in.
                return dsReplicationObjects;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }

        }

        /// <summary>
        /// Moves every map on the virtual server from OldSiteId to NewSiteId in one procedure call.
        /// </summary>
        public void UpdateReplicationMapSiteId(Guid VirtualServerId, Guid OldSiteId, Guid NewSiteId)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "updateReplicationMapSiteID",
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@OldSiteId", OldSiteId),
                    new SqlParameter("@NewSiteId", NewSiteId)
                );
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }

        }

        /// <summary>
        /// Re-points maps in one family from OldParentMapId to NewParentMapId.
        /// </summary>
        public void UpdateReplicationMapParent(Guid VirtualServerId, Guid LocalFamilyId, Guid OldParentMapId, Guid NewParentMapId)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "updateReplicationMapParent",
                     new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@LocalFamilyId", LocalFamilyId),
                    new SqlParameter("@OldParentMapId", OldParentMapId),
                    new SqlParameter("@NewParentMapId", NewParentMapId)
                );
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }

        }
        #region Report Serialisation

        /// <summary>
        /// Serializes the report to XML bytes and stores it under the given map, location and
        /// server keys.
        /// </summary>
        public void SetReplicationReport(Guid VirtualServerId, Guid LocalFamilyId, Guid ReplicationMapFamilyId, Guid SiteId, Guid WebId, Guid ListId, int ServerId, ReplicationReport Report)
        {
            try
            {
                System.Xml.Serialization.XmlSerializer x =
new System.Xml.Serialization.XmlSerializer(typeof(ReplicationReport));
                // Closed in the finally block below, which is safe because MemoryStream.ToArray
                // still returns the buffer after Close.
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                try
                {
                    // Serialization errors are not SqlExceptions, so they pass through without the
                    // optional logging.
                    x.Serialize(ms, Report);
                }
                finally
                {
                    if (ms != null)
                        ms.Close();
                }

                // Must come after serialization; the bytes are sent as @ReplicationReport.
                byte[] body = ms.ToArray();



                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setReplicationReport",
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@LocalFamilyId", LocalFamilyId),
                    new SqlParameter("@ReplicationMapFamilyId", ReplicationMapFamilyId),
                    new SqlParameter("@SiteId", SiteId),
                    new SqlParameter("@WebId", WebId),
                    new SqlParameter("@ListId", ListId),
                    new SqlParameter("@ServerId", ServerId),
                    new SqlParameter("@ReplicationReport", body)
                );
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }

        /// <summary>
        /// Loads and deserializes the stored report for the same keys that SetReplicationReport
        /// uses. It returns null when there is no single matching row.
        /// </summary>
        public ReplicationReport GetReplicationReport(Guid VirtualServerId, Guid LocalFamilyId, Guid ReplicationMapFamilyId, Guid SiteId, Guid WebId, Guid ListId, int ServerId, out System.DateTime ReportDate)
        {
            // Set before any work so the out value has a result on every path; it stays MinValue
            // when no report is found.
            ReportDate = System.DateTime.MinValue;
            try
            {
                ReplicationReportsDS ds = new ReplicationReportsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getReplicationReport", ds, new string[]
                            { 
                                "ReplicationReports"
                            },
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@LocalFamilyId", LocalFamilyId),
                    new SqlParameter("@ReplicationMapFamilyId", ReplicationMapFamilyId),
                    new SqlParameter("@SiteId", SiteId),
                    new SqlParameter("@WebId", WebId),
                    new SqlParameter("@ListId", ListId),
                    new SqlParameter("@ServerId", ServerId)

                      );

                // Only exactly one row is accepted; zero rows or duplicate rows both give null.
                if (ds.ReplicationReports.Rows.Count == 1)
                {
                    // The date is set before deserializing, so a bad report body throws after
                    // ReportDate has been assigned.
                    ReportDate = ds.ReplicationReports[0].ReplicationReportDate;

                    System.Xml.Serialization.XmlSerializer x =
new System.Xml.Serialization.XmlSerializer(typeof(ReplicationReport));

                    // The stream reads the stored bytes and is disposed when the using block ends,
                    // even if deserialization throws.
                    using (MemoryStream ms = new MemoryStream(ds.ReplicationReports[0].ReplicationReport))
                    {
                        ReplicationReport Report = (ReplicationReport)x.Deserialize(ms);
                        return Report;
                    }
                }

                return null;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }
        #endregion

        #region ReplicationObjectLists

        /// <summary>
        /// Per-list settings of one map, filled into the ReplicationObjectLists table.
        /// </summary>
        public ReplicationObjectListsDS GetAllReplicationObjectLists(Guid LocalFamilyId, Guid VirtualServerId, Guid ReplicationObjectID)
        {
            try
            {
                ReplicationObjectListsDS ds = new ReplicationObjectListsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllReplicationObjectLists", ds, new string[]
                            { 
                                "ReplicationObjectLists"
                            },
                      new SqlParameter("@VirtualServerId", VirtualServerId),
                      new SqlParameter("@LocalFamilyId", LocalFamilyId),
                      new SqlParameter("@ReplicationObjectID", ReplicationObjectID)

                      );
                return ds;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }

        /// <summary>
        /// Same insert, update and delete pattern as UpdateReplicationObjects, applied to the
        /// ReplicationObjectLists table.
        /// </summary>
        public ReplicationObjectListsDS UpdateReplicationObjectLists(ReplicationObjectListsDS dsReplicationObjectLists)
        {
            try
            {
                SqlCommand insertCmd = SqlHelper.CreateCommand(Connection, "insertReplicationObjectList", new string[]{
                        "VirtualServerId",
                        "LocalFamilyId",
                        "ReplicationObjectID", 
                        "ListID", 
                        "Title", 
                        "Replicate", 
                        "ReplicateDocTemplate",                        
                        "RelinkForms"
                        });

                // Title is not in the update column set, so a renamed list row keeps its stored
                // title.
                SqlCommand updateCmd = SqlHelper.CreateCommand(Connection, "updateReplicationObjectList", new string[]{
                        "VirtualServerId",
                        "LocalFamilyId",
                        "ReplicationObjectID", 
                        "ListID", 
                        "Replicate", 
                        "ReplicateDocTemplate",                        
                        "RelinkForms"
                        });

                // List rows are deleted by all four key columns, including ListID.
                SqlCommand deleteCmd = SqlHelper.CreateCommand(Connection, "deleteReplicationObjectList", new string[]{
                    "VirtualServerId",
                    "LocalFamilyId",
                    "ReplicationObjectID",
                    "ListID" 
                });
                // update table using those SqlCommand objects

                SqlHelper.UpdateDataset(insertCmd, deleteCmd, updateCmd, dsReplicationObjectLists, "ReplicationObjectLists");

                // Returns the same DataSet that was passed in.
                return dsReplicationObjectLists;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }

        }
        #endregion ReplicationObjectLists

        #region Events        
        /// <summary>
        /// Event subscriptions of one map, filtered by the event type enum.
        /// </summary>
        public ReplicationObjectEventsDS GetReplicationMapEvents(Guid VirtualServerId, Guid ReplicationObjectID, ReplicatorEvent.ReplicatorEventType EventType)
        {
            try
            {
                ReplicationObjectEventsDS ds = new ReplicationObjectEventsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllReplicationObjectEvents", ds, new string[]
                            { 
                                "ReplicationObjectEvents"
                            },
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@ReplicationObjectID", ReplicationObjectID),
                    new SqlParameter("@EventType", EventType)

                      );
                return ds;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }

        /// <summary>
        /// Same table as GetReplicationMapEvents, but it uses the procedure for system events and
        /// takes no event type.
        /// </summary>
        public ReplicationObjectEventsDS GetReplicationMapSystemEvents(Guid VirtualServerId, Guid ReplicationObjectID)
        {
            try
            {
                ReplicationObjectEventsDS ds = new ReplicationObjectEventsDS();
                SqlHelper.FillDataset(Connection, CommandType.StoredProcedure, "getAllReplicationMapSystemEvents", ds, new string[]
                            { 
                                "ReplicationObjectEvents"
                            },
                    new SqlParameter("@VirtualServerId", VirtualServerId),
                    new SqlParameter("@ReplicationObjectID", ReplicationObjectID)
                      );
                return ds;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }
        }

        /// <summary>
        /// Applies row changes in the ReplicationObjectEvents table through the insert, update and
        /// delete procedures.
        /// </summary>
        public ReplicationObjectEventsDS UpdateReplicationObjectEvents(ReplicationObjectEventsDS dsEvents)
        {
            try
            {
                SqlCommand insertCmd = SqlHelper.CreateCommand(Connection, "insertReplicationObjectEvents", new string[]{
                    "VirtualServerId",
                    "LocalFamilyId",
                    "ReplicationObjectID",
                    "EventGroupID",
                    "Event",
                    "EventType"
                        });

                // EventType is not in the update column set, so it is only set when a row is
                // inserted.
                SqlCommand updateCmd = SqlHelper.CreateCommand(Connection, "updateReplicationObjectEvents", new string[]{
                    "VirtualServerId",
                    "LocalFamilyId",
                    "ReplicationObjectID",
                    "EventGroupID",
                    "Event"
                        });

                // Event rows are deleted by family, map, event group and event.
                SqlCommand deleteCmd = SqlHelper.CreateCommand(Connection, "deleteReplicationObjectEvents", new string[]{
                    "VirtualServerId",
                    "LocalFamilyId",                    
                    "ReplicationObjectID",
                    "EventGroupID",
                    "Event"                   
                 
                });

                // update table using those SqlCommand objects

                SqlHelper.UpdateDataset(insertCmd, deleteCmd, updateCmd, dsEvents, "ReplicationObjectEvents");

                // Returns the same DataSet instance that was passed in.
                return dsEvents;
            }
            catch (SqlException SqlEx)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                { Brabefen.Replicator.ReplicatorException.LogWarningException(SqlEx); }
                throw;
            }

        }
        #endregion Events
    }
}
