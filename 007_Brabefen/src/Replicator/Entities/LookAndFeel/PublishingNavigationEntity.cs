using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.Navigation;

namespace Brabefen.Replicator.Entities.LookAndFeel
{
    /// <summary>
    /// One node of a navigation tree. It serialises its flags and identifiers as attributes of its
    /// element, and its properties, audience field, URL field and child nodes as nested elements.
    /// </summary>
    [Serializable]
    public class NavigationNodeEntity : EntityBase
    {
        #region Local Variables

        /// <summary>
        /// The entity name
        /// </summary>
        private const string ENTITY_NAME = "NavigationNodeEntity";

        /// <summary>
        /// The add as first attribute name
        /// </summary>
        private const string ADD_AS_FIRST_ATTRIBUTE_NAME = "AddAsFirst";

        /// <summary>
        /// The is publishing site attribute name
        /// </summary>
        private const string IS_PUBLISHING_SITE_ATTRIBUTE_NAME = "IsPublishingSite";

        /// <summary>
        /// The node type element name
        /// </summary>
        private const string NODE_TYPE_ELEMENT_NAME = "NodeType";

        /// <summary>
        /// The eid element name
        /// </summary>
        private const string EID_ELEMENT_NAME = "Eid";

        /// <summary>
        /// The is external element name
        /// </summary>
        private const string IS_EXTERNAL_ELEMENT_NAME = "IsExternal";

        /// <summary>
        /// The is area element name
        /// </summary>
        private const string IS_AREA_ELEMENT_NAME = "IsArea";

        /// <summary>
        /// The is heading element name
        /// </summary>
        private const string IS_HEADING_ELEMENT_NAME = "IsHeading";

        /// <summary>
        /// The is top level element name
        /// </summary>
        private const string IS_TOP_LEVEL_ELEMENT_NAME = "IsTopLevel";

        /// <summary>
        /// The is visible element name
        /// </summary>
        private const string IS_VISIBLE_ELEMENT_NAME = "IsVisible";

        /// <summary>
        /// The last modified element name
        /// </summary>
        private const string LAST_MODIFIED_ELEMENT_NAME = "LastModified";

        /// <summary>
        /// The parent id element name
        /// </summary>
        private const string PARENT_ID_ELEMENT_NAME = "ParentId";

        /// <summary>
        /// The properties element name
        /// </summary>
        private const string PROPERTIES_ELEMENT_NAME = "Properties";

        /// <summary>
        /// The navigation node property
        /// </summary>
        private const string NAVIGATION_NODE_PROPERTY = "NavigationNodeProperty";

        /// <summary>
        /// The navigation node property key
        /// </summary>
        private const string NAVIGATION_NODE_PROPERTY_KEY = "NavigationNodePropertyKey";

        /// <summary>
        /// The navigation node property value
        /// </summary>
        private const string NAVIGATION_NODE_PROPERTY_VALUE = "NavigationNodePropertyValue";

        /// <summary>
        /// The audience field element name
        /// </summary>
        private const string AUDIENCE_FIELD_ELEMENT_NAME = "AudienceField";

        /// <summary>
        /// The URL element name
        /// </summary>
        private const string URL_ELEMENT_NAME = "Url";

        /// <summary>
        /// The URL field element name
        /// </summary>
        private const string URL_FIELD_ELEMENT_NAME = "UrlField";

        /// <summary>
        /// The children element name
        /// </summary>
        private const string CHILDREN_ELEMENT_NAME = "Children";

        /// <summary>
        /// The validate list ur ls element name
        /// </summary>
        private const string VALIDATE_LIST_URLS_ELEMENT_NAME = "ValidateListURLs";

        /// <summary>
        /// Thsi value is used to prefix server relative URLs that have a list name in them
        /// </summary>
        public const string LISTS_PREFIX = @"/LISTS/";

        /// <summary>
        /// Thsi value is used to prefix server relative URLs that are old document library URLs that have had their body updated
        /// </summary>
        public const string FORMS_PREFIX = @"/FORMS/";

        /// <summary>
        /// The _ add as first
        /// </summary>
        private bool _AddAsFirst;

        /// <summary>
        /// The _ is publishing site
        /// </summary>
        private bool _IsPublishingSite;

        /// <summary>
        /// The _ node type
        /// </summary>
        private int _NodeType;

        /// <summary>
        /// The _ eid
        /// </summary>
        private int _Eid;

        /// <summary>
        /// The _ is external
        /// </summary>
        private bool _IsExternal;

        /// <summary>
        /// The _ is area
        /// </summary>
        private bool _IsArea;

        /// <summary>
        /// The _ is heading
        /// </summary>
        private bool _IsHeading;

        /// <summary>
        /// The _ is top level
        /// </summary>
        private bool _IsTopLevel;

        /// <summary>
        /// The _ is visible
        /// </summary>
        private bool _IsVisible;

        /// <summary>
        /// The _ last modified
        /// </summary>
        private DateTime _LastModified;

        /// <summary>
        /// The _ parent id
        /// </summary>
        private int _ParentId;

        /// <summary>
        /// The _ properties
        /// </summary>
        private Hashtable _Properties;

        /// <summary>
        /// The _ audience field
        /// </summary>
        protected object _AudienceField;

        /// <summary>
        /// The _ URL
        /// </summary>
        private string _Url;

