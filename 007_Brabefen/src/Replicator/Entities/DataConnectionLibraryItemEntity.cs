/*
 * Holds the settings of a data connection list item and converts them to and from XML on top of
 * the base list item data. The settings are a connection type, a list title and several URL and
 * query parts, each of which is an SPUrlEntity. SaveToXML lets the base build the element, and
 * only when contents are requested it appends a child for each value that is set. LoadXML lets the
 * base read first and then fills only the values whose child elements are present, leaving the
 * others unchanged. Nested SPUrlEntity values are written and read by their own SaveToXML and
 * LoadXML.
 */
using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
	[Serializable]
	public class DataConnectionLibraryItemEntity : ReplicatorListItemEntity
	{
		#region Instance Variables

		public const int EntityEventId = 14;

		/// <summary>
		/// Element name used when SaveToXML is given a null or empty name.
		/// </summary>
		public const string ENTITY_ELEMENT_NAME = "DataConnectionLibraryItemEntity";

		#endregion

		#region Public Properties

		public string SelectCommandListTitle { get; set; }

		public SPUrlEntity SelectCommandWebUrl { get; set; }

		public SPUrlEntity SelectCommandServiceUrl { get; set; }

		public SPUrlEntity SelectCommandQuery { get; set; }

		public SPUrlEntity UpdateCommandServiceUrl { get; set; }

		public SPUrlEntity UpdateSubmitUrl { get; set; }

		public SPUrlEntity UpdateFolderName { get; set; }

		public SPUrlEntity WsdlUrl { get; set; }

		public ConnectionTypes ConnectionType { get; set; }

		#endregion

		#region Inhereted Members

		public override System.Xml.XmlElement SaveToXML(System.Xml.XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, Boolean SaveContents)
		{
			// The base builds the outer element, so every property below becomes one of its
			// children; a name supplied by the caller overrides ENTITY_ELEMENT_NAME.
			XmlElement OutEl = base.SaveToXML(XmlDoc, XmlNamespace, String.IsNullOrEmpty(ElementName) ? ENTITY_ELEMENT_NAME : ElementName, SchemaVersion, SaveContents);

			if (SaveContents)
			{
				// A null or empty title writes no element, so loading that XML into an existing
				// object leaves its title as it was.
				if (!String.IsNullOrEmpty(SelectCommandListTitle))
					OutEl.AppendChild(XMLHelpers.CreateElement(XmlDoc, XML_PREFIX, "SelectCommandListTitle", XML_NAMESPACE)).InnerText = SelectCommandListTitle;

				if (SelectCommandWebUrl != null)
				{
					// The nested entity builds its own element under the given name and inherits
					// the same schema version and contents flag.
					XmlElement content = SelectCommandWebUrl.SaveToXML(XmlDoc, XmlNamespace, "SelectCommandWebUrl", SchemaVersion, SaveContents);
					OutEl.AppendChild(content);
				}

				if (SelectCommandServiceUrl != null)
				{
					// Each of these nested URLs is named in the form prefix:Name, which is the
					// same key LoadXML uses to look it up.
					String key = String.Format("{0}:{1}", XML_PREFIX, "SelectCommandServiceUrl");
					XmlElement service = SelectCommandServiceUrl.SaveToXML(XmlDoc, XmlNamespace, key, SchemaVersion, SaveContents);
					OutEl.AppendChild(service);
				}

				if (SelectCommandQuery != null)
				{
					String key = String.Format("{0}:{1}", XML_PREFIX, "SelectCommandQuery");
					XmlElement service = SelectCommandQuery.SaveToXML(XmlDoc, XmlNamespace, key, SchemaVersion, SaveContents);
					OutEl.AppendChild(service);
				}

				if (UpdateCommandServiceUrl != null)
				{
					String key = String.Format("{0}:{1}", XML_PREFIX, "UpdateCommandServiceUrl");
					XmlElement service = UpdateCommandServiceUrl.SaveToXML(XmlDoc, XmlNamespace, key, SchemaVersion, SaveContents);
					OutEl.AppendChild(service);
				}

				if (UpdateSubmitUrl != null)
				{
					String key = String.Format("{0}:{1}", XML_PREFIX, "UpdateSubmitUrl");
					XmlElement service = UpdateSubmitUrl.SaveToXML(XmlDoc, XmlNamespace, key, SchemaVersion, SaveContents);
					OutEl.AppendChild(service);
				}

				if (UpdateFolderName != null)
				{
					String key = String.Format("{0}:{1}", XML_PREFIX, "UpdateFolderName");
					XmlElement service = UpdateFolderName.SaveToXML(XmlDoc, XmlNamespace, key, SchemaVersion, SaveContents);
					OutEl.AppendChild(service);
				}

				if (WsdlUrl != null)
				{
					String key = String.Format("{0}:{1}", XML_PREFIX, "WsdlUrl");
					XmlElement service = WsdlUrl.SaveToXML(XmlDoc, XmlNamespace, key, SchemaVersion, SaveContents);
					OutEl.AppendChild(service);
				}

				// Written whenever contents are saved, even at the default value, as the enum
				// member name from ToString (for example WebService); LoadXML parses that name
				// back.
				OutEl.AppendChild(XMLHelpers.CreateElement(XmlDoc, XML_PREFIX, "ConnectionType", XML_NAMESPACE)).InnerText = ConnectionType.ToString();
			}

			return OutEl;
		}

		public override void LoadXML(XmlElement Element, Boolean LoadContents, IEntityFactory EntityFactory)
		{
			// The base fields are read first even when LoadContents is false; the properties below
			// are read only when it is true.
			base.LoadXML(Element, LoadContents, EntityFactory);

			if (LoadContents)
			{
				// The string indexer of XmlElement returns the first child whose qualified name
				// matches, or null, which is why every read below is guarded by a null check.
				String selectCommandListTitleKey = String.Format("{0}:{1}", XML_PREFIX, "SelectCommandListTitle");
				if (Element[selectCommandListTitleKey] != null)
					SelectCommandListTitle = Element[selectCommandListTitleKey].InnerText;

				String selectCommandWebUrlKey = String.Format("{0}:{1}", XML_PREFIX, "SelectCommandWebUrl");
				if (Element[selectCommandWebUrlKey] != null)
				{
					XmlElement selectCommandWebUrlElement = Element[selectCommandWebUrlKey];
					// An existing instance is reused and loaded in place; a new one is created
					// only when the property is still null.
					if (SelectCommandWebUrl == null)
						SelectCommandWebUrl = new SPUrlEntity();

					SelectCommandWebUrl.LoadXML(selectCommandWebUrlElement, LoadContents, EntityFactory);
				}

				String selectCommandServiceUrlKey = String.Format("{0}:{1}", XML_PREFIX, "SelectCommandServiceUrl");
				if (Element[selectCommandServiceUrlKey] != null)
				{
					XmlElement selectCommandServiceUrlElement = Element[selectCommandServiceUrlKey];
					if (SelectCommandServiceUrl == null)
						SelectCommandServiceUrl = new SPUrlEntity();

					SelectCommandServiceUrl.LoadXML(selectCommandServiceUrlElement, LoadContents, EntityFactory);
				}

				String selectCommandQueryKey = String.Format("{0}:{1}", XML_PREFIX, "SelectCommandQuery");
				if (Element[selectCommandQueryKey] != null)
				{
					XmlElement selectCommandQueryElement = Element[selectCommandQueryKey];
					if (SelectCommandQuery == null)
						SelectCommandQuery = new SPUrlEntity();

					SelectCommandQuery.LoadXML(selectCommandQueryElement, LoadContents, EntityFactory);
				}

				String updateCommandServiceUrlKey = String.Format("{0}:{1}", XML_PREFIX, "UpdateCommandServiceUrl");
				if (Element[updateCommandServiceUrlKey] != null)
				{
					XmlElement updateCommandServiceUrlElement = Element[updateCommandServiceUrlKey];
					if (UpdateCommandServiceUrl == null)
						UpdateCommandServiceUrl = new SPUrlEntity();

					UpdateCommandServiceUrl.LoadXML(updateCommandServiceUrlElement, LoadContents, EntityFactory);
				}

				String updateSubmitUrlKey = String.Format("{0}:{1}", XML_PREFIX, "UpdateSubmitUrl");
				if (Element[updateSubmitUrlKey] != null)
				{
					XmlElement updateSubmitUrlElement = Element[updateSubmitUrlKey];
					if (UpdateSubmitUrl == null)
						UpdateSubmitUrl = new SPUrlEntity();

					UpdateSubmitUrl.LoadXML(updateSubmitUrlElement, LoadContents, EntityFactory);
				}

				String updateFolderNameKey = String.Format("{0}:{1}", XML_PREFIX, "UpdateFolderName");
				if (Element[updateFolderNameKey] != null)
				{
					XmlElement updateFolderNameElement = Element[updateFolderNameKey];
					if (UpdateFolderName == null)
						UpdateFolderName = new SPUrlEntity();

					UpdateFolderName.LoadXML(updateFolderNameElement, LoadContents, EntityFactory);
				}

				String wsdlUrlKey = String.Format("{0}:{1}", XML_PREFIX, "WsdlUrl");
				if (Element[wsdlUrlKey] != null)
				{
					XmlElement wsdlUrlElement = Element[wsdlUrlKey];
					if (WsdlUrl == null)
						WsdlUrl = new SPUrlEntity();

					WsdlUrl.LoadXML(wsdlUrlElement, LoadContents, EntityFactory);
				}

				String connectionTypeKey =String.Format("{0}:{1}", XML_PREFIX, "ConnectionType");
				if (Element[connectionTypeKey] != null)
					ConnectionType = (ConnectionTypes)Enum.Parse(typeof(ConnectionTypes), Element[connectionTypeKey].InnerText);
			}
		}

		#endregion

		#region Enums

		/// <summary>
		/// The kinds of data source a connection can point at; the XML stores the member names, not
		/// their numbers.
		/// </summary>
		public enum ConnectionTypes
		{
            SharePointList,
            SharePointLibrary,
            Database,
            XmlQuery,
            XmlSubmit,
            WebService,
            Rest
		}

		#endregion
	}
}
