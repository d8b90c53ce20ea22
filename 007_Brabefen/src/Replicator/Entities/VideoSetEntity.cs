using System;
using System.Xml;
using System.Collections.Generic;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
    /// <summary>
    /// A folder entity that also carries its video renditions, each with a codec, a label and a
    /// source URL entity.
    /// </summary>
    [Serializable]
    public class VideoSetEntity : ReplicatorFolderEntity
    {
        #region Inner Types
        [Serializable]
        public struct VideoRendition
        {
            #region Constructors
            public VideoRendition(string Codec, string Label)
            {
                _codec = Codec;
                _label = Label;
                // Every rendition made through this constructor gets a non-null Source. A
                // default(VideoRendition) has a null Source, and SaveToXML would throw on it.
                _source = new SPUrlEntity();
            }
            #endregion

            #region Properties
            public string Codec
            {
                get
                {
                    return _codec;
                }
                set
                {
                    _codec = value;
                }
            }

            public string Label
            {
                get
                {
                    return _label;
                }
                set
                {
                    _label = value;
                }
            }

            public SPUrlEntity Source
            {
                get
                {
                    return _source;
                }
                set
                {
                    _source = value;
                }
            }
            #endregion

            #region Fields
            private string _codec;
            private string _label;
            private SPUrlEntity _source;
            #endregion
        }
        #endregion

        #region Constants
        public const string ENTITY_ELEMENT_NAME = "VideoSetEntity";
        public const int EntityEventId = 2;
        #endregion

        #region Nested entities
        public List<VideoRendition> Renditions { get; set; }
        #endregion

        #region Housekeeping methods
        /// <summary>
        /// Saves the entity to the format described by the <paramref name="XmlNamespace"/> and <paramref name="SchemaVersion"/> parameters.
        /// </summary>
        /// <param name="XmlDoc">The <see cref="XmlDocument"/> to save the object to.</param>
        /// <param name="XmlNamespace">The XML Namespace with which to save the entity [must not be null]</param>
        /// <param name="ElementName">The name of the XML element; empty gives the entity's own element name.</param>
        /// <param name="SchemaVersion">Version of schema to use for saving entity to XML.</param>
        /// <param name="SaveContents">True if the renditions should be saved as well.</param>
        /// <returns>A serialized <see cref="XmlElement"/> containing the entity information in the specified format and schema version.</returns>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            XmlElement xmlNode = base.SaveToXML(XmlDoc, XmlNamespace, String.IsNullOrEmpty(ElementName) ? ENTITY_ELEMENT_NAME : ElementName, SchemaVersion, SaveContents);

            // Save contents if set to true
            if (SaveContents && Renditions != null)
            {
                // The Renditions container is written only when contents are saved and the list is
                // non-null. An empty list still writes an empty container.
                string renditionsName = string.Format("{0}:{1}", "rep", "Renditions");
                XmlElement renditionsNode = XMLHelpers.CreateElement(XmlDoc, renditionsName, XmlNamespace);

                foreach (VideoRendition rendition in Renditions)
                {
                    string renditionName = string.Format("{0}:{1}", "rep", "Rendition");
                    XmlElement renditionNode = XMLHelpers.CreateElement(XmlDoc, renditionName, XmlNamespace);

                    var codecAttribute = XmlDoc.CreateAttribute("Codec");
                    codecAttribute.Value = rendition.Codec;
                    renditionNode.Attributes.Append(codecAttribute);

                    var labelAttribute = XmlDoc.CreateAttribute("Label");
                    labelAttribute.Value = rendition.Label;
                    renditionNode.Attributes.Append(labelAttribute);

                    string sourceName = string.Format("{0}:{1}", "rep", "Source");
                    // The source is always saved with its contents, whatever SaveContents is, so
                    // the URL attributes it needs for LoadXML are always present.
                    renditionNode.AppendChild(rendition.Source.SaveToXML(XmlDoc, XmlNamespace, sourceName, SchemaVersion, true));

                    renditionsNode.AppendChild(renditionNode);
                }

                xmlNode.AppendChild(renditionsNode);
            }

            return xmlNode;
        }

        /// <summary>
        /// Loads an entity based on the <paramref name="Element"/>, and all of its children.
        /// </summary>
        /// <param name="Element">The XML element used for generating an instance of an <see cref="IEntity"/>.</param>
        /// <param name="LoadContents">True if the renditions should be loaded as well.</param>
        /// <param name="EntityFactory">An instance of an <see cref="IEntityFactory"/> used for creating new entities.</param>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, LoadContents, EntityFactory);

            if(LoadContents)
            {
                // Renditions
                string renditionsElementName = string.Format("{0}:{1}", "rep", "Renditions");
                if(Element[renditionsElementName] != null) {
                    // An existing list is appended to rather than replaced, so loading into the
                    // same instance twice duplicates the renditions.
                    if(Renditions == null) {
                        Renditions = new List<VideoRendition>();
                    }
                    
                    foreach(XmlElement renditionNode in Element[renditionsElementName].ChildNodes) {
                        // VideoRendition is a struct, so its fields are set on a local copy, and
                        // that copy is stored only when Add is called below.
                        var rendition = default(VideoRendition);
                        // The Codec and Label attributes are required; if either is missing, the
                        // indexer returns null and this line throws.
                        rendition.Codec = renditionNode.Attributes["Codec"].Value;
                        rendition.Label = renditionNode.Attributes["Label"].Value;

                        var source = new SPUrlEntity();
                        string sourceName = string.Format("{0}:{1}", "rep", "Source");
                        // If a Rendition has no Source child, the indexer passes null to LoadXML.
                        source.LoadXML(renditionNode[sourceName], true, EntityFactory);
                        rendition.Source = source;

                        Renditions.Add(rendition);
                    }
                }
            }
        }
        #endregion
    }
}
