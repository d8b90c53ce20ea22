/*
 * Keeps a per-repository record of recently replicated maps (pin flag, use count and last-modified
 * time in UTC) and persists it as XML. UpdateMostRecentMap resolves a replication map to a
 * repository id through the location whose ConnectionId matches the current Connection, so
 * Connection must be set first. SaveToXML writes the dictionary under a namespaced element, and
 * LoadXML rebuilds it from that same layout. The other IEntity members are plain storage, apart
 * from fixed answers for container questions.
 */
using System;
using System.Collections.Generic;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.Events;
using Newtonsoft.Json;
using System.Linq;
using System.Xml;
using Brabefen.Replicator.Interfaces.ReplicationMaps;

namespace Brabefen.Replicator.Entities.ReplicationMaps
{
    /// <summary>
    /// Represents a collection of the most recently replicated repositories
    /// </summary>
    public class ReplicationMapRecentCollection : IReplicationMapRecentCollection, IEntity
    {
        #region Constants

        /// <summary>
        /// These names are shared by SaveToXML and LoadXML, so renaming any of them stops
        /// previously saved XML from loading.
        /// </summary>
        internal const string REPLICATION_MAP_RECENT_COLLECTION_ENTITY_NAME = "ReplicationMapRecentCollection";
        internal const string FAMILY_ID_ATTRIBUTE_NAME = "FamilyId";

        internal const string RECENT_MAPS_ELEMENT_NAME = "RecentReplicationMaps";
        internal const string RECENT_MAP_ELEMENT_NAME = "RecentReplicationMap";
        internal const string REPOSITORY_ID_ATTRIBUTE_NAME = "RepositoryId";
        internal const string IS_PINNED_ATTRIBUTE_NAME = "IsPinned";
        internal const string TICK_COUNT_ATTRIBUTE_NAME = "TickCount";
        internal const string MODIFIED_ATTRIBUTE_NAME = "Modified";

        /// <summary>
        /// Every element is created with this namespace and the "rep" prefix. LoadXML looks up the
        /// child list by the prefixed name, so it depends on this prefix.
        /// </summary>
        internal const string BRABEFEN_REPLICATOR_NAMESPACE = "urn:Brabefen-Replicator/1";
        internal const string BRABEFEN_REPLICATOR_NAMESPACE_PREFIX = "rep";

        #endregion Constants

        #region Variables

        /// <summary>
        /// Left empty until first read, when EntityName fills it with the runtime type name.
        /// </summary>
        [NonSerialized] private string _entityName;
        private string _author;
        private string _editor;
        private DateTime _created;
        private DateTime _modified;

        private Guid _familyId = Guid.Empty;
        private Guid _entityId = Guid.Empty;

        private IConnection _connection;
        private string _repositoryId = string.Empty;
        private string _rootRelativeUrl = string.Empty;

        [NonSerialized] private IEntity _parentEntity;
        [NonSerialized] private IEntity[] _childContainers;
        private string _parentRepositoryId = string.Empty;

        /// <summary>
        /// Keyed by repository id. The constructor starts it empty, and LoadXML replaces it with a
        /// new instance on each load.
        /// </summary>
        private Dictionary<string, RecentReplicationMapInfo> _recentReplicationMaps;

        #endregion Variables

        #region Constructors

        public ReplicationMapRecentCollection()
        {
            _recentReplicationMaps = new Dictionary<string, RecentReplicationMapInfo>();
        }

        #endregion Constructors

        #region Properties

        public Guid FamilyId
        {
            get { return _familyId; }
            set { _familyId = value; }
        }

