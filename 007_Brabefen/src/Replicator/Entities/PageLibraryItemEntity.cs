using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
	/// <summary>
	/// Entity that represents an aspx page in a SharePoint library.
	/// </summary>
	[Serializable]
	public class PageLibraryItemEntity : ReplicatorListItemEntity
	{
		#region Constants

		public const string ENTITY_ELEMENT_NAME = "PageLibraryItemEntity";
		public const int EntityEventId = 13;

		private const string IS_WIKI_ATTRIBUTE_NAME = "IsWiki";
		private const string WEB_PART_PAGE_ELEMENT_NAME = "WebPartPageFile";

		#endregion

		#region Fields

		/// <summary>
		/// This enum is not used anywhere in the class shown here.
		/// </summary>
		internal enum WebPartEventSettings
		{
			TreatUnSupportedAsErrors = 0,
			ProcessUnSupportedWebParts = 1
		}

		#endregion

		#region Properties

		/// <summary>
		/// Whether the page is a wiki page, if known
		/// </summary>
		public bool? IsWiki { get; set; }

		public LookAndFeel.WebPartPageEntity WebPartPageFile { get; set; }
		
		#endregion

		/// <summary>
		/// Attempts to save the replicator page library item (brabefen) format of data to an xml file.
		/// </summary>
		/// <param name="XmlDoc">The xml document referenced to save the data to</param>
		/// <param name="XmlNamespace">The namespace we should be saving the information to</param>
		/// <param name="ElementName">The element name being saved to</param>
		/// <param name="SchemaVersion">Development was not clear, but refers to the brabefen schema version being saved under.</param>
		/// <returns>The xml element containing all of the exported values.</returns>
		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			var newElement = base.SaveToXML(XmlDoc, XmlNamespace, String.IsNullOrEmpty(ElementName) ? ENTITY_ELEMENT_NAME : ElementName, SchemaVersion, SaveContents);

			if (SaveContents)
			{
				// IsWiki is only written when it is known. When the attribute is absent, IsWiki
				// stays null on load.
				if (IsWiki.HasValue)
				{
					newElement.Attributes.Append(XmlDoc.CreateAttribute(IS_WIKI_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(IsWiki.Value);
				}

				// Web part page data is only saved for schema 3 and above. Loading does not check
				// the schema and reads the element whenever it is present.
				if (SchemaVersion > 2)
				{
					string elementName = string.Format("{0}:{1}", "rep", WEB_PART_PAGE_ELEMENT_NAME);
					if (WebPartPageFile != null)
					{
						newElement.AppendChild(WebPartPageFile.SaveToXML(XmlDoc, XmlNamespace, elementName, SchemaVersion, SaveContents));
					}
				}
			}
			return newElement;
		}

		/// <summary>
		/// Attempts to load all details from the xml element into the the page item object.
		/// </summary>
		/// <param name="Element">An xml element holding the export config details.</param>
		/// <param name="LoadContents">Whether to load the content from the xml element</param>
		/// <param name="EntityFactory">A class managing creating the entity from the xml element</param>
		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);

			if (LoadContents)
			{
				if (Element.Attributes[IS_WIKI_ATTRIBUTE_NAME] != null)
				{
					IsWiki = XmlConvert.ToBoolean(Element.Attributes[IS_WIKI_ATTRIBUTE_NAME].Value);
				}

				string elementName = string.Format("{0}:{1}", "rep", WEB_PART_PAGE_ELEMENT_NAME);
				if (Element[elementName] != null)
				{
                    // An existing WebPartPageFile is reused and loaded over. Otherwise the factory
                    // creates one by the name "WebPartPageEntity".
                    if (WebPartPageFile == null)
                    {
                        WebPartPageFile = (LookAndFeel.WebPartPageEntity)EntityFactory.CreateEntity("WebPartPageEntity");
                    }

					WebPartPageFile.LoadXML(Element[elementName], LoadContents, EntityFactory);
				}
			}
		}
	}
}
