using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Xml;

using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Licensing;
using Brabefen.Replicator;
using Brabefen.Replicator.Data;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.SharePointEvents;
using Brabefen.Replicator.Utilities;
using Brabefen.Replicator.XmlSerialization;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Portal;

using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.SharePointEntities;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Utilities.Settings;
using Lorvevex.Common.Databases;

namespace Lorvevex.Replicator.EventHandlers
{
    [Serializable]
    public class ReplicationPackageEvent : DatabaseBaseObject, IEntity
    {

        #region Local Variables

        private ReplicationPackage _replicationPackage;

        [NonSerialized]
        protected IReplicatorEventController _controller;
        [NonSerialized]
        private ReplicationMap _replicationMap;

        /// <summary>
        ///   <para>
        /// Gets or sets the SubEvent Type. Eg. for a Workflow Association creation event, the
        /// Subevent type would define whether the workflow was defined for the List or the Site.</para>
        /// </summary>
        private int _subeventType;


        [NonSerialized]
        private ReplicatorEvent _type;

        [NonSerialized]
        protected bool _statusSet;

        private int _status;

        protected DateTime _eventTime;

        private string _statusMessage;
        private DateTime _statusDate;
        private string _errorDetails;

        private SourceMapContainerInfo _sourceMapContainerInfo;
        private Version _sourceSharePointVersion;

        [NonSerialized]
        private int _retryCount;

        private Lorvevex.Replicator.Utilities.Settings.ReplicationEvent ReplicationEvent;

        [NonSerialized]
        private bool _disposed;

        #endregion

        #region Constructors

        /// <summary>
        ///  Initializes a new instance of the <see cref = "ReplicationPackageEvent" /> class.
        /// </summary>
        public ReplicationPackageEvent()
        {
        }

