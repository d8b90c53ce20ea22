/*
 * Represents one replicator sequence key as a mutable record that also implements the general
 * entity interface, so it can be serialized like other entities. Most state sits in private fields
 * with sentinel defaults (-1, Guid.Empty, empty string, DateTime.MinValue) until assigned. The
 * entity members are views onto sequence-key fields: EntityId reads and writes
 * SystemNeutralSequenceKey as a GUID, while EntityName and RepositoryId both alias SequenceKey.
 * SaveToXML writes a fixed set of attributes onto one namespaced element, and LoadXML reads the
 * same names back, so the two must change together.
 */
namespace Brabefen.Replicator.Entities
{
    using System;
    using System.Xml;

    using Brabefen.Entities;
    using Brabefen.Events.Interfaces;
    using System.Data.SqlTypes;

    public class SequenceKeyEntity : ISequenceKey, IEntity
    {
        #region Constants

        /// <summary>
        /// Namespace URI and prefix of the element that SaveToXML creates, whatever element name is
        /// used.
        /// </summary>
        internal const string BRABEFEN_REPLICATOR_NAMESPACE = "urn:Brabefen-Replicator/1";
        internal const string BRABEFEN_REPLICATOR_NAMESPACE_PREFIX = "rep";

        /// <summary>
        /// These attribute names are shared by SaveToXML and LoadXML, so renaming one stops LoadXML
        /// from reading XML written under the old name. SEQUENCEKEY_ATTRIBUTE_NAME is also the
        /// default element name.
        /// </summary>
        private const string AUTHOR_ATTRIBUTE_NAME = "Author";
        private const string EDITOR_ATTRIBUTE_NAME = "Editor";
        private const string CREATED_ATTRIBUTE_NAME = "Created";
        private const string MODIFIED_ATTRIBUTE_NAME = "Modified";
        private const string CONNECTIONID_ATTRIBUTE_NAME = "ConnectionId";
        private const string MAPFAMILYID_ATTRIBUTE_NAME = "MapFamilyId";
        private const string LOCALFAMILYID_ATTRIBUTE_NAME = "LocalFamilyId";
        private const string ORIGINALCONNECTIONID_ATTRIBUTE_NAME = "OriginalConnectionId";
        private const string FRIENDLYNAME_ATTRIBUTE_NAME = "FriendlyName";
        private const string SEQUENCEKEY_ATTRIBUTE_NAME = "SequenceKey";
        private const string SYSTEMNEUTRALSEQUENCEKEY_ATTRIBUTE_NAME = "SystemNeutralSequenceKey";
        private const string NEXTSEQUENCENUMBER_ATTRIBUTE_NAME = "NextSequenceNumber";
        private const string HIGHESTKNOWNSEQUENCENUMBER_ATTRIBUTE_NAME = "HighestKnownSequenceNumber";
        private const string LASTPROCESSEDPACKAGEID_ATTRIBUTE_NAME = "LastProcessedPackageId";
        private const string LASTPROCESSEDDATE_ATTRIBUTE_NAME = "LastProcessedDate";
        #endregion

        #region Variables

        private Guid _connectionId = Guid.Empty;
        private Guid _mapFamilyId = Guid.Empty;
        private Guid _localMapFamilyId = Guid.Empty;
        private Guid _originalConnectionId = Guid.Empty;
        private string _friendlyName = string.Empty;
        private string _sequenceKey = string.Empty;
        private string _systemNeutralSequenceKey = string.Empty;
        private long _nextSequenceNumber = -1;
        private long _highestKnownSequenceNumber = -1;
        private Guid _lastProcessedPackageId = Guid.Empty;
        private long _lastProcessedSequenceNumber = -1;
        private DateTime _lastProcessedDate = DateTime.MinValue;
        private DateTime _oldestActivePackageDate = DateTime.MinValue;
        private int _errorPackageCount = -1;
        private int _warningPackageCount = -1;
        private int _completedPackageCount = -1;

        private string _author = string.Empty;
        private string _editor = string.Empty;
        private DateTime _created = DateTime.MinValue;
        private DateTime _modified = DateTime.MinValue;
        #endregion

        #region Constructor(s)

        public SequenceKeyEntity()
        {

        }


        #endregion

        /// <summary>
        /// LoadXML throws if this attribute is missing. GetAttribute then returns an empty string,
        /// which XmlConvert.ToGuid cannot parse.
        /// </summary>
        public Guid ConnectionId
        {
            get { return _connectionId; }
            set { _connectionId = value; }
        }

        #region Properties

        public Guid MapFamilyId
        {
            get { return _mapFamilyId; }
            set { _mapFamilyId = value; }
        }

