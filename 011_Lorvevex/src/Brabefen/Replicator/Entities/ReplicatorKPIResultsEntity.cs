/*
 * Carries one set of KPI results, with the farm, container, engine and evaluation time they belong
 * to, and converts it to and from a replicator XML element. SaveToXML lets the base class create
 * the element, then appends one prefixed child per field in a fixed order. LoadXML lets the base
 * class read its part, then reads the same children back by prefixed name and skips any that are
 * absent. Both methods use the same element-name constants, so renaming one changes both the XML
 * written and the XML expected.
 */
using System;
using System.Linq;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
    [Serializable]
    public class ReplicatorKPIResultsEntity : EntityBase
    {
        /// <summary>
        /// Default local name for the entity element, used when SaveToXML receives a null or empty
        /// ElementName.
        /// </summary>
        internal const string REPLICATOR_KPI_RESULTS_ENTITY_NAME = "KPIResultsEntity";

        /// <summary>
        /// Local names of the child elements; each is joined to the replicator namespace prefix
        /// both when writing and when looking up on load.
        /// </summary>
        internal const string OWNER_ID_ELEMENT_NAME = "OwnerId";
        internal const string CONTAINER_ID_ELEMENT_NAME = "ContainerId";
        internal const string FARM_ID_ELEMENT_NAME = "FarmId";
        internal const string ENGINE_NAME_ELEMENT_NAME = "EngineName";
        internal const string FARM_NAME_ELEMENT_NAME = "FarmName";
        internal const string LAST_EVALUATED_ELEMENT_NAME = "LastEvaluated";
        internal const string KPI_RESULTS_VERSION_ELEMENT_NAME = "KPIResultsVersion";
        internal const string KPI_RESULTS_ELEMENT_NAME = "KPIResults";

        public ReplicatorKPIResultsEntity()
        {
        }

        public string Name
        {
            get;
            set;
        }

        public string OwnerId
        {
            get;
            set;
        }

        public Guid ContainerId
        {
            get;
            set;
        }
        public Guid FarmId
        {
            get;
            set;
        }

        public string EngineName
        {
            get;
            set;
        }

        public string FarmName
        {
            get;
            set;
        }

        public DateTime LastEvaluated
        {
            get;
            set;
        }

        public int KPIResultsVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Stored as the element's text, so markup in the string is escaped on write and comes back
        /// as plain text on read, not as child elements.
        /// </summary>
        public string KPIResults
        {
            get;
            set;
        }

        public override XmlElement SaveToXML(XmlDocument XmlDoc,
                                             string XmlNamespace,
                                             string ElementName,
                                             short SchemaVersion,
                                             bool SaveContents)
        {
            string elementPrefix = Brabefen.Replicator.Constants.Xml.ReplicatorNamespacePrefix;

            string elementName = REPLICATOR_KPI_RESULTS_ENTITY_NAME;
            if (!string.IsNullOrEmpty(ElementName))
            {
                elementName = ElementName;
            }

            // The element is requested as prefix:name in the replicator V1 namespace, with the
            // schema version and SaveContents flag handed on to the base class.
            XmlElement xmlDataElement = base.SaveToXML(XmlDoc, Constants.Xml.ReplicatorV1Namespace, string.Format("{0}:{1}", elementPrefix, elementName), SchemaVersion, SaveContents);

            // Children are appended in this order after whatever the base class has written;
            // LoadXML looks each one up by name, so the order does not matter for loading.
            XmlElement ownerIdElem = xmlDataElement.AppendChild(XmlDoc.CreateElement(elementPrefix, OWNER_ID_ELEMENT_NAME, Constants.Xml.ReplicatorV1Namespace)) as XmlElement;
            ownerIdElem.InnerText = OwnerId;

            XmlElement containerIdElem = xmlDataElement.AppendChild(XmlDoc.CreateElement(elementPrefix, CONTAINER_ID_ELEMENT_NAME, Constants.Xml.ReplicatorV1Namespace)) as XmlElement;
            // XmlConvert writes the Guid in hyphenated form without braces, which
            // XmlConvert.ToGuid accepts on load.
            containerIdElem.InnerText = XmlConvert.ToString(ContainerId);

            XmlElement farmIdElem = xmlDataElement.AppendChild(XmlDoc.CreateElement(elementPrefix, FARM_ID_ELEMENT_NAME, Constants.Xml.ReplicatorV1Namespace)) as XmlElement;
            farmIdElem.InnerText = XmlConvert.ToString(FarmId);

            XmlElement engineNameElem = xmlDataElement.AppendChild(XmlDoc.CreateElement(elementPrefix, ENGINE_NAME_ELEMENT_NAME, Constants.Xml.ReplicatorV1Namespace)) as XmlElement;
            engineNameElem.InnerText = EngineName;

            XmlElement farmNameElem = xmlDataElement.AppendChild(XmlDoc.CreateElement(elementPrefix, FARM_NAME_ELEMENT_NAME, Constants.Xml.ReplicatorV1Namespace)) as XmlElement;
            farmNameElem.InnerText = FarmName;

            XmlElement lastEvaluatedElem = xmlDataElement.AppendChild(XmlDoc.CreateElement(elementPrefix, LAST_EVALUATED_ELEMENT_NAME, Constants.Xml.ReplicatorV1Namespace)) as XmlElement;
            // Fixed millisecond precision with no time-zone designator: a time of 12:30:05.1234567
            // is written as ...T12:30:05.123. Sub-millisecond ticks and the DateTime kind are
            // therefore lost on a round trip.
            lastEvaluatedElem.InnerText = XmlConvert.ToString(LastEvaluated, @"yyyy-MM-ddTHH:mm:ss.fff");

            XmlElement kpiResultsVersionElem = xmlDataElement.AppendChild(XmlDoc.CreateElement(elementPrefix, KPI_RESULTS_VERSION_ELEMENT_NAME, Constants.Xml.ReplicatorV1Namespace)) as XmlElement;
            kpiResultsVersionElem.InnerText = XmlConvert.ToString(KPIResultsVersion);

            XmlElement kpiResultsElem = xmlDataElement.AppendChild(XmlDoc.CreateElement(elementPrefix, KPI_RESULTS_ELEMENT_NAME, Constants.Xml.ReplicatorV1Namespace)) as XmlElement;
            kpiResultsElem.InnerText = KPIResults;

            return xmlDataElement;
        }

        /// <summary>
        /// Loads entity from xml element.
        /// </summary>
        /// <param name="Element"></param>
        /// <param name="LoadContents"></param>
        /// <param name="EntityFactory"></param>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            // Base fields are read first; the rest of the method reads only the direct children of
            // this element.
            base.LoadXML(Element, LoadContents, EntityFactory);

            // Each child is optional. A missing child leaves its property unchanged, which on a
            // new instance means null for strings, Guid.Empty, DateTime.MinValue or 0. The lookup
            // matches the qualified name, so a child that uses another prefix for the same
            // namespace is not found.
            if (Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, OWNER_ID_ELEMENT_NAME)] != null)
            {
                OwnerId = Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, OWNER_ID_ELEMENT_NAME)].InnerText;
            }

            if (Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, CONTAINER_ID_ELEMENT_NAME)] != null)
            {
                // Present but malformed text makes XmlConvert throw, which stops the load with the
                // earlier properties already set.
                ContainerId = XmlConvert.ToGuid(Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, CONTAINER_ID_ELEMENT_NAME)].InnerText);
            }

            if (Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, FARM_ID_ELEMENT_NAME)] != null)
            {
                FarmId = XmlConvert.ToGuid(Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, FARM_ID_ELEMENT_NAME)].InnerText);
            }

            if (Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, ENGINE_NAME_ELEMENT_NAME)] != null)
            {
                EngineName = Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, ENGINE_NAME_ELEMENT_NAME)].InnerText;
            }

            if (Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, FARM_NAME_ELEMENT_NAME)] != null)
            {
                FarmName = Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, FARM_NAME_ELEMENT_NAME)].InnerText;
            }

            if (Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, LAST_EVALUATED_ELEMENT_NAME)] != null)
            {
                LastEvaluated = XmlConvert.ToDateTime(Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, LAST_EVALUATED_ELEMENT_NAME)].InnerText);
            }

            if (Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, KPI_RESULTS_VERSION_ELEMENT_NAME)] != null)
            {
                // Text that is not an integer, or lies outside the Int32 range, throws here.
                KPIResultsVersion = XmlConvert.ToInt32(Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, KPI_RESULTS_VERSION_ELEMENT_NAME)].InnerText);
            }

            if (Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, KPI_RESULTS_ELEMENT_NAME)] != null)
            {
                KPIResults = Element[string.Format("{0}:{1}", Constants.Xml.ReplicatorNamespacePrefix, KPI_RESULTS_ELEMENT_NAME)].InnerText;
            }
        }

    }

}
