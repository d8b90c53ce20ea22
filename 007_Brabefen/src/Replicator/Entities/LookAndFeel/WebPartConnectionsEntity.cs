#region Imports

using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

using Microsoft.SharePoint.WebPartPages;
using Brabefen.Entities;

#endregion

namespace Brabefen.Replicator.Entities.LookAndFeel
{
	/// <summary>
	/// This entity represents the connections between web parts that contain filters/connections
	/// </summary>
    [Serializable]
    public class WebPartConnectionsEntity : EntityBase, IPlatformEntity, IEnumerable
    {
		#region Fields

		/// <summary>
		/// The XML element indicating this type of entity
		/// </summary>
		private const string ENTITY_ELEMENT_NAME = "WebPartConnectionsEntity";
		/// <summary>
		/// The XML element containing the serialized web part connection data
		/// </summary>
		private const string WEB_PART_CONNECTION_ENTITY_ELEMENT_NAME = "WebPartConnection";

		/// <summary>
		/// The entity's platform entity
		/// </summary>
		[NonSerialized]
        private object _platformEntity;
		#endregion

		/// <summary>
		/// Create a new, empty instance of this entity.
		/// </summary>
        public WebPartConnectionsEntity()
        { }

        #region Properties

        public ArrayList Connections { get; set; }
        /// <summary>
        /// Get/set the platform entity that this entity represents
        /// </summary>
        public object PlatformEntity
        {
            get { return _platformEntity; }
            set { _platformEntity = value; }
        }

        #endregion

        #region Methods
		/// <summary>
		/// Serialize this entity into its XML representation
		/// </summary>
		/// <param name="XmlDoc">XML document to serialize this entity into</param>
		/// <param name="XmlNamespace">XML namespace to use (not necessarily applicable to all implementations)</param>
		/// <param name="ElementName">The node name to use when serializing this entity. For simplicity's
		/// sake, this MAY include the namespace prefix, ie., if specified "rep", then the name would
		/// be rep:ElementName</param>
		/// <param name="SchemaVersion">Version number of the schema required to serve this request</param>
		/// <param name="SaveContents">Whether to save the contents of this entity along with its
		/// metadata; this parameter is included because a given entity may or may not know how to
		/// serialize its fields. In those cases, this parameter will not apply.</param>
		/// <returns>XmlElement generated</returns>
		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string ThisElementName = ENTITY_ELEMENT_NAME;
			if (!String.IsNullOrEmpty(ElementName))
				ThisElementName = ElementName;

			if (ThisElementName.IndexOf(':') == -1)
				ThisElementName = String.Format("{0}:{1}", "rep", ThisElementName);

			// Child connection elements are appended only when SaveContents is true; otherwise the
			// element holds just what the base class writes.
			XmlElement toReturn = base.SaveToXML(XmlDoc, XmlNamespace, ThisElementName, SchemaVersion, SaveContents);

			if (SaveContents)
			{
				// Iterating through the enumerator tolerates a null Connections list. Every item
				// is cast to WebPartConnectionEntity, so any other item type throws
				// InvalidCastException here.
				foreach (WebPartConnectionEntity connection in this)
				{
					// Each child is named "WebPartConnection", and the connection entity adds the
					// "rep:" prefix because this name contains no colon.
					XmlElement thisConnectionNode = connection.SaveToXML(XmlDoc, XmlNamespace, WEB_PART_CONNECTION_ENTITY_ELEMENT_NAME, SchemaVersion, SaveContents);
					toReturn.AppendChild(thisConnectionNode);
				}
			}

			return toReturn;
		}

		/// <summary>
		/// Read a serialized entity from its XML representation
		/// </summary>
		/// <param name="Element">XML representation to reconstitute from</param>
		/// <param name="LoadContents">Whether to load the files' actual contents</param>
		/// <param name="EntityFactory">Entity factory to use when loading entities contained in this entity</param>
		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);

			if (LoadContents)
			{
                // Connections is replaced only when child nodes exist, so an element with no
                // children leaves any earlier list, or null, in place.
                if (Element.ChildNodes != null && Element.ChildNodes.Count > 0)
                    Connections = new ArrayList();
                //Load the Web part connections, if there are any
				foreach (XmlElement connectionNode in Element.ChildNodes)
				{
					// Each child is built by the factory from the name "WebPartConnectionEntity",
					// whatever the child element is named.
					IEntity connectionEntity = EntityFactory.CreateEntity("WebPartConnectionEntity");
					connectionEntity.LoadXML(connectionNode, LoadContents, EntityFactory);
					this.Connections.Add(connectionEntity);
				}
			}
		}

		#endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            // A null Connections list enumerates as empty instead of throwing.
            return (Connections ?? new ArrayList()).GetEnumerator();
        }

        #endregion
    }

	/// <summary>
	/// Custom comparison method to be used when ordering web parts in a zone by their zone indices
	/// </summary>
	public struct SortedWebPartEntry : IComparable<SortedWebPartEntry>
	{
		/// <summary>
		/// Index of this web part in its zone
		/// </summary>
		public int ZoneIndex;
		/// <summary>
		/// The ID of the zone this web part is contained in
		/// </summary>
		public string ZoneId;
		/// <summary>
		/// The Web part object
		/// </summary>
		public WebPartEntity WebPart;

		/// <summary>
		/// Perform the comparison between this sorted web part and the other
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public int CompareTo(SortedWebPartEntry other)
		{
			// Only ZoneIndex takes part in the ordering; ZoneId is ignored, so entries from
			// different zones that share an index compare as equal.
			return this.ZoneIndex.CompareTo(other.ZoneIndex);
		}
	}
}
