/*
 * Models a replication map family: a named, data-bound record that groups replication maps under
 * one owning container (a site, web, list or folder entity, or the publish server's own entity) on
 * a publish server. Bound fields hold the row values, while properties lazily resolve and cache
 * the publish server, owner entity, root map, replication group, classification, map and sequence
 * key collections, and the recent map list. The saveDBState override checks name, replication
 * group and name uniqueness, and the postUpdate override either removes the family from the
 * replicator databases or writes it into them and may queue a map update event on the root map.
 * UpdateFromRemote and DeleteFromRemote apply another server's changes after adding that server to
 * the root map's ignoreServerForUpdateList, and SaveToXML and LoadXML carry the family and its
 * root map through XML.
 */
using Brabefen.KPI;
using Lorvevex.Common;
using Lorvevex.Replicator.BusinessEntities;
using Brabefen;
using Brabefen.Diagnostics;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Brabefen.Replicator.Entities.ReplicationMaps;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Interfaces.ReplicationMaps;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;


namespace Lorvevex.Replicator.ReplicationMaps
{
    /// <summary>
    /// Fields carrying DataBoundAttribute hold the family's bound values; a string argument such as
    /// ReplicationMapFamilyid, VirtualServerId or ClassificationId appears where it differs from
    /// the field name. Unmarked fields are caches that the properties below fill on demand.
    /// </summary>
    [DataBoundAttribute]
    [DebuggerDisplay("Name = {this.Name}")]
	public class ReplicationMapFamily : DatabaseBaseObject, IEntity, Brabefen.Replicator.Interfaces.IReplicationMapFamily, Brabefen.Replicator.Interfaces.ReplicationMaps.IReplicationMapFamily
    {
        #region Private Members
        /// <summary>
        /// Local identifier of the family, kept apart from _id. The data-layer writes for modified
        /// time and last event row, the replicator database DeleteMapFamily call,
        /// DeleteAllReplicationObjects and the entity repository lookups for the recent map list
        /// are keyed by this value. The root map, CustomizedMapCount, MarkManualReplication and
        /// RepositoryId use _id instead.
        /// </summary>
        [DataBoundAttribute]
        private System.Guid _localFamilyId = System.Guid.Empty;
        /// <summary>
        /// Assigned by the constructors or the internal PublishServer setter; while still null, the
        /// PublishServer getter fills it from the parent ReplicationMapFamiliesCollection.
        /// </summary>
        [NonSerialized]
        private PublishServer _publishServer = null;
        /// <summary>
        /// Family id. A root map created by RootReplicationMap takes this value as its ID, and it
        /// forms the first half of RepositoryId.
        /// </summary>
        [DataBoundAttribute("ReplicationMapFamilyid")]
        private System.Guid _id = System.Guid.Empty;
        [DataBoundAttribute]
        private string _name = string.Empty;
        /// <summary>
        /// Raw package format; the PackageFileFormat getter may overwrite it on read for the system
        /// map, or when the license does not allow the user to choose a format.
        /// </summary>
        [DataBoundAttribute]
        private Brabefen.Replicator.Interfaces.PackageFormat _packageFileFormat;
        /// <summary>
        /// MaxEventCount treats Int16.MinValue here as unset and replaces it with the general
        /// settings default on first read.
        /// </summary>
        [DataBoundAttribute]
        private short _maxEventCount;
        /// <summary>
        /// Created on first use by SequenceKeys with no Direction set; the outbound and inbound
        /// collections below set Direction to 0 and 1. All three copy the family's Id and
        /// LocalFamilyId when they are built.
        /// </summary>
        private SequenceKeyCollection _sequenceKeys;
        private SequenceKeyCollection _outboundSequenceKeys;
        private SequenceKeyCollection _inboundSequenceKeys;
        /// <summary>
        /// Owner container of the family, resolved from AnchorRepositoryId on first read. The
        /// setter also updates the anchor id, the site and web ids and the root map's owner.
        /// </summary>
        [NonSerialized]
        private IEntity _mapFamilyOwner = null;
        /// <summary>
        /// Every map in the family, built on first read of AllReplicationMaps.
        /// </summary>
        private ReplicationMapCollection _allReplicationMaps;
        /// <summary>
        /// Root map of the family. It is set by the creating constructor or by LoadXML; otherwise
        /// RootReplicationMap resolves it and creates it if it is missing.
        /// </summary>
        private ReplicationMap _rootMap = null;
        /// <summary>
        /// Cached answer for IsValid, computed once from whether the owner resolved and not
        /// recomputed afterwards.
        /// </summary>
        private bool? _isValid;
        /// <summary>
        /// Subscriber families may be saved without a replication group, and postUpdate skips its
        /// database and event work for them.
        /// </summary>
        [DataBoundAttribute]
        private MapFamilyType _type;
        [DataBoundAttribute]
        private bool _enabled = false;
        [DataBoundAttribute]
        private bool _hidden = false;
        [DataBoundAttribute]
        private bool _masterFamily = false;
        /// <summary>
        /// When true, RunRules returns true only on the web application where the family was
        /// created.
        /// </summary>
        [DataBoundAttribute]
        private bool _runRulesOnCreationWAOnly = false;
        /// <summary>
        /// Cached group object. The ReplicationGroup getter looks it up by _replicationGroupName,
        /// or by _replicationGroupId when the name is empty.
        /// </summary>
        private Brabefen.Replicator.Interfaces.IReplicationGroup _replicationGroup = null;
        /// <summary>
        /// The ReplicationGroup setter keeps this in step with the group. When the group is cleared
        /// it writes the INVALID id and name constants.
        /// </summary>
        [DataBoundAttribute]
        private System.Guid _replicationGroupId;
        [DataBoundAttribute]
        private string _replicationGroupName;
        /// <summary>
        /// Bound as VirtualServerId. The PublishServer setter copies the new server's ID here, and
        /// ResetAllReplicationMaps and MarkManualReplication pass it to the data layer.
        /// </summary>
        [DataBoundAttribute("VirtualServerId")]
        private System.Guid _webApplicationId = System.Guid.Empty;
        /// <summary>
        /// RunRules compares this with the current server's ID.
        /// </summary>
        [DataBoundAttribute("CreationVirtualServerId")]
        private System.Guid _creationWebApplicationId = System.Guid.Empty;
        [DataBoundAttribute]
        private DateTime _lastProcessTime = DateTime.MinValue;
        /// <summary>
        /// Schedule kind and its numeric value; FriendlySchedule reads the value as a count of
        /// seconds. The initial value of _replicationSchedule is the Manual enum member cast to
        /// int.
        /// </summary>
        [DataBoundAttribute]
        private ReplicationScheduleType _scheduleType = ReplicationScheduleType.Manual;
        [DataBoundAttribute]
        private int _replicationSchedule = (int)ReplicationScheduleType.Manual;
        /// <summary>
        /// MarkManualReplication sets this in memory at the same time as the database flag.
        /// </summary>
        [DataBoundAttribute]
        private bool _manualReplicationPending = false;
        [DataBoundAttribute]
        private DateTime _manualReplicationPendingDateSet = DateTime.MinValue;
        /// <summary>
        /// Int32.MinValue means the count has not been fetched yet. CustomizedMapCount reads it
        /// once from the database and then returns the cached number.
        /// </summary>
        [DataBoundAttribute]
        private int _customizedMapCount = Int32.MinValue;
        [DataBoundAttribute]
        private PermissionLevels _viewPermissions;
        [DataBoundAttribute]
        private PermissionLevels _editPermissions;
        [DataBoundAttribute]
        private string _author;
        [DataBoundAttribute]
        private string _editor;
        [DataBoundAttribute]
        private DateTime _created = DateTime.MinValue;
        [DataBoundAttribute]
        private DateTime _modified = DateTime.MinValue;
        [DataBoundAttribute]
        private DateTime _lastEventRowAdded = DateTime.MinValue;
        /// <summary>
        /// Not bound. SystemUpdate sets it only for the duration of one Update, and postUpdate
        /// reads it to set the server's CreateReplicatorDBMode.
        /// </summary>
        private bool _skipRepDBCreation = false;
        /// <summary>
        /// Bound as ClassificationId. It holds the classification's Guid identity, which the
        /// Classification setter writes and the getter uses when no integer id is known.
        /// </summary>
        [DataBoundAttribute("ClassificationId")]
        private System.Guid _classificationInteranlId;
        /// <summary>
        /// Integer classification id, where Int32.MinValue means unknown. LoadXML sets it from the
        /// ClassificationId attribute, and classificationId falls back to Classification.Id.
        /// </summary>
        private int _classificationId = Int32.MinValue;
        /// <summary>
        /// Cached classification object; it falls back to the server's default classification when
        /// no lookup succeeds.
        /// </summary>
        private Classification _classification = null;
        [NonSerialized]
        private string _entityName = null;
        /// <summary>
        /// Recomputed on every read of Scope; the field only holds the last result.
        /// </summary>
        [NonSerialized]
        private LogicalContainerType _scope;
        [NonSerialized]
        private IEntity[] _childContainers = null;
        // Guids of the various containers that this family owns
        [DataBoundAttribute]
        private System.Guid _siteId = System.Guid.Empty;
        /// <summary>
        /// _siteId and _webId are written by the MapFamilyOwner setter from the owner's place in
        /// the site and web hierarchy. buildAnchorRepositoryId uses them to form a default anchor
        /// id.
        /// </summary>
        [DataBoundAttribute]
        private System.Guid _webId = System.Guid.Empty;
        // Repository ID of the list or folder that anchors this map family
        [DataBoundAttribute]
        private string _anchorRepositoryId;
        /// <summary>
        /// When true, Status reports paused whatever the value of Enabled.
        /// </summary>
        [DataBoundAttribute]
        private bool _isPaused = false;
        /// <summary>
        /// Recent map list for this family. RecentMapCollection loads it from the entity
        /// repository, or creates a new one for this family.
        /// </summary>
        private ReplicationMapRecentCollection _recentMapCollection;
        #endregion

