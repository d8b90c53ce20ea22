/*
 * Gives the InfoPath entities one way to write and read their children. Names without a prefix get
 * the rep prefix. Null values, entities and lists write nothing, and the readers return null when
 * the child is absent, so each value round-trips, null included. Child entities are always saved
 * and loaded with their contents, whatever flag the caller itself was given.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities.InfoPath
{
    /// <summary>
    /// XML helpers shared by the InfoPath entities: child elements in the rep namespace, child
    /// entities and lists of child entities.
    /// </summary>
    internal static class InfoPathXml
    {
        internal const string PREFIX = "rep";

        /// <summary>
        /// A name that holds a colon is taken as already qualified and kept, so the call can be
        /// repeated: "Fields" gives "rep:Fields", and "rep:Fields" stays as it is.
        /// </summary>
        internal static string QualifiedName(string ElementName)
        {
            return ElementName.IndexOf(':') == -1 ? string.Format("{0}:{1}", PREFIX, ElementName) : ElementName;
        }

        internal static void AppendText(XmlDocument XmlDoc, XmlElement Parent, string XmlNamespace, string ElementName, string Value)
        {
            if (Value == null)
                return;
            XmlElement element = XMLHelpers.CreateElement(XmlDoc, QualifiedName(ElementName), XmlNamespace);
            element.InnerText = Value;
            Parent.AppendChild(element);
        }

        internal static string ReadText(XmlElement Parent, string ElementName)
        {
            // The XmlNode indexer finds the first child element with this exact qualified name, so
            // a child written under another prefix is not found.
            XmlElement element = Parent[QualifiedName(ElementName)];
            return element == null ? null : element.InnerText;
        }

        internal static void AppendEntity(XmlDocument XmlDoc, XmlElement Parent, string XmlNamespace, string ElementName, IEntity Entity, short SchemaVersion)
        {
            if (Entity != null)
                Parent.AppendChild(Entity.SaveToXML(XmlDoc, XmlNamespace, QualifiedName(ElementName), SchemaVersion, true));
        }

        /// <summary>
        /// The new() constraint lets a fresh entity be built and then filled from the element; for
        /// a missing child the result is default(T), which is null when T is a class.
        /// </summary>
        internal static T ReadEntity<T>(XmlElement Parent, string ElementName, IEntityFactory EntityFactory) where T : IEntity, new()
        {
            XmlElement element = Parent[QualifiedName(ElementName)];
            if (element == null)
                return default(T);
            T entity = new T();
            entity.LoadXML(element, true, EntityFactory);
            return entity;
        }

        /// <summary>
        /// A null list writes nothing, an empty list an empty element, so the two stay apart
        /// when read back.
        /// </summary>
        internal static void AppendList<T>(XmlDocument XmlDoc, XmlElement Parent, string XmlNamespace, string ListElementName, string ItemElementName, List<T> Items, short SchemaVersion) where T : IEntity
        {
            if (Items == null)
                return;
            XmlElement listElement = XMLHelpers.CreateElement(XmlDoc, QualifiedName(ListElementName), XmlNamespace);
            foreach (T item in Items)
                listElement.AppendChild(item.SaveToXML(XmlDoc, XmlNamespace, QualifiedName(ItemElementName), SchemaVersion, true));
            Parent.AppendChild(listElement);
        }

        internal static List<T> ReadList<T>(XmlElement Parent, string ListElementName, IEntityFactory EntityFactory) where T : IEntity, new()
        {
            XmlElement listElement = Parent[QualifiedName(ListElementName)];
            if (listElement == null)
                return null;
            List<T> items = new List<T>();
            // Only element children are loaded, so whitespace and comments inside the list are
            // skipped; the item element names are not checked.
            foreach (XmlNode node in listElement.ChildNodes)
            {
                XmlElement itemElement = node as XmlElement;
                if (itemElement == null)
                    continue;
                T item = new T();
                item.LoadXML(itemElement, true, EntityFactory);
                items.Add(item);
            }
            return items;
        }
    }
}
