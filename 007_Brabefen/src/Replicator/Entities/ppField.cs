/*
 * Describes one list field (column) as target names, source names and a parent list, and reads and
 * writes them as XML. The SPField constructor captures the source names, while the target
 * InternalName and Title are assigned separately. SaveToXML writes the names as attributes on an
 * element whose name always carries a prefix, and nests the parent list as "rep:ParentList".
 * LoadXML restores only the attributes that are present and rebuilds the parent list. The List
 * property is kept apart from ParentList: it is never written to XML and is excluded from binary
 * serialization.
 */
using System;
using System.Xml;
using Brabefen.Entities;
using Microsoft.SharePoint;
using Brabefen.Replicator;

namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// Entity that represents a piece of field (column) information.
    /// </summary>
    [Serializable]
    public class ppField : EntityBase
    {
        #region Constants

        /// <summary>
        /// Default element name, which SaveToXML turns into "rep:PPField".
        /// </summary>
        private const string PP_FIELD_ELEMENT_NAME = "PPField";
        private const string INTERNAL_NAME_ATTRIBUTE_NAME = "InternalName";
        private const string TITLE_ATTRIBUTE_NAME = "Title";
        private const string SOURCE_INTERNAL_NAME_ATTRIBUTE_NAME = "SourceInternalName";
        private const string SOURCE_TITLE_ATTRIBUTE_NAME = "SourceTitle";
        private const string SOURCE_STATIC_NAME_ATTRIBUTE_NAME = "SourceStaticName";
        private const string PARENT_LIST_ELEMENT_NAME = "ParentList";

        #endregion

        #region Fields

// ReSharper disable InconsistentNaming

        [NonSerialized]
        private ReplicatorListEntity _repList;
        /// <summary>
        /// The parent list that is written to and read from XML, and the one the SPField
        /// constructor sets.
        /// </summary>
        private ReplicatorListEntity _parentList;
        /// <summary>
        /// Starts empty, and LoadXML leaves it empty when the matching attribute is absent.
        /// </summary>
        private string _internalName = String.Empty;
        private string _title = String.Empty;
        private string _sourceInternalName = String.Empty;
        private string _sourceTitle = String.Empty;
        private string _sourceStaticName = String.Empty;

        #endregion

        #region Properties
        /// <summary>
        /// The list that the ppField belongs to.
        /// </summary>
        public ReplicatorListEntity List
        {
            // Backed by _repList, which neither constructor nor LoadXML sets and SaveToXML does
            // not write.
            get { return _repList; }
            set { _repList = value; }
        }
// ReSharper restore InconsistentNaming

        /// <summary>
        ///     Default Constructor.
        /// </summary>
        public ppField()
        {
        }

        /// <summary>
        ///     User Constructor.
        /// </summary>
        /// <param name="List">ListEntity that becomes the parent list of the field</param>
        /// <param name="spField">Source SPField to base entity on</param>
        public ppField(ReplicatorListEntity List, Microsoft.SharePoint.SPField spField)
        {
            // Only the source names are copied from the SPField. InternalName and Title stay empty
            // until assigned, and spField must not be null.
            _sourceInternalName = spField.InternalName;
            _sourceTitle = spField.Title;
            _sourceStaticName = spField.StaticName;
            // The List argument becomes ParentList, not the List property.
            _parentList = List;
        }

        public string InternalName
        {
            get { return _internalName; }
            set { _internalName = value; }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public string SourceInternalName
        {
            get { return _sourceInternalName; }
            set { _sourceInternalName = value; }
        }

        public string SourceTitle
        {
            get { return _sourceTitle; }
            set { _sourceTitle = value; }
        }

        public string SourceStaticName
        {
            get { return _sourceStaticName; }
            set { _sourceStaticName = value; }
        }

        public ReplicatorListEntity ParentList
        {
            get { return _parentList; }
            set { _parentList = value; }
        }
        #endregion

        /// <summary>
        ///     Saves the current entity to an xml element container.
        /// </summary>
        public override System.Xml.XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // Examples: ElementName null gives "rep:PPField", "Field" gives "rep:Field", and
            // "x:Field" is kept unchanged.
            string name = PP_FIELD_ELEMENT_NAME;
            if (!string.IsNullOrEmpty(ElementName))
                name = ElementName;

            // A name that already contains a colon is treated as prefixed and left as it is.
            if (name.IndexOf(':') == -1)
            {
                name = string.Format("{0}:{1}", "rep", name);
            }

            // The base class creates the element; the attributes are added afterwards whatever the
            // value of SaveContents.
            XmlElement newElement = base.SaveToXML(XmlDoc, XmlNamespace, name, SchemaVersion, SaveContents);

            // All five name attributes are always written, so LoadXML normally finds each of them.
            newElement.Attributes.Append(XmlDoc.CreateAttribute(INTERNAL_NAME_ATTRIBUTE_NAME)).Value = InternalName;
            newElement.Attributes.Append(XmlDoc.CreateAttribute(TITLE_ATTRIBUTE_NAME)).Value = Title;
            newElement.Attributes.Append(XmlDoc.CreateAttribute(SOURCE_INTERNAL_NAME_ATTRIBUTE_NAME)).Value = SourceInternalName;
            newElement.Attributes.Append(XmlDoc.CreateAttribute(SOURCE_TITLE_ATTRIBUTE_NAME)).Value = SourceTitle;
            newElement.Attributes.Append(XmlDoc.CreateAttribute(SOURCE_STATIC_NAME_ATTRIBUTE_NAME)).Value = SourceStaticName;

            // The parent list is written without its contents and is left out when null.
            if (ParentList != null)
            {
                string parentListElementName = string.Format("{0}:{1}", "rep", PARENT_LIST_ELEMENT_NAME);
                XmlElement parentListElement = ParentList.SaveToXML(XmlDoc, XmlNamespace, parentListElementName, SchemaVersion, false);
                newElement.AppendChild(parentListElement);
            }
            return newElement;
        }    

    /// <summary>
    ///     Loads content from the xml container into the current entity.
    /// </summary>
    public override void LoadXML(System.Xml.XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
            {
                // The base class loads its part first; this override then reads the field-specific
                // attributes.
                base.LoadXML(Element, LoadContents, EntityFactory);

                // Each attribute is optional, and a missing one keeps the value the field already
                // holds.
                if (Element.Attributes[INTERNAL_NAME_ATTRIBUTE_NAME] != null)
                {
                    _internalName = Element.Attributes[INTERNAL_NAME_ATTRIBUTE_NAME].Value;
                }

                if (Element.Attributes[TITLE_ATTRIBUTE_NAME] != null)
                {
                    _title = Element.Attributes[TITLE_ATTRIBUTE_NAME].Value;
                }

                if (Element.Attributes[SOURCE_INTERNAL_NAME_ATTRIBUTE_NAME] != null)
                {
                    _sourceInternalName = Element.Attributes[SOURCE_INTERNAL_NAME_ATTRIBUTE_NAME].Value;
                }

                if (Element.Attributes[SOURCE_TITLE_ATTRIBUTE_NAME] != null)
                {
                    _sourceTitle = Element.Attributes[SOURCE_TITLE_ATTRIBUTE_NAME].Value;
                }

                if (Element.Attributes[SOURCE_STATIC_NAME_ATTRIBUTE_NAME] != null)
                {
                    _sourceStaticName = Element.Attributes[SOURCE_STATIC_NAME_ATTRIBUTE_NAME].Value;
                }

                // Looks the child up by the qualified name that SaveToXML gives it.
                string parentListElementName = string.Format("{0}:{1}", "rep", PARENT_LIST_ELEMENT_NAME);
                if (Element[parentListElementName] != null)
                {
                    XmlElement parentListElement = Element[parentListElementName];
                    // Replaces any existing parent with a new ReplicatorListEntity and passes
                    // LoadContents on, although saving wrote the parent without contents.
                    ReplicatorListEntity parentList = new ReplicatorListEntity();
                    parentList.LoadXML(parentListElement, LoadContents, EntityFactory);
                    // Assigns the backing field directly; the List property is not touched.
                    _parentList = parentList;
                }

            }

    }
}
