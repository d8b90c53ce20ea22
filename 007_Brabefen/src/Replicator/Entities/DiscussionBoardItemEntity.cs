/*
 * Discussion board list item that records whether it is a root post and can carry its parent post.
 * It writes both to XML and reads them back after the base list item data. The parent is nested
 * inside the child's own element as another element named DiscussionBoardItemEntity.
 */
using System;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
	[Serializable]
	public class DiscussionBoardItemEntity : ReplicatorListItemEntity
	{
		#region Instance Variables

		public const int RootEntityEventId = 16;

		public const int ReplyEntityEventId = 17;

		public const string ENTITY_ELEMENT_NAME = "DiscussionBoardItemEntity";

		#endregion

		#region Constructors

		public DiscussionBoardItemEntity()
		{
		}

		#endregion

		#region Public Properties

		public bool IsRootPost { get; set; }

        public DiscussionBoardItemEntity ParentDiscussionBoardEntity { get; set; }

		#endregion

		#region Inhereted Members

		public override System.Xml.XmlElement SaveToXML(System.Xml.XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, Boolean SaveContents)
		{
			XmlElement OutEl = base.SaveToXML(XmlDoc, XmlNamespace, String.IsNullOrEmpty(ElementName) ? ENTITY_ELEMENT_NAME : ElementName, SchemaVersion, SaveContents);

			if (SaveContents)
			{
				// Always written when contents are saved, in the lowercase true or false form that
				// XmlConvert produces.
				OutEl.AppendChild(XMLHelpers.CreateElement(XmlDoc, XML_PREFIX, "IsRootPost", XML_NAMESPACE)).InnerText = XmlConvert.ToString(this.IsRootPost);

                // save the parent
			    if (ParentDiscussionBoardEntity != null)
			    {
			        // The parent is saved with SaveContents false, so neither its IsRootPost nor
			        // its own parent is written and the nesting stops after one level.
			        var parentElement = ParentDiscussionBoardEntity.SaveToXML(XmlDoc, XmlNamespace, ENTITY_ELEMENT_NAME,
			                                                                  SchemaVersion, false);
                    OutEl.AppendChild(parentElement);   
			    }
                
			}

			return OutEl;
		}
		
		public override void LoadXML(XmlElement Element, Boolean LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);

			if (LoadContents)
			{
				if (XMLHelpers.ElementExists(Element, "IsRootPost", "rep"))
					this.IsRootPost = XmlConvert.ToBoolean(XMLHelpers.GetElement(Element, "IsRootPost", "rep").InnerText);

                // load the parent discussion entity
			    if (XMLHelpers.ElementExists(Element, ENTITY_ELEMENT_NAME, XML_PREFIX))
			    {
			        // A new parent object is created on every load and read with LoadContents
			        // true, but it can only receive the fields that were written without contents.
			        ParentDiscussionBoardEntity = new DiscussionBoardItemEntity();
			        ParentDiscussionBoardEntity.LoadXML(XMLHelpers.GetElement(Element, ENTITY_ELEMENT_NAME, XML_PREFIX),
			                                            LoadContents, EntityFactory);
			    }
			}
		}

		#endregion
	}
}
