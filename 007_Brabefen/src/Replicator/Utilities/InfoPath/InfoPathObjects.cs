/*
 * Defines serializable InfoPath wrapper types that mirror the entity types in
 * Brabefen.Replicator.Entities.InfoPath. Most take an entity in their constructor and copy its
 * members across. InfoPathTemplate also converts back through GetInfoPathTemplateEntity, and
 * nested members such as the form definition file and the adapter fields are converted with their
 * own wrapper constructors. The parameterless constructors let the types be created empty, except
 * SPReference, which can be built only from an entity.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Replicator.Utilities.InfoPath
{
    #region Wrapper Classes

    [Serializable]
    public class InfoPathTemplate
    {
        /// <summary>
        /// Holds the raw template file bytes. The entity constructor assigns the same array, so
        /// changes to its contents are visible on both objects.
        /// </summary>
        private byte[] m_fileBytes;
        public byte[] FileBytes { get { return m_fileBytes; } set { m_fileBytes = value; } }

        private FormDefinitionFile _FormDefinitionFile;
        public FormDefinitionFile FormDefinitionFile { get { return _FormDefinitionFile; } set { _FormDefinitionFile = value; } }

        /// <summary>
        /// Nullable, so an unset state is kept apart from true and false and passes through both
        /// conversions unchanged.
        /// </summary>
        private bool? _bIsTemplateBrowserActivated;
        public bool? IsTemplateBrowserActivated { get { return _bIsTemplateBrowserActivated; } set { _bIsTemplateBrowserActivated = value; } }

        public InfoPathTemplate() { }

        public InfoPathTemplate(Brabefen.Replicator.Entities.InfoPath.InfoPathTemplate InfoPathTemplate)
        {
            // When the source has no bytes, FileBytes keeps its default of null.
            if (InfoPathTemplate.FileBytes != null)
            {
                this.FileBytes = InfoPathTemplate.FileBytes;
            }
            this.IsTemplateBrowserActivated = InfoPathTemplate.IsTemplateBrowserActivated;
            if (InfoPathTemplate.FormDefinitionFile != null)
            {
                // The form definition is converted through its own wrapper constructor, and only
                // when present; otherwise it stays null.
                this.FormDefinitionFile = new Brabefen.Replicator.Utilities.InfoPath.FormDefinitionFile(InfoPathTemplate.FormDefinitionFile);
            }
        }

        /// <summary>
        /// Reverses the entity constructor: the bytes and the activation flag go straight across,
        /// and the form definition is converted back only when set, so a round trip keeps a null
        /// definition null.
        /// </summary>
        public Brabefen.Replicator.Entities.InfoPath.InfoPathTemplate GetInfoPathTemplateEntity()
        {
            Brabefen.Replicator.Entities.InfoPath.InfoPathTemplate InfoPathTemplate = new Brabefen.Replicator.Entities.InfoPath.InfoPathTemplate();
            InfoPathTemplate.FileBytes = this.FileBytes;
            InfoPathTemplate.IsTemplateBrowserActivated = this.IsTemplateBrowserActivated;

            if (this.FormDefinitionFile != null)
            {
                InfoPathTemplate.FormDefinitionFile = this.FormDefinitionFile.GetFormDefintitionFileEntity();
            }
            return InfoPathTemplate;
        }
    }

    [Serializable]
    public class InfoPathUrl : Brabefen.Replicator.Entities.InfoPath.InfoPathUrl
    {
        public InfoPathUrl() { }

        /// <summary>
        /// Copies the four URL-related members of the entity into this derived wrapper.
        /// </summary>
        public InfoPathUrl(Brabefen.Replicator.Entities.InfoPath.InfoPathUrl InfoPathUrl)
        {
            FormUrl = InfoPathUrl.FormUrl;
            ElementName = InfoPathUrl.ElementName;
            AttributeName = InfoPathUrl.AttributeName;
            AttributeValue = InfoPathUrl.AttributeValue;
        }
    }

    [Serializable]
    public class SharePointListAdapter
    {
        #region Private Fields

        private Brabefen.Replicator.Entities.SPUrlEntity _siteURL;
        private Brabefen.Replicator.Entities.SPUrlEntity _relativeListUrl;
        /// <summary>
        /// The list ID defaults to Guid.Empty and the title, content type name and content type ID
        /// default to empty strings, while the URLs, the list and the field list start null.
        /// </summary>
        private Guid _sharePointListID = Guid.Empty;
        private Brabefen.Replicator.Entities.ReplicatorListEntity _sharePointList;
        private string _sharePointListTitle = string.Empty;
        private string _contentTypeName = string.Empty;
        private string _contentTypeID = string.Empty;

        /// <summary>
        /// Stays null until assigned; the entity constructor creates it only when the source has a
        /// field list.
        /// </summary>
        private List<SharePointListAdapterField> _fields;

        #endregion

        public Brabefen.Replicator.Entities.SPUrlEntity SiteURL
        {
            get
            {
                return _siteURL;
            }
            set
            {
                _siteURL = value;
            }
        }

        public Brabefen.Replicator.Entities.SPUrlEntity RelativeListUrl
        {
            get
            {
                return _relativeListUrl;
            }
            set
            {
                _relativeListUrl = value;
            }
        }

        public Guid SharePointListID
        {
            get
            {
                return _sharePointListID;
            }
            set
            {
                _sharePointListID = value;
            }
        }

        public Brabefen.Replicator.Entities.ReplicatorListEntity SharePointList
        {
            get
            {
                return _sharePointList;
            }
            set
            {
                _sharePointList = value;
            }
        }

        public string SharePointListTitle
        {
            get
            {
                return _sharePointListTitle;
            }
            set
            {
                _sharePointListTitle = value;
            }
        }

        public string ContentTypeName
        {
            get
            {
                return _contentTypeName;
            }
            set
            {
                _contentTypeName = value;
            }
        }

        public string ContentTypeID
        {
            get
            {
                return _contentTypeID;
            }
            set
            {
                _contentTypeID = value;
            }
        }

        public List<SharePointListAdapterField> Fields
        {
            get
            {
                return _fields;
            }
            set
            {
                _fields = value;
            }
        }

        public SharePointListAdapter() { }

        public SharePointListAdapter(Brabefen.Replicator.Entities.InfoPath.SharePointListAdapter SharePointListAdapter)
        {
            this.SiteURL = SharePointListAdapter.SiteURL;
            this.RelativeListUrl = SharePointListAdapter.RelativeListUrl;
            this.SharePointListID = SharePointListAdapter.SharePointListID;
            this.SharePointList = SharePointListAdapter.SharePointList;
            this.SharePointListTitle = SharePointListAdapter.SharePointListTitle;
            this.ContentTypeName = SharePointListAdapter.ContentTypeName;
            this.ContentTypeID = SharePointListAdapter.ContentTypeID;

            // A source with no field list leaves Fields null rather than empty.
            if (SharePointListAdapter.Fields != null)
            {
                Fields = new List<SharePointListAdapterField>();
                foreach (Brabefen.Replicator.Entities.InfoPath.SharePointListAdapterField SharePointListAdapterField in SharePointListAdapter.Fields)
                {
                    // Entries with a null Field are dropped, so Fields can be shorter than the
                    // source list: three source fields with one null Field give two entries.
                    if (SharePointListAdapterField.Field != null)
                    {
                        SharePointListAdapterField tempSharePointListAdapterField = new SharePointListAdapterField(SharePointListAdapterField);
                        Fields.Add(tempSharePointListAdapterField);
                    }
                }
            }
        }
    }

    [Serializable]
    public class SharePointListAdapterField
    {
        public SharePointListAdapterField() { }

        public SharePointListAdapterField(Brabefen.Replicator.Entities.InfoPath.SharePointListAdapterField SharePointListAdapterField)
        {
            // The field is built with the ppField constructor that takes the entity's Field.
            // SharePointListAdapter filters out null Field values before it calls this
            // constructor.
            this.Field = new Lorvevex.Replicator.SharePointEntities.ppField(SharePointListAdapterField.Field);
        }

        private Lorvevex.Replicator.SharePointEntities.ppField _field;
        public Lorvevex.Replicator.SharePointEntities.ppField Field
        {
            get
            {
                return _field;
            }
            set
            {
                _field = value;
            }
        }
    }

    /// <summary>
    /// Declared without an access modifier, so the class is internal to this assembly. Its
    /// constructor writes the three flags to the base class's fields directly, while the remaining
    /// values go through properties.
    /// </summary>
    [Serializable]
    class SPReference : Brabefen.Replicator.Entities.InfoPath.SPReference
    {
        public SPReference(Brabefen.Replicator.Entities.InfoPath.SPReference SPReference)
        {
            _isGuid = SPReference.IsGuid;
            _isContentTypeID = SPReference.IsContentTypeID;
            _isUrl = SPReference.IsUrl;
            NodeName = SPReference.NodeName;
            RefValue = SPReference.RefValue;
            AttributeName = SPReference.AttributeName;
            ListTitle = SPReference.ListTitle;
            CzontentTypeName = SPReference.CzontentTypeName;
        }
    }

    [Serializable]
    public class WebServiceAdapter : Brabefen.Replicator.Entities.InfoPath.WebServiceAdapter
    {
        public WebServiceAdapter() { }

        public WebServiceAdapter(Brabefen.Replicator.Entities.InfoPath.WebServiceAdapter WebServiceAdapter)
        {
            // Copies the WSDL and service URLs from the entity.
            WsdlURL = WebServiceAdapter.WsdlURL;
            ServiceURL = WebServiceAdapter.ServiceURL;
        }
    }

    [Serializable]
    public class XmlFileAdapter : Brabefen.Replicator.Entities.InfoPath.XmlFileAdapter
    {
        public XmlFileAdapter() { }

        public XmlFileAdapter(Brabefen.Replicator.Entities.InfoPath.XmlFileAdapter XmlFileAdapter)
        {
            // Only the file URL is carried over.
            FileURL = XmlFileAdapter.FileURL;
        }
    }
    #endregion
}
