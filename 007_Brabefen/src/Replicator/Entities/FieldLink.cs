/*
 * Snapshot of a content type field link's settings plus the title and internal name of its field.
 * It is built either from a SharePoint SPFieldLink and SPField or from an IMetadataLinkEntity. All
 * values are read-only after construction, and UpdateLink writes the stored settings back onto a
 * live SPFieldLink.
 */
using System;

namespace Brabefen.Replicator.Entities
{
    [Serializable]
    public class FieldLink
    {
        #region Instance Variables

        protected String _name;

        protected String _title;

        protected String _displayName;

        protected bool _required;

        protected bool _hidden;

        protected String _customization;

        protected bool _readOnly;

        protected String _xml;

        /// <summary>
        /// Only these two fields start as String.Empty; the parameterless constructor leaves every
        /// other string null, including _xml, which UpdateLink reads.
        /// </summary>
        protected String _fieldTitle = String.Empty;

        protected String _fieldInternalName = String.Empty;

        #endregion

        #region Constructors

        public FieldLink()
        {
        }

        public FieldLink(String title, Microsoft.SharePoint.SPFieldLink Link,
            Microsoft.SharePoint.SPField Field)
        {
            _xml = Link.SchemaXml;
            _name = Link.Name;
            // The title comes from the caller, not from the link.
            _title = title;
            _displayName = Link.DisplayName;
            _required = Link.Required;
            _hidden = Link.Hidden;
            _customization = Link.Customization;
            _readOnly = Link.ReadOnly;

            // get the field info and store
            _fieldTitle = Field.Title;
            _fieldInternalName = Field.InternalName;
        }

        public FieldLink(Brabefen.Entities.IMetadataLinkEntity metadataLinkEntity)
        {
            _xml = metadataLinkEntity.Xml;
            _name = metadataLinkEntity.EntityName;
            _title = metadataLinkEntity.Title;
            _displayName = metadataLinkEntity.DisplayName;
            _required = metadataLinkEntity.Required;
            _hidden = metadataLinkEntity.Hidden;
            _customization = metadataLinkEntity.Customization;
            _readOnly = metadataLinkEntity.ReadOnly; 
            
            // get the field info and store
            _fieldTitle = metadataLinkEntity.FieldTitle;
            _fieldInternalName = metadataLinkEntity.FieldInternalName;
        }

        #endregion

        #region Public Properties

        public String Name
        {
            get { return _name; }
        }

        public String Title
        {
            get { return _title; }
        }

        public String Xml
        {
            get { return _xml; }
        }

        public String DisplayName
        {
            get { return _displayName; }
        }

        public bool Required
        {
            get { return _required; }
        }

        public bool Hidden
        {
            get { return _hidden; }
        }

        public String Customization
        {
            get { return _customization; }
        }

        public bool ReadOnly
        {
            get { return _readOnly; }
        }

        public String FieldTitle
        {
            get { return _fieldTitle; }
        }

        public String FieldInternalName
        {
            get { return _fieldInternalName; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Each setting is copied only when its name appears anywhere in the stored schema XML text
        /// and the live value differs, so settings missing from the schema keep the live link's
        /// values. The test is a plain substring match, so "Hidden" appearing inside other
        /// attribute text also counts. If _xml is null, the first Contains call throws
        /// NullReferenceException.
        /// </summary>
        public void UpdateLink(Microsoft.SharePoint.SPFieldLink link)
        {
            if ((_xml.Contains("DisplayName")) && (link.DisplayName != _displayName))
                link.DisplayName = _displayName;

            if ((_xml.Contains("Required")) && (link.Required != _required))
                link.Required = _required;

            if ((_xml.Contains("Hidden")) && (link.Hidden != _hidden))
                link.Hidden = _hidden;

            if ((_xml.Contains("Customization")) && (link.Customization != _customization))
                link.Customization = _customization;

            if ((_xml.Contains("ReadOnly")) && (link.ReadOnly != _readOnly))
                link.ReadOnly = _readOnly;
        }

        #endregion
    }
}
