/*
 * Holds a site's navigation settings (a URL, top bar and quick launch visibility, and two flags)
 * and round-trips them through attributes on an element built by the EntityBase serializer.
 * SaveToXML has the base create the element, then adds five attributes when contents are
 * requested. LoadXML has the base read first, then copies back whichever of those attributes are
 * present. Booleans go through XmlConvert, so they are written as "true" or "false" and parsed
 * back the same way. If contents are skipped on either side, these fields keep their prior values.
 */
using Brabefen.Entities;
using System;
using System.Linq;
using System.Xml;

namespace Brabefen.Replicator.Entities.LookAndFeel
{
    [Serializable]
    public class SiteNavigationDataEntity : EntityBase
    {
        /// <summary>
        /// Element name SaveToXML uses when the caller passes none.
        /// </summary>
        internal const string ENTITY_NAME = "SiteNavigationDataEntity";
        /// <summary>
        /// These attribute names are shared by SaveToXML and LoadXML, so renaming one stops LoadXML
        /// from reading XML written under the old name.
        /// </summary>
        private const string IS_PUB_SITE_ATTRIBUTE_NAME = "IsPubSite";
        private const string URL_ATTRIBUTE_NAME = "URL";
        private const string TOP_NAVIGATION_VISIBLE_ATTRIBUTE_NAME = "TopBarNavigationVisible";
        private const string QUICK_LAUNCH_VISIBLE_ATTRIBUTE_NAME = "QuickLaunchVisible";
        private const string IS_FILE_ATTRIBUTE_NAME = "IsFile";

        /// <summary>
        /// These defaults remain after LoadXML whenever the matching attribute is missing, so a
        /// fresh instance loaded from a bare element reads as all flags false and an empty URL.
        /// </summary>
        private bool _TopBarNavigationVisible = false;
        private bool _QuickLaunchVisible = false;
        private string _URL = string.Empty;
        private bool _IsPubSite = false;
        private bool _IsFile = false;

        public string URL
        {
            get { return _URL; }
            set { _URL = value; }
        }

        public bool TopBarNavigationVisible
        {
            get { return _TopBarNavigationVisible; }
            set { _TopBarNavigationVisible = value; }
        }

        public bool QuickLaunchVisible
        {
            get { return _QuickLaunchVisible; }
            set { _QuickLaunchVisible = value; }
        }

        public bool IsPubSite
        {
            get { return _IsPubSite; }
            set { _IsPubSite = value; }
        }

        public bool IsFile
        {
            get { return _IsFile; }
            set { _IsFile = value; }
        }

        public SiteNavigationDataEntity()
        {
        }

        public override System.Xml.XmlElement SaveToXML(System.Xml.XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            // A null or empty ElementName falls back to the entity name, so passing "" gives an
            // element named SiteNavigationDataEntity.
            string ElementName2 = SiteNavigationDataEntity.ENTITY_NAME;

            if (!string.IsNullOrEmpty(ElementName))
            {
                ElementName2 = ElementName;
            }

            XmlElement nodeUDP = base.SaveToXML(XmlDoc, XmlNamespace, ElementName2, SchemaVersion, SaveContents);

            // Without SaveContents the element carries only what the base wrote.
            if (SaveContents)
            {
                nodeUDP.Attributes.Append(XmlDoc.CreateAttribute(IS_PUB_SITE_ATTRIBUTE_NAME)).Value = System.Xml.XmlConvert.ToString(IsPubSite);
                nodeUDP.Attributes.Append(XmlDoc.CreateAttribute(URL_ATTRIBUTE_NAME)).Value = URL;
                nodeUDP.Attributes.Append(XmlDoc.CreateAttribute(TOP_NAVIGATION_VISIBLE_ATTRIBUTE_NAME)).Value = System.Xml.XmlConvert.ToString(TopBarNavigationVisible);
                nodeUDP.Attributes.Append(XmlDoc.CreateAttribute(QUICK_LAUNCH_VISIBLE_ATTRIBUTE_NAME)).Value = System.Xml.XmlConvert.ToString(QuickLaunchVisible);
                nodeUDP.Attributes.Append(XmlDoc.CreateAttribute(IS_FILE_ATTRIBUTE_NAME)).Value = System.Xml.XmlConvert.ToString(IsFile);
            }
            return nodeUDP;
        }

        public override void LoadXML(System.Xml.XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // Base loading runs before this entity reads its own attributes.
            base.LoadXML(Element, LoadContents, EntityFactory);

            if (LoadContents)
            {
                if (Element.Attributes[IS_PUB_SITE_ATTRIBUTE_NAME] != null)
                {
                    // XmlConvert.ToBoolean accepts "true", "false", "1" or "0" and throws
                    // FormatException on other text such as "yes", which aborts the rest of the
                    // load.
                    IsPubSite = System.Xml.XmlConvert.ToBoolean(Element.Attributes[IS_PUB_SITE_ATTRIBUTE_NAME].Value);
                }

                if (Element.Attributes[URL_ATTRIBUTE_NAME] != null)
                {
                    // The URL is copied as-is, so an empty attribute replaces any earlier URL with
                    // an empty string.
                    URL = Element.Attributes[URL_ATTRIBUTE_NAME].Value;
                }

                if (Element.Attributes[TOP_NAVIGATION_VISIBLE_ATTRIBUTE_NAME] != null)
                {
                    TopBarNavigationVisible = System.Xml.XmlConvert.ToBoolean(Element.Attributes[TOP_NAVIGATION_VISIBLE_ATTRIBUTE_NAME].Value);
                }
                if (Element.Attributes[QUICK_LAUNCH_VISIBLE_ATTRIBUTE_NAME] != null)
                {
                    QuickLaunchVisible = System.Xml.XmlConvert.ToBoolean(Element.Attributes[QUICK_LAUNCH_VISIBLE_ATTRIBUTE_NAME].Value);
                }
                if (Element.Attributes[IS_FILE_ATTRIBUTE_NAME] != null)
                {
                    IsFile = System.Xml.XmlConvert.ToBoolean(Element.Attributes[IS_FILE_ATTRIBUTE_NAME].Value);
                }
            }
        }
    }
}