        /// <summary>
        /// Not written to JSON, so it must be assigned again after deserialization before
        /// UpdateMostRecentMap can find a location.
        /// </summary>
        [JsonIgnore]
        public IConnection Connection
        {
            get { return _connection; }
            set { _connection = value; }
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy, so callers can change the stored entries
        /// directly.
        /// </summary>
        public Dictionary<string, RecentReplicationMapInfo> RecentReplicationMaps
        {
            get { return _recentReplicationMaps; }
        }


        /// <summary>
        /// Records one use of a map for the repository it has on the current connection. If the map
        /// has no location on that connection, nothing changes.
        /// </summary>
        public void UpdateMostRecentMap(Events.Interfaces.ReplicationMaps.IReplicationMap MostRecentMap, bool PinReplicationMap = false)
        {
            // Only locations belonging to this collection's connection count. When several match,
            // the first one is used.
            var siteEnumeration =
                MostRecentMap.Locations.Where(location => location.ConnectionId == Connection.Id);

            var site = siteEnumeration.Count() > 0 ? siteEnumeration.First() : null;

            if (site == null) return;

            string repositoryId = site.RepositoryId;

            // An existing entry is updated in place. IsPinned is overwritten by the argument, so a
            // default call unpins a pinned entry. For example, TickCount 3 with IsPinned true
            // becomes TickCount 4 with IsPinned false.
            if (_recentReplicationMaps.ContainsKey(repositoryId))
            {
                RecentReplicationMapInfo replicationMapInfo = _recentReplicationMaps[repositoryId];
                replicationMapInfo.IsPinned = PinReplicationMap;
                replicationMapInfo.TickCount++;
                replicationMapInfo.Modified = DateTime.UtcNow;
                // Storing the value again under the same key keeps the change even if
                // RecentReplicationMapInfo is a value type, where the local variable would be a
                // copy.
                _recentReplicationMaps[repositoryId] = replicationMapInfo;
            }
            else
            {
                // A repository seen for the first time starts with a count of one.
                var pinned = new RecentReplicationMapInfo
                {
                    IsPinned = PinReplicationMap,
                    TickCount = 1,
                    Modified = DateTime.UtcNow
                };
                _recentReplicationMaps.Add(repositoryId, pinned);
            }
        }

        #endregion Properties

        #region IEntity Members

        public Guid EntityId
        {
            get { return _entityId; }
            set { _entityId = value; }
        }

        /// <summary>
        /// Falls back to the runtime type name, so a subclass reports its own name unless a name
        /// was assigned.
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
            set { _entityName = value; }
        }

        public string RepositoryId
        {
            get { return _repositoryId; }
            set { _repositoryId = value; }
        }

        public string Url { get; set; }

        public string RootRelativeUrl
        {
            get { return _rootRelativeUrl; }
            set { _rootRelativeUrl = value; }
        }

        /// <summary>
        /// Always false, and LogicalContainerType is always Unknown, so this entity never takes
        /// part in container navigation.
        /// </summary>
        public bool IsContainer
        {
            get { return false; }
        }

        public bool IsAnchorPoint { get; set; }

        public int UILocale { get; set; }

        public EntityFillLevel FillLevel { get; set; }

        public Enum ContentFillLevel { get; set; }

        public string Author
        {
            get { return _author; }
            set { _author = value; }
        }

        public string Editor
        {
            get { return _editor; }
            set { _editor = value; }
        }

        public DateTime Created
        {
            get { return _created; }
            set { _created = value; }
        }

        public DateTime Modified
        {
            get { return _modified; }
            set { _modified = value; }
        }

        public IEntity ParentEntity
        {
            get { return _parentEntity; }
            set { _parentEntity = value; }
        }

        public IEntity[] ChildContainers
        {
            get { return _childContainers; }
            set { _childContainers = value; }
        }

        public string ParentRepositoryId
        {
            get { return _parentRepositoryId; }
            set { _parentRepositoryId = value; }
        }

        public LogicalContainerType LogicalContainerType
        {
            get { return LogicalContainerType.Unknown; }
        }

        /// <summary>
        /// Builds a detached element and returns it; the caller must append it to the document
        /// itself. A null or empty ElementName falls back to the default entity name.
        /// </summary>
        public XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            var elementName = REPLICATION_MAP_RECENT_COLLECTION_ENTITY_NAME;
            if (!string.IsNullOrEmpty(ElementName))
            {
                elementName = ElementName;
            }