        #region Constructors
        
        /// <summary>
        /// Leaves every field at its default, with no publish server or root map; these are then
        /// resolved lazily or filled in by LoadXML.
        /// </summary>
        internal ReplicationMapFamily()
            : base()
        {
        }

        /// <summary>
        /// Updates the current map family in the DB
        /// </summary>
        /// <param name="DomainUser">Accepts editor value in DOMAIN\\USER format</param>
        /// <param name="ModifiedDateUpdated">Whether modified date of MapFamily is updated or not</param>
        public void Update(string DomainUser = null, bool ModifiedDateUpdated = false)
        {
            // Saves the family through the base Update. A non-empty DomainUser replaces Editor,
            // while null or empty keeps the current editor.
            if (!String.IsNullOrEmpty(DomainUser))
            {    
                Editor = DomainUser;
            }

            // ModifiedDateUpdated set to true keeps the current Modified value. SystemUpdate
            // passes !AddMapEvents here, so a system update that adds no map events does not
            // restamp Modified.
            if (!ModifiedDateUpdated)
            {
                Modified = DateTime.UtcNow;
            }

            base.Update();
        }

        /// <summary>
        /// Updated the modified date of MapFamily to current time stamp
        /// </summary>
        public void UpdateModifiedDate()
        {
            // Writes only the modified time through the family data layer, keyed by LocalFamilyId,
            // instead of saving the whole family. The in-memory value is set first so that the
            // object and the stored value agree.
            Modified = DateTime.UtcNow;
            var dal = new Lorvevex.Replicator.Data.ReplicationMapFamiliesDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            // The using block disposes the data layer straight after the single update call.
            using (dal)
            {
                dal.UpdateReplicationMapFamilyModifiedTime(LocalFamilyId, Modified);
            }
        }

        /// <summary>
        /// Updates the LastEventRowAdded of MapFamily to current date
        /// </summary>
        public void UpdateLastEventRowAdded()
        {
            // Follows the same pattern as UpdateModifiedDate for LastEventRowAdded: stamp the UTC
            // time in memory, then write it through UpdateReplicationMapFamilyLastEventRowAdded
            // keyed by LocalFamilyId.
            LastEventRowAdded = DateTime.UtcNow;
            var dal = new Lorvevex.Replicator.Data.ReplicationMapFamiliesDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            using (dal)
            {
                dal.UpdateReplicationMapFamilyLastEventRowAdded(LocalFamilyId, LastEventRowAdded);
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="PublishServer"></param>
        /// <param name="ParentCollection"></param>
        /// <param name="Row"></param>
        /// <param name="bNewDSRow"></param>
        public ReplicationMapFamily(PublishServer PublishServer, BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
            // Builds a family over a data row of its parent collection. Only the publish server is
            // stored here; the bound values come through the base constructor.
            _publishServer = PublishServer;
        }

        /// <summary>
        /// Constractor to be used for creating a new ReplicationMapFamily
        /// </summary>
        /// <param name="PublishServer">Publish server instance </param>
        /// <param name="Map">Root replication map</param>
        internal ReplicationMapFamily(PublishServer PublishServer, ReplicationMap Map)
        {
            // Used when creating a new family. Because _rootMap is set here, RootReplicationMap
            // returns this map without fetching or creating one.
            _publishServer = PublishServer;
            _rootMap = Map;
        }

        /// <summary>
        /// Serializes the family as a one-row typed dataset holding a copy of its row, together
        /// with the root map, the replication group and the classification id. Reading
        /// RootReplicationMap and Classification here can start their lazy lookups, which may
        /// create a root map or fall back to the default classification.
        /// </summary>
        [System.Security.SecurityCritical]
		public void GetObjectData(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext context)
		{
			ReplicationMapFamiliesDS tempDS = new ReplicationMapFamiliesDS();
			// ImportRow copies the row's values into the new table, so the stored dataset does not
			// depend on the original table.
			tempDS.ReplicationMapFamilies.ImportRow(this.row);

			si.AddValue("tempDS", tempDS);
			si.AddValue("_rootMap", RootReplicationMap);
			si.AddValue("_replicationGroup", ReplicationGroup);
			si.AddValue("_classificationId", Classification.Id);
		}
		#endregion
		
		#region Properties
        /// <summary>
		/// PublishServer object.
		/// </summary>
		public PublishServer PublishServer
		{
			get	
			{
                // Lazy lookup from the owning collection. If the parent collection is not a
                // ReplicationMapFamiliesCollection, the as-cast yields null and the dereference
                // throws. The empty catch swallows that, so the getter returns null and tries
                // again on the next read.
                if (_publishServer == null)
                {
                    try
                    {
                        _publishServer = (parentCollection as ReplicationMapFamiliesCollection).PublishServer;
                    }
                    catch
                    {
                    }
                }

				return _publishServer;
			}    

            // Only a different server is stored, and WebApplicationId then follows its ID.
            // Assigning the same instance changes nothing.
            internal set
            {
                if (_publishServer != value)
                {
                    _publishServer = value;
                    WebApplicationId = _publishServer.ID;
                }
            }
		}

		/// <summary>
		/// Gets/sets the format of the package file for this map family.  The publish server with
		/// the inbound copy of the family can read packages of any type; the property is provided
		/// so that the server with the outbound copy knows what type of packages to create.  This
		/// property is not used in the replication process, but there are wrapper properties for
		/// it in the MapFamilyOptions editor dialogs that allow packages of this family to be read
		/// and written in the proper format.
		/// </summary>
		public Brabefen.Replicator.Interfaces.PackageFormat PackageFileFormat
		{
			get	
            {
                // The system map family always follows the server's current default format,
                // overwriting the stored value on each read while a server is available.
                if ((Id == SystemMap.SYSTEMMAPID) && (PublishServer != null))
                {
                    _packageFileFormat = PublishServer.DefaultPackageFormat;
                }

                // Without the AllowSelectionOfPackageFormat license feature, a User format is
                // downgraded to Compressed, and the downgrade is written back to the field.
                bool userPackageFormat = Replicator.License.IsEnabledFeature(LicenseFeatureType.AllowSelectionOfPackageFormat);
                if ((_packageFileFormat == Brabefen.Replicator.Interfaces.PackageFormat.User) && (userPackageFormat == false))
                {
                    _packageFileFormat = Brabefen.Replicator.Interfaces.PackageFormat.Compressed;
                }

                return _packageFileFormat;
			}
			set	
			{
                // Values outside the enum are stored as User. For example, an undefined integer
                // cast to the enum is stored as User here, then reads back as Compressed when the
                // license lacks format selection.
                if (Enum.IsDefined(typeof(Brabefen.Replicator.Interfaces.PackageFormat), value) == false)
                {
                    value = Brabefen.Replicator.Interfaces.PackageFormat.User;
                }

                if (_packageFileFormat != value)
                {
                    _packageFileFormat = value;
                }
			}
		}

		/// <summary>
		/// Gets or sets the maximum number of events that can be included in a replication package
		/// file (the actual number may be smaller).  This limit is imposed to prevent replication
		/// packages from using up all available memory.  This property and the MaxFileSize property
		/// work together to protect against this condition.
		/// </summary>
		/// <value>An Int16 containing the maximum number of events allowed in a replication package.</value>
		public Int16 MaxEventCount
		{
			// Int16.MinValue counts as unset: the first read replaces it with MaxPackageEventCount
			// from the general settings and caches that. Any other value, including 0, is returned
			// as stored.
			get	
			{
                if (_maxEventCount == Int16.MinValue)
                {
                    _maxEventCount = Replicator.Settings.GeneralSettings.MaxPackageEventCount;
                }
				return _maxEventCount;
			}
			set	
			{
				_maxEventCount = value;
			}
		}

        /// <summary>
        /// Paused takes precedence, so a paused family reports PAUSED whether it is enabled or not.
        /// Otherwise the text follows Enabled.
        /// </summary>
        public string Status
        {
            get
            {
                if (!IsPaused)
                {
                    if (!Enabled) return ResourceText.GetString("DISABLED");
                    return ResourceText.GetString("ENABLED");
                }
                return ResourceText.GetString("PAUSED");
            }
        }
        #endregion

        #region Public Methods
        #region Overrides
        /// <summary>
        /// Validation that runs after the base state save. Each failed check throws
        /// ReplicatorException with a resource message and stops the checks that follow.
        /// </summary>
        internal override void saveDBState()
        {

            base.saveDBState();

            // Check to see if the user specified an invalid name
            if (string.IsNullOrEmpty(_name))
			{
				throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("CFGMAP_MAP_FAMILY_NAME_NOT_SPECIFIED"));
			}

			// Make sure the replication group isn't null or that the map type
            // can actually be used on the current type of connection
            Brabefen.Replicator.Interfaces.IReplicationGroup replicationGroup = null;
            // A group that cannot be found is treated the same as no group.
            try
            {
                replicationGroup = ReplicationGroup;
            }
            catch (KeyNotFoundException)
            { }

            // Only Subscriber families may be saved without a replication group.
            if ((replicationGroup == null) && (Type != MapFamilyType.Subscriber))
            {
                throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("CFGMAP_MAP_FAMILY_REPGRP_NOTNULL"));
            }

            // Reading RootReplicationMap here can fetch or create the root map. When a group
            // exists, its SupportedMapTypes must contain the root map's type. A Subscriber family
            // with no group skips this check.
            ReplicationGroup repGroup = (ReplicationGroup)replicationGroup;
            ReplicationMap.ReplicationMapType rootMapType = ((ReplicationMap)RootReplicationMap).Type;
			if (repGroup != null && repGroup.SupportedMapTypes.Contains(rootMapType) == false)
			{
				throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("CFGMAP_MAP_FAMILY_REPGRP_NOT_SUPPORT_THIS_MAP_TYPE"));
			}

