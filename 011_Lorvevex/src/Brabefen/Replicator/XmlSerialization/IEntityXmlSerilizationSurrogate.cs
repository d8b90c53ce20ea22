/*
 * Contracts for writing an entity to an XML element and reading it back through an entity factory.
 * A root contract exposes the XML schema set.
 */
using System.Xml;
using System.Xml.Schema;
using Brabefen.Entities;

namespace Brabefen.Replicator.XmlSerialization
{
    internal interface IEntityXmlSerilizationSurrogate
    {
        XmlElement saveToXml(IEntity entity, XmlDocument XmlDoc, string XmlNamespace, string ElementName, bool SaveContents);
        object loadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory);
    }

    internal interface IEntityXmlSerilizationSurrogateRoot
    {
        XmlSchemaSet XmlSchema { get; }
    }
}
