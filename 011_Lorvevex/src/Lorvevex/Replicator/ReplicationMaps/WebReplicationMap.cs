/*
 * Binds a replication map to one SharePoint web and queues that web's content for full replication
 * into the replicator database. The Web property opens the web lazily from AnchorRepositoryId, and
 * most members go through it. queueEvents runs under elevated privileges and adds events in a
 * fixed order: the web-create event for a sub web, then site columns, content types, alerts, role
 * definitions, role assignments, features, social data, and web files found by walking the root
 * folder. It then passes the remaining list and item event ids to QueueFullPPEvents. The report
 * methods export per-list replication reports as binary files into a document library in the web,
 * import or clear them, and recurse into subsite maps on request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Lorvevex.Replicator.Utilities;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator;
using Microsoft.SharePoint;
using SPSite=Microsoft.SharePoint.SPSite;
using Microsoft.SharePoint.WebPartPages;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Utilities.Settings;
using System.IO.Compression;
using System.ComponentModel;
using System.Security.Permissions;
using ICSharpCode.SharpZipLib.Zip;
using Brabefen.Licensing;
using Brabefen;
using Brabefen.Entities;
using Brabefen.EntityOperations;
using Brabefen.EntityOperations.SOM;
using Lorvevex.PresentationPublisher.EventHandlers;
using Brabefen.Events;
using Brabefen.Events.Interfaces;
using Microsoft.SharePoint.Utilities;

namespace Lorvevex.Replicator.ReplicationMaps
{

    #region WebReplicationMap

    /// <summary>
    /// Map whose owner is a web entity. The parameterless constructor sets Type to WebSite; the
    /// row-based constructor leaves Type to the base class and the data row. _web, _isValid and
    /// _listReplicationMaps are each filled on first read and never reset by this class.
    /// </summary>
    [DataBound]
    public class WebReplicationMap : ReplicationMap
    {
        #region Constants

        /// <summary>
        /// Name of a text field that ExportReplicationReport adds to the report library. saveReport
        /// stamps each report file with PublishServer.ID in this field, and loadReport parses it
        /// back as a Guid to find the matching server.
        /// </summary>
        private const string SOURCEWEBAPP = "SourceWebApp";
        /// <summary>
        /// Default library title used by export, import and clear when the caller passes null or an
        /// empty string.
        /// </summary>
        private const string REPLICATIONREPORTLIST = "BrabefenReplicationReport";

        #endregion

        #region Private Variables

        /// <summary>
        /// Set by Dispose so that a second call does not reach base.Dispose again.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Filled by ListReplicationMaps on first read. Maps added later do not appear in it.
        /// </summary>
        private List<IReplicationMap> _listReplicationMaps;

        /// <summary>
        /// The resolved web. It is left out of serialization, so after deserialization it is null
        /// and the Web getter resolves it again.
        /// </summary>
        [NonSerialized]
        private Web _web;
        /// <summary>
        /// Tri-state cache for IsValid. Null means the web has not been probed yet.
        /// </summary>
        private bool? _isValid;
        /// <summary>
        /// List selections assigned through MapLists. ConvertMapListsToListMaps and
        /// ExportReplicationReport read them, and both do nothing with them when the field is null.
        /// </summary>
        private ReplicationMapListCollection _mapLists;

        #endregion

        #region Constructor
        /// <summary>
        /// Used when the map is built without a data row. The map type is fixed to WebSite here.
        /// </summary>
        internal WebReplicationMap()
        {
            this.Type = ReplicationMapType.WebSite;
        }

        /// <summary>
        /// Builds the map over an existing or new ReplicationObjects row. bNewDSRow passes through
        /// to the base, which decides whether the row is new.
        /// </summary>
        internal WebReplicationMap(PublishServer PublishServer, BaseCollection ParentCollection,
                                   Lorvevex.Replicator.BusinessEntities.ReplicationObjectsDS.
                                       ReplicationObjectsRow Row, bool bNewDSRow)
            : base(PublishServer, ParentCollection, Row, bNewDSRow)
        {
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Calls the base only on the first call, whatever the value of Disposing.
        /// </summary>
        protected override void Dispose(bool Disposing)
        {
            if (!_disposed)
            {
                base.Dispose(Disposing);
            }

            // Set outside the if, so the map counts as disposed even when the first call was made
            // with Disposing false.
            _disposed = true;
        }


        #endregion

        #region Properties

        /// <summary>
        /// Overridden method to return the event groups supported for this Replication Map
        /// </summary>
        public override EventGroup[] SupportedEventGroups
        {
            get
            {
                // Two groups: web events at index 0 and workflow events at index 1.
                EventGroup[] groups = new EventGroup[2];

                groups[0] = this.Replicator.EventGroups[EventGroupIds.WebEvents];
                groups[1] = this.Replicator.EventGroups[EventGroupIds.WorkFlowEvents];

                // Without the workflow licence feature, the workflow group is still returned but
                // with Enabled set to false, so callers see it and treat it as switched off.
                if (!this.Replicator.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.SharepointWorkflowSupport))
                {
                    groups[1].Enabled = false;
                }
                return groups;
            }
        }

        /// <summary>
        /// A web map accepts events only from web-site containers.
        /// </summary>
        public override LogicalContainerType[] SupportedEventContainerTypes
        {
            get { return new LogicalContainerType[] { LogicalContainerType.WebSite }; }
        }

        public List<IReplicationMap> ListReplicationMaps
        {
            get
            {
                // Built once from GetReplicationMaps(true). That call returns list maps in queue
                // order followed by other maps, so this filter keeps the list maps in queue order.
                if (_listReplicationMaps == null)
                {
                    _listReplicationMaps = new List<IReplicationMap>();
                    foreach (ReplicationMap map in GetReplicationMaps(true))
                    {
                        if (map is ListReplicationMap)
                            _listReplicationMaps.Add(map);
                    }
                }
                return _listReplicationMaps;
            }
        }

        /// <summary>
        /// Overridden method to return the event groups that can be queued by the Replication Map
        /// </summary>
        public override EventGroup[] QueueableEventGroups
        {
            get
            {
                // Unlike SupportedEventGroups, the queueable groups include list and list-item
                // events, because a full queue of a web also queues its lists and items.
                EventGroup[] groups = new EventGroup[4];

                groups[0] = this.Replicator.EventGroups[EventGroupIds.WebEvents];
                groups[1] = this.Replicator.EventGroups[EventGroupIds.ListEvents];
                groups[2] = this.Replicator.EventGroups[EventGroupIds.ListItemEvents];
                groups[3] = this.Replicator.EventGroups[EventGroupIds.WorkFlowEvents];

                // Same licence check as SupportedEventGroups, here applied to the workflow group
                // at index 3.
                if (!this.Replicator.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.SharepointWorkflowSupport))
                {
                    groups[3].Enabled = false;
                }
                return groups;
            }
        }

        public override IEntity[] ChildContainers
        {
            // Goes through the Web property, so a web that cannot be opened surfaces here as a
            // ReplicatorException.
            get { return Web.ChildContainers.ToArray(); }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the <see cref="Web"/> fromr the mapped web repository.
        /// </summary>
        public Web Web
        {
            // Resolves the web on first use and caches it. A failed or non-web lookup leaves _web
            // null, so the next read tries again.
            get
            {
                try
                {
                    if (_web == null)
                    {
                        // The connection fetches the entity by the map's anchor repository id. The
                        // second argument is passed as true.
                        IEntity entity = PublishServer.Connection.FetchEntityByRepositoryId(AnchorRepositoryId, true);
                        // If the entity is not a web entity, _web stays null and the getter
                        // returns null without throwing.
                        if (entity is IWebEntity)
                        {
                            ReplicatorWebEntity webEntity = (ReplicatorWebEntity)entity;
                            // Finds the web through the publish server's site collection keyed by
                            // the parent site's id, then through that site's AllWebs keyed by the
                            // web's id.
                            _web = ((SPPublishServer)PublishServer).Sites[webEntity.ParentSite.EntityId].AllWebs[webEntity.EntityId];
                        }
                    }
                    return _web;
                }
                catch
                {
                    // Any failure, including a failed cast, is replaced by a ReplicatorException
                    // naming the current thread identity and WebID. The original exception is not
                    // attached.
                    throw new ReplicatorException(
                        ResourceText.GetString("ERR_OPENING_SP_WEB_SITE",
                                               Thread.CurrentPrincipal.Identity.Name, WebID));
                }
            }
        }

        /// <summary>
        /// Gets or sets the ParentRelativeUrl of the sites parent web.
        /// </summary>
        public override string ParentRelativeUrl
        {
            get
            {
                //If we have not loaded the url return null
                if (_parentRelativeUrl == null)
                {
                    // Filled from the web the first time it is read. A value set through the
                    // internal setter takes precedence and avoids opening the web.
                    _parentRelativeUrl = Web.ParentWebRelativeURL;
                }
                return _parentRelativeUrl;
            }
            internal set { _parentRelativeUrl = value; }
        }

        public string ConfigureListsURL
        {
            get
            {
                string lists = string.Empty;
                try
                {
                    // For example, FamilyId F and AnchorRepositoryId A give
                    // "ConfigureMapLists.aspx?FamilyId=F&ContainerId=A&PDT=CloseDialog". If
                    // formatting throws, the result is an empty string.
                    lists = string.Format("ConfigureMapLists.aspx?FamilyId={0}&ContainerId={1}&PDT=CloseDialog", FamilyId, AnchorRepositoryId);
                }
                catch
                {
                }
                return lists;
            }
        }

        public override bool IsValid
        {
            get
            {
                // Probed once per instance. A web that becomes reachable later still reports the
                // cached result.
                if (_isValid == null)
                {
                    try
                    {
                        // Reading SPWeb.ID forces the web to open. Any exception, including the
                        // ReplicatorException from the Web getter, marks the map invalid instead
                        // of propagating.
                        Guid id = Web.SPWeb.ID;
                        _isValid = true;
                    }
                    catch
                    {
                        _isValid = false;
                    }
                }
                return (bool)_isValid;
            }
        }

        public override IEntity MapOwner
        {
            get
            {
                return base.MapOwner;
            }
            internal set
            {
                // Setting the owner also copies its id into WebID. SiteID changes only when the
                // owner's parent is a site entity; otherwise the old SiteID stays.
                base.MapOwner = value;

                if (MapOwner != null)
                {
                    WebID = MapOwner.EntityId;
                    if (MapOwner.ParentEntity is ISiteEntity)
                        SiteID = MapOwner.ParentEntity.EntityId;
                }
            }
        }

        public override string Url
        {
            // Casts the owner to ReplicatorWebEntity, so reading Url with a null owner or any
            // other owner type throws. The URL cannot be set.
            get { return ((ReplicatorWebEntity)MapOwner).ServerRelativeUrl; }
            set { throw new NotSupportedException(); }
        }

        public ReplicationMapListCollection MapLists
        {
            get { return _mapLists; }
            set { _mapLists = value; }
        }
        
        #endregion

        #region Public Methods


        /// <summary>
        /// Converts any replication map lists to list maps in its replication maps.
        /// </summary>
        public void ConvertMapListsToListMaps()
        {
            // Does nothing when no list selections are loaded.
            if (_mapLists != null && _mapLists.Count > 0)
            {
                foreach (ReplicationMapList mapList in _mapLists)
                {
                    // The list is looked up under its remapped title, both when finding an
                    // existing map and when creating a new one.
                    String remappedTitle = GetRemappedListTitle(mapList.Title);
                    // Searches every map on the publish server for one already attached to this
                    // list. The false flag is passed through unchanged.
                    ReplicationMap repMap = (ReplicationMap)((SPPublishServer)this.PublishServer).AllReplicationMaps.GetMapForEntity(this.Web.Lists[remappedTitle], false);

                    if (repMap != null)
                    {
                        repMap.Enabled = mapList.Replicate;
                    }
                    else
                    {
                        // New list maps are created under LocalFamilyId with this map's ID as
                        // parent, so they sit under this web map.
                        repMap = ((SPPublishServer)this.PublishServer).AllReplicationMaps.Add(this.LocalFamilyId, this.Web.Lists[remappedTitle], this.ID);
                        repMap.Enabled = mapList.Replicate;
                    }
                    // Each map is saved right away, without raising events, whether it was found
                    // or created.
                    repMap.UpdateWithoutEvent();
                }
            }
        }

        #endregion

        #region Queue Full Methods

        /// <summary>
        /// Queues a full replication of this web. It reads an optional date window, then under
        /// elevated privileges queues the web-level objects, web files and finally list and item
        /// events through QueueFullPPEvents. ListTitle limits the work to one list, and ListItemID
        /// other than Int32.MinValue blocks the social-data event. Each object group is gated by
        /// OkToQueueEvent against EventsToQueue and EventsToExclude.
        /// </summary>
        protected override void queueEvents(List<Server> Servers, IList EventsToQueue, IList EventsToExclude, bool QueueListItemVersions,
                                            string ListTitle, bool ClearList, int ListItemID, bool ClearPage, string QueueSetName, EventSettings EventSettings, string SequenceKey, Brabefen.Replicator.Interfaces.IClassification Classification)
        {
            // Without settings the window is left fully open.
            DateTime minReplicationDate = DateTime.MinValue;
            DateTime maxReplicationDate = DateTime.MaxValue;
            if (EventSettings != null)
            {
                // The package event settings are looked up by that event's full type name; with no
                // such entry both bounds stay at their defaults.
                ReplicationEvent rp = EventSettings["Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent"];
                if (rp != null)
                {
                    string strMinReplicationDate = string.Empty;
                    // A missing setting or an unparsable date is swallowed, leaving that bound at
                    // its default. Both bounds are parsed with DateTime.Parse under the current
                    // culture.
                    try
                    {
                        rp.GetEventSetting(ReplicationPackageEvent.ReplicationPackageEventSettings.MinReplicationDate.ToString(), out strMinReplicationDate);
                        minReplicationDate = DateTime.Parse(strMinReplicationDate);
                    }
                    catch
                    {
                    }
                    try
                    {
                        rp.GetEventSetting(ReplicationPackageEvent.ReplicationPackageEventSettings.MaxReplicationDate.ToString(), out strMinReplicationDate);
                        maxReplicationDate = DateTime.Parse(strMinReplicationDate);
                    }
                    catch
                    {
                    }
                }
            }
            
            // Everything that touches SharePoint or the database below runs inside this elevated
            // delegate.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                String sServer = string.Empty;
                // The server list becomes a single string, which goes as the specific-server
                // argument to every event queued below.
                sServer = ReplicationMapServerCollection.ConvertServerListToString(Servers, this);

                // One data-access object on this site's replicator database serves every web-level
                // event and is disposed when the using block ends.
                ReplicationObjectsDAL reDAL = new ReplicationObjectsDAL(this.Replicator, this.Site.ReplicatorDatabase);
                using (reDAL)
                {

                    //if list then do all fields, content types, and events for the list else do web for every one
                    if (ListTitle == null || ListTitle.Length == 0)
                    {
                        //Only do root web for root web sites not for sub webs - to prevent dupes
                        if (!this.Web.SPWeb.IsRootWeb && this.Enabled)
                        {
                            // A missing parent map raises KeyNotFoundException, which is ignored;
                            // the null map is then replaced by this map before queueing.
                            ReplicationMap parentReplicationMap = null;
                            try
                            {
                               parentReplicationMap = (ReplicationMap)PublishServer.Connection.FetchMapByEntityContainer(this.Web.ParentWeb.Entity, this.FamilyId, true);

                            }
                            catch (KeyNotFoundException)
                            {
                                //pass and allow parent null id to be used
                            }

                            //Only queue if not excluded.
                            if (OkToQueueEvent(EventsToQueue, EventsToExclude, /*WebEvent.Events.WebCreate*/ 700))
                            {
                                // With no parent map, the create event is queued under this map
                                // instead.
                                if(parentReplicationMap == null)
                                    parentReplicationMap = this;
                                // The web's id as text is the object name of the create event.
                                Guid applicationId = Web.SPWeb.ID;
                                string itemName = applicationId.ToString();

                                // Above major version 12, AppInstanceId is read through
                                // reflection, so the code does not need the property at compile
                                // time. A non-empty value appends ";1", turning "<web id>" into
                                // "<web id>;1".
                                if ((int)Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion > 12)
                                {
                                    PropertyInfo remoteAppInstanceId = Web.SPWeb.GetType().GetProperty("AppInstanceId", BindingFlags.Instance | BindingFlags.Public);
                                    if (remoteAppInstanceId != null)
                                    {
                                        Guid derivedRemoteAppInstanceId = (Guid)remoteAppInstanceId.GetValue(Web.SPWeb, null);
                                        if (derivedRemoteAppInstanceId != Guid.Empty)
                                        {
                                            itemName += ";1";
                                        }
                                    }
                                }

                                // The create event goes to the parent map with the parent SPWeb.
                                // Only sub webs reach this point, because the root web and
                                // disabled maps are skipped above.
                                reDAL.AddEvent(
                                    //Map
                                    parentReplicationMap,
                                    //Specific Server
                                    sServer,
                                    //SPWeb
                                    Web.SPWeb.ParentWeb,
                                    //Title
                                    Web.SPWeb.Title,
                                    //Obj Id
                                    itemName,
                                    //Type
                                    700,
                                    true,
                                    true,
                                    QueueSetName,
                                    EventSettings,
                                    Classification.InternalId);
                            }
                        }
                    }

                    // Schema, security and feature events are queued only for an enabled map. Web
                    // files and the final list/item hand-off below run even when the map is
                    // disabled.
                    if (Enabled)
                    {
                        if (ListTitle == null || ListTitle.Length == 0)
                        {

                            // first replicate the site columns
                            CultureInfo curCulture = Thread.CurrentThread.CurrentUICulture;
                            // The UI culture is switched to the web's locale while field titles
                            // and content type names are read, and is put back in the finally
                            // block.
                            Thread.CurrentThread.CurrentUICulture = Web.SPWeb.Locale;
                            try
                            {
                                if (OkToQueueEvent(EventsToQueue, EventsToExclude, /*WebEvent.Events.SiteColumnAdd*/ 3200))
                                {
                                    // The field count is taken once before the loop starts.
                                    for (Int32 index = Web.SPWeb.Fields.Count, i = 0; i < index; i++)
                                    {
                                        try
                                        {
                                            SPField schemaField = Web.SPWeb.Fields[i];
                                            // Sealed fields are never queued.
                                            if (!schemaField.Sealed)
                                            {
                                                if (schemaField.Version == 0 && !schemaField.SourceId.Contains("http://"))
                                                {
                                                    reDAL.AddEvent(
                                                        // map
                                                        this,
                                                        // specific server
                                                        sServer,
                                                        // web
                                                        Web.SPWeb,
                                                        // type
                                                        3200,
                                                        //  Item id
                                                        -1,
                                                        // lock guid
                                                        schemaField.Id,
                                                        // lock string
                                                        string.Empty,
                                                        // site guid
                                                        Web.ID,
                                                        // description
                                                        schemaField.Title,
                                                        // SourceData
                                                        schemaField.StaticName,
                                                        //ItemName
                                                        schemaField.Title,
                                                        // force add
                                                        false,
                                                        // add if exists
                                                        true,
                                                        // queue set name
                                                        QueueSetName,
																			 // sequence key
                                                        "",
                                                        EventSettings,
                                                        Classification.InternalId);
                                                }
                                                // only add it if it is a ghosted field.
                                                else if (schemaField.Version > 0 ||
                                                         Site.ContentDatabase.IsFieldGhosted(schemaField, Site.SPSite))
                                                {
                                                    reDAL.AddEvent(this,
                                                                   sServer,
                                                                   Web.SPWeb,
                                                                   3200,
                                                                   -1,
                                                                   schemaField.Id,
                                                                   "",
                                                                   Web.ID,
                                                                   schemaField.Title,
                                                                   schemaField.StaticName,
                                                                   schemaField.Title,
                                                                   false,
                                                                   true,
                                                                   QueueSetName,
                                                                   "",
                                                                   EventSettings,
                                                                   Classification.InternalId);
                                                }
                                            }
                                        }
                                        catch (System.Security.SecurityException ex)
                                        {
                                            // A security failure on one field is logged with the
                                            // site-column-add resource text and the loop moves on
                                            // to the next field.
                                            string exceptionMessage = string.Empty;
                                            exceptionMessage = Name + " - " + Url;
                                            exceptionMessage += Environment.NewLine;
                                            exceptionMessage += Environment.NewLine;
                                            exceptionMessage += ResourceText.GetString(
                                                "ERR_PERFORMING_QUEUE_OPERATION_GENERAL",
                                                ResourceText.GetString(
                                                    "ERR_PERFORMING_QUEUE_OPERATION_SITE_COLUMN_ADD"),
                                                WebEvent.Events.SiteColumnAdd.ToString());
                                            ReplicatorException.LogException(
                                                ex, "Queue Map Error", exceptionMessage);
                                        }
                                        catch (Exception ex)
                                        {
                                            // Other failures on a field are logged with only the
                                            // map name and URL, and the loop continues.
                                            string exceptionMessage = string.Empty;
                                            exceptionMessage = Name + " - " + Url;
                                            ReplicatorException.LogException(
                                                ex, "Queue Map Error", exceptionMessage);
                                        }
                                    }
                                }

                                // next replicate content types.
                                if (OkToQueueEvent(EventsToQueue, EventsToExclude, /*WebEvent.Events.ContentTypeAdd*/ 3100))
                                {
                                    try
                                    {
                                        // The whole content type loop sits in one try, so an
                                        // exception on any content type silently ends queueing for
                                        // the rest.
                                        foreach (SPContentType schemaCType in Web.SPWeb.ContentTypes)
                                        {
                                            // A new helper is built for each content type. Its
                                            // FeatureId decides which branch below applies.
                                            ContentTypeHelper contentTypeHelper =
                                                new ContentTypeHelper(this.Web.PublishServer.Connection, schemaCType, this.Site);

                                            //Check if the web scoped feature is installed
                                            if (contentTypeHelper.FeatureId == Guid.Empty)
                                            {
                                                // With no feature id the content type is queued
                                                // unconditionally. The lock string and description
                                                // carry the content type id, and the lock and site
                                                // guids are empty.
                                                reDAL.AddEvent(
                                                    // map
                                                    this,
                                                    // specific server
                                                    sServer,
                                                    // web
                                                    Web.SPWeb,
                                                    // type
                                                    3100,
                                                    //  Item id
                                                    -1,
                                                    //lock guid
                                                    Guid.Empty,
                                                    // lock string
                                                    schemaCType.Id.ToString(),
                                                    // site guid
                                                    Guid.Empty,
                                                    // description
                                                    schemaCType.Id.ToString(),
                                                    // source data
                                                    "",
                                                    // item name
                                                    schemaCType.Name,
                                                    // force to queue
                                                    false,
                                                    // Task on selective
                                                    true,
                                                    QueueSetName,
                                                    "",
                                                    EventSettings,
                                                    Classification.InternalId
                                                    );
                                            }
                                            else if (schemaCType.Version > 0 ||
                                                     Site.ContentDatabase.IsContentTypeGhosted(schemaCType, Site.SPSite))
                                            {
                                                if (schemaCType.Version > 0 ||
                                                    Site.ContentDatabase.IsContentTypeGhosted(schemaCType,
                                                                                               Site.SPSite))
                                                {
                                                    reDAL.AddEvent(this,
                                                                   sServer,
                                                                   Web.SPWeb,
                                                                   3100,
                                                                   -1,
                                                                   Guid.Empty,
                                                                   schemaCType.Id.ToString(),
                                                                   Guid.Empty,
                                                                   schemaCType.Id.ToString(),
                                                                   "",
                                                                   schemaCType.Name,
                                                                   false,
                                                                   true,
                                                                   QueueSetName,
                                                                   "",
                                                                   EventSettings,
                                                                   Classification.InternalId);
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        // pass
                                    }
                                }

                                // queue alerts
                                if (OkToQueueEvent(EventsToQueue, EventsToExclude, 4300))
                                {
                                    // One failing alert silently ends queueing for all later
                                    // alerts.
                                    try
                                    {
                                        foreach (SPAlert a in Web.SPWeb.Alerts)
                                        {
                                            // Alerts with no user are skipped.
                                            if (a.User != null)
                                            {
                                                // Packs the alert type number into a pipe-separated
                                                // string with three false flags. An alert type that
                                                // converts to 2 gives " |2|false|false|false".
                                                string other = " |" + ((int)a.AlertType).ToString() + "|false|false|false";
                                                int itemId = -1;
                                                // Only item alerts carry an item id; every other
                                                // alert type queues -1.
                                                if (a.AlertType == SPAlertType.Item)
                                                {
                                                    itemId = a.ItemID;
                                                }
                                                // Uses the id-based overload: the family, sequence
                                                // key, site, web and alert list are passed as ids.
                                                // The user's e-mail followed by "/" and the alert
                                                // title forms the description.
                                                reDAL.AddEvent(
                                                    LocalFamilyId,
                                                    SequenceKey,
                                                    sServer,
                                                    Guid.Empty,
                                                    Site.ID,
                                                    Web.ID,
                                                    a.List.ID,
                                                    (int)a.List.BaseTemplate,
                                                    itemId,
                                                    a.ID,
                                                    a.Title,
                                                    Web.ID,
                                                    a.Title,
                                                    other,
                                                    /*WebEvent.Events.AlertAdd*/4300,
                                                    a.User.Email + "/" + a.Title,
                                                    false,
                                                    true,
                                                    true,
                                                    QueueSetName,
                                                    "",
                                                    EventSettings,
                                                    Classification.InternalId,
                                                    ""
                                                    );
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        // pass
                                    }
                                }

                                // queue role defs
                                if (OkToQueueEvent(EventsToQueue, EventsToExclude, /*WebEvent.Events.RoleDefStructureUpdate*/ 400))
                                {
                                    // Role definitions are queued only when the web does not
                                    // inherit them from its parent.
                                    if (Web.SPWeb.HasUniqueRoleDefinitions)
                                    {
                                        foreach (SPRoleDefinition rd in Web.SPWeb.RoleDefinitions)
                                        {
                                            reDAL.AddEvent(this, sServer, Web.SPWeb, rd, /*WebEvent.Events.RoleDefStructureUpdate*/ 400,
                                                           true, QueueSetName, EventSettings, Classification.InternalId);
                                        }
                                    }
                                }

                                // queue role assignments
                                if (OkToQueueEvent(EventsToQueue, EventsToExclude, /*WebEvent.Events.RoleBindUpdate*/ 600))
                                {
                                    // The same unique-permission check applies to role
                                    // assignments, which are queued one event per assignment.
                                    if (Web.SPWeb.HasUniqueRoleAssignments)
                                    {
                                        foreach (SPRoleAssignment ra in Web.SPWeb.RoleAssignments)
                                        {
                                            reDAL.AddEvent(this, sServer, Web.SPWeb, ra, /*WebEvent.Events.RoleBindUpdate*/ 600,
                                                           true, QueueSetName, EventSettings, Classification.InternalId);
                                        }
                                    }
                                }

                                // queue features
                                if (OkToQueueEvent(EventsToQueue, EventsToExclude, /*WebEvent.Events.FeatureFullUpdate*/ 4400))
                                {
                                    // add event for the web features
                                    reDAL.AddEvent(LocalFamilyId,
                                                   SequenceKey,
                                                   sServer,
                                                   VirtualServerID,
                                                   Site.ID,
                                                   Web.ID,
                                                   Guid.Empty,
                                                   -1,
                                                   -1,
                                                   Guid.Empty,
                                                   String.Empty,
                                                   Site.SPSite.ID,
                                                   Web.SPWeb.ID.ToString(),
                                                   string.Empty,
                                                   /*WebEvent.Events.FeatureFullUpdate*/ 4400,
                                                   String.Format("{0} - Features", Web.SPWeb.Title),
                                                   false,
                                                   true,
                                                   true,
                                                   QueueSetName,
                                                   "",
                                                   EventSettings,
                                                   Classification.InternalId,
						   "");
                                }
                            }
                            finally
                            {
                                // Restores the caller's UI culture even if queueing site columns,
                                // content types, alerts, role definitions, role assignments or the
                                // single per-web feature event threw.
                                Thread.CurrentThread.CurrentUICulture = curCulture;
                            }

                        }

                        // Reached only for an enabled map, after the web-level events. It makes
                        // the web's list collection include each list's root folder.
                        Web.SPWeb.Lists.IncludeRootFolder = true;
                    }

                    // replicate web files - if not a list or item replication
                    if (ListTitle == null || ListTitle.Length == 0)
                    {
                        // The social-data event needs event 7000 to be allowed and no specific
                        // list item to be requested (ListItemID still Int32.MinValue).
                        if (OkToQueueEvent(EventsToQueue, EventsToExclude, 7000) &&
                            ListItemID == Int32.MinValue)
                        {
                            Guid familyId = Guid.Empty;
                            Guid virtualserverid = Guid.Empty;
                            Guid siteId = SiteID;
                            Guid webId = WebID;
                            Guid listId = Guid.Empty;
                            int listType = -1;
                            Guid listItemId = Guid.Empty;
                            string listItemName = string.Empty;
                            Guid itemLockGuid = WebID;
                            String itemLockString = String.Empty;
                            String sourceData = String.Empty;


                            // Uses a separate data-access object on the database of the site found
                            // by SiteID, and skips the event when that database does not exist.
                            ReplicatorDatabase replicatorDatabase = ((SPPublishServer)this.PublishServer).Sites[SiteID].ReplicatorDatabase;
                            if (replicatorDatabase.DatabaseExists)
                            {
                                // LocalFamilyId is read inside its own elevated block, even though
                                // the code is already running elevated.
                                SPSecurity.RunWithElevatedPrivileges(
                                    delegate()
                                    {
                                        familyId = LocalFamilyId;
                                    });
                                ReplicationObjectsDAL replicationObjectsDAL = new ReplicationObjectsDAL(this.Replicator, replicatorDatabase);
                                using (replicationObjectsDAL)
                                {
                                    // Queues event type 7010 described as "Social Data Set - <web
                                    // url> Web Files". The web id is both the web and the lock
                                    // guid, and the publish server's id and URL fill the server
                                    // fields.
                                    replicationObjectsDAL.AddEvent(
                                        familyId,
                                        SequenceKey,
                                        sServer,
                                        this.PublishServer.ID,
                                        siteId,
                                        webId,
                                        listId,
                                        this.PublishServer.Url,
                                        -1,
                                        listType,
                                        listItemId,
                                        listItemName,
                                        itemLockGuid,
                                        itemLockString,
                                        "",
                                        7010,
                                        "Social Data Set - " + Web.Url + " Web Files",
                                        false,
                                        false,
                                        true,
                                        QueueSetName,
                                        "",
                                        EventSettings,
                                        Classification.InternalId,
					"");
                                }
                            }
                        }
                        // Walks the web's root folder for loose files. This runs whenever no list
                        // title is given, even when a list item was named.
                        replicateWebFiles(sServer, reDAL, Web.SPWeb.RootFolder, EventsToQueue, EventsToExclude, QueueSetName, EventSettings, Classification);
                    }

                    IList eventIDs;

                    // With no explicit list, the map's selected events form a new list of ids.
                    // Otherwise the caller's list object itself is used, so the removals below
                    // change it.
                    if (EventsToQueue == null)
                    {
                        IList selectedIDs = new System.Collections.ArrayList();
                        foreach (ReplicationMapEvent mapEvent in this.SelectedEvents)
                        {
                            selectedIDs.Add(mapEvent.EventID);
                        }
                        eventIDs = selectedIDs;
                    }
                    else
                    {
                        eventIDs = EventsToQueue;
                    }

                    if (EventsToExclude != null)
                    {
                        // Each excluded id is removed once if present. Errors from Remove, such as
                        // on a read-only list, are ignored.
                        foreach (Int32 ei in EventsToExclude)
                        {
                            try
                            {
                                eventIDs.Remove(ei);
                            }
                            catch
                            {
                            }
                        }
                    }

                    // List-level and item-level events for this web go through QueueFullPPEvents
                    // with the filtered ids, the list and item scope and the clear flags.
                    QueueFullPPEvents qfSiteFullPPEvents = new QueueFullPPEvents();

                    qfSiteFullPPEvents.QueueFullReplication(Servers,
                                                            this.Web,
                                                            this,
                                                            eventIDs,
                                                            ListTitle,
                                                            ListItemID,
                                                            ClearList,
                                                            ClearPage,
                                                            QueueSetName,
                                                            EventSettings,
                                                            Classification.InternalId);
                }
            });
           }

        #endregion

        #region Get Replication Maps Methods

        /// <summary>
        /// Calls the base with true whatever excludeFolders is. It splits list maps from the rest
        /// and returns the sorted list maps first, then all other maps in base order.
        /// </summary>
        public override IReplicationMap[] GetReplicationMaps(bool excludeFolders)
        {
            List<IReplicationMap> listMaps = new List<IReplicationMap>();
            List<IReplicationMap> otherMaps = new List<IReplicationMap>();
            foreach (ReplicationMap item in base.GetReplicationMaps(true))
            {
                if (item is ListReplicationMap)
                {
                    listMaps.Add(((ListReplicationMap)item));
                }
                else
                {
                    otherMaps.Add(item);
                }
            }
            // For example, list maps [Tasks with lookups, Documents, Pages] plus a non-list map M
            // become Tasks, Documents, Pages, M.
            listMaps = sortListByQueueOrder(listMaps);
            listMaps.AddRange(otherMaps);
            return listMaps.ToArray();
        }

        /// <summary>
        /// Same split as GetReplicationMaps, but the list maps keep the base order instead of being
        /// sorted by queue order.
        /// </summary>
        public IReplicationMap[] GetSortedReplicationMaps()
        {
            List<IReplicationMap> itemMaps = new List<IReplicationMap>();
            List<IReplicationMap> otherMaps = new List<IReplicationMap>();
            foreach (ReplicationMap item in base.GetReplicationMaps(true))
            {
                if (item is ListReplicationMap)
                {
                    itemMaps.Add(((ListReplicationMap)item));
                }
                else
                {
                    otherMaps.Add(item);
                }
            }
            itemMaps.AddRange(otherMaps);
            return itemMaps.ToArray();
        }

        /// <summary>
        /// Orders list maps in three groups: lists with related fields first, then the schema
        /// group, then page libraries. Every entry must be a ListReplicationMap, or the foreach
        /// cast throws.
        /// </summary>
        private List<IReplicationMap> sortListByQueueOrder(List<IReplicationMap> Lists)
        {
            List<IReplicationMap> schemaMaps = new List<IReplicationMap>();
            List<IReplicationMap> pagesMaps = new List<IReplicationMap>();
            List<IReplicationMap> restOfLists = new List<IReplicationMap>();
            foreach (ListReplicationMap item in Lists)
            {
                ReplicatorListEntity list = (ReplicatorListEntity)item.MapOwner;
                // A "Meeting Series" list (exact, case-sensitive title) goes to the front of the
                // schema group, and no other checks apply to it. Each such list is inserted at
                // index 0, so a later one precedes an earlier one.
                if (list.Title == "Meeting Series")
                {
                    schemaMaps.Insert(0, item);
                }
                else
                {
                    // A fresh helper counts the list's related fields. Any positive count puts the
                    // list in the first group, ahead of page libraries.
                    int i = int.MinValue;
                    Brabefen.Replicator.Utilities.ListHelper listtHelper = Brabefen.Replicator.Utilities.ListHelper.CreateHelper();
                    i = listtHelper.GetRelatedFieldCount(list);
                    if (i > 0)
                    {
                        restOfLists.Add(item);
                    }
                    else if ((list.GetSPList().BaseTemplate == SPListTemplateType.WebPageLibrary) || ((int)list.GetSPList().BaseTemplate == 850) ||
                            (list.Title.ToUpper() == "PAGES"))
                    {
                        pagesMaps.Add(item);
                    }
                    else
                    {
                        schemaMaps.Add(item);
                    }
                }
            }
            // Order of the result: related-field lists in input order, then the schema group, then
            // page libraries.
            if (schemaMaps.Count > 0)
            {
                restOfLists.AddRange(schemaMaps);
            }
            if (pagesMaps.Count > 0)
            {
                restOfLists.AddRange(pagesMaps);
            }
            return restOfLists;
        }

        /// <summary>
        /// Replicates all the web level documents in the root web folder
        /// </summary>
        /// <param name="SpecificServer">a server or semicolon delimited group of servers where the event should execute, if not to replicate on all servers</param>
        /// <param name="dlServer">referenced document library data job</param>
        /// <param name="Folder">SPFolder to query</param>
        private void replicateWebFiles(string SpecificServer, ReplicationObjectsDAL dlServer, SPFolder Folder, IList EventsToQueue, IList EventsToExclude,
                                       String QueueSetName, EventSettings EventSettings, Brabefen.Replicator.Interfaces.IClassification Classification)
        {
            // Checked at every level of the recursion. If event 703 is excluded, nothing is
            // walked.
            if (OkToQueueEvent(EventsToQueue, EventsToExclude,
                               /*DocumentEvent.Events.ItemAdd*/ 703))
            {
                SPListItem item = null;
                try
                {
                    // Folder.Item throws for folders outside a list. That case is treated as no
                    // item, which is what allows the folder to be walked.
                    item = Folder.Item;
                }
                catch
                {
                    // pass
                }

                // Only folders that belong to no list item are walked, and never ones named
                // "Attachments" or starting with "_". Library folders and their whole subtrees are
                // therefore left out.
                if (Folder.Name != "Attachments" && !Folder.Name.StartsWith("_") && item == null)
                {
                    try
                    {
                        foreach (SPFile schemaFile in Folder.Files)
                        {
                            // Files with a list item belong to a list and are left to list
                            // replication. A failure reading Item leaves b false, so such a file
                            // is still considered.
                            bool b = false;
                            try
                            {
                                SPListItem schemaItem = schemaFile.Item;
                                b = schemaItem != null;
                            }
                            catch
                            { //pass
                            }
                            if (b == false)
                            {
                                bool ok = false;
                                bool knownExt = false;
                                // .aspx, .htm and .html files qualify in any folder. Because &&
                                // binds tighter than ||, .xsl, .js and .css qualify only inside a
                                // folder named SupportFiles in any case. The extension checks
                                // themselves are case-sensitive.
                                if (schemaFile.Name.EndsWith(".aspx")
                                    || schemaFile.Name.EndsWith(".htm")
                                    || schemaFile.Name.EndsWith(".html")
                                    || (schemaFile.Name.EndsWith(".xsl") || schemaFile.Name.EndsWith(".js") || schemaFile.Name.EndsWith(".css")) && schemaFile.ParentFolder.Name.ToUpper() == "SUPPORTFILES")
                                {
                                    knownExt = true;
                                }

                                if (knownExt)
                                {
                                    // Only customized pages, or files with no customization
                                    // status, are queued. Uncustomized pages that still match
                                    // their template are skipped.
                                    if (schemaFile.CustomizedPageStatus == SPCustomizedPageStatus.Customized || schemaFile.CustomizedPageStatus == SPCustomizedPageStatus.None)
                                    {
                                        ok = true;
                                    }

                                    if (ok)
                                    {
                                        // Each qualifying file becomes event 703 on this map, with
                                        // the web wrapper and the file.
                                        dlServer.AddEvent(
                                            this,
                                            SpecificServer,
                                            Web,
                                            schemaFile,
                                            //WebEvent.Events.ItemAdd,
                                            703,
                                            true,
                                            QueueSetName,
                                            EventSettings,
                                            Classification.InternalId);
                                    }
                                }
                            }
                        }

                        // Subfolders are walked depth-first after the files of the current folder.
                        foreach (SPFolder subFolder in Folder.SubFolders)
                        {
                            replicateWebFiles(SpecificServer,
                                              dlServer,
                                              subFolder,
                                              EventsToQueue,
                                              EventsToExclude,
                                              QueueSetName,
                                              EventSettings, Classification);
                        }
                    }
                    catch
                    {
                        // we don't really care
                    }

                }
            }
        }

        #endregion

        #region Add Event Methods

        /// <summary>
        /// Convenience overload: no parent list, and "-1" as the parent list item id.
        /// </summary>
        public void AddEvent(ReplicatorListEntity List,
                             SPListItem Item,
                             String Description,
                             String SourceData,
                             string SpecificServer,
                             Int32 EventTypeId,
                             bool AddIfExists,
                             bool ForceAdd,
                             String QueueSetName,
                             EventSettings EventSettings,
                             Guid ClassificationId)
        {
            AddEvent(List, Item, Description, SourceData,
                     SpecificServer, EventTypeId, AddIfExists, String.Empty,
                     "-1", ForceAdd, QueueSetName, EventSettings, ClassificationId);
        }

        public void AddEvent(ReplicatorListEntity List,
                             SPListItem Item,
                             String Description,
                             String SourceData,
                             string SpecificServer,
                             Int32 EventTypeId,
                             bool AddIfExists,
                             String ParentListID,
                             String ParentListItemID,
                             bool ForceAdd,
                             String QueueSetName,
                             EventSettings EventSettings,
                             Guid ClassificationId)
        {
            // The database comes from the list's parent site, not from this map's site. The
            // data-access object is disposed after the single insert.
            ReplicatorDatabase repDB = this.PublishServer.GetDatabaseForEntity(List.ParentWeb.ParentSite);
            ReplicationObjectsDAL reDAL = new ReplicationObjectsDAL(this.Replicator, repDB);
            // This map is attached to the event only when ForceAdd is true; otherwise a null map
            // is passed.
            ReplicationMap repMap = null;
            if (ForceAdd)
            {
                repMap = this;
            }
            using (reDAL)
            {
                reDAL.AddEvent(repMap, SpecificServer,
                               this.Web.SPWeb, List, Item, Description,
                               SourceData, EventTypeId, AddIfExists,
                               ParentListID, ParentListItemID, ForceAdd,
                               QueueSetName, EventSettings, ClassificationId);
            }
        }

        /// <summary>
        /// Writes one list-item event through the id-based overload. The family id is LocalFamilyId
        /// only when ForceAdd is true and Guid.Empty otherwise. There is no queue set parameter, so
        /// an empty one is written.
        /// </summary>
        public void AddEvent(ReplicatorListEntity List,
                             SPListItem Item,
                             Int32 ItemID,
                             Guid LockGuid,
                             String LockString,
                             String Description,
                             String SourceData,
                             String SpecificServer,
                             Int32 EventTypeId,
                             bool AddIfExists,
                             bool ForceAdd,
                             EventSettings EventSettings,
                             Guid ClassificationId)
        {
            ReplicatorDatabase repDB = this.PublishServer.GetDatabaseForEntity(List.ParentWeb.ParentSite);
            ReplicationObjectsDAL reDAL = new ReplicationObjectsDAL(this.Replicator, repDB);
            Guid familyID = Guid.Empty;
            if (ForceAdd)
            {
                familyID = this.LocalFamilyId;
            }

            using (reDAL)
            {
                // SiteID as text fills the second argument, the position where queueEvents passes
                // SequenceKey.
                string sSourceWebId = SiteID.ToString();

                reDAL.AddEvent(familyID, sSourceWebId, SpecificServer, PublishServer.ID, Web.SPWeb.Site.ID, Web.SPWeb.ID,
                              List.EntityId, (int)List.GetSPList().BaseTemplate, ItemID, Guid.Empty, string.Empty, LockGuid, LockString, SourceData,
                              EventTypeId, Description, AddIfExists, false, ForceAdd, string.Empty, string.Empty, EventSettings, ClassificationId, string.Empty);
            }
        }

        /// <summary>
        /// Like the previous overload, but it also passes the list name, item guid and item name,
        /// and forwards QueueSetName.
        /// </summary>
        public void AddEvent(ReplicatorListEntity List,
                             Int32 ItemID,
                             Guid ItemGuid,
                             String ItemName,
                             Guid LockGuid,
                             String LockString,
                             String Description,
                             String SourceData,
                             String SpecificServer,
                             Int32 EventTypeId,
                             bool AddIfExists,
                             bool ForceAdd,
                             String QueueSetName,
                             EventSettings EventSettings,
                             Guid ClassificationId)
        {
            ReplicatorDatabase repDB = this.PublishServer.GetDatabaseForEntity(List.ParentWeb.ParentSite);
            ReplicationObjectsDAL reDAL = new ReplicationObjectsDAL(this.Replicator, repDB);
            Guid familyID = Guid.Empty;
            if (ForceAdd)
            {
                familyID = this.LocalFamilyId;
            }

            using (reDAL)
            {
                string sSourceWebId = SiteID.ToString();

                reDAL.AddEvent(familyID, sSourceWebId, SpecificServer, PublishServer.ID, Web.SPWeb.Site.ID, Web.SPWeb.ID,
                              List.EntityId, List.EntityName, (int)List.GetSPList().BaseTemplate, ItemID, ItemGuid, ItemName,
                                LockGuid, 
                              LockString,
                              SourceData,
                              EventTypeId, Description, false, AddIfExists, ForceAdd, QueueSetName, string.Empty, EventSettings, ClassificationId, string.Empty);
            }
        }

        /// <summary>
        /// Queues a list-level event with no item. As in the other map-taking overload, this map is
        /// attached only when ForceAdd is true.
        /// </summary>
        public void AddEvent(ReplicatorListEntity List,
                             String SpecificServer,
                             int EventTypeId,
                             bool ForceAdd,
                             String QueueSetName,
                             EventSettings EventSettings,
                             Guid ClassificationId)
        {
            ReplicatorDatabase repDB = this.PublishServer.GetDatabaseForEntity(List.ParentWeb.ParentSite);
            ReplicationObjectsDAL reDAL = new ReplicationObjectsDAL(this.Replicator, repDB);
            ReplicationMap repMap = null;
            if (ForceAdd)
            {
                repMap = this;
            }
            using (reDAL)
            {
                reDAL.AddEvent(repMap,
                               SpecificServer,
                               Web.SPWeb,
                               List,
                               EventTypeId,
                               ForceAdd,
                               QueueSetName,
                               EventSettings,
                               ClassificationId);
            }
        }
        #endregion

        #region Save and Update State Methods

        /// <summary>
        /// Adds nothing to the base save; the children flag is passed through.
        /// </summary>
        internal override void saveState(bool UpdateChildren) {
            base.saveState(UpdateChildren);
        }

        /// <summary>
        /// Adds nothing to the base post-update step.
        /// </summary>
        internal override void postUpdate(bool UpdateChildren)
        {
            base.postUpdate(UpdateChildren);
        }

        #endregion

        #region Replication Reports

        /// <summary>
        /// Generates a the remote server report.
        /// In future association between this and a queue report to remote server.
        /// </summary>
        public override void GenerateReplicationReport(Server Server, bool IncludeChildren, bool QueueMissingItems,
                                                       bool RetrieveRemoteData, bool IncludeDeletes, string ListTitle,
                                                       bool Verbose, bool ForceMatch, bool KeyMode, string QueueSetName, bool IgnoreConflicts)
        {
            // Writes the map header before any report work, even when the map is disabled.
            ReplicatorWrite.Write(String.Format("\tReplication Map: {0}", Name));

            // A disabled map produces no reports of its own but still recurses into children
            // below.
            if (Enabled)
            {
                foreach (ReplicationMapServer repMapServer in Servers)
                {
                    // A null Server means every server on the map. A failure for one server is
                    // swallowed and the loop moves on.
                    if (Server == null || repMapServer.Server.ServerID == Server.ServerID)
                    {
                        try
                        {
                            repMapServer.GenerateAllReplicationReports(QueueMissingItems, RetrieveRemoteData, IncludeDeletes, ListTitle, Verbose, ForceMatch, KeyMode, QueueSetName, IgnoreConflicts);
                        }
                        catch
                        {
                            // pass...unable to gen report..what options do we have?
                        }
                    }
                }
            }

            // Recursion passes IncludeChildren on, so the whole subtree is visited. Only subsite
            // maps in this map's family are found; a subsite without one is skipped.
            if (IncludeChildren)
            {
                foreach (Web subSite in Web.Webs)
                {
                    try
                    {
                        ReplicationMap map = null;
                        try
                        {
                            map = (ReplicationMap)PublishServer.Connection.FetchMapByEntityContainer(subSite.Entity, this.FamilyId, true);
                        }
                        catch (KeyNotFoundException)
                        {
                            //pass and allow parent null id to be used
                        }
                        if (map != null)
                        {
                            map.GenerateReplicationReport(Server, IncludeChildren, QueueMissingItems, RetrieveRemoteData, IncludeDeletes, ListTitle, Verbose, ForceMatch, KeyMode, QueueSetName, IgnoreConflicts);
                        }
                    }
                    finally
                    {
                        // Each subsite wrapper is disposed in a finally block, even if its report
                        // throws.
                        if (subSite != null)
                        {
                            subSite.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Exports the lists configured in a mapping to a report list in the same web
        /// </summary>
        /// <param name="IncludeChildren"></param>
        /// <param name="ListTitle"></param>
        /// <param name="ExportList"></param>
        public override void ExportReplicationReport(bool IncludeChildren, string ListTitle, string ExportList)
        {
            // Exports this web's selected lists as report files into ExportList, creating the
            // library if needed. With IncludeChildren, subsite maps export into their own webs
            // first.
            Console.WriteLine("\tReplication Map: {0}", Name);
            Console.WriteLine();

            ReplicatorListEntity list = null;

            if (string.IsNullOrEmpty(ExportList))
            {
                ExportList = REPLICATIONREPORTLIST;
            }

            try
            {
                // A missing library raises ArgumentException, which is ignored; list stays null
                // and the library is created below.
                list = Web.Lists[ExportList];
            }
            catch (ArgumentException)
            {
                // pass - we will create the doc lib
            }

            if (list == null)
            {
                // The report library is a plain document library with an empty description, added
                // to this web.
                Guid guid = Web.SPWeb.Lists.Add(ExportList, string.Empty, SPListTemplateType.DocumentLibrary);
                list = Web.Lists[guid];
            }

            // Adds the SOURCEWEBAPP text field as not required if the library lacks it, so
            // saveReport can stamp each file.
            if (!list.GetFields().ContainsField(SOURCEWEBAPP))
            {
                // this creates the field
                list.GetFields().Add(SOURCEWEBAPP, SPFieldType.Text, false);
            }

            // do subsites first. this will help when recreating to re-build web hierarchy
            if (IncludeChildren)
            {
                // Unlike GenerateReplicationReport, this takes every map on the subsite, not only
                // those in this map's family.
                foreach (Web subSite in Web.Webs)
                {
                    IEnumerable<IReplicationMap> maps = this.PublishServer.Connection.FetchMapsByEntityContainer(subSite.Entity);
                    foreach (ReplicationMap subMap in maps)
                    {
                        string exceptionString = string.Empty;

                        try
                        {
                            exceptionString = subMap.Name + " - " + subMap.Url;
                            subMap.ExportReplicationReport(IncludeChildren, ListTitle, ExportList);
                        }
                        catch (Exception ex)
                        {
                            // A failing subsite map is reported on the console and the export
                            // moves on.
                            Console.WriteLine(string.Format("{0} - '{1}'", ex.Message, exceptionString));
                        }
                    }

                    if (subSite != null)
                    {
                        subSite.Dispose();
                    }
                }
            }

            // Only lists named in _mapLists are exported; with none loaded, no files are written
            // for this web.
            if (_mapLists != null)
            {
                foreach (ReplicationMapList mapList in _mapLists)
                {
                    // An empty ListTitle exports every selected list; otherwise titles are
                    // compared ignoring case.
                    if (string.IsNullOrEmpty(ListTitle) || string.Equals(mapList.Title, ListTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // The source list is found under its remapped title. The selection's
                            // relative URL and folder filter go to saveReport.
                            saveReport(list, Web.Lists[GetRemappedListTitle(mapList.Title)], mapList);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(string.Format("{0} - '{1}'", ex.Message, mapList.Title));
                        }
                    }
                }
            }
        }

        private void saveReport(ReplicatorListEntity ExportList, ReplicatorListEntity List, ReplicationMapList MapList)
        {
            // Unsupported list types are skipped with no output.
            if (ReplicationMapListCollection.IsSupportedListType(this.Replicator, List))
            {
                Console.Write("\t\t{0}", List.Title);
                // The report is built from the list, scoped by the selection's relative URL and
                // folder filter.
                ReplicationReport report = List.ExportReport(this.Web.PublishServer.Connection, this.Web, ID, MapList.ListRelativeURL, MapList.ReportOnlySpecifiedFolderFilter);

                System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                MemoryStream sessionStream = null;
                try
                {
                    sessionStream = new MemoryStream();
                    // The report is written with BinaryFormatter into memory, and the stream is
                    // rewound so the upload starts at byte 0.
                    formatter.Serialize(sessionStream, report);

                    sessionStream.Position = 0;

                    SPFile file = null;
                    Guid lockId = Guid.Empty;
                    try
                    {
                        // Files are named "<list title>.<publish server id>", for example
                        // "Documents.<id>". loadReport strips the part after the last dot to get
                        // back "Documents".
                        string fileName = string.Format("{0}.{1}", List.Title, PublishServer.ID);
                        try
                        {
                            file = ExportList.GetSPList().RootFolder.Files[fileName];
                        }
                        catch (ArgumentException)
                        {
                            // pass
                        }

                        // For an existing file, four locks share one lock id: the unnamed type 0,
                        // MemberEditor, Item and Version. They are keyed by the file's last editor
                        // and its item id.
                        if (file != null && file.Exists)
                        {
                            //Lock file so it can be written to.
                            lockId = Guid.NewGuid();
                            ReplicationPackagesDAL repDAL = new ReplicationPackagesDAL(
                                                            this.Replicator,
                                                            PublishServer.getReplicatorDatabase(
                                                                List.ParentWeb.GetSPWeb().Site.ID));
                            using (repDAL)
                            {
                                string itemCreatedById = string.Empty;
                                // The editor is resolved from the file item's Editor field. Any
                                // failure falls back to the user id "0".
                                try
                                {
                                    ReplicatorSiteEntity rs = List.ParentWeb.ParentSite;
                                    ReplicatorUserEntity u = new ReplicatorUserEntity();
                                    u.SetSPUser(rs, (string)file.Item["Editor"]);
                                    itemCreatedById = u.Id.ToString();
                                }
                                catch
                                {
                                    // default to system account.
                                    itemCreatedById = "0";
                                }
                                repDAL.AddItemLock(
                                    null,
                                    lockId,
                                    Guid.Empty,
                                    Guid.Empty,
                                    0,
                                    PublishServer.ID,
                                    -1,
                                    List.EntityId,
                                    itemCreatedById, true, Guid.Empty, DateTime.MinValue, String.Empty, String.Empty, false);
                                repDAL.AddItemLock(
                                    null,
                                    lockId,
                                    Guid.Empty,
                                    Guid.Empty,
                                    (int)ItemLockType.MemberEditor,
                                    PublishServer.ID,
                                    -1,
                                    List.EntityId,
                                    itemCreatedById, true, Guid.Empty, DateTime.MinValue, String.Empty, String.Empty, false);
                                repDAL.AddItemLock(
                                    null,
                                    lockId,
                                    Guid.Empty,
                                    Guid.Empty,
                                    (int)ItemLockType.Item,
                                    PublishServer.ID,
                                    -1,
                                    List.EntityId,
                                    file.Item.ID.ToString(), true, Guid.Empty, DateTime.MinValue, String.Empty, String.Empty, false);
                                repDAL.AddItemLock(
                                    null,
                                    lockId,
                                    Guid.Empty,
                                    Guid.Empty,
                                    (int)ItemLockType.Version,
                                    PublishServer.ID,
                                    -1,
                                    List.EntityId,
                                    file.Item.ID.ToString(), true, Guid.Empty, DateTime.MinValue, String.Empty, String.Empty, false);
                            }
                        }
                        else
                        {
                            //Lock file so it can be written to.
                            lockId = Guid.NewGuid();
                            // For a new file there is no item yet, so a single type-0 lock is
                            // keyed by the file name instead.
                            ReplicationPackagesDAL repDAL = new ReplicationPackagesDAL(
                                                            this.Replicator,
                                                            PublishServer.getReplicatorDatabase(
                                                                List.ParentWeb.GetSPWeb().Site.ID));
                            using (repDAL)
                            {
                                repDAL.AddItemLock(
                                    null,
                                    lockId,
                                    Guid.Empty,
                                    Guid.Empty,
                                    0,
                                    PublishServer.ID,
                                    -1,
                                    List.EntityId,
                                    fileName,
                                    true,
                                    Guid.Empty, DateTime.MinValue, String.Empty, String.Empty, false);
                            }
                        }

                        // Uploads the serialized report, overwriting any file of the same name.
                        file = ExportList.GetSPList().RootFolder.Files.Add(fileName, sessionStream, true);
                    }
                    finally
                    {
                        // Both branches set lockId before adding locks, so every lock taken above
                        // is removed here, even when the upload fails.
                        if (lockId != Guid.Empty)
                        {
                            Brabefen.Replicator.Data.ReplicationPackagesDAL repDAL = null;
                            repDAL = new Brabefen.Replicator.Data.ReplicationPackagesDAL(
                                this.PublishServer.getReplicatorDatabase(List.ParentWeb.GetSPWeb().Site.ID),
                                Replicator.Impersonator);
                            using (repDAL)
                            {
                                repDAL.RemoveItemLock(lockId);
                            }
                        }
                    }
                    // Stamps the file with this publish server's id, the value loadReport later
                    // turns back into a server.
                    file.Item[SOURCEWEBAPP] = PublishServer.ID;
                    file.Item.Update();

                    Console.WriteLine(" - Exported");
                }
                catch (Exception ex)
                {
                    // Any failure in this report is printed after the list title, and the export
                    // moves on to the next list.
                    Console.WriteLine(string.Format(" - {0}", ex.Message));
                }
                finally
                {
                    // The memory stream is closed in the finally block whether the export worked
                    // or not.
                    if (sessionStream != null)
                    {
                        sessionStream.Flush();
                        sessionStream.Close();
                        sessionStream = null;
                    }
                }
            }
        }

        /// <summary>
        /// Imports the lists in a report library as replication reports
        /// </summary>
        public override void ImportReplicationReport(bool IncludeChildren, string ListTitle, string ImportList)
        {
            // Loads report files from the library into this web. A missing library prints a
            // message and returns before children are visited.
            Console.WriteLine("\tReplication Map: {0}", Name);

            ReplicatorListEntity list = null;

            if (string.IsNullOrEmpty(ImportList))
            {
                ImportList = REPLICATIONREPORTLIST;
            }

            try
            {
                list = Web.Lists[ImportList];
            }
            catch (ArgumentException)
            {
                Console.WriteLine("\tNo Replication Reports List.", Name);
                return;
            }

            // With a ListTitle, only files whose names start with that title plus a dot are
            // loaded, ignoring case. For example, "docs" matches "DOCS.<id>" but not
            // "Documents.<id>".
            foreach (SPListItem item in list.GetAllItems())
            {
                if (string.IsNullOrEmpty(ListTitle) || item.Name.ToUpper().StartsWith(ListTitle.ToUpper() + "."))
                {
                    loadReport(item);
                }
            }

            Console.WriteLine();
            if (IncludeChildren)
            {
                // Subsite maps import from the same library title in their own webs, with errors
                // printed per map.
                foreach (Web subSite in Web.Webs)
                {
                    IEnumerable<IReplicationMap> maps = this.PublishServer.Connection.FetchMapsByEntityContainer(subSite.Entity);
                    foreach (ReplicationMap subMap in maps)
                    {
                        string exceptionString = string.Empty;

                        try
                        {
                            exceptionString = subMap.Name + " - " + subMap.Url;
                            subMap.ImportReplicationReport(IncludeChildren, ListTitle, ImportList);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(string.Format("{0} - '{1}'", ex.Message, exceptionString));
                        }
                    }

                    if (subSite != null)
                    {
                        subSite.Dispose();
                    }
                }
            }
        }

        private void loadReport(SPListItem Item)
        {
            // Prints the file name without its last extension, which is the list title.
            Console.Write("\t\t{0}", Path.GetFileNameWithoutExtension(Item.Name));

            System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            // The binder limits which types the formatter may resolve while reading the stream.
            formatter.Binder = new ReplicationReportBinder();
            Stream report = null;
            try
            {
                report = Item.File.OpenBinaryStream();
                ReplicationReport repReport = (ReplicationReport)formatter.Deserialize(report);
                // The target list is found by the file name minus its server-id suffix.
                ReplicatorListEntity list = Web.Lists[Path.GetFileNameWithoutExtension(Item.Name)];
                Server server = null;
                try
                {
                    // A missing or non-Guid SOURCEWEBAPP value prints "No matching Connection in
                    // map." and leaves server null.
                    Guid guid = new Guid((string)Item[SOURCEWEBAPP]);
                    server = PublishServer.Servers.GetServerByRemoteVirtualServerID(guid);
                }
                catch
                {
                    Console.WriteLine(" - No matching Connection in map.");
                }
                if (server != null)
                {
                    // Looks up this map's link to the matched server, then reports the file as
                    // imported.
                    ReplicationMapServer repServer = Servers.GetReplicationMapServerByServerID(server.ServerID);
                    Console.WriteLine(" - Imported.");
                }
            }
            catch (Exception ex)
            {
                // Any read, deserialize or lookup failure is printed after the file name.
                Console.WriteLine(string.Format(" - {0}", ex.Message));
            }
            finally
            {
                if (report != null)
                {
                    report.Flush();
                    report.Close();
                    report = null;
                }
            }
        }

        /// <summary>
        /// Reads only the types that saveReport writes into a report file.
        /// </summary>
        private class ReplicationReportBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Returns one of five listed types when its full name equals typeName, ignoring the
            /// assembly name. Any other type throws SerializationException, which loadReport
            /// catches and prints.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type type in new Type[] { typeof(ReplicationReport), typeof(Lorvevex.Replicator.BusinessEntities.ListReportDS), typeof(Guid), typeof(Version), typeof(System.Data.SerializationFormat) })
                {
                    if (type.FullName == typeName)
                        return type;
                }
                throw new System.Runtime.Serialization.SerializationException(string.Format("'{0}' is not part of a replication report.", typeName));
            }
        }

        /// <summary>
        /// Clears a replication report list
        /// </summary>
        public override void ClearReplicationReportList(bool IncludeChildren, string ReplicationReportList)
        {
            // Deletes every item in the report library, then recurses into subsite maps. A missing
            // library prints a message and returns before children.
            Console.WriteLine("\tReplication Map: {0}", Name);

            ReplicatorListEntity list = null;

            if (string.IsNullOrEmpty(ReplicationReportList))
            {
                ReplicationReportList = REPLICATIONREPORTLIST;
            }

            try
            {
                list = Web.Lists[ReplicationReportList];
            }
            catch (ArgumentException)
            {
                Console.WriteLine("\tNo Replication Reports List.", Name);
                return;
            }

            // Walks from the last index to the first, so deleting an item does not shift the
            // indexes still to visit.
            for (int i = list.GetAllItems().Count - 1; i >= 0; i--)
            {
                SPListItem item = null;
                string itemName = string.Empty;
                try
                {
                    // Items are fetched by index on each pass. A failed delete prints its message
                    // and the loop continues.
                    item = list.GetAllItems()[i];
                    itemName = item.Name;
                    item.Delete();
                    Console.WriteLine("\t   {0} - Deleted", itemName);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("\t   {0} - Not Deleted. Details '{1}'", itemName, ex.Message);
                }
            }

            Console.WriteLine();
            if (IncludeChildren)
            {
                foreach (Web subSite in Web.Webs)
                {
                    IEnumerable<IReplicationMap> maps = this.PublishServer.Connection.FetchMapsByEntityContainer(subSite.Entity);
                    foreach (ReplicationMap subMap in maps)
                    {
                        string exceptionString = string.Empty;

                        try
                        {
                            exceptionString = subMap.Name + " - " + subMap.Url;
                            subMap.ClearReplicationReportList(IncludeChildren, ReplicationReportList);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(string.Format("{0} - '{1}'", ex.Message, exceptionString));
                        }
                    }

                    if (subSite != null)
                    {
                        subSite.Dispose();
                    }
                }
            }
        }
        #endregion

        #region Events

        public override bool ValidEventCheck(Event SharePointEvent)
        {
            bool e = base.ValidEventCheck(SharePointEvent);
            if (e)
            {
                // For events 703 and 704 that the base accepted, item names containing "/_t" or
                // "/_w" are rejected. For example, ".../_t/x.aspx" returns false.
                if (SharePointEvent.EventTypeId == 703 || SharePointEvent.EventTypeId == 704)
                    if (SharePointEvent.ItemName.Contains("/_t") || SharePointEvent.ItemName.Contains("/_w"))
                    { e = false; }
            }
            return e;
        }

        #endregion

        #region Update from Remote
        /// <summary>
        /// No web-specific handling; the remote map is applied by the base.
        /// </summary>
        internal override void UpdateFromRemote(ReplicationMap RemoteRepMap, Server Server, ReplicationPackageEvent.SourceMapContainerInfo SourceMapServer)
        {
            base.UpdateFromRemote(RemoteRepMap, Server, SourceMapServer);
        }

        #endregion

        #region XML Import/Export

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            XmlElement mapElement = base.SaveToXML(XmlDoc, XmlNamespace, ElementName, SchemaVersion, SaveContents);

            // Adds an empty "Lists" element with prefix "rep" in the namespace
            // "urn:Brabefen-Replicator/1". No list entries are written into it.
            XmlElement listsElement = XmlDoc.CreateElement("rep", "Lists", @"urn:Brabefen-Replicator/1");

            mapElement.AppendChild(listsElement);

            return mapElement;
        }

        /// <summary>
        /// Loading is left to the base; the "Lists" element written by SaveToXML is not read here.
        /// </summary>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
        }

        #endregion
    }
    #endregion
}
