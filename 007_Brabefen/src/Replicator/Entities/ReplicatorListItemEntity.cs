using System;
using System.Collections.Generic;
using Brabefen.Entities;
using System.Xml;

namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// A serializable item entity pulled or pushed by the Replicator.
    /// It is essentially a Datatransfer object (DTO), containing data of its corresponding object on 
    /// the source or destination platform.
    /// </summary>
    [Serializable()]
    public class ReplicatorListItemEntity : EntityBase, IListItemEntity, IEntity, IDisposable, IPlatformEntity  
    {
        #region "Constants"

        /// <summary>
        /// The fieldname used to map a relationship between a parent item and a child item.  
        /// This field replaces "ParentItemID" that is native to Microsoft SharePoint.
        /// </summary>
        /// <remarks>
        /// ParentItemID is used in collaboration extensions as the unique key for item linkages. 
        /// In view of file item costs (including versions), it makes more sense to save the ID of the 
        /// predecessor on the file item than to save a linkage as a HTML element or property.
        /// </remarks>
        public const string LISTITEMIDFIELDNAME = "ParentListItemID";

        /// <summary>
        /// The fieldname used to map a meeting item to the linked discussion (if it exists)
        /// </summary>
        public const string REPLICATIONOBJECTIDFIELDNAME = "ParentReplicationObjectID";

        /// <summary>
        /// Doc Library Item (File) subevent ID
        /// </summary>
        public const int DocLibItemSubEventId = 1;
        
        /// <summary>
        /// Event identifier for a folder add operation
        /// </summary>
        public const int FolderAddEventId = 5;

        /// <summary>
        /// Event identifier for a folder update operation
        /// </summary>
        public const int FolderUpdateEventId = 6;

        /// <summary>
        /// Issues list item subevent ID
        /// </summary>
        public const int IssueListItemSubEventId = 18;

        #endregion
        /// <summary>
        /// The Global Identifier, a Guid assigned to this specific Replicator Item Entity. 
        /// This value informs what the item represents and so it can be recreated to it's corresponding platform object 
        /// in a separate AppDomain.  
        /// </summary>
        public Guid ReplicatorId { get; set; }

        /// <summary>
        /// Does this entity contain only the minimal data necessary for identifying it?
        /// </summary>
        /// <remarks>
        /// This is used for creating lightweight versions of Replicator Item Entities that can be stored externally like in the Gold File
        /// </remarks>
        public bool OnlyContainsKeys { get; set; }

        /// <summary>
        /// Source data of this entity
        /// </summary>
        /// <remarks>
        /// This is used by incremental ETL, when the source data is XML.
        /// </remarks>
        public string SourceData { get; set; }  

        /// <summary>
        /// The platform unique identifier of item's parent (folder, calendar, etc).  
        /// Part of a containment relationship.
        /// </summary>
        public int ParentListItemId { get; set; }

        /// <summary>
        /// The list id of the parent list of the discussion.  
        /// Only relative to a linkage to a Discussion.
        /// </summary>
        public Guid ParentListId { get; set; }

        /// <summary>
        /// The order of content types, if this is a folder
        /// </summary>
        public string[] ContentTypeOrder { get; set; }
        
        /// <summary>
        /// Is the last version listed a major version?  Used for importing file items.
        /// </summary>
        public bool LastVersionMajor { get; set; }

        /// <summary>
        /// Date modified on a previous version of a file item.
        /// </summary>
        public DateTime LastVersionModifiedDate { get; set; }

        /// <summary>
        /// Used in Incremental ETL, tells if the last version is the same as the previous version.
        /// </summary>
        public bool FileIdenticalToPreviousVersion { get; set; }

        /// <summary>
        /// Used by the Incremental Replicator, this will flag an item to have it's RecycleBin=true property set. 
        /// This will remove the item from its parent list in such a way that the item is put in the RecycleBin on the destination.
        /// </summary>
        public bool ForceDeletePermanent { get; set; }

        /// <summary>
        /// Indicates the version of the Platform when content was extracted
        /// </summary>
        public string OriginPlatformVersion { get; set; }

        public bool CreatePingBack { get; set; }

        /// <summary>
        /// If set to true, indicates that the file contents for this item cannot be updated (can only create new items)
        /// </summary>
        /// <remarks>
        /// Added for 2010 since publishing pages librariers makes the file url/contents read-only; so the Replicator should be able to create
        /// new items, but not update the contents.
        /// </remarks>
        public bool NotOkToUpdateFile { get; set; }

        /// <summary>
        /// The parent list of this item.  
        /// </summary>
        public virtual ReplicatorListEntity ParentList 
        {
            get
            {
                return (ReplicatorListEntity)base.ParentEntity;
            }
        }
 
        /// <summary>
        /// Unique global identifier (Guid) for locking. For example,
        /// when creating a test batch item, this is generated so the batch
        /// is limited to one item only.
        /// </summary>
        public Guid LockGuid
        {
            // Every read returns a fresh Guid, so two reads never compare equal; keep the value in
            // a local if it has to be reused.
            get { return Guid.NewGuid(); }
        }

        [NonSerialized()]
        private string _lockString = string.Empty;
        /// <summary>
        /// Unique string for locking checks.
        /// Example of this is creating a multi object entity with this item (and all
        /// its corresponding attachments).  
        /// </summary>
        public string LockString
        {
            // The result is cached only once it is non-empty. An Item with no attachments yields
            // an empty string, so that work runs again on every read. A cached value does not
            // follow later changes to Type, FolderPath, EntityName, Title or Attachments.
            get
            {
                //This is cached now, since this will need to be evaluated many times
                if (string.IsNullOrEmpty(_lockString))
                {
                    switch (this.Type)
                    {
                        case ListItemEntityType.ListItem:
                            //For items, we need to consider if it has attachments
                            //If it does, we only need to consider the uniqueness of the attachment
                            if (this.Attachments != null && this.Attachments.Length > 0 && this.Attachments[0] != null)
                            {
                                _lockString = this.Attachments[0].EntityName;
                            }
                            break;
                        case ListItemEntityType.Folder:
                            // FolderPath must be non-null here, because TrimEnd is called on it
                            // directly. Example: FolderPath "/Shared/Docs/" with EntityName "Q1"
                            // gives "/Shared/Docs/Q1", then "Shared/Docs/Q1" after TrimStart.
                            _lockString = this.FolderPath.TrimEnd('/') + "/" + this.EntityName;
                            // The leading slash is removed so that a folder at the root, with an
                            // empty FolderPath, gives "Q1" rather than "/Q1".
                            _lockString = _lockString.TrimStart('/');
                            break;
                        case ListItemEntityType.Discussion:
                            //We should use the title as the unique identifier of the lock
                            //for comparison
                            if (this.Title == null)
                            {
                                Title = string.Empty;
                            }
                            _lockString = this.Title;
                            break;
                    }
                }
                return _lockString;
            }
        }

        /// <summary>
        /// The fullname (path, then filename) for the file represented by this item
        /// </summary>
        [NonSerialized()]
        private string _fullName;
        public string FullName
        {
            get
            {
                //Calculated on the fly, since that is quick
                if (string.IsNullOrEmpty(_fullName))
                {
                    _fullName = this.FolderPath + "/" + this.EntityName;
                    _fullName = _fullName.TrimStart('/');
                }
                return _fullName;
            }
        }

        /// <summary>
        /// The unique numeric identifier for an item.  
        /// This illustrates where the item originated on it's native platform.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// The unique identifier for the parent list for the item. 
        /// This illustrates where the item radiated from on it's native platform.
        /// </summary>
        public Guid ListId { get; set; }

        /// <summary>
        /// Are attachments supported for this item's parent list?
        /// </summary>
        public bool ListSupportsAttachments { get; set; }

        /// <summary>
        /// A serializable user from the source platform. 
        /// </summary>
        [NonSerialized()]
        private IUserEntity _author;
        public IUserEntity AuthorUserEntity
        {
            get { return _author; }
            set { _author = value; }
        }

        /// <summary>
        /// A serializable user from the source platform.
        /// </summary>
        [NonSerialized()]
        private IUserEntity _editor;
        public IUserEntity EditorUserEntity
        {
            get { return _editor; }
            set { _editor = value; }
        }

        /// <summary>
        /// If the item is current version or not on source platform.
        /// </summary>
        private bool _isCurrent = true;
        public bool IsCurrent
        {
            get { return _isCurrent; }
            set { _isCurrent = value; }
        }

        /// <summary>
        /// The ContentTypeName of this item, i.e. "Document"
        /// </summary>
        public string ContentTypeName { get; set; }

        /// <summary>
        /// A boolean indicating if a version of an item is a major version on SharePoint
        /// </summary>
        public bool IsMajorVersion { get; set; }

        /// <summary>
        /// A recurring meeting instance.  This only is applible for recurring meeting series that have changed an instance on a meeting reader.
        /// </summary>
        public IListItemEntity MeetingInstance { get; set; }

        /// <summary>
        /// This is the MeetingInstanceId that is persisted in the Attachment
        /// </summary>
        public string MeetingInstanceId { get; set; }

        /// <summary>
        /// The moderation comment of this item
        /// </summary>
        private string _moderationComment = string.Empty;
        public string ModerationComment 
        {
            get
            {
                return this._moderationComment;
            }
            set
            {
                _moderationComment = value;
            }        
        }

        /// <summary>
        /// Backing field for the check-in comment of this item
        /// </summary>
        private string _checkInComment = string.Empty;

        /// <summary>
        /// The check-in comment for this item, if it has one
        /// </summary>
        public string CheckInComment
        {
            get
            {
                return _checkInComment;
            }
            set
            {
                _checkInComment = value;
            }
        }

        /// <summary>
        /// Workflow Start dates 
        /// </summary>
        public DateTime WorkflowCreatedDate { get; set; }

        /// <summary>
        /// Workflow Initiator user entity.  
        /// </summary>
        public IUserEntity WorkflowInitiator { get; set; }

        /// <summary>
        /// The integer lookup code for the moderation status of an item.  
        /// When default is given at -32768, this field has no value.
        /// </summary>
        private short _moderationStatus = -32768;
        public short ModerationStatus
        {
            get
            {
                return this._moderationStatus;
            }
            set
            {
                _moderationStatus = value;
            }        
        }

        public override LogicalContainerType LogicalContainerType
        {
        // Only Item and Discussion count as item containers. Every other Type, Folder included, is
        // a folder container. This choice also picks the default XML element name in SaveToXML.
        get
        {
            if (Type == ListItemEntityType.ListItem || Type == ListItemEntityType.Discussion)
            {
                return LogicalContainerType.Leaf;
            }
            else
            {
                return LogicalContainerType.Folder;
            }
        }
        }

        /// <summary>
        /// The TITLE field, if this item has a title on the source platform.  
        /// </summary>
        private const string TITLE = "Title";
        public string Title { get; set; }

        /// <summary>
        /// A serializable user from the source platform.  This will be tied to the item's author.
        /// </summary>
        public IUserEntity AuthorEntity { get; set; }

        /// <summary>
        /// A serializable user from the source platform.  This will be tied to the item's editor.
        /// </summary>
        public IUserEntity EditorEntity { get; set; }

        /// <summary>
        /// The parent list's name of this item, used to establish a containment relationship in the Replicator
        /// </summary>
        public string ListName { get; set; }
      
        /// <summary>
        /// Folder Path location of this item, used to establish a containment relationship in the Replicator
        /// </summary>
        public string FolderPath { get; set; }

        /// <summary>
        /// The Version identifier for this item, 
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// The version of an item which has been used as a basis to create this following version.
        /// </summary>
        public string PreviousVersion { get; set; }

        /// <summary>
        /// Indicates this item has potentially unique permission scopes.
        /// </summary>
        public bool HasUniquePermissions { get; set; }

        /// <summary>
        /// Indicates that an item is not contained in a web part or other structure necessary for the core item's rendering, such as an external image 
        /// (not an attachment) used on a discussion board.
        /// </summary>
        public bool? Customized { get; set; }

        /// <summary>
        /// Source Path (including platform relative path) across versions 
        /// </summary>
        public string SourcePath { get; set; }

        /// <summary>
        /// Source Path relative to platform (i.e. everything after http://platformname)
        /// </summary>
        public string PlatformRelativePath { get; set; }

        /// <summary>
        /// ListItemEntityType: Item or Folder or Discussion
        /// </summary>
        public ListItemEntityType Type { get; set; }

        /// <summary>
        /// Permission entities collected and created from the original item.
        /// </summary>
        public IPermissionEntity[] Permissions { get; set; }

        /// <summary>
        /// Attachment Entities 
        /// </summary>
        public IAttachmentEntity[] Attachments { get; set; }

        /// <summary>
        /// Metadata Dictionary Entities
        /// </summary>
        public IMetadataEntity[] Metadata { get; set; }

        /// <summary>
        /// An indicator if this list uses column matching or not.  If true, the item
        /// can be considered "another" version of another item if the MatchFields match/are empty
        /// </summary>
        public bool UseColumnMatching { get; set; }

        /// <summary>
        /// A collection of properties to track on the item
        /// </summary>
        public IPropertyBagEntity PropertyBag { get; set; }

        /// <summary>
        /// Returns name of CheckoutUser
        /// </summary>
        public IUserEntity CheckOutUser { get; set; }

        /// <summary>
        /// A list of fields used to match one item to another
        /// </summary>
        public IMetadataEntity[] MatchFields { get; set; }

        /// <summary>
        /// If true, will try to match another item if the Created by/Created date match
        /// </summary>
        public bool MatchCreatedTime { get; set; }

        /// <summary>
        /// Folders that may exist in this item (i.e a discussion board)
        /// </summary>
        public IListItemEntity[] Folders { get; set; }

        #region "Constructors and Methods" 

        /// <summary>
        /// Standard constructor
        /// </summary>
        public ReplicatorListItemEntity() {}
        /// <summary>
        /// Writes this item as one element. Nested entities are written only when SaveContents is
        /// true, and several attributes only when SchemaVersion is above 2. LoadXML reads the same
        /// names, so a rename has to be made in both methods.
        /// </summary>
        public override System.Xml.XmlElement SaveToXML(System.Xml.XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            //Determine the element name and URN of this element
            string strElementName = "ListItemEntity";
            // The order of precedence is: the default name, then FolderEntity for folder
            // containers, then any explicit ElementName, which always wins.
            if (this.LogicalContainerType == LogicalContainerType.Folder)
                strElementName = "FolderEntity";
            if (!string.IsNullOrEmpty(ElementName))
                strElementName = ElementName;
            // The "rep:" prefix is added only for the replicator namespace. The check runs before
            // the empty namespace is defaulted below, so a blank namespace never gets the prefix.
            if (XmlNamespace == "urn:Brabefen-Replicator/1")
            {
                strElementName = string.Format("{0}:{1}", "rep", strElementName);
            }

            // An empty namespace falls back to the entities namespace before the base class writes
            // the element.
            if (string.IsNullOrEmpty(XmlNamespace))
                XmlNamespace = "urn:Brabefen-Entities/1";

            //Save general properties of the object and attributes
            XmlElement ThisElement = base.SaveToXML(XmlDoc, XmlNamespace, strElementName, SchemaVersion, SaveContents);
            XmlAttribute xa = ThisElement.Attributes.Append(XmlDoc.CreateAttribute("Type"));
            xa.Value = this.Type.ToString();

            if (!string.IsNullOrEmpty(this.Title))
            {
                ThisElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, TITLE, "urn:Brabefen-Entities/1")).InnerText = this.Title;
            }

            // Customized is written only when it has a value and SchemaVersion is above 2. An
            // unset nullable writes nothing.
            if (Customized != null && SchemaVersion > 2)
            {
                ThisElement.Attributes.Append(XmlDoc.CreateAttribute("Customized")).Value =
                    XmlConvert.ToString((bool) Customized);
            }

            if (!string.IsNullOrEmpty(this.SourcePath))
            {
                ThisElement.Attributes.Append(XmlDoc.CreateAttribute("SourcePath")).Value = this.SourcePath;
            }

            if (!string.IsNullOrEmpty(this.PlatformRelativePath))
            {
                ThisElement.Attributes.Append(XmlDoc.CreateAttribute("PlatformRelativePath")).Value = this.PlatformRelativePath;
            }

            if (SaveContents)
            {
                //Save the Author and Editor entities, if set
                if (this.AuthorEntity != null)
                {
                    XmlElement xe_Author = this.AuthorEntity.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", "Author", SchemaVersion, false);
                    ThisElement.AppendChild(xe_Author);
                }
                if (this.EditorEntity != null)
                {
                    XmlElement xe_Editor = this.EditorEntity.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", "Editor", SchemaVersion, false);
                    ThisElement.AppendChild(xe_Editor);
                }
            }

            //Save extra properties
            XmlElement xe;
            // ParentName and FolderPath are always written, even when empty. A null or empty value
            // gives an empty element, and LoadXML reads that back through GetElementValue.
            xe = (XmlElement)ThisElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "ParentName", "urn:Brabefen-Entities/1"));
            if (!string.IsNullOrEmpty(this.ListName))
            {
                xe.InnerText = this.ListName;
            }

            xe = (XmlElement)ThisElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "FolderPath", "urn:Brabefen-Entities/1"));
            if (!string.IsNullOrEmpty(this.FolderPath))
            {
                xe.InnerText = this.FolderPath;
            }
            // Version and PreviousVersion are left out entirely when empty, unlike the two
            // elements above.
            if (!string.IsNullOrEmpty(this.Version))
            {
                xe = (XmlElement) ThisElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "Version", "urn:Brabefen-Entities/1"));
                xe.InnerText = this.Version;
            }
            if (!string.IsNullOrEmpty(this.PreviousVersion))
            {
                xe =
                    (XmlElement)
                    ThisElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "PreviousVersion", "urn:Brabefen-Entities/1"));
                xe.InnerText = this.PreviousVersion;
            }

            //Save any metadata dictionaries
            if (SaveContents)
            {
                if (this.Metadata != null)
                {
                    //This container element will have been left out of this object's
                    //definition in the main schema.  As a reult, each element is validated
                    //by its own type in the schema's definition.
                    XmlElement xeMeta = XMLHelpers.CreateElement(XmlDoc, "MetadataDictionary", "urn:Brabefen-Entities/1");
                    ThisElement.AppendChild(xeMeta);

                    foreach (IMetadataEntity im in this.Metadata)
                    {
                        xeMeta.AppendChild(im.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", string.Empty, SchemaVersion, true));
                    }
                }

                //Save any attachments
                if (this.Attachments != null)
                {
                    //This container element will have been left out of this object's
                    //definition in the main schema.  As a reult, each element is validated
                    //by its own type in the schema's definition.
                    XmlElement xeAttachments = XMLHelpers.CreateElement(XmlDoc, "AttachedFiles", "urn:Brabefen-Entities/1");
                    ThisElement.AppendChild(xeAttachments);

                    foreach (IAttachmentEntity ia in this.Attachments)
                    {
                        // Attachments are written with an empty namespace and element name, so
                        // each attachment picks its own. LoadXML looks for them by the tag "File".
                        xeAttachments.AppendChild(ia.SaveToXML(XmlDoc, string.Empty, string.Empty, SchemaVersion, true));
                    }
                }

                //Save any permission entities, if they exist and have permissions
                if (this.Permissions != null)
                {
                    XmlElement xePermissions = XMLHelpers.CreateElement(XmlDoc, "Permissions", "urn:Brabefen-Entities/1");
                    ThisElement.AppendChild(xePermissions);
                    // HasUniquePermissions is written only inside the Permissions element. With a
                    // null Permissions array the flag is not saved at all.
                    xePermissions.Attributes.Append(XmlDoc.CreateAttribute("HasUniquePermissions")).Value = XmlConvert.ToString(this.HasUniquePermissions);

                    foreach (IPermissionEntity pe in this.Permissions)
                    {
                        xePermissions.AppendChild(pe.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", "PermissionEntity", SchemaVersion, false));
                    }
                }

                // An empty or missing property collection writes no PropertyBag element. On load
                // the bag then stays as it was.
                if (this.PropertyBag != null && this.PropertyBag.ItemProperties != null && this.PropertyBag.ItemProperties.Count > 0)
                {
                    ThisElement.AppendChild(this.PropertyBag.SaveToXML(XmlDoc, string.Empty, "PropertyBag", SchemaVersion, SaveContents));
                }

                if (this.CheckOutUser != null)
                {
                    ThisElement.AppendChild(this.CheckOutUser.SaveToXML(XmlDoc, string.Empty, "CheckOutUser",
                                                                            SchemaVersion, false));
                }
            }
            // UseColumnMatching, MatchFields and MatchCreatedTime are written whether or not
            // SaveContents is set, so key-only saves can still be matched.
            ThisElement.Attributes.Append(XmlDoc.CreateAttribute("UseColumnMatching")).Value =
                XmlConvert.ToString(this.UseColumnMatching);
            if (this.MatchFields != null)
            {
                XmlElement matchFieldsElement = XMLHelpers.CreateElement(XmlDoc, "MatchFields", "urn:Brabefen-Entities/1");
                ThisElement.AppendChild(matchFieldsElement);
                foreach (IMetadataEntity meta in this.MatchFields)
                {
                    matchFieldsElement.AppendChild(meta.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", string.Empty, SchemaVersion, true));
                }
            }
            ThisElement.Attributes.Append(XmlDoc.CreateAttribute("MatchCreatedTime")).Value =
                XmlConvert.ToString(this.MatchCreatedTime);

            //Save any meeting folders
            if (SaveContents && this.Folders != null)
            {
                XmlElement xeFolders = XMLHelpers.CreateElement(XmlDoc, "Folders", "urn:Brabefen-Entities/1");
                ThisElement.AppendChild(xeFolders);

                foreach (IListItemEntity folderEntity in this.Folders)
                {
                    // Child folders are saved without their own contents, and with the entities
                    // namespace regardless of the XmlNamespace passed in.
                    xeFolders.AppendChild(folderEntity.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", "FolderEntity", SchemaVersion, false));
                }
            }
            //Last bit
            ThisElement.Attributes.Append(XmlDoc.CreateAttribute("Id")).Value = XmlConvert.ToString(this.Id);
            ThisElement.Attributes.Append(XmlDoc.CreateAttribute("ListId")).Value = XmlConvert.ToString(this.ListId);

            // int.MinValue is the "no parent" marker. The default of 0 is not the marker, so a new
            // entity writes ParentListItemId="0".
            if (this.ParentListItemId != int.MinValue)
                ThisElement.Attributes.Append(XmlDoc.CreateAttribute("ParentListItemId")).Value = XmlConvert.ToString(this.ParentListItemId);

            if (this.ParentListId != Guid.Empty)
                ThisElement.Attributes.Append(XmlDoc.CreateAttribute("ParentListId")).Value = XmlConvert.ToString(this.ParentListId);

            // Everything in this block is missing from schema 2 and older output. LoadXML checks
            // for each of these attributes before reading it.
            if (SchemaVersion > 2)
            {
                ThisElement.Attributes.Append(XmlDoc.CreateAttribute("LastVersionMajor")).Value =
                    XmlConvert.ToString(LastVersionMajor);
                ThisElement.Attributes.Append(XmlDoc.CreateAttribute("LastVersionModifiedDate")).Value =
                    XmlConvert.ToString(LastVersionModifiedDate);
                ThisElement.Attributes.Append(XmlDoc.CreateAttribute("FileIdenticalToPreviousVersion")).Value =
                    XmlConvert.ToString(FileIdenticalToPreviousVersion);
                ThisElement.Attributes.Append(XmlDoc.CreateAttribute("IsCurrent")).Value = XmlConvert.ToString(IsCurrent);
                ThisElement.Attributes.Append(XmlDoc.CreateAttribute("IsMajorVersion")).Value =
                    XmlConvert.ToString(IsMajorVersion);

                if (MeetingInstance != null)
                    ThisElement.AppendChild(MeetingInstance.SaveToXML(XmlDoc, XmlNamespace, "MeetingInstance",
                                                                      SchemaVersion, SaveContents));

                if (MeetingInstanceId != null)
                    ThisElement.Attributes.Append(XmlDoc.CreateAttribute("MeetingInstanceId")).Value =
                        MeetingInstanceId;

                if (this.CheckInComment != null)
                {
                    ThisElement.Attributes.Append(XmlDoc.CreateAttribute("CheckInComment")).Value =
                        this.CheckInComment;
                }

                // DateTime.MinValue means "not set" and writes nothing. The format keeps
                // milliseconds, for example 2000-01-02T03:04:05.678.
                if (this.WorkflowCreatedDate > DateTime.MinValue)
                {
                    ThisElement.Attributes.Append(XmlDoc.CreateAttribute("WorkflowCreatedDate")).Value =
                        XmlConvert.ToString(this.WorkflowCreatedDate, "yyyy-MM-ddTHH:mm:ss.fff");
                }

                if (this.WorkflowInitiator != null)
                {
                    ThisElement.AppendChild(this.WorkflowInitiator.SaveToXML(XmlDoc, XmlNamespace, "WorkflowInitiator",
                                                                             SchemaVersion, false));
                }

                ThisElement.Attributes.Append(XmlDoc.CreateAttribute("OnlyContainsKeys")).Value =
                    XmlConvert.ToString(this.OnlyContainsKeys);
            }
            // ReplicatorId and ForceDeletePermanent are always written, and LoadXML requires both
            // of them.
            ThisElement.Attributes.Append(XmlDoc.CreateAttribute("ReplicatorId")).Value =
                XmlConvert.ToString(this.ReplicatorId);
                ThisElement.Attributes.Append(XmlDoc.CreateAttribute("ForceDeletePermanent")).Value =
                    XmlConvert.ToString(this.ForceDeletePermanent);

            ThisElement.Attributes.Append(XmlDoc.CreateAttribute("OriginPlatformVersion")).Value =
                this.OriginPlatformVersion;

            if (SaveContents)
            {
                if (ContentTypeName != null)
                    ThisElement.Attributes.Append(XmlDoc.CreateAttribute("ContentTypeName")).Value = ContentTypeName;
                if (ContentTypeOrder != null)
                    ThisElement.Attributes.Append(XmlDoc.CreateAttribute("ContentTypeOrder")).Value = String.Join("|", ContentTypeOrder);

                // The sentinel short.MinValue is left out, so on load the field keeps its default
                // of -32768.
                if (this.ModerationStatus != -32768)
                {
                    ThisElement.Attributes.Append(XmlDoc.CreateAttribute("ModerationStatus")).Value = this.ModerationStatus.ToString();
                }

                if (!string.IsNullOrEmpty(this.ModerationComment))
                {
                    ThisElement.Attributes.Append(XmlDoc.CreateAttribute("ModerationComment")).Value = this.ModerationComment;
                }
            }
            return ThisElement;
        }

        /// <summary>
        /// Loads item from XML element
        /// </summary>
        public override void LoadXML(System.Xml.XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // The base class is loaded first, because the attachment key fallback below uses
            // base.EntityId.
            base.LoadXML(Element, LoadContents, EntityFactory);

            // Type is required. A missing attribute throws here, and so does a name that is not a
            // ListItemEntityType member.
            this.Type = (ListItemEntityType)Enum.Parse(typeof(ListItemEntityType), Element.Attributes["Type"].Value);
            this.Title = XMLHelpers.GetElementValue<string>(Element, TITLE, false);
            this.Customized = XMLHelpers.GetAttributeValue<bool>(Element, "Customized", false);
            this.SourcePath = XMLHelpers.GetAttributeValue<string>(Element, "SourcePath", false);
            this.PlatformRelativePath = XMLHelpers.GetAttributeValue<string>(Element, "PlatformRelativePath", false);
            this.ListName = XMLHelpers.GetElementValue<string>(Element, "ParentName", false);
            this.FolderPath = XMLHelpers.GetElementValue<string>(Element, "FolderPath", false);
            this.Version = XMLHelpers.GetElementValue<string>(Element, "Version", false);
            this.PreviousVersion = XMLHelpers.GetElementValue<string>(Element, "PreviousVersion", false);
            
            if (Element.Attributes["UseColumnMatching"] != null)
            {
                this.UseColumnMatching = XmlConvert.ToBoolean(Element.Attributes["UseColumnMatching"].Value);
            }
            // Element["MatchFields"] matches by qualified name, so the element must not have a
            // prefix for it to be found.
            if (Element["MatchFields"] != null)
            {
                XmlElement matchFieldsElement = Element["MatchFields"];
                List<IMetadataEntity> metaList = new List<IMetadataEntity>();
                foreach (XmlElement metaElement in matchFieldsElement)
                {
                    // Every MatchFields child is created as "MetadataEntity" whatever its tag.
                    // MetadataDictionary children below use their own local name as the factory
                    // type instead.
                    IMetadataEntity metaEntity = (IMetadataEntity)EntityFactory.CreateEntity("MetadataEntity");
                    metaEntity.LoadXML(metaElement, true, EntityFactory);
                    metaList.Add(metaEntity);
                }
                this.MatchFields = metaList.ToArray();
            }
            if (Element.Attributes["MatchCreatedTime"] != null)
                this.MatchCreatedTime = XmlConvert.ToBoolean(Element.Attributes["MatchCreatedTime"].Value);
            if (LoadContents)
            {
                if (XMLHelpers.ElementExists(Element, "Author"))
                {
                    this.AuthorEntity = (IUserEntity) EntityFactory.CreateEntity("UserEntity");
                    this.AuthorEntity.LoadXML(XMLHelpers.GetElement(Element, "Author"), false, EntityFactory);
                }
                if (XMLHelpers.ElementExists(Element, "Editor"))
                {
                    this.EditorEntity = (IUserEntity) EntityFactory.CreateEntity("UserEntity");
                    this.EditorEntity.LoadXML(XMLHelpers.GetElement(Element, "Editor"), false, EntityFactory);
                }
                if (XMLHelpers.ElementExists(Element, "MetadataDictionary"))
                {
                    XmlElement xeMeta = XMLHelpers.GetElement(Element, "MetadataDictionary");
                    List<IMetadataEntity> mList = new List<IMetadataEntity>();

                    foreach (XmlElement xeM in xeMeta)
                    {
                        IMetadataEntity im = (IMetadataEntity)EntityFactory.CreateEntity(xeM.LocalName);
                        im.LoadXML(xeM, LoadContents, EntityFactory);
                        mList.Add(im);
                    }
                    this.Metadata = mList.ToArray();
                }


                if (XMLHelpers.ElementExists(Element, "AttachedFiles"))
                {
                    XmlElement xeAttachments = XMLHelpers.GetElement(Element, "AttachedFiles");
                    List<IAttachmentEntity> aList = new List<IAttachmentEntity>();
                    int i = 0;
                    // GetElementsByTagName searches all descendants, not only direct children, for
                    // elements named "File".
                    foreach (XmlElement xeA in xeAttachments.GetElementsByTagName("File"))
                    {
                        IAttachmentEntity pe = (IAttachmentEntity)EntityFactory.CreateEntity("AttachmentEntity");
                        pe.LoadXML(xeA, LoadContents, EntityFactory);
                        // An attachment without a key gets EntityId followed by its position.
                        // Example: EntityId "item7" and the third file give "item72". Index 1 on
                        // EntityId "item7" and index 12 on EntityId "item" both give "item712".
                        if (string.IsNullOrEmpty(pe.Key))
                        {
                            pe.Key = string.Format("{0}{1}", base.EntityId, i);
                        }
                        aList.Add(pe);
                        i++;
                    }
                    this.Attachments = aList.ToArray();

                }

                if (XMLHelpers.ElementExists(Element, "Permissions"))
                {
                    XmlElement xePermissions = XMLHelpers.GetElement(Element, "Permissions");
                    // When the Permissions element exists, its HasUniquePermissions attribute is
                    // required. A missing attribute throws here.
                    this.HasUniquePermissions = XmlConvert.ToBoolean(xePermissions.Attributes["HasUniquePermissions"].Value);

                    List<IPermissionEntity> pList = new List<IPermissionEntity>();
                    foreach (XmlElement xeP in xePermissions)
                    {
                        IPermissionEntity pe = (IPermissionEntity)EntityFactory.CreateEntity("PermissionEntity");
                        pe.LoadXML(xeP, LoadContents, EntityFactory);
                        pList.Add(pe);
                    }
                    this.Permissions = pList.ToArray();
                }

                if (Element["PropertyBag"] != null)
                {
                    // An existing PropertyBag is reused and loaded into, not replaced.
                    if (this.PropertyBag == null)
                    {
                        this.PropertyBag = (IPropertyBagEntity)EntityFactory.CreateEntity("PropertyBagEntity");
                    }
                    this.PropertyBag.LoadXML(Element["PropertyBag"], LoadContents, EntityFactory);
                }

                if (Element["CheckOutUser"] != null)
                {
                    this.CheckOutUser = (IUserEntity)EntityFactory.CreateEntity("UserEntity");                                                            
                    this.CheckOutUser.LoadXML(Element["CheckOutUser"], false, EntityFactory);
                }

                //Meeting Folders
                if (XMLHelpers.ElementExists(Element, "Folders"))
                {
                    XmlElement xeFolders = XMLHelpers.GetElement(Element, "Folders");
                    if (xeFolders != null)
                    {
                        List<IListItemEntity> folderEntries = new List<IListItemEntity>();

                        foreach (XmlElement xeFolder in xeFolders)
                        {
                            IListItemEntity folderEntity = (IListItemEntity)EntityFactory.CreateEntity(xeFolder.LocalName);
                            folderEntity.LoadXML(xeFolder, LoadContents, EntityFactory);
                            folderEntries.Add(folderEntity);
                        }

                        // An empty Folders element leaves the Folders property untouched rather
                        // than setting an empty array.
                        if (folderEntries.Count > 0)
                        {
                            this.Folders = folderEntries.ToArray();
                        }
                    }
                }
            }

            //Last bit
            this.Id = XmlConvert.ToInt32(Element.Attributes["Id"].Value);
            this.ListId = XmlConvert.ToGuid(Element.Attributes["ListId"].Value);
            if (Element.Attributes["ParentListItemId"] != null)
                this.ParentListItemId = XmlConvert.ToInt32(Element.Attributes["ParentListItemId"].Value);

            if (Element.Attributes["ParentListId"] != null)
                this.ParentListId = XmlConvert.ToGuid(Element.Attributes["ParentListId"].Value);

            if (Element.Attributes["LastVersionMajor"] != null)
            {
                this.LastVersionMajor = XmlConvert.ToBoolean(Element.Attributes["LastVersionMajor"].Value);
            }
            if (Element.Attributes["LastVersionModifiedDate"] != null)
            {
                this.LastVersionModifiedDate = XmlConvert.ToDateTime(Element.Attributes["LastVersionModifiedDate"].Value);
            }

            if (Element.Attributes["FileIdenticalToPreviousVersion"] != null)
            {
                this.FileIdenticalToPreviousVersion = XmlConvert.ToBoolean(Element.Attributes["FileIdenticalToPreviousVersion"].Value);
            }

            if (Element.Attributes["IsCurrent"] != null)
            {
                this.IsCurrent = XmlConvert.ToBoolean(Element.Attributes["IsCurrent"].Value);
            }
                
            if (Element.Attributes["IsMajorVersion"] != null)
            {
                this.IsMajorVersion = XmlConvert.ToBoolean(Element.Attributes["IsMajorVersion"].Value);
            }

            if (Element["rep:MeetingInstance"] != null)
            {
                if (this.MeetingInstance == null)
                {
                    // An existing MeetingInstance is reused. Otherwise a new entity of this class
                    // is created directly, not through the factory.
                    this.MeetingInstance = new ReplicatorListItemEntity();                                
                }
                this.MeetingInstance.LoadXML(Element["rep:MeetingInstance"], LoadContents, EntityFactory);
            }
                                      
            if (Element.Attributes["MeetingInstanceId"] != null)
            {
                this.MeetingInstanceId = Element.Attributes["MeetingInstanceId"].Value;
            }

            if (Element.Attributes["CheckInComment"] != null)
            {
                this.CheckInComment = Element.Attributes["CheckInComment"].Value;
            }
                                                
            if (Element.Attributes["WorkflowCreatedDate"] != null)
            {
                this.WorkflowCreatedDate = XmlConvert.ToDateTime(Element.Attributes["WorkflowCreatedDate"].Value);
            }

            if (Element["WorkflowInitiator"] != null)
            {
                // A new ReplicatorUserEntity is always created here, replacing any existing
                // initiator and bypassing EntityFactory.
                this.WorkflowInitiator                  = new ReplicatorUserEntity();                    
                this.WorkflowInitiator.LoadXML(Element["WorkflowInitiator"], false, EntityFactory);
            }
                                    
            if (Element.Attributes["OnlyContainsKeys"] != null)
            {
                this.OnlyContainsKeys = XmlConvert.ToBoolean(Element.Attributes["OnlyContainsKeys"].Value);
            }

            // ReplicatorId and ForceDeletePermanent are required. Output without them fails here,
            // even though every other attribute after Id is optional.
            this.ReplicatorId = XmlConvert.ToGuid(Element.Attributes["ReplicatorId"].Value);
            this.ForceDeletePermanent = XmlConvert.ToBoolean(Element.Attributes["ForceDeletePermanent"].Value);

            if (Element.Attributes["OriginPlatformVersion"] != null)
            {
                this.OriginPlatformVersion = Element.Attributes["OriginPlatformVersion"].Value;
            }

            if (Element.Attributes["ModerationStatus"] != null)
            {
                // short.Parse uses the current culture and throws on values outside the short
                // range.
                this.ModerationStatus = short.Parse(Element.Attributes["ModerationStatus"].Value);
            }

            if (Element.Attributes["ModerationComment"] != null)
            {
                this.ModerationComment = Element.Attributes["ModerationComment"].Value;
            }
            if (Element.Attributes["ContentTypeName"] != null)
                this.ContentTypeName = Element.Attributes["ContentTypeName"].Value;
            if (Element.Attributes["ContentTypeOrder"] != null)
                this.ContentTypeOrder = Element.Attributes["ContentTypeOrder"].Value.Split('|');
        }

        #endregion


        /// <summary>
        /// The actual platform object
        /// </summary>
        [NonSerialized]
        private object _platformEntity; 
        public object PlatformEntity
        {
            get
            {
                return _platformEntity;
            }
            set
            {
                _platformEntity = value;
            }
        }

        /// <summary>
        /// Only a platform object that implements IDisposable is disposed and released. Any other
        /// object stays referenced.
        /// </summary>
        public void Dispose()
        {
            if (_platformEntity is IDisposable)
            {
                (_platformEntity as IDisposable).Dispose();
                _platformEntity = null;
            }
        }
    }
}
