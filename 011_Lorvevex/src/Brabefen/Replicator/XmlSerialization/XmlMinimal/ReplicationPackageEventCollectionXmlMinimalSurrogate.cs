/*
 * Converts a collection of replication package events to and from an Events element with one child
 * per event. Each child is handled by ControllerEventXmlMinimalSurrogate in both directions.
 * loadXML gathers the loaded events into a new collection built on a fresh Replicator and marks it
 * refreshed once every event has been added.
 */
using Brabefen.Entities;
using System.Xml;

using Lorvevex.Replicator.EventHandlers;
using Brabefen.Replicator;

namespace Brabefen.Replicator.XmlSerialization.XmlMinimal
{
    internal class ReplicationPackageEventCollectionXmlMinimalSurrogate : IEntityXmlSerilizationSurrogate
    {
        public ReplicationPackageEventCollectionXmlMinimalSurrogate() : base()
        {
        }

        #region loadXML
        public object loadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
            ReplicationPackageEventCollection events = new ReplicationPackageEventCollection(replicator, null, null, false);

            // Every child must be an element, and each one is loaded as a ControllerEvent with the
            // caller's LoadContents and factory passed through.
            foreach (XmlElement element in Element.ChildNodes)
            {               
                ReplicationPackageEvent scrEvent = new ControllerEvent();
                ControllerEventXmlMinimalSurrogate xmlSer = new ControllerEventXmlMinimalSurrogate();
                scrEvent = (Lorvevex.Replicator.EventHandlers.ControllerEvent) xmlSer.loadXML(element, LoadContents, EntityFactory);

                events.addObject(scrEvent);
            }

            events.markRefreshed();

            return events;
        }
        #endregion

        #region saveToXml
        public XmlElement saveToXml(IEntity entity, XmlDocument XmlDoc, string XmlNamespace, string ElementName, bool SaveContents)
        {
            ReplicationPackageEventCollection events = (ReplicationPackageEventCollection)entity;

            XmlElement element = XmlSerializationHelpers.CreateElement(XmlDoc, "Events", XmlNamespace);

            // Each event must be a ControllerEvent, because the controller surrogate casts to it.
            // ElementName is passed empty, and the old and new entity contents flags are fixed
            // inside that surrogate rather than taken from SaveContents.
            foreach (Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent scrEvent in events)
            {
                ControllerEventXmlMinimalSurrogate newXml = new ControllerEventXmlMinimalSurrogate();
                XmlElement childElement = newXml.saveToXml(scrEvent, XmlDoc, XmlNamespace, string.Empty, SaveContents);
                element.AppendChild(childElement);            
            }

            return element;
        }
        #endregion

    }
}