        /// <summary>
        ///  Initializes a new instance of the <see cref = "ReplicationPackageEvent" /> class.
        /// </summary>
        /// <param name = "SharePointEvent">The SharePoint event.</param>
        /// <param name = "ParentCollection">The parent collection.</param>
        /// <param name = "Row">The row.</param>
        /// <param name = "bNewDSRow">if set to <c>true</c> [B new DS row].</param>
        public ReplicationPackageEvent(Lorvevex.Replicator.SharePointEvents.Event SharePointEvent, BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow, false)
        {
            _sharePointEvent = SharePointEvent;
            // Row values are loaded first. The SharePoint event is assigned to the field, not the
            // property, so the loaded row values are not overwritten.
            loadDBState();

            // If ForceAdd cannot be read, the default of true is kept.
            try
            {
                _forceAdd = SharePointEvent.ForceAdd;
            }
            catch
            {
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///  Gets the underlying data row of this event.
        /// </summary>
        internal ReplicationPackageEventsDS.ReplicationPackageEventsRow Row
        {
            get
            {
                return (ReplicationPackageEventsDS.ReplicationPackageEventsRow)row;
            }
        }

        #region ReplicationPackage

        /// <summary>
        ///  Gets the serialization events.
        /// </summary>
        /// <value>The serialization events.</value>
        public ReplicationPackage ReplicationPackage
        {
            get
            {
                if (_replicationPackage == null && ReplicationPackageEvents != null)
                {
                    _replicationPackage = ReplicationPackageEvents.ReplicationPackage;
                }
                return _replicationPackage;
            }
            internal set
            {
                _replicationPackage = value;
            }
        }
        #endregion

        #region ReplicationPackageEvents

        /// <summary>
        ///  Gets the replication package events.
        /// </summary>
        /// <value>The replication package events.</value>
        public ReplicationPackageEventCollection ReplicationPackageEvents
        {
            get
            {
                return (ReplicationPackageEventCollection)parentCollection;
            }
        }
        #endregion

        #region Controller

        /// <summary>
        ///  <para>
        /// Gets the association controller.</para>
        /// </summary>
        /// <value><para>The association controller.</para></value>
        internal virtual IReplicatorEventController Controller
        {
            get
            {
                // Created lazily and bound to this event and its replicator.
                if (_controller == null)
                {
                    _controller = new ReplicatorEventController();
                    _controller.Event = this;
                    _controller.Replicator = this.Replicator;
                }
                return _controller;
            }
            set
            {
                // Rebinds the supplied controller to this event. A null value throws here.
                _controller = value;
                _controller.Event = this;
            }
        }
        #endregion

        #region ReplicationMap

        /// <summary>
        ///  Gets the replication map.
        /// </summary>
        /// <value>The replication map.</value>
        public ReplicationMap ReplicationMap
        {
            get
            {
                if (_replicationMap == null)
                {
                    try
                    {
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("ReplicationPackageEvent::get_ReplicationMap", string.Empty);
                        }

                        //Get the replication map from the replication package collection
                        _replicationMap = ReplicationPackageEvents.ReplicationPackage.ReplicationMap;
                    }
                    catch
                    {
                    }
                }
                return _replicationMap;
            }
        }
        #endregion

        #region PackageID
        [NonSerialized]
        private Guid _packageID = Guid.Empty;
        /// <summary>
        ///  Gets and sets the Package ID contained in this serialization event
        /// </summary>
        public Guid PackageID
        {
            get
            {
                return _packageID;
            }
            internal set
            {
                _packageID = value;
            }
        }
        #endregion

        #region VirtualServerId
        [NonSerialized]
        private Guid _virtualServerId = Guid.Empty;
        /// <summary>
        ///  <para>
        /// Gets the virtual server id.</para>
        /// </summary>
        /// <value><para>The virtual server id.</para></value>
        public Guid VirtualServerId
        {
            get
            {
                return _virtualServerId;
            }
        }
        #endregion

        #region EventID

        private Guid _eventID = Guid.Empty;

        /// <summary>
        ///  Gets and sets the Event ID contained in this serialization event
        /// </summary>
        public Guid EventID
        {
            get
            {
                return _eventID;
            }
            internal set
            {
                _eventID = value;
            }
        }
        #endregion

        #region EventType
        private int _eventType = -1;

        /// <summary>
        ///  Gets and sets the Event Type contained in this serialization event
        /// </summary>
        public int EventType
        {
            get
            {
                return _eventType;
            }
            internal set
            {
                _eventType = value;
            }
        }
        #endregion

        #region SubEventType

        /// <summary>
        ///  <para>
        /// Gets and sets the SubEvent Type. Eg. for a Workflow Association creation event, the
        /// Subevent type would define whether the workflow was defined for the List or the Site.</para>
        /// </summary>
        public int SubEventType
        {
            get
            {
                return _subeventType;
            }
            internal set
            {
                _subeventType = value;
            }
        }
        #endregion

        #region Type
        
        /// <summary>
        ///  Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public ReplicatorEvent Type
        {
            get
            {
                if (_type == null)
                {
                    try
                    {
                        // An unknown event ID becomes a warning that names the source SharePoint
                        // version, so it is not treated as an error.
                        _type = Replicator.ReplicatorEventsList.GetEventByID(_eventType);
                    }
                    catch (ReplicatorException)
                    {
                        throw new ReplicatorException(ResourceText.GetString("SHAREPOINT_VERSION_EVENT_TYPE_NOT_SUPPORTED", this.SourceSharePointVersion), ReplicatorException.Level.Warning);
                    }
                }
                return _type;
            }
        }
        #endregion

        #region EventTitle

        /// <summary>
        ///  Gets the EventTitle of this replication package event.
        /// </summary>
        /// <value>The event title.</value>
        public string EventTitle
        {
            get
            {
                // Falls back to the numeric event type when the event definition cannot be
                // resolved.
                string title = EventType.ToString();
                try
                {
                    title = Type.EventTitle;
                }
                catch
                {
                }
                return title;
            }
        }
        #endregion

        #region Visible

        /// <summary>
        ///  Gets a value indicating whether this <see cref = "ReplicationPackageEvent" /> is visible.
        /// </summary>
        /// <value><c>true</c> if visible; otherwise, <c>false</c>.</value>
        public bool Visible
        {
            get
            {
                // Defaults to visible when the event type cannot be resolved.
                bool visible = true;
                try
                {
                    visible = Type.Visible;
                }
                catch
                {
                }
                return visible;
            }
        }
        #endregion

        #region EventDescription

        /// <summary>
        ///  Overrides the description with the supplied value.
        /// </summary>
        /// <param name = "Description">The description.</param>
        internal void overrideDescription(string Description)
        {
            if (Description != null)
            {
                _eventDescription = Description;
            }
        }

        /// <summary>
        ///  Gets the description contained in this serialization event.
        /// </summary>
        public string EventDescription
        {
            get
            {
                if (_eventDescription == null)
                {
                    return string.Empty;
                }
                return _eventDescription;
            }
            set
            {
                _eventDescription = value;
            }
        }

        private string _eventDescription = string.Empty;

        #endregion

        #region SequenceNumber

        private long _sequenceNumber = -1;

        /// <summary>
        ///  Gets and sets the sequence number that this serialization event holds in the current
        ///  serialization package.
        /// </summary>
        public long SequenceNumber
        {
            get
            {
                return _sequenceNumber;
            }
            internal set
            {
                _sequenceNumber = value;
            }
        }
        #endregion

        #region StatusSet

        /// <summary>
        ///  Gets a value indicating whether this <see cref = "ReplicationPackageEvent" /> is the status has been set.
        /// </summary>
        /// <value><c>true</c> if status set; otherwise, <c>false</c>.</value>
        protected bool StatusSet
        {
            get
            {
                return _statusSet;
            }
        }
        #endregion

        #region Status

        /// <summary>
        ///  Gets the serialization event status details
        /// </summary>
        public EventStatus Status
        {
            get
            {
                return (EventStatus)_status;
            }
            internal set
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("ReplicationPackageEvent::SetStatusInternal", "PreStatus: " + _status.ToString(), this._eventID);
                }
                _status = (int)value;
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("ReplicationPackageEvent::SetStatusInternal", "PostStatus: " + _status.ToString(), this._eventID);
                }
            }
        }
        #endregion

        #region IsPackaged

        /// <summary>
        ///  Gets a value indicating whether this event has been queued by another PublishServer
        /// </summary>
        internal bool IsPackaged
        {
            get
            {
                // Unapplied also counts as packaged.
                return Status == EventStatus.Packaged || Status == EventStatus.Unapplied;
            }
        }
        #endregion

        #region Time

        /// <summary>
        ///  Gets the time deemed to be when this serialization event was captured
        /// </summary>
        public DateTime EventTime
        {
            get
            {
                return _eventTime;
            }
            internal set
            {
                _eventTime = value;
            }
        }
        #endregion

        #region StatusMessage

        /// <summary>
        ///  Gets the serialization event status message
        /// </summary>
        public string StatusMessage
        {
            get
            {
                if (_statusMessage == null)
                {
                    return string.Empty;
                }
                return _statusMessage;
            }
            internal set
            {
                _statusMessage = value;
            }
        }
        #endregion

        #region StatusDate

        /// <summary>
        ///  Gets the date that the status was last updated for this serialization event.
        /// </summary>
        public DateTime StatusDate
        {
            get
            {
                return _statusDate;
            }
            internal set
            {
                _statusDate = value;
            }
        }
        #endregion

        #region ErrorDetails

        /// <summary>
        ///  Gets the error details.
        /// </summary>
        public string ErrorDetails
        {
            get
            {
                if (_errorDetails == null)
                {
                    return string.Empty;
                }
                return _errorDetails;
            }
            internal set
            {
                _errorDetails = value;
            }
        }
        #endregion

        #region ConflictDetails

        [NonSerialized]
        private string _conflictDetails = string.Empty;

        /// <summary>
        ///  Gets the serialization event conflict details
        /// </summary>
        public string ConflictDetails
        {
            get
            {
                return _conflictDetails;
            }
        }
        #endregion

        #region CascadeEvent

        private bool _cascadeEvent = true;

        /// <summary>
        ///  Gets or sets a value indicating whether the recieving handling should cascade the serialization event onto other
        ///  servers.
        /// </summary>
        public bool CascadeEvent
        {
            get
            {
                return _cascadeEvent;
            }
            set
            {
                _cascadeEvent = value;
            }
        }
        #endregion

        #region ForceAdd

        private bool _forceAdd = true;

        ///<summary>
        /// Gets a value indicating whether [force add].
        ///</summary>
        ///<value><c>true</c> if [force add]; otherwise, <c>false</c>.</value>
        public bool ForceAdd
        {
            get { return _forceAdd; }
            internal set { _forceAdd = value; }
        }
        #endregion

        #region OriginEventID

        private Guid _originEventID = Guid.Empty;

        /// <summary>
        ///  Gets an origin event ID. This is the ID of the event that orginally captured the item that is
        ///  taking part in this event.
        /// </summary>
        public Guid OriginEventID
        {
            get
            {
                return _originEventID;
            }
            internal set
            {
                _originEventID = value;
            }
        }
        #endregion

        #region SourceInfo

        public SourceMapContainerInfo SourceInfo
        {
            get
            {
                return _sourceMapContainerInfo;
            }
            set
            {
                _sourceMapContainerInfo = value;
            }
        }

        #endregion

        #region SourceSharePointVersion

        /// <summary>
        ///  Gets the version of SharePoint version of the source environment when the 
        ///  event was captured.
        /// </summary>
        public Version SourceSharePointVersion 
        {
            get 
            {
                if(_sourceSharePointVersion == null)
                {
                   // Falls back to the package's repository version, so this requires the package
                   // to resolve.
                   _sourceSharePointVersion = ReplicationPackage.RepositoryVersion;
                }
                return _sourceSharePointVersion;
            }
            set 
            {
                _sourceSharePointVersion = value;
            }
        }

        #endregion

        #region OriginEntityCaptureTime

        private DateTime _originEventCaptureTime = DateTime.MinValue;

        /// <summary>
        ///  Gets the time that the origin event was captured.
        /// </summary>
        public DateTime OriginEventCaptureTime
        {
            get
            {
                return _originEventCaptureTime;
            }
            internal set
            {
                _originEventCaptureTime = value;
            }
        }
        #endregion

        #region OriginWebApplicationName

        private string _originWebApplicationName;

        /// <summary>
        ///  Gets the origin connection that the event originally took place on.
        /// </summary>
        public string OriginWebApplicationName
        {
            get
            {
                // Resolved once. The publish server's own name is used when the package originated
                // there; otherwise the package's origin connection name is used.
                if (string.IsNullOrEmpty(_originWebApplicationName) && PublishServer != null)
                {
                    if (ReplicationPackage.OriginWebApplicationId == PublishServer.ID)
                    {
                        _originWebApplicationName = PublishServer.Name;
                    }
                    else
                    {
                        _originWebApplicationName = ReplicationPackage.OriginConnectionName;
                    }
                }
                return _originWebApplicationName;
            }
            internal set
            {
                _originWebApplicationName = value;
            }
        }
        #endregion

        #region QueueSetName

        [NonSerialized] private string _queueSetName = string.Empty;
        /// <summary>
        ///  Gets the name of the queue set that this event was placed into.
        /// </summary>
        public string QueueSetName
        {
            get
            {
                // An empty name is looked up again from the package on each read.
                if (string.IsNullOrEmpty(_queueSetName))
                {
                    _queueSetName = ReplicationPackage.QueueSetName;
                }
                return _queueSetName;
            }
        }
        #endregion

        #region RetryCount

        /// <summary>
        ///  Gets or sets the number of retries that have been attempted with this replicationpackage event
        /// </summary>
        /// <value>The retry count.</value>
        public int RetryCount
        {
            get
            {
                return _retryCount;
            }
            set
            {
                _retryCount = value;
            }
        }
        #endregion

        #region RetryStartDate
        ///<summary>
        /// Gets or sets the date and time the event was first tried
        ///</summary>
        ///<value>The first retry date and time </value>
        [NonSerialized]
        private DateTime _retryStartDate = (DateTime)SqlDateTime.MinValue;

        public DateTime RetryStartDate
        {
            get
            {
                return _retryStartDate;
            }
            set
            {
                _retryStartDate = value;
            }
        }
        #endregion

        #region PublishServer

        [NonSerialized] private PublishServer _publishServer;
        /// <summary>
        /// Gets or sets the PublishServer that this Event belongs to.
        /// </summary>
        /// <value>The PublishServer that this Event belongs to.</value>
        public PublishServer PublishServer
        {
            get
            {
                // Taken from the package when it was not set by SetSiteContext.
                if (_publishServer == null && this.ReplicationPackage != null)
                {
                    _publishServer = this.ReplicationPackage.PublishServer;
                }
                return _publishServer;
            }
            internal set 
            { 
                _publishServer = value; 
            }
        }
        #endregion

        #region DestinationSite

        [NonSerialized]
        private Site _destinationSite;
        /// <summary>
        ///  Gets the destination site that this event has been identified to be applied to.
        /// </summary>
        public Site DestinationSite
        {
            get
            {
                return _destinationSite;
            }
        }
        #endregion

        #region DestinationWeb

        [NonSerialized]
        private Web _destinationWeb;
        /// <summary>
        ///  Gets the destination web that this event has been identified to be applied to.
        /// </summary>
        public Web DestinationWeb
        {
            get
            {
                return _destinationWeb;
            }
        }
        #endregion

        #region ParentObject

        [NonSerialized]
        private object _parentObject;
        /// <summary>
        ///  Gets  parent object that this event has been identified to be applied to.
        /// </summary>
        internal object ParentObject
        {
            get
            {
                return _parentObject;
            }
            set
            {
                _parentObject = value;
            }
        }
        #endregion

        #region ExistingItem

        [NonSerialized]
        private object _existingItem;
        /// <summary>
        ///  Gets the item in the destinations that this event has been identified to be a conflict to.
        /// </summary>
        internal object ExistingItem
        {
            get
            {
                return _existingItem;
            }
            set
            {
                _existingItem = value;
            }
        }
        #endregion

        #region SharePointEvent

        [NonSerialized]
        private Lorvevex.Replicator.SharePointEvents.Event _sharePointEvent;
        /// <summary>
        ///  Gets or sets the physical SharePoint event that caused this serialization event
        /// </summary>
        public virtual Lorvevex.Replicator.SharePointEvents.Event SharePointEvent
        {
            get
            {
                return _sharePointEvent;
            }
            set
            {
                _sharePointEvent = value;

                // These Properties need to be set the support filtering outbound events.  
                // The information needed is contained in the event object.
                if (value != null)
                {
                    EventType = _sharePointEvent.EventTypeId;
                    SubEventType = _sharePointEvent.SubEventTypeId;
                    EventTime = _sharePointEvent.EventTime;
                    SequenceNumber = 0;

                    setCascadeSettings();
                }
            }
        }
        #endregion

        #region ItemOwner

        /// <summary>
        ///  Gets the item owner.
        /// </summary>
        /// <value>The item owner.</value>
        [NonSerialized]
        private SPUser _itemOwner = null;
        /// <summary>
        ///  Gets the item owner.
        /// </summary>
        /// <value>The item owner.</value>
        public virtual SPUser ItemOwner
        {
            get
            {
                return _itemOwner;
            }
        }
        #endregion
        
        #region SupportedFileFormats

        [NonSerialized]
        private PackageFormat? _supportedFileFormats;

        /// <summary>
        ///  Gets the file formats that this event supports.
        /// </summary>
        public PackageFormat SupportedFileFormats
		{
			get 
			{
				// Cached after the first read. Unknown event types fall back to OnFile.
				if (!_supportedFileFormats.HasValue)
				{
					try
					{
                        _supportedFileFormats = Type.PackageFormats;
					}
					catch (ReplicatorException)
					{
                        _supportedFileFormats = PackageFormat.OnFile;
					}
				}
				return _supportedFileFormats.Value;
			}
		}
        #endregion

        #region SetItemOwner

        /// <summary>
        ///  Sets the item owner.
        /// </summary>
        /// <param name = "UserEntity">The user entity.</param>
        internal void SetItemOwner(IEntity UserEntity)
        {
            ReplicatorUserEntity ownerEntity = (ReplicatorUserEntity)UserEntity;
            _itemOwner = (SPUser)ownerEntity.PlatformEntity;
        }
        #endregion

        #region ItemUpdater

        /// <summary>
        ///  Sets the item updater.
        /// </summary>
        /// <param name = "UserEntity">The user entity.</param>
        internal void SetItemUpdater(IEntity UserEntity)
        {
            ReplicatorUserEntity editorEntity = (ReplicatorUserEntity)UserEntity;
            _itemUpdater = (SPUser)editorEntity.PlatformEntity;
        }
        #endregion

        #region ProcessConflictAcceptURL

        /// <summary>
        ///  Gets the process conflict accept URL.
        /// </summary>
        /// <value>The process conflict accept URL.</value>
        public string ProcessConflictAcceptURL
        {
            get
            {
                if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
                {
                    return "<a href='" + DestinationWeb.SPWeb.Url + "/_layouts/Lorvevex/Replicator/WSS30/ProcessConflict.aspx?Action=Accept&ID=" + ReplicationPackage.CurrentPackageConnection.QueueItemID + "&EventID=" + EventID + "'>Accept</a>";
                }
                else
                {
                    return "<a href='" + DestinationWeb.SPWeb.Url + "/_layouts/Lorvevex/Replicator/WSS40/ProcessConflict.aspx?Action=Accept&ID=" + ReplicationPackage.CurrentPackageConnection.QueueItem.ID + "&EventID=" + EventID+ "'>Accept</a>";
                }
            }
        }
        #endregion

        #region ProcessConflictRejectURL

        /// <summary>
        ///  Gets the process conflict reject URL.
        /// </summary>
        /// <value>The process conflict reject URL.</value>
        public string ProcessConflictRejectURL
        {
            get
            {
                if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
                {
                    return "<a href='" + DestinationWeb.SPWeb.Url + "/_layouts/Lorvevex/Replicator/WSS30/ProcessConflict.aspx?Action=Reject&ID=" + ReplicationPackage.CurrentPackageConnection.QueueItemID + "&EventID=" + EventID + "'>Reject</a>";
                }
                else
                {
                    return "<a href='" + DestinationWeb.SPWeb.Url + "/_layouts/Lorvevex/Replicator/WSS40/ProcessConflict.aspx?Action=Reject&ID=" + ReplicationPackage.CurrentPackageConnection.QueueItem.ID + "&EventID=" + EventID + "'>Reject</a>";
                }
            }
        }
        #endregion

        #region ItemUpdater

        /// <summary>
        ///  Gets the item updater.
        /// </summary>
        /// <value>The item updater.</value>
        [NonSerialized]
        private SPUser _itemUpdater = null;
        /// <summary>
        ///  Gets the item updater.
        /// </summary>
        /// <value>The item updater.</value>
        public virtual SPUser ItemUpdater
        {
            get
            {
                return _itemUpdater;
            }
        }
        #endregion
        #endregion

        #region Public Methods

        #region checkCreationTime

        /// <summary>
        ///  Checks the creation time.
        /// </summary>
        /// <param name = "List">The list.</param>
        /// <param name = "EventTime">The event time.</param>
        /// <param name = "entityCreationThreshold">The entity creation threshold.</param>
        /// <returns></returns>
        public bool checkCreationTime(ReplicatorListEntity List, DateTime EventTime, double entityCreationThreshold)
        {
            bool fNoChange = true;
            // A null list entity gives false, as if the times were within the threshold. A list
            // entity whose SPList cannot be resolved gives true.
            if (List != null)
            {
                SPList CurrentSPList = List.GetSPList();
                if (CurrentSPList != null)
                {
                    fNoChange = checkCreationTime(CurrentSPList.Created, EventTime, entityCreationThreshold);
                }
            }
            else
            {
                fNoChange = false;
            }

            return fNoChange;
        }
        
        /// <summary>
        ///  Checks the creation time.
        /// </summary>
        /// <param name = "Web">The web.</param>
        /// <param name = "EventTime">The event time.</param>
        /// <param name = "entityCreationThreshold">The entity creation threshold.</param>
        /// <returns></returns>
        public bool checkCreationTime(Web Web, DateTime EventTime, double entityCreationThreshold)
        {
            bool fNoChange = true;

            // A missing web, or a web with no SPWeb, gives false, as if it was created within the
            // threshold.
            if (Web != null && Web.SPWeb != null)
            {
                fNoChange = checkCreationTime(Web.SPWeb.Created, EventTime, entityCreationThreshold);
            }
            else
            {
                fNoChange = false;
            }

            return fNoChange;
        }
        
        /// <summary>
        ///  Checks the creation time.
        /// </summary>
        /// <param name = "CreationTime">The creation time.</param>
        /// <param name = "EventTime">The event time.</param>
        /// <param name = "entityCreationThreshold">The entity creation threshold.</param>
        /// <returns></returns>
        private bool checkCreationTime(DateTime CreationTime, DateTime EventTime, double entityCreationThreshold)
        {
            // Compares in milliseconds, by absolute gap, so the creation time may fall either
            // before or after the event time. It returns false when the two times are within the
            // threshold. Example: created 10:00:00.000, event 10:00:00.400, threshold 500 gives a
            // gap of 400, which is at most 500, so the result is false.
            bool fNoChange = true;

            TimeSpan TS = EventTime.Subtract(CreationTime);
            double dblTotalMilliseconds = TS.TotalMilliseconds;
            if (dblTotalMilliseconds < 0)
            {
                dblTotalMilliseconds = dblTotalMilliseconds * -1;
            }

            if (dblTotalMilliseconds <= entityCreationThreshold)
            {
                fNoChange = false;
            }

            return fNoChange;
        }
        #endregion

        #region saveDBState

        /// <summary>
        ///  Save the object to its underlying representation
        /// </summary>
        internal override void saveDBState()
        {
            base.saveDBState();

            // With ForceUpdate, a detached row gets every column written. An attached row gets a
            // column written only when its value differs, so unchanged columns stay unmodified.
            if (Row != null)
            {
                // Save the event properties to the current datarow
                bool ForceUpdate = (Row.RowState == DataRowState.Detached);

                if (ForceUpdate || Row.PackageID != _packageID)
                {
                    Row.PackageID = _packageID;
                }

                // PublishServer must resolve here, or reading its ID throws.
                if (ForceUpdate || Row.VirtualServerID != PublishServer.ID)
                {
                    Row.VirtualServerID = PublishServer.ID;
                }

                // An event that has never been saved gets its ID here, before the ID column is
                // written, so the row never stores an empty EventID.
                if (this._eventID == Guid.Empty)
                {
                    this._eventID = Guid.NewGuid();
                }

                if (ForceUpdate || Row.EventID != this._eventID)
                {
                    Row.EventID = this._eventID;
                }

                if (ForceUpdate || Row.Event != this._eventType)
                {
                    Row.Event = this._eventType;
                }

                if (ForceUpdate || Row.SubEvent != this._subeventType)
                {
                    Row.SubEvent = this._subeventType;
                }

                if (ForceUpdate || Row.SequenceNumber != this._sequenceNumber)
                {
                    Row.SequenceNumber = this._sequenceNumber;
                }

                if (ForceUpdate || Row.Status != (short)this._status)
                {
                    Row.Status = (short)this._status;
                }

                if (ForceUpdate || Row.Description != EventDescription)
                {
                    Row.Description = EventDescription;
                }

                if (ForceUpdate || Row.StatusMessage != this.StatusMessage)
                {
                    Row.StatusMessage = this.StatusMessage;
                }

                if (ForceUpdate || Row.StatusDate != this._statusDate)
                {
                    Row.StatusDate = this._statusDate;
                }

                if (ForceUpdate || Row.ErrorDetails != this.ErrorDetails)
                {
                    Row.ErrorDetails = this.ErrorDetails;
                }

                // The three origin columns are written together, but only when the origin ID
                // differs. A changed capture time or web application name on its own is not saved.
                if (ForceUpdate || Row.OriginEventID != _originEventID)
                {
                    Row.OriginEventID = _originEventID;
                    Row.OriginEventCaptureTime = this._originEventCaptureTime;
                    Row.OriginWebApplication = OriginWebApplicationName;
                }

                if (ForceUpdate || Row.RetryCount != _retryCount)
                {
                    Row.RetryCount = _retryCount;
                }

                if (ForceUpdate || Row.RetryStartDate != _retryStartDate)
                {
                    // DateTime.MinValue is below the range of the SQL Server datetime type. It is
                    // replaced with SqlDateTime.MinValue before being stored.
                    if (_retryStartDate == DateTime.MinValue)
                    {
                        _retryStartDate = (DateTime)SqlDateTime.MinValue;
                    }
                    Row.RetryStartDate = _retryStartDate;
                }
            }
        }
        #endregion

        #region setSourceInfo

        /// <summary>
        ///  Sets the source info.
        /// </summary>
        internal void setSourceInfo()
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicationPackageEvent::setSourceInfo", "Start");
            }

            // Get Relevant Content Info from the SharePointEvent and the ReplicationMap, as we require
            // the name and ID fo the content maps container.  If we are in replicate subsite mode, this
            // container will most likely be different to the site that the original event took place in.
            // This will give us the location on the SOURCE SYSTEM.  We also need to know the URL on the 
            // Destination System, which we will need to try and calculate during the replication.
            _sourceMapContainerInfo.ContainerId = string.Format("{0}:{1}", this.ReplicationMap.SiteID,this.ReplicationMap.WebID);
            _sourceMapContainerInfo.Name = ReplicationMap.MapOwner.EntityName;
            _sourceMapContainerInfo.Url = ReplicationMap.MapOwner.Url;

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicationPackageEvent::setSourceInfo", "End");
            }
        }
        #endregion

        #region setCascadeSettings

        /// <summary>
        ///  Sets the cascade settings.
        /// </summary>
        internal void setCascadeSettings()
        {
            try
            {
                // A failure stops the remaining assignments, so earlier fields may already be
                // updated.
                _cascadeEvent = SharePointEvent.CascadeEvent;
                _queueSetName = SharePointEvent.QueueSetName;
                _forceAdd = SharePointEvent.ForceAdd;

                _sourceSharePointVersion = WSSVersionHelper.SharePointVersionNumber;

                // An event with no origin is its own origin, captured at its own time on this
                // publish server.
                if (SharePointEvent.OriginEventID == System.Guid.Empty)
                {
                    _originEventID = EventID;
                    _originEventCaptureTime = SharePointEvent.EventTime;
                    _originWebApplicationName = PublishServer.Name;
                }
                else
                {
                    _originEventID = SharePointEvent.OriginEventID;
                    _originEventCaptureTime = SharePointEvent.OriginEventCaptureTime;
                    _originWebApplicationName = SharePointEvent.OriginConnectionName;
                }
            }
            catch
            {
            }

        }
        #endregion

        #region loadDBState

        /// <summary>
        ///  Load the private variables representing this object from the underlying representation
        /// </summary>
        internal override void loadDBState()
        {
            if (Row != null)
            {
                _packageID = Row.PackageID;
                _virtualServerId = Row.VirtualServerID;
                _eventID = Row.EventID;
                _eventType = Row.Event;
                _subeventType = Row.SubEvent;
                _eventDescription = Row.Description;
                _sequenceNumber = Row.SequenceNumber;
                _status = Row.Status;
                _statusMessage = Row.StatusMessage;
                _statusDate = Row.StatusDate;
                _errorDetails = Row.ErrorDetails;
                _originEventCaptureTime = Row.OriginEventCaptureTime;
                _originEventID = Row.OriginEventID;
                _originWebApplicationName = Row.OriginWebApplication;
                _retryCount = Row.RetryCount;
                _retryStartDate = Row.RetryStartDate;
                
                // There may be no SharePoint event when loading from the database, so EventTime is
                // left unchanged.
                try
                {
                    _eventTime = SharePointEvent.EventTime;
                }
                catch
                {
                }
            }
        }
        #endregion

        #region IsRetryAllowed
        internal bool IsRetryAllowed
        {
            get
            {
                // The first attempt (retry count 0) is always allowed. After that, retries are
                // refused once the limit in minutes has passed since the first retry. This check
                // applies only when FailOnUnexpectedExceptions is on. Example: limit 30, first
                // retry at 10:00 UTC, now 10:31 UTC gives false.
                bool IsAllowed = true;

                //If we haven't hive up to the time limit (if there is one), let's retry
                if (this.Replicator.Settings.ReplicationEvents.FailOnUnexpectedExceptions)
                {
                    //If we have retried, perform the time check, otherwise let is run
                    if ((_retryCount != 0) &&
                        ((_retryStartDate.AddMinutes(this.Replicator.Settings.ReplicationEvents.FailOnUnexpectedExceptionLimit)) < DateTime.UtcNow))
                    {
                        return false;
                    }
                }
                return IsAllowed;
            }
        }
        #endregion

        #region MarkRetry

        /// <summary>
        ///  Marks the event for retry
        /// </summary>
        /// <param name="ErrorMessage">The error</param>
        internal void MarkRetry(string ErrorMessage)
        {
            // The retry window starts at the first retry only. Later retries keep the original
            // start, so IsRetryAllowed measures from the first failure.
            if (this._retryCount == 0)
            {
                RetryStartDate = DateTime.UtcNow;
            }
            _retryCount ++;

            _statusMessage = ResourceText.GetString("RETRY_EVENT", ErrorMessage);

            // saveDBState runs first so that the row carries the new count and message before the
            // database update.
            using (Lorvevex.Replicator.Data.ReplicationPackagesDAL ev = new Lorvevex.Replicator.Data.ReplicationPackagesDAL(this.Replicator, ((DatabaseCollection)parentCollection).ReplicatorDatabase))
            {
                saveDBState();
                ev.UpdateReplicationPackageEvents(row as ReplicationPackageEventsDS.ReplicationPackageEventsRow);
            }

            // The package is looked up again by PackageID from the publish server's full package
            // list. Its current connection server is optional for the history entry.
            ReplicationPackage pack = (ReplicationPackage)this.PublishServer.AllReplicationPackages[this.PackageID];
            Server tserver = null;
            try
            {
                if (pack.CurrentPackageConnection != null)
                {
                    tserver = pack.CurrentPackageConnection.Server;
                }
            }
            catch (ReplicatorException)
            {
            }

            pack.logHistoryEvent(PackageHistoryEvent.EventType.EventStatus, PackageStatus.Active, _statusMessage, tserver, SequenceNumber);
        }

        #endregion

        #region MarkError

        /// <summary>
        ///  Marks the specified Ex.
        /// </summary>
        /// <param name = "Ex">The Ex.</param>
        internal void MarkError(Exception Ex, ReplicationDirection Direction)
        {
            // This exception has been added on the assumption that unless otherwise 
            // directed, a non-ReplicatorException will generate a server error.
            switch (Direction)
            {
                case ReplicationDirection.Outbound:
                    _status = (int)EventStatus.ErrorOnOutbound;
                    break;
                case ReplicationDirection.Inbound:
                    _status = (int)EventStatus.Error;
                    break;
            }

            _statusMessage = Ex.Message;
            _statusDate = DateTime.UtcNow;
            _retryCount = 0;
            _retryStartDate = DateTime.UtcNow;
            // An exception with an empty message still gets a generic error text.
            if (string.IsNullOrEmpty(_statusMessage))
            {
                _statusMessage = ResourceText.GetString("ERROR");
            }

            // Once an earlier Mark call has set the status, the specific message is replaced with
            // a summary that points the user to review all errors.
            if (_statusSet)
            {
                _statusMessage = ResourceText.GetString("ONE_OR_MORE_ERR_OCC_REVIEW");
            }

            _errorDetails = string.Empty;

            // Error details are filled only when the exception has a stack trace. The inner
            // exception's message and stack are appended after a blank line.
            if (Ex.StackTrace != null && Ex.StackTrace.Length > 0)
            {
                _errorDetails = Ex.StackTrace + Environment.NewLine;

                if (Ex.InnerException != null)
                {
                    _errorDetails += Environment.NewLine;
                    _errorDetails = _errorDetails + "Inner Exception: " + Ex.InnerException.Message + Environment.NewLine;

                    if (Ex.InnerException.StackTrace != null && Ex.InnerException.StackTrace.Length > 0)
                    {
                        _errorDetails = _errorDetails + Ex.InnerException.StackTrace + Environment.NewLine;
                    }
                }
            }

            string combinedUrl = string.Empty;
            
            try
            {
                combinedUrl = ReplicationMap.Url;
            }
            catch
            {
            }
            
            if (combinedUrl == string.Empty)
            {
                try
                {
                    combinedUrl = DestinationWeb.SPWeb.Url;
                }
                catch
                {
                }
            }

            // The history entry and the replicated-event save failures are logged, not rethrown,
            // so marking an error never throws from here.
            try
            {
                Server tserver = null;
                try
                {
                    if (ReplicationPackage.CurrentPackageConnection != null)
                    {
                        tserver = ReplicationPackage.CurrentPackageConnection.Server;
                    }
                }
                catch (ReplicatorException)
                {
                }

                ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.EventStatus, (PackageStatus)(-3), _statusMessage, tserver, SequenceNumber);

                // Save the package and its events to the database for package history
                saveReplicatedEvent(
                    PublishServer.ID,
                    ReplicationMapId,
                    ReplicationPackage.SiteID,
                    ReplicationPackage.WebID,
                    Guid.Empty,
                    -1,
                    Guid.Empty,
                    string.Empty,
                    string.Empty);
            }
            catch ( Exception SaveReplicatedException )
            {
                ReplicatorException.LogException(SaveReplicatedException , "ReplicationPackageEvent::MarkError");
            }
            // Set last, so that later Mark calls such as MarkApplied or MarkTransferring keep this
            // error status.
            _statusSet = true;
        }

        /// <summary>
        ///  Marks the event with an error or warning built from the supplied message.
        /// </summary>
        /// <param name="ErrorMessage">The error message</param>
        /// <param name="Error">true for an error, false for a warning</param>
        /// <param name="Direction">The replication direction</param>
        public void MarkError(string ErrorMessage, bool Error, ReplicationDirection Direction)
        {
            // Wraps the message in a ReplicatorException so that a warning or an error goes
            // through the same status rules.
            ReplicatorException.Level level = ReplicatorException.Level.Warning;
            if (Error)
            {
                level = ReplicatorException.Level.Error;
            }
            ReplicatorException replicatorException = new ReplicatorException(ErrorMessage, level);
            MarkError(replicatorException, Direction);
        }

        /// <summary>
        ///  Marks the event with the supplied replicator exception.
        /// </summary>
        /// <param name="Ex">The exception</param>
        /// <param name="Direction">The replication direction</param>
        public void MarkError(ReplicatorException Ex, ReplicationDirection Direction)
        {
            // A warning-level exception always sets Warning, whatever the direction. Only error
            // levels depend on the direction.
            if (Ex.ExceptionLevel == ReplicatorException.Level.Warning)
            {
                _status = (int)EventStatus.Warning;
            }
            else
            {
                switch (Direction)
                {
                    case ReplicationDirection.Outbound:
                        _status = (int)EventStatus.ErrorOnOutbound;
                        break;
                    case ReplicationDirection.Inbound:
                        _status = (int)EventStatus.Error;
                        break;
                }
            }

            _statusMessage = Ex.Message;

            if (_statusSet)
            {
                _statusMessage = ResourceText.GetString("ONE_OR_MORE_ERR_OCC_REVIEW");
            }

            _errorDetails = string.Empty;
            _statusDate = DateTime.UtcNow;
            _retryCount = 0;
            _retryStartDate = DateTime.UtcNow;

            // Stack traces are recorded only for error-level exceptions that ask for a dump.
            // Warnings leave ErrorDetails empty.
            if (Ex.StackTrace != null && Ex.StackTrace.Length > 0 && Ex.ExceptionLevel == ReplicatorException.Level.Error && Ex.DumpStack)
            {
                _errorDetails = Ex.StackTrace + Environment.NewLine;

                if (Ex.InnerException != null)
                {
                    _errorDetails += Environment.NewLine;
                    _errorDetails = _errorDetails + "Inner Exception: " + Ex.InnerException.Message + Environment.NewLine;

                    if (Ex.InnerException.StackTrace != null && Ex.InnerException.StackTrace.Length > 0)
                    {
                        _errorDetails = _errorDetails + Ex.InnerException.StackTrace + Environment.NewLine;
                    }
                }
            }

            string combinedUrl = string.Empty;

            if (Direction == ReplicationDirection.Outbound)
            {
                try
                {
                    combinedUrl = ReplicationMap.Url;
                }
                catch
                {
                }
            }

            if (combinedUrl == string.Empty)
            {
                try
                {
                    combinedUrl = DestinationWeb.SPWeb.Url;
                }
                catch
                {
                }
            }

            Server tserver = null;
            try
            {
                if (ReplicationPackage.CurrentPackageConnection != null)
                {
                    tserver = ReplicationPackage.CurrentPackageConnection.Server;
                }
            }
            catch (ReplicatorException)
            {
            }

            // Save the package and its events to the database for package history
            saveReplicatedEvent(
                PublishServer.ID,
                ReplicationMapId,
                ReplicationPackage.SiteID,
                ReplicationPackage.WebID,
                Guid.Empty,
                -1,
                Guid.Empty,
                string.Empty,
                string.Empty);

            // From here on, MarkApplied, MarkTransferring and MarkTransferred keep the status set
            // above.
            _statusSet = true;
        }
        #endregion

        #region SetSiteContext

        /// <summary>
        ///  Sets the destination site and web from the connection and the parent container.
        /// </summary>
        /// <param name="Connection">The connection.</param>
        /// <param name="ParentContainer">The parent container.</param>
        internal virtual void SetSiteContext(IConnection Connection, IEntity ParentContainer)
        {
            _publishServer = ((Brabefen.Connections.SOM.Connection)Connection).PublishServer;
            // Only SharePoint publish servers resolve a destination. For any other server, the
            // site and web stay as they were.
            if (ParentContainer != null && _publishServer is SPPublishServer)
            {
                SPPublishServer spPublishServer = (SPPublishServer)_publishServer;
                // A site container sets only the destination site and returns. The destination web
                // is left untouched.
                if (ParentContainer is ReplicatorSiteEntity)
                {
                    _destinationSite = spPublishServer.Sites[ParentContainer.EntityId];
                    return;
                }
                if (ParentContainer is IWebEntity)
                {
                    // A web container is resolved through its owning site collection, so the
                    // destination site and web are both set and always belong together.
                    Site parentSite = spPublishServer.Sites[((ReplicatorWebEntity)ParentContainer).GetSPWeb().Site.ID];
                    _destinationWeb = parentSite.AllWebs[ParentContainer.EntityId];
                    _destinationSite = parentSite;
                }
            }
        }
        #endregion

        #region SetUserContext

        /// <summary>
        ///  Refreshes the destination site when a user context is present.
        /// </summary>
        /// <returns>True if the user context was set</returns>
        internal virtual bool SetUserContext()
        {
            bool contextSet = false;
            // Requires a destination site with a current user context. The site is refreshed so
            // that later calls run under that user.
            if (DestinationSite != null && DestinationSite.CurrentUserContext != null)
            {
                DestinationSite.RefreshSPSite();
                contextSet = true;
            }
            return contextSet;
        }
        #endregion

        #region processRuleStatusMessage

        /// <summary>
        ///  Builds the status message from the SharePoint event rules and skips the event if a skip rule applied.
        /// </summary>
        internal void processRuleStatusMessage()
        {
            bool skipEvent = false;
            string ruleMessage = string.Empty;

            if (SharePointEvent != null && SharePointEvent.EventRules != null && SharePointEvent.EventRules.Count > 0)
            {
                // Rules are reported only for events that are packaged, unapplied or already
                // skipped.
                if (IsPackaged || Status == EventStatus.Skipped)
                {
                    if (GeneralSettings.TraceInfo)
                    {
                        try
                        {
                            GeneralSettings.TraceExecution("Event Data Extraction", "Start - Process SharePointEvent Rules", EventDescription, EventID, EventType);
                        }
                        catch
                        {
                        }
                    }

                    // Builds text such as "<RULES_APPLIED> Rule A, Rule B". Skip rules contribute
                    // their status message instead of their name. The trailing comma is trimmed.
                    ruleMessage = ResourceText.GetString("RULES_APPLIED");
                    foreach (SharePointEventRule rule in SharePointEvent.EventRules)
                    {
                        if (rule.RuleActionProvider.ProviderId == StockRuleProviderIds.ruleActionSkipId || rule.RuleActionProvider.ProviderId == StockRuleProviderIds.ruleActionSkipAndDeleteId)
                        {
                            skipEvent = true;
                            ruleMessage += string.Format(" {0},", rule.RuleStatusMessage);
                        }
                        else
                        {
                            ruleMessage += string.Format(" {0},", rule.RuleName);
                        }
                    }
                    ruleMessage = ruleMessage.TrimEnd(',');

                    if (GeneralSettings.TraceInfo)
                    {
                        try
                        {
                            GeneralSettings.TraceExecution("Event Data Extraction", "End - Process SharePointEvent Rules", EventDescription, EventID, EventType);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // A skip rule wins over every other rule. The event is marked Skipped and written to
            // history, rather than only getting a status message.
            if (skipEvent)
            {
                MarkRuleSkipped(ruleMessage);
                return;
            }
            if (!string.IsNullOrEmpty(ruleMessage))
            {
                MarkRuleStatusMessage(ruleMessage);
            }
        }
        #endregion

        #region MarkSaved

        /// <summary>
        ///  Marks the serialization event as saved
        /// </summary>
        public void MarkSaved(bool deletePackageInternal)
        {
            // Resets the retry state, so that a later failure starts a new retry window.
            _retryCount = 0;
            _retryStartDate = DateTime.UtcNow;

            // When the package is being deleted internally, no history entry is written.
            if (!deletePackageInternal)
            {
                // Save the package and its events to the database for package history
                saveReplicatedEvent(
                    this.PublishServer.ID,
                    ReplicationMapId,
                    ReplicationPackage.SiteID,
                    ReplicationPackage.WebID,
                    Guid.Empty,
                    -1,
                    Guid.Empty,
                    string.Empty,
                    string.Empty);
            }
        }
        #endregion

        #region saveReplicatedEvent

        /// <summary>
        ///  Save the serialization event to the package history table.
        /// </summary>
        /// <param name="WebApplicationID"> the ID of the PublishServer</param>
        /// <param name="ReplicationMapID">the ID of the repliotion map</param>
        /// <param name="SiteId">the ID of the site that this serialization event pertains to</param>
        /// <param name="WebId">the ID of the web that this serialization event pertains to</param>
        /// <param name="ListId">the ID of the list that this serialization event pertains to</param>
        /// <param name="ItemId">the ID of the item that this serialization event pertains to</param>
        /// <param name="ItemGuid">the Guid of the item that this serialization event pertains to</param>
        /// <param name="ItemName">the Name of the item that this serialization event pertains to</param>
        /// <param name="UserLoginName">the loginname of the user that this serialization event pertains to</param>
        protected virtual void saveReplicatedEvent(Guid WebApplicationID, Guid ReplicationMapID, Guid SiteId, Guid WebId, Guid ListId, int ItemId, Guid ItemGuid, string ItemName, string UserLoginName)
        {
            // Without a config database there is nowhere to record history, so the call does
            // nothing.
            if ( this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase == null )
            {
                // We don't have a database to save this entry to
                return;
            }
            // Defaults to Outbound when the package or its direction cannot be read.
            ReplicationDirection Direction = ReplicationDirection.Outbound;
            try
            {
                Direction = ReplicationPackage.Direction;
            }
            catch
            {
            }

            try
            {
                using (Lorvevex.Replicator.Data.ReplicatedEventsDAL ReturnVal = new Lorvevex.Replicator.Data.ReplicatedEventsDAL(this.Replicator, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase))
                {
                    Guid ReplicationMapClassification = Guid.Empty;
                    string SequenceKey = string.Empty;
                    long SequenceNumber = long.MinValue;
                    int ConnectionId = -1;
                    // Each package-related value keeps its default (empty GUID, empty key,
                    // long.MinValue, -1) when the parent package or its connection is not
                    // available. The first failure stops the remaining reads.
                    try
                    {
                        ReplicationPackage LRepPackage = ((ReplicationPackage)this.parentCollection._ParentObject);
                        ReplicationMapClassification = LRepPackage.Classification.InternalId;
                        SequenceKey = LRepPackage.SequenceKey;
                        SequenceNumber = LRepPackage.SequenceNumber;
                        ConnectionId = LRepPackage.CurrentPackageConnection.ServerId;
                    }
                    catch
                    {
                    }

                    ReturnVal.AddReplicatedEvent(
                            EventID,
                            WebApplicationID,
                            ConnectionId,
                            ReplicationMapID,
                            this.PackageID,
                            this.EventType,
                            this.OriginEventCaptureTime,
                            this.OriginEventID,
                            this.OriginWebApplicationName,
                            Direction,
                            this.EventDescription,
                            this.Status,
                            this.StatusMessage,
                            this.StatusDate,
                            UserLoginName,
                            SiteId,
                            WebId,
                            ListId,
                            ItemId,
                            ItemGuid,
                            ItemName,
                            QueueSetName,
                            ReplicationMapClassification,
                            SequenceKey,
                            SequenceNumber);
                }
            }
            catch
            {

            }

        }
        #endregion

        #region MarkApplied

        /// <summary>
        ///  Marks the serialization event as applied
        /// </summary>
        public void MarkApplied()
        {
            // An error or warning set earlier is kept. Only the status date is refreshed and the
            // history row is rewritten.
            if (!StatusSet)
            {
                _status = (int)EventStatus.Applied;
                _statusMessage = string.Empty;
            }

            _statusDate = DateTime.UtcNow;

            // Save the package and its events to the database for package history
            saveReplicatedEvent(
                this.PublishServer.ID,
                ReplicationMapId,
                ReplicationPackage.SiteID,
                ReplicationPackage.WebID,
                Guid.Empty,
                -1,
                Guid.Empty,
                string.Empty,
                string.Empty);
        }
        #endregion

        #region MarkConflict

        /// <summary>
        ///  Marks the serialization event as a conflict
        /// </summary>
        /// <param name="StatusMessage">The status message</param>
        /// <param name="ConflictResult">The conflict result</param>
        /// <param name="ConflictDescription">The conflict description</param>
        public void MarkConflict(string StatusMessage, ConflictResult ConflictResult, string ConflictDescription)
        {
            MarkConflict((ReplicatorSiteEntity)DestinationSite.Entity, (ReplicatorWebEntity)DestinationWeb.Entity, StatusMessage, ConflictResult, ConflictDescription, null, null);

        }

        /// <summary>
        ///  Marks the serialization event as a conflict
        /// </summary>
        /// <param name="Site">The site to use for the conflict result</param>
        /// <param name="Web">The web to use for the conflict result</param>
        /// <param name="StatusMessage">The status message</param>
        /// <param name="ConflictResult">The conflict result</param>
        /// <param name="ConflictDescription">The conflict description</param>
        public virtual void MarkConflict(ReplicatorSiteEntity Site, ReplicatorWebEntity Web, string StatusMessage, ConflictResult ConflictResult, string ConflictDescription, object ParentObject, object ExistingItem)
        {
            // The status is recorded in history before the connection's server processes the
            // conflict, so the history reflects the conflict even if that processing throws.
            _status = (int)EventStatus.Conflict;
            _statusMessage = StatusMessage;
            _conflictDetails = ConflictDescription;
            _statusDate = DateTime.UtcNow;
            
            // Save the package and its events to the database for package history
            saveReplicatedEvent(
                this.PublishServer.ID,
                ReplicationMapId,
                ReplicationPackage.SiteID,
                ReplicationPackage.WebID,
                Guid.Empty,
                -1,
                Guid.Empty,
                string.Empty,
                string.Empty);

            ReplicationPackage.CurrentPackageConnection.Server.ProcessConflict(ConflictResult, this, Site, Web);
        }
        #endregion

        #region MarkIgnoreConflict

        /// <summary>
        ///  Marks the serialization event as a 'ignore conflict'
        /// </summary>
        /// <param name="StatusMessage">The status message</param>
        /// <param name="ConflictResult">The conflict result</param>
        /// <param name="ConflictDescription">The conflict description</param>
        public void MarkIgnoreConflict(string StatusMessage, ConflictResult ConflictResult, string ConflictDescription)
        {
            MarkIgnoreConflict((ReplicatorSiteEntity)DestinationSite, (ReplicatorWebEntity)DestinationWeb, StatusMessage, ConflictResult, ConflictDescription, null, null);
        }

        /// <summary>
        ///  Marks the serialization event as a 'ignore conflict'
        /// </summary>
        /// <param name="Site">The site to use for the conflict result</param>
        /// <param name="Web">The web to use for the conflict result</param>
        /// <param name="StatusMessage">The status message</param>
        /// <param name="ConflictResult">The conflict result</param>
        /// <param name="ConflictDescription">The conflict description</param>
        public virtual void MarkIgnoreConflict(ReplicatorSiteEntity Site, ReplicatorWebEntity Web, string StatusMessage, ConflictResult ConflictResult, string ConflictDescription, object ParentObject, object ExistingItem)
        {
            // Status UnappliedIgnoreConflict makes ProcessConflict skip the conflict check on a
            // later pass.
            _status = (int)EventStatus.UnappliedIgnoreConflict;
            _statusMessage = StatusMessage;
            _conflictDetails = ConflictDescription;
            _statusDate = DateTime.UtcNow;
            // Save the package and its events to the database for package history
            saveReplicatedEvent(
                this.PublishServer.ID,
                ReplicationMapId,
                ReplicationPackage.SiteID,
                ReplicationPackage.WebID,
                Guid.Empty,
                -1,
                Guid.Empty,
                string.Empty,
                string.Empty);
            
            ReplicationPackage.CurrentPackageConnection.Server.ProcessConflict(ConflictResult, this, Site, Web);
        }
        #endregion

        #region ReplicationMapId

        /// <summary>
        ///  Gets the replication map id.
        /// </summary>
        internal Guid ReplicationMapId
        {
            get
            {
                Guid ReturnGuid = Guid.Empty;
                try
                {
                    // A virtual map reports the map it inherits from, so history groups under the
                    // real map. Any failure yields an empty GUID.
                    if (ReplicationMap.IsVirtualMap)
                    {
                        ReturnGuid = ReplicationMap.InheritanceReplicationMapID;
                    }
                    else
                    {
                        ReturnGuid = ReplicationMap.ID;
                    }
                }
                catch
                {
                }
                return ReturnGuid;
            }
        }
        #endregion
        #region MarkSkipped
        /// <summary>
        ///  Marks the serialization event as skipped
        /// </summary>
        /// <param name="StatusMessage">The status message</param>
        /// <param name="ConflictResult">The conflict result</param>
        /// <param name="ConflictDescription">The conflict description</param>
        public void MarkSkipped(string StatusMessage, ConflictResult ConflictResult, string ConflictDescription)
        {
            MarkSkipped((ReplicatorSiteEntity)DestinationSite, (ReplicatorWebEntity)DestinationWeb, StatusMessage, ConflictResult, ConflictDescription, null, null);
        }

        /// <summary>
        ///  Marks the serialization event as skipped
        /// </summary>
        /// <param name="Site">The site to use for the conflict result</param>
        /// <param name="Web">The web to use for the conflict result</param>
        /// <param name="StatusMessage">The status message</param>
        /// <param name="ConflictResult">The conflict result</param>
        /// <param name="ConflictDescription">The conflict description</param>
        public virtual void MarkSkipped(ReplicatorSiteEntity Site, ReplicatorWebEntity Web, string StatusMessage, ConflictResult ConflictResult, string ConflictDescription, object ParentObject, object ExistingItem)
        {
            // A target-ignored conflict is recorded with the Rejected status.
            _status = (int)EventStatus.Rejected;
            _statusMessage = StatusMessage;
            _conflictDetails = ConflictDescription;
            _statusDate = DateTime.UtcNow;
            
            // Save the package and its events to the database for package history
            saveReplicatedEvent(
                this.PublishServer.ID,
                ReplicationMapId,
                ReplicationPackage.SiteID,
                ReplicationPackage.WebID,
                Guid.Empty,
                -1,
                Guid.Empty,
                string.Empty,
                string.Empty);

            ReplicationPackage.CurrentPackageConnection.Server.ProcessConflict(ConflictResult, this, Site, Web);
        }
        #endregion

        #region MarkConflictAccepted
        /// <summary>
        ///  Marks the conflict accepted.
        /// </summary>
        /// <param name = "User">The user.</param>
        public virtual void MarkConflictAccepted(string User)
        {
            // A manually accepted conflict uses the same status as an ignored conflict, so the
            // event is applied later without another conflict check.
            _status = (int)EventStatus.UnappliedIgnoreConflict;
            _statusMessage = ResourceText.GetString("CONFLICT_WAS_MANUALLY_ACCEPTED", User);
            _statusDate = DateTime.UtcNow;

            Guid SiteId = Guid.Empty;
            Guid WebId = Guid.Empty;
            Guid WebAppId = Guid.Empty;
            // The IDs stay empty when the publish server or package cannot be reached, so the
            // history row is still written.
            try
            {
                WebAppId = this.PublishServer.ID;
                SiteId = this.ReplicationPackage.SiteID;
                WebId = this.ReplicationPackage.WebID;

            }
            catch
            { 
            }
            
            // Save the package and its events to the database for package history
            saveReplicatedEvent(
                WebAppId,
                this.ReplicationMapId,
                SiteId,
                WebId,
                Guid.Empty,
                -1,
                Guid.Empty,
                string.Empty,
                string.Empty);

        }
        #endregion

        #region MarkConflictRejected
        /// <summary>
        ///  Marks the conflict rejected.
        /// </summary>
        /// <param name = "User">The user.</param>
        public virtual void MarkConflictRejected(string User)
        {
            _status = (int)EventStatus.Rejected;
            _statusMessage = ResourceText.GetString("CONFLICT_WAS_MANUALLY_REJECTED", User);
            _statusDate = DateTime.UtcNow;

            Guid SiteId = Guid.Empty;
            Guid WebId = Guid.Empty;
            Guid WebAppId = Guid.Empty;
            try
            {
                WebAppId = this.PublishServer.ID;
                SiteId = this.ReplicationPackage.SiteID;
                WebId = this.ReplicationPackage.WebID;

            }
            catch
            { 
            }
            
            // Save the package and its events to the database for package history
            saveReplicatedEvent(
                WebAppId,
                this.ReplicationMapId,
                SiteId,
                WebId,
                Guid.Empty,
                -1,
                Guid.Empty,
                string.Empty,
                string.Empty);
        }
        #endregion

        #region MarkRuleStatusMessage
        /// <summary>
        ///  Sets the serialization event to the specified status message 
        /// </summary>
        /// <param name="RuleStatusMessage">The RuleStatusMessage</param>
        public virtual void MarkRuleStatusMessage(string RuleStatusMessage)
        {
            // Only the message changes. Status, date and history are left as they are.
            _statusMessage = RuleStatusMessage;
        }
        #endregion

        #region MarkRuleSkipped
        /// <summary>
        ///  Sets the serialization event to have a status type of EventStatus.Skipped by SharePoint
        ///  event rule
        /// </summary>
        /// <param name="RuleStatusMessage">The RuleStatusMessage</param>
        public virtual void MarkRuleSkipped(string RuleStatusMessage)
        {
            _status = (int)EventStatus.Skipped;
            _statusMessage = RuleStatusMessage;
            _conflictDetails = string.Empty;
            _statusDate = DateTime.UtcNow;
            
            // Save the package and its events to the database for package history
            saveReplicatedEvent(
                this.PublishServer.ID,
                ReplicationMapId,
                ReplicationPackage.SiteID,
                ReplicationPackage.WebID,
                Guid.Empty,
                -1,
                Guid.Empty,
                string.Empty,
                string.Empty);
        }
        #endregion

        #region MarkSystemSkipped
        /// <summary>
        ///  Sets the serialization event to have a status type of EventStatus.Skipped by the system
        /// </summary>
        /// <param name="Reason">the reason</param>
        public virtual void MarkSystemSkipped(string Reason)
        {
            MarkSystemSkipped(Reason, false);
        }

        /// <summary>
        ///  Sets the serialization event to have a status type of EventStatus.Skipped by the system
        /// </summary>
        /// <param name="Reason">the reason</param>
        /// <param name="MarkAsWarning">should we mark this as a warning</param>
        public virtual void MarkSystemSkipped(string Reason, bool MarkAsWarning)
        {
            // A system skip can be recorded as a warning instead of a skip, so that it shows up as
            // needing attention.
            if (MarkAsWarning)
            {
                _status = (int)EventStatus.Warning;
            }
            else
            {
                _status = (int)EventStatus.Skipped;
            }

            _statusMessage = Reason;
            _conflictDetails = string.Empty;
            _statusDate = DateTime.UtcNow;
            
            // Save the package and its events to the database for package history
            saveReplicatedEvent(
                this.PublishServer.ID,
                ReplicationMapId,
                ReplicationPackage.SiteID,
                ReplicationPackage.WebID,
                Guid.Empty,
                -1,
                Guid.Empty,
                string.Empty,
                string.Empty);
        }
        #endregion

        #region MarkTransferring
        /// <summary>
        ///  Sets the serialization event to have a status type of EventStatus.Transferring
        /// </summary>
        public virtual void MarkTransferring()
        {
            // Only packaged or unapplied events move to Transferring. Other statuses return with
            // no history write.
            if (!IsPackaged)
            {
                return;
            }
            if (!StatusSet)
            {
                _status = (int)EventStatus.Transferring;
            }
            
            _statusDate = DateTime.UtcNow;
            // Save the package and its events to the database for package history
            saveReplicatedEvent(
                this.PublishServer.ID,
                ReplicationMapId,
                ReplicationPackage.SiteID,
                ReplicationPackage.WebID,
                Guid.Empty,
                -1,
                Guid.Empty,
                string.Empty,
                string.Empty);
        }
        #endregion

        #region MarkTransferred
        /// <summary>
        ///  Sets the serialization event to have a status type of EventStatus.Transferred
        /// </summary>
        public virtual void MarkTransferred()
        {
            // Also accepts events already in Transferring, so a Transferring event can move on to
            // Transferred.
            if (!IsPackaged && Status != EventStatus.Transferring)
            {
                return;
            }
            if (!StatusSet)
            {
                _status = (int)EventStatus.Transferred;
            }
            
            _statusDate = DateTime.UtcNow;
            // Save the package and its events to the database for package history
            saveReplicatedEvent(
                this.PublishServer.ID,
                ReplicationMapId,
                ReplicationPackage.SiteID,
                ReplicationPackage.WebID,
                Guid.Empty,
                -1,
                Guid.Empty,
                string.Empty,
                string.Empty);
        }
        #endregion

        #region MarkWarning
        /// <summary>
        ///  Sets the serialization event to have a status type of EventStatus.Warning
        /// </summary>
        /// <param name="Reason">the reason for the warning</param>
        public virtual void MarkWarning(string Reason)
        {
            // An existing Error status is never downgraded to Warning. If a status was already
            // set, the message becomes a summary instead.
            if (_status != (int)EventStatus.Error && _status != (int)EventStatus.ErrorOnOutbound)
            {
                _status = (int)EventStatus.Warning;
                _statusMessage = Reason;
            }
            else if (_statusSet)
            {
                _statusMessage = ResourceText.GetString("ONE_OR_MORE_WARN_OCC_REVIEW");
            }

            _conflictDetails = string.Empty;
            _statusDate = DateTime.UtcNow;
            // Without a publish server there is no history entry and _statusSet stays unchanged.
            // The warning is still logged below.
            if (this.PublishServer != null)
            {
                ReplicationPackage pack = (ReplicationPackage)this.PublishServer.AllReplicationPackages[this.PackageID];
                Server tserver = null;
                try
                {
                    if (pack.CurrentPackageConnection != null)
                    {
                        tserver = pack.CurrentPackageConnection.Server;
                    }
                }
                catch (ReplicatorException)
                {
                }

                pack.logHistoryEvent(PackageHistoryEvent.EventType.EventStatus, (PackageStatus)(-1), _statusMessage, tserver, SequenceNumber);

                // Save the package and its events to the database for package history
                saveReplicatedEvent(
                    this.PublishServer.ID,
                    ReplicationMapId,
                    ReplicationPackage.SiteID,
                    ReplicationPackage.WebID,
                    Guid.Empty,
                    -1,
                    Guid.Empty,
                    string.Empty,
                    string.Empty);

                _statusSet = true;
            }
            // Always logged, whether or not a history entry was written.
            ReplicatorException.LogException(ResourceText.GetString("ERR_PROCESSING_EVENT_WARNING", this.GetType().ToString(), Type, PackageID), Reason, ReplicatorException.Level.Warning, true);
        }
        #endregion

        #region LockItem

        /// <summary>
        ///  Locks the item.
        /// </summary>
        /// <param name = "PublishServer">The virtual server.</param>
        /// <param name = "Server">The connection.</param>
        /// <param name = "IgnoreEvent">if set to <c>true</c> [ignore event].</param>
        /// <returns></returns>
        internal virtual ReplicatorDatabase LockItem(PublishServer PublishServer, Server Server, bool IgnoreEvent)
        {
            return null;
        }
        #endregion

        #region UnLockItem

        /// <summary>
        ///  Unlocks the item.
        /// </summary>
        /// <param name = "LockDatabase">The lock database.</param>
        internal virtual void UnLockItem(ReplicatorDatabase LockDatabase)
        {
            // With no lock database given, the destination site's database is used. When that is
            // also unavailable, nothing is unlocked.
            if (LockDatabase == null)
            {
                try
                {
                    LockDatabase = DestinationSite.ReplicatorDatabase;
                }
                catch
                {
                }
            }
            if (LockDatabase != null && LockDatabase.DatabaseExists)
            {
                using (Brabefen.Replicator.Data.ReplicationPackagesDAL rpd = new Brabefen.Replicator.Data.ReplicationPackagesDAL(LockDatabase, this.Replicator.Impersonator))
                {
                    rpd.RemoveItemLock(EventID);
                }
            }
        }
        #endregion

        #region PreQueueReplicationPackage
        /// <summary>
        ///  Prequeues the replication package.
        /// </summary>
        /// <param name = "Connection">The connection.</param>
        internal virtual void PreQueueReplicationPackage(PackageConnection Connection)
        {
            // Do Nothing - This is designed for inheritors
        }

        internal virtual void postSerializeEvent(PackageConnection Connection)
        {
            // Do Nothing - This is designed for inheritors
        }

        #endregion

        #region CheckLicense

        /// <summary>
        ///  Checks the license.
        /// </summary>
        internal void CheckLicense()
        {
            Type.CheckLicense();
        }
        #endregion

        #region GetParentObject

        /// <summary>
        ///  Gets the parent object.
        /// </summary>
        /// <param name = "Site">The site.</param>
        /// <param name = "Web">The web.</param>
        internal virtual void GetParentObject(Site Site, Web Web)
        {
            // Do Nothing - This is designed for inheritors
        }
        #endregion

        #region FindExistingItem

        /// <summary>
        ///  Finds the existing item.
        /// </summary>
        /// <param name = "ThrowExceptionIfMissing">if set to <c>true</c> [throw exception if missing].</param>
        internal virtual void FindExistingItem(bool ThrowExceptionIfMissing)
        {
            // Do Nothing - This is designed for inheritors
        }

        /// <summary>
        ///  Finds the existing item.
        /// </summary>
        internal void FindExistingItem()
        {
            FindExistingItem(true);
        }
        #endregion

        #region SaveItems

        /// <summary>
        ///  Saves the items.
        /// </summary>
        internal virtual void SaveItems()
        {
            // Do Nothing - This is designed for inheritors
        }
        #endregion

        #region SetItemOwner

        /// <summary>
        ///  Sets the item owner.
        /// </summary>
        internal virtual void SetItemOwner()
        {
            // Do Nothing - This is designed for inheritors
        }
        #endregion

        #region CheckForConflict

        /// <summary>
        ///  Checks for conflict.
        /// </summary>
        /// <param name = "QueueItem">The queue item.</param>
        /// <param name = "Item">The item.</param>
        /// <returns></returns>
        internal virtual ConflictResult CheckForConflict(ReplicationQueueItem QueueItem, object Item)
        {
            return ConflictResult.Unspecified;
        }
        #endregion

        #region PreApplyEventCheck
        /// <summary>
        /// Check if this event is applicable.
        /// </summary>
        /// <param name="QueueItem">ReplicationQueueItem</param>
        /// <param name="Reason">The reason for this event being skipped</param>
        /// <returns>True if the event should be processed, false if it should be ignored</returns>
        internal virtual bool PreApplyEventCheck(ReplicationQueueItem QueueItem, out string Reason)
        {
            // Returning true lets the event be processed. Derived events set Reason when they
            // return false.
            Reason = string.Empty;
            return true;
        }
        #endregion

        #region ApplyEvent

        /// <summary>
        ///  Applies the event.
        /// </summary>
        /// <param name = "QueueItem">The queue item.</param>
        /// <returns></returns>
        internal virtual object ApplyEvent(ReplicationQueueItem QueueItem)
        {
            // Used when no derived type applies the event. The event is marked as a warning, and
            // null means no item was produced.
            MarkWarning(ResourceText.GetString("EVENT_SKIPPED_MISMATCH_DESERIALIZE"));
            return null;
        }
        #endregion

        #region PrepareForRetry

        /// <summary>
        ///  Prepares for retry.
        /// </summary>
        /// <param name = "QueueItem">The queue item.</param>
        internal virtual void PrepareForRetry(ReplicationQueueItem QueueItem)
        {
            // Do Nothing - This is designed for inheritors
        }

        #endregion

        #region convertXMLValueToObject
        /// <summary>
        ///  Converts the XML Value to the object value.
        /// </summary>
        /// <param name = "deserializedValue">the string value</param>
        /// <param name="columnName"></param>
        protected virtual object convertXMLValueToObject(string deserializedValue, string columnName)
        {
            // Returns the raw string. Derived events convert it according to the column name.
            return deserializedValue;
        }
        #endregion

        #region testSetting

        /// <summary>
        ///  Tests a setting for events
        /// </summary>
        /// <param name="SettingName">The setting name (see ReplicationPackageEvent.ReplicationPackageEventsSettings for common settings)</param>
        /// <param name="SettingValue">The setting value </param>
        /// <returns>True if enabled, otherwise false</returns>
        internal bool testSetting(string SettingName, out object SettingValue)
        {
            return (testSetting(this.GetType(), SettingName, out SettingValue));
        }

        internal bool testSetting(bool DefaultState, string EventTypeFullName, string SettingName, out object SettingValue)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicationPackageEvent::testSetting", "Start" , DefaultState.ToString(), EventTypeFullName, SettingName);
            }

            // The lookup order is: settings carried by the SharePoint event, then the replication
            // map's settings for this event type, then the configuration file. A source that
            // succeeds stops the later ones. A source that throws falls through to the next. If
            // none gives a value, DefaultState is returned and SettingValue is null.
            bool loadSetting = DefaultState;
            string sValue = string.Empty;
            SettingValue = null;

            bool LoadConfigSetting = true;

            Lorvevex.Replicator.Utilities.Settings.ReplicationEvent replicationEventSettings = this.ReplicationEventSettings;

            if (replicationEventSettings != null)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("ReplicationPackageEvent::testSetting", "testSetting - From SharePointEvent");
                }
                try
                {
                    loadSetting = replicationEventSettings.GetEventSetting(SettingName, out sValue);
                    SettingValue = convertXMLValueToObject(sValue, SettingName);
                    LoadConfigSetting = false;
                }
                catch { }
            }

        #region Look for the Setting in the Map
        if (LoadConfigSetting)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicationPackageEvent::testSetting", "testSetting - From Map");
            }
            try
            {
                Lorvevex.Replicator.Utilities.Settings.EventSettings eventSettings = this.ReplicationMap.EventSettings;
                if (eventSettings != null)
                {
                    loadSetting = eventSettings[EventTypeFullName].GetEventSetting(SettingName, out sValue);
                    SettingValue = convertXMLValueToObject(sValue, SettingName);
                    LoadConfigSetting = false;
                }
            }
            catch { }
        }
        #endregion

        #region Look for the Setting in the Configuration
        if(LoadConfigSetting)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicationPackageEvent::testSetting", "testSetting - From config file");
            }
            if (this.Replicator.Settings.ReplicationEvents.Events != null)
            {
                Lorvevex.Replicator.Utilities.ReplicationEventSettings configEventSettings = this.Replicator.Settings.ReplicationEvents.GetEventSettings(EventTypeFullName);
                if (configEventSettings != null)
                {
                    try
                    {
                        foreach (Lorvevex.Replicator.Utilities.SettingSettings settingSettings in configEventSettings.Settings)
                        {
                            // Setting names in the configuration file match case-insensitively.
                            // The first match wins.
                            if (SettingName.ToUpper() == settingSettings.Name.ToUpper())
                            {
                                SettingValue = convertXMLValueToObject(settingSettings.Value, SettingName);
                                loadSetting = settingSettings.Enabled;
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }
        }
        #endregion


            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicationPackageEvent::testSetting", "End", (string)SettingValue, loadSetting);
            }
        return loadSetting;
    }

    internal bool testSetting(bool DefaultState, System.Type EventType , string SettingName, out object SettingValue)
    {

        bool loadSetting = DefaultState;
        string EventTypeFullName = EventType.FullName;

        loadSetting = testSetting(DefaultState, EventTypeFullName, SettingName, out SettingValue);

        return loadSetting;
    }

    internal bool testSetting(System.Type EventType, string SettingName)
    {
        object SettingValue = null;
        return testSetting (EventType, SettingName, out SettingValue);
    }

        internal bool testSetting(System.Type EventType, string SettingName, out object SettingValue)
        {
            // With no setting found anywhere, the result defaults to false (disabled).
            bool loadSetting = false;
            loadSetting = testSetting(loadSetting, EventType, SettingName, out  SettingValue);
            return loadSetting;
        }
        #endregion

        #region PreProcessEvent

        /// <summary>
        ///  Prepare the Event for it to be applied. It is
        ///  persumed that this code will only be used by targets.
        /// </summary>
        /// <param name="PublishServer">The PublishServer</param>
        /// <param name="QueueItem">The ReplicationQueueItem</param>
        internal void PreProcessEvent(PublishServer PublishServer, ReplicationQueueItem QueueItem, bool ThrowExceptionIfExistingMissing, bool SetUserContext)
        {
            // Every status path is a no-op. The method changes no state.
            switch (this.Status)
            {
                case EventStatus.Error:
                    break;
                case EventStatus.Warning:
                    break;
                case EventStatus.Skipped:
                case EventStatus.Applied:
                case EventStatus.Rejected:
                case EventStatus.Conflict:
                    break;
            }
        }
        #endregion

        #region ProcessConflict

        /// <summary>
        ///  Processes the conflict.
        /// </summary>
        /// <param name = "QueueItem">The queue item.</param>
        internal void ProcessConflict(ReplicationQueueItem QueueItem)
        {
            ConflictResult ConflictResult = ConflictResult.Unspecified;
            object SettingValue = null;
            // The conflict check runs only when the event was not already marked
            // UnappliedIgnoreConflict and the IgnoreConflicts setting is off. Otherwise the result
            // stays Unspecified and nothing is marked.
            bool ignoreConflict = testSetting(false, typeof(ReplicationPackageEvent), ReplicationPackageEventSettings.IgnoreConflicts.ToString() , out SettingValue);
            if (Status != EventStatus.UnappliedIgnoreConflict && !ignoreConflict)
            {
                ConflictResult = CheckForConflict(QueueItem, ExistingItem);
            }
            switch (ConflictResult)
            {
                // SourceIgnored is recorded as an ignored conflict, SourceError as a conflict, and
                // TargetIgnored as a skip. Each of these writes history and passes the result to
                // the connection's server.
                case ConflictResult.SourceIgnored:
                    this.MarkIgnoreConflict((ReplicatorSiteEntity)DestinationSite, (ReplicatorWebEntity)DestinationWeb, ResourceText.GetString("CONFLICT"), ConflictResult, ResourceText.GetString("CONFLICT"), ParentObject, ExistingItem);
                    break;
                case ConflictResult.SourceError:
                    this.MarkConflict((ReplicatorSiteEntity)DestinationSite, (ReplicatorWebEntity)DestinationWeb, ResourceText.GetString("CONFLICT"), ConflictResult, ResourceText.GetString("CONFLICT"), ParentObject, ExistingItem);
                    break;
                case ConflictResult.TargetIgnored:
                    this.MarkSkipped((ReplicatorSiteEntity)DestinationSite, (ReplicatorWebEntity)DestinationWeb, ResourceText.GetString("CONFLICT"), ConflictResult, ResourceText.GetString("CONFLICT"), ParentObject, ExistingItem);
                    break;
                case ConflictResult.Unspecified:
                    break;
                // All these cases require no further work
                case ConflictResult.None:
                case ConflictResult.SourceWins:
                case ConflictResult.TargetWins:
                    break;
            }
        }
        #endregion

        #region ReplicationEventSettings

        /// <summary>
        ///  Gets the product settings
        /// </summary>
        public Lorvevex.Replicator.Utilities.Settings.ReplicationEvent ReplicationEventSettings
        {
            get
            {
                // Parsed once from the SharePoint event's settings and cached. When parsing fails,
                // the value stays null and the lookup is tried again on the next read.
                if (ReplicationEvent == null)
                {
                    if (SharePointEvent != null && SharePointEvent.EventSettings != null)
                    {
                        try
                        {
                            ReplicationEvent = Lorvevex.Replicator.Utilities.Settings.ReplicationEvent.LoadSettings(this.SharePointEvent.EventSettings);
                        }
                        catch
                        {
                        }
                    }
                }
                return ReplicationEvent;
            }
        }
        #endregion

        #region rebuildParentChain

        /// <summary>
        ///  This function is used the rebuild the parental chain of the tree. Usually this function is used after an
        ///  serialized branch of a tree is deserialized back into a tree. 
        /// </summary>
        /// <param name = "ParentCollection">The parent collection.</param>
        internal override void rebuildParentChain(BaseCollection ParentCollection)
        {
            // This function is used the rebuild the parental chain of the tress, usually After an serialized branch of a tree
            // has been a deserialized back into a tree, the serialization process will have seriously broken the parental chain

            base.rebuildParentChain(ParentCollection);

            ReplicationPackageEventCollection eventCollection = (ReplicationPackageEventCollection)ParentCollection;
            // The package ID is not serialized, so it is restored from the parent collection's
            // package.
            _packageID = eventCollection.ReplicationPackage.PackageID;

        }
        #endregion

        #region remapWFAssociationName
        /// <summary>
        ///  Checks the remapWFAssociationName Setting for the renamed workflows
        /// </summary>
        /// <param name="AssociationName"></param>
        /// <returns></returns>
        internal string remapWFAssociationName(string AssociationName)
        {
            // A null or empty name is returned unchanged. If any setting or XML problem occurs,
            // the original name is kept.
            if (AssociationName != null && AssociationName != string.Empty)
            {
                try
                {
                    object SettingValue = string.Empty;
                    bool enabled = testSetting(false, typeof(ReplicationPackageEvent), Brabefen.Replicator.SharePointEvents.WorkflowAssociationEvent.WorkflowEventSettings.RemapName.ToString(), out SettingValue);
                    if (enabled) // If it's not enabled, we wont load it.
                    {
                        XmlDocument xmlData = new XmlDocument();
                        // No resolver, so external entities and DTDs referenced by the setting XML
                        // are not fetched.
                        xmlData.XmlResolver = null;
                        xmlData.LoadXml(SettingValue.ToString());
                        XmlNodeReader tmpNode = new XmlNodeReader(xmlData.ChildNodes[0]);
                        System.Xml.Serialization.XmlSerializer deSerializer = new System.Xml.Serialization.XmlSerializer(typeof(WFAssociationNameRemap));
                        WFAssociationNameRemap remapList = (WFAssociationNameRemap)deSerializer.Deserialize(tmpNode);
                        if (remapList != null)
                        {
                            foreach (WFAssociation workflow in remapList.WorkFlowAssociations)
                            {
                                // Old names match case-insensitively. The first match in the list
                                // wins.
                                if (string.Compare(workflow.OldName, AssociationName, true) == 0)
                                {
                                    AssociationName = workflow.NewName;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            return AssociationName;
        }
        #endregion

        #endregion

        #region Public Properties
        public string UniqueId
        {
            get
            {
                return _uniqueId;
    }
            set
            {
                _uniqueId = value;
            }
        }

        public string ReplicatorId
        {
            get
            {
                return _replicatorId;
            }
            set
            {
                _replicatorId = value;
            }
        }

        private string _uniqueId = string.Empty;
        
        private string _replicatorId = string.Empty;
        #endregion

        #region Public Enumerations
        public enum ReplicationPackageEventSettings
        {
            IgnoreConflicts,
            MinReplicationDate,
            MaxReplicationDate
        }

        #endregion

        #region Public Structures

        [Serializable]
        public struct SourceMapContainerInfo
        {
            public string ContainerId;
            public string Name;
            public string Url;
        }

        #endregion

        #region IEntity Members

        public Guid EntityId { get; set; }

        public string EntityName { get; set; }

        public string Url { get; set; }

        public string RepositoryId { get; set; }

        public EntityFillLevel FillLevel { get; set; }

        public System.Enum ContentFillLevel { get; set; }

        public string Author { get; set; }

        public string Editor { get; set; }

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }

        public IEntity ParentEntity { get; set; }

        [NonSerialized]
        private IEntity[] _childContainers;
        public IEntity[] ChildContainers
        {
            get
            {
                return _childContainers;
            }
            set
            {
                _childContainers = value;
            }
        }

        public string ParentRepositoryId { get; set; }

        public LogicalContainerType LogicalContainerType { get; private set; }

        public string RootRelativeUrl { get; set; }

        public bool IsContainer { get; private set; }

        public bool IsAnchorPoint { get; set; }

        public int UILocale { get; set; }

        #endregion

        #region XML Serialization
        public virtual XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, Int16 SchemaVersion, bool SaveContents)
        {
            XmlAttribute attrib = null;

            // Wrap this event up into an Event Element
            XmlElement EventElement = XmlDoc.CreateElement("rep", "Event", XmlNamespace);

            attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("ID"));
            attrib.Value = this.EventID.ToString();

            attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("Time"));
            attrib.Value = XmlConvert.ToString(this.EventTime, XmlDateTimeSerializationMode.Unspecified);

            attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("Type"));
            attrib.Value = this.EventType.ToString();

            attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("SubType"));
            attrib.Value = XmlConvert.ToString(this.SubEventType);

            attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("SequenceNumber"));
            attrib.Value = this.SequenceNumber.ToString();

            attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("CascadeEvent"));
            // CascadeEvent is written as false when there is no package or the package is
            // adaptive, so the receiver does not cascade it further.
            if (ReplicationPackage != null && !ReplicationPackage.Adaptive)
            {
                attrib.Value = XmlConvert.ToString(this.CascadeEvent);
            }
            else
            {
                attrib.Value = XmlConvert.ToString(false);
            }

            attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("ErrorDetails"));
            // Error details are cut to at most 1000 characters. Example: a 2500-character trace is
            // stored as its first 1000 characters.
            attrib.Value = this.ErrorDetails.Substring(0, Math.Min(this.ErrorDetails.Length, 1000));

            attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("Description"));
            attrib.Value = this.EventDescription;

            attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("ForceAdd"));
            attrib.Value = XmlConvert.ToString(this.ForceAdd);

            // Origin attributes are written only when this event is not its own origin. LoadXML
            // falls back to this event's ID and time when they are absent.
            if (this.OriginEventID != this.EventID)
            {
                attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("OriginalEventID"));
                attrib.Value = this.OriginEventID.ToString();

                attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("OriginalEventTime"));
                attrib.Value = XmlConvert.ToString(OriginEventCaptureTime, XmlDateTimeSerializationMode.Unspecified);

                attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("OriginConnectionName"));
                attrib.Value = OriginWebApplicationName;
            }

            attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("Status"));
            attrib.Value = ((int)this.Status).ToString();

            attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("StatusDate"));
            attrib.Value = XmlConvert.ToString(this.StatusDate, XmlDateTimeSerializationMode.Unspecified);

            attrib = EventElement.Attributes.Append(XmlDoc.CreateAttribute("StatusMessage"));
            attrib.Value = this.StatusMessage;

            //Wrap the rep file specific info up into its own element
            XmlElement ReplicationElement = XmlDoc.CreateElement("rep", "ReplicationInfo", XmlNamespace);
            EventElement.AppendChild(ReplicationElement);

            //Start processing the different meta data stored in the ReplicationPackageEvent.SourceMapContainerInfo struct
            XmlElement smcElement = XmlDoc.CreateElement("rep", "SourceMapContainer", XmlNamespace);
            ReplicationElement.AppendChild(smcElement);

            attrib = smcElement.Attributes.Append(XmlDoc.CreateAttribute("Name"));
            attrib.Value = SourceInfo.Name;

            attrib = smcElement.Attributes.Append(XmlDoc.CreateAttribute("Url"));
            attrib.Value = SourceInfo.Url;

            attrib = smcElement.Attributes.Append(XmlDoc.CreateAttribute("ContainerId"));
            attrib.Value = SourceInfo.ContainerId;

            

            return EventElement;
        }

        public virtual void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // The origin defaults to this event itself. The optional Original* attributes below
            // override it.
            this.EventID = new Guid(Element.GetAttribute("ID"));
            this.OriginEventID = this.EventID;
            this.EventTime = DateTime.Parse(Element.GetAttribute("Time"));
            this.OriginEventCaptureTime = this.EventTime;
            this.EventType = int.Parse(Element.GetAttribute("Type"));
            this.SubEventType = int.Parse(Element.GetAttribute("SubType"));
            this.SequenceNumber = long.Parse(Element.GetAttribute("SequenceNumber"));
            // Older elements without CascadeEvent load as true.
            if(!string.IsNullOrEmpty(Element.GetAttribute("CascadeEvent")))
            {
                CascadeEvent = bool.Parse(Element.GetAttribute("CascadeEvent"));
            }
            else
            {
                CascadeEvent = true;
            }
            this.ErrorDetails = Element.GetAttribute("ErrorDetails");
            this.EventDescription = Element.GetAttribute("Description");
            // ForceAdd is required. A missing or invalid value makes bool.Parse throw.
            this.ForceAdd = bool.Parse(Element.GetAttribute("ForceAdd"));

            // A malformed origin time or ID is ignored, and the defaults set above are kept.
            if (!string.IsNullOrEmpty(Element.GetAttribute("OriginalEventTime")))
            {
                try
                {
                    this.OriginEventCaptureTime = XmlConvert.ToDateTime(Element.GetAttribute("OriginalEventTime"));
                }
                catch
                {
                }
            }
            if (!string.IsNullOrEmpty(Element.GetAttribute("OriginalEventID")))
            {
                try
                {
                    this.OriginEventID = new Guid(Element.GetAttribute("OriginalEventID"));
                }
                catch
                {
                }
            }
            this.OriginWebApplicationName = Element.GetAttribute("OriginConnectionName");
            // Enum.Parse accepts the numeric text written by SaveToXML.
            this.Status = (EventStatus)Enum.Parse(typeof(EventStatus), Element.GetAttribute("Status"));

            this.StatusDate = DateTime.Parse(Element.GetAttribute("StatusDate"));
            this.StatusMessage = Element.GetAttribute("StatusMessage");

            //Try and get the ReplicatorInfo Element
            XmlElement ReplicationElement = XmlSerializationHelpers.GetElement(Element, "ReplicationInfo", "rep");
            // SourceMapContainer must be present under ReplicationInfo; otherwise reading its
            // attributes fails.
            XmlElement smcElement = XmlSerializationHelpers.GetElement(ReplicationElement, "SourceMapContainer", "rep");

            SourceMapContainerInfo sourceMapContainerInfo = default(SourceMapContainerInfo);
            sourceMapContainerInfo.Name = smcElement.GetAttribute("Name");
            sourceMapContainerInfo.Url = smcElement.GetAttribute("Url");
            sourceMapContainerInfo.ContainerId = smcElement.GetAttribute("ContainerId");

            this.SourceInfo = sourceMapContainerInfo;
        }
        #endregion 
        #region IDispose Implementation

        /// <summary>
        ///  Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name = "Disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool Disposing)
        {
            // The SharePoint event is owned by this object and is disposed with it. Repeated calls
            // do nothing.
            if (!_disposed)
            {
                if (Disposing)
                {
                    if (_sharePointEvent != null)
                    {
                        _sharePointEvent.Dispose();
                        _sharePointEvent = null;
                    }
                    _controller = null;
                    base.Dispose(Disposing);
                }
            }
            this._disposed = true;
        }
        #endregion


        /// <summary>
        /// Does this event contain a managed path (inc,, exc, or other)
        /// </summary>
        /// <returns></returns>
        internal virtual bool ContainsManagedPath()
        {
            return false;
        }
    }
}
