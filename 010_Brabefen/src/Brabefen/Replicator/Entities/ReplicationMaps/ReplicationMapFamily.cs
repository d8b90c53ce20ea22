/*
 * Holds a replication map family: its name, schedule, package format, event limit, classification,
 * permissions and root map, and carries it through JSON and XML. Setters keep the schedule in
 * range: changing ScheduleType resets ReplicationSchedule for Manual and Immediate, and
 * ReplicationSchedule never stores less than 1. SaveToXML writes the family's attributes and nests
 * the root map through the map's own SaveToXML. LoadXML reverses this, writing several backing
 * fields directly so those setter rules are skipped, and builds the root map as a ReplicationMap.
 * A nested converter gives JSON deserialization concrete objects for the interface-typed
 * properties.
 */
using System;
using System.Linq;
using Brabefen.Entities;
using Brabefen.Events.Interfaces.ReplicationMaps;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Interfaces.ReplicationMaps;
using System.Xml;
using Newtonsoft.Json;
using Brabefen.Replicator.Utilities.JsonSerialization;
using Newtonsoft.Json.Linq;

namespace Brabefen.Replicator.Entities.ReplicationMaps
{
    /// <summary>
    /// Json.NET handles this type through CustomConverter, declared at the end of the class.
    /// </summary>
    [JsonConverter(typeof(CustomConverter))]
    public class ReplicationMapFamily : Interfaces.ReplicationMaps.IReplicationMapFamily, IEntity
    {
        internal const string BRABEFEN_REPLICATOR_NAMESPACE = "urn:Brabefen-Replicator/1";
        internal const string BRABEFEN_REPLICATOR_NAMESPACE_PREFIX = "rep";

        #region Fields

        private Guid _id = Guid.Empty;
        private IReplicationMap _rootReplicationMap = null;
        private string _replicationGroupName = string.Empty;
        /// <summary>
        /// int.MinValue marks an id not yet known; the classificationId getter replaces it from
        /// Classification on first read.
        /// </summary>
        private int _classificationId = int.MinValue;
        private Guid _classificationInteranlId = Guid.Empty;
        private IClassification _classification = null;
        private string _name = string.Empty;
        private bool _enabled = false;
        private ReplicationScheduleType _scheduleType;
        private int _replicationSchedule;

        private PackageFormat _packageFileFormat;
        
        private short _maxEventCount = 0;

        private PermissionLevels _viewPermissions;
        private PermissionLevels _editPermissions;
        private string _author;
        private string _editor;
        private DateTime _created;
        private DateTime _modified;
        [NonSerialized]
        private IEntity _parentEntity;
        [NonSerialized]
        private IEntity[] _childContainers;
        private string _parentRepositoryId = string.Empty;
        private string _repositoryId = string.Empty;
        [NonSerialized]
        private string _entityName;
        private string _rootRelativeUrl = string.Empty;
        private bool _isPaused =false;
        #endregion

        #region Constructors

        public ReplicationMapFamily( )
        {
            
        }
        #endregion

        #region Properties

        public Guid id
        {
            get { return _id; }
            set { _id = value; }
        }
        /// <summary>
        /// Alias of id; [JsonIgnore] keeps it out of JSON, so the value appears there only under
        /// id.
        /// </summary>
        [JsonIgnore]
        public Guid Id
        {
            get { return id; }
            set { id = value; }
        }
        /// <summary>
        /// Typed as the interface, but SaveToXML casts it to IEntity, so the object set here must
        /// also implement IEntity, as ReplicationMap does.
        /// </summary>
        public IReplicationMap RootReplicationMap
        {
            get { return _rootReplicationMap; }
            set { _rootReplicationMap = value; }
        }
        
        public bool IsAnchorPoint { get; set; }

        public string ReplicationGroupName
        {
            get { return _replicationGroupName; }
            set { _replicationGroupName = value; }
        }

        /// <summary>
        /// While the field holds int.MinValue, the first read copies Classification.Id into it, so
        /// Classification must be set by then or the read throws NullReferenceException. Later
        /// reads return the cached value even if Classification changes.
        /// </summary>
        internal int classificationId
        {
            get 
            {
                if ( this._classificationId == int.MinValue )
                    this._classificationId = Classification.Id;
                return _classificationId; 
            }
            set { _classificationId = value; }
        }

        internal Guid classificationInternalId
        {
            get { return _classificationInteranlId; }
            set { _classificationInteranlId = value; }
        }