			// Check to make sure it's not a duplicate file name
			foreach (ReplicationMapFamily result in PublishServer.AllReplicationMapFamilies)
			{
				if (result != this)
				{
					if (result.Name.ToUpper() == _name.ToUpper() && result.Id != _id)
					{
                        throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("CFGMAP_MAP_FAMILY_NAME_ALREADY_EXISTS"));
					}
				}
			}
		}

        /// <summary>
        /// Before the base deletion, this queues a map delete event on the root map with the
        /// server's default classification. That happens only when the server can be looked up
        /// again by ID and is enabled. Failures in the lookup or in queuing the event are
        /// swallowed, so the deletion itself still goes ahead.
        /// </summary>
        internal override void deleteInternal()
        {
            PublishServer ps = null;
            try
            {
                ps = Replicator.PublishServers.GetPublishServerByID(PublishServer.ID);
            }
            catch
            {
            }
            if ((ps != null) && ps.Enabled)
            {
                try
                {
                    ((ReplicationMap)RootReplicationMap).addMapDeleteEvent(false, string.Empty, null, PublishServer.Classifications.DefaultClassification);
                }
                catch
                {
                }
            }
            base.deleteInternal();
        }

        /// <summary>
        /// Gets the collection of SequenceKeys for this family (held on this server)
        /// </summary>
        public SequenceKeyCollection SequenceKeys
        {
            // Sequence keys for the whole family, with no Direction set. Id and LocalFamilyId are
            // copied at creation, so later changes to either are not reflected in a collection
            // already built.
            get
            {
                if (_sequenceKeys == null)
                {
                    // This collection matches the Tracking table records output on this publish server
                    _sequenceKeys = new SequenceKeyCollection(Replicator, PublishServer, PublishServer.ReplicatorConfigDatabase, this);
                    _sequenceKeys.MapFamilyId = Id;
                    _sequenceKeys.LocalFamilyId = LocalFamilyId;
                }

                return _sequenceKeys;
            }
        }

        /// <summary>
        /// This class uses Direction 0 for outbound keys and 1 for inbound ones. Each collection is
        /// built once, on first read.
        /// </summary>
        public SequenceKeyCollection OutboundSequenceKeys
        {
            get
            {
                if (_outboundSequenceKeys == null)
                {
                    _outboundSequenceKeys = new SequenceKeyCollection(Replicator, PublishServer, PublishServer.ReplicatorConfigDatabase, this);
                    _outboundSequenceKeys.Direction = 0;
                    _outboundSequenceKeys.MapFamilyId = Id;
                    _outboundSequenceKeys.LocalFamilyId = LocalFamilyId;
                }
                return _outboundSequenceKeys;
            }
        }

        /// <summary>
        /// Same construction as OutboundSequenceKeys, with Direction 1.
        /// </summary>
        public SequenceKeyCollection InboundSequenceKeys
        {
            get
            {
                if (_inboundSequenceKeys == null)
                {
                    _inboundSequenceKeys = new SequenceKeyCollection(Replicator, PublishServer, PublishServer.ReplicatorConfigDatabase, this);
                    _inboundSequenceKeys.Direction = 1;
                    _inboundSequenceKeys.MapFamilyId = Id;
                    _inboundSequenceKeys.LocalFamilyId = LocalFamilyId;
                }
                return _inboundSequenceKeys;
            }
        }

        /// <summary>
        /// Runs after the base post-update. A family marked for deletion is removed from every
        /// replicator database by LocalFamilyId. Otherwise a non-subscriber family saves its root
        /// map, writes itself and the classifications into the relevant replicator databases, and
        /// may queue a map update event.
        /// </summary>
        internal override void postUpdate(bool UpdateChildren)
        {
            base.postUpdate(UpdateChildren);

            if (IsDeletePending)
            {
                // Family deleted.  Remove the family from all replicator databases.
                if (parentCollection._ParentObject is Lorvevex.Replicator.PublishServer)
                {
                    // Removal runs only when the parent collection belongs to a publish server;
                    // with any other parent object nothing is removed here.
                    foreach (var item in PublishServer.ReplicatorSharePointDatabases)
                    {
                        Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase repDB = item.Value;
                        repDB.DeleteMapFamily(LocalFamilyId);
                    }
                }
            }
            else
            {
                // Writing the family out requires an owning object on the parent collection, and
                // Subscriber families skip this work entirely.
                if (parentCollection._ParentObject != null)
                {
                    if (Type != MapFamilyType.Subscriber)
                    {
                        // The root map's dirty state is captured before SystemUpdate(false) saves
                        // the map without map events. The event decision at the end therefore uses
                        // the state from before that save.
                        bool RootMapWasDirty = ((ReplicationMap)RootReplicationMap).IsDirty;
                        ((ReplicationMap)RootReplicationMap).SystemUpdate(false);

                        // Owners that are repository entities are written to every SharePoint
                        // replicator database. CreateReplicatorDBMode is set to the opposite of
                        // SkipRepDBCreation for these calls, then set back to its earlier value.
                        if (MapFamilyOwner is IRepositoryEntity)
                        {
                            bool createRepositoryDB = PublishServer.CreateReplicatorDBMode;
                            PublishServer.CreateReplicatorDBMode = !SkipRepDBCreation;
                            foreach (var item in PublishServer.ReplicatorSharePointDatabases)
                            {
                                Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase repDB = item.Value;
                                repDB.UpdateReplicationMapFamily(this, MapFamilyOwner);
                                repDB.CopyClassifications(PublishServer.Classifications);
                            }
                            PublishServer.CreateReplicatorDBMode = createRepositoryDB;
                        }
                        else if (PublishServer is SPPublishServer)
                        {
                            SPPublishServer psp = (SPPublishServer)PublishServer;

                            Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase container_repDB = null;
                            if (MapFamilyOwner is ReplicatorSiteEntity)
                            {
                                Lorvevex.Replicator.Site site = psp.Sites[MapFamilyOwner.EntityId];
                                container_repDB = site.ReplicatorDatabase;
                            }
                            else if (MapFamilyOwner is IWebEntity)
                            {
                                ReplicatorWebEntity web = (ReplicatorWebEntity)MapFamilyOwner;
                                Lorvevex.Replicator.Site site = psp.Sites[web.ParentSite.EntityId];
                                container_repDB = site.ReplicatorDatabase;
                            }
                            else if (MapFamilyOwner is ReplicatorListEntity)
                            {
                                ReplicatorListEntity list = (ReplicatorListEntity)MapFamilyOwner;
                                Lorvevex.Replicator.Site site = psp.Sites[list.ParentWeb.ParentSite.EntityId];
                                container_repDB = site.ReplicatorDatabase;
                            }
                            else if (MapFamilyOwner is ReplicatorFolderEntity)
                            {
                                ReplicatorFolderEntity folder = (ReplicatorFolderEntity)MapFamilyOwner;
                                Lorvevex.Replicator.Site site = psp.Sites[folder.ParentList.ParentWeb.ParentSite.EntityId];
                                container_repDB = site.ReplicatorDatabase;
                            }
                            else
                            {
                                throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_DETERMINE_REPCONTENT_DATABASE"));
                            }
                            // The family is installed into that content database before it is
                            // written there. It is then also written, with the classifications, to
                            // each non-content replicator database.
                            psp.installToContentDatabase(true, true, false, (Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabaseContent)container_repDB);
                            container_repDB.UpdateReplicationMapFamily(this, MapFamilyOwner);
                            container_repDB.CopyClassifications(PublishServer.Classifications);
                            foreach (var item in psp.ReplicatorNonContentDatabases)
                            {
                                Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase repDB = item.Value;
                                repDB.UpdateReplicationMapFamily(this, MapFamilyOwner);
                                repDB.CopyClassifications(PublishServer.Classifications);
                            }
                        }

                        // An update event is considered only when the family itself is dirty or
                        // the root map was clean before its save. A new family also needs an
                        // enabled root map while an existing one does not, and in both cases the
                        // publish server must be enabled. For example, a new family whose root map
                        // is disabled gets no event.
                        if ((IsDirty == true) || (RootMapWasDirty == false))
                        {
                            if ((IsNewRow && RootReplicationMap.Enabled) || (!IsNewRow))
                            {
                                if (PublishServer.Enabled)
                                {
                                    ((ReplicationMap)RootReplicationMap).addMapUpdateEvent(false, string.Empty, null, PublishServer.Classifications.DefaultClassification);
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Updates the map family and, optionally, adds an event to the database.
        /// Namely used by integration points with other Lorvevex assemblies.
        /// </summary>
        /// <param name="AddMapEvents">If TRUE, then the maps will be updated when update is called.</param>
        public void SystemUpdate(bool AddMapEvents)
        {
            // Public entry point; it never skips creation of the replicator databases.
            SystemUpdate(AddMapEvents, false);
        }

        /// <summary>
        /// Temporarily replaces the root map's AllowMapEvents and this family's SkipRepDBCreation,
        /// runs Update, then restores both saved values. Because Update receives !AddMapEvents,
        /// Modified is restamped only when map events are allowed.
        /// </summary>
        internal void SystemUpdate(bool AddMapEvents, bool SkipRepDBCreation)
        {
            var allowMapEventsState = ((ReplicationMap)RootReplicationMap).AllowMapEvents;
            ((ReplicationMap)RootReplicationMap).AllowMapEvents = AddMapEvents;
            var skipRepDBCreationState = this.SkipRepDBCreation;
            this.SkipRepDBCreation = SkipRepDBCreation;
            Update(null, !AddMapEvents);
            this.SkipRepDBCreation = skipRepDBCreationState;
            ((ReplicationMap)RootReplicationMap).AllowMapEvents = allowMapEventsState;
        }

        /// <summary>
        /// Moves a map family and all of its replication maps to a new location. 
        /// </summary>
        /// <param name="NewMapOwner">The new map owner</param>
        public void Move(IEntity NewMapOwner)
        {
            ((ReplicationMap)RootReplicationMap).MapOwner = NewMapOwner;
            // The MapFamilyOwner setter sets the root map's owner again and refreshes the anchor
            // id and the site and web ids. If NewMapOwner is already the owner, only the root
            // map's owner is assigned.
            MapFamilyOwner = NewMapOwner;
        }

        /// <summary>
        /// Update the replication map family using a replication map family that came
        /// from another server.
        /// </summary>
        /// <param name="RemoteFamily">Replication map family from remote ReplicationMapFamiliesCollection</param>
        /// <param name="Server">Remote server the ReplicatonMapFamily came from</param>
        internal void UpdateFromRemote(ReplicationMapFamily RemoteFamily, Server Server)
        {
            ((ReplicationMap)RootReplicationMap).ignoreServerForUpdateList.Add(Server.ServerID);

            // Reading PublishServer forces its lazy lookup. The getter stores the result in the
            // same field the setter compares against, so the setter sees no change and leaves
            // WebApplicationId as it was.
            PublishServer = PublishServer;

            //Update the Name, Enabled, Hidden and RunRules of the ReplicationMapFamily
            Name = RemoteFamily.Name;
            // Name, assigned just above, goes through its setter, so a blank remote name throws
            // and stops the copy. These flags are copied as plain values.
            Enabled = RemoteFamily.Enabled;
            Hidden = RemoteFamily.Hidden;
            RunRulesOnCreationWAOnly = RemoteFamily.RunRulesOnCreationWAOnly;

            //Perform a search for a replication group by name
            ReplicationGroup familyConnection = null;
            // The local group is matched by name: the remote group's Name when the remote family
            // has a group object, otherwise its stored ReplicationGroupName. An unknown name
            // leaves familyConnection null.
            try
            {
                if (RemoteFamily.ReplicationGroup == null)
                {
                    //Future proofing.  This part of the code needs to be refactored when
                    //ReplicationGroupId is deprecated.  
                    familyConnection = PublishServer.ReplicationGroups[RemoteFamily.ReplicationGroupName];
                }
                else
                {
                    familyConnection = PublishServer.ReplicationGroups[RemoteFamily.ReplicationGroup.Name];
                }
            }
            catch (KeyNotFoundException) {}

            // With no local match, a new group is added. It copies the remote group's settings and
            // mode when the remote family has a group object, and only the name otherwise.
            if (familyConnection == null)
            {
                //If the search doesnt match anything, then we create a new connection using
                //the ReplicationGroup variables - else use the ReplicationGroupName.

                if (RemoteFamily.ReplicationGroup != null)
                {
                    familyConnection = PublishServer.ReplicationGroups.Add();
                    familyConnection.Name = RemoteFamily.ReplicationGroup.Name;
                    familyConnection.AllowCustomBinding = RemoteFamily.ReplicationGroup.AllowCustomBinding;
                    familyConnection.AutoAddNewConnections = RemoteFamily.ReplicationGroup.AutoAddNewConnections;
                    familyConnection.AutoEnableTwoWay = RemoteFamily.ReplicationGroup.AutoEnableTwoWay;
                    familyConnection.Mode = ((ReplicationGroup) RemoteFamily.ReplicationGroup).Mode;
                }
                else
                {
                    familyConnection = PublishServer.ReplicationGroups.Add();
                    familyConnection.Name = RemoteFamily.ReplicationGroupName;
                }

                // The remote server becomes a member only when the group auto-enables two-way
                // replication. Any failure while adding the member or saving the group is
                // swallowed, and the family still points at the new group object.
                try
                {
                    if (familyConnection.AutoEnableTwoWay)
                    {
                        familyConnection.Members.Add(Server.ServerID);
                    }

                    familyConnection.Update();
                }
                catch
                {
                }
            }
            // The setter is skipped when the same instance is already assigned, because a change
            // of group id also reselects all servers on the root map.
            if (!ReferenceEquals(ReplicationGroup, familyConnection))
            {
                ReplicationGroup = familyConnection;
            }

            //Update the schedule information
            ScheduleType = RemoteFamily.ScheduleType;
            // The ScheduleType setter checks the license and may overwrite ReplicationSchedule for
            // Manual or Immediate, so the remote schedule value is assigned after it.
            ReplicationSchedule = RemoteFamily.ReplicationSchedule;

            //Update the view and edit permissions
            ViewPermissions = RemoteFamily.ViewPermissions;
            EditPermissions = RemoteFamily.EditPermissions;

            //Update the Author, Editor, and Created audit fields
            Author = RemoteFamily.Author;
            // The audit fields, Modified included, are copied from the remote family as they are
            // and are not restamped locally.
            Editor = RemoteFamily.Editor;
            Created = RemoteFamily.Created;
            Modified = RemoteFamily.Modified;

            //Update the classification and package format
            Classification = RemoteFamily.Classification;
            // The Classification setter throws on null and stores only the classification's
            // InternalId.
            PackageFileFormat = RemoteFamily.PackageFileFormat;

            //Update the event count
            MaxEventCount = RemoteFamily.MaxEventCount;

            //Update the package file format
            PackageFileFormat = RemoteFamily.PackageFileFormat;
        }

        /// <summary>
        /// Deletes the family locally at the request of another server, after adding that server to
        /// the root map's ignore list. RootReplicationMap creates a root map whenever the owner
        /// resolves, so the exception is reached when the root map can be neither found nor
        /// created, for example when the owner cannot be resolved.
        /// </summary>
        internal void DeleteFromRemote(Server Server)
        {
            if (RootReplicationMap != null)
            {
                ((ReplicationMap)RootReplicationMap).ignoreServerForUpdateList.Add(Server.ServerID);
                Delete();
            }
            else
            {
                throw new ReplicatorException(ResourceText.GetString("ERR_MAP_FAMILY_DOES_NOT_EXIST"));
            }
        }
        #endregion

        /// <summary>
        /// Gets a ReplicationMap for a specified IEntity
        /// </summary>
        public Brabefen.Events.Interfaces.IReplicationMap GetMapForEntity(IEntity Entity, bool ThrowExceptionIfMissing)
        {
            // Delegates to the family's map collection, passing ThrowExceptionIfMissing through
            // unchanged.
            return AllReplicationMaps.GetMapForEntity(Entity, ThrowExceptionIfMissing);
        }

        /// <summary>
        /// Adds a replication map to the collection
        /// </summary>
        public Brabefen.Events.Interfaces.IReplicationMap AddMap(Brabefen.Replicator.Interfaces.IReplicationMapFamily MapFamily, IEntity MapOwner, Brabefen.Events.Interfaces.IReplicationMap InheritanceMap)
        {
            // The arguments are cast to the concrete ReplicationMapFamily and ReplicationMap
            // types, so other implementations of the interfaces throw InvalidCastException. A null
            // InheritanceMap casts to null.
            return AllReplicationMaps.Add((ReplicationMapFamily)MapFamily, MapOwner, (ReplicationMap)InheritanceMap);
        }

        /// <summary>
        /// The owner is fetched through the server connection by AnchorRepositoryId, or taken as
        /// the server's own entity when that id is empty. AnchorRepositoryId falls back to the site
        /// and web ids, so the server entity is used only when those are empty too. Any failure
        /// leaves the field null, and a null result is not cached, so each read tries again.
        /// </summary>
        public virtual IEntity MapFamilyOwner
        {
            get
            {
                if (_mapFamilyOwner == null)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(AnchorRepositoryId) == false)
                        {
                            _mapFamilyOwner = PublishServer.Connection.FetchEntityByRepositoryId(AnchorRepositoryId, false);
                        }
                        else
                        {
                            try
                            {
                                _mapFamilyOwner = PublishServer.Entity;
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                        // Leave Me Null
                    }
                }
                return _mapFamilyOwner;
            }
            // Only a different owner is applied, and its RepositoryId becomes the anchor id. A web
            // is checked before a site, a list or folder is walked up to its web, and any other
            // type clears both ids. For example, a list owner stores its ParentWeb's id and that
            // web's ParentSite id.
            internal set
            {
                if (_mapFamilyOwner != value)
                {
                    _mapFamilyOwner = value;
                    _anchorRepositoryId = value.RepositoryId;
                    ((ReplicationMap)RootReplicationMap).MapOwner = value;
                    if (value is IWebEntity)
                    {
                        _webId = value.EntityId;
                        _siteId = ((ReplicatorWebEntity)value).ParentSite.EntityId;
                    }
                    else if (value is ReplicatorSiteEntity)
                    {
                        _webId = Guid.Empty;
                        _siteId = ((ReplicatorSiteEntity)value).EntityId;
                    }
                    else if (value is ReplicatorListEntity)
                    {
                        ReplicatorWebEntity we = ((ReplicatorListEntity)value).ParentWeb;
                        _webId = we.EntityId;
                        _siteId = we.ParentSite.EntityId;
                    }
                    else if (value is ReplicatorFolderEntity)
                    {
                        ReplicatorWebEntity we = ((ReplicatorFolderEntity)value).ParentList.ParentWeb;
                        _webId = we.EntityId;
                        _siteId = we.ParentSite.EntityId;
                    }
                    else
                    {
                        _webId = Guid.Empty;
                        _siteId = Guid.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Gets all of the ReplicationMaps contained in the ReplicationMapFamily
        /// </summary>
		public ReplicationMapCollection AllReplicationMaps
		{
			// Created on first read with map type Invalid and the config database. An
			// ApplicationException during creation is rethrown as ReplicatorException with the
			// same message and the original's inner exception, which is null when the original had
			// none.
			get
			{
			    try
			    {
			        if (_allReplicationMaps == null)
			        {
			            _allReplicationMaps = new ReplicationMapCollection(Replicator, PublishServer, Replicator.ReplicatorConnection.ReplicatorConfigDatabase, this,
			                ReplicationMap.ReplicationMapType.Invalid);
			        }
			        return _allReplicationMaps;
			    }
			    catch (ApplicationException e)
			    {
			        Exception ex = null;
				    if (e.InnerException != null) ex = e.InnerException;
				    throw new Brabefen.Replicator.ReplicatorException(e.Message, ex);
			    }
			}
		}

        /// <summary>
        /// Deletes every stored replication object of the family in this web application. The
        /// customized maps are collected before the rows are deleted, then a delete event is queued
        /// for each collected map, and finally the reset is reported to telemetry.
        /// </summary>
        public void ResetAllReplicationMaps()
        {
            List<ReplicationMap> customizedMaps = new List<ReplicationMap>();
            foreach (ReplicationMap rm in AllReplicationMaps)
            {
                if (rm.HasMapBeenCustomized)
                {
                    customizedMaps.Add(rm);
                }
            }
            var dataAccessLayer = new Lorvevex.Replicator.Data.ReplicationObjectsDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            using(dataAccessLayer)
            {
                dataAccessLayer.DeleteAllReplicationObjects(_localFamilyId,WebApplicationId);
            }

            // These maps are added as delete events, the same as when custom maps
            // are deleted while replication is enabled.
            foreach (ReplicationMap rm in customizedMaps)
            {
                rm.addMapDeleteEvent(false, string.Empty, null, PublishServer.Classifications.DefaultClassification);
            }

            ReplicatorTelemetry.ResetCustomizedMaps();
        }

        /// <summary>
        /// Resolution runs in up to three steps. First, fetch the map by the owner's RepositoryId
        /// and the family Id. Second, for a saved family, refresh the server's map collection and
        /// fetch again. Third, if there is still no map, add a new disabled map without full
        /// replication under the owner, with its ID set to the family Id. When the owner cannot be
        /// resolved, the result stays null and is tried again on the next read.
        /// </summary>
        public Brabefen.Events.Interfaces.ReplicationMaps.IReplicationMap RootReplicationMap
        {
            get
            {
                if (_rootMap == null)
                {
                    try
                    {
						if(PublishServer != null && MapFamilyOwner != null)
						{
							_rootMap = (ReplicationMap)PublishServer.Connection.FetchMapByRepositoryId(MapFamilyOwner.RepositoryId, Id, true);
						}
                    }
					catch (KeyNotFoundException)
                    {
                        // Dont Care.  Will Be Handled in the following if (_rootmap == null) statement.
                    }

                    // If the collection hasn't gotten to this point then we need to hold back and refresh the collection before adding a new family,
                    // so that no duplicates can be created.
                    if ((_rootMap == null) && (IsNewRow == false) && (PublishServer != null) && (MapFamilyOwner != null))
                    {
                        PublishServer.AllReplicationMaps.Refresh(true);
                        try
                        {
                            _rootMap = (ReplicationMap)PublishServer.Connection.FetchMapByRepositoryId(MapFamilyOwner.RepositoryId, Id, true);
                        }
                        catch (KeyNotFoundException)
                        {
                            // Dont Care.  Will Be Handled in the following if (_rootmap == null) statement.
                        }
                    }

                    // A new row skips the refresh above, so a new family goes straight to creating
                    // its root map here when the first fetch finds nothing.
                    if (_rootMap == null)
                    {
						if(MapFamilyOwner != null)
						{
							_rootMap = AllReplicationMaps.Add(this, MapFamilyOwner, null);
							_rootMap.ID = Id;
							_rootMap.FullReplication = false;
							_rootMap.Enabled = false;
						}
                    }
                }
                return _rootMap;
            }
            // The value must be a ReplicationMap; the cast throws InvalidCastException for any
            // other implementation.
            internal set
            {
                if (_rootMap != value)
                {
                    _rootMap = (ReplicationMap)value;
                }
            }
        }

        public Guid LocalFamilyId
        {
            get { return _localFamilyId; }
            set { _localFamilyId = value; }
        }

        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Computed once from whether MapFamilyOwner resolved; a later change of owner does not
        /// change the cached answer.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (_isValid.HasValue == false)
                {
                    _isValid = (MapFamilyOwner != null);
                }
                return _isValid.Value;
            }
        }

        /// <summary>
        /// Joins the family Id and the anchor id with a colon; a family whose anchor id is X yields
        /// its Id, a colon, then X. Assigned values are ignored.
        /// </summary>
        public string RepositoryId
        {
            get { return string.Format("{0}:{1}", Id, AnchorRepositoryId); }
            set { }
        }

        public MapFamilyType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// The setter trims before checking, so "  Docs " is stored as "Docs", and a value made
        /// only of spaces throws ReplicatorException.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                value = value.Trim();
                if (value == string.Empty)
                {
                    throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("CFGMAP_MAP_FAMILY_NAME_NOT_SPECIFIED"));
                }
                _name = value;
            }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public bool Hidden
        {
            get { return _hidden; }
            set { _hidden = value; }
        }

        public bool Master
        {
            get { return _masterFamily; }
            set { _masterFamily = value; }
        }

        /// <summary>
        /// True unless RunRulesOnCreationWAOnly is set; in that case it is true only on the server
        /// whose ID equals CreationWebApplicationId.
        /// </summary>
        public bool RunRules
        {
            get
            {
                bool result = true;
                if (RunRulesOnCreationWAOnly)
                {
                    return CreationWebApplicationId == PublishServer.ID;
                }
                return result;
            }
        }

        public bool RunRulesOnCreationWAOnly
        {
            get { return _runRulesOnCreationWAOnly; }
            set { _runRulesOnCreationWAOnly = value; }
        }

        /// <summary>
        /// The lookup uses the stored name first and falls back to the id only when the name is
        /// empty. A group that is not found leaves null, which is not cached, so later reads look
        /// it up again.
        /// </summary>
        public Brabefen.Replicator.Interfaces.IReplicationGroup ReplicationGroup
        {
            get 
            { 
				if(_replicationGroup == null)
				{
					if (string.IsNullOrEmpty(_replicationGroupName))
					{
						try
						{
							_replicationGroup = PublishServer.ReplicationGroups[ReplicationGroupId];
						}
						catch (KeyNotFoundException)
						{ }
					}
					else
					{
						try
						{
							_replicationGroup = PublishServer.ReplicationGroups[_replicationGroupName];
						}
						catch (KeyNotFoundException)
						{ }
					}
				}
				return _replicationGroup;
            }
            // A non-null group updates the stored id and name, and a changed id also reselects all
            // servers on the root map. Null clears the root map's servers quietly and stores the
            // INVALID id and name constants. Reading RootReplicationMap here can fetch or create
            // the root map.
            set
            {
                _replicationGroup = value;

                if (value != null)
                {
                    if (_replicationGroupId != _replicationGroup.Id)
                    {
                        _replicationGroupId = _replicationGroup.Id;
                        ((ReplicationMap)RootReplicationMap).Servers.SelectAllServers();
                    }
                    if (_replicationGroupName != _replicationGroup.Name)
                    {
                        _replicationGroupName = _replicationGroup.Name;
                    }
                }
                else
                {
                    ((ReplicationMap)RootReplicationMap).Servers.quietClear();
                    if (_replicationGroupId != ReplicationGroupsCollection.INVALID_REPLICATION_GROUP_ID)
                    {
                        _replicationGroupId = ReplicationGroupsCollection.INVALID_REPLICATION_GROUP_ID;
                    }
                    if (_replicationGroupName != ReplicationGroupsCollection.INVALID_REPLICATION_GROUP_NAME)
                    {
                        _replicationGroupName = ReplicationGroupsCollection.INVALID_REPLICATION_GROUP_NAME;
                    }                
                }
            }
        }

		internal Guid ReplicationGroupId
		{
			get { return _replicationGroupId; }
			set { _replicationGroupId = value; }
		}

		public string ReplicationGroupName
        {
            get { return _replicationGroupName; }
            internal set { _replicationGroupName = value; }
        } 

        public Guid WebApplicationId
        {
            get { return _webApplicationId; }
            internal set { _webApplicationId = value; }
        }

        public Guid CreationWebApplicationId
        {
            get { return _creationWebApplicationId; }
            set { _creationWebApplicationId = value; }
        }

        public Guid SiteId
        {
            get { return _siteId; }
            set { _siteId = value; }
        }

        public Guid WebId
        {
            get { return _webId; }
            set { _webId = value; }
        }

        /// <summary>
        /// Passes true for UpdateManualReplicationPendingDateSet.
        /// </summary>
        public void MarkManualReplication()
        {
            MarkManualReplication(true);
        }

        /// <summary>
        /// Sets the pending flag in memory and in the database, then reports the request to
        /// telemetry. The database call is keyed by WebApplicationId and the family Id, not
        /// LocalFamilyId. UpdateManualReplicationPendingDateSet is passed through unchanged, and
        /// the in-memory ManualReplicationPendingDateSet is not changed here.
        /// </summary>
        public void MarkManualReplication(bool UpdateManualReplicationPendingDateSet)
        {
            _manualReplicationPending = true;
			
            var dataAccessLayer = new Lorvevex.Replicator.Data.ReplicationMapFamiliesDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            using(dataAccessLayer)
            {
                dataAccessLayer.UpdateMapFamilyManualReplicationPendingStatus(WebApplicationId, Id, true, false, UpdateManualReplicationPendingDateSet);
            }
            ReplicatorTelemetry.ReplicateNow();
        }

        public DateTime LastProcessTime
        {
            get { return _lastProcessTime; }
            internal set { _lastProcessTime = value; }
        }

        public ReplicationScheduleType ScheduleType
        {
            get { return _scheduleType; }
            // The license check comes first and runs even when the value is unchanged; Immediate
            // requires AllowFasterScheduling. A real change to Manual or Immediate also writes
            // ReplicationSchedule through its setter, so that setter's license and minimum rules
            // apply. Other types keep the current schedule value.
            set
            {
				// Immediate (threshold based) needs the ReplicationSchedulesDetailed license feature.
				if((value == ReplicationScheduleType.Immediate) && (Replicator.License.IsEnabledFeature(LicenseFeatureType.AllowFasterScheduling) == false))
				{
					throw new ReplicatorException(ResourceText.GetString("FEATURE_NOT_SUPPORTED_BY_CURRENT_LICENSE"));
				}
                if (_scheduleType != value)
                {
                    _scheduleType = value;
                    if (value == ReplicationScheduleType.Manual)
                    {
                        ReplicationSchedule = -1;
                    }
                    else if (value == ReplicationScheduleType.Immediate)
                    {
                        ReplicationSchedule = 5;
                    }
                }
            }
        }

        public int ReplicationSchedule
        {
            get { return _replicationSchedule; }
            // Values are seconds, as FriendlySchedule reads them. Anything under 300 needs
            // AllowFasterScheduling or throws, and once accepted, values below 1 are stored as 1.
            // For example, 120 throws without the feature and is stored as 120 with it, while 0
            // with the feature is stored as 1.
            set
            {
				if((value < 300) && (Replicator.License.IsEnabledFeature(LicenseFeatureType.AllowFasterScheduling) == false))
				{
					throw new ReplicatorException(ResourceText.GetString("FEATURE_NOT_SUPPORTED_BY_CURRENT_LICENSE"));
				}
                _replicationSchedule = value;
                if (value < 1)
                {
                    _replicationSchedule = 1;
                }
            }
        }

        public string FriendlySchedule
        {

            // Builds display text from ScheduleType and the seconds value. Interval picks the
            // largest whole unit: 7200 shows hours with 2, 900 shows minutes with 15, and 90 shows
            // seconds with 90. A value of 0 matches neither inner branch and adds nothing. A
            // schedule type not listed yields an empty string.
            get
            {
                TimeSpan ts = new TimeSpan();
                System.Text.StringBuilder Sched = new System.Text.StringBuilder();

                switch (ScheduleType)
                {
                    case ReplicationScheduleType.Immediate:
                        Sched.Append(ResourceText.GetString("IMMEDIATE"));
                        break;
                    case ReplicationScheduleType.Interval:
                        int time = ReplicationSchedule;
                        if (time % 60 == 0)
                        {
                            if (time >= 3600 && time % 3600 == 0)
                            {
                                time = time / 3600;
                                Sched.Append(ResourceText.GetString("EVERY_X_HOURS", time));
                            }
                            else if (time >= 60)
                            {
                                time = time / 60;
                                Sched.Append(ResourceText.GetString("EVERY_X_MINUTES", time));
                            }
                        }
                        else
                        {
                            Sched.Append(ResourceText.GetString("EVERY_X_SECONDS", time));
                        }
                        break;
                    // Daily reads the value as an offset into the day, so 30600 seconds shows as
                    // 08:30.
                    case ReplicationScheduleType.Daily:
                        ts = new TimeSpan(0, 0, ReplicationSchedule);
                        Sched.Append(ResourceText.GetString("DAILY_AT", ts.Hours.ToString("00"), ts.Minutes.ToString("00")));
                        break;
                    // Weekly uses whole days as an index into the current culture's DayNames,
                    // which starts at Sunday. For example, 180000 seconds is 2 days and 2 hours,
                    // which shows DayNames[2] at 02:00.
                    case ReplicationScheduleType.Weekly:
                        ts = new TimeSpan(0, 0, ReplicationSchedule);
                        Sched.Append(ResourceText.GetString("EVERY_X_DAY_AT", System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.DayNames[ts.Days], ts.Hours.ToString("00"), ts.Minutes.ToString("00")));
                        break;
                    // Monthly shows the whole-day count as the day number, so 1231200 seconds (14
                    // days and 6 hours) shows day 14 at 06:00.
                    case ReplicationScheduleType.Monthly:
                        ts = new TimeSpan(0, 0, ReplicationSchedule);
                        Sched.Append(ResourceText.GetString("MONTHLY_ON_DAY_AT", ts.Days, ts.Hours.ToString("00"), ts.Minutes.ToString("00")));
                        break;
                    case ReplicationScheduleType.Manual:
                        Sched.Append(ResourceText.GetString("MANUAL"));
                        break;
                }
                return Sched.ToString();
            }
        }

        public bool ManualReplicationPending
        {
            get { return _manualReplicationPending; }
            internal set { _manualReplicationPending = value; }
        }

        public DateTime ManualReplicationPendingDateSet
        {
            get { return _manualReplicationPendingDateSet; }
            internal set { _manualReplicationPendingDateSet = value; }
        }

        /// <summary>
        /// Read from the database on first access, keyed by the server ID and the family Id, and
        /// cached for the life of this instance.
        /// </summary>
        public int CustomizedMapCount
        {
            get
            {
                if (_customizedMapCount == Int32.MinValue)
                {
                    var dataAccessLayer = new Lorvevex.Replicator.Data.ReplicationMapFamiliesDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
                    using (dataAccessLayer)
                    {
                        _customizedMapCount = dataAccessLayer.GetCustomizedMapCount(PublishServer.ID, _id);
                    }
                }

                return _customizedMapCount;
            }
        }

        public PermissionLevels ViewPermissions
        {
            get { return _viewPermissions; }
            set { _viewPermissions = value; }
        }

        public PermissionLevels EditPermissions
        {
            get { return _editPermissions; }
            set { _editPermissions = value; }
        }

        public string Author
        {
            get { return _author; }
            internal set { _author = value; }
        }

        public string Editor
        {
            get { return _editor; }
            internal set { _editor = value; }
        }

        public DateTime Created
        {
            get { return _created; }
            internal set { _created = value; }
        }

        public DateTime Modified
        {
            get { return _modified; }
            internal set { _modified = value; }
        }

        public DateTime LastEventRowAdded
        {
            get { return _lastEventRowAdded; }
            internal set { _lastEventRowAdded = value; }
        }

        internal bool SkipRepDBCreation
        {
            get { return _skipRepDBCreation; }
            set { _skipRepDBCreation = value; }
        }

        /// <summary>
        /// The first read falls back to the resolved Classification's Id and caches it. SaveToXML
        /// writes this value.
        /// </summary>
        internal int classificationId
        {
            get
            {
                if (_classificationId == Int32.MinValue)
                {
                    _classificationId = Classification.Id;
                }
                return _classificationId;
            }
            set
            {
                _classificationId = value;
            }
        }

        internal System.Guid classificationInternalId
        {
            get { return _classificationInteranlId; }
            set
            {
                _classificationInteranlId = value;
            }
        }

		public Brabefen.Replicator.Interfaces.IClassification Classification
        {
            // Looks up by the integer id when one is known, and by the bound Guid otherwise.
            // Lookup failures are swallowed and the server's default classification is used
            // instead, and the result is cached.
            get
            {
                if (_classification == null)
                {
                    if (_classificationId == Int32.MinValue)
                    {
						try
						{
							_classification = this.PublishServer.Classifications[_classificationInteranlId];
						}
						catch { }
                    }
                    else
                    {
						try
						{
							_classification = this.PublishServer.Classifications[_classificationId];
						}
						catch { }
                    }

					if(_classification == null)
					{
						_classification = this.PublishServer.Classifications.DefaultClassification;
					}
                }
                return _classification;
            }
            // A null value throws ArgumentNullException, and only the InternalId of a non-null
            // value is stored.
            set
            {
				if(value == null)
				{
					throw new ArgumentNullException();
				}

                if (_classificationInteranlId != value.InternalId)
                {
                    _classificationInteranlId = value.InternalId;
                }
            }
        }
        /// <summary>
        /// Alias for Id, so setting EntityId changes the family Id.
        /// </summary>
        public Guid EntityId
        {
            get { return Id; }
            set { Id = value; }
        }

        /// <summary>
        /// Defaults to the runtime type name when empty; LoadXML sets it to the family name.
        /// </summary>
        public string EntityName
        {
            get
            {
                if (string.IsNullOrEmpty(_entityName))
                {
                    _entityName = this.GetType().Name;
                }
                return _entityName;
            }
            set
            {
                _entityName = value;
            }
        }        

        /// <summary>
        /// Recomputed on each read. An ISiteEntity owner gives SiteCollection and an IWebEntity
        /// owner gives WebSite. Any other owner, including a list, a folder or none at all, gives
        /// Farm.
        /// </summary>
        public string Scope
        {
            get
            {
                _scope = LogicalContainerType.Farm;
                if (MapFamilyOwner is ISiteEntity)
                {
                    _scope = LogicalContainerType.SiteCollection;
                }
                else if (MapFamilyOwner is IWebEntity)
                {
                    _scope = LogicalContainerType.WebSite;
                }
                return _scope.ToString();
            }
        }
        public string Url { get; set; }
        /// <summary>
        /// A family always reports the Family container type.
        /// </summary>
        public LogicalContainerType LogicalContainerType { get { return LogicalContainerType.Family; } }
        public EntityFillLevel FillLevel { get; set; }
        public Enum ContentFillLevel { get; set; }
        /// <summary>
        /// Returns the owner's Url; assigning a value always throws InvalidOperationException.
        /// </summary>
        public string PlatformRelativePath
        {
            get
            {
                return MapFamilyOwner.Url;
            }
            set
            {
                throw new InvalidOperationException();
            }
        }
        public IEntity ParentEntity { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public IEntity[] ChildContainers { get { return _childContainers; } set { _childContainers = value; } }

        /// <summary>
        /// Builds the anchor repository id value will construct the internal find sub tree method.
        /// </summary>
        /// <returns>See Description.</returns>
        protected List<string> buildAnchorRepositoryId()
        {
            // Collects the non-empty site and web ids in that order, and AnchorRepositoryId joins
            // them with ";". A family with only a site id yields that id alone, and one with
            // neither yields an empty list.
            List<string> idFields = new List<string>();
            if (SiteId != Guid.Empty)
            {
                idFields.Add(SiteId.ToString());
            }
            if (WebId != Guid.Empty)
            {
                idFields.Add(WebId.ToString());
            }
            return idFields;
        }
        public string ParentRepositoryId { get; set; }

        /// <summary>
        /// When the stored value is empty, it is rebuilt from the site and web ids and cached. If
        /// both ids are empty, the result stays empty and is rebuilt on every read.
        /// </summary>
        public string AnchorRepositoryId
        {
            get
            {
                if (string.IsNullOrEmpty(_anchorRepositoryId))
                {
                    _anchorRepositoryId = string.Join(";", buildAnchorRepositoryId().ToArray());
                }
                return _anchorRepositoryId;
            }
            set
            {
                _anchorRepositoryId = value;
            }
        }

        string IEntity.Author
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        string IEntity.Editor
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        DateTime IEntity.Created
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        DateTime IEntity.Modified
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        public string RootRelativeUrl { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool IsContainer { get { throw new NotImplementedException(); } }
        public bool IsAnchorPoint { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public int UILocale { get; set; }
        /// <summary>
        /// Within this class, only Status reads this flag.
        /// </summary>
        public bool IsPaused
        {
            get { return _isPaused; }
            set { _isPaused = value; }
        }

        /// <summary>
        /// Writes a ReplicationMapFamilyEntity element with a fixed prefix and namespace, one
        /// attribute per setting and the root map as a child element. XmlNamespace, SchemaVersion
        /// and SaveContents are passed on to the root map's SaveToXML under the element name
        /// RootReplicationMap. Reading MaxEventCount, classificationId and RootReplicationMap here
        /// can start their lazy loads.
        /// </summary>
        public System.Xml.XmlElement SaveToXML(System.Xml.XmlDocument XmlDoc, string XmlNamespace,
            string ElementName, short SchemaVersion, bool SaveContents)
        {
            System.Xml.XmlElement retVal = XmlDoc.CreateElement("rep", "ReplicationMapFamilyEntity", "urn:Brabefen-Replicator/1");
            retVal.Attributes.Append(XmlDoc.CreateAttribute("EntityId")).Value = System.Xml.XmlConvert.ToString(EntityId);
            retVal.Attributes.Append(XmlDoc.CreateAttribute("LocalFamilyId")).Value = System.Xml.XmlConvert.ToString(LocalFamilyId);
            retVal.Attributes.Append(XmlDoc.CreateAttribute("EntityName")).Value = Name;
            retVal.Attributes.Append(XmlDoc.CreateAttribute("MaxEventCount")).Value = System.Xml.XmlConvert.ToString(MaxEventCount);
            retVal.Attributes.Append(XmlDoc.CreateAttribute("Enabled")).Value = System.Xml.XmlConvert.ToString(Enabled);
            retVal.Attributes.Append(XmlDoc.CreateAttribute("Hidden")).Value = System.Xml.XmlConvert.ToString(Hidden);
            retVal.Attributes.Append(XmlDoc.CreateAttribute("Master")).Value = System.Xml.XmlConvert.ToString(Master);
            retVal.Attributes.Append(XmlDoc.CreateAttribute("RunRulesOnCreationWAOnly")).Value = System.Xml.XmlConvert.ToString(RunRulesOnCreationWAOnly);
            // The group is written by name as ConnectionTag, which LoadXML reads back into
            // _replicationGroupName.
            retVal.Attributes.Append(XmlDoc.CreateAttribute("ConnectionTag")).Value = ReplicationGroupName;
            retVal.Attributes.Append(XmlDoc.CreateAttribute("CreationWebApplicationId")).Value = System.Xml.XmlConvert.ToString(CreationWebApplicationId);
            // Enums are written as short values, and LoadXML casts them back the same way.
            // PackageFileFormat is not written.
            retVal.Attributes.Append(XmlDoc.CreateAttribute("ScheduleType")).Value = System.Xml.XmlConvert.ToString((short)ScheduleType);
            retVal.Attributes.Append(XmlDoc.CreateAttribute("ReplicationSchedule")).Value = System.Xml.XmlConvert.ToString(ReplicationSchedule);

            retVal.Attributes.Append(XmlDoc.CreateAttribute("ViewPermissions")).Value = System.Xml.XmlConvert.ToString((short)ViewPermissions);
            retVal.Attributes.Append(XmlDoc.CreateAttribute("EditPermissions")).Value = System.Xml.XmlConvert.ToString((short)EditPermissions);
            retVal.Attributes.Append(XmlDoc.CreateAttribute("Author")).Value = Author;
            retVal.Attributes.Append(XmlDoc.CreateAttribute("Editor")).Value = Editor;
            retVal.Attributes.Append(XmlDoc.CreateAttribute("Created")).Value = System.Xml.XmlConvert.ToString(Created);
            retVal.Attributes.Append(XmlDoc.CreateAttribute("Modified")).Value = System.Xml.XmlConvert.ToString(Modified);             
            retVal.Attributes.Append(XmlDoc.CreateAttribute("ClassificationId")).Value = System.Xml.XmlConvert.ToString(classificationId);
            if (RootReplicationMap != null)
            {
                retVal.AppendChild(((IEntity)RootReplicationMap).SaveToXML(XmlDoc, XmlNamespace, "RootReplicationMap", SchemaVersion, SaveContents));
            }
            return retVal;
        }

        /// <summary>
        /// Sets the package format to Compressed, then reads the attributes. Several values go
        /// straight into fields and bypass their setters: the name skips trimming and the blank
        /// check, the group name skips the group lookup, and the schedule skips the license checks
        /// and the Manual or Immediate adjustments. A missing attribute parsed by XmlConvert comes
        /// back from GetAttribute empty and throws FormatException, while missing string attributes
        /// are stored empty. LocalFamilyId is checked first and defaults to Guid.Empty.
        /// </summary>
        public void LoadXML(System.Xml.XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            PackageFileFormat = Brabefen.Replicator.Interfaces.PackageFormat.Compressed;
            EntityId = System.Xml.XmlConvert.ToGuid(Element.GetAttribute("EntityId"));
            if (Element.Attributes["LocalFamilyId"] != null)
            {
                LocalFamilyId = System.Xml.XmlConvert.ToGuid(Element.GetAttribute("LocalFamilyId"));
            }
            else
            {
                LocalFamilyId = Guid.Empty;
            }
            _name = Element.GetAttribute("EntityName");
            EntityName = _name;
            MaxEventCount = System.Xml.XmlConvert.ToInt16(Element.GetAttribute("MaxEventCount"));
            Enabled = System.Xml.XmlConvert.ToBoolean(Element.GetAttribute("Enabled"));
            Hidden = System.Xml.XmlConvert.ToBoolean(Element.GetAttribute("Hidden"));
            Master = System.Xml.XmlConvert.ToBoolean(Element.GetAttribute("Master"));
            RunRulesOnCreationWAOnly = System.Xml.XmlConvert.ToBoolean(Element.GetAttribute("RunRulesOnCreationWAOnly"));
            _replicationGroupName = Element.GetAttribute("ConnectionTag");
            CreationWebApplicationId = System.Xml.XmlConvert.ToGuid(Element.GetAttribute("CreationWebApplicationId"));
            _scheduleType = (ReplicationScheduleType)System.Xml.XmlConvert.ToInt16(Element.GetAttribute("ScheduleType"));
            _replicationSchedule = System.Xml.XmlConvert.ToInt32(Element.GetAttribute("ReplicationSchedule"));

            ViewPermissions = (PermissionLevels)System.Xml.XmlConvert.ToInt16(Element.GetAttribute("ViewPermissions"));
            EditPermissions = (PermissionLevels)System.Xml.XmlConvert.ToInt16(Element.GetAttribute("EditPermissions"));
            Author = Element.GetAttribute("Author");
            Editor = Element.GetAttribute("Editor");
            Created = System.Xml.XmlConvert.ToDateTime(Element.GetAttribute("Created"));
            Modified = System.Xml.XmlConvert.ToDateTime(Element.GetAttribute("Modified"));
            _classificationId = System.Xml.XmlConvert.ToInt32(Element.GetAttribute("ClassificationId"));

            // Only a child named rep:RootReplicationMap is read. Its Type attribute picks the
            // concrete map class, and an unlisted type keeps the base ReplicationMap.
            var mapNode = Element["rep:RootReplicationMap"];
            if (mapNode != null)
            {
                Type mapType = typeof(ReplicationMap);
                switch ((ReplicationMap.ReplicationMapType)System.Xml.XmlConvert.ToUInt16(mapNode.GetAttribute("Type")) )
                {
                    case ReplicationMap.ReplicationMapType.WebApplication:
                        mapType = typeof(VirtualServerReplicationMap);
                        break;
                    case ReplicationMap.ReplicationMapType.SiteCollection:
                        mapType = typeof(SiteReplicationMap);
                        break;
                    case ReplicationMap.ReplicationMapType.WebSite:
                        mapType = typeof(WebReplicationMap);
                        break;
                    case ReplicationMap.ReplicationMapType.List:
                        mapType = typeof(ListReplicationMap);
                        break;
                    case ReplicationMap.ReplicationMapType.Folder:
                        mapType = typeof(FolderReplicationMap);
                        break;
                    case ReplicationMap.ReplicationMapType.System:
                        mapType = typeof(SystemMap);
                        break;
                }

                // GetSafeUninitializedObject allocates the map without running any constructor, so
                // its state comes only from its own LoadXML. The instance is stored through the
                // RootReplicationMap setter before it is loaded.
                RootReplicationMap = (ReplicationMap)System.Runtime.Serialization.FormatterServices.GetSafeUninitializedObject(mapType);
                ((ReplicationMap)RootReplicationMap).LoadXML(mapNode, LoadContents, EntityFactory);
            }
        }

		/// <summary>
		/// On first read, looks in the entity repository for a stored collection whose parent is
		/// LocalFamilyId and whose class is ReplicationMapRecentCollection. The first match is used
		/// and the server connection is attached. With no match, a new collection is created for
		/// the family Id, with the current Windows identity as author and editor and the same UTC
		/// time for created and modified. It is stored only when updateRecentMapCollection runs.
		/// </summary>
		public ReplicationMapRecentCollection RecentMapCollection
		{
			get
			{
                if (_recentMapCollection == null)
                {
                    var repository = Replicator.CreateEntityRepository();
                    var collectionClassId = repository.GetClassId(typeof(ReplicationMapRecentCollection).AssemblyQualifiedName);

                    if (repository != null)
                    {
                        var recentCollections = repository.GetEntitiesByParentIdAndClassId(LocalFamilyId.ToString(), collectionClassId);
                        if (recentCollections != null && recentCollections.Count > 0)
                        {
                            _recentMapCollection = (ReplicationMapRecentCollection)recentCollections[0];
                            _recentMapCollection.Connection = PublishServer.Connection;
                        }
                        // The repository is disposed once the lookup is finished.
                        repository.Dispose();
                        repository = null;
                    }

                    if (_recentMapCollection == null)
                    {
                        _recentMapCollection = new ReplicationMapRecentCollection();
                        _recentMapCollection.FamilyId = Id;
                        _recentMapCollection.Connection = PublishServer.Connection;
                        using (var wi = System.Security.Principal.WindowsIdentity.GetCurrent())
                        {
                            _recentMapCollection.Author = wi.Name;
                        }
                        _recentMapCollection.Editor = _recentMapCollection.Author;
                        _recentMapCollection.Created = DateTime.UtcNow;
                        _recentMapCollection.Modified = _recentMapCollection.Created;
                    }
                }

				return _recentMapCollection;
			}
		}

		/// <summary>
		/// Updates the recent list, optionally pinning the given map, then writes the list back to
		/// the entity repository.
		/// </summary>
		public void UpdateMostRecentMap(Brabefen.Events.Interfaces.ReplicationMaps.IReplicationMap PinnedReplicationMap, bool PinReplicationMap = false)
        {			
			RecentMapCollection?.UpdateMostRecentMap(PinnedReplicationMap, PinReplicationMap);
            updateRecentMapCollection();
        }

		/// <summary>
		/// Writes the recent list under LocalFamilyId only when it has already been loaded or
		/// created; otherwise nothing is stored.
		/// </summary>
		internal void updateRecentMapCollection()
		{
            if (_recentMapCollection != null)
            {
                var repository = Replicator.CreateEntityRepository();
                if (repository != null)
                {
                    repository.PutEntity(_recentMapCollection, LocalFamilyId.ToString());
                }
            }
		}
	}
}