        /// <summary>
        /// Serialized under LOCALFAMILYID_ATTRIBUTE_NAME ("LocalFamilyId"), a name that differs
        /// from the property's.
        /// </summary>
        public Guid LocalMapFamilyId
        {
            get { return _localMapFamilyId; }
            set { _localMapFamilyId = value; }
        }

        public Guid OriginalConnectionId
        {
            get { return _originalConnectionId; }
            set { _originalConnectionId = value; }
        }

        public string FriendlyName
        {
            get { return _friendlyName; }
            set { _friendlyName = value; }
        }

        public string SequenceKey
        {
            get { return _sequenceKey; }
            set { _sequenceKey = value; }
        }

        public string SystemNeutralSequenceKey
        {
            get { return _systemNeutralSequenceKey; }
            set { _systemNeutralSequenceKey = value; }
        }

        public long NextSequenceNumber
        {
            get { return _nextSequenceNumber; }
            set { _nextSequenceNumber = value; }
        }

        public long HighestKnownSequenceNumber
        {
            get { return _highestKnownSequenceNumber; }
            set { _highestKnownSequenceNumber = value; }
        }

        public Guid LastProcessedPackageId
        {
            get { return _lastProcessedPackageId; }
            set { _lastProcessedPackageId = value; }
        }

        /// <summary>
        /// SaveToXML and LoadXML do not handle this value, so it does not survive an XML round
        /// trip. The same holds for OldestActivePackageDate and the three package counts.
        /// </summary>
        public long LastProcessedSequenceNumber
        {
            get { return _lastProcessedSequenceNumber; }
            set { _lastProcessedSequenceNumber = value; }
        }

        public DateTime LastProcessedDate
        {
            get { return _lastProcessedDate; }
            set { _lastProcessedDate = value; }
        }

        /// <summary>
        /// Returns the stored value converted to local time, except for the sentinels
        /// DateTime.MinValue and SqlDateTime.MinValue, which come back unchanged so comparisons
        /// against them still hold. ToLocalTime treats a value of Unspecified kind as UTC, so a
        /// stored 10:00 read in a UTC+2 zone returns 12:00.
        /// </summary>
        public DateTime OldestActivePackageDate
        {
            get { 
                if (_oldestActivePackageDate != DateTime.MinValue && _oldestActivePackageDate != SqlDateTime.MinValue)
                    return _oldestActivePackageDate.ToLocalTime(); 
                else
                    return _oldestActivePackageDate;
                }
            set { _oldestActivePackageDate = value; }
        }

        public int ErrorPackageCount
        {
            get { return _errorPackageCount; }
            set { _errorPackageCount = value; }
        }

        public int WarningPackageCount
        {
            get { return _warningPackageCount; }
            set { _warningPackageCount = value; }
        }

        public int CompletedPackageCount
        {
            get { return _completedPackageCount; }
            set { _completedPackageCount = value; }
        }
        #endregion

        #region Werid

        /// <summary>
        /// The getter parses SystemNeutralSequenceKey on every read, so the key must hold GUID text
        /// first. Otherwise the Guid constructor throws, and SaveToXML fails at its first
        /// attribute. The setter stores the GUID's hyphenated text form.
        /// </summary>
        public Guid EntityId
        {
            get { return new Guid(SystemNeutralSequenceKey); }
            set { SystemNeutralSequenceKey = value.ToString(); }
        }
        /// <summary>
        /// EntityName and RepositoryId are two names for SequenceKey, so setting any one of the
        /// three changes all of them.
        /// </summary>
        public string EntityName
        {
            get { return SequenceKey; }
            set { SequenceKey = value; }
        }

        public string RepositoryId
        {
            get { return SequenceKey; }
            set { SequenceKey = value; }
        }

        /// <summary>
        /// Plain auto-properties with no backing field; SaveToXML and LoadXML touch none of them.
        /// </summary>
        public bool IsAnchorPoint { get; set; }

        public int UILocale { get; set; }

        public string Url { get; set; }

        public string RootRelativeUrl { get; set; }

        public bool IsContainer
        {
            get { return false; }
        }

        public LogicalContainerType LogicalContainerType
        {
            get { return LogicalContainerType.Folder; }
        }

        public EntityFillLevel FillLevel
        {
            get;
            set;
        }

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

        public IEntity ParentEntity { get; set; }

        public IEntity[] ChildContainers { get; set; }

        public string ParentRepositoryId { get; set; }


        #endregion
        #region xml
              
        /// <summary>
        /// Builds an element in XmlDoc that is not yet attached, with this key's state as
        /// attributes; the caller must insert it into the tree. The element always carries the rep
        /// prefix and the replicator namespace URI, while its attributes have no namespace.
        /// </summary>
        public XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // With a null or empty ElementName the element becomes rep:SequenceKey; a supplied
            // name such as Key gives rep:Key.
            string strElementName = SEQUENCEKEY_ATTRIBUTE_NAME;
     
