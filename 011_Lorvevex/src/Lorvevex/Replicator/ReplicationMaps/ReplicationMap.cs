/*
 * Represents a replication map: the per-container setup (web application, site collection, web,
 * list or folder) that decides which events are queued, to which servers and under which rules,
 * with its data held in a row through the base class. The static Create factory picks the subclass
 * from the map type. Servers, rules, selected events, packages and child maps load on first read
 * and stay cached. While InheritParentSettings is on, rules, events and settings come from the map
 * named by InheritanceReplicationMapID. Saving runs saveState and then postUpdate, which saves
 * child collections, queues map events and passes inheritance changes on to child maps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Data;

using Brabefen.Connections;
using Brabefen.Events;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Serialization;
using Brabefen.Replicator.EntityOperations;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Interfaces.ReplicationMaps;
using Brabefen.EntityOperations.SOM;

using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Utilities.Settings;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Serialization;
using Lorvevex.Replicator.EventHandlers;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;
using Brabefen.Diagnostics;
using Brabefen.Replicator.Utilities;
using IMapFamily = Brabefen.Replicator.Interfaces.ReplicationMaps.IReplicationMapFamily;

namespace Lorvevex.Replicator.ReplicationMaps
{
  /// <summary>
  /// Fields marked NonSerialized are caches or back-references such as the family, parent,
  /// inheritance map and owner. After binary deserialization they come back empty and the lazy
  /// getters below rebuild them on the next read.
  /// </summary>
  [Serializable, DebuggerDisplay("Type = {this.Type}")]
  public class ReplicationMap :  DatabaseBaseObject, IEntity, Brabefen.Events.Interfaces.IReplicationMap,
    Brabefen.Events.Interfaces.ReplicationMaps.IReplicationMap
  {
    #region Constants

    /// <summary>
    /// mapIsPreRep40 looks for this prefix as a substring of the family name, so any family whose
    /// name contains it is treated as a pre-4.0 system map.
    /// </summary>
    internal const string PREREP40MAPNAME = "Pre Rep 4.0 System Map - ";
    /// <summary>
    /// Used as seconds by ReplicationInterval: new TimeSpan(0, 0, 0, 5) gives a fixed five-second
    /// interval.
    /// </summary>
    public const int BASICEDITIONINTERVAL = 5;

    /// <summary>
    /// Only the data-row constructor stamps this value into _mapVersion. Maps built by the other
    /// constructors keep -1 until MapVersion is set.
    /// </summary>
    private const int MAPVERSION = 4;

    /// <summary>
    /// Prefix and namespace for every element SaveToXML creates. LoadXML finds children by the
    /// prefixed names, for example "rep:EventSettings", so the two must stay in step.
    /// </summary>
    private const string REPPREFIX = "rep";
    private const string REPNS = "urn:Brabefen-Replicator/1";

    #endregion

    #region "Instance Variables"

    /// <summary>
    /// Guard that makes Dispose run its cleanup at most once, however many times it is called.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// -1 means no version has been stamped yet.
    /// </summary>
    private int _mapVersion = -1;

    /// <summary>
    /// Set through ListsModified. Setting it to true also calls MarkDirty, while clearing it leaves
    /// the dirty state as it is.
    /// </summary>
    [NonSerialized]
    private bool _listsModified;

    // derived from our parent replication map
    [NonSerialized]
    private ReplicationMap _rootReplicationMap;

    /// <summary>
    /// Write-once once the map is stored: the ID setter only assigns while the row is new or the id
    /// is still empty, and saveState generates a new Guid when it is empty.
    /// </summary>
    [DataBoundAttribute("ReplicationObjectID")]
    private Guid _id = Guid.Empty;
    /// <summary>
    /// Records the inheritance id as it was just before InheritParentSettings or
    /// InheritanceReplicationMap changed it.
    /// </summary>
    [NonSerialized]
    private Guid _previousInheritanceMapID = Guid.Empty;
    /// <summary>
    /// Filled by the MapOwner setter according to the owner's kind. buildAnchorRepositoryId uses it
    /// as the first part of the anchor id.
    /// </summary>
    [DataBoundAttribute]
    private Guid _siteID = Guid.Empty;
    /// <summary>
    /// Empty for site-collection owners and for owners of unknown kind. Otherwise it is the owning
    /// web's id.
    /// </summary>
    [DataBoundAttribute]
    private Guid _webID = Guid.Empty;
    /// <summary>
    /// Created and refreshed once by the Servers getter.
    /// </summary>
    private ReplicationMapServerCollection _servers;
    /// <summary>
    /// Built on first read of OutboundRules when the map holds its own rules. The
    /// InheritParentSettings setter clears it when inheritance is switched on.
    /// </summary>
    [DataBoundAttribute]
    private RuleCollection _outboundRules = null;
    /// <summary>
    /// Inbound counterpart of _outboundRules. It is cleared the same way when inheritance is
    /// switched on.
    /// </summary>
    [DataBoundAttribute]
    private RuleCollection _inboundRules = null;
    /// <summary>
    /// Lazily built by ReplicationPackages.
    /// </summary>
    [NonSerialized]
    private ReplicationPackageCollection _replicationPackages;
    /// <summary>
    /// Semicolon-joined site and web ids, or the owner's RepositoryId when MapOwner is set.
    /// MapOwner uses it to fetch the owning entity again.
    /// </summary>
    [DataBoundAttribute]
    private string _anchorRepositoryId;
    /// <summary>
    /// Resolved from _localFamilyId on first read of Family, and only when a publish server is
    /// already attached.
    /// </summary>
    [NonSerialized]
    private Brabefen.Replicator.Interfaces.IReplicationMapFamily _family = null;
    /// <summary>
    /// Cache for ResolvedMapID. An empty value is never kept as a result, so the lookup runs again
    /// until a real id is found.
    /// </summary>
    Guid _resolvedMapId = Guid.Empty;
    /// <summary>
    /// Id used to look the family up on this publish server. It can differ from _familyId, and both
    /// are copied from the family whenever Family is assigned.
    /// </summary>
    [DataBoundAttribute]
    private Guid _localFamilyId = Guid.Empty;
    /// <summary>
    /// The family's own Id. The root map of a family has ID equal to this value, which is exactly
    /// what IsRootMap tests.
    /// </summary>
    [DataBoundAttribute("ReplicationMapFamilyId")]
    private Guid _familyId = Guid.Empty;
    /// <summary>
    /// Guid key of the classification. It is filled from Classification on first read when empty,
    /// and it is the only value the Classification setter changes.
    /// </summary>
    [DataBoundAttribute("ClassificationId")]
    private Guid _classificationInternalId = Guid.Empty;
    /// <summary>
    /// int.MinValue means unknown. LoadXML can set it from the ClassificationId attribute, and then
    /// Classification looks the classification up by this integer instead of by the Guid.
    /// </summary>
    private int _classificationId = int.MinValue;
    /// <summary>
    /// Cached result of the Classification getter. After the first lookup it is not refreshed by
    /// the setter or by changes to the id fields.
    /// </summary>
    private Classification _classification = null;
    /// <summary>
    /// Id of the map whose settings this map uses. A value equal to ID means the map holds its own
    /// settings; Create and saveState point an empty value back at the map itself.
    /// </summary>
    [DataBoundAttribute]
    private Guid _inheritanceReplicationMapID;
    /// <summary>
    /// Cache for ParentReplicationMap, fetched through the owner's parent entity.
    /// </summary>
    [NonSerialized]
    private ReplicationMap _parentReplicationMap;
    /// <summary>
    /// Cache for InheritanceReplicationMap. The getter falls back to this map itself when the
    /// lookup finds nothing.
    /// </summary>
    [NonSerialized]
    private ReplicationMap _inheritanceReplicationMap = null;
    /// <summary>
    /// The container entity that owns this map, resolved from AnchorRepositoryId or set directly
    /// through the MapOwner setter.
    /// </summary>
    [NonSerialized]
    private IEntity _mapOwner;
    /// <summary>
    /// Only written: by the PublishServer setter and by saveState when empty. The VirtualServerID
    /// getter returns PublishServer.ID instead.
    /// </summary>
    [DataBoundAttribute]
    private Guid _virtualServerID;
    /// <summary>
    /// Cached by the Site getter, which looks SiteID up in the publish server's site collection.
    /// </summary>
    private Site _site = null;
    [DataBoundAttribute]
    private Guid _mapTemplateId;
    /// <summary>
    /// Invalid until set. Create picks the subclass from the row's type value, and LoadXML reads it
    /// back from the Type attribute.
    /// </summary>
    [DataBoundAttribute]
    private ReplicationMapType _type = ReplicationMapType.Invalid;
    
    protected string _parentRelativeUrl = null;
    [DataBoundAttribute]
    private bool _initialReplicationPerformed;
    [DataBoundAttribute]
    private bool _enabled;
    /// <summary>
    /// Gate for loadSettings. Once true, ColumnMatching, FullReplication and ListRemapID stop
    /// copying values from the inheritance map until forceReloadSettings clears it.
    /// </summary>
    private bool _settingsLoaded;
    /// <summary>
    /// When true, useInheritedSettings reports false even while InheritParentSettings is on.
    /// </summary>
    [NonSerialized]
    private bool _mapWasDeserialized = false;
    /// <summary>
    /// Set whenever inheritance is switched or its target changes. postUpdate calls updateChildMaps
    /// while it is set and then clears it.
    /// </summary>
    private bool _inheritanceChange = false;

    /// <summary>
    /// SaveToXML writes ReadWrite, stored as the short value 2, as the ReadWriteLevel of the single
    /// map connection it emits.
    /// </summary>
    public enum ReadWriteLevel { Read = 0, Write = 1, ReadWrite = 2 }

    /// <summary>
    /// Create builds subclasses only for the non-negative types Folder, List, WebSite,
    /// SiteCollection and WebApplication (0 to 4). TypeAsString returns an empty string for every
    /// other value.
    /// </summary>
    public enum ReplicationMapType { Invalid = -3, All = -2, System = -1, WebApplication = 0, SiteCollection = 1, WebSite = 2, List = 3, Folder = 4, Custom = -4, Parent = -5, MySiteHost = -6, Local = -7 };

    public enum ConflictHandling { GenerateConflict = 0, ApplyEvent = 1, SkipEvent = 2 }

    /// <summary>
    ///  Any settings that a map can inherit is wrapper for the inheritance check
    /// </summary>
    [DataBoundAttribute]
    private bool _inheritParentSettings = false;
    /// <summary>
    /// General rule collection behind Rules, RulesCount and AllRulesCount. It is separate from the
    /// inbound and outbound collections.
    /// </summary>
    private RuleCollection _Rules;
    /// <summary>
    /// Read through ColumnMatching, which first runs loadSettings, so an inheriting map reports its
    /// inheritance map's value.
    /// </summary>
    [DataBoundAttribute]
    private bool _columnMatching = false;
    /// <summary>
    /// Read through FullReplication after loadSettings. ResetMap sets the field directly for root
    /// maps.
    /// </summary>
    [DataBoundAttribute]
    private bool _fullReplication = false;
    /// <summary>
    /// Key of the list-mapping entry in the replicator data store. Empty means the map has no list
    /// mappings.
    /// </summary>
    [DataBoundAttribute]
    private Guid _listRemapID = Guid.Empty;

    /// <summary>
    /// Map and family add, update and delete event ids. They are the same six ids that open
    /// SupportedSystemEvents.
    /// </summary>
    private int[] _systemEvents = new int[] { SharePointEvents.Event.MAPADDED,
      SharePointEvents.Event.MAPUPDATED, SharePointEvents.Event.MAPDELETED,
      SharePointEvents.Event.FAMILYADDED, SharePointEvents.Event.FAMILYUPDATED, SharePointEvents.Event.FAMILYDELETED
      };

    /// <summary>
    /// Server ids recorded by UpdateFromRemote and DeleteFromRemote. queueSystemEvent leaves out
    /// these servers, and any server bound to them, when it queues system events.
    /// </summary>
    private ArrayList _ignoreServersForUpdate = new ArrayList();

    // book keeping varibales
    [NonSerialized]
    private PublishServer _publishServer = null;

    #region Event Settings
    // keep this as an object. This is because we are using custom binary persistence within ado.net
    // core and in these areas we can't separate customserialized data columns with xml data columns
    // Due to this a normal System.Object column marked as [RuntimeType] form a Sigleton XmlSerializer
    // Will work just fine through out all methods (database/cahcing/webservice)
    [DataBoundAttribute]
    private object _eventSettings = null;
    /// <summary>
    /// Object form of _eventSettings. deserializeEventSettings fills it from the stored bytes, and
    /// serializeEventSettings writes it back to bytes during saveState.
    /// </summary>
    private EventSettings _deserializedEventSettings = null;
    #endregion


    // All events
    private ReplicatorEventsCollection _visibleEvents;
    /// <summary>
    /// Built once by SupportedEvents. It stays empty for map types whose QueueableEventGroups is
    /// null or empty.
    /// </summary>
    private ReplicatorEventsCollection _supportedEvents;
    /// <summary>
    /// Fixed list of the eleven system events, built on first read of SupportedSystemEvents.
    /// </summary>
    private ReplicatorEventsCollection _supportedSystemEvents;
    /// <summary>
    /// Either a read-only copy of the inheritance map's selection or the map's own stored
    /// selection. postUpdate drops it for inheriting maps so the next read rebuilds it.
    /// </summary>
    private ReplicationMapEventCollection _selectedEvents;
    /// <summary>
    /// Never inherited: always loaded from this map's own stored data.
    /// </summary>
    private ReplicationMapEventCollection _selectedSystemEvents;
    /// <summary>
    /// While false, QueueAddEvent and addMapDeleteEvent queue nothing. The *WithoutEvent methods,
    /// SystemUpdate and the list-mapping methods switch it off around their saves.
    /// </summary>
    private bool _allowMapEvents = true;
    /// <summary>
    /// True only during SystemUpdate. It keeps Update from stamping Editor and Modified.
    /// </summary>
    private bool _systemUpdate = false;

    #region ListMapping
    /// <summary>
    /// Loaded once by GetListMappings from the data store entry named by ListRemapID.
    /// </summary>
    private Lorvevex.Replicator.Utilities.ListMappings _listMappings = null;
    #endregion

    // Map Original Source (Replication Id)
    [DataBoundAttribute]
    private Guid _originalMapServerId = Guid.Empty;
    /// <summary>
    /// Filled from PublishServer.Name by saveState when empty. LoadXML blanks it so the importing
    /// server fills in its own name.
    /// </summary>
    [DataBoundAttribute]
    private string _originalMapServerName;
    [DataBoundAttribute]
    private string _originalMapLocation;
    [DataBoundAttribute]
    private string _author;
    [DataBoundAttribute]
    private string _editor;
    [DataBoundAttribute]
    private DateTime _created;
    [DataBoundAttribute]
    private DateTime _modified;

    #region IEntity
    // Map Entity
    [NonSerialized]
    private string _entityName;
    /// <summary>
    /// Backing field for ChildContainers. Nothing in this class fills it.
    /// </summary>
    [NonSerialized]
    private IEntity[] _childContainers;
    #endregion

    /// <summary>
    /// Cached child maps built by GetReplicationMaps. Dispose and ReplicationMapsRefresh clear it.
    /// </summary>
    [NonSerialized]
    private List<Brabefen.Events.Interfaces.IReplicationMap> _replicationMaps = null;

    /// <summary>
    /// Cached by RootRelativeUrl and computed only once.
    /// </summary>
    private string _rootRelativeUrl = null;

    /// <summary>
    /// Leaves every field at its default, so the ID is empty and IsVirtualMap is true until
    /// something assigns an ID.
    /// </summary>
    internal ReplicationMap()
    {
    }

    internal ReplicationMap(IEntity ArchorEntity, ReplicationMap ConcreteMap)
    {
    }

    /// <summary>
    /// Builds an in-memory map from a replicator map entity. The entity's single FamilyId is used
    /// as both the family id and the local family id, and its selected events are resolved against
    /// the global event list.
    /// </summary>
    internal ReplicationMap(Brabefen.Replicator.Entities.ReplicationMaps.ReplicationMap ReplicationMapEntity)
    {
      // The ID setter accepts this value because _id is still empty on a freshly constructed map.
      ID = ReplicationMapEntity.id;
      FamilyId = ReplicationMapEntity.FamilyId;
      // Set on the field directly because LocalFamilyId has no setter. The entity carries only one
      // family id.
      _localFamilyId = ReplicationMapEntity.FamilyId;
      Enabled = ReplicationMapEntity.Enabled;
      foreach (Brabefen.Replicator.Entities.ReplicationMaps.ReplicationMapEvent evt in ReplicationMapEntity.SelectedEvents)
      {
        // Events the global list cannot resolve come back null and are dropped rather than added.
        ReplicatorEvent currentEvent = Replicator.ReplicatorEventsList.GetEventByID(evt.EventID, evt.EventGroupID);
        if (currentEvent != null)
        {
          SelectedEvents.Add(currentEvent);
        }
      }

    }

    /// <summary>
    /// Main constructor used by Create. The base class binds the map to its data row and parent
    /// collection.
    /// </summary>
    internal ReplicationMap(PublishServer PublishServer, BaseCollection ParentCollection,
      Lorvevex.Replicator.BusinessEntities.ReplicationObjectsDS.ReplicationObjectsRow Row, bool bNewDSRow)
      : base(ParentCollection, Row, bNewDSRow)
    {
      // Only this constructor stamps the current map version.
      _mapVersion = ReplicationMap.MAPVERSION;
      // Set on the field without going through the PublishServer setter, so Replicator and
      // _virtualServerID are not touched here.
      _publishServer = PublishServer;
      // Any row not in the Unchanged state, such as a freshly added or modified one, starts out
      // dirty so the next Update saves it.
      if (Row != null && Row.RowState != DataRowState.Unchanged)
      {
        MarkDirty();
      }
    }

    /// <summary>
    /// Releases the cached child-map list on explicit disposal, then always hands over to the base
    /// class.
    /// </summary>
    protected override void Dispose(bool Disposing)
    {
      if (!_disposed)
      {
        // Set before any cleanup, so a repeated or re-entrant call skips straight past everything.
        _disposed = true;

        try
        {
          // Managed references are only touched when disposing explicitly. The finally block still
          // runs base.Dispose if clearing throws.
          if (Disposing && _replicationMaps != null)
          {
            _replicationMaps.Clear();
            _replicationMaps = null;
          }
        }
        finally
        {
          base.Dispose(Disposing);
        }
      }
    }

    /// <summary>
    /// Overload that takes an actual inheritance map. It builds the map from the row's own type and
    /// then attaches the inheritance map object.
    /// </summary>
    internal static ReplicationMap Create(PublishServer PublishServer, BaseCollection ParentCollection, ReplicationMap InheritanceMap,
      Lorvevex.Replicator.BusinessEntities.ReplicationObjectsDS.ReplicationObjectsRow Row, bool bNewDSRow)
    {
      ReplicationMap repMap = null;
      Guid InheritanceMapId = Guid.Empty;
      if (InheritanceMap != null)
      {
        InheritanceMapId = InheritanceMap.ID;
      }
      // Row.Type is cast straight to the enum. A type outside the five handled cases leaves Create
      // without a map instance.
      repMap = Create(PublishServer, ParentCollection, (ReplicationMap.ReplicationMapType)Row.Type,
        InheritanceMapId, Row, bNewDSRow);
      // The InheritanceReplicationMap setter does the real linking. With a non-null map it turns
      // inheritance on and copies family, publish server, root map, servers and the
      // full-replication flag. With null and no cached map, the reference test finds null equal to
      // null and the setter only records the previous id.
      repMap.InheritanceReplicationMap = InheritanceMap;

      return repMap;
    }

    /// <summary>
    /// Factory that picks the concrete subclass from MapType and then sets the inheritance id.
    /// </summary>
    internal static ReplicationMap Create(PublishServer PublishServer, BaseCollection ParentCollection, ReplicationMap.ReplicationMapType MapType, Guid InheritanceMapId,
      Lorvevex.Replicator.BusinessEntities.ReplicationObjectsDS.ReplicationObjectsRow Row, bool bNewDSRow)
    {
      ReplicationMap repMap = null;
      switch (MapType)
      {
        case ReplicationMapType.Folder:
          repMap = new FolderReplicationMap(PublishServer, ParentCollection, Row, bNewDSRow);
          break;
        case ReplicationMapType.List:
          repMap = new ListReplicationMap(PublishServer, ParentCollection, Row, bNewDSRow);
          break;
        case ReplicationMapType.WebSite:
          repMap = new WebReplicationMap(PublishServer, ParentCollection, Row, bNewDSRow);
          break;
        case ReplicationMapType.SiteCollection:
          repMap = new SiteReplicationMap(PublishServer, ParentCollection, Row, bNewDSRow);
          break;
        case ReplicationMapType.WebApplication:
          repMap = new VirtualServerReplicationMap(PublishServer, ParentCollection, Row, bNewDSRow);
          break;
      }

      // A given inheritance id is kept as is. Otherwise the map points at itself, which is the
      // convention for "not inheriting" that the getters test with InheritanceReplicationMapID ==
      // ID.
      if (InheritanceMapId != Guid.Empty)
      {
        repMap.InheritanceReplicationMapID = InheritanceMapId;
      }
      else
      {
        // For a brand-new row, ID may still be empty here. saveState later replaces an empty
        // inheritance id with the newly generated map id.
        repMap.InheritanceReplicationMapID = repMap.ID;
      }

      return repMap;
    }

    /// <summary>
    /// Determines if this map type uses EventGroup implementations
    /// </summary>

    public virtual EventGroup[] SupportedEventGroups
    {
      // Virtual and null in the base type; types that use event groups override it.
      get
      {
        return (null);
      }
    }

    public virtual EventGroup[] QueueableEventGroups
    {
      // Null here. SupportedEvents only fills its list when this is non-empty, so a base map has
      // no supported SharePoint events.
      get
      {
        return (null);
      }
    }

    /// <summary>
    /// Setting true also calls MarkDirty. Setting false changes only the flag.
    /// </summary>
    public bool ListsModified
    {
      get
      {
        return _listsModified;
      }
      set
      {
        _listsModified = value;
        if (_listsModified)
        {
          MarkDirty();
        }
      }
    }

    /// <summary>
    /// This is a scratch pad variable used by the various execution methods
    /// to cache the mpa at which the family exists on.
    /// </summary>
    public virtual ReplicationMap RootReplicationMap
    {
      // A map whose FamilyId equals its ID is its own root. Any other map looks the root up on the
      // publish server by (LocalFamilyId, FamilyId). The result is cached and can be preset
      // through the internal setter.
      get
      {
        if (_rootReplicationMap == null)
        {
          if (FamilyId == ID)
          {
            _rootReplicationMap = this;
          }
          else
          {
            // Goes through the PublishServer getter, which throws when no publish server is
            // attached.
            _rootReplicationMap = PublishServer.AllReplicationMaps.getMapByID(this.LocalFamilyId, this.FamilyId);
          }
        }

        return _rootReplicationMap;
      }
      internal set
      {
        _rootReplicationMap = value;
      }
    }

    public virtual ReplicationMapServerCollection Servers
    {
      // The collection is created and refreshed only once. Later reads return the same instance,
      // including changes not yet saved.
      get
      {
        if (_servers == null)
        {
          // With no parent database collection, the null-conditional passes a null database to the
          // collection.
          _servers = new ReplicationMapServerCollection(null, this.parentDatabaseCollection?.ReplicatorDatabase, this);
          _servers.Refresh();
        }

        return _servers;
      }
    }

    public List<Brabefen.Events.Interfaces.ReplicationMaps.ILocation> Locations
    {
      // Builds a publish entry for this farm's own publish server first, then one entry for each
      // server bound to the map. Each entry carries the farm id, connection id, enabled flag,
      // direction and repository id and url.
      get
      {
        List<Brabefen.Events.Interfaces.ReplicationMaps.ILocation> listLocations = null;

        if (this.Servers != null)
        {
          listLocations = new List<Brabefen.Events.Interfaces.ReplicationMaps.ILocation>();
          Brabefen.Replicator.Entities.ReplicationMaps.ReplicationMapLocation farmLocation = new Brabefen.Replicator.Entities.ReplicationMaps.ReplicationMapLocation();
          farmLocation.FarmId = Replicator.FarmID;
          farmLocation.ConnectionId = PublishServer.ID;
          farmLocation.Enabled = true;
          farmLocation.Direction = Brabefen.Events.Interfaces.ReplicationMaps.Direction.Publish;

          // Web-application and system maps have no owning repository, so their id and url stay
          // blank.
          if (this.Type == ReplicationMapType.WebApplication || this.Type == ReplicationMapType.System)
          {
            farmLocation.RepositoryId = String.Empty;
            farmLocation.RepositoryUrl = String.Empty;
          }
          else
          {
            // Any other map type reports the owner's repository id and url as its own location.
            farmLocation.RepositoryId = this.MapOwner.RepositoryId;
            farmLocation.RepositoryUrl = this.MapOwner.Url;
          }

          listLocations.Add(farmLocation);

          // One location per bound server. Its repository depends on how the family's root map
          // binds that same server id.
          foreach (ReplicationMapServer mapServer in this.Servers)
          {
            Brabefen.Replicator.Entities.ReplicationMaps.ReplicationMapLocation location = new Brabefen.Replicator.Entities.ReplicationMaps.ReplicationMapLocation();
            location.FarmId = Replicator.FarmID;
            location.ConnectionId = mapServer.ConnectionId;
            location.Enabled = true;
            location.Direction = Brabefen.Events.Interfaces.ReplicationMaps.Direction.Publish;

            string repId = String.Empty;
            string url = String.Empty;

            if (this.Type == ReplicationMapType.WebApplication || this.Type == ReplicationMapType.System)
            {
              repId = String.Empty;
              url = String.Empty;
            }
            else
            {
              // Custom binding is decided on the root map of the family, not on this map, so every
              // map in the family follows the root's binding for a given server.
              var rootMap = ((ReplicationMapFamily)this.Family).RootReplicationMap;
              ReplicationMapServer serverToUse = ((ReplicationMap)rootMap).Servers.GetReplicationMapServerByServerID(mapServer.ServerID);
              // For a custom-bound server, the map server's own destination is used. A map server
              // that is not itself custom bound and has an empty DestinationUrl is given "/".
              if (serverToUse.CustomBound)
              {
                if (!mapServer.CustomBound && mapServer.DestinationUrl.Length == 0)
                  url = "/";
                else
                  url = mapServer.DestinationUrl;
                // Joins the server's site and web ids with a semicolon. Site id A and web id B
                // give "A;B", the same form buildAnchorRepositoryId produces.
                repId = string.Format("{0};{1}", new object[] { mapServer.SiteID, mapServer.WebID });
              }
              else
              {
                // A server without custom binding mirrors the local container, so it reuses the
                // owner's url and repository id.
                url = this.MapOwner.Url;
                repId = this.MapOwner.RepositoryId;
              }
            }

            location.RepositoryId = repId;
            location.RepositoryUrl = url;

            listLocations.Add(location);
          }
        }

        return listLocations;
      }
    }

    internal RuleCollection OutboundRules
    {
      // While inheriting, the rules of the inheritance map are returned and the map's own rules
      // are not loaded. Otherwise the rules are built once for the outbound location and
      // refreshed.
      get
      {
        if (GeneralSettings.TraceInfo)
        {
          GeneralSettings.TraceExecution("ReplicationMap::get_OutboundRules", "Start", ID);
        }
        bool bInheritRules = false;

        //Inheritance Map  Id checked here and if the inheritance maps rules are off make sure inheritance is not in effect
        if (InheritParentSettings)
        {

          if (GeneralSettings.TraceVerbose)
          {
            GeneralSettings.TraceExecution("ReplicationMap::get_OutboundRules", String.Format("Test for Inheritance Map: {0}",
              InheritanceReplicationMapID));
          }

          if (this.InheritanceReplicationMap != null)
          { // perform the inheritance
            if (GeneralSettings.TraceVerbose)
            {
              GeneralSettings.TraceExecution("ReplicationMap::get_OutboundRules", "Inheritance Map Found");
            }
            bInheritRules = true;
          }
          else
          { // check to see if we are inheriting because we have already been deleted
            if (GeneralSettings.TraceVerbose)
            {
              GeneralSettings.TraceExecution("ReplicationMap::get_OutboundRules", "Inheritance Not Map Found");
            }
            // InheritanceReplicationMap returned null, so inheritance cannot be resolved and the
            // read fails with the missing id instead of falling back to local rules.
            throw new ReplicatorException(String.Format("Missing inheritanceMap: {0}", InheritanceReplicationMapID));
          }
        }

        // We check one last time to see if we should inherit settings
        if (bInheritRules)
        {
          // Delegation follows the chain one map at a time. If A inherits from B and B from C, A
          // returns B.OutboundRules, which returns C's rules; the chain stops at a map whose
          // inheritance id is its own.
          if (InheritanceReplicationMapID != ID)
            return (this.InheritanceReplicationMap.OutboundRules);
          else
          {
            // A map that inherits from itself has nothing to inherit. Clearing the flag runs the
            // InheritParentSettings setter's switch-off path, which also marks an inheritance
            // change for postUpdate, and the local rules are then loaded below.
            this.InheritParentSettings = false;
            this.InheritanceReplicationMap = null;
          }
        }

        // load the omap's rule collection
        if (_outboundRules == null)
        {
          // Both stay null when the PublishServer getter throws ReplicatorException for a map with
          // no publish server. The rule collection is then built with null server and database.
          PublishServer ps = null;
          ReplicatorDatabase rd = null;

          try
          {
            ps = PublishServer;
            rd = PublishServer.ReplicatorConfigDatabase;
          }
          catch (ReplicatorException)
          { //this asks for the entity so we can get the PublishServer also, i believe this happens when the map has been deleted but the data store is looking for an entity
          }
          // The replicator is taken from the parent collection when there is one, and null
          // otherwise.
          _outboundRules = new RuleCollection(parentCollection != null ? parentCollection.Replicator : null, ps, Rule.ProcessLocation.Outbound, rd, this);
          _outboundRules.Refresh();
        }

        if (GeneralSettings.TraceInfo)
        {
          GeneralSettings.TraceExecution("ReplicationMap::get_OutboundRules", "End", ID);
        }
        return _outboundRules;
      }
      set
      {
        _outboundRules = value;
      }
    }

    public RuleCollection InboundRules
    {
      // Inbound counterpart of OutboundRules: the same inheritance checks and delegation, with
      // rules built for Rule.ProcessLocation.Inbound when the map holds its own.
      get
      {
        if (GeneralSettings.TraceInfo)
        {
          GeneralSettings.TraceExecution("ReplicationMap::get_InboundRules", "Start", ID);
        }
        bool bInheritRules = false;

        //Inheritance Map  Id checked here and if the inheritance maps rules are off make sure inheritance is not in effect
        if (InheritParentSettings)
        {

          if (GeneralSettings.TraceInfo)
          {
            GeneralSettings.TraceExecution("ReplicationMap::get_InboundRules", String.Format("Test for Inheritance Map: {0}",
              InheritanceReplicationMapID));
          }

          if (this.InheritanceReplicationMap != null)
          { // perform the inheritance
            if (GeneralSettings.TraceInfo)
            {
              GeneralSettings.TraceExecution("ReplicationMap::get_InboundRules", "Inheritance Map Found");
            }
            bInheritRules = true;
          }
          else
          { // check to see if we are inheriting because we have already been deleted
            if (GeneralSettings.TraceInfo)
            {
              GeneralSettings.TraceExecution("ReplicationMap::get_InboundRules", "Inheritance Not Map Found");
            }
            throw new ReplicatorException(String.Format("Missing inheritanceMap: {0}", InheritanceReplicationMapID));
          }
        }

        // We check one last time to see if we should inherit settings
        if (bInheritRules)
        {
          // Same delegation chain as the outbound getter, following InheritanceReplicationMap
          // until a map is reached that inherits from itself.
          if (InheritanceReplicationMapID != ID)
            return (this.InheritanceReplicationMap.InboundRules);
          else
          {
            this.InheritParentSettings = false;
            this.InheritanceReplicationMap = null;
          }
        }
        else
        {
          // Load the Omap's rule collection
          PublishServer ps = null;
          ReplicatorDatabase rd = null;
          try
          {
            ps = PublishServer;
            rd = PublishServer.ReplicatorConfigDatabase;
          }
          catch (ReplicatorException)
          { //this asks for the entity so we can get the PublishServer also, i believe this happens when the map has been deleted but the data store is looking for an entity
          }

          // Built for the inbound process location and then refreshed.
          _inboundRules = new RuleCollection(parentCollection != null ? parentCollection.Replicator : null, ps, Rule.ProcessLocation.Inbound, rd, this);
          _inboundRules.Refresh();
        }

        if (GeneralSettings.TraceInfo)
        {
          GeneralSettings.TraceExecution("ReplicationMap::get_InboundRules", "End", ID);
        }
        return (_inboundRules);
      }

      set
      {
        _inboundRules = value;
      }
    }

    /// <summary>
    /// The map's collection of replication packages.
    /// </summary>
    public ReplicationPackageCollection ReplicationPackages
    {
      // Built once and refreshed. Both parentCollection and parentDatabaseCollection are
      // dereferenced directly, so the map must belong to a collection before this is read.
      get
      {
        if (_replicationPackages == null)
        {
          _replicationPackages = new ReplicationPackageCollection(parentCollection.Replicator,
            parentDatabaseCollection.ReplicatorDatabase, this,
            Guid.Empty, false, true, false);
          _replicationPackages.Refresh();
        }
        return _replicationPackages;
      }
    }

    public ReplicationMapCollection ParentReplicationMaps
    {
      get
      {
        // A plain cast of the base parent collection. It fails if the map sits in another kind of
        // collection.
        return (ReplicationMapCollection)parentCollection;
      }
    }

    #region Properties

    /// <summary>
    /// Write-once for stored maps. Assignments are ignored once the row is no longer new and the id
    /// is set, and EntityId, LoadXML and UpdateFromRemote all go through this setter.
    /// </summary>
    public virtual Guid ID
    {
      get { return (_id); }

      internal set
      {
        // A new row may change its id freely. An existing row only accepts an id while its current
        // one is still empty.
        if (IsNewRow || _id == Guid.Empty)
        {
          _id = value;
        }
      }
    }

    public string AnchorRepositoryId
    {
      // Computed once from SiteID and WebID when empty. Site A with web B gives "A;B", and a
      // site-level map with an empty WebID gives just "A".
      get
      {
        if (String.IsNullOrEmpty(_anchorRepositoryId))
          _anchorRepositoryId = String.Join(";", buildAnchorRepositoryId().ToArray());
        return (_anchorRepositoryId);
      }
      set
      {
        _anchorRepositoryId = value;
      }
    }

    /// <summary>
    /// Virtual, so overriding types can add more parts. The base version skips empty ids, so both
    /// ids empty gives an empty list and an empty anchor.
    /// </summary>
    protected virtual List<string> buildAnchorRepositoryId()
    {
      List<string> _ids = new List<string>();
      if (SiteID != Guid.Empty)
        _ids.Add(SiteID.ToString());
      if (WebID != Guid.Empty)
        _ids.Add(WebID.ToString());
      return _ids;
    }

    /// <summary>
    /// Use the raw id in case it was just taken from the database where its intrinsic id is used and we really
    /// need to know if the record was an inheritance record, otherwise we are just suppose to act as if we were
    /// spelled out corretly in the database
    /// </summary>
    public Guid ResolvedMapID
    {
      // Returns ID when it is set. An unsaved map with an empty ID borrows its inheritance map's
      // resolved id instead. For example, a virtual map inheriting from stored map X reports X's
      // id.
      get
      {
        if (_resolvedMapId == Guid.Empty)
        {
          // A map inheriting from itself with an empty ID stops here and returns empty, which
          // avoids recursing into itself.
          if (ID != Guid.Empty)
            _resolvedMapId = ID;
          else if (!ReferenceEquals(this, InheritanceReplicationMap))
            _resolvedMapId = InheritanceReplicationMap.ResolvedMapID;
        }
        return (_resolvedMapId);
      }
    }

    /// <summary>
    /// The base map resolves every event to itself. The method is virtual so other map types can
    /// pick a different map for a given event.
    /// </summary>
    virtual internal ReplicationMap resolveMap(Event SharePointEvent)
    {
      return (this);
    }

    public bool FamilyExists
    {
      // True when Family resolves to a family. A KeyNotFoundException from the lookup counts as no
      // family; any other exception propagates.
      get
      {
        bool exists = false;
        try
        {
          if (Family != null)
            exists = true;
        }
        catch (KeyNotFoundException)
        {
        }
        return (exists);
      }
    }

    /// <summary>
    /// Gets the map family this map belongs to.  Will explicitly load the map family the first time.
    ///    The family's default classification will be the family's root map default classification.
    /// </summary>
    public Brabefen.Replicator.Interfaces.IReplicationMapFamily Family
    {
      get
      {
        // Reads _publishServer directly instead of the PublishServer getter, so a map without a
        // publish server returns null here instead of throwing.
        if (_family == null && _publishServer != null)
        {
          // Looked up by the local family id, which may differ from FamilyId when the family lives
          // on another publish server.
          _family = PublishServer.AllReplicationMapFamilies.GetMapFamilyByLocalId(_localFamilyId);
          if (_family != null)
          {
            ((ReplicationMapFamily)_family).RootReplicationMap = this.RootReplicationMap;
          }
        }

        return (_family);
      }

      // Besides storing the family, it copies the family's local id and id into this map. When the
      // value is null, reading its ids throws inside the try, so the old ids stay.
      internal set
      {
        if (!ReferenceEquals(_family, value))
        {
          _family = value;
          try
          {
            _localFamilyId = _family.LocalFamilyId;
            _familyId = _family.Id;
          }
          catch
          {
          }
        }
      }
    }

    /// <summary>
    /// Allows us to get the link to our map family when spanning across publish servers
    /// The map family may reside in another database/id due to being a concret map family
    /// </summary>
    public Guid LocalFamilyId
    {
      get
      {
        return (_localFamilyId);
      }
    }

    /// <summary>
    /// Lets callers re-point the family lookup without assigning a family object. The cached
    /// _family is not cleared.
    /// </summary>
    internal void setLocalFamilyId(Guid Id)
    {
      _localFamilyId = Id;
    }

    public virtual Guid FamilyId
    {
      get
      {
        return (_familyId);
      }
      internal set
      {
        _familyId = value;
      }
    }

    internal Guid classificationInternalId
    {
      // Filled from Classification on first read when empty, so reading it can trigger the full
      // classification lookup.
      get
      {
        if (_classificationInternalId == Guid.Empty)
        {
          _classificationInternalId = Classification.InternalId;
        }
        return (_classificationInternalId);
      }
      set
      {
        _classificationInternalId = value;
      }
    }

    internal int classificationId
    {
      // Filled from Classification on first read while it still holds the int.MinValue sentinel.
      get
      {
        if (_classificationId == int.MinValue)
        {
          _classificationId = Classification.Id;
        }
        return (_classificationId);
      }
      set
      {
        _classificationId = value;
      }
    }

    public IClassification Classification
    {
      // Looks the classification up by the integer id when one is known, for example after
      // LoadXML, and by the Guid otherwise. Lookup errors are swallowed, and a failed lookup falls
      // back to the family's classification, which throws if there is no family.
      get
      {
        if (_classification == null)
        {
          if (_classificationId == int.MinValue)
          {
            try
            {
              _classification = this.PublishServer.Classifications[_classificationInternalId];
            }
            catch
            {
            }
          }
          else
          {
            try
            {
              _classification = this.PublishServer.Classifications[_classificationId];
            }
            catch
            {
            }
          }

          if (_classification == null)
          {
            _classification = (Classification)Family.Classification;
          }
        }
        return (_classification);
      }
      // Null is rejected. Only the Guid key is updated; the cached classification object and the
      // integer id are left as they are.
      set
      {
        if (value == null)
          throw (new ArgumentNullException());
        if (_classificationInternalId != value.InternalId)
        {
          _classificationInternalId = value.InternalId;
        }
      }
    }

    public string FamilyName
    {
      // Any failure, such as a missing family, yields an empty string instead of an exception.
      get
      {
        try
        {
          return (Family.Name);
        }
        catch
        {
          return (string.Empty);
        }
      }
    }

    /// <summary>
    /// Gets the name of the parent map.
    /// </summary>
    /// <value>The name of the parent map, or empty String if the parent id is empty or a map cannot be retreived by the parent id.</value>
    public string ParentMapName
    {
      get
      {
        // Any failure gives an empty string, including a missing owner or parent, where
        // dereferencing null throws.
        string retval = string.Empty;
        try
        {
          retval = ParentReplicationMap.Name;
        }
        catch
        {
        }
        return (retval);
      }
    }

    public virtual Guid InheritanceReplicationMapID
    {
      // A plain field accessor. Changing the id does not clear the cached
      // InheritanceReplicationMap, which only follows the id on its next lookup while empty.
      get
      {
        return (this._inheritanceReplicationMapID);
      }
      set
      {
        _inheritanceReplicationMapID = value;
      }
    }

    /// <summary>
    /// Walks up the entity's parents until one has a map in the family, falling back to the family
    /// root when it runs out of parents. For example, a folder with no map of its own checks its
    /// list, then the list's web, and so on.
    /// </summary>
    private static ReplicationMap findMap(ReplicationMapFamily MapFamily, IEntity Entity)
    {
      // if null, pull the public node, this let's us inherit in a folder to list to web manner since they don't use entities so the lookup is based on a limited subset, otherwise the routine
      // starts with object types attacthed to entities and grabs the first type tagged .. so a LIST1 -> FOLDER1 would never be matched inside of the map because you would always be searching at
      // NULL entity for the folder

      if (Entity == null)
        return (ReplicationMap)MapFamily.RootReplicationMap;

      ReplicationMap map = (ReplicationMap)MapFamily.AllReplicationMaps.GetMapForEntity(Entity, false);

      if (map == null)
        map = findMap(MapFamily, Entity.ParentEntity);

      return map;
    }

    public virtual ReplicationMap ParentReplicationMap
    {
      // Fetched by the owner's parent entity within this family. A null result is not cached, so
      // later reads fetch again. An owner with no parent gives null, and a null owner throws.
      get
      {
        if (_parentReplicationMap == null && MapOwner.ParentEntity != null)
        {
          _parentReplicationMap = (ReplicationMap)this.PublishServer.Connection.FetchMapByEntityContainer(MapOwner.ParentEntity, FamilyId, false);
        }
        return (this._parentReplicationMap);
      }
    }

    public virtual ReplicationMap InheritanceReplicationMap
    {
      // Maps that inherit from themselves return this. Others look the map up by (LocalFamilyId,
      // InheritanceReplicationMapID). Lookup errors are logged, not thrown, and the result is
      // cached.
      get
      {
        if (this._inheritanceReplicationMap == null)
        {

          if (GeneralSettings.TraceVerbose)
          {
            GeneralSettings.TraceExecution("ReplicationMap::get_InheritanceReplicationMap", "Start");
          }
          try
          {
            if (this.InheritanceReplicationMapID == this.ID)
            {
              if (GeneralSettings.TraceVerbose)
              {
                GeneralSettings.TraceExecution("ReplicationMap::get_InheritanceReplicationMap", "Me", ID);
              }
              //This Map is the same as inheritance map
              _inheritanceReplicationMap = this;
            }
            else
            {
              if (GeneralSettings.TraceVerbose)
              {
                GeneralSettings.TraceExecution("ReplicationMap::get_InheritanceReplicationMap", String.Format(
                  "Inheritance Map Id: {0}, LocalFamilyId: {1}", InheritanceReplicationMapID, LocalFamilyId));
              }
              this._inheritanceReplicationMap = this.PublishServer.AllReplicationMaps.getMapByID(this.LocalFamilyId, this.InheritanceReplicationMapID);
            }
          }
          catch (Exception ex)
          {
            ReplicatorException.LogErrorException(ex);
          }
          // Reached when the lookup found nothing or failed. The map then falls back to being its
          // own inheritance map.
          if (this._inheritanceReplicationMap == null)
          {
            if (GeneralSettings.TraceVerbose)
            {
              GeneralSettings.TraceExecution("ReplicationMap::get_InheritanceReplicationMap", "Unable to find inheritanceMap, setting to Me.");
            }
            //If we did not find the inheritance map assume I am the inheritance map
            this._inheritanceReplicationMap = this;
            // Re-pointing the id makes the fallback permanent. Later reads, and the rule and event
            // getters, then treat the map as inheriting from itself.
            this.InheritanceReplicationMapID = this.ID;
          }

          if (GeneralSettings.TraceVerbose)
          {
            GeneralSettings.TraceExecution("ReplicationMap::get_InheritanceReplicationMap", "End");
          }
        }
        return (this._inheritanceReplicationMap);
      }
      internal set
      {
        // Recorded on every assignment, even when the reference below turns out to be unchanged.
        this._previousInheritanceMapID = this.InheritanceReplicationMapID;
        // Assigning the map already cached does nothing else, so _inheritanceChange is not raised.
        if (!ReferenceEquals(value, this._inheritanceReplicationMap))
        {
          if (value != null)
          {
            InheritanceReplicationMapID = value.ResolvedMapID; //Needed where packagefilereplicationmaps inherit but maintain a unique field, need 
            //all maps heading down the chain to become clearly inherited.
            this._inheritParentSettings = true;
            // Goes through the Family setter, so the local family id and family id follow the
            // inheritance map's family.
            this.Family = value.Family;
            this._inheritanceReplicationMap = value;
            // Assigned to the field, so the PublishServer setter's Replicator and _virtualServerID
            // updates do not run here.
            this._publishServer = value.PublishServer;
            if (this._rootReplicationMap == null)
            {
              // The root map is only borrowed when none is cached yet; an existing root map is
              // kept.
              this._rootReplicationMap = value.RootReplicationMap;
            }
            // An inheriting map resets its own system events to the defaults and binds to all
            // servers. Enabled and FullReplication are then both taken from the inheritance map's
            // FullReplication value.
            this.SelectedSystemEvents.SelectAllDefaultEvents();
            this.Servers.SelectAllServers();
            this.Enabled = value.FullReplication;
            FullReplication = value.FullReplication;
          }
          else
          {
            // Clearing the inheritance map points the map back at itself, using the same
            // convention Create uses.
            InheritanceReplicationMapID = ID;
            this._inheritParentSettings = false;
            this._inheritanceReplicationMap = this;
          }
          // Picked up by postUpdate, which passes the new inheritance map to inheriting child
          // maps.
          this._inheritanceChange = true;
        }
      }
    }

    public virtual IEntity MapOwner
    {
      // Resolved through AnchorRepositoryId, which is built from SiteID and WebID, so it is only
      // empty when both ids are empty, as for a web application map. In that case the publish
      // server's own entity becomes the owner, and failures leave the owner null.
      get
      {
        if (_mapOwner == null) //No archor entity(the ability to have our own custom NEW implementation or Entity)
        {
          if (!String.IsNullOrEmpty(AnchorRepositoryId))
          {
            _mapOwner = PublishServer.Connection.FetchEntityByRepositoryId(AnchorRepositoryId, false);
          }
          else
          {
            try
            {
              _mapOwner = PublishServer.Entity;
            }
            catch
            {
            }
          }
        }

        return (_mapOwner);
      }

      internal set
      {
        // Assigning the same reference again does nothing.
        if (!ReferenceEquals(_mapOwner, value))
        {
          _mapOwner = value;
          // The anchor is reset to the new owner's repository id and cleared for null, so MapOwner
          // resolves consistently if the owner is dropped later.
          _anchorRepositoryId = null;
          if (_mapOwner != null)
            _anchorRepositoryId = _mapOwner.RepositoryId;
          // The site and web ids come from the owner's place in the hierarchy. For a list owner,
          // WebID is the parent web's id and SiteID is that web's site id. Owners of any other
          // kind, including null, clear both.
          if (value is IWebEntity)
          {
            WebID = value.EntityId;
            SiteID = ((ReplicatorWebEntity)value).ParentSite.EntityId;
          }
          else if (value is ReplicatorSiteEntity)
          {
            WebID = Guid.Empty;
            SiteID = ((ReplicatorSiteEntity)value).EntityId;
          }
          else if (value is ReplicatorListEntity)
          {
            ReplicatorWebEntity pWeb = ((ReplicatorListEntity)value).ParentWeb;
            WebID = pWeb.EntityId;
            SiteID = pWeb.ParentSite.EntityId;
          }
          else if (value is ReplicatorFolderEntity)
          {
            ReplicatorWebEntity pWeb = ((ReplicatorFolderEntity)value).ParentList.ParentWeb;
            WebID = pWeb.EntityId;
            SiteID = pWeb.ParentSite.EntityId;
          }
          else
          {
            WebID = Guid.Empty;
            SiteID = Guid.Empty;
          }
        }
      }
    }

    internal virtual Guid VirtualServerID
    {
      // Always returns the publish server's id. The setter only stores a value that this getter
      // never reads.
      get
      {
        return PublishServer.ID;
      }
      set
      {
        _virtualServerID = value;
      }
    }

    public virtual Site Site
    {
      // Requires the publish server to be an SPPublishServer, since the cast throws otherwise. The
      // site is looked up by SiteID once and cached, so a later SiteID change does not refresh it.
      get
      {
        if (_site == null)
        {
          _site = ((SPPublishServer)PublishServer).Sites[SiteID];
        }
        return (_site);
      }
      internal set
      {
        // A non-null site also overwrites SiteID, keeping the two in step.
        _site = value;
        if (_site != null)
        {
          _siteID = _site.ID;
        }
      }
    }

    public Guid SiteID
    {
      get
      {
        return _siteID;
      }
      internal set
      {
        _siteID = value;
      }
    }

    public Guid WebID
    {
      get
      {
        return _webID;
      }
      internal set
      {
        _webID = value;
      }
    }

    internal Guid MapTemplateId
    {
      get
      {
        return (_mapTemplateId);
      }
      set
      {
        _mapTemplateId = value;
      }
    }

    public virtual string ParentRelativeUrl
    {
      get;
      internal set;
    }

    /// <summary>
    /// provides the url to the ConfigureMap.aspx page
    /// </summary>
    public virtual string ConfigureURL
    {
      // Builds the map's configuration page link from the family id and anchor id, for example
      // "ConfigureMap.aspx?FamilyId=F&ContainerId=A;B". Failures give an empty string.
      get
      {
        string retval = string.Empty;
        try
        {
          retval = string.Format("ConfigureMap.aspx?FamilyId={0}&ContainerId={1}", FamilyId, AnchorRepositoryId);
        }
        catch
        {
        }
        return (retval);
      }
    }

    public string QueueMapURL
    {
      // Same query string as ConfigureURL, but pointing at the replication report page.
      get
      {
        string retval = string.Empty;
        try
        {
          retval = string.Format("ReplicationReport.aspx?FamilyId={0}&ContainerId={1}", FamilyId, AnchorRepositoryId);
        }
        catch
        { }
        return retval;
      }
    }

    public string ConfigureRulesURL
    {
      // Root-level maps link to their own rules. A map with a parent map links to its inheritance
      // map's family and container instead. Errors, such as a missing owner, give an empty string.
      get
      {
        string retval = string.Empty;
        try
        {
          Guid familyId = FamilyId;
          string repositoryId = AnchorRepositoryId;
          if (ParentReplicationMap != null)
          {
            familyId = InheritanceReplicationMap.FamilyId;
            repositoryId = InheritanceReplicationMap.AnchorRepositoryId;
          }
          retval = string.Format("ReplicationRules.aspx?FamilyId={0}&ContainerId={1}",
            familyId, repositoryId);
        }
        catch
        {
        }
        return (retval);
      }
    }

    public bool InitialReplicationPerformed
    {
      get { return _initialReplicationPerformed; }
      set { _initialReplicationPerformed = value; }
    }

    public virtual bool Enabled
    {
      // A plain flag. Delete(false) on a non-root map and ResetMap on a root map are the paths in
      // this class that change it.
      get { return _enabled; }
      set
      {
        _enabled = value;
      }
    }

    internal string TypeAsString
    {
      // Labels used in Name. Types other than the five concrete container kinds give an empty
      // label.
      get
      {
        switch (Type)
        {
          case ReplicationMapType.Folder:
            return ("Folder");
          case ReplicationMapType.List:
            return ("List");
          case ReplicationMapType.WebSite:
            return ("Web Site");
          case ReplicationMapType.SiteCollection:
            return ("Site Collection");
          case ReplicationMapType.WebApplication:
            return ("Web Application");
          default:
            return (System.String.Empty);
        }
      }
    }

    public virtual string Name
    {
      // Combines family name, url and type label, for example "Docs - /sites/a - List". Any
      // failure, such as a missing family or owner, gives an empty string. Names cannot be
      // assigned.
      get
      {
        try
        {
          return (string.Format("{0} - {1} - {2}", Family.Name, Url, TypeAsString));
        }
        catch
        {
          return (string.Empty);
        }
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    /// <summary>
    /// Marks inherited settings as already copied, so loadSettings will not overwrite the current
    /// values.
    /// </summary>
    internal void markSettingsLoaded()
    {
      _settingsLoaded = true;
    }

    /// <summary>
    /// The next read of ColumnMatching, FullReplication or ListRemapID copies those values again
    /// from the inheritance map.
    /// </summary>
    internal void forceReloadSettings()
    {
      _settingsLoaded = false;
    }

    /// <summary>
    /// Copies ColumnMatching, ListRemapID and FullReplication from the inheritance map once,
    /// calling MarkDirty for each value that differs. An exception is swallowed before the flag is
    /// set, so the copy is tried again on the next read.
    /// </summary>
    internal void loadSettings()
    {
      try
      {
        // Root maps, maps not inheriting and maps inheriting from themselves keep their own
        // values; they only get the flag set.
        if (!_settingsLoaded && InheritParentSettings && !IsRootMap && !ReferenceEquals(this, InheritanceReplicationMap))
        {
          if (_columnMatching != InheritanceReplicationMap.ColumnMatching)
          {
            _columnMatching = InheritanceReplicationMap.ColumnMatching;
            MarkDirty();
          }
          if (_listRemapID != InheritanceReplicationMap.ListRemapID)
          {
            _listRemapID = InheritanceReplicationMap.ListRemapID;
            MarkDirty();
          }
          if (_fullReplication != InheritanceReplicationMap.FullReplication)
          {
            _fullReplication = InheritanceReplicationMap.FullReplication;
            MarkDirty();
          }
        }
        // Set even when nothing was copied, so later reads stop trying until forceReloadSettings.
        _settingsLoaded = true;
      }
      catch
      {
      }
    }

    public virtual bool IsValid
    {
      // Always false in the base type.
      get
      {
        //True if I contain valid values
        return (false);
      }
    }

    /// <summary>
    /// True if this map is not stored in the database
    /// </summary>
    public bool IsVirtualMap
    {
      get
      {
        // An empty ID means the map was never saved; saveState assigns the id.
        return (ID == Guid.Empty);
      }
    }

    public bool IsRootMap
    {
      get
      {
        // Also true when both ids are empty, so an unsaved map without a family counts as a root
        // map.
        return (this.FamilyId == this.ID);
      }
    }

    #endregion

    #region Members

    internal int MapVersion
    {
      get
      {
        return (_mapVersion);
      }
      set
      {
        _mapVersion = value;
      }
    }

    internal bool mapWasDeserialized
    {
      get
      {
        return (this._mapWasDeserialized);
      }
      set
      {
        this._mapWasDeserialized = value;
      }
    }

    protected bool useInheritedSettings
    {
      // InheritParentSettings is only honoured here while the map is not flagged as deserialized.
      get
      {
        // Any settings that a map can inherit is wrapper for the inheritance check
        // Except when the map is being deserialized at which point no inheritance
        // should be used when loading setting
        return InheritParentSettings && !this._mapWasDeserialized;
      }
    }

    public virtual bool InheritParentSettings
    {
      // The setter has side effects beyond the flag. A real change marks an inheritance change.
      // While that change is pending and the map is not a root map, turning it on links to the
      // parent's inheritance map, and turning it off copies the inherited settings locally.
      get
      {
        return (this._inheritParentSettings);
      }
      set
      {
        if (this._inheritParentSettings != value)
        {
          this._inheritanceChange = true;
          this._inheritParentSettings = value;
          this._previousInheritanceMapID = this.InheritanceReplicationMapID;
        }
        // This runs while _inheritanceChange is still pending from any earlier change, even if
        // value equals the current flag, until postUpdate clears it.
        if (this._inheritanceChange && !this.IsRootMap)
        {
          if (value)
          {
            //set up for inheritance
            this._selectedEvents = null;
            this.Servers.SelectAllServers();
            // Chains collapse to the nearest map that holds its own settings. A folder under a
            // list that inherits from web W gets W as its inheritance map, not the list. A missing
            // parent map throws here.
            this.InheritanceReplicationMap = this.ParentReplicationMap.InheritanceReplicationMap;
            // Cached local rules are cleared so they no longer apply once the map reads its rules
            // from the inheritance map.
            if (_outboundRules != null)
              this._outboundRules.Clear(true);
            if (_inboundRules != null)
              this._inboundRules.Clear(true);
          }
          else
          {
            //copy all objects 
            this.SelectedEvents.ReadOnly = false;
            // Only a map that really pointed elsewhere has anything to copy. A map inheriting from
            // itself just breaks the link.
            if (this.ID != this.InheritanceReplicationMapID)
            {
              SelectedEvents.Copy(this.InheritanceReplicationMap.SelectedEvents);
              if (InheritanceReplicationMap.EventSettings != null)
              {
                // The settings are copied through their XML form, so this map gets its own
                // EventSettings object instead of sharing the inheritance map's.
                EventSettings = EventSettings.LoadSettings(InheritanceReplicationMap.EventSettings.XML);
              }
              if (!this.IsRootMap)
              {
                // Don't copy Server B/C map is already copied and I want to perserve
                // bindings where they are different
                OutboundRules.Copy(InheritanceReplicationMap.OutboundRules, false, false);
                InboundRules.Copy(InheritanceReplicationMap.InboundRules, false, false);
              }
            }
            // The link is broken last, after the copies have read from the old inheritance map.
            InheritanceReplicationMapID = ID;
            InheritanceReplicationMap = null;
          }
        }
      }
    }

    public virtual RuleCollection Rules
    {
      // Built once on first read and refreshed. An ApplicationException is rethrown as a
      // ReplicatorException with the same message, carrying the original's inner exception rather
      // than the ApplicationException itself.
      get
      {
        try
        {
          if (_Rules == null)
          {
            _Rules = new RuleCollection(this.PublishServer.Replicator, this.PublishServer, this.PublishServer.ReplicatorConfigDatabase, this);
            this._Rules.Refresh();
          }
          return (_Rules);
        }
        catch (ApplicationException exc)
        {
          Exception inner = null;
          if (exc.InnerException != null)
            inner = exc.InnerException;
          throw (new ReplicatorException(exc.Message, inner));
        }
      }
    }

    internal int RulesCount // returns how many are currently loaded in the inmemory container
    {
      get
      {
        // Reads Rules, so the first call also loads the collection.
        return (this.Rules.Count);
      }
    }

    public virtual bool ColumnMatching
    {
      // loadSettings runs first, so an inheriting map reports its inheritance map's value unless
      // settings were already marked loaded.
      get
      {
        loadSettings();
        try
        {
          return (this._columnMatching);
        }
        catch
        {
          return (true);
        }
      }
      set
      {
        this._columnMatching = value;
      }
    }

    public virtual bool FullReplication
    {
      // Same loadSettings step as ColumnMatching before the field is returned.
      get
      {
        loadSettings();
        return (this._fullReplication);
      }
      set
      {
        this._fullReplication = value;
      }
    }

    public virtual ReplicationMapType Type
    {
      // Stored in the row-bound field; LoadXML sets the field directly.
      get
      {
        return (this._type);
      }
      internal set
      {
        this._type = value;
      }
    }

    /// <summary>
    /// Key to datastore
    /// </summary>

    public Guid ListRemapID
    {
      get
      {
        // Runs loadSettings first, so an inheriting map uses its inheritance map's list mapping
        // key.
        loadSettings();
        return this._listRemapID;
      }

      set
      {
        this._listRemapID = value;
      }
    }

    internal bool AllowMapEvents
    {
      // Saves for one map can be made silent this way. SystemUpdate, DeleteWithoutEvent and
      // UpdateWithoutEvent switch it off around their Update or Delete calls.
      get
      {
        return (this._allowMapEvents);
      }
      set
      {
        this._allowMapEvents = value;
      }
    }

    public PublishServer PublishServer
    {
      get
      {
        // A map with no publish server attached fails here with the MISSING_WA_CONTEXT resource
        // text, at Information level.
        if (_publishServer == null)
          ReplicatorException.ThrowException(ResourceText.GetString("MISSING_WA_CONTEXT"), ReplicatorException.Level.Information);

        return _publishServer;
      }
      // Besides storing the server, it refreshes Replicator and _virtualServerID from it. A null
      // value throws when its Replicator is read.
      internal set
      {
        _publishServer = value;
        Replicator = _publishServer.Replicator;
        _virtualServerID = value.ID;
      }
    }

    public virtual string Url
    {
      // Delegates to the owner, so it throws when MapOwner cannot be resolved. Assignments are
      // ignored.
      get { return MapOwner.Url; }
      set { }
    }
    #endregion

    #region EventSettings
    /// <summary>
    /// Provide simple API to bind with UI 
    /// </summary>
    public EventSettings EventSettings
    {
      // A map holding its own settings deserializes them from the stored field on first read and
      // then returns the cached object.
      get
      {
        if (InheritParentSettings && !ReferenceEquals(this, this.InheritanceReplicationMap))
        {
          if (InheritanceReplicationMap != null)
            _eventSettings = InheritanceReplicationMap.EventSettings;
        }
        else if (_deserializedEventSettings == null)
        {
          _deserializedEventSettings = deserializeEventSettings();
        }
        return _deserializedEventSettings;
      }
      // Replaces the object form only. saveState turns it back into bytes on the next save.
      internal set
      {
        _deserializedEventSettings = value;
      }
    }

    /// <summary>
    /// An empty or DBNull field gives a fresh default EventSettings. So does a byte array whose
    /// contents are not an EventSettings.
    /// </summary>
    private EventSettings deserializeEventSettings()
    {
      EventSettings eSettings;
      if (_eventSettings != null && !(_eventSettings is DBNull))
      {
        ReplicationBinaryFormatter bf = ReplicationBinaryFormatter.Create();
        object deserializedSettings = null;
        if (_eventSettings is byte[])
        {
          using (MemoryStream ms = new MemoryStream((byte[])_eventSettings))
          {
            // The binder is attached before Deserialize, so type lookup for the stored bytes goes
            // through ReplicatorDataStoreBinder.
            bf.Binder = new Lorvevex.Replicator.Data.ReplicatorDataStoreBinder();
            deserializedSettings = bf.Deserialize(ms);
          }
        }
        // A value of any type other than a byte array leaves deserializedSettings null, which also
        // ends in a fresh default.
        if (deserializedSettings is EventSettings)
          eSettings = (EventSettings)deserializedSettings;
        else
          eSettings = new EventSettings();
      }
      else
      {
        eSettings = new EventSettings(); //Creates a copy of System wiredup eventsttings in proper order to pase into UI without any effort
      }
      return eSettings;
    }

    private void serializeEventSettings()
    {
      // Does nothing while no object form exists, so a stored byte value stays as it is.
      if (_deserializedEventSettings != null)
      {
        using (MemoryStream ms = new MemoryStream())
        {
          BinaryFormatter bf = new BinaryFormatter();
          bf.Serialize(ms, _deserializedEventSettings);
          ms.Close();
          // On a MemoryStream, GetBuffer still works after Close and returns the stream's
          // underlying array.
          _eventSettings = ms.GetBuffer();
        }
      }
    }
    #endregion

    public int AllRulesCount
    {
      // Follows the inheritance chain to the map that holds its own settings and counts its Rules
      // collection. If A inherits from B and B from itself, A reports B.RulesCount.
      get
      {
        int count = 0;
        if (InheritParentSettings && !ReferenceEquals(this.InheritanceReplicationMap, this))
        {
          count = count + this.InheritanceReplicationMap.AllRulesCount;
        }
        else
          count = this.RulesCount;
        return count;
      }
    }

    internal bool OkToQueueEvent(IList EventsToQueue, IList EventsToExclude, int EventID)
    {
      // Checks against this map's own selections.
      return (OkToQueueEvent(EventsToQueue, EventsToExclude, EventID, this));
    }

    /// <summary>
    /// Decides whether an event id may be queued. Direct add and update ids count as their plain
    /// forms. An exclusion list wins over everything, an explicit queue list decides on its own,
    /// and otherwise the map's selected events and then its system events are searched.
    /// </summary>
    internal bool OkToQueueEvent(IList EventsToQueue, IList EventsToExclude, int EventID, ReplicationMap Map)
    {
      bool retval = false;
      // Normalising first means exclusion and queue lists only need the plain ids.
      // ITEMUPDATEDDIRECT is rejected when ITEMUPDATED is in EventsToExclude.
      if (EventID == SharePointEvents.Event.ITEMADDEDDIRECT)
        EventID = SharePointEvents.Event.ITEMADDED;
      else if (EventID == SharePointEvents.Event.ITEMUPDATEDDIRECT)
        EventID = SharePointEvents.Event.ITEMUPDATED;
      // if null prevent replication o stream lined events
      if (EventsToExclude != null && EventsToExclude.Contains(EventID))
        return (false);
      // When a queue list is given, the map's own selections are not consulted at all.
      if (EventsToQueue != null)
      {
        retval = EventsToQueue.Contains(EventID);
      }
      else
      {
        try
        {
          // Finding the event is all that counts. A lookup that throws ReplicatorException is
          // treated as not selected.
          ReplicationMapEvent rme = (ReplicationMapEvent)Map.SelectedEvents.GetEventByID(EventID);
          retval = true;
        }
        catch (ReplicatorException)
        {
        }
        // Check System Events as well
        if (!retval)
        {
          try
          {
            ReplicationMapEvent rme = (ReplicationMapEvent)Map.SelectedSystemEvents.GetEventByID(EventID);
            retval = true;
          }
          catch (ReplicatorException)
          {
          }
        }
      }

      return (retval);
    }
    /// <summary>
    /// No-op in the base type; map types that queue content override it. PerformFullReplication
    /// calls it after the map's own add event.
    /// </summary>
    protected virtual void queueEvents(List<Server> Servers, IList EventsToQueue, IList EventsToExclude, bool QueueListItemVersions,
      string ListTitle, bool ClearList, int ListItemID, bool ClearPage, string QueueSetName, EventSettings EventSettings,
      string SequenceKey, IClassification Classification)
    {
    }

    public virtual string DefaultSequencneKey
    {
      get
      {
        // Used by PerformFullReplication when no usable sequence key is supplied.
        return SiteID.ToString();
      }
    }

    /// <summary>
    /// Overload that uses the map's site id as the sequence key.
    /// </summary>
    public ReplicationMap PerformFullReplication(bool QueueEvents, List<Server> Servers, LogicalContainerType IncludeChildTypes, IList EventsToQueue, IList EventsToExclude,
      bool QueueListItemVersions, string ListTitle, bool ClearList, int ListItemID, bool ClearPage, string QueueSetName, EventSettings EventSettings, IClassification Classification)
    {
      //The sequence key MUST be something valid or a one off GUID, otherwise, it's a bit damn slow to group them up
      return PerformFullReplication(QueueEvents, Servers, IncludeChildTypes, EventsToQueue, EventsToExclude,
        QueueListItemVersions, ListTitle, ClearList, ListItemID, ClearPage, QueueSetName, EventSettings, SiteID.ToString(), Classification);
    }

    /// <summary>
    /// Queues this map's events and then walks child maps, including folder maps, whose container
    /// type matches IncludeChildTypes. It returns this map, or the result of the last child call
    /// that did not throw.
    /// </summary>
    public ReplicationMap PerformFullReplication(bool QueueEvents, List<Server> Servers, LogicalContainerType IncludeChildTypes, IList EventsToQueue, IList EventsToExclude,
      bool QueueListItemVersions, string ListTitle, bool ClearList, int ListItemID, bool ClearPage, string QueueSetName, EventSettings EventSettings, string SequenceKey, IClassification Classification)
    {
      if (Servers == null)
        throw (new ArgumentNullException("Servers"));
      if (!PublishServer.Enabled)
        throw (new ReplicatorException(ResourceText.GetString("ERR_WEBAPP_NOT_ENABLED")));
      // A null, empty or empty-Guid key is replaced by the map's default key.
      if (SequenceKey == null || SequenceKey == String.Empty || SequenceKey == Guid.Empty.ToString())
      {
        SequenceKey = DefaultSequencneKey;
      }
      ReplicationMap rmOut = this;
      // A missing name becomes the short date, short time, "UTC" and then the map name, so all
      // events of one run share a queue set.
      if (QueueSetName == null || QueueSetName == String.Empty)
        QueueSetName = String.Format("{1} {2} UTC - {0}", Name, DateTime.UtcNow.ToShortDateString(), DateTime.UtcNow.ToShortTimeString());

      if (QueueEvents)
      {
        Console.WriteLine(Name);
        // The map's own add event is queued only when map add or map update events are allowed by
        // the given lists or the map's selections.
        if (OkToQueueEvent(EventsToQueue, EventsToExclude, Event.MAPUPDATED) || OkToQueueEvent(EventsToQueue, EventsToExclude, Event.MAPADDED))
          QueueAddEvent(Servers, true, QueueSetName, EventSettings, Classification);
        queueEvents(Servers, EventsToQueue, EventsToExclude, QueueListItemVersions,
          ListTitle, ClearList, ListItemID, ClearPage, QueueSetName, EventSettings, SequenceKey, Classification);
      }

      foreach (ReplicationMap childMap in GetReplicationMaps(false))
      {
        // LogicalContainerType.None stops the walk at this map. A mask of List and Folder skips a
        // child web map because its type bits are not all in the mask, and that web's descendants
        // are not visited either.
        if (IncludeChildTypes != LogicalContainerType.None)
        {
          if (IncludeChildTypes == LogicalContainerType.All || (IncludeChildTypes & childMap.LogicalContainerType) == childMap.LogicalContainerType)
          {
            try
            {
              rmOut = childMap.PerformFullReplication(((childMap.LogicalContainerType & IncludeChildTypes)
                == childMap.LogicalContainerType) || IncludeChildTypes == LogicalContainerType.All,
                Servers, IncludeChildTypes, EventsToQueue, EventsToExclude, QueueListItemVersions,
                ListTitle, ClearList, ListItemID, ClearPage, QueueSetName, EventSettings, SequenceKey, Classification);
            }
            catch (Exception err)
            {
              // A failing child is logged and the loop goes on with its siblings.
              ReplicatorException.LogException(err, "Queue Map Error");
            }
          }
        }
      }

      // Reported once per map in the walk, including each child that recurses, with the number of
      // target servers.
      ReplicatorTelemetry.QueueReplication(true, Servers.Count);

      return rmOut;
    }

    // this object should not even be needed instead each map should just take the predefined(old) visible/supported lists but hold a change collection which it the user has changed
    // currently the binding includes the ID's of the actua map so removing the visible is fine beacuse the ID is stored with the selected collection ; and because you have to define
    // a visible collection before making a new selected collection; in the old version the comparison would happen no matter if it existsted or not but now the saving code knows if its
    // the same or different therefore we just have to modify for each map what the collection looks like from the start
    internal ReplicatorEventsCollection VisibleEvents
    {
      get
      {
        // Built once from the supported events whose Visible flag is set. Later changes to
        // SupportedEvents are not reflected.
        if (_visibleEvents == null)
        {
          _visibleEvents = new ReplicatorEventsCollection();
          foreach (ReplicatorEvent current in SupportedEvents)
          {
            if (current.Visible)
            {
              _visibleEvents.addObject(current);
            }
          }
        }
        return (_visibleEvents);
      }
    }

    /// <summary>
    /// Sharepoint can pick and choose which events a list maps supported group & hence the event
    /// itself will jump from the SupportedSPEvents array to the supported array & cause the visible
    /// array to be removed, its not always going to be the same because some map types still arent
    /// based on the new SharePoint connection API so they just go straight to the visible array instead
    /// </summary>
    public ReplicatorEventsCollection SupportedEvents
    {
      get
      {
        // Filled only for map types that report queueable event groups. The list then holds every
        // SharePoint-type event from the global list, not just those groups.
        if (_supportedEvents == null) // load the defaults
        {
          _supportedEvents = new ReplicatorEventsCollection();

          if (this.QueueableEventGroups != null && this.QueueableEventGroups.Length > 0)
          {
            foreach (ReplicatorEvent currentEvent in Replicator.ReplicatorEventsList)
            {
              if (currentEvent.EventType == ReplicatorEvent.ReplicatorEventType.SharePoint)
                _supportedEvents.addObject(currentEvent);
            }
          }
        }
        return (_supportedEvents);
      }
    }

    internal ReplicatorEventsCollection SupportedSystemEvents
    {
      get
      {
        // Eleven fixed entries, all in the system event group. The last argument is true only for
        // the three list-item entries.
        if (_supportedSystemEvents == null)
        {
          _supportedSystemEvents = new ReplicatorEventsCollection();

          _supportedSystemEvents.Add(SharePointEvents.Event.MAPADDED, EventGroupIds.SystemEvents, "ReplicationMapAdd", "ReplicationMapAdd", string.Empty, string.Empty, string.Empty, false);
          _supportedSystemEvents.Add(SharePointEvents.Event.MAPUPDATED, EventGroupIds.SystemEvents, "ReplicationMapUpdate", "ReplicationMapUpdate", string.Empty, string.Empty, string.Empty, false);
          _supportedSystemEvents.Add(SharePointEvents.Event.MAPDELETED, EventGroupIds.SystemEvents, "ReplicationMapDelete", "ReplicationMapDelete", string.Empty, string.Empty, string.Empty, false);
          _supportedSystemEvents.Add(SharePointEvents.Event.FAMILYADDED, EventGroupIds.SystemEvents, "MapFamilyAdd", "MapFamilyAdd", string.Empty, string.Empty, string.Empty, false);
          _supportedSystemEvents.Add(SharePointEvents.Event.FAMILYUPDATED, EventGroupIds.SystemEvents, "MapFamilyUpdate", "MapFamilyUpdate", string.Empty, string.Empty, string.Empty, false);
          _supportedSystemEvents.Add(SharePointEvents.Event.FAMILYDELETED, EventGroupIds.SystemEvents, "MapFamilyDelete", "MapFamilyDelete", string.Empty, string.Empty, string.Empty, false);

          _supportedSystemEvents.Add(SharePointEvents.Event.LISTCLEAR, EventGroupIds.SystemEvents, "ListClear", "ListClear", string.Empty, string.Empty, string.Empty, true);
          _supportedSystemEvents.Add(SharePointEvents.Event.QUEUEVERSIONSLISTITEM, EventGroupIds.SystemEvents, "ListItemQueueVersions", "ListItemQueueVersions", string.Empty, string.Empty, string.Empty, true);
          _supportedSystemEvents.Add(SharePointEvents.Event.DELETERULEFORLISTITEM,EventGroupIds.SystemEvents, "ListItemDeleteRule", "ListItemDeleteRule", string.Empty, string.Empty, string.Empty, true);
          _supportedSystemEvents.Add(SharePointEvents.Event.ADMINSETTINGSUPDATE, EventGroupIds.SystemEvents, "AdminFarmSettingsUpdate", "Administrative Farm Settings Update", string.Empty, string.Empty, string.Empty, false);
          _supportedSystemEvents.Add(SharePointEvents.Event.KPIRESULTSUPDATE, EventGroupIds.SystemEvents, "KPIResultsUpdate", "Replicator KPI Results Update", string.Empty, string.Empty, string.Empty, false);
        }
        return (_supportedSystemEvents);
      }
    }

    public ReplicationMapEventCollection SelectedEvents
    {
      // Built once on first read. An inheriting map gets a read-only copy of its inheritance map's
      // selection, and any other map loads its own stored selection, which new rows start with all
      // default events selected. An ApplicationException is rethrown as a ReplicatorException.
      get
      {
        try
        {
          if (GeneralSettings.TraceVerbose)
          {
            GeneralSettings.TraceExecution("ReplicationMap::get_SelectedEvents", "Start", ID);
          }

          if (_selectedEvents == null)
          {
            bool inherit = false;
            if (InheritParentSettings)
            {

              if (GeneralSettings.TraceVerbose)
              {
                GeneralSettings.TraceExecution("ReplicationMap::get_SelectedEvents", String.Format("Test for Inheritance Map: {0}",
                  InheritanceReplicationMapID));
              }
              // is the inheritance map around
              if (this.InheritanceReplicationMap != null)
              { // perform the inheritance
                if (GeneralSettings.TraceVerbose)
                {
                  GeneralSettings.TraceExecution("ReplicationMap::get_SelectedEvents", "Inheritance Map Found");
                }
                inherit = true;
              }
              else
              { // check to see if we are inheriting because we have already been deleted
                if (GeneralSettings.TraceVerbose)
                {
                  GeneralSettings.TraceExecution("ReplicationMap::get_SelectedEvents", "Inheritance Not Map Found");
                }
                // InheritanceReplicationMap returned null, so the selection cannot be copied and
                // the read fails with the missing id.
                throw new ReplicatorException(String.Format("Missing inheritanceMap: {0}", InheritanceReplicationMapID));
              }
            }

            if (inherit)
            {
              if (GeneralSettings.TraceVerbose)
              {
                GeneralSettings.TraceExecution("ReplicationMap::get_SelectedEvents", "Loading Inherited Selected Events");
              }
              _selectedEvents = new ReplicationMapEventCollection(ReplicatorEvent.ReplicatorEventType.SharePoint, SupportedEvents,
                parentCollection?.Replicator, parentDatabaseCollection?.ReplicatorDatabase, this);
              _selectedEvents.Copy(this.InheritanceReplicationMap.SelectedEvents);
              // Read-only so edits cannot be made to a copy that postUpdate will throw away.
              _selectedEvents.ReadOnly = true;
            }
            else
            {
              if (GeneralSettings.TraceVerbose)
              {
                GeneralSettings.TraceExecution("ReplicationMap::get_SelectedEvents", "Loading Local Selected Events");
              }
              _selectedEvents = new ReplicationMapEventCollection(ReplicatorEvent.ReplicatorEventType.SharePoint, SupportedEvents,
                parentCollection?.Replicator, parentDatabaseCollection?.ReplicatorDatabase, this);
              _selectedEvents.Refresh();
              _selectedEvents.ReadOnly = false;
              // Only a new row gets the defaults. A stored map keeps exactly what was loaded, even
              // if that is nothing.
              if (IsNewRow)
              {
                _selectedEvents.SelectAllDefaultEvents();
              }
            }
          }

          if (GeneralSettings.TraceVerbose)
          {
            GeneralSettings.TraceExecution("ReplicationMap::get_SelectedEvents", "End");
          }
          return (_selectedEvents);
        }
        catch (ApplicationException exc)
        {
          Exception inner = null;
          if (exc.InnerException != null)
            inner = exc.InnerException;
          throw (new ReplicatorException(exc.Message, inner));
        }
      }
      internal set
      {
        _selectedEvents = value;
      }
    }

    public ReplicationMapEventCollection SelectedSystemEvents
    {
      // Unlike SelectedEvents, this is never inherited. It is loaded from this map's stored data,
      // with defaults for new rows, and an ApplicationException is rethrown as a
      // ReplicatorException.
      get
      {
        try
        {
          if (_selectedSystemEvents == null)
          {
            _selectedSystemEvents = new ReplicationMapSystemEventCollection(null, parentDatabaseCollection?.ReplicatorDatabase, this);

            _selectedSystemEvents.Refresh();
            if (IsNewRow)
            {
              _selectedSystemEvents.SelectAllDefaultEvents();
            }
          }
          return (_selectedSystemEvents);
        }
        catch (ApplicationException exc)
        {
          Exception inner = null;
          if (exc.InnerException != null)
            inner = exc.InnerException;
          throw (new ReplicatorException(exc.Message, inner));
        }
      }
      internal set
      {
        _selectedSystemEvents = value;
      }
    }

    /// <summary>
    /// A missing event surfaces as a ReplicatorException from the lookup and is reported as false.
    /// </summary>
    public bool ContainsEvent(Guid EventGroupId, int EventTypeId)
    {
      bool retval = false;
      try
      {
        retval = this.SelectedEvents.GetEventByID(EventGroupId, EventTypeId) != null;
      }
      catch (ReplicatorException)
      {
        // not found - don't really care if we don't find it
      }
      return (retval);
    }
    /// <summary>
    /// Applies a map received from another server. It records that server so system events skip it,
    /// copies identity and metadata, works out inheritance locally, copies settings and rules only
    /// when not inheriting, and marks the sending server's link as custom bound to the sender's
    /// container.
    /// </summary>
    internal virtual void UpdateFromRemote(ReplicationMap RemoteRepMap, Server Server, ReplicationPackageEvent.SourceMapContainerInfo SourceInfo)
    {
      // Recorded first, so any system events queued while this update is saved leave out the
      // server the change came from.
      _ignoreServersForUpdate.Add(Server.ServerID);
      ID = RemoteRepMap.ID; // need to overwrite what we had
      Enabled = RemoteRepMap.Enabled;
      ColumnMatching = RemoteRepMap.ColumnMatching;
      OriginalMapServerName = RemoteRepMap.OriginalMapServerName;

      OriginalMapLocation = RemoteRepMap.OriginalMapLocation;

      Author = RemoteRepMap.Author;
      Editor = RemoteRepMap.Editor;
      Created = RemoteRepMap.Created;
      Modified = RemoteRepMap.Modified;
      // This only changes the classification's Guid key; see the Classification setter.
      this.Classification = RemoteRepMap.Classification;

      // Assigning the same server re-runs the setter, which refreshes Replicator and
      // _virtualServerID from it.
      this.PublishServer = this.PublishServer;

      //Some remote versions do not send out their web application id
      if (OriginalWebApplicationId == Guid.Empty)
        OriginalWebApplicationId = RemoteRepMap.OriginalWebApplicationId;
      // inheritance checking moved to here because we don't need to check inheritance when it gets set 
      //    if we are just going to inherit again anyway
      if (RemoteRepMap.InheritParentSettings)
      {
        // is the parent found on this server yet

        try
        {
          // Reading the parent map checks whether the parent exists on this server. If that read
          // or switching inheritance on throws, for example because the parent map is not here
          // yet, inheritance is switched off instead.
          ReplicationMap inheritanceMap = ParentReplicationMap;
          InheritParentSettings = true;
        }
        catch
        {
          InheritParentSettings = false;
        }
      }
      else
      {
        InheritParentSettings = false;
      }

      // do not save anything else if inheriting the parents settings because we need to keep these
      // in so that when it comes time for evaluating the map we can use this setting even though
      // we aren't using the table
      if (!InheritParentSettings)
      {
        // Rules are copied with both Copy flags set to true here, unlike the false, false copy the
        // InheritParentSettings setter makes.
        ColumnMatching = RemoteRepMap.ColumnMatching;
        FullReplication = RemoteRepMap.FullReplication;
        EventSettings = RemoteRepMap.EventSettings;
        if (SelectedEvents != null)
        {
          SelectedEvents.Copy(RemoteRepMap.SelectedEvents);
        }
        OutboundRules.Copy(RemoteRepMap.OutboundRules, true, true);
        InboundRules.Copy(RemoteRepMap.InboundRules, true, true);
      }

      ReplicationMapServer thisServer = null;
      try
      {
        // A server not linked to this map makes the lookup throw; the exception is swallowed and
        // the binding step is skipped.
        thisServer = Servers.GetReplicationMapServerByServerID(Server.ServerID);
      }
      catch
      {
      }
      if (thisServer != null)
      {
        thisServer.CustomBound = true;
        // The container id is split on ':', not the ';' used elsewhere for repository ids. "A:B"
        // gives SiteID A and WebID B, "A" gives only SiteID, and parts that are not Guids leave
        // the reset Guid.Empty in place.
        string[] ids = SourceInfo.ContainerId.Split(':');
        thisServer.SiteID = Guid.Empty;
        thisServer.WebID = Guid.Empty;
        if (ids.Length > 0)
        {
          try
          {
            thisServer.SiteID = new Guid(ids[0]);
          }
          catch
          {
          }

          if (ids.Length > 1)
          {
            try
            {
              thisServer.WebID = new Guid(ids[1]);
            }
            catch
            {
            }
          }
        }
        // The sender's container name and url become the server link's title and url.
        thisServer.Title = SourceInfo.Name;
        thisServer.URL = SourceInfo.Url;
      }

      // Assigned again at the end, so the remote event settings are kept even when the map
      // inherits.
      _deserializedEventSettings = RemoteRepMap.EventSettings;
    }

    /// <summary>
    /// Adds three events of one event group to the map's own selection when the SharePoint major
    /// version is not WSS30.
    /// </summary>
    internal void UpdateSelectedEventsFromWSS30()
    {
      if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
      {
        SelectedEvents.Add(new Guid("3C1237F7-F7C1-4198-9FF7-D5D6996A620E"), Event.ITEMADDED);
        SelectedEvents.Add(new Guid("3C1237F7-F7C1-4198-9FF7-D5D6996A620E"), Event.ITEMUPDATED);
        SelectedEvents.Add(new Guid("3C1237F7-F7C1-4198-9FF7-D5D6996A620E"), 7001);
      }
    }

    /// <summary>
    /// The live list, not a copy, so callers can add server ids to it.
    /// </summary>
    internal ArrayList ignoreServerForUpdateList
    {
      get
      {
        return (_ignoreServersForUpdate);
      }
    }

    /// <summary>
    /// The list maping for this collection.
    /// </summary>
    public Lorvevex.Replicator.Utilities.ListMappings GetListMappings()
    {
      // Loaded once, and only while ListRemapID is not empty; new Guid() equals Guid.Empty. The
      // data store entry's payload is cast directly, and any error is rethrown unchanged.
      try
      {
        if (ListRemapID != new Guid() && _listMappings == null) //load if we don't already have a copy
        {
          ReplicatorDataStoreEntry rep = null;
          rep = this.Replicator.GetReplicatorDataStoreEntry(ListRemapID);
          _listMappings = (Lorvevex.Replicator.Utilities.ListMappings)(rep.ReplicatorData);
        }
      }
      catch
      {
        throw;
      }

      return _listMappings;
    }

    /// <summary>
    /// Returns the title unchanged when there are no mappings or when the title is null or empty.
    /// Errors from loading the mappings propagate.
    /// </summary>
    public string GetRemappedListTitle(string ListTitle)
    {
      string name = ListTitle;
      try
      {
        GetListMappings();
        if (_listMappings != null && ListTitle != null && ListTitle.Length > 0)
        {
          name = _listMappings.GetRemappedListTitle(ListTitle);
        }
      }
      catch
      {
        throw;
      }

      return name;
    }

    public void DeleteListMappings(bool resetListRemapId)
    {
      // Inheriting maps have no list mappings of their own, so this fails with the map's name
      // appended to the message.
      if (InheritParentSettings)
      {
        throw new Exception(ResourceText.GetString("ERR_DELETE_MAPPING_INHERITING") + Name);
      }
      // With the flag set, the map is detached from its mapping entry and saved with map events
      // switched off, leaving the stored entry in place.
      if (resetListRemapId)
      {
        ListRemapID = Guid.Empty;
        AllowMapEvents = false;
        Update(false);
      }
      else
      {
        // Without the flag, the stored entry is removed but ListRemapID is kept, which is how
        // AddListMappings reuses the same key.
        this.Replicator.DeleteReplicatorDataStoreEntry(ListRemapID);
      }
    }

    public void AddListMappings(string XMLPath)
    {
      // Parses the file into a table and then uses the same path as the Hashtable overload,
      // including its rule against inheriting maps.
      ListMappings listMappings = new ListMappings();
      Hashtable lists = listMappings.ParseListMappings(XMLPath);
      AddListMappings(lists);
    }

    public void DeleteEventSettings()
    {
      // Does nothing when no settings are present. Otherwise it clears the object form and saves.
      if (EventSettings != null)
      {
        EventSettings = null;
        Update();
      }
    }

    public void AddEventSettings(string XMLPath)
    {
      // An empty path is ignored. Loading settings from a file turns inheritance off so the map
      // uses them, then saves.
      if (!string.IsNullOrEmpty(XMLPath))
      {
        EventSettings eventSettings = EventSettings.LoadSettingsFromFile(XMLPath);
        EventSettings = eventSettings;
        InheritParentSettings = false;
        Update();
      }
    }

    public void AddListMappings(Hashtable lists)
    {
      // Only maps with their own settings can hold list mappings.
      if (InheritParentSettings)
      {
        throw new Exception(ResourceText.GetString("ERR_MAP_INHERITTING") + Name);
      }
      ListMappings listMappings = new ListMappings();
      listMappings.ListMaps = lists;
      // A new map gets a fresh key. A map with mappings deletes its old entry and writes the new
      // one under the same key.
      if (ListRemapID == Guid.Empty)
      {
        ListRemapID = Guid.NewGuid();
      }
      else
      {
        DeleteListMappings(false);
      }
      this.Replicator.AddReplicatorDataStoreEntry(ListRemapID, listMappings, "", "");
      // Switched off so this save queues no map update event, and not switched back on afterwards.
      AllowMapEvents = false;
      Update(false);
    }

    /// <summary>
    /// Handles a delete received from another server. The server is recorded so events skip it. An
    /// inheriting map is deleted outright, while a map with its own settings only drops the link to
    /// that server and is deleted once Servers.Count reports zero.
    /// </summary>
    internal void DeleteFromRemote(Server Server)
    {
      _ignoreServersForUpdate.Add(Server.ServerID);

      bool doDelete = false;
      if (this.InheritParentSettings)
      {
        doDelete = true;
      }
      else
      {
        //Remove the LinkRow
        try
        {
          // A missing link throws and is ignored, since there is nothing to unlink.
          ReplicationMapServer rms = Servers.GetReplicationMapServerByServerID(Server.ServerID);
          rms.Delete();
        }
        catch
        { // no link doesn't matter
        }

        if (Servers.Count == 0)
        {
          doDelete = true;
        }
      }

      if (doDelete)
      {
        Delete(true);
      }
    }

    public override void Delete()
    {
      // Public deletes are always forced. Delete(false) is the only path that just disables a map.
      Delete(true);
    }

    /// <summary>
    /// A non-root map deleted without force is disabled and saved instead of removed. A forced
    /// non-root delete first asks the data layer to re-link the children, and root maps go straight
    /// to the base delete.
    /// </summary>
    protected void Delete(bool ForceDelete)
    {
      if (!IsRootMap && !ForceDelete)
      {
        Enabled = false;
        Update();
        return;
      }
      if (!IsRootMap)
      {
        removeParentFromChildren();
      }
      base.Delete();
    }

    public void DeleteWithoutEvent()
    {
      // Map events are switched back on afterwards, not restored to the value they had before.
      AllowMapEvents = false;
      Delete();
      AllowMapEvents = true;
    }

    public void UpdateWithoutEvent()
    {
      // As with DeleteWithoutEvent, AllowMapEvents ends up true whatever it was before.
      AllowMapEvents = false;
      Update();
      AllowMapEvents = true;
    }

    public override void Update(bool UpdateChildren)
    {
      // User saves of dirty maps stamp Editor and Modified. SystemUpdate sets _systemUpdate so its
      // saves keep the existing stamps.
      if (!_systemUpdate && IsDirty)
      {
        updateEditor();
      }
      base.Update(UpdateChildren);
    }

    /// <summary>
    /// Saves without stamping the editor. When AddMapEvents is set and the map is not dirty, a map
    /// update event is queued up front, because postUpdate only queues one for dirty maps. Map
    /// events are then switched off for the save itself, and the old AllowMapEvents value is
    /// restored afterwards.
    /// </summary>
    public void SystemUpdate(bool AddMapEvents)
    {
      bool allowMapEvents = AllowMapEvents;
      AllowMapEvents = AddMapEvents;
      _systemUpdate = true;
      if (AddMapEvents && !IsDirty)
      {
        addMapUpdateEvent(false, string.Empty, null, this.PublishServer.Classifications.DefaultClassification);
      }
      AllowMapEvents = false;
      Update();
      _systemUpdate = false;
      AllowMapEvents = allowMapEvents;
    }

    private void updateEditor()
    {
      // The identity is disposed as soon as its name has been read.
      using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
      {
        Editor = identity.Name;
      }
      Modified = DateTime.UtcNow;
    }

    /// <summary>
    /// Fills in everything a first save needs: a new id, the self-pointing inheritance id, the
    /// server and origin fields. It then syncs event settings to bytes, saves through the base
    /// class and reloads the inherited settings.
    /// </summary>
    internal override void saveState(bool UpdateChildren)
    {
      if (_id == Guid.Empty)
      {
        _id = Guid.NewGuid();
        // The resolved id is set together with the new id so the cached ResolvedMapID matches
        // straight away.
        _resolvedMapId = _id;
      }
      if (InheritanceReplicationMapID == Guid.Empty)
      {
        InheritanceReplicationMapID = _id;
      }
      if (_virtualServerID == Guid.Empty)
      {
        _virtualServerID = this.PublishServer.ID;
      }
      if (_originalMapServerId == Guid.Empty)
      {
        _originalMapServerId = this.PublishServer.ID;
      }
      if (string.IsNullOrEmpty(_originalMapServerName))
      {
        _originalMapServerName = this.PublishServer.Name;
      }
      if (string.IsNullOrEmpty(_originalMapLocation))
      {
        _originalMapLocation = this.PublishServer.Url;
      }
      // An object form is built from the stored bytes if none exists, so the bytes written next
      // are never an empty placeholder for a map that had stored settings.
      if (_deserializedEventSettings == null)
      {
        _deserializedEventSettings = deserializeEventSettings();
      }
      if (_deserializedEventSettings != null)
      {
        serializeEventSettings();
      }
      base.saveState(UpdateChildren);
      // Runs after the save, so the inherited values are copied again if settings were marked
      // unloaded.
      loadSettings();
    }

    internal override void postUpdate(bool UpdateChildren)
    {
      // A map that is not being deleted saves its child collections and queues an update event
      // when dirty. A pending delete only queues a map delete event. Any inheritance change is
      // passed on to child maps and then cleared.
      if (!IsDeletePending)
      {
        // Inheriting maps bind to every server and drop their local event selection, so the next
        // read copies it again from the inheritance map.
        if (InheritParentSettings)
        {
          Servers.SelectAllServers();
          if (_selectedEvents != null)
          {
            SelectedEvents.ReadOnly = false;
            SelectedEvents.Clear();
          }
          _selectedEvents = null;
        }
        else
        {
          // A changed event selection marks the map dirty so the check below queues a map update
          // event for it.
          if (SelectedEvents.IsDirty)
          {
            MarkDirty();
          }
          SelectedEvents.update(true, false, UpdateChildren);
        }
        if (SelectedSystemEvents.IsDirty)
        {
          SelectedSystemEvents.update(true, false, UpdateChildren);
        }
        if (_servers != null)
        {
          _servers.update(true, false, UpdateChildren);
        }
        if (!IsDeletePending && IsDirty)
        {
          addMapUpdateEvent(false, string.Empty, null, this.PublishServer.Classifications.DefaultClassification);
        }
        // Runs before the rules are saved, and before _inheritanceChange is cleared at the end.
        if (_inheritanceChange)
        {
          updateChildMaps();
        }
        if (_outboundRules != null)
        {
          _outboundRules.update(true, false, UpdateChildren);
        }
        if (_inboundRules != null)
        {
          _inboundRules.update(true, false, UpdateChildren);
        }
      }
      else
      {
        addMapDeleteEvent(false, string.Empty, null, this.PublishServer.Classifications.DefaultClassification);
      }
      // Cleared in both branches, so the next save only propagates a new change.
      _inheritanceChange = false;
      base.postUpdate(UpdateChildren);
    }

    /// <summary>
    /// Every stored child map, folders excluded, that inherits settings is re-pointed at this map's
    /// inheritance map. Each one is then saved with SystemUpdate(false), and that save passes the
    /// change further down through the child's own postUpdate.
    /// </summary>
    private void updateChildMaps()
    {
      foreach (ReplicationMap childMap in GetReplicationMaps(true))
      {
        if (childMap.InheritParentSettings && !childMap.IsVirtualMap)
        {
          childMap.InheritanceReplicationMap = InheritanceReplicationMap;
          childMap.SystemUpdate(false);
        }
      }
    }

    /// <summary>
    /// Points the map at another map's id and saves it without map events or editor stamp. The
    /// cached inheritance map object is not cleared.
    /// </summary>
    private void updateInheritance(ReplicationMap InheritanceMap)
    {
      InheritanceReplicationMapID = InheritanceMap.ID;
      SystemUpdate(false);
    }

    internal void removeParentFromChildren()
    {
      // Hands the data layer this map's id and its inheritance map id, scoped to this publish
      // server and local family, before the row itself is deleted.
      using (ReplicationObjectsDAL dal = new ReplicationObjectsDAL(this.Replicator, parentDatabaseCollection.ReplicatorDatabase))
      {
        dal.UpdateReplicationMapParent(this.PublishServer.ID, LocalFamilyId, ID, InheritanceReplicationMapID);
      }
    }

    internal void addMapAddEvent()
    {
      // Forwards with no server to the virtual overload, which is a no-op in the base type.
      addMapAddEvent(null);
    }

    /// <summary>
    /// With a non-empty server list, the event goes to the map's own bound servers except those in
    /// the ignore list or bound to them, and the map's site is used as the content database site
    /// when none is given. With an empty list, no server list is passed.
    /// </summary>
    private void queueSystemEvent(List<Server> Servers, Site SiteContentDBToUse, Site SiteToUse, string QueueSetName, int eventId)
    {
      if (Servers.Count > 0)
      {
        List<Server> serversToUse = new List<Server>();
        foreach (ReplicationMapServer mapServer in this.Servers)
        {
          bool addServer = true;
          foreach (int serverId in ignoreServerForUpdateList)
          {
            // A server is skipped if it is itself an ignored server or is bound to one, so a
            // change is not sent back through either path.
            if (mapServer.Server.ServerBindings.IsServerBound(serverId) || mapServer.ServerID == serverId)
            {
              addServer = false;
              break;
            }
          }
          if (addServer)
          {
            if (SiteContentDBToUse == null)
            {
              SiteContentDBToUse = this.Site;
            }
            serversToUse.Add(mapServer.Server);
          }
        }
        addEventToServer(serversToUse, SiteContentDBToUse, SiteToUse, eventId, QueueSetName, null, this.PublishServer.Classifications.DefaultClassification);
        return;
      }
      addEventToServer(null, SiteContentDBToUse, SiteToUse, eventId, QueueSetName, null, this.PublishServer.Classifications.DefaultClassification);
    }

    private void addEventToServer(List<Server> serversToUse, Site SiteContentDBToUse, Site SiteToUse, int eventId, string QueueSetName, EventSettings EventSettings, Classification Classification)
    {
      // Without a site, the publish server's first site is used. When the server has no sites,
      // nothing is queued.
      if (SiteContentDBToUse == null)
      {
        foreach (Site site in ((SPPublishServer)this.PublishServer).Sites)
        {
          SiteContentDBToUse = site;
          break;
        }
      }
      if (SiteContentDBToUse != null)
      {
        this.PublishServer.AddEvent(null, null, serversToUse, SiteContentDBToUse, SiteToUse,
          QueueSetName, EventGroupIds.SystemEvents, eventId, false, QueueSetName, EventSettings, Classification.InternalId, null);
      }
    }

    /// <summary>
    /// No-op in the base type; addMapAddEvent() lands here with a null server.
    /// </summary>
    internal virtual void addMapAddEvent(Server Server)
    {
    }

    public virtual bool ValidEventCheck(Event SharePointEvent)
    {
      bool isValid = false;
      // Forced events skip the selection check. All others must be selected in this map's events
      // or system events.
      if (SharePointEvent.ForceAdd)
      {
        isValid = true;
      }
      else
      {
        isValid = OkToQueueEvent(null, null, SharePointEvent.EventTypeId);
      }
      return isValid;
    }

    /// <summary>
    /// The base type only forwards to child maps, folders excluded. Overriding types do the work
    /// for their own container.
    /// </summary>
    public virtual void GenerateReplicationReport(Server Server, bool IncludeChildren, bool QueueMissingItems, bool RetrieveRemoteData, bool IncludeDeletes,
      string ListTitle, bool Verbose, bool ForceMatch, bool KeyMode, string QueueSetName, bool IgnoreConflicts)
    {
      if (IncludeChildren)
      {
        foreach (ReplicationMap childMap in GetReplicationMaps(true))
        {
          childMap.GenerateReplicationReport(Server, IncludeChildren, QueueMissingItems, RetrieveRemoteData, IncludeDeletes,
            ListTitle, Verbose, ForceMatch, KeyMode, QueueSetName, IgnoreConflicts);
        }
      }
    }

    /// <summary>
    /// Same forwarding pattern as GenerateReplicationReport: the base type only recurses into
    /// non-folder child maps.
    /// </summary>
    public virtual void ExportReplicationReport(bool IncludeChildren, string ListTitle, string ExportList)
    {
      if (IncludeChildren)
      {
        foreach (ReplicationMap childMap in GetReplicationMaps(true))
        {
          childMap.ExportReplicationReport(IncludeChildren, ListTitle, ExportList);
        }
      }
    }

    /// <summary>
    /// Forwards to non-folder child maps only when IncludeChildren is set; nothing is done for this
    /// map itself.
    /// </summary>
    public virtual void ImportReplicationReport(bool IncludeChildren, string ListTitle, string ImportList)
    {
      if (IncludeChildren)
      {
        foreach (ReplicationMap childMap in GetReplicationMaps(true))
        {
          childMap.ImportReplicationReport(IncludeChildren, ListTitle, ImportList);
        }
      }
    }

    /// <summary>
    /// Same child-only forwarding as the other report methods.
    /// </summary>
    public virtual void ClearReplicationReportList(bool IncludeChildren, string ReplicationReportList)
    {
      if (IncludeChildren)
      {
        foreach (ReplicationMap childMap in GetReplicationMaps(true))
        {
          childMap.ClearReplicationReportList(IncludeChildren, ReplicationReportList);
        }
      }
    }

    /// <summary>
    /// Children are reset first, each with its own children. A non-root map then goes back to
    /// inheriting and is force-deleted, so its custom settings are removed. A root map instead gets
    /// default events, full replication and enabled, and is saved.
    /// </summary>
    public virtual void ResetMap(bool IncludeSelf, bool ApplyToChildren)
    {
      if (ApplyToChildren)
      {
        foreach (ReplicationMap childMap in GetReplicationMaps(true))
        {
          // Guards against the cached child list ever containing this map, which would recurse
          // without end.
          if (!ReferenceEquals(childMap, this))
          {
            childMap.ResetMap(true, true);
          }
        }
      }
      if (IncludeSelf)
      {
        if (!IsRootMap)
        {
          // Inheritance is switched on before the delete, so the setter's inheritance path runs on
          // the map being removed.
          InheritParentSettings = true;
          Delete(true);
          return;
        }
        if (!InheritParentSettings && SelectedEvents != null)
        {
          SelectedEvents.SelectAllDefaultEvents();
        }
        SelectedSystemEvents.SelectAllDefaultEvents();
        _fullReplication = true;
        _enabled = true;
        Update();
      }
    }

    public void ProcessOutboundReplicationRules(SharePointEvents.Event SharePointEvent)
    {
      // Rules run only when the family allows them; the cast assumes the family is a
      // ReplicationMapFamily.
      if (((ReplicationMapFamily)this.Family).RunRules)
      {
        OutboundRules.ProcessRules(SharePointEvent, Rule.ProcessLocation.Outbound);
      }
    }

    internal bool mapIsPreRep40
    {
      // A missing family gives an empty FamilyName and so false.
      get
      {
        bool isPreRep40 = false;
        if (FamilyName.Contains(PREREP40MAPNAME))
        { //We want to check if this is a pre-rep 40 map
          isPreRep40 = true;
        }
        return isPreRep40;
      }
    }

    /// <summary>
    /// The interval in which unprocessed events are queued for replication. (Basic edition only)
    /// </summary>
    public TimeSpan ReplicationInterval
    {
      // The value is fixed at BASICEDITIONINTERVAL seconds, and assignments are ignored.
      get
      {
        TimeSpan retval = new TimeSpan(0, 0, 0, ReplicationMap.BASICEDITIONINTERVAL);
        return (retval);
      }
      set
      {
      }
    }

    // Map AllowLocalUI Status
    internal bool AllowLocalUI
    {
      // The local UI is allowed when the family is the master, or when the map was created on this
      // publish server.
      get
      {
        return ((ReplicationMapFamily)this.Family).Master || this._originalMapServerId == this.PublishServer.ID;
      }
    }

    #endregion

    /// <summary>
    /// The id of the web application that the map was originally created on.
    /// </summary>
    public Guid OriginalWebApplicationId
    {
      // Backed by the same field saveState fills with PublishServer.ID when empty. LoadXML resets
      // it to empty so an imported map is claimed by the importing server on its first save.
      get
      {
        try
        {
          return (_originalMapServerId);
        }
        catch
        {
          return (System.Guid.Empty);
        }
      }
      set
      {
        _originalMapServerId = value;
      }
    }

    /// <summary>
    /// The server the command is being performed on.
    /// </summary>
    public string OriginalMapServerName
    {
      get
      {
        try
        {
          return _originalMapServerName;
        }
        catch
        {
          return (string.Empty);
        }
      }
      set
      {
        _originalMapServerName = value;
      }
    }

    public string OriginalMapLocation
    {
      get
      {
        try
        {
          return _originalMapLocation;
        }
        catch
        {
          return (string.Empty);
        }
      }
      set
      {
        _originalMapLocation = value;
      }
    }

    public string Author
    {
      get
      {
        try
        {
          return (_author);
        }
        catch
        {
          return (string.Empty);
        }
      }
      set
      {
        _author = value;
      }
    }

    public string Editor
    {
      get
      {
        try
        {
          return (_editor);
        }
        catch
        {
          return (string.Empty);
        }
      }
      set
      {
        _editor = value;
      }
    }

    public DateTime Created
    {
      get
      {
        try
        {
          return (_created);
        }
        catch
        {
          return (DateTime.UtcNow);
        }
      }
      set
      {
        _created = value;
      }
    }

    public DateTime Modified
    {
      get
      {
        try
        {
          return (_modified);
        }
        catch
        {
          return (DateTime.UtcNow);
        }
      }
      set
      {
        _modified = value;
      }
    }

    /// <summary>
    /// Queues with an empty server list. QueueAddEvent turns that into a server list string and
    /// passes it on to the data layer.
    /// </summary>
    internal void addMapUpdateEvent(bool forceAdd, string queueSetName, EventSettings eventSettings,
      IClassification classification)
    {
      QueueAddEvent(new List<Server>(), forceAdd, queueSetName, eventSettings, classification);
    }

    /// <summary>
    /// Skipped for content-only families and while map events are switched off. A root map first
    /// queues the owner's own add event and then a family-updated event. A stored non-root map
    /// queues a map-updated event, and an unsaved non-root map queues nothing.
    /// </summary>
    public void QueueAddEvent(List<Server> Servers, bool ForceAdd, string QueueSetName, EventSettings EventSettings, IClassification Classification)
    {
      IMapFamily mapFamily = Family;
      // Checked before the null check, so content-only families accept a null server list.
      if (mapFamily.PackageFileFormat == PackageFormat.ContentOnly)
      {
        return;
      }
      if (Servers == null)
        throw (new ArgumentNullException("Servers"));
      if (!_allowMapEvents)
      {
        return;
      }

      string serverList = ServerCollection.ConvertServerListToString(Servers);
      string sequenceKey = string.Empty;
      // The database is picked for the map owner. Families rooted at a web application use the
      // config database instead, and nothing is queued when no database is found.
      ReplicatorDatabase database = this.PublishServer.GetDatabaseForEntity(MapOwner);
      // Families rooted at a web application use the empty-Guid sequence key. All others group
      // their events by the map's site id.
      if (mapFamily.RootReplicationMap != null && ((ReplicationMap)mapFamily.RootReplicationMap).Type == ReplicationMapType.WebApplication)
      {
        sequenceKey = sequenceKey + Guid.Empty.ToString();
        database = this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase;
      }
      else
      {
        sequenceKey = sequenceKey + SiteID.ToString();
      }

      if (database == null)
      {
        return;
      }

      using (ReplicationObjectsDAL dal = new ReplicationObjectsDAL(this.Replicator, database))
      {
        Guid siteId = Guid.Empty;
        Guid webId = Guid.Empty;
        // The owner's kind decides which object queues the add event and which site and web ids
        // the family event carries. A site owner fills only siteId, while web, list and folder
        // owners fill both.
        if (IsRootMap)
        {
          if (MapOwner is ISiteEntity)
          {
            Site site = ((SPPublishServer)this.PublishServer).Sites[MapOwner.EntityId];
            site.QueueAddEvent(this, Servers, ForceAdd, QueueSetName, EventSettings, Classification);
            siteId = site.ID;
          }
          else if (MapOwner is IWebEntity)
          {
            ReplicatorWebEntity webEntity = (ReplicatorWebEntity)MapOwner;
            Web web = ((SPPublishServer)this.PublishServer).Sites[webEntity.ParentSite.EntityId].AllWebs[MapOwner.EntityId];
            web.QueueAddEvent(this, Servers, ForceAdd, QueueSetName, EventSettings, Classification);
            siteId = webEntity.ParentSite.EntityId;
            webId = MapOwner.EntityId;
          }
          else if (MapOwner is ReplicatorListEntity)
          {
            ReplicatorListEntity listEntity = (ReplicatorListEntity)MapOwner;
            dal.AddEvent(this, serverList, listEntity.ParentWeb.GetSPWeb(), listEntity, 100, ForceAdd, QueueSetName, EventSettings, Classification.InternalId);
            siteId = listEntity.ParentWeb.ParentSite.EntityId;
            webId = listEntity.ParentWeb.EntityId;
          }
          else if (MapOwner is ReplicatorFolderEntity)
          {
            ReplicatorFolderEntity folderEntity = (ReplicatorFolderEntity)MapOwner;
            using (ReplicationObjectsDAL siteDal = new ReplicationObjectsDAL(this.Replicator, this.Site.ReplicatorDatabase))
            {
              var folder = folderEntity.GetSPFolder();
              // The folder key is the folder's server-relative url followed by ":1", for example
              // "/sites/a/Docs/F1:1".
              string folderKey = string.Format("{0}:1", folder.ServerRelativeUrl);
              siteDal.AddEvent(this, serverList, folderEntity.ParentList.ParentWeb.GetSPWeb(), folderEntity.ParentList, folder.Item, folder.Name, folderKey,
                5, true, true, QueueSetName, EventSettings, Classification.InternalId);
            }
            siteId = folderEntity.ParentList.ParentWeb.ParentSite.EntityId;
            webId = folderEntity.ParentList.ParentWeb.EntityId;
          }

          Guid familyId = FamilyId;
          string repositoryId = null;
          // Only list and folder owners pass a repository id. Site and web owners leave it null.
          if (MapOwner.LogicalContainerType == LogicalContainerType.List || MapOwner.LogicalContainerType == LogicalContainerType.Folder)
          {
            repositoryId = MapOwner.RepositoryId;
          }
          // The family-updated event uses the family id as its object id.
          dal.AddEvent(LocalFamilyId, sequenceKey, serverList, this.PublishServer.ID, siteId, webId, -1, Guid.Empty, string.Empty, -1, -1, -1,
            familyId, string.Empty, familyId, this.PublishServer.ID.ToString(), Event.FAMILYUPDATED, mapFamily.Name, false, true,
            string.Empty, string.Empty, "-1", false, string.Empty, true, QueueSetName, string.Empty, EventSettings, Classification.InternalId,
            string.Empty, Guid.Empty, repositoryId, repositoryId, null);
        }
        else if (!IsVirtualMap)
        {
          Guid mapId = ID;
          Guid listId = Guid.Empty;
          string repositoryId = null;
          // A list owner supplies its own id and a folder owner its parent list's id. For other
          // owners the list id stays empty.
          if (MapOwner.LogicalContainerType == LogicalContainerType.List)
          {
            ReplicatorListEntity listEntity = (ReplicatorListEntity)MapOwner;
            listId = listEntity.EntityId;
            repositoryId = MapOwner.RepositoryId;
          }
          else if (MapOwner.LogicalContainerType == LogicalContainerType.Folder)
          {
            ReplicatorFolderEntity folderEntity = (ReplicatorFolderEntity)MapOwner;
            listId = folderEntity.ParentList.EntityId;
            repositoryId = MapOwner.RepositoryId;
          }
          // The map-updated event is keyed by the map's own id and uses the map's stored SiteID
          // and WebID.
          dal.AddEvent(LocalFamilyId, sequenceKey, serverList, this.PublishServer.ID, SiteID, WebID, listId, -1, -1,
            mapId, string.Empty, mapId, this.PublishServer.ID.ToString(), string.Empty, Event.MAPUPDATED, Name, false, true, false,
            QueueSetName, string.Empty, EventSettings, Classification.InternalId, string.Empty, repositoryId, repositoryId);
        }
      }
    }

    internal void addMapDeleteEvent(bool ForceAdd, string QueueSetName, EventSettings EventSettings, Classification Classification)
    {
      // Forwards with a null server list.
      addMapDeleteEvent(null, ForceAdd, QueueSetName, EventSettings, Classification);
    }

    /// <summary>
    /// Queued in the config database under the system family. A root map queues FAMILYDELETED keyed
    /// by its family id, and any other map queues MAPDELETED with the key "Type:FamilyId", for
    /// example "List:F". Failures are swallowed, and content-only families or disabled map events
    /// queue nothing.
    /// </summary>
    internal virtual void addMapDeleteEvent(List<Server> Servers, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Classification Classification)
    {
      if (Family.PackageFileFormat == PackageFormat.ContentOnly)
      {
        return;
      }
      if (_allowMapEvents)
      {
        using (ReplicationObjectsDAL dal = new ReplicationObjectsDAL(this.Replicator, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase))
        {
          try
          {
            Guid systemFamilyId = this.PublishServer.SystemMapFamily.LocalFamilyId;
            if (IsRootMap)
            {
              dal.AddEvent(systemFamilyId, Guid.Empty.ToString(), string.Empty, this.PublishServer.ID, Guid.Empty, Guid.Empty, Guid.Empty, -1, -1,
                FamilyId, string.Empty, FamilyId, this.PublishServer.ID.ToString(), FamilyId.ToString(), Event.FAMILYDELETED, Name, false, true,
                ForceAdd, QueueSetName, string.Empty, EventSettings, Classification.InternalId, string.Empty);
            }
            else
            {
              try
              {
                string mapKey = string.Format("{0}:{1}", Type.ToString(), FamilyId);
                dal.AddEvent(systemFamilyId, Guid.Empty.ToString(), string.Empty, this.PublishServer.ID, SiteID, WebID, Guid.Empty, -1, -1,
                  ID, string.Empty, ID, this.PublishServer.ID.ToString(), mapKey, Event.MAPDELETED, Name, false, true,
                  ForceAdd, QueueSetName, string.Empty, EventSettings, Classification.InternalId, string.Empty);
              }
              catch
              {
              }
            }
          }
          catch
          {
          }
        }
      }
    }

    /// <summary>
    /// I'll be completely honest with you, I don't know quite what to make of this property
    /// </summary>
    public bool HasMapBeenCustomized
    {
      get
      {
        // True for stored maps below the root, the ones that carry a row of their own beneath the
        // family root.
        return (!IsVirtualMap && !IsRootMap);
      }
    }

    public virtual bool AllowsCustomBinding
    {
      get
      {
        // The base type always allows custom binding; overriding types can refuse it.
        return (true);
      }
    }

    /// <summary>
    /// Maps really don't have an ID, so I don't understand.
    /// </summary>

    public Guid EntityId
    {
      // An alias for ID, so the setter follows ID's write-once rule for stored maps.
      get
      {
        return (this.ID);
      }
      set
      {
        this.ID = value;
      }
    }

    /// <summary>
    /// Really not sure how we should be using this.
    /// </summary>
    public string EntityName
    {
      get
      {
        // Defaults to the runtime type name, for example "ListReplicationMap", until assigned.
        if (string.IsNullOrEmpty(_entityName))
        {
          _entityName = GetType().Name;
        }
        return _entityName;
      }
      set
      {
        _entityName = value;
      }
    }

    /// <summary>
    /// Use our anchored map owners contianer type.
    /// </summary>
    public LogicalContainerType LogicalContainerType
    {
      get
      {
        // Taken from the owner, so it throws when MapOwner cannot be resolved.
        // PerformFullReplication matches child types against this value.
        return (this.MapOwner.LogicalContainerType);
      }
    }

    /// <summary>
    /// Apparently, never get set to anything.
    /// </summary>
    public EntityFillLevel FillLevel
    {
      get;
      set;
    }

    /// <summary>
    /// Apparently, never set to anything.
    /// </summary>
    public System.Enum ContentFillLevel
    {
      get;
      set;
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    public IEntity ParentEntity
    {
      // Maps do not expose a parent entity, so both accessors throw NotSupportedException.
      get
      {
        throw (new NotSupportedException());
      }
      set
      {
        throw (new NotSupportedException());
      }
    }

    /// <summary>
    /// All IEntities implement this, but the return value is never used except for instantiating
    /// arrays, which is never done here either.
    /// </summary>
    public virtual IEntity[] ChildContainers
    {
      get
      {
        return (this._childContainers);
      }
      set
      {
        this._childContainers = value;
      }
    }

    /// <summary>
    /// No meaningful way to implement this, never gets called really.
    /// </summary>
    public string ParentRepositoryId
    {
      get;
      set;
    }

    /// <summary>
    /// Really not sure how we should be using this.
    /// </summary>
    public string RepositoryId
    {
      // Returns the map id as a string, and assignments are ignored.
      get
      {
        return (this.ID.ToString());
      }
      set
      {

      }
    }

    /// <summary>
    /// Set only by LoadXML, from the imported map connection.
    /// </summary>
    public string ContainerPath
    {
      get;
      private set;
    }

    /// <summary>
    /// Same as Url.
    /// </summary>
    public string ServerRelativeUrl
    {
      get
      {
        // The same value as Url, and it likewise throws without an owner.
        return (this.MapOwner.Url);
      }
    }

    /// <summary>
    /// reloads the map collection
    /// </summary>
    public void ReplicationMapsRefresh()
    {
      // Drops the cache so the next GetReplicationMaps call fetches the child maps again.
      this._replicationMaps = null;
    }

    /// <summary>
    /// Get all child maps within this map and also including myself.
    /// </summary>
    public virtual Brabefen.Events.Interfaces.IReplicationMap[] GetReplicationMaps(bool excludeFolders)
    {
      // Loads the owner's child containers and keeps the map each one has in this family.
      // Containers with no map, or whose lookup throws KeyNotFoundException, are skipped. The list
      // is built once and cached until ReplicationMapsRefresh or Dispose.
      if (GeneralSettings.TraceVerbose)
      {
        GeneralSettings.TraceExecution("ReplicationMap::get_ReplicationMaps", "Start");
      }
      if (this._replicationMaps == null)
      {
        this._replicationMaps = new List<Brabefen.Events.Interfaces.IReplicationMap>();
        if (GeneralSettings.TraceVerbose)
        {
          GeneralSettings.TraceExecution("ReplicationMap::get_ReplicationMaps", "Parent container is a map");
        }
        // Child containers are filled on the owner first, because ChildContainers is read straight
        // afterwards.
        PublishServer.Connection.FillChildEntitiesForEntity(new DummyOperationsHost(PublishServer.Connection), this.MapOwner);
        if (this.MapOwner.ChildContainers != null)
        {
          foreach (var child in this.MapOwner.ChildContainers)
          {
            ReplicationMap cMap = null;
            try
            {
              cMap = (ReplicationMap)this.PublishServer.Connection.FetchMapByEntityContainer(child, FamilyId, true, excludeFolders);
            }
            catch (KeyNotFoundException)
            {
            }

            if (cMap != null)
            {
              _replicationMaps.Add(cMap);
            }
          }
        }
      }
      if (GeneralSettings.TraceVerbose)
      {
        GeneralSettings.TraceExecution("ReplicationMap::get_ReplicationMaps", "End");
      }
      // Returns a new array each call, so callers cannot change the cached list.
      return (this._replicationMaps.ToArray());
    }

    public string RootRelativeUrl
    {
      // Strips the root map's url from this map's url and makes sure the result starts with "/".
      // Root "/sites/a" with "/sites/a/docs" gives "/docs", a url equal to the root's gives "/",
      // and "/sites/ab" gives "b", which becomes "/b".
      get
      {
        if (this._rootRelativeUrl == null)
        {
          if (this.Url.Length > ((IEntity)Family.RootReplicationMap).Url.Length)
          {
            this._rootRelativeUrl = this.Url.Substring(((IEntity)this.Family.RootReplicationMap).Url.Length);
          }
          // I don't know how to always get a leading /
          if (this._rootRelativeUrl == null || !this._rootRelativeUrl.StartsWith("/"))
          {
            this._rootRelativeUrl = "/" + this._rootRelativeUrl;
          }
        }
        return this._rootRelativeUrl;
      }

      set
      {
        throw (new NotSupportedException());
      }
    }

    public bool IsContainer
    {
      get
      {
        // Maps do not report container status; both IsContainer and IsAnchorPoint throw
        // NotSupportedException.
        throw (new NotSupportedException());
      }
    }

    public bool IsAnchorPoint
    {
      get
      {
        throw (new NotSupportedException());
      }
      set
      {
        throw (new NotSupportedException());
      }
    }

    /// <summary>
    /// The user's UILocale
    /// </summary>
    public int UILocale
    {
      get;
      set;
    }

    public virtual LogicalContainerType[] SupportedEventContainerTypes
    {
      get
      {
        return (null);
      }
    }

    /// <summary>
    /// Writes the map as one element with identity, flags and metadata attributes. Maps that hold
    /// their own settings also get child elements for event settings, selected events and rules.
    /// Every map gets a single map connection for this publish server.
    /// </summary>
    public virtual XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
    {
      // A null or empty ElementName falls back to "ReplicationMapEntity".
      string name = "ReplicationMapEntity";
      if (!string.IsNullOrEmpty(ElementName))
      {
        name = ElementName;
      }

      var elem = XmlDoc.CreateElement(REPPREFIX, name, REPNS);

      elem.Attributes.Append(XmlDoc.CreateAttribute("EntityId")).Value = XmlConvert.ToString(EntityId);
      elem.Attributes.Append(XmlDoc.CreateAttribute("EntityName")).Value = Name;

      elem.Attributes.Append(XmlDoc.CreateAttribute("FamilyId")).Value = XmlConvert.ToString(FamilyId);
      elem.Attributes.Append(XmlDoc.CreateAttribute("InheritanceReplicationMapID")).Value = XmlConvert.ToString(InheritanceReplicationMapID);
      elem.Attributes.Append(XmlDoc.CreateAttribute("Enabled")).Value = XmlConvert.ToString(Enabled);
      elem.Attributes.Append(XmlDoc.CreateAttribute("InheritParentSettings")).Value = XmlConvert.ToString(InheritParentSettings);
      elem.Attributes.Append(XmlDoc.CreateAttribute("ColumnMatching")).Value = XmlConvert.ToString(ColumnMatching);
      elem.Attributes.Append(XmlDoc.CreateAttribute("FullReplication")).Value = XmlConvert.ToString(FullReplication);
      // The type is written as its short value, so a List map writes "3".
      elem.Attributes.Append(XmlDoc.CreateAttribute("Type")).Value = XmlConvert.ToString((short)this.Type);

      elem.Attributes.Append(XmlDoc.CreateAttribute("Author")).Value = Author;
      elem.Attributes.Append(XmlDoc.CreateAttribute("Editor")).Value = Editor;
      elem.Attributes.Append(XmlDoc.CreateAttribute("Created")).Value = XmlConvert.ToString(Created);
      elem.Attributes.Append(XmlDoc.CreateAttribute("Modified")).Value = XmlConvert.ToString(Modified);

      // Reading classificationId can trigger the full classification lookup. A
      // KeyNotFoundException there leaves the attribute out instead of failing the export.
      try
      {
        string classificationId = XmlConvert.ToString(this.classificationId);
        elem.Attributes.Append(XmlDoc.CreateAttribute("ClassificationId")).Value = classificationId;
      }
      catch (KeyNotFoundException)
      {
      }

      // Inheriting maps export only their flags. Their events, settings and rules come from the
      // inheritance map and are not duplicated.
      if (!InheritParentSettings)
      {
        if (this.EventSettings != null)
        {
          var settings = this.EventSettings.SaveToXML(XmlDoc, XmlNamespace, "EventSettings", SchemaVersion, SaveContents);
          elem.AppendChild(settings);
        }

        if (this.SelectedEvents != null)
        {
          var selEvents = XmlDoc.CreateElement(REPPREFIX, "SelectedEvents", REPNS);

          foreach (ReplicationMapEvent currentEvent in this.SelectedEvents)
          {
            var subNode = XmlDoc.CreateElement(REPPREFIX, "SelectedEvent", REPNS);
            subNode.Attributes.Append(XmlDoc.CreateAttribute("EventGroupID")).Value = XmlConvert.ToString(currentEvent.EventGroupID);
            subNode.Attributes.Append(XmlDoc.CreateAttribute("EventID")).Value = XmlConvert.ToString(currentEvent.EventID);
            subNode.Attributes.Append(XmlDoc.CreateAttribute("EventType")).Value = XmlConvert.ToString((short)currentEvent.EventType);
            selEvents.AppendChild(subNode);
          }
          elem.AppendChild(selEvents);
        }

        if (this.OutboundRules != null)
        {
          var outRules = XmlDoc.CreateElement(REPPREFIX, "OutboundRules", REPNS);

          foreach (Rule rule in this.OutboundRules)
          {
            outRules.AppendChild(rule.SaveToXML(XmlDoc, XmlNamespace, string.Empty, SchemaVersion, true));
          }
          elem.AppendChild(outRules);
        }

        if (this.InboundRules != null)
        {
          var inRules = XmlDoc.CreateElement(REPPREFIX, "InboundRules", REPNS);

          foreach (Rule rule in this.InboundRules)
          {
            inRules.AppendChild(rule.SaveToXML(XmlDoc, XmlNamespace, string.Empty, SchemaVersion, true));
          }
          elem.AppendChild(inRules);
        }
      }

      // add in the map connection data for this map
      var mapConnections =
        XMLHelpers.CreateElement(XmlDoc, REPPREFIX, "MapConnections", REPNS);
      elem.AppendChild(mapConnections);

      var mapConnection =
        XMLHelpers.CreateElement(XmlDoc, REPPREFIX, "MapConnection", REPNS);
      mapConnections.AppendChild(mapConnection);

      // The single connection names this publish server's RemoteID with an empty container,
      // enabled, and read-write access.
      XMLHelpers.SetAttribute(XmlDoc, mapConnection, "Id", PublishServer.RemoteID);
      XMLHelpers.SetAttribute(XmlDoc, mapConnection, "ContainerId", string.Empty);
      XMLHelpers.SetAttribute(XmlDoc, mapConnection, "Enabled", true);
      // rw
      XMLHelpers.SetAttribute(XmlDoc, mapConnection, "ReadWriteLevel", (short)ReadWriteLevel.ReadWrite);

      return elem;
    }

    /// <summary>
    /// Reads back what SaveToXML writes. The inheritance flag and type are set on fields directly,
    /// so no setter side effects run. Origin fields are blanked for the importing server, and
    /// inherited settings are marked loaded so the imported values stay.
    /// </summary>
    public virtual void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
    {
      // Goes through the ID setter, so it only takes effect while the map is new or still has an
      // empty id.
      EntityId = XmlConvert.ToGuid(Element.GetAttribute("EntityId"));
      EntityName = Element.GetAttribute("EntityName");

      FamilyId = XmlConvert.ToGuid(Element.GetAttribute("FamilyId"));
      InheritanceReplicationMapID = XmlConvert.ToGuid(Element.GetAttribute("InheritanceReplicationMapID"));
      Enabled = XmlConvert.ToBoolean(Element.GetAttribute("Enabled"));
      // Assigned to the field to skip the InheritParentSettings setter, which would otherwise link
      // or copy settings while the map is only half loaded.
      this._inheritParentSettings = XmlConvert.ToBoolean(Element.GetAttribute("InheritParentSettings"));
      ColumnMatching = XmlConvert.ToBoolean(Element.GetAttribute("ColumnMatching"));
      FullReplication = XmlConvert.ToBoolean(Element.GetAttribute("FullReplication"));

      // A missing Type attribute leaves the map Invalid.
      this._type = XMLHelpers.GetAttributeValue<ReplicationMapType>(Element, "Type", ReplicationMapType.Invalid, false);

      //Null strings are not allowed to be written in exporting xml due to XMLCOnvert not to string
      //Thats why we are setting these here and not in the save method
      //and also new guid to localize this category so the importing
      //server can manage its own custom sites
      this._originalMapServerId = Guid.Empty;
      this._originalMapServerName = "";
      this._originalMapLocation = "";

      this._author = Element.GetAttribute("Author");
      this._editor = Element.GetAttribute("Editor");
      this._created = XmlConvert.ToDateTime(Element.GetAttribute("Created"));
      this._modified = XmlConvert.ToDateTime(Element.GetAttribute("Modified"));
      // The integer id is read only when the attribute exists; otherwise the int.MinValue sentinel
      // stays and Classification uses the Guid key.
      if (Element.Attributes["ClassificationId"] != null)
      {
        this._classificationId = XmlConvert.ToInt32(Element.GetAttribute("ClassificationId"));
      }

      // Marked loaded so ColumnMatching, FullReplication and ListRemapID keep the imported values
      // instead of copying from an inheritance map.
      this._settingsLoaded = true;

      if (XMLHelpers.ElementExists(Element, "MapConnections", REPPREFIX))
      {
        var mapConnection = XMLHelpers.GetElement(Element, "MapConnections", REPPREFIX);

        if (XMLHelpers.ElementExists(mapConnection, "MapConnection", REPPREFIX))
        {
          var mc = XMLHelpers.GetElement(mapConnection, "MapConnection", REPPREFIX);
          var containerString = XMLHelpers.GetAttributeValue(mc, "ContainerPath", false);

          // Taken from the first map connection's ContainerPath attribute, if present.
          this.ContainerPath = containerString;
        }

      }

      // Only maps that hold their own settings import events, settings and rules, matching what
      // SaveToXML writes.
      if (!InheritParentSettings)
      {
        if (Element[REPPREFIX + ":EventSettings"] != null)
        {
          // The settings object is created without running a constructor and then filled entirely
          // by its own LoadXML.
          this.EventSettings = (EventSettings)FormatterServices.GetSafeUninitializedObject(typeof(EventSettings));
          this.EventSettings.LoadXML(Element[REPPREFIX + ":EventSettings"],
              LoadContents, EntityFactory);
        }

        if (Element[REPPREFIX + ":SelectedEvents"] != null)
        {
          // Each selected event is resolved against the global event list. Events unknown on this
          // server throw ReplicatorException and are skipped.
          foreach (XmlElement currentEvent in Element[REPPREFIX + ":SelectedEvents"])
          {
            ReplicatorEvent repEvent = null;
            Guid eventGroupID = XmlConvert.ToGuid(currentEvent.GetAttribute("EventGroupID"));
            int eventID = XmlConvert.ToInt32(currentEvent.GetAttribute("EventID"));
            try
            {
              repEvent = this.Replicator.ReplicatorEventsList.GetEventByID(eventID, eventGroupID);
              this.SelectedEvents.Add(repEvent);
            }
            catch (ReplicatorException)
            {
            }
          }
        }

        if (Element[REPPREFIX + ":OutboundRules"] != null)
        {
          // Rules are imported into the map's own outbound collection, which loads on this first
          // access.
          OutboundRules.ImportSettings(null, Element[REPPREFIX + ":OutboundRules"], null);
        }

        if (Element[REPPREFIX + ":InboundRules"] != null)
        {
          InboundRules.ImportSettings(null, Element[REPPREFIX + ":InboundRules"], null);
        }
      }
    }
  }
}