            var root = XmlDoc.CreateElement(BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, elementName, BRABEFEN_REPLICATOR_NAMESPACE);
            {
                {
                    // These three attributes are not namespace-qualified. LoadXML reads them by
                    // the same plain names.
                    var idAttribute = XmlDoc.CreateAttribute("EntityId");
                    idAttribute.Value = XmlConvert.ToString(EntityId);
                    root.Attributes.Append(idAttribute);
                }

                {
                    var nameAttribute = XmlDoc.CreateAttribute("EntityName");
                    nameAttribute.Value = EntityName;
                    root.Attributes.Append(nameAttribute);
                }

                {
                    var familyIdAttribute = XmlDoc.CreateAttribute(FAMILY_ID_ATTRIBUTE_NAME);
                    familyIdAttribute.Value = XmlConvert.ToString(FamilyId);
                    root.Attributes.Append(familyIdAttribute);
                }

                // The wrapper element is written even when the dictionary is empty, which gives
                // LoadXML an empty child list to read.
                var pinnedElement = XmlDoc.CreateElement(BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, RECENT_MAPS_ELEMENT_NAME, BRABEFEN_REPLICATOR_NAMESPACE);
                {
                    // One RecentReplicationMap element per dictionary entry, in the dictionary's
                    // enumeration order. The key goes into RepositoryId.
                    foreach (var replicationMap in RecentReplicationMaps)
                    {
                        var element = XmlDoc.CreateElement(BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, RECENT_MAP_ELEMENT_NAME, BRABEFEN_REPLICATOR_NAMESPACE);
                        {
                            var repositoryIdAttribute = XmlDoc.CreateAttribute(REPOSITORY_ID_ATTRIBUTE_NAME);
                            repositoryIdAttribute.Value = replicationMap.Key;
                            element.Attributes.Append(repositoryIdAttribute);
                        }
                        {
                            var repositoryIdAttribute = XmlDoc.CreateAttribute(IS_PINNED_ATTRIBUTE_NAME);
                            repositoryIdAttribute.Value = XmlConvert.ToString(replicationMap.Value.IsPinned);
                            element.Attributes.Append(repositoryIdAttribute);
                        }
                        {
                            var repositoryIdAttribute = XmlDoc.CreateAttribute(TICK_COUNT_ATTRIBUTE_NAME);
                            repositoryIdAttribute.Value = XmlConvert.ToString(replicationMap.Value.TickCount);
                            element.Attributes.Append(repositoryIdAttribute);
                        }
                        {
                            var repositoryIdAttribute = XmlDoc.CreateAttribute(MODIFIED_ATTRIBUTE_NAME);
                            repositoryIdAttribute.Value = XmlConvert.ToString(replicationMap.Value.Modified);
                            element.Attributes.Append(repositoryIdAttribute);
                        }

                        pinnedElement.AppendChild(element);
                    }
                }
                root.AppendChild(pinnedElement);
                return root;
            }
        }

        /// <summary>
        /// Restores the state written by SaveToXML. Connection, RepositoryId and the other IEntity
        /// properties are left untouched.
        /// </summary>
        public void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // XmlConvert.ToGuid throws FormatException when the attribute is missing (an empty
            // string) or malformed, so both ids are required.
            EntityId = XmlConvert.ToGuid(Element.GetAttribute("EntityId"));

            EntityName = Element.GetAttribute("EntityName");

            FamilyId = XmlConvert.ToGuid(Element.GetAttribute(FAMILY_ID_ATTRIBUTE_NAME));

            // Any entries already held are discarded rather than merged with the loaded ones.
            _recentReplicationMaps = new Dictionary<string, RecentReplicationMapInfo>();

            // The XmlNode indexer matches on the qualified name, so the saved document must use
            // the "rep" prefix; a different prefix bound to the same namespace will not match.
            var replicationMaps = Element[$"{BRABEFEN_REPLICATOR_NAMESPACE_PREFIX}:{RECENT_MAPS_ELEMENT_NAME}"];
            foreach (XmlElement replicationMap in replicationMaps)
            {
                var repositoryId = replicationMap.GetAttribute(REPOSITORY_ID_ATTRIBUTE_NAME);
                // Each attribute is parsed strictly with XmlConvert. A missing or non-numeric
                // TickCount, for example, throws instead of defaulting.
                var xmlNode = new RecentReplicationMapInfo
                {
                    IsPinned = XmlConvert.ToBoolean(replicationMap.GetAttribute(IS_PINNED_ATTRIBUTE_NAME)),
                    TickCount = XmlConvert.ToInt32(replicationMap.GetAttribute(TICK_COUNT_ATTRIBUTE_NAME)),
                    Modified = XmlConvert.ToDateTime(replicationMap.GetAttribute(MODIFIED_ATTRIBUTE_NAME))
                };
                // Dictionary.Add throws ArgumentException if two saved entries share the same
                // RepositoryId.
                _recentReplicationMaps.Add(repositoryId, xmlNode);
            }
        }

        #endregion IEntity Members
    }
}
