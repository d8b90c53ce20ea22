using System;
using System.Xml;
using System.Collections;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// Entity for handling SharePoint Designer Workflow associations
    /// </summary>
    [Serializable]
    public class SPDWorkflowAssociationEntity : ListWorkflowAssociationEntity
    {
        #region Member Attributes
        private const string SPD_WORKFLOW_ASSOCIATION_ENTITY_ELEMENT_NAME = "SPDWorkflowAssociationEntity";
        private const string ASPX_CONTENT_ELEMENT_NAME = "AspxContent";
        private const string CONFIG_CONTENT_ELEMENT_NAME = "ConfigContent";
        private const string XOML_CONTENT_ELEMENT_NAME = "XomlContent";
        private const string RULES_CONTENT_ELEMENT_NAME = "RulesContent";
        private const string LIST_GUIDS_ELEMENT_NAME = "ListGuids";
        private const string LIST_GUID_ELEMENT_NAME = "ListGuid";
        private const string FULL_NAME_ELEMENT_NAME = "FullName";
        private const string CREATED_DATE_ELEMENT_NAME = "CreatedDate";
        private const string NO_CODE_WF_LIST_NAME_ELEMENT_NAME = "NoCodeWfListName";        
        private const string FOLDER_NAME_ELEMENT_NAME = "FolderName";
        private const string NINTEX_ELEMENT_NAME = "Nintex";
        private const string FILES_ELEMENT_NAME = "Files";
        private const string FILE_ELEMENT_NAME = "File";
        private const string CONTENT_TYPES_ELEMENT_NAME = "ContentTypes";
        private const string CONTENT_TYPE_ELEMENT_NAME = "ContentType";
        private const string XOML_UI_VERSION_LABEL_SRC_ELEMENT_NAME = "XOMLUIVersionLabelSrc";
        private const string RULES_UI_VERSION_LABEL_SRC_ELEMENT_NAME = "RulesUIVersionLabelSrc";
        private const string XSN_FILES_ELEMENT_NAME = "XSNFiles";
        private const string XSN_FILE_ELEMENT_NAME = "XSNFile";
        private const string DESCRIPTION_ELEMENT_NAME = "Description";
        private const string DELETE_FOLDER_ELEMENT_NAME = "DeleteFolder";
        private const string FOLDER_WITH_FILE_NAME_ELEMENT_NAME = "FolderWithFileName";
        private const string FILE_NAME_ELEMENT_NAME = "FileName";
        private const string BASE_ID_ELEMENT_NAME = "BaseId";

        private string _aspxContent = String.Empty;
        private string _configContent = String.Empty;
        private string _xomlContent = String.Empty;
        private string _rulesContent = String.Empty;
        private System.Collections.Hashtable _listGuids = new System.Collections.Hashtable();
        private string _fullName = String.Empty;
        private DateTime _createdDate = DateTime.MinValue;
        private string _noCodeWfListName = String.Empty;        
        private string _folderName = String.Empty;
        private string _fileName = string.Empty;
        private System.Collections.Hashtable _files = new System.Collections.Hashtable();
        private System.Collections.Hashtable _contentTypes = new System.Collections.Hashtable();
        private string _xomlUIVersionLabelSrc = String.Empty;
        private string _rulesUIVersionLabelSrc = String.Empty;
        private bool nintex = false;
        private Hashtable xsnFiles = new System.Collections.Hashtable();
        private Guid _baseId = System.Guid.Empty;
        private String description = String.Empty;

        private bool _deleteFolder = false;
        private String _folderWithFileName = String.Empty;
        #endregion

        #region SharePoint Properties
        /// <summary>
        /// Gets and sets the ASPX Content
        /// </summary>
        public string AspxContent
        {
            get { return _aspxContent; }
            set { _aspxContent = value; }
        }

        /// <summary>
        /// Gets and sets the Config Page Content
        /// </summary>
        public string ConfigContent
        {
            get { return _configContent; }
            set { _configContent = value; }
        }

        /// <summary>
        /// Gets and sets the XOML Content
        /// </summary>
        public string XomlContent
        {
            get { return _xomlContent; }
            set { _xomlContent = value; }
        }

        /// <summary>
        /// Gets and sets the Workflow Rules content
        /// </summary>
        public string RulesContent
        {
            get { return _rulesContent; }
            set { _rulesContent = value; }
        }

        /// <summary>
        /// Gets and sets the folder list guids (for content types)
        /// </summary>
        public System.Collections.Hashtable ListGuids
        {
            get { return _listGuids; }
            set { _listGuids = value; }
        }

        /// <summary>
        /// Gets and sets the full name e.g. Test;WorkFlow1
        /// </summary>
        public string FullName
        {
            get { return _fullName; }
            set { _fullName = value; }
        }

        /// <summary>
        /// Gets and sets the created date of the association
        /// </summary>
        public DateTime CreatedDate
        {
            get { return _createdDate; }
            set { _createdDate = value; }
        }

        /// <summary>
        /// Gets and sets the nocode Workflow List Name
        /// </summary>
        public string NoCodeWfListName
        {
            get { return _noCodeWfListName; }
            set { _noCodeWfListName = value; }
        }       

        /// <summary>
        /// Gets and sets the Folder Name
        /// </summary>
        public string FolderName
        {
            get { return _folderName; }
            set { _folderName = value; }
        }

        /// <summary>
        /// Gets and sets whether it is a Nintex workflow
        /// </summary>
        public bool Nintex
        {
            get { return nintex; }
            set { nintex = value; }
        }         

        /// <summary>
        /// The name of file
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }
        
        /// <summary>
        /// File contents
        /// i.e. fileName#fileContents
        /// </summary>
        public System.Collections.Hashtable Files
        {
            get { return _files; }
            set { _files = value; }
        }

        /// <summary>
        /// Gets and sets the list content types
        /// </summary>
        public System.Collections.Hashtable ContentTypes
        {
            get { return _contentTypes; }
            set { _contentTypes = value; }
        }

        /// <summary>
        /// Gets and sets the XOML UI version label source
        /// </summary>
        public string XOMLUIVersionLabelSrc
        {
            get { return _xomlUIVersionLabelSrc; }
            set { _xomlUIVersionLabelSrc = value; }
        }

        /// <summary>
        /// Gets and sets the rules UI version label source
        /// </summary>
        public string RulesUIVersionLabelSrc
        {
            get { return _rulesUIVersionLabelSrc; }
            set { _rulesUIVersionLabelSrc = value; }
        }
        
        /// <summary>
        /// XSN File Contents
        /// i.e. xsnFileName#xsfFileBinaryContents#xsfContent
        /// </summary>
        public Hashtable XSNFiles
        {
            get { return xsnFiles; }
            set { xsnFiles = value; }
        }

        /// <summary>
        /// Gets and sets the workflow base ID.
        /// </summary>
        public Guid BaseID
        {
          get { return _baseId; }
          set { _baseId = value; }
        }

        /// <summary>
        /// Gets and sets the workflow definition description.
        /// </summary>
        public string Description
        {
          get { return description; }
          set { description= value; }
        }

        /// <summary>
        /// Gets and sets whether it is to deleted the folder where the files are stored
        /// </summary>
        public bool DeleteFolder
        {
            get { return _deleteFolder; }
            set { _deleteFolder = value; }
        }

        /// <summary>
        /// Gets and sets the folder path with FileName
        /// </summary>
        public string FolderWithFileName
        {
            get { return _folderWithFileName; }
            set { _folderWithFileName = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor
        /// </summary>
        public SPDWorkflowAssociationEntity()
        {

        }
        #endregion

        /// <summary>
        /// Serializes the entity to an XML element within an XmlDocument.
        /// </summary>
        /// <param name="XmlDoc">XmlDocument for creating the element.</param>
        /// <param name="XmlNamespace">XML Namespace with which to save the entity [must not be null]</param>
        /// <param name="ElementName">Names the element that will be created.</param>
        /// <param name="SaveContents">True if only some key elements of the entity should be saved.</param>
        /// <param name="SchemaVersion">Version of schema to use for saving entity to XML</param>
        /// <returns>XmlElement representing the serialized entity.</returns>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // The entity's own element name is only a default; a caller-supplied name replaces it,
            // which lets a derived or wrapping entity reuse this layout under another tag.
            string strElementName = SPD_WORKFLOW_ASSOCIATION_ENTITY_ELEMENT_NAME;

            if (!String.IsNullOrEmpty(ElementName))
                strElementName = ElementName;

            // The base class builds and fills the element first, so these child elements always
            // follow whatever the base class wrote; LoadXML reads them by name, so their order
            // matters only for readers that depend on position.
            XmlElement xmlElement = base.SaveToXML(XmlDoc, XmlNamespace, strElementName, SchemaVersion, SaveContents);

            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.ASPX_CONTENT_ELEMENT_NAME, XmlNamespace))).InnerText = this.AspxContent;
            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.CONFIG_CONTENT_ELEMENT_NAME, XmlNamespace))).InnerText = this.ConfigContent;
            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.XOML_CONTENT_ELEMENT_NAME, XmlNamespace))).InnerText = this.XomlContent;
            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.RULES_CONTENT_ELEMENT_NAME, XmlNamespace))).InnerText = this.RulesContent;
            // The ListGuids container is written even when the table is null or empty, so a reader
            // always finds it; an empty container loads back as an empty table rather than keeping
            // the old one.
            XmlElement nlListGuids = XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.LIST_GUIDS_ELEMENT_NAME, XmlNamespace);
            xmlElement.AppendChild(nlListGuids);

            if (this.ListGuids != null)
            {
                foreach (DictionaryEntry de in this.ListGuids)
                {
                    XmlElement nlListId = XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.LIST_GUID_ELEMENT_NAME, XmlNamespace);
                    nlListGuids.AppendChild(nlListId);

                    // Each entry is stored as "key,value". The load splits on the last comma, so
                    // a key may contain a comma; a Guid holds none. For example,
                    // "Tasks,<guid>" loads back as key "Tasks" with the text after the comma
                    // parsed as a Guid.
                    nlListId.InnerText = de.Key.ToString() + "," + de.Value.ToString();
                }
            }

            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.BASE_ID_ELEMENT_NAME, XmlNamespace))).InnerText = this.BaseID.ToString();
            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.FULL_NAME_ELEMENT_NAME, XmlNamespace))).InnerText = this.FullName;
            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.CREATED_DATE_ELEMENT_NAME, XmlNamespace))).InnerText = System.Xml.XmlConvert.ToString(this.CreatedDate, System.Xml.XmlDateTimeSerializationMode.RoundtripKind);
            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.NO_CODE_WF_LIST_NAME_ELEMENT_NAME, XmlNamespace))).InnerText = this.NoCodeWfListName;
            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, FOLDER_NAME_ELEMENT_NAME, XmlNamespace))).InnerText = this.FolderName;
            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, NINTEX_ELEMENT_NAME, XmlNamespace))).InnerText = System.Xml.XmlConvert.ToString(Nintex);     
            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, FILE_NAME_ELEMENT_NAME, XmlNamespace))).InnerText = this.FileName;
            XmlElement files = XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.FILES_ELEMENT_NAME, XmlNamespace);
            xmlElement.AppendChild(files);

            if (Files != null)
            {
                foreach (DictionaryEntry de in this.Files)
                {
                    XmlElement file = XMLHelpers.CreateElement(XmlDoc, FILE_ELEMENT_NAME, XmlNamespace);
                    files.AppendChild(file);

                    // The value is written through string concatenation, so a null value produces
                    // "name," and loads back as an empty string rather than as null. A comma in
                    // the name is written as %2C (a file name holds no %), so it is not taken for the separator.
                    file.InnerText = de.Key.ToString().Replace(",", "%2C") + ',' + de.Value;
                }
            }

            XmlElement nlContentTypes = XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.CONTENT_TYPES_ELEMENT_NAME, XmlNamespace);
            xmlElement.AppendChild(nlContentTypes);

            if (this.ContentTypes != null)
            {
                foreach (DictionaryEntry de in this.ContentTypes)
                {
                    XmlElement nlContentType = XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.CONTENT_TYPE_ELEMENT_NAME, XmlNamespace);
                    nlContentTypes.AppendChild(nlContentType);

                    nlContentType.InnerText = de.Key.ToString() + "," + de.Value.ToString();
                }
            }

            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.XOML_UI_VERSION_LABEL_SRC_ELEMENT_NAME, XmlNamespace))).InnerText = this.XOMLUIVersionLabelSrc;
            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.RULES_UI_VERSION_LABEL_SRC_ELEMENT_NAME, XmlNamespace))).InnerText = this.RulesUIVersionLabelSrc;
            XmlElement nXsnFilesss = XMLHelpers.CreateElement(XmlDoc, Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.XSN_FILES_ELEMENT_NAME, XmlNamespace);            
            xmlElement.AppendChild(nXsnFilesss);

            if (this.XSNFiles != null)
            {
                foreach (DictionaryEntry de in this.XSNFiles)
                {
                    XmlElement file = XMLHelpers.CreateElement(XmlDoc, XSN_FILE_ELEMENT_NAME, XmlNamespace);
                    nXsnFilesss.AppendChild(file);

                    // Values must be byte arrays; any other type makes this cast throw. Base64
                    // output never contains a comma, so splitting on the last comma during load
                    // always gives back the whole name and the whole payload.
                    file.InnerText = de.Key.ToString() + ',' + Convert.ToBase64String((byte[])de.Value);
                }
            }
            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, DESCRIPTION_ELEMENT_NAME, XmlNamespace))).InnerText = this.Description;
            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, DELETE_FOLDER_ELEMENT_NAME, XmlNamespace))).InnerText = System.Xml.XmlConvert.ToString(DeleteFolder);
            ((XmlElement)xmlElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, FOLDER_WITH_FILE_NAME_ELEMENT_NAME, XmlNamespace))).InnerText = FolderWithFileName;
         
            return xmlElement;
        }

        /// <summary>
        /// Constructs the Entity based on the XmlElement passed in
        /// </summary>
        /// <param name="Element">XmlElement to be used to initialize the entity in InnerXml format.</param>
        /// <param name="LoadContents">True if only some key elements of the entity should be loaded.</param>
        /// <param name="EntityFactory">Factory for generating entities during load</param>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // The base class reads its own part first. Every element below is then read by name,
            // so the order of elements in the XML does not matter.
            base.LoadXML(Element, LoadContents, EntityFactory);

            // These four elements are read without a null check, so XML that lacks any of them
            // throws a NullReferenceException here. Only the Files, ListGuids, ContentTypes and
            // XSNFiles containers may be absent.
            this.AspxContent = Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.ASPX_CONTENT_ELEMENT_NAME].InnerText;
            this.ConfigContent = Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.CONFIG_CONTENT_ELEMENT_NAME].InnerText;
            this.XomlContent = Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.XOML_CONTENT_ELEMENT_NAME].InnerText;
            this.RulesContent = Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.RULES_CONTENT_ELEMENT_NAME].InnerText;

            if (Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.LIST_GUIDS_ELEMENT_NAME] != null)
            {
                System.Xml.XmlElement nlListGuids = Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.LIST_GUIDS_ELEMENT_NAME];
                // A fresh table replaces any existing contents, so loading never merges with
                // earlier data. Duplicate keys in the XML throw on Add.
                this.ListGuids = new System.Collections.Hashtable();

                foreach (System.Xml.XmlElement e in nlListGuids)
                {
                    // LastIndexOf returns -1 for an entry with no comma, and Substring(0, -1) then
                    // throws. The text after the comma must parse as a Guid, or the constructor
                    // throws a FormatException.
                    this.ListGuids.Add(e.InnerText.Substring(0, e.InnerText.LastIndexOf(',')), new System.Guid(e.InnerText.Substring(e.InnerText.LastIndexOf(',') + 1)));
                }
            }

            // BaseId is always written by SaveToXML, but the element is read unconditionally, so
            // XML from a writer that omits it fails here.
            this.BaseID = new Guid(Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.BASE_ID_ELEMENT_NAME].InnerText);
            this.FullName = Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.FULL_NAME_ELEMENT_NAME].InnerText;
            this.CreatedDate = System.Xml.XmlConvert.ToDateTime(Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.CREATED_DATE_ELEMENT_NAME].InnerText, System.Xml.XmlDateTimeSerializationMode.RoundtripKind);
            this.NoCodeWfListName = Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.NO_CODE_WF_LIST_NAME_ELEMENT_NAME].InnerText;
            this.FileName = Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.FILE_NAME_ELEMENT_NAME].InnerText;
            this.Nintex = System.Xml.XmlConvert.ToBoolean(Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.NINTEX_ELEMENT_NAME].InnerText);

            if (Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.FILES_ELEMENT_NAME] != null)
            {
                System.Xml.XmlElement files = Element[FILES_ELEMENT_NAME];
                this.Files = new System.Collections.Hashtable();

                foreach (System.Xml.XmlElement file in files)
                {
                    // Values stay as strings here, matching the "fileName#fileContents" form
                    // described on the Files property. The key is the text before the first comma,
                    // with its own commas written back.
                    this.Files.Add(file.InnerText.Substring(0, file.InnerText.IndexOf(',')).Replace("%2C", ","), file.InnerText.Substring(file.InnerText.IndexOf(',') + 1));
                }
            }
            if (Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.CONTENT_TYPES_ELEMENT_NAME] != null)
            {
                System.Xml.XmlElement nlContentTypes = Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.CONTENT_TYPES_ELEMENT_NAME];
                this.ContentTypes = new System.Collections.Hashtable();

                foreach (System.Xml.XmlElement e in nlContentTypes)
                {
                    // Content type values come back as strings even if they were saved from other
                    // types, because the save step stores only their ToString text.
                    this.ContentTypes.Add(e.InnerText.Substring(0, e.InnerText.IndexOf(',')), e.InnerText.Substring(e.InnerText.IndexOf(',') + 1));
                }
            }

            this.XOMLUIVersionLabelSrc = Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.XOML_UI_VERSION_LABEL_SRC_ELEMENT_NAME].InnerText;
            this.RulesUIVersionLabelSrc = Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.RULES_UI_VERSION_LABEL_SRC_ELEMENT_NAME].InnerText;
            if (Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.XSN_FILES_ELEMENT_NAME] != null)
            {
                System.Xml.XmlElement nlXsnFiles = Element[Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity.XSN_FILES_ELEMENT_NAME];
                this.XSNFiles = new System.Collections.Hashtable();

                foreach (System.Xml.XmlElement e in nlXsnFiles)
                {
                    // The payload must be valid Base64, or FromBase64String throws a
                    // FormatException. An empty payload loads back as a zero-length array.
                    this.XSNFiles.Add(e.InnerText.Substring(0, e.InnerText.LastIndexOf(',')), Convert.FromBase64String(e.InnerText.Substring(e.InnerText.LastIndexOf(',') + 1)));
                }
            }
            this.Description = Element[DESCRIPTION_ELEMENT_NAME].InnerText;
            // This uses the XML boolean form written by SaveToXML, so only "true", "false", "1"
            // and "0" parse here.
            this.DeleteFolder = XmlConvert.ToBoolean(Element[DELETE_FOLDER_ELEMENT_NAME].InnerText);
            this.FolderWithFileName = Element[FOLDER_WITH_FILE_NAME_ELEMENT_NAME].InnerText;
            // FolderName is read last but written right after NoCodeWfListName; this makes no
            // difference because every lookup is done by name.
            this.FolderName = Element[FOLDER_NAME_ELEMENT_NAME].InnerText;
        }
    }
}
