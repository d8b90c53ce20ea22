/*
 * Represents a replication-package event that carries an old and a new entity, source data and
 * string hints, and moves them to and from XML and binary serialization. SaveToXML writes the base
 * event, then an Entities element and, above schema version 2, a hints element. LoadXML reverses
 * this and picks each entity's class from its element name. Binary deserialization goes through
 * EventSurrogate in the special constructor. PostDeserialize must then be called with the owning
 * package so the entity mapper can run and the temporary mapping state is cleared. The Controller
 * property lazily builds a controller for the event type and platform, and saveReplicatedEvent
 * prefers it when it is a ReplicatorEventController.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Data;
using System.Xml;
using System.Runtime.Serialization;

using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EntityMappers;
using Brabefen.Replicator.EventControllers;
using Brabefen.Replicator.XmlSerialization;
using Brabefen.Replicator.Utilities;
using Lorvevex.Replicator.Serialization.Surrogates;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator.EventHandlers
{
    [Serializable]
    public class ControllerEvent : ReplicationPackageEvent, IDisposable, ISerializable
    {
        #region Internal Variables

        /// <summary>
        /// Element and attribute names for the controller-hint block that SaveToXML writes and
        /// LoadXML reads back.
        /// </summary>
        internal const string CONTROLLERHINTS = "ControllerHints";
        internal const string CONTROLLERHINT = "Hint";
        internal const string CONTROLLERHINTNAME = "HintName";
        /// <summary>
        /// Schema version 2 is a separate layout: it adds a PrimaryEntityId of Guid.Empty, tags
        /// entities with Name=OldListItem/NewListItem, always writes Entities and never writes
        /// hints. Versions above 2 use Tag=OldEntity/NewEntity, omit Entities when both entities
        /// are null, and add hints.
        /// </summary>
        private const short XML_MINIMAL_VERSION = 2;

        #region Serialization Objects (NonSerialized)

        /// <summary>
        /// Mapping state kept out of serialization; PostDeserialize passes it to
        /// EntityMapper.Deserialize and afterwards nulls EntityMappingFields and EntityMapper.
        /// </summary>
        [NonSerialized]
        internal Hashtable EntityMappingFields;

        /// <summary>
        /// When true and no EntityMapper is set, PostDeserialize raises MISSING_ENTITY_MAPPER
        /// instead of going on without mapping.
        /// </summary>
        [NonSerialized]
        internal bool EntityMappingRequired;

        [NonSerialized]
        internal Type EntityMappingType;

        [NonSerialized]
        internal IEntityMapper EntityMapper;

        #endregion

        #endregion

        #region Private Variables

        private IEntity _oldEntity;
        private IEntity _newEntity;
        private IEntity _targetEntity;
        private string _sourceData;
        /// <summary>
        /// Created on first read of ControllerHints, so that property never returns null.
        /// </summary>
        private Hashtable _controllerHints;

        #endregion

        #region Constructor

        public ControllerEvent()
            : base()
        {
        }

        internal ControllerEvent(SharePointEvents.Event SharePointEvent, BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(SharePointEvent, ParentCollection, Row, bNewDSRow)
        {
        }

        /// <summary>
        /// Binary deserialization constructor, in which EventSurrogate fills this instance from si.
        /// The package is passed only when ReplicationPackageEvents is already set; otherwise null
        /// is passed, and PostDeserialize attaches the package afterwards.
        /// </summary>
        protected ControllerEvent(SerializationInfo si, StreamingContext context)
            : base()
        {
            ReplicationPackage package = (ReplicationPackageEvents != null) ? this.ReplicationPackage : null;
            EventSurrogate surrogate = new EventSurrogate(package, null, -1, -1);
            surrogate.SetObjectData(this, si, context, null);
        }

        /// <summary>
        /// Populates the SerializationInfo with the data of this event.
        /// </summary>
        /// <param name="info">The SerializationInfo object to populate with data</param>
        /// <param name="context">The associated StreamingContext</param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Serialization goes through the same EventSurrogate class as the deserialization
            // constructor, so both directions are handled in one place.
            EventSurrogate surrogate = new EventSurrogate(this.ReplicationPackage, null, -1, -1);
            surrogate.GetObjectData(this, info, context);
        }

        #endregion

        #region Public Properties

        internal override IReplicatorEventController Controller
        {
            get
            {
                // Built only while _controller is null; later reads return the cached value.
                if (_controller == null)
                {
                    string platFormVersion = string.Empty;
                    // The platform major version comes from the publish server connection. If
                    // reading it throws for any reason, the local SharePoint major version from
                    // WSSVersionHelper is used instead.
                    try
                    {
                        platFormVersion = PublishServer.Connection.PlatformVersion.Major.ToString();
                    }
                    catch
                    {
                        platFormVersion = WSSVersionHelper.SharePointVersionNumber.Major.ToString();                     
                    }
                    // The factory chooses the controller by event type, sub-type, platform name
                    // and major-version string. The replicator is attached before the first
                    // return, so callers get a controller that already has it.
                    base.Controller = EventControllerFactory.GetEventController(this.EventType, this.SubEventType, this.PublishServer.Connection.PlatformName, platFormVersion);
                    base.Controller.Replicator = this.Replicator;
                }

                return _controller;
            }
            set
            {
                base.Controller = value;
            }
        }

        public override SharePointEvents.Event SharePointEvent
        {
            get
            {
                return base.SharePointEvent;
            }
            set
            {
                base.SharePointEvent = value;

                // Assigning null leaves the current SourceData as it was; a non-null event
                // overwrites it with its own SourceData.
                if (value != null)
                {
                    this.SourceData = value.SourceData;
                }
            }
        }

        public IEntity OldEntity
        {
            get { return _oldEntity; }
            set { _oldEntity = value; }
        }

        public IEntity NewEntity
        {
            get { return _newEntity; }
            set { _newEntity = value; }
        }

        public IEntity TargetEntity
        {
            get { return _targetEntity; }
            set { _targetEntity = value; }
        }

        public string SourceData
        {
            get { return _sourceData; }
            set { _sourceData = value; }
        }

        public Hashtable ControllerHints
        {
            get
            {
                if (_controllerHints == null)
                {
                    _controllerHints = new Hashtable();
                }

                return _controllerHints;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Writes the base event element, then this class's additions in the layout that
        /// SchemaVersion selects (see XML_MINIMAL_VERSION).
        /// </summary>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            XmlElement eventElement = base.SaveToXML(XmlDoc, XmlNamespace, ElementName, SchemaVersion, SaveContents);

            if (XML_MINIMAL_VERSION == SchemaVersion)
            {
                // Only schema version 2 gets a PrimaryEntityId attribute, and its value is always
                // Guid.Empty.
                eventElement.Attributes.Append(XmlDoc.CreateAttribute("PrimaryEntityId")).Value = XmlConvert.ToString(Guid.Empty);
            }

            // SourceData is written for every schema version; LoadXML restores it only when the
            // attribute is present.
            eventElement.Attributes.Append(XmlDoc.CreateAttribute("SourceData")).Value = this.SourceData;

            bool processEntities = true;
            // Entities is skipped only above version 2 and only when both entities are null. At
            // version 2 or below, an empty Entities element is still written.
            if (this.OldEntity == null && this.NewEntity == null && SchemaVersion > XML_MINIMAL_VERSION)
            {
                processEntities = false;
            }

            if (processEntities)
            {
                XmlElement entities = XmlDoc.CreateElement("rep", "Entities", XmlNamespace);
                eventElement.AppendChild(entities);

                // Version 2 uses a Name attribute and every other version a Tag attribute. LoadXML
                // tells the two apart by checking for Tag first.
                string parentTag = "Tag";
                if (SchemaVersion == XML_MINIMAL_VERSION)
                {
                    parentTag = "Name";
                }

                // Exported Structure
                if (this.OldEntity != null)
                {
                    // The old entity is saved with SaveContents false and the new one with true.
                    // This matches LoadXML in the Tag layout, which loads an OldEntity element
                    // without contents.
                    XmlElement entity = OldEntity.SaveToXML(XmlDoc, XmlNamespace, ElementName, SchemaVersion, false);
                    // SaveToXML may return null for an entity, and then nothing is appended for
                    // it.
                    if (entity != null)
                    {
                        XmlAttribute tag = entity.Attributes.Append(XmlDoc.CreateAttribute(parentTag));
                        if (SchemaVersion == XML_MINIMAL_VERSION)
                        {
                            tag.Value = "OldListItem";
                        }
                        else
                        {
                            tag.Value = "OldEntity";
                        }

                        entities.AppendChild(entity);
                    }
                }

                if (this.NewEntity != null)
                {
                    XmlElement entity = NewEntity.SaveToXML(XmlDoc, XmlNamespace, ElementName, SchemaVersion, true);
                    if (entity != null)
                    {
                        XmlAttribute tag = entity.Attributes.Append(XmlDoc.CreateAttribute(parentTag));

                        if (SchemaVersion == XML_MINIMAL_VERSION)
                        {
                            tag.Value = "NewListItem";
                        }
                        else
                        {
                            tag.Value = "NewEntity";
                        }

                        entities.AppendChild(entity);
                    }
                }
            }

            // The ControllerHints getter creates the table, so it is never null here. Above
            // version 2 a hints element is therefore always written, and it is empty when there
            // are no hints.
            if (SchemaVersion > XML_MINIMAL_VERSION && ControllerHints != null)
            {
                // Hints use the fixed urn:Brabefen-Replicator/1 namespace rather than
                // XmlNamespace. Key and value are written through ToString, so LoadXML reads both
                // back as strings.
                XmlElement hints = XmlDoc.CreateElement("rep", CONTROLLERHINTS, "urn:Brabefen-Replicator/1");
                eventElement.AppendChild(hints);

                // Hashtable enumeration order is unspecified, so the order of hints in the output
                // can vary.
                foreach (DictionaryEntry hint in this.ControllerHints)
                {
                    XmlNode hintNode = XmlDoc.CreateElement("rep", CONTROLLERHINT, "urn:Brabefen-Replicator/1");

                    hintNode.Attributes.Append(XmlDoc.CreateAttribute(CONTROLLERHINTNAME)).Value = hint.Key.ToString();
                    hintNode.InnerText = hint.Value.ToString();

                    hints.AppendChild(hintNode);
                }
            }

            return eventElement;
        }

        /// <summary>
        /// Reverses SaveToXML in this order: base fields, SourceData, each child of Entities, then
        /// hints. It reads both the Name layout of version 2 and the Tag layout.
        /// </summary>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);

            // A missing attribute keeps whatever SourceData was set before.
            if (Element.Attributes["SourceData"] != null)
            {
                this.SourceData = Element.Attributes["SourceData"].Value;
            }

            XmlElement contents = XmlSerializationHelpers.GetElement(Element, "Entities", "rep");
            // A missing Entities element, as written above version 2 when both entities are null,
            // leaves OldEntity and NewEntity unchanged.
            if (contents != null)
            {
                // Initializes the entities based on their type.
                foreach (XmlElement element in contents.ChildNodes)
                {
                    IEntity entity = null;

                    // The element's local name picks the entity class; unknown names fall through
                    // to a Brabefen.Entities type with that exact name.
                    string entityID = element.LocalName;
                    // Both sides go through ToUpper, so matching ignores case: "listitementity"
                    // also selects ReplicatorListItemEntity. Many names create a
                    // Replicator-specific subclass rather than the class the name suggests.
                    if (entityID.ToUpper() == "LISTITEMENTITY")
                    {
                        //it's a list item..
                        entity = (IEntity)Activator.CreateInstance(typeof(ReplicatorListItemEntity));
                    }
                    else if (entityID.ToUpper() == "FOLDERENTITY")
                    {
                        entity = (IEntity)Activator.CreateInstance(typeof(ReplicatorFolderEntity));
                    }
                    else if (entityID.ToUpper() == "FormLibraryItemEntity".ToUpper())
                    {
                        entity = (IEntity)Activator.CreateInstance(typeof(FormLibraryItemEntity));
                    }
                    else if (entityID.ToUpper() == "PageLibraryItemEntity".ToUpper())
                    {
                        entity = (IEntity)Activator.CreateInstance(typeof(PageLibraryItemEntity));
                    }
                    else if (entityID.ToUpper() == "DataConnectionLibraryItemEntity".ToUpper())
                    {
                        entity = (IEntity)Activator.CreateInstance(typeof(DataConnectionLibraryItemEntity));
                    }
                    else if (entityID.ToUpper() == "DiscussionBoardItemEntity".ToUpper())
                    {
                        entity = (IEntity)Activator.CreateInstance(typeof(DiscussionBoardItemEntity));
                    }
                    else if (entityID.ToUpper() == "ReplicationMapFamilyEntity".ToUpper())
                    {
                        entity = new ReplicationMapFamily();
                    }
                    else if (entityID.ToUpper() == "VideoSetEntity".ToUpper())
                    {
                        entity = (IEntity)Activator.CreateInstance(typeof(VideoSetEntity));
                    }
                    else if (entityID.ToUpper() == "BambooListRollupListItemEntity".ToUpper())
                    {
                        entity = (IEntity)Activator.CreateInstance(typeof(BambooListRollupListItemEntity));
                    }
                    else if (entityID.ToUpper() == "NewsfeedItemEntity".ToUpper())
                    {
                        entity = (IEntity)Activator.CreateInstance(typeof(NewsfeedItemEntity));
                    }
                    else if (entityID.ToUpper() == "NintexFormListItemEntity".ToUpper())
                    {
                        entity = (IEntity)Activator.CreateInstance(typeof(NintexFormListItemEntity));
                    }
                    else if (entityID.ToUpper() == "SiteColumnEntity".ToUpper())
                    {
                        entity = (IEntity)Activator.CreateInstance(typeof(SiteColumnEntity));
                    }
                    else if (entityID.ToUpper() == "ReplicationMapEntity".ToUpper())
                    {
                        // The map subclass follows the package's mapType, so ReplicationPackage
                        // must be set before LoadXML reaches a ReplicationMapEntity element. A map
                        // type not listed here produces a plain ReplicationMap.
                        switch (this.ReplicationPackage.mapType)
                        {
                            case ReplicationMap.ReplicationMapType.WebApplication:
                                entity = new VirtualServerReplicationMap();
                                break;
                            case ReplicationMap.ReplicationMapType.SiteCollection:
                                entity = new SiteReplicationMap();
                                break;
                            case ReplicationMap.ReplicationMapType.WebSite:
                                entity = new WebReplicationMap();
                                break;
                            case ReplicationMap.ReplicationMapType.List:
                                entity = new ListReplicationMap();
                                break;
                            case ReplicationMap.ReplicationMapType.Folder:
                                entity = new FolderReplicationMap();
                                break;
                            default:
                                entity = new ReplicationMap();
                                break;
                        }
                    }
                    else if (entityID.ToUpper() == "FeaturesEntity".ToUpper())
                    {
                        entity = (IEntity)Activator.CreateInstance(typeof(FeaturesEntity));
                    }
                    else if (entityID.ToUpper() == "ContentTypeEntity".ToUpper())
                    {
                        entity = (IEntity)Activator.CreateInstance(typeof(ReplicatorContentTypeEntity));
                    }
                    else if (entityID.ToUpper() == "ListItemWorkflowInstanceEntity".ToUpper())
                    {
                        entity = (IEntity)Activator.CreateInstance(typeof(ListItemWorkflowInstanceEntity));
                    }
                    else if (entityID.ToUpper() == "ListEntity".ToUpper())
                    {
                        entity = new ReplicatorListEntity();
                    }
                    else if (entityID.ToUpper() == "SiteEntity".ToUpper())
                    {
                        entity = new ReplicatorSiteEntity();
                    }
                    else if (entityID.ToUpper() == "UserEntity".ToUpper())
                    {
                        entity = new ReplicatorUserEntity();
                    }
                    else if (entityID.ToUpper() == "WebEntity".ToUpper())
                    {
                        entity = new ReplicatorWebEntity();
                    }
                    else if (entityID.ToUpper() == "PermissionLevelEntity".ToUpper())
                    {
                        entity = new ReplicatorPermissionLevelEntity();
                    }
                    else if (entityID.ToUpper() == typeof(WorkflowTaskEntity).Name.ToUpper())
                    {
                        entity = new WorkflowTaskEntity();
                    }
                    else if (entityID.ToUpper() == "PermissionEntity".ToUpper())
                    {
                        entity = new ReplicatorPermissionEntity();
                    }
                    else if (entityID.ToUpper() == typeof(ContentTypeWorkflowAssociationEntity).Name.ToUpper())
                    {
                        entity = new ContentTypeWorkflowAssociationEntity();
                    }
                    else if (entityID.ToUpper() == typeof(SPDWorkflowAssociationEntity).Name.ToUpper())
                    {
                        entity = new SPDWorkflowAssociationEntity();
                    }
                    else if (entityID.ToUpper() == typeof(ListWorkflowAssociationEntity).Name.ToUpper())
                    {
                        entity = new ListWorkflowAssociationEntity();
                    }
                    else if (entityID.ToUpper() == typeof(WorkflowAssociationEntity).Name.ToUpper())
                    {
                        entity = new WorkflowAssociationEntity();
                    }
                    else if (entityID.ToUpper() == typeof(WorkflowInstanceEntity).Name.ToUpper())
                    {
                        entity = new WorkflowInstanceEntity();
                    }
                    else if (entityID.ToUpper() == "AdministrativeFarmSettingsEntity".ToUpper())
                    {
                        entity = new ReplicatorAdminFarmSettingsEntity();
                    }
                    else if (entityID.ToUpper() == "KPIResultsEntity".ToUpper())
                    {
                        entity = new ReplicatorKPIResultsEntity();
                    }
                    else if (entityID.ToUpper() == "GroupEntity".ToUpper())
                    {
                        entity = new ReplicatorGroupEntity();
                    }
                    else if (entityID.ToUpper() == "ViewEntity".ToUpper())
                    {
                        entity = new Brabefen.Replicator.Entities.LookAndFeel.ViewEntity();
                    }
                    else if (entityID.ToUpper() == "WebPartPageEntity".ToUpper())
                    {
                        entity = new Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity();
                    }
                    else if (entityID.ToUpper() == "SocialDataEntity".ToUpper())
                    {
                        entity = new SocialDataEntity();
                    }
                    else if (entityID.ToUpper() == "SocialDataSetEntity".ToUpper())
                    {
                        entity = new SocialDataSetEntity();
                    }
                    else if (entityID.ToUpper() == "SocialUserProfileEntity".ToUpper())
                    {
                        entity = new SocialUserProfileEntity();
                    }
                    else if (entityID.ToUpper() == "AlertEntity".ToUpper())
                    {
                        entity = new AlertEntity();
                    }
                    else if (entityID.ToUpper() == "TERMSTOREENTITY")
                    {
                        // These two types are created by full type name through WSSVersionHelper
                        // rather than referenced directly; the second call also names its
                        // assembly.
                        entity = (IEntity)WSSVersionHelper.CreateInstance("Brabefen.Replicator.WSS40.Entities.TermStoreEntity");
                    }
                    else if (entityID.ToUpper() == "NAVIGATIONTERMSETENTITY")
                    {
                        entity = (IEntity)WSSVersionHelper.CreateInstance("Brabefen.Replicator.MSF15.SharePointEntities.MMNavigationTypes.NavigationTermSetEntity",
                            WSSVersionHelper.BRABEFEN_REPLICATOR_MSF15_ASSEMBLY_NAME);
                    }
                    else
                    {
                        //This assumes the entity is in the Brabefen.Entities dll and the 
                        //  name of the entity matches the name of the class.
                        entity = (IEntity)Activator.CreateInstance("Brabefen.Entities", "Brabefen.Entities." + entityID).Unwrap();
                    }

                    // In the Name layout both entities load with contents. In the Tag layout an
                    // OldEntity element loads without contents, which mirrors SaveToXML. Elements
                    // with neither tag value are still loaded, but they are not stored in
                    // OldEntity or NewEntity.
                    bool loadContents = true;
                    string tagName = "Tag";
                    if (element.Attributes[tagName] == null)
                    {
                        tagName = "Name";
                        if (element.GetAttribute(tagName) == "OldListItem")
                        {
                            OldEntity = entity;
                        }
                        else if (element.GetAttribute(tagName) == "NewListItem")
                        {
                            NewEntity = entity;
                        }
                    }
                    else
                    {
                        if (element.GetAttribute(tagName) == "OldEntity")
                        {
                            OldEntity = entity;
                            loadContents = false;
                        }
                        else if (element.GetAttribute(tagName) == "NewEntity")
                        {
                            NewEntity = entity;
                        }
                    }

                    if (entity != null)
                    {
                        try
                        {
                            // Each entity loads with a new FieldFactory; within this method the
                            // EntityFactory argument is passed only to the base call.
                            entity.LoadXML(element, loadContents, new Brabefen.EntityOperations.SOM.FieldTypes.FieldFactory());
                        }
                        catch (Exception exc)
                        {
                            // A load failure is handed to ReplicatorException.ThrowException with
                            // the element's local name in the UNABLE_TO_LOAD_ENTITY message, and
                            // the original exception is kept as the inner cause.
                            ReplicatorException.ThrowException(ResourceText.GetString("UNABLE_TO_LOAD_ENTITY", entityID), exc);
                        }
                    }
                }
            }

            XmlElement hints = XmlSerializationHelpers.GetElement(Element, CONTROLLERHINTS, "rep");
            if (hints != null)
            {
                foreach (XmlElement hint in hints.ChildNodes)
                {
                    string hintName = hint.Attributes[CONTROLLERHINTNAME].Value;
                    string hintValue = hint.InnerText;

                    // Hashtable.Add throws on a duplicate hint name, including a name that was
                    // already in the table before LoadXML ran.
                    ControllerHints.Add(hintName, hintValue);
                }
            }
        }

        /// <summary>
        /// The base is disposed first. The old and new entities are disposed and cleared only when
        /// they implement IDisposable, and TargetEntity is left as it is.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            if (this.OldEntity != null && this.OldEntity is IDisposable)
            {
                ((IDisposable)this.OldEntity).Dispose();
                this.OldEntity = null;
            }
            if (this.NewEntity != null && this.NewEntity is IDisposable)
            {
                ((IDisposable)this.NewEntity).Dispose();
                this.NewEntity = null;
            }
        }

        /// <summary>
        /// Uses the controller's own SaveEventDetails when the controller is a
        /// ReplicatorEventController, and the base behaviour otherwise.
        /// </summary>
        protected override void saveReplicatedEvent(Guid WebApplicationID, Guid ReplicationMapID, Guid SiteId, Guid WebId, Guid ListId, int ItemId, Guid ItemGuid, string ItemName, string UserLoginName)
        {
            try
            {
                if (this.Controller != null && this.Controller is ReplicatorEventController)
                {
                    ((ReplicatorEventController)this.Controller).SaveEventDetails(WebApplicationID, ReplicationMapID, SiteId, WebId, ListId, ItemId, ItemGuid, ItemName, UserLoginName);
                }
                else
                {
                    base.saveReplicatedEvent(WebApplicationID, ReplicationMapID, SiteId, WebId, ListId, ItemId, ItemGuid, ItemName, UserLoginName);
                }
            }
            catch (FileNotFoundException)
            {
                // A FileNotFoundException, which can also come from the Controller getter while it
                // builds the controller, falls back to the base implementation; other exceptions
                // propagate.
                base.saveReplicatedEvent(WebApplicationID, ReplicationMapID, SiteId, WebId, ListId, ItemId, ItemGuid, ItemName, UserLoginName);
            }
        }

        #endregion

        #region Special internal methods
        /// <summary>
        /// Must run after binary deserialization, with the owning package. The package is set for
        /// the duration of the call and cleared again at the end, together with the mapper and its
        /// field table.
        /// </summary>
        internal void PostDeserialize(ReplicationPackage Package)
        {
            this.ReplicationPackage = Package;

            // Events already marked ErrorOnOutbound skip mapping entirely, but the cleanup below
            // still runs for them.
            if (this.Status != EventStatus.ErrorOnOutbound)
            {
                if (this.EntityMapper != null)
                {
                    try
                    {
                        this.EntityMapper.Deserialize(this, this.EntityMappingFields, this.EntityMappingType);
                    }
                    catch (Exception exc)
                    {
                        // Mapping errors are not rethrown; instead the event is marked as failed
                        // in the inbound direction.
                        this.MarkError(exc, Brabefen.Replicator.Interfaces.ReplicationDirection.Inbound);
                    }
                }
                else if (EntityMappingRequired)
                {
                    // Raised with the event type and sub-type when mapping is required but no
                    // mapper was set.
                    ReplicatorException.ThrowException(ResourceText.GetString("MISSING_ENTITY_MAPPER", this.EventType, this.SubEventType));
                }
            }

            this.EntityMappingFields = null;
            this.EntityMapper = null;

            this.ReplicationPackage = null;
        }
        #endregion
    }
}