            // If an element name was supplied by the caller, use it.
            if ( !string.IsNullOrEmpty(ElementName)){
                strElementName = ElementName;
            }

            // Create the main node
            XmlElement brabeFenEntity = XmlDoc.CreateElement(BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, strElementName, BRABEFEN_REPLICATOR_NAMESPACE);

            // Add attributes ...
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute("EntityId")).Value = XmlConvert.ToString(EntityId);
            // EntityId and EntityName repeat SystemNeutralSequenceKey and SequenceKey under the
            // generic entity attribute names, so each key value appears twice in the output.
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute("EntityName")).Value = EntityName;
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(AUTHOR_ATTRIBUTE_NAME)).Value = Author;
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(EDITOR_ATTRIBUTE_NAME)).Value = Editor;
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(CREATED_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(Created);
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(MODIFIED_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(Modified);
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(CONNECTIONID_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(ConnectionId);
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(MAPFAMILYID_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(MapFamilyId);
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(LOCALFAMILYID_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(LocalMapFamilyId);
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(ORIGINALCONNECTIONID_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(OriginalConnectionId);
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(FRIENDLYNAME_ATTRIBUTE_NAME)).Value = FriendlyName;
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(SEQUENCEKEY_ATTRIBUTE_NAME)).Value = SequenceKey;
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(SYSTEMNEUTRALSEQUENCEKEY_ATTRIBUTE_NAME)).Value = SystemNeutralSequenceKey;
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(NEXTSEQUENCENUMBER_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(NextSequenceNumber);
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(HIGHESTKNOWNSEQUENCENUMBER_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(HighestKnownSequenceNumber);
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(LASTPROCESSEDPACKAGEID_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(LastProcessedPackageId);
            brabeFenEntity.Attributes.Append(XmlDoc.CreateAttribute(LASTPROCESSEDDATE_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(LastProcessedDate);

            return brabeFenEntity;
        }

        /// <summary>
        /// Overwrites this instance from attributes written by SaveToXML. A missing string
        /// attribute yields "". A missing GUID, date or number attribute makes its XmlConvert call
        /// throw FormatException, and fields assigned before that point stay changed.
        /// </summary>
        public void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // EntityId and EntityName are set first and then overwritten by the
            // SystemNeutralSequenceKey and SequenceKey attributes below, so when the two copies
            // differ, the later attributes win.
            this.EntityId = XmlConvert.ToGuid(Element.GetAttribute("EntityId"));
            this.EntityName = Element.GetAttribute("EntityName");
            this.Author = Element.GetAttribute(AUTHOR_ATTRIBUTE_NAME);
            this.Editor = Element.GetAttribute(EDITOR_ATTRIBUTE_NAME);
            this.Created = XmlConvert.ToDateTime(Element.GetAttribute(CREATED_ATTRIBUTE_NAME));
            this.Modified = XmlConvert.ToDateTime(Element.GetAttribute(MODIFIED_ATTRIBUTE_NAME));
            this.ConnectionId = XmlConvert.ToGuid(Element.GetAttribute(CONNECTIONID_ATTRIBUTE_NAME));
            this.MapFamilyId = XmlConvert.ToGuid(Element.GetAttribute(MAPFAMILYID_ATTRIBUTE_NAME));
            this.LocalMapFamilyId = XmlConvert.ToGuid(Element.GetAttribute(LOCALFAMILYID_ATTRIBUTE_NAME));
            this.OriginalConnectionId = XmlConvert.ToGuid(Element.GetAttribute(ORIGINALCONNECTIONID_ATTRIBUTE_NAME));
            this.FriendlyName = Element.GetAttribute(FRIENDLYNAME_ATTRIBUTE_NAME);
            this.SequenceKey = Element.GetAttribute(SEQUENCEKEY_ATTRIBUTE_NAME);
            // Replaces the text EntityId stored above; from now on EntityId parses this raw
            // string.
            this.SystemNeutralSequenceKey = Element.GetAttribute(SYSTEMNEUTRALSEQUENCEKEY_ATTRIBUTE_NAME);
            this.NextSequenceNumber = XmlConvert.ToInt64(Element.GetAttribute(NEXTSEQUENCENUMBER_ATTRIBUTE_NAME));
            this.HighestKnownSequenceNumber = XmlConvert.ToInt64(Element.GetAttribute(HIGHESTKNOWNSEQUENCENUMBER_ATTRIBUTE_NAME));
            this.LastProcessedPackageId = XmlConvert.ToGuid(Element.GetAttribute(LASTPROCESSEDPACKAGEID_ATTRIBUTE_NAME));
            this.LastProcessedDate = XmlConvert.ToDateTime(Element.GetAttribute(LASTPROCESSEDDATE_ATTRIBUTE_NAME));
        }

        #endregion xml

    }
}
