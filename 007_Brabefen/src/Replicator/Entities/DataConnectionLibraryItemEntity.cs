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
			XmlElement OutEl = base.SaveToXML(XmlDoc, XmlNamespace, String.IsNullOrEmpty(ElementName) ? ENTITY_ELEMENT_NAME : ElementName, SchemaVersion, SaveContents);

			if (SaveContents)
			{
				if (!String.IsNullOrEmpty(SelectCommandListTitle))
					OutEl.AppendChild(XMLHelpers.CreateElement(XmlDoc, XML_PREFIX, "SelectCommandListTitle", XML_NAMESPACE)).InnerText = SelectCommandListTitle;

				if (SelectCommandWebUrl != null)
				{
					// Only this child is passed the bare property name; the other URL children
					// below get the prefixed "prefix:name" form, so both naming shapes reach
					// SPUrlEntity.SaveToXML.
					XmlElement content = SelectCommandWebUrl.SaveToXML(XmlDoc, XmlNamespace, "SelectCommandWebUrl", SchemaVersion, SaveContents);
					OutEl.AppendChild(content);
				}

				if (SelectCommandServiceUrl != null)
				{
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

				// Always written, even for the default value, so a load always finds it.
				OutEl.AppendChild(XMLHelpers.CreateElement(XmlDoc, XML_PREFIX, "ConnectionType", XML_NAMESPACE)).InnerText = ConnectionType.ToString();
			}

			return OutEl;
		}

		/// <summary>
		/// Absent children leave the matching property unchanged, so loading into a populated
		/// object merges rather than resets.
		/// </summary>
		public override void LoadXML(XmlElement Element, Boolean LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);

			if (LoadContents)
			{
				String key1 = String.Format("{0}:{1}", XML_PREFIX, "SelectCommandListTitle");
				if (Element[key1] != null)
					SelectCommandListTitle = Element[key1].InnerText;

				String key2 = String.Format("{0}:{1}", XML_PREFIX, "SelectCommandWebUrl");
				if (Element[key2] != null)
				{
					XmlElement key2Element = Element[key2];
					// An existing SPUrlEntity is reused and overwritten in place rather than
					// replaced.
					if (SelectCommandWebUrl == null)
						SelectCommandWebUrl = new SPUrlEntity();

					SelectCommandWebUrl.LoadXML(key2Element, LoadContents, EntityFactory);
				}

				String key3 = String.Format("{0}:{1}", XML_PREFIX, "SelectCommandServiceUrl");
				if (Element[key3] != null)
				{
					XmlElement key3Element = Element[key3];
					if (SelectCommandServiceUrl == null)
						SelectCommandServiceUrl = new SPUrlEntity();

					SelectCommandServiceUrl.LoadXML(key3Element, LoadContents, EntityFactory);
				}

				String key4 = String.Format("{0}:{1}", XML_PREFIX, "SelectCommandQuery");
				if (Element[key4] != null)
				{
					XmlElement key4Element = Element[key4];
					if (SelectCommandQuery == null)
						SelectCommandQuery = new SPUrlEntity();

					SelectCommandQuery.LoadXML(key4Element, LoadContents, EntityFactory);
				}

				String key5 = String.Format("{0}:{1}", XML_PREFIX, "UpdateCommandServiceUrl");
				if (Element[key5] != null)
				{
					XmlElement key5Element = Element[key5];
					if (UpdateCommandServiceUrl == null)
						UpdateCommandServiceUrl = new SPUrlEntity();

					UpdateCommandServiceUrl.LoadXML(key5Element, LoadContents, EntityFactory);
				}

				String key6 = String.Format("{0}:{1}", XML_PREFIX, "UpdateSubmitUrl");
				if (Element[key6] != null)
				{
					XmlElement key6Element = Element[key6];
					if (UpdateSubmitUrl == null)
						UpdateSubmitUrl = new SPUrlEntity();

					UpdateSubmitUrl.LoadXML(key6Element, LoadContents, EntityFactory);
				}

				String key7 = String.Format("{0}:{1}", XML_PREFIX, "UpdateFolderName");
				if (Element[key7] != null)
				{
					XmlElement key7Element = Element[key7];
					if (UpdateFolderName == null)
						UpdateFolderName = new SPUrlEntity();

					UpdateFolderName.LoadXML(key7Element, LoadContents, EntityFactory);
				}

				String key8 = String.Format("{0}:{1}", XML_PREFIX, "WsdlUrl");
				if (Element[key8] != null)
				{
					XmlElement key8Element = Element[key8];
					if (WsdlUrl == null)
						WsdlUrl = new SPUrlEntity();

					WsdlUrl.LoadXML(key8Element, LoadContents, EntityFactory);
				}

				// Enum.Parse is case-sensitive here and throws on any name not in ConnectionTypes,
				// so renaming a member breaks reading XML written before the rename.
				String key9 =String.Format("{0}:{1}", XML_PREFIX, "ConnectionType");
				if (Element[key9] != null)
					ConnectionType = (ConnectionTypes)Enum.Parse(typeof(ConnectionTypes), Element[key9].InnerText);
			}
		}

		#endregion

		#region Enums

		/// <summary>
		/// Saved by member name, not by number, so reordering members is harmless but renaming is
		/// not.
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