        /// <summary>
        /// The URLField
        /// </summary>
        private SPUrlEntity _urlField;

        /// <summary>
        /// The _ children
        /// </summary>
        private ArrayList _Children;

        /// <summary>
        /// The _ validate list URLs
        /// </summary>
        private bool _ValidateListURLs;

        /// <summary>
        /// The source server site relative URL of the web the NavigationNode was copied from
        /// </summary>
        private string _SourceServerSiteRelativeUrl;

        /// <summary>
        /// The source server site URL of the web the NavigationNode was copied from
        /// </summary>
        private string _SourceServerSiteUrl;

        /// <summary>
        /// The source root site URL of the web the NavigationNode was copied from
        /// </summary>
        private string _SourceRootSiteUrl;

        #endregion

        #region Constructors

        /// <summary>
        /// Eid starts at -1 and the URL strings start empty rather than null. Children is created
        /// here so that LoadXML can add to it directly.
        /// </summary>
        public NavigationNodeEntity()
            : base()
        {
            _Eid = -1;
            _Url = string.Empty;
            _Children = new ArrayList();
            _ValidateListURLs = true;
            _SourceServerSiteRelativeUrl = String.Empty;
            _SourceServerSiteUrl = String.Empty;
            _SourceRootSiteUrl = String.Empty;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether [add as first].
        /// </summary>
        /// <value><c>true</c> if [add as first]; otherwise, <c>false</c>.</value>
        public bool AddAsFirst { get { return _AddAsFirst; } set { _AddAsFirst = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether [is publishing site].
        /// </summary>
        /// <value><c>true</c> if [is publishing site]; otherwise, <c>false</c>.</value>
        public bool IsPublishingSite { get { return _IsPublishingSite; } set { _IsPublishingSite = value; } }

        /// <summary>
        /// Gets or sets the type of the node.
        /// </summary>
        /// <value>The type of the node.</value>
        public int NodeType { get { return _NodeType; } set { _NodeType = value; } }

        /// <summary>
        /// Gets or sets the eid.
        /// </summary>
        /// <value>The eid.</value>
        public int Eid { get { return _Eid; } set { _Eid = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is external.
        /// </summary>
        /// <value><c>true</c> if this instance is external; otherwise, <c>false</c>.</value>
        public bool IsExternal { get { return _IsExternal; } set { _IsExternal = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is area.
        /// </summary>
        /// <value><c>true</c> if this instance is area; otherwise, <c>false</c>.</value>
        public bool IsArea { get { return _IsArea; } set { _IsArea = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is heading.
        /// </summary>
        /// <value><c>true</c> if this instance is heading; otherwise, <c>false</c>.</value>
        public bool IsHeading { get { return _IsHeading; } set { _IsHeading = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is top level.
        /// </summary>
        /// <value><c>true</c> if this instance is top level; otherwise, <c>false</c>.</value>
        public bool IsTopLevel { get { return _IsTopLevel; } set { _IsTopLevel = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is visible.
        /// </summary>
        /// <value><c>true</c> if this instance is visible; otherwise, <c>false</c>.</value>
        public bool IsVisible { get { return _IsVisible; } set { _IsVisible = value; } }

        /// <summary>
        /// Gets or sets the last modified.
        /// </summary>
        /// <value>The last modified.</value>
        public DateTime LastModified { get { return _LastModified; } set { _LastModified = value; } }

        /// <summary>
        /// Gets or sets the parent id.
        /// </summary>
        /// <value>The parent id.</value>
        public int ParentId { get { return _ParentId; } set { _ParentId = value; } }

        /// <summary>
        /// Gets or sets the properties.
        /// </summary>
        /// <value>The properties.</value>
        public Hashtable Properties { get { return _Properties; } set { _Properties = value; } }

        /// <summary>
        /// Holds an object of any type. It is serialised only when its runtime type name contains
        /// "TargetToField".
        /// </summary>
        public object AudienceField { get { return _AudienceField; } set { _AudienceField = value; } }

        public string Url { get { return _Url; } set { _Url = value; } }

        public SPUrlEntity UrlField { get { return _urlField; } set { _urlField = value; } }

        /// <summary>
        /// May be set to null. Save then skips the Children element, but LoadXML would throw when
        /// it adds children to a null list.
        /// </summary>
        public ArrayList Children { get { return _Children; } set { _Children = value; } }

        /// <summary>
        /// Loaded from the ValidateListURLs attribute. It is true unless that attribute says
        /// otherwise.
        /// </summary>
        public bool ValidateListURLs { get { return _ValidateListURLs; } set { _ValidateListURLs = value; } }

        public string SourceServerSiteRelativeUrl { get { return _SourceServerSiteRelativeUrl; } set { _SourceServerSiteRelativeUrl = value; } }

        public string SourceServerSiteUrl { get { return _SourceServerSiteUrl; } set { _SourceServerSiteUrl = value; } }

        public string SourceRootSiteUrl { get { return _SourceRootSiteUrl; } set { _SourceRootSiteUrl = value; } }

        #endregion

        #region Public Methods

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // Empty arguments fall back to the entity name and the replicator namespace. This lets
            // callers pass null or an empty string.
            string strElementName = ENTITY_NAME;
            string strXmlNamespace = "urn:Brabefen-Replicator/1";
            if (!String.IsNullOrEmpty(ElementName)) strElementName = ElementName;
            if (!String.IsNullOrEmpty(XmlNamespace)) strXmlNamespace = XmlNamespace;

            // The base class builds the element. Only when SaveContents is true are the node's own
            // attributes and children added, so a false call yields just what the base class
            // writes.
            XmlElement toReturn = base.SaveToXML(XmlDoc, strXmlNamespace, strElementName, SchemaVersion, SaveContents);
            if (SaveContents)
            {
                XmlAttribute NewAttr = toReturn.Attributes.Append(XmlDoc.CreateAttribute(ADD_AS_FIRST_ATTRIBUTE_NAME));
                NewAttr.Value = XmlConvert.ToString(AddAsFirst);

                NewAttr = toReturn.Attributes.Append(XmlDoc.CreateAttribute(IS_PUBLISHING_SITE_ATTRIBUTE_NAME));
                NewAttr.Value = XmlConvert.ToString(IsPublishingSite);

                NewAttr = toReturn.Attributes.Append(XmlDoc.CreateAttribute(NODE_TYPE_ELEMENT_NAME));
                NewAttr.Value = XmlConvert.ToString(NodeType);

                NewAttr = toReturn.Attributes.Append(XmlDoc.CreateAttribute(EID_ELEMENT_NAME));
                NewAttr.Value = XmlConvert.ToString(Eid);

                NewAttr = toReturn.Attributes.Append(XmlDoc.CreateAttribute(IS_EXTERNAL_ELEMENT_NAME));
                NewAttr.Value = XmlConvert.ToString(IsExternal);

                NewAttr = toReturn.Attributes.Append(XmlDoc.CreateAttribute(IS_AREA_ELEMENT_NAME));
                NewAttr.Value = XmlConvert.ToString(IsArea);

                NewAttr = toReturn.Attributes.Append(XmlDoc.CreateAttribute(IS_HEADING_ELEMENT_NAME));
                NewAttr.Value = XmlConvert.ToString(IsHeading);

                NewAttr = toReturn.Attributes.Append(XmlDoc.CreateAttribute(IS_TOP_LEVEL_ELEMENT_NAME));
                NewAttr.Value = XmlConvert.ToString(IsTopLevel);

                NewAttr = toReturn.Attributes.Append(XmlDoc.CreateAttribute(IS_VISIBLE_ELEMENT_NAME));
                NewAttr.Value = XmlConvert.ToString(IsVisible);

                NewAttr = toReturn.Attributes.Append(XmlDoc.CreateAttribute(LAST_MODIFIED_ELEMENT_NAME));
                // Milliseconds are kept but no time-zone designator is written. On load,
                // XmlConvert.ToDateTime reads the value back without an offset. For example,
                // 2:05:07.123 PM on a given day is written as its date followed by T14:05:07.123.
                NewAttr.Value = XmlConvert.ToString(LastModified, "yyyy-MM-ddTHH:mm:ss.fff");

                NewAttr = toReturn.Attributes.Append(XmlDoc.CreateAttribute(PARENT_ID_ELEMENT_NAME));
                NewAttr.Value = XmlConvert.ToString(ParentId);

                // The Properties element is omitted when the table is null or empty. On load,
                // Properties then stays at whatever value it already had, rather than becoming an
                // empty table.
                if (Properties != null && Properties.Count > 0)
                {
                    XmlElement objProperties = XMLHelpers.CreateElement(XmlDoc, PROPERTIES_ELEMENT_NAME, strXmlNamespace);
                    foreach (DictionaryEntry kvp in Properties)
                    {
                        XmlElement objNavigationProperty = XMLHelpers.CreateElement(XmlDoc, NAVIGATION_NODE_PROPERTY, strXmlNamespace);
                        // Keys and values are stored as their ToString() text, so non-string
                        // values come back as strings. A null value would throw here.
                        objNavigationProperty.AppendChild(XMLHelpers.CreateElement(XmlDoc, NAVIGATION_NODE_PROPERTY_KEY, strXmlNamespace)).InnerText = kvp.Key.ToString();
                        objNavigationProperty.AppendChild(XMLHelpers.CreateElement(XmlDoc, NAVIGATION_NODE_PROPERTY_VALUE, strXmlNamespace)).InnerText = kvp.Value.ToString();
                        objProperties.AppendChild(objNavigationProperty);
                    }
                    toReturn.AppendChild(objProperties);
                }

                // The audience field is handled through reflection, so this assembly holds no
                // compile-time reference to the TargetToField type. The check matches on the type
                // name only. If the assembly, the type or a SaveToXML overload with exactly these
                // five parameter types cannot be found, nothing is written, and the node is saved
                // without an AudienceField element.
                if ((AudienceField != null) && (AudienceField.GetType().ToString().Contains("TargetToField")))
                {
                    Assembly lorvevexreplicator = Assembly.Load("Lorvevex.Replicator");
                            if (lorvevexreplicator != null)
                            {
                                Type targettofield = lorvevexreplicator.GetType("Lorvevex.Replicator.Utilities.FieldTypes.TargetToField");
                            if (targettofield != null)
                                {
                                var m = targettofield.GetMethod("SaveToXML", new Type[] { typeof(XmlDocument), typeof(string), typeof(string), typeof(Int16), typeof(bool) });
                                    if (m != null)
                                    {
                                    // The audience field is always saved with contents, under the
                                    // same namespace as this node, whatever SaveContents the
                                    // caller passed.
                                    var audienceFieldElement = (XmlElement)m.Invoke(AudienceField, new object[] { XmlDoc, strXmlNamespace, AUDIENCE_FIELD_ELEMENT_NAME, SchemaVersion, true });
                                        if (audienceFieldElement != null)
                                        {
                                        toReturn.AppendChild(audienceFieldElement);
                                    }
                                }
                            }
                        }
                    
                }                    

                // Url is always written, even when it is empty. If it is null, the attribute is
                // written with an empty value.
                NewAttr = toReturn.Attributes.Append(XmlDoc.CreateAttribute(URL_ELEMENT_NAME));
                NewAttr.Value = Url;

                if (UrlField != null)
                {
                    toReturn.AppendChild(UrlField.SaveToXML(XmlDoc, strXmlNamespace, URL_FIELD_ELEMENT_NAME, SchemaVersion, true));
                }

                if (Children != null && Children.Count > 0)
                {
                    XmlElement objChildren = XMLHelpers.CreateElement(XmlDoc, CHILDREN_ELEMENT_NAME, strXmlNamespace);
                    // The foreach casts each item, so every entry in Children must be a
                    // NavigationNodeEntity or an InvalidCastException is thrown. Children are
                    // always written with contents and under the fixed entity name, whatever
                    // element name the parent used.
                    foreach (NavigationNodeEntity child in Children)
                    {
                        // Recursion means a node that appears among its own descendants would
                        // never terminate.
                        objChildren.AppendChild(child.SaveToXML(XmlDoc, strXmlNamespace, ENTITY_NAME, SchemaVersion, true));
                    }
                    toReturn.AppendChild(objChildren);
                }

                // ValidateListURLs defaults to true in the constructor. An older XML without this
                // attribute therefore loads with validation on.
                NewAttr = toReturn.Attributes.Append(XmlDoc.CreateAttribute(VALIDATE_LIST_URLS_ELEMENT_NAME));
                NewAttr.Value = XmlConvert.ToString(ValidateListURLs);

            }

            return toReturn;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // Every attribute read below is optional. A missing attribute leaves the constructor
            // default in place, for example Eid = -1 and Url empty. A present but malformed value
            // makes XmlConvert throw FormatException.
            base.LoadXML(Element, LoadContents, EntityFactory);
            if (LoadContents)
            {
                // XmlConvert accepts only "true", "false", "1" and "0" for booleans, which matches
                // what SaveToXML writes.
                if (Element.Attributes[ADD_AS_FIRST_ATTRIBUTE_NAME] != null)
                    AddAsFirst = XmlConvert.ToBoolean(Element.Attributes[ADD_AS_FIRST_ATTRIBUTE_NAME].Value);

                if (Element.Attributes[IS_PUBLISHING_SITE_ATTRIBUTE_NAME] != null)
                    IsPublishingSite = XmlConvert.ToBoolean(Element.Attributes[IS_PUBLISHING_SITE_ATTRIBUTE_NAME].Value);

                if (Element.Attributes[NODE_TYPE_ELEMENT_NAME] != null)
                    NodeType = XmlConvert.ToInt32(Element.Attributes[NODE_TYPE_ELEMENT_NAME].Value);

                if (Element.Attributes[EID_ELEMENT_NAME] != null)
                    Eid = XmlConvert.ToInt32(Element.Attributes[EID_ELEMENT_NAME].Value);

                if (Element.Attributes[IS_EXTERNAL_ELEMENT_NAME] != null)
                    IsExternal = XmlConvert.ToBoolean(Element.Attributes[IS_EXTERNAL_ELEMENT_NAME].Value);

                if (Element.Attributes[IS_AREA_ELEMENT_NAME] != null)
                    IsArea = XmlConvert.ToBoolean(Element.Attributes[IS_AREA_ELEMENT_NAME].Value);

                if (Element.Attributes[IS_HEADING_ELEMENT_NAME] != null)
                    IsHeading = XmlConvert.ToBoolean(Element.Attributes[IS_HEADING_ELEMENT_NAME].Value);

                if (Element.Attributes[IS_TOP_LEVEL_ELEMENT_NAME] != null)
                    IsTopLevel = XmlConvert.ToBoolean(Element.Attributes[IS_TOP_LEVEL_ELEMENT_NAME].Value);

                if (Element.Attributes[IS_VISIBLE_ELEMENT_NAME] != null)
                    IsVisible = XmlConvert.ToBoolean(Element.Attributes[IS_VISIBLE_ELEMENT_NAME].Value);

                if (Element.Attributes[LAST_MODIFIED_ELEMENT_NAME] != null)
                    LastModified = XmlConvert.ToDateTime(Element.Attributes[LAST_MODIFIED_ELEMENT_NAME].Value);

                if (Element.Attributes[PARENT_ID_ELEMENT_NAME] != null)
                    ParentId = XmlConvert.ToInt32(Element.Attributes[PARENT_ID_ELEMENT_NAME].Value);

                XmlElement objProperties = Element[PROPERTIES_ELEMENT_NAME];
                if (objProperties != null)
                {
                    // A fresh table replaces any existing one. A duplicate key in the XML makes
                    // Hashtable.Add throw ArgumentException.
                    Properties = new Hashtable();
                    foreach (XmlElement NavigationProperty in objProperties.ChildNodes)
                    {
                        // Each property element must contain both the key and the value child. If
                        // either is absent, the indexer returns null and InnerText throws before
                        // the null check is reached.
                        string strKey = NavigationProperty[NAVIGATION_NODE_PROPERTY_KEY].InnerText;
                        string strValue = NavigationProperty[NAVIGATION_NODE_PROPERTY_VALUE].InnerText;
                        if (strKey != null && strValue != null)
                            Properties.Add(strKey, strValue);
                    }
                }

                // This rebuilds the audience field through reflection, the reverse of the save
                // step. A parameterless constructor is required. If LoadXML with this exact
                // signature is missing, a default-constructed instance is still assigned to
                // AudienceField.
                if (Element[AUDIENCE_FIELD_ELEMENT_NAME] != null)
                {
                    Assembly lorvevexreplicator = Assembly.Load("Brabefen.Connections.SOM");
                    if (lorvevexreplicator != null)
                    {
                        Type targettofield = lorvevexreplicator.GetType("Lorvevex.Replicator.Utilities.FieldTypes.TargetToField");
                        if (targettofield != null)
                        {
                            // GetConstructor returns null when no public parameterless constructor
                            // exists, and Invoke would then throw a NullReferenceException.
                            var audienceField = targettofield.GetConstructor(Type.EmptyTypes).Invoke(new object[] { });
                            var m = targettofield.GetMethod("LoadXML", new Type[] { typeof (XmlElement), typeof (bool), typeof (IEntityFactory)});
                            if (m != null)
                            {
                                m.Invoke(audienceField, new object[] {Element[AUDIENCE_FIELD_ELEMENT_NAME], true, EntityFactory});
                            }
                            AudienceField = audienceField;
                        }
                    }
                }
                    

                if (Element.Attributes[URL_ELEMENT_NAME] != null)
                    Url = Element.Attributes[URL_ELEMENT_NAME].Value;
                
               // XmlElement's string indexer matches on the qualified name, so this finds the
               // child only when it carries the "rep" prefix. An unprefixed UrlField element is
               // skipped.
               string urlFieldName = String.Format("{0}:{1}", "rep", URL_FIELD_ELEMENT_NAME);
                if (Element[urlFieldName] != null)
                {
                    UrlField = new SPUrlEntity();
                    UrlField.LoadXML(Element[urlFieldName], true, EntityFactory);
                }

                // Loaded children are added to the existing Children list, which the constructor
                // creates empty. Loading twice into the same instance therefore appends a second
                // copy of every child.
                XmlElement objChildren = Element[CHILDREN_ELEMENT_NAME];
                if (objChildren != null)
                {
                    // The cast in the foreach requires every child node to be an XmlElement.
                    // Comments or whitespace nodes under Children would throw
                    // InvalidCastException.
                    foreach (XmlElement child in objChildren.ChildNodes)
                    {
                        if (child != null)
                        {
                            NavigationNodeEntity objNavigationNodeEntity = new NavigationNodeEntity();
                            // Children are loaded recursively with the same LoadContents flag. The
                            // tree depth is bounded only by the depth of the XML.
                            objNavigationNodeEntity.LoadXML(child, LoadContents, EntityFactory);
                            Children.Add(objNavigationNodeEntity);
                        }
                    }
                }

                if (Element.Attributes[VALIDATE_LIST_URLS_ELEMENT_NAME] != null)
                    ValidateListURLs = XmlConvert.ToBoolean(Element.Attributes[VALIDATE_LIST_URLS_ELEMENT_NAME].Value);
            }
        }
        #endregion

        
    }

    /// <summary>
    /// A custom entity for dealing with the StaticURLs and PageURLs of an SPNavigationNode
    /// </summary>
    [Serializable]
    public class PageUrlFieldsEntity : EntityBase
    {
        /// <summary>
        /// The entity element name
        /// </summary>
        private const String ENTITY_ELEMENT_NAME = "PageUrlFieldsEntity";

        /// <summary>
        /// The HTML string element name
        /// </summary>
        private const String HTML_STRING_ELEMENT_NAME = "HtmlString";

        /// <summary>
        /// The page urls element name.
        /// </summary>
        private const String PAGE_URLS_ELEMENT_NAME = "PageUrls";

        /// <summary>
        /// Gets or sets the html string.
        /// </summary>
        /// <value>
        /// The html string.
        /// </value>
        public string HtmlString { get; set; }

        /// <summary>
        /// Gets or sets the page urls.
        /// </summary>
        /// <value>
        /// The page urls.
        /// </value>
        public List<SPUrlEntity> PageUrls { get; set; }

        /// <summary>
        /// Gets the parent web.
        /// </summary>
        /// <value>
        /// The parent web.
        /// </value>
        public ReplicatorWebEntity ParentWeb
        {
            // The cast throws InvalidCastException when the parent entity is of another type. It
            // returns null when there is no parent.
            get
            {
                return (ReplicatorWebEntity) ParentEntity;
            }
            
        }

        /// <summary>
        /// Saves to XML.
        /// </summary>
        /// <param name="xmlDoc">The XML doc.</param>
        /// <param name="xmlNamespace">The XML namespace.</param>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="schemaVersion">Version of the schema.</param>
        /// <param name="saveContents">if set to <c>true</c> [save contents].</param>
        /// <returns></returns>
        public override XmlElement SaveToXML(XmlDocument xmlDoc, string xmlNamespace, string elementName, short schemaVersion, bool saveContents)
        {
            string strElementName = ENTITY_ELEMENT_NAME;
            string strXmlNamespace = "urn:Brabefen-Replicator/1";
            if (!String.IsNullOrEmpty(elementName)) strElementName = elementName;
            if (!String.IsNullOrEmpty(xmlNamespace)) strXmlNamespace = xmlNamespace;
            // Unqualified names get the "rep" prefix so that the element can be found again by its
            // qualified name on load.
            if (strElementName.IndexOf(':') == -1)
                strElementName = string.Format("{0}:{1}", "rep", strElementName);

            XmlElement toReturn = base.SaveToXML(xmlDoc, strXmlNamespace, strElementName, schemaVersion, saveContents);
            if (saveContents)
            {
                if (HtmlString != null)
                {
                    // Child names are prefixed with "rep" because LoadXML looks them up by the
                    // qualified name.
                    var htmlStrElement = string.Format("{0}:{1}", "rep", HTML_STRING_ELEMENT_NAME);
                    toReturn.AppendChild(XMLHelpers.CreateElement(xmlDoc, htmlStrElement, strXmlNamespace)).InnerText = HtmlString;
                }
                // An empty list writes no PageUrls element. On load, PageUrls then stays null
                // rather than becoming an empty list.
                if (PageUrls != null && PageUrls.Count > 0)
                {
                    var pageUrlsElement = string.Format("{0}:{1}", "rep", PAGE_URLS_ELEMENT_NAME);
                    var pageUrlsXml = XMLHelpers.CreateElement(xmlDoc, pageUrlsElement, strXmlNamespace);
                    foreach (SPUrlEntity pageUrl in PageUrls)
                    {
                        // Each URL entity receives the caller's raw namespace and an empty element
                        // name, so SPUrlEntity applies its own defaults rather than the fallback
                        // namespace chosen above.
                        var spUrlXml = pageUrl.SaveToXML(xmlDoc, xmlNamespace, string.Empty, schemaVersion, saveContents);
                        pageUrlsXml.AppendChild(spUrlXml);
                    }
                    toReturn.AppendChild(pageUrlsXml);
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Loads the XML.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="loadContents">if set to <c>true</c> [load contents].</param>
        /// <param name="entityFactory">The entity factory.</param>
        public override void LoadXML(XmlElement element, bool loadContents, IEntityFactory entityFactory)
        {
            base.LoadXML(element, loadContents, entityFactory);
            if (loadContents)
            {
                var htmlStrElement = string.Format("{0}:{1}", "rep", HTML_STRING_ELEMENT_NAME);
                if (element[htmlStrElement] != null)
                    HtmlString = element[htmlStrElement].InnerText;
                var pageUrlsElement = string.Format("{0}:{1}", "rep", PAGE_URLS_ELEMENT_NAME);
                if (element[pageUrlsElement] != null)
                {
                    // The foreach cast requires every child of PageUrls to be an XmlElement.
                    PageUrls = new List<SPUrlEntity>();
                    foreach (XmlElement urlXml in element[pageUrlsElement].ChildNodes)
                    {
                        var url = new SPUrlEntity();
                        url.LoadXML(urlXml, loadContents, entityFactory);
                        PageUrls.Add(url);
                    }
                    
                }
            }
        }
    }

    /// <summary>
    /// Master page, custom master page and alternate style sheet settings of a site, together with
    /// their inheritance flags. All of them are stored as attributes of a single element.
    /// </summary>
    [Serializable]
    public class SiteMasterPageEntity : EntityBase
    {
        #region Fields

        private const String SITE_URL = "SiteUrl";
        private const String MASTER_PAGE_URL = "MasterPageUrl";
        private const String INHERITS_CUSTOM_MASTER_URL = "InheritsCustomMasterUrl";
        private const String INHERITS_MASTER_URL = "InheritsMasterUrl";
        private const String ALTERNATE_CSS_URL_USES_ROOT_WEB = "AlternateCssUrlUsesRootWeb";
        private const String INHERITS_ALTERNATE_CSS_URL = "InheritsAlternateCssUrl";
        private const String ALTERNATE_CSS_URL_USES_PARENT_WEB = "AlternateCssUrlUsesParentWeb";
        private const String ALTERNATE_CSS_URL_USES_CURRENT_WEB = "AlternateCssUrlUsesCurrentWeb";
        private const String CUSTOM_USES_ROOT_WEB = "CustomUsesRootWeb";
        private const String CUSTOM_USES_PARENT_WEB = "CustomUsesParentWeb";
        private const String CUSTOM_USES_CURRENT_WEB = "CustomUsesCurrentWeb";
        private const String USES_CURRENT_WEB = "UsesCurrentWeb";
        private const String USES_PARENT_WEB = "UsesParentWeb";
        private const String USES_ROOT_WEB = "UsesRootWeb";
        private const String ALTERNATE_CSS_URL = "AlternateCssUrl";
        private const String CUSTOM_MASTER_URL = "CustomMasterUrl";
        private const String MASTER_URL = "MasterUrl";
        private const String ELEMENT_NAME = "SiteMasterPageEntity";

        #endregion Fields 

        #region Properties

        /// <summary>
        /// Gets or sets the master URL.
        /// </summary>
        /// <value>The master URL.</value>
        public String MasterUrl { get; set; }

        /// <summary>
        /// Gets or sets the custom master URL.
        /// </summary>
        /// <value>The custom master URL.</value>
        public String CustomMasterUrl { get; set; }

        /// <summary>
        /// Gets or sets the alternate URL of the CSS.
        /// </summary>
        /// <value>The alternate URL of the CSS.</value>
        public String AlternateCssUrl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [inherits alternate CSS URL].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [inherits alternate CSS URL]; otherwise, <c>false</c>.
        /// </value>
        public Boolean InheritsAlternateCssUrl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [uses root web].
        /// </summary>
        /// <value><c>true</c> if [uses root web]; otherwise, <c>false</c>.</value>
        public Boolean UsesRootWeb { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [uses parent web].
        /// </summary>
        /// <value><c>true</c> if [uses parent web]; otherwise, <c>false</c>.</value>
        public Boolean UsesParentWeb { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [uses current web].
        /// </summary>
        /// <value><c>true</c> if [uses current web]; otherwise, <c>false</c>.</value>
        public Boolean UsesCurrentWeb { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [custom uses current web].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [custom uses current web]; otherwise, <c>false</c>.
        /// </value>
        public Boolean CustomUsesCurrentWeb { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [custom uses parent web].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [custom uses parent web]; otherwise, <c>false</c>.
        /// </value>
        public Boolean CustomUsesParentWeb { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [custom uses root web].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [custom uses root web]; otherwise, <c>false</c>.
        /// </value>
        public Boolean CustomUsesRootWeb { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [alternate CSS URL uses current web].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [alternate CSS URL uses current web]; otherwise, <c>false</c>.
        /// </value>
        public Boolean AlternateCssUrlUsesCurrentWeb { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [alternate CSS URL uses parent web].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [alternate CSS URL uses parent web]; otherwise, <c>false</c>.
        /// </value>
        public Boolean AlternateCssUrlUsesParentWeb { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [alternate CSS URL uses root web].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [alternate CSS URL uses root web]; otherwise, <c>false</c>.
        /// </value>
        public Boolean AlternateCssUrlUsesRootWeb { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [inherits master URL].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [inherits master URL]; otherwise, <c>false</c>.
        /// </value>
        public Boolean InheritsMasterUrl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [inherits custom master URL].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [inherits custom master URL]; otherwise, <c>false</c>.
        /// </value>
        public Boolean InheritsCustomMasterUrl { get; set; }

        /// <summary>
        /// Gets or sets the master page URL.
        /// </summary>
        /// <value>The master page URL.</value>
        public String MasterPageUrl { get; set; }

        /// <summary>
        /// Gets or sets the site.
        /// </summary>
        /// <value>The site.</value>
        public String SiteUrl { get; set; }

        #endregion Properties 

        #region Methods

        // Public Methods (2) 

        /// <summary>
        /// Saves to XML.
        /// </summary>
        /// <param name="XmlDoc">The XML doc.</param>
        /// <param name="XmlNamespace">The XML namespace.</param>
        /// <param name="ElementName">Name of the element.</param>
        /// <param name="SchemaVersion">Version of the schema.</param>
        /// <param name="SaveContents">if set to <c>true</c> [save contents].</param>
        /// <returns></returns>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, String XmlNamespace, String ElementName, Int16 SchemaVersion, Boolean SaveContents)
        {
            String strXmlNamespace = "urn:Brabefen-Replicator/1";

            String strElementName = ELEMENT_NAME;
            if (!String.IsNullOrEmpty(ElementName)) strElementName = ElementName;
            if (!String.IsNullOrEmpty(XmlNamespace)) strXmlNamespace = XmlNamespace;
            // The empty-argument fallbacks match those of the other entities in this file.
            XmlElement xml_toReturn = base.SaveToXML(XmlDoc, strXmlNamespace, strElementName, SchemaVersion, SaveContents);
            if (SaveContents)
            {
                // Empty or null URLs are not written. On load, their properties keep their
                // previous values instead of being cleared.
                if (!String.IsNullOrEmpty(MasterUrl))
                    xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(MASTER_URL)).Value = MasterUrl;
                if (!String.IsNullOrEmpty(CustomMasterUrl))
                    xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(CUSTOM_MASTER_URL)).Value = CustomMasterUrl;
                if (!String.IsNullOrEmpty(AlternateCssUrl))
                    xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(ALTERNATE_CSS_URL)).Value = AlternateCssUrl;
                // The boolean flags are always written, using XmlConvert's lower-case
                // "true"/"false".
                xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(USES_ROOT_WEB)).Value = XmlConvert.ToString(UsesRootWeb);
                xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(USES_PARENT_WEB)).Value = XmlConvert.ToString(UsesParentWeb);
                xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(USES_CURRENT_WEB)).Value = XmlConvert.ToString(UsesCurrentWeb);
                xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(CUSTOM_USES_CURRENT_WEB)).Value = XmlConvert.ToString(CustomUsesCurrentWeb);
                xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(CUSTOM_USES_PARENT_WEB)).Value = XmlConvert.ToString(CustomUsesParentWeb);
                xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(CUSTOM_USES_ROOT_WEB)).Value = XmlConvert.ToString(CustomUsesRootWeb);
                xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(ALTERNATE_CSS_URL_USES_CURRENT_WEB)).Value = XmlConvert.ToString(AlternateCssUrlUsesCurrentWeb);
                xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(INHERITS_ALTERNATE_CSS_URL)).Value = XmlConvert.ToString(InheritsAlternateCssUrl);
                xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(ALTERNATE_CSS_URL_USES_PARENT_WEB)).Value = XmlConvert.ToString(AlternateCssUrlUsesParentWeb);
                xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(ALTERNATE_CSS_URL_USES_ROOT_WEB)).Value = XmlConvert.ToString(AlternateCssUrlUsesRootWeb);
                xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(INHERITS_MASTER_URL)).Value = XmlConvert.ToString(InheritsMasterUrl);
                xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(INHERITS_CUSTOM_MASTER_URL)).Value = XmlConvert.ToString(InheritsCustomMasterUrl);
                if (!String.IsNullOrEmpty(MasterPageUrl))
                    xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(MASTER_PAGE_URL)).Value = MasterPageUrl;

                if (!String.IsNullOrEmpty(SiteUrl))
                    xml_toReturn.Attributes.Append(XmlDoc.CreateAttribute(SITE_URL)).Value = SiteUrl;
            }
            return xml_toReturn;
        }

        /// <summary>
        /// Attributes are read whether or not LoadContents is set. Convert.ToBoolean accepts
        /// "true"/"false" in any letter case, but it throws FormatException on "1" or "0".
        /// </summary>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);
            if (Element.Attributes[MASTER_URL] != null)
                MasterUrl = Element.Attributes[MASTER_URL].Value;
            if (Element.Attributes[CUSTOM_MASTER_URL] != null)
                CustomMasterUrl = Element.Attributes[CUSTOM_MASTER_URL].Value;
            if (Element.Attributes[ALTERNATE_CSS_URL] != null)
                AlternateCssUrl = Element.Attributes[ALTERNATE_CSS_URL].Value;
            if (Element.Attributes[INHERITS_ALTERNATE_CSS_URL] != null)
                InheritsAlternateCssUrl = Convert.ToBoolean(Element.Attributes[INHERITS_ALTERNATE_CSS_URL].Value);
            if (Element.Attributes[USES_ROOT_WEB] != null)
                UsesRootWeb = Convert.ToBoolean(Element.Attributes[USES_ROOT_WEB].Value);
            if (Element.Attributes[USES_PARENT_WEB] != null)
                UsesParentWeb = Convert.ToBoolean(Element.Attributes[USES_PARENT_WEB].Value);
            if (Element.Attributes[USES_CURRENT_WEB] != null)
                UsesCurrentWeb = Convert.ToBoolean(Element.Attributes[USES_CURRENT_WEB].Value);
            if (Element.Attributes[CUSTOM_USES_CURRENT_WEB] != null)
                CustomUsesCurrentWeb = Convert.ToBoolean(Element.Attributes[CUSTOM_USES_CURRENT_WEB].Value);
            if (Element.Attributes[CUSTOM_USES_PARENT_WEB] != null)
                CustomUsesParentWeb = Convert.ToBoolean(Element.Attributes[CUSTOM_USES_PARENT_WEB].Value);
            if (Element.Attributes[CUSTOM_USES_ROOT_WEB] != null)
                CustomUsesRootWeb = Convert.ToBoolean(Element.Attributes[CUSTOM_USES_ROOT_WEB].Value);
            if (Element.Attributes[ALTERNATE_CSS_URL_USES_CURRENT_WEB] != null)
                AlternateCssUrlUsesCurrentWeb = Convert.ToBoolean(Element.Attributes[ALTERNATE_CSS_URL_USES_CURRENT_WEB].Value);
            if (Element.Attributes[ALTERNATE_CSS_URL_USES_PARENT_WEB] != null)
                AlternateCssUrlUsesParentWeb = Convert.ToBoolean(Element.Attributes[ALTERNATE_CSS_URL_USES_PARENT_WEB].Value);
            if (Element.Attributes[ALTERNATE_CSS_URL_USES_ROOT_WEB] != null)
                AlternateCssUrlUsesRootWeb = Convert.ToBoolean(Element.Attributes[ALTERNATE_CSS_URL_USES_ROOT_WEB].Value);
            if (Element.Attributes[INHERITS_MASTER_URL] != null)
                InheritsMasterUrl = Convert.ToBoolean(Element.Attributes[INHERITS_MASTER_URL].Value);
            if (Element.Attributes[INHERITS_CUSTOM_MASTER_URL] != null)
                InheritsCustomMasterUrl = Convert.ToBoolean(Element.Attributes[INHERITS_CUSTOM_MASTER_URL].Value);
            if (Element.Attributes[MASTER_PAGE_URL] != null)
                MasterPageUrl = Element.Attributes[MASTER_PAGE_URL].Value;
            if (Element.Attributes[SITE_URL] != null)
                SiteUrl = Element.Attributes[SITE_URL].Value;
        }

        #endregion Methods
    }
}