        public IClassification Classification
        {
            get { return _classification; }
            set { _classification = value; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Acts only when the type changes. Manual sets ReplicationSchedule to -1, which that
        /// setter raises to 1; Immediate sets 5; any other type keeps the current schedule. Setting
        /// the same type again leaves the schedule alone.
        /// </summary>
        public ReplicationScheduleType ScheduleType
        {
            get { return _scheduleType; }
            set
            {
                if ( _scheduleType != value )
                {
                    _scheduleType = value;
                    switch (value)
                    {
                        case ReplicationScheduleType.Manual:
                            this.ReplicationSchedule = -1;
                            break;
                        case ReplicationScheduleType.Immediate:
                            this.ReplicationSchedule = 5;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Values below 1 are stored as 1: 0 and -1 both become 1, and 7 stays 7. LoadXML writes
        /// the field directly, so a loaded 0 or negative value is kept.
        /// </summary>
        public int ReplicationSchedule
        {
            get { return _replicationSchedule; }
            set
            {
                _replicationSchedule = value;
                if ( value < 1 )
                    _replicationSchedule = 1;
            }
        }

        /// <summary>
        /// A value that is not a named PackageFormat member, such as an arbitrary number cast to
        /// the enum, is stored as Binary.
        /// </summary>
        public PackageFormat PackageFileFormat
        {
            get { return _packageFileFormat; }
            set
            {
                if ( !Enum.IsDefined( typeof( PackageFormat ), value ) )
                {
                    value = PackageFormat.Binary;
                }

                if ( _packageFileFormat != value )
                {
                    _packageFileFormat = value;
                }
            }
        }

        public short MaxEventCount
        {
            get { return _maxEventCount; }
            set { _maxEventCount = value; }
        }

        /// <summary>
        /// Status and CustomizedMapCount return fixed values here, an empty string and
        /// int.MinValue, and [JsonIgnore] keeps both out of JSON.
        /// </summary>
        [JsonIgnore]
        public string Status
        {
            get
            {
                return string.Empty;
            }
        }

        [JsonIgnore]
        public int CustomizedMapCount
        {
            get
            {
                return int.MinValue;
            }
        }

		public string Url { get; set; }

        /// <summary>
        /// Reports the same logical type as ReplicationMap, ReplicationMapEntity.
        /// </summary>
        public LogicalContainerType LogicalContainerType
        {
            get { return LogicalContainerType.ReplicationMapEntity; }
        }

        public EntityFillLevel FillLevel { get; set; }
        public Enum ContentFillLevel { get; set; }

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

        public string RepositoryId
        {
            get { return _repositoryId; }
            set { _repositoryId = value; }
        }

        public Guid EntityId
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Falls back to the runtime type name when null or empty; LoadXML sets it from the
        /// EntityName attribute, which holds Name.
        /// </summary>
        public string EntityName
        {
            get
            {
                if ( string.IsNullOrEmpty( _entityName ) )
                {
                    _entityName = GetType( ).Name;
                }
                return _entityName;
            }
            set { _entityName = value; }
        }

        public string RootRelativeUrl
        {
            get { return _rootRelativeUrl; }
            set { _rootRelativeUrl = value; }
        }

        public bool IsContainer
        {
            get { return false; }
        }

        public int UILocale { get; set; }

        /// <summary>
        /// Neither SaveToXML nor LoadXML touches this flag.
        /// </summary>
        public bool IsPaused
        {
            get
            {
                return this._isPaused;
            }
            set
            {
                this._isPaused = value;
            }
        }

        #endregion

        /// <summary>
        /// The element is always named rep:ReplicationMapFamilyEntity, whatever ElementName says.
        /// ReplicationGroupName is written as the ConnectionTag attribute, and enum values as their
        /// short numbers. ClassificationId comes from the backing field, not the lazy getter, so an
        /// id that was never read or set is written as -2147483648.
        /// </summary>
        public XmlElement SaveToXML( XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents )
        {
            XmlElement result = XmlDoc.CreateElement( BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, "ReplicationMapFamilyEntity", BRABEFEN_REPLICATOR_NAMESPACE );

            result.Attributes.Append( XmlDoc.CreateAttribute( "EntityId" ) ).Value = XmlConvert.ToString( this.EntityId );
            result.Attributes.Append( XmlDoc.CreateAttribute( "EntityName" ) ).Value = this.Name;
            result.Attributes.Append( XmlDoc.CreateAttribute( "MaxEventCount" ) ).Value = XmlConvert.ToString( this.MaxEventCount );
            result.Attributes.Append( XmlDoc.CreateAttribute( "Enabled" ) ).Value = XmlConvert.ToString( this.Enabled );
            result.Attributes.Append( XmlDoc.CreateAttribute( "ConnectionTag" ) ).Value = this.ReplicationGroupName;
            result.Attributes.Append( XmlDoc.CreateAttribute( "ScheduleType" ) ).Value = XmlConvert.ToString( (short)this.ScheduleType );
            result.Attributes.Append( XmlDoc.CreateAttribute( "ReplicationSchedule" ) ).Value = XmlConvert.ToString( ReplicationSchedule );
            result.Attributes.Append( XmlDoc.CreateAttribute( "ViewPermissions" ) ).Value = XmlConvert.ToString( (short)this.ViewPermissions );
            result.Attributes.Append( XmlDoc.CreateAttribute( "EditPermissions" ) ).Value = XmlConvert.ToString( (short)this.EditPermissions );
            result.Attributes.Append( XmlDoc.CreateAttribute( "Author" ) ).Value = this.Author;
            result.Attributes.Append( XmlDoc.CreateAttribute( "Editor" ) ).Value = this.Editor;
            result.Attributes.Append( XmlDoc.CreateAttribute( "Created" ) ).Value = XmlConvert.ToString( this.Created );
            result.Attributes.Append( XmlDoc.CreateAttribute( "Modified" ) ).Value = XmlConvert.ToString( this.Modified );
            result.Attributes.Append( XmlDoc.CreateAttribute( "ClassificationId" ) ).Value = XmlConvert.ToString( this._classificationId );
            // The root map writes itself as a child element named rep:RootReplicationMap, the name
            // LoadXML looks up.
            if ( RootReplicationMap != null )
            {
                XmlElement rootMap = ( (IEntity)RootReplicationMap ).SaveToXML( XmlDoc, XmlNamespace, "RootReplicationMap", SchemaVersion, SaveContents );
                result.AppendChild( rootMap );
            }
            return result;
        }

        /// <summary>
        /// Reads what SaveToXML writes, and first sets PackageFileFormat to XML_Full because the
        /// XML carries no format. Schedule type, schedule, name, group name and classification id
        /// go straight to their fields, which skips the ScheduleType and ReplicationSchedule rules.
        /// As in ReplicationMap, a missing numeric, Guid, bool or date attribute throws
        /// FormatException.
        /// </summary>
        public void LoadXML( XmlElement Element, bool LoadContents, IEntityFactory EntityFactory )
        {
            this.PackageFileFormat = PackageFormat.XML_Full;
            this.EntityId = XmlConvert.ToGuid( Element.GetAttribute( "EntityId" ) );
            this._name = Element.GetAttribute( "EntityName" );
            this.EntityName = this._name;
            // MaxEventCount must fit a short; XmlConvert.ToInt16 throws OverflowException outside
            // -32768 to 32767.
            this.MaxEventCount = XmlConvert.ToInt16( Element.GetAttribute( "MaxEventCount" ) );
            this.Enabled = XmlConvert.ToBoolean( Element.GetAttribute( "Enabled" ) );
            this._replicationGroupName = Element.GetAttribute( "ConnectionTag" );
            this._scheduleType = (ReplicationScheduleType)XmlConvert.ToInt16( Element.GetAttribute( "ScheduleType" ) );
            this._replicationSchedule = XmlConvert.ToInt32( Element.GetAttribute( "ReplicationSchedule" ) );
            this.ViewPermissions = (PermissionLevels)XmlConvert.ToInt16( Element.GetAttribute( "ViewPermissions" ) );
            this.EditPermissions = (PermissionLevels)XmlConvert.ToInt16( Element.GetAttribute( "EditPermissions" ) );
            this.Author = Element.GetAttribute( "Author" );
            this.Editor = Element.GetAttribute( "Editor" );
            this.Created = XmlConvert.ToDateTime( Element.GetAttribute( "Created" ) );
            this.Modified = XmlConvert.ToDateTime( Element.GetAttribute( "Modified" ) );
            this._classificationId = XmlConvert.ToInt32( Element.GetAttribute( "ClassificationId" ) );
            XmlElement xRootMap = Element[string.Format( "{0}:RootReplicationMap", BRABEFEN_REPLICATOR_NAMESPACE_PREFIX )];
            if ( xRootMap != null )
            {
                // GetSafeUninitializedObject runs no constructor and no field initializers, so
                // string fields such as ParentRepositoryId and RepositoryId stay null rather than
                // empty unless set. The list getters still create their lists on demand, and the
                // map's LoadXML fills the rest.
                this.RootReplicationMap = System.Runtime.Serialization.FormatterServices.GetSafeUninitializedObject( typeof( ReplicationMap ) ) as ReplicationMap;
                ( (IEntity)this.RootReplicationMap ).LoadXML( xRootMap, LoadContents, EntityFactory );
            }
        }

        public void UpdateMostRecentMap( IReplicationMap PinnedReplicationMap, bool PinReplicationMap = false )
        {
        }

        /// <summary>
        /// Create hands Json.NET a new family whose RootReplicationMap is a ReplicationMap and
        /// whose Classification is a Classification. JSON values for these interface-typed
        /// properties then land in concrete objects.
        /// </summary>
        private class CustomConverter : JsonCreationConverter<ReplicationMapFamily>
        {
            protected override ReplicationMapFamily Create(Type objectType, JObject jObject)
            {
                return new ReplicationMapFamily
                {
                    RootReplicationMap = new ReplicationMap(),
                    Classification = new Classification()
                };
            }
        }                
    }
}
