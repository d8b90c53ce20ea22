/*
 * Holds one replication map: its id, name, family id, target locations, selected events,
 * permissions and audit fields, and carries it through JSON and XML. Explicit IReplicationMap
 * members answer from the map's own properties, with the parent entity as owner and
 * ParentRepositoryId as anchor. SaveToXML writes a rep-prefixed element with attribute values and
 * child Locations and SelectedEvents lists. LoadXML reads the same shape back, and
 * ReplicationMapFamily uses the pair to nest its root map. The two list getters create an empty
 * list on demand, so callers can add to them at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Brabefen.Events.Interfaces.ReplicationMaps;
using Brabefen.Entities;
using Brabefen.Replicator.Interfaces.ReplicationMaps;
using Brabefen.Replicator.Utilities.JsonSerialization;

namespace Brabefen.Replicator.Entities.ReplicationMaps
{   
    public class ReplicationMap : IReplicationMap, IEntity
    {
        /// <summary>
        /// Namespace URI of every element SaveToXML creates; the attributes on those elements carry
        /// no namespace.
        /// </summary>
        internal const string BRABEFEN_REPLICATOR_NAMESPACE = "urn:Brabefen-Replicator/1";
        /// <summary>
        /// LoadXML finds child elements by the qualified name built from this prefix, so XML read
        /// back must use "rep" for these elements, whatever URI the prefix is bound to.
        /// </summary>
        internal const string BRABEFEN_REPLICATOR_NAMESPACE_PREFIX = "rep";

        #region Fields

        private Guid _id = Guid.Empty;
        private string _name = string.Empty;
        private Guid _familyId = Guid.Empty;
        private List<ILocation> _locations;
        private bool _enabled;
        private List<IReplicationMapEvent> _selectedEvents;
        private PermissionLevels _viewPermissions;
        private PermissionLevels _editPermissions;
        private string _author;
        private string _editor;
        private DateTime _created;
        private DateTime _modified;
        /// <summary>
        /// Marked [NonSerialized], as are the child containers and the root-relative URL; SaveToXML
        /// writes none of the three either.
        /// </summary>
        [NonSerialized]
        private IEntity _parentEntity;
        [NonSerialized]
        private IEntity[] _childContainers;
        private string _parentRepositoryId = string.Empty;
        private string _repositoryId = string.Empty;
        private string _entityName;
        [NonSerialized]
        private string _rootRelativeUrl = string.Empty;
        #endregion

        #region Constructors

        public ReplicationMap( ) { }

        #endregion

        #region Properties
        
        /// <summary>
        /// Backing identity; ID and EntityId read and write this same value, and [JsonIgnore] on ID
        /// keeps that alias out of JSON.
        /// </summary>
        public Guid id
        {
            get { return _id; }
            set { _id = value; }
        }
        [JsonIgnore]
        public Guid ID
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// The converter lets JSON fill the interface-typed list with ReplicationMapLocation
        /// objects. The getter replaces a null list with a new empty one, so reads never return
        /// null, even after Locations is set to null.
        /// </summary>
        [JsonConverter(typeof(ConcreteListTypeConverter<ILocation, ReplicationMapLocation>))]
        public List<ILocation> Locations
        {
            get
            {
                if ( _locations == null )
                {
                    _locations = new List<ILocation>( );
                }
                return _locations;
            }
            set { _locations = value; }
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
        public Guid FamilyId
        {
            get { return _familyId; }
            set { _familyId = value; }
        }

        /// <summary>
        /// As with Locations, JSON entries become ReplicationMapEvent objects and a null list is
        /// replaced on read. SaveToXML casts each entry to ReplicationMapEvent, so any other
        /// IReplicationMapEvent type in the list throws InvalidCastException there.
        /// </summary>
        [JsonConverter(typeof(ConcreteListTypeConverter<IReplicationMapEvent, ReplicationMapEvent>))]
        public List<IReplicationMapEvent> SelectedEvents
        {
            get
            {
                if ( _selectedEvents == null )
                {
                    _selectedEvents = new List<IReplicationMapEvent>( );
                }
                return _selectedEvents;
            }
            set { _selectedEvents = value; }
        }

        /// <summary>
        /// Returns null here; a derived class can override it with its own container types.
        /// </summary>
        public virtual LogicalContainerType[] SupportedEventContainerTypes
        {
            get
            {
                return null;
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
        /// Falls back to the runtime type name, such as "ReplicationMap", whenever the stored name
        /// is null or empty. Assigning an empty string, or loading XML without an EntityName
        /// attribute, therefore yields the type name on the next read.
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

        /// <summary>
        /// A map holds no child entities, so it reports itself as a non-container, and its logical
        /// type is fixed as ReplicationMapEntity.
        /// </summary>
        public bool IsContainer
        {
            get { return false; }
        }

        public bool IsAnchorPoint { get; set; }
        public int UILocale { get; set; }
        public string Url { get; set; }
        public LogicalContainerType LogicalContainerType
        {
            get { return LogicalContainerType.ReplicationMapEntity; }
        }

        public EntityFillLevel FillLevel { get; set; }
        public Enum ContentFillLevel { get; set; }

        #endregion

        #region Brabefen.Events.Interfaces.IReplicationMap

        /// <summary>
        /// The portable map knows its family by one id only.
        /// </summary>
        Guid Brabefen.Events.Interfaces.IReplicationMap.LocalFamilyId
        {
            get { return FamilyId; }
        }

        /// <summary>
        /// The map sits on its parent entity, so that entity is its anchor.
        /// </summary>
        string Brabefen.Events.Interfaces.IReplicationMap.AnchorRepositoryId
        {
            get { return ParentRepositoryId; }
        }

        IEntity Brabefen.Events.Interfaces.IReplicationMap.MapOwner
        {
            get { return ParentEntity; }
        }

        string Brabefen.Events.Interfaces.IReplicationMap.ContainerPath
        {
            get { return Url; }
        }

        /// <summary>
        /// Explicit auto-property, so it can be read or set only through an IReplicationMap
        /// reference; it is not part of the XML.
        /// </summary>
        bool Brabefen.Events.Interfaces.IReplicationMap.FullReplication { get; set; }

        /// <summary>
        /// Passes this map and both arguments unchanged to ExtensionMethods.ContainsEvent and
        /// returns its answer.
        /// </summary>
        bool Brabefen.Events.Interfaces.IReplicationMap.ContainsEvent( Guid EventGroupId, int EventTypeId )
        {
            return Brabefen.Replicator.EntityOperations.ExtensionMethods.ContainsEvent( this, EventGroupId, EventTypeId );
        }

        #endregion

        /// <summary>
        /// Builds an element that is not yet in the document tree; the caller appends it. With
        /// ElementName null or empty the element is rep:ReplicationMapEntity, while
        /// ReplicationMapFamily passes "RootReplicationMap" to get rep:RootReplicationMap. Guid,
        /// bool and DateTime values go through XmlConvert so that LoadXML can parse them back with
        /// the matching XmlConvert calls.
        /// </summary>
        public XmlElement SaveToXML( XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents )
        {
            string eleName = "ReplicationMapEntity";
            if ( !string.IsNullOrEmpty( ElementName ) )
            {
                eleName = ElementName;
            }
            XmlElement result = XmlDoc.CreateElement( BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, eleName, BRABEFEN_REPLICATOR_NAMESPACE );
            result.Attributes.Append( XmlDoc.CreateAttribute( "EntityId" ) ).Value = XmlConvert.ToString( this.EntityId );
            // The EntityName attribute holds Name, and LoadXML reads it back into both EntityName
            // and Name.
            result.Attributes.Append( XmlDoc.CreateAttribute( "EntityName" ) ).Value = this.Name;
            result.Attributes.Append( XmlDoc.CreateAttribute( "FamilyId" ) ).Value = XmlConvert.ToString( this.FamilyId );
            result.Attributes.Append( XmlDoc.CreateAttribute( "Enabled" ) ).Value = XmlConvert.ToString( this.Enabled );
            result.Attributes.Append( XmlDoc.CreateAttribute( "Author" ) ).Value = this.Author;
            result.Attributes.Append( XmlDoc.CreateAttribute( "Editor" ) ).Value = this.Editor;
            result.Attributes.Append( XmlDoc.CreateAttribute( "Created" ) ).Value = XmlConvert.ToString( this.Created );
            result.Attributes.Append( XmlDoc.CreateAttribute( "Modified" ) ).Value = XmlConvert.ToString( this.Modified );

            // The Locations getter never yields null, so an empty list still writes an empty
            // rep:Locations element.
            if ( Locations != null )
            {
                XmlElement locations = XmlDoc.CreateElement( BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, "Locations", BRABEFEN_REPLICATOR_NAMESPACE );
                // Only FarmId, ConnectionId and RepositoryId are written. After LoadXML each
                // location has ReplicationMapLocation's defaults for the rest: empty
                // RepositoryUrl, Enabled false and Direction Bidirectional.
                foreach ( ILocation location in Locations )
                {
                    XmlElement xLocation = XmlDoc.CreateElement( BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, "Location", BRABEFEN_REPLICATOR_NAMESPACE );
                    xLocation.Attributes.Append( XmlDoc.CreateAttribute( "FarmId" ) ).Value = XmlConvert.ToString( location.FarmId );
                    xLocation.Attributes.Append( XmlDoc.CreateAttribute( "ConnectionId" ) ).Value = XmlConvert.ToString( location.ConnectionId );
                    xLocation.Attributes.Append( XmlDoc.CreateAttribute( "RepositoryId" ) ).Value = location.RepositoryId;
                    locations.AppendChild( xLocation );
                }
                result.AppendChild( locations );
            }

            if ( SelectedEvents != null )
            {
                XmlElement selectedEvents = XmlDoc.CreateElement( BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, "SelectedEvents", BRABEFEN_REPLICATOR_NAMESPACE );
                foreach ( ReplicationMapEvent selectedEvent in SelectedEvents )
                {
                    XmlElement xSelectedEvent = XmlDoc.CreateElement( BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, "SelectedEvent", BRABEFEN_REPLICATOR_NAMESPACE );
                    xSelectedEvent.Attributes.Append( XmlDoc.CreateAttribute( "EventGroupID" ) ).Value = XmlConvert.ToString( selectedEvent.EventGroupID );
                    xSelectedEvent.Attributes.Append( XmlDoc.CreateAttribute( "EventID" ) ).Value = XmlConvert.ToString( selectedEvent.EventID );
                    selectedEvents.AppendChild( xSelectedEvent );
                }
                result.AppendChild( selectedEvents );
            }
            return result;
        }

        /// <summary>
        /// Reads what SaveToXML writes. EntityId, FamilyId, Enabled, Created and Modified are
        /// required: GetAttribute returns an empty string for a missing attribute, and XmlConvert
        /// throws FormatException on it. A missing Author or Editor just becomes an empty string.
        /// </summary>
        public void LoadXML( XmlElement Element, bool LoadContents, IEntityFactory EntityFactory )
        {
            this.EntityId = XmlConvert.ToGuid( Element.GetAttribute( "EntityId" ) );
            this.EntityName = Element.GetAttribute( "EntityName" );
            this.Name = Element.GetAttribute( "EntityName" );
            this.FamilyId = XmlConvert.ToGuid( Element.GetAttribute( "FamilyId" ) );
            this.Enabled = XmlConvert.ToBoolean( Element.GetAttribute( "Enabled" ) );
            this.Author = Element.GetAttribute( "Author" );
            this.Editor = Element.GetAttribute( "Editor" );
            this.Created = XmlConvert.ToDateTime( Element.GetAttribute( "Created" ) );
            this.Modified = XmlConvert.ToDateTime( Element.GetAttribute( "Modified" ) );

            // The indexer matches the first child whose qualified name is exactly "rep:Locations".
            // When it is found the existing Locations list is replaced, not merged; when it is
            // absent the current list is kept.
            XmlNode locations = Element[string.Format( "{0}:Locations", BRABEFEN_REPLICATOR_NAMESPACE_PREFIX )];
            if ( locations != null )
            {
                this.Locations = new List<ILocation>( );
                // Each child node is cast to XmlElement, so the element must contain only
                // elements; a comment or preserved whitespace node would throw
                // InvalidCastException.
                foreach ( XmlElement loc in locations )
                {
                    ReplicationMapLocation location = new ReplicationMapLocation( );
                    location.FarmId = XmlConvert.ToGuid( loc.GetAttribute( "FarmId" ) );
                    location.ConnectionId = XmlConvert.ToGuid( loc.GetAttribute( "ConnectionId" ) );
                    location.RepositoryId = loc.GetAttribute( "RepositoryId" );
                    this.Locations.Add( location );
                }
            }

            // Unlike Locations, events are appended to the current SelectedEvents list, so loading
            // into a map that already holds events keeps them and may add duplicates.
            XmlNode selectedEvents = Element[string.Format( "{0}:SelectedEvents", BRABEFEN_REPLICATOR_NAMESPACE_PREFIX )];
            if ( selectedEvents != null )
            {
                foreach ( XmlElement evt in selectedEvents )
                {
                    ReplicationMapEvent selectedEvent = new ReplicationMapEvent( );
                    // Both attributes are parsed before the try. A missing or malformed value
                    // throws FormatException out of LoadXML, and any events already added stay in
                    // the list.
                    Guid eventGroupId = XmlConvert.ToGuid( evt.GetAttribute( "EventGroupID" ) ); 
                    int eventId = XmlConvert.ToInt32( evt.GetAttribute( "EventID" ) );
                    
                    // Only a ReplicatorException raised while storing the event is caught; that
                    // event is skipped and the loop goes on with the next.
                    try
                    {
                        selectedEvent.EventGroupID = eventGroupId;
                        selectedEvent.EventID = eventId;
                        this.SelectedEvents.Add( selectedEvent );
                    }
                    catch ( ReplicatorException ){ }
                }
            }
        }
    }
}
