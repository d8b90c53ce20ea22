/*
 * Holds the settings of a content type and turns them into an XML element and back. SaveToXML
 * first gets the base element and then appends one child per setting. It then appends the InfoPath
 * template. LoadXML reads each child back only when that child is present, so a missing element
 * leaves the property unchanged. The InfoPath template can come from a legacy object set through
 * LegacyInfoPathTemplate; it is converted on the first read of InfoPathTemplate and then cached.
 * PlatformEntity carries an object that binary serialization skips.
 */
using System;
using System.Xml;
using Brabefen.Entities;
using Brabefen.Entities.SOM;
using Brabefen.Replicator.Utilities.InfoPath;

namespace Brabefen.Replicator.Entities
{
	/// <summary>
	/// ContentTypeEntity describes a SharePoint content type.
	/// </summary>
	[Serializable]
	public class ReplicatorContentTypeEntity: EntityBase, IPlatformEntity, IContentTypeEntity
	{
		#region Constants
		/// <summary>
		/// Default element name, used by SaveToXML whenever the caller passes a null or empty
		/// ElementName.
		/// </summary>
		public const string ENTITY_ELEMENT_NAME = "ContentTypeEntity";
		/// <summary>
		/// Child element name used both to write the template and, on load, as the first name tried
		/// before the prefixed legacy name.
		/// </summary>
		public const string INFO_PATH_TEMPLATE_ELEMENT_NAME = "InfoPathTemplate";
		#endregion

		#region Variables

		/// <summary>
		/// Backing field for ContentTypeId; unlike most settings, SaveToXML writes it even when
		/// SaveContents is false.
		/// </summary>
		protected string _contentTypeId;
		/// <summary>
		/// The template bytes are left out of binary serialization; in XML they travel as Base64
		/// text.
		/// </summary>
		[NonSerialized]
		public byte[] _documentTemplate;

		[NonSerialized] private InfoPathTemplate _legacyInfoPathTemplate; //For v7.1 srz, whose byte array will be converted to this type and saved as InfoPathTemplate entity
		private InfoPath.InfoPathTemplate		 _infoPathTemplate; //For 7.2+ srz

		[NonSerialized]
		private object _platformEntity = null;
		#endregion

		#region Properties

		public string ContentTypeId
		{
			get { return _contentTypeId; }
			set { _contentTypeId = value; }
		}
		public string ParentName { get; set; }
		public Guid FeatureId { get; set; }
		public bool ReadOnly { get; set; }
		public bool Hidden { get; set; }
		public string Group { get; set; }
		public string Description { get; set; }
		public IMetadataLinkEntity[] MetadataLinks { get; set; }
        public bool RequireClientRenderingOnNew { get; set; }

		public string DocumentTemplateUrl { get; set; }

		public string DocumentTemplateName { get; set; }

		public byte[] DocumentTemplate
		{
			get { return _documentTemplate; }
			set { _documentTemplate = value; }
		}

		/// <summary>
		/// Write-only: the value is only used by the InfoPathTemplate getter, and only while no
		/// current-form template has been set.
		/// </summary>
		public InfoPathTemplate LegacyInfoPathTemplate { set { _legacyInfoPathTemplate = value; } }

		/// <summary>
		/// Typed as object, but the setter casts to InfoPath.InfoPathTemplate, so assigning any
		/// other type throws InvalidCastException.
		/// </summary>
		public object InfoPathTemplate
		{
			get
			{
#pragma warning disable CS0618 // Type or member is obsolete
				// Lazy conversion: when only the legacy template exists, it is converted once, and
				// the result is stored so later reads reuse it.
				if (_infoPathTemplate == null && _legacyInfoPathTemplate != null)
#pragma warning restore CS0618 // Type or member is obsolete
				{
#pragma warning disable CS0618 // Type or member is obsolete
					_infoPathTemplate = _legacyInfoPathTemplate.GetInfoPathTemplateEntity();
#pragma warning restore CS0618 // Type or member is obsolete
                }
                return _infoPathTemplate;
			}
			set { _infoPathTemplate = (InfoPath.InfoPathTemplate) value; }
		}

        public bool NewDocumentControlSet { get; set; }
        public string NewDocumentControl { get; set; }

        public string[] DocSetContentTypeIds { get; set; }
        public string[] SharedColumns { get; set; }
        public string[] SharedWelcomeColumns { get; set; }

        public IDefaultDocumentEntity[] DefaultDocuments { get; set; }

		#endregion

		#region Construction
		/// <summary>
		/// Create an instance of ContentTypeEntity.
		/// </summary>
		public ReplicatorContentTypeEntity() {}
		#endregion

		#region XML
		/// <summary>
		/// Serialize the object state to XML.
		/// </summary>
		/// <param name="XmlDoc">
		/// XmlDocument which will be used when creating elements.
		/// </param>
		/// <param name="XmlNamespace">
		/// Namespace to which this element will be assigned.
		/// </param>
		/// <param name="ElementName">
		/// Name of element. If null, default is ContentTypeEntity.
		/// </param>
		/// <param name="SchemaVersion">Identifies the schema version of the serialized XML document.</param>
		/// <param name="SaveContents">Identifies whether the full state of the entity should be serialized (metadata only if false).</param>
		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			// Example: ElementName null or "" gives "ContentTypeEntity", while ElementName "CT"
			// gives an element named "CT".
			string sElementName = ENTITY_ELEMENT_NAME;
			if (!string.IsNullOrEmpty(ElementName)) sElementName = ElementName;

			// The base class creates the element; every later child is appended to it, so the base
			// content comes first in document order.
			XmlElement xeNode = base.SaveToXML(XmlDoc, XmlNamespace, sElementName, SchemaVersion, SaveContents);

			//Content type ID is required for 6.x destination parsing.
			if(!string.IsNullOrEmpty(ContentTypeId))
			{
				// The ContentTypeId child sits outside the SaveContents check, so a metadata-only
				// save still carries the id.
				XmlNode xeContentTypeId = xeNode.AppendChild(XMLHelpers.CreateElement(XmlDoc, "ContentTypeId", "urn:Brabefen-Entities/1"));
				xeContentTypeId.InnerText = ContentTypeId;
			}

			// Everything in this block is written only for a full save; LoadXML has no matching
			// LoadContents check, because it simply reads whatever children exist.
			if(SaveContents)
			{
				if(!string.IsNullOrEmpty(ParentName))
				{
					XmlNode xeParentName = xeNode.AppendChild(XMLHelpers.CreateElement(XmlDoc, "ParentName", "urn:Brabefen-Entities/1"));
					xeParentName.InnerText = ParentName;
				}

				// Guid.Empty is treated as "no feature", and no element is written for it; on
				// load, an absent FeatureId leaves the property at its current value.
				if(FeatureId != Guid.Empty)
				{
					XmlNode xeFeatureId = xeNode.AppendChild(XMLHelpers.CreateElement(XmlDoc, "FeatureId", "urn:Brabefen-Entities/1"));
					xeFeatureId.InnerText = XmlConvert.ToString(FeatureId);
				}

				XmlNode xeReadOnly = xeNode.AppendChild(XMLHelpers.CreateElement(XmlDoc, "ReadOnly", "urn:Brabefen-Entities/1"));
				// XmlConvert writes lowercase "true"/"false"; LoadXML reads these back with
				// bool.Parse, which ignores case.
				xeReadOnly.InnerText = XmlConvert.ToString(ReadOnly);
				
				XmlNode xeHidden = xeNode.AppendChild(XMLHelpers.CreateElement(XmlDoc, "Hidden", "urn:Brabefen-Entities/1"));
				xeHidden.InnerText = XmlConvert.ToString(Hidden);
				
				XmlNode xeGroup = xeNode.AppendChild(XMLHelpers.CreateElement(XmlDoc, "Group", "urn:Brabefen-Entities/1"));
				xeGroup.InnerText = Group;
				
				XmlNode xeDescription = xeNode.AppendChild(XMLHelpers.CreateElement(XmlDoc, "Description", "urn:Brabefen-Entities/1"));
				xeDescription.InnerText = Description;

				// A null array writes no dictionary element, while an empty array writes an empty
				// one; on load, the empty one becomes a zero-length array rather than null.
				if (MetadataLinks != null)
				{
					XmlElement xeMetadataLinkDictionary = XMLHelpers.CreateElement(XmlDoc, "MetadataLinkDictionary", "urn:Brabefen-Entities/1");
					xeNode.AppendChild(xeMetadataLinkDictionary);
					// The foreach casts each IMetadataLinkEntity to MetadataLinkEntity, so an
					// element of any other implementing type throws InvalidCastException here.
					foreach(MetadataLinkEntity mle in MetadataLinks)
					{
						// An empty element name makes each link use its own default name; LoadXML
						// depends on that name to ask the factory for the right entity type.
						xeMetadataLinkDictionary.AppendChild(mle.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", string.Empty, SchemaVersion, true));
					}
				}

				XmlNode xeRequireClientRenderingOnNew = xeNode.AppendChild(XMLHelpers.CreateElement(XmlDoc, "RequireClientRenderingOnNew", "urn:Brabefen-Entities/1"));
				xeRequireClientRenderingOnNew.InnerText = XmlConvert.ToString(RequireClientRenderingOnNew);

				XmlNode xeDocumentTemplateUrl = xeNode.AppendChild(XMLHelpers.CreateElement(XmlDoc, "DocumentTemplateUrl", "urn:Brabefen-Entities/1"));
				xeDocumentTemplateUrl.InnerText = DocumentTemplateUrl;

				// This is the file name of the document template.
				XmlNode xeDocumentTemplateName = xeNode.AppendChild(XMLHelpers.CreateElement(XmlDoc, "DocumentTemplateName", "urn:Brabefen-Entities/1"));
				xeDocumentTemplateName.InnerText = DocumentTemplateName;

				// As with MetadataLinks, a null template writes no element. An empty array writes
				// an element with empty text, which decodes back to an empty array.
				if (DocumentTemplate != null)
				{
					XmlNode xeDocumentTemplate = xeNode.AppendChild(XMLHelpers.CreateElement(XmlDoc, "DocumentTemplate", "urn:Brabefen-Entities/1"));
					xeDocumentTemplate.InnerText = Convert.ToBase64String(DocumentTemplate);
				}

				XmlNode xeNewDocumentControlSet = xeNode.AppendChild(XMLHelpers.CreateElement(XmlDoc, "NewDocumentControlSet", "urn:Brabefen-Entities/1"));
				xeNewDocumentControlSet.InnerText = XmlConvert.ToString(NewDocumentControlSet);

				XmlNode xeNewDocumentControl = xeNode.AppendChild(XMLHelpers.CreateElement(XmlDoc, "NewDocumentControl", "urn:Brabefen-Entities/1"));
				xeNewDocumentControl.InnerText = NewDocumentControl;

				// Each id becomes its own DocSetContentTypeId child, in array order, which LoadXML
				// reads back in the same order.
				if (DocSetContentTypeIds != null)
				{
					XmlElement xeDocSetContentTypeIds = XMLHelpers.CreateElement(XmlDoc, "DocSetContentTypeIds", "urn:Brabefen-Entities/1");
					xeNode.AppendChild(xeDocSetContentTypeIds);
					foreach (string sID in DocSetContentTypeIds)
					{
						XmlElement xeDocSetContentTypeId = XMLHelpers.CreateElement(XmlDoc, "DocSetContentTypeId", "urn:Brabefen-Entities/1");
						xeDocSetContentTypeId.InnerText = sID;
						xeDocSetContentTypeIds.AppendChild(xeDocSetContentTypeId);
					}
				}
				if (SharedColumns != null)
				{
					XmlElement xeSharedColumns = XMLHelpers.CreateElement(XmlDoc, "SharedColumns", "urn:Brabefen-Entities/1");
					xeNode.AppendChild(xeSharedColumns);
					foreach (string sData in SharedColumns)
					{
						XmlElement xeSharedColumn = XMLHelpers.CreateElement(XmlDoc, "SharedColumn", "urn:Brabefen-Entities/1");
						xeSharedColumn.InnerText = sData;
						xeSharedColumns.AppendChild(xeSharedColumn);
					}
				}
				if (SharedWelcomeColumns != null)
				{
					XmlElement xeSharedWelcomeColumns = XMLHelpers.CreateElement(XmlDoc, "SharedWelcomeColumns", "urn:Brabefen-Entities/1");
					xeNode.AppendChild(xeSharedWelcomeColumns);
					foreach (string sData in SharedWelcomeColumns)
					{
						XmlElement xeSharedWelcomeColumn = XMLHelpers.CreateElement(XmlDoc, "SharedWelcomeColumn", "urn:Brabefen-Entities/1");
						xeSharedWelcomeColumn.InnerText = sData;
						xeSharedWelcomeColumns.AppendChild(xeSharedWelcomeColumn);
					}
				}

				// Each default document is stored as two attributes, Name and ContentTypeId, on an
				// otherwise empty DefaultDocument element.
				if (DefaultDocuments != null)
				{
					XmlElement xeDefaultDocuments = XMLHelpers.CreateElement(XmlDoc, "DefaultDocuments", "urn:Brabefen-Entities/1");
					xeNode.AppendChild(xeDefaultDocuments);
					foreach (IDefaultDocumentEntity ddeData in DefaultDocuments)
					{
						XmlElement xeDefaultDocument = XMLHelpers.CreateElement(XmlDoc, "DefaultDocument", "urn:Brabefen-Entities/1");
						xeDefaultDocument.Attributes.Append(XmlDoc.CreateAttribute("Name")).Value = ddeData.Name;
                        xeDefaultDocument.Attributes.Append(XmlDoc.CreateAttribute("ContentTypeId")).Value = ddeData.ContentTypeId;
                        xeDefaultDocuments.AppendChild(xeDefaultDocument);
					}
				}
			}

			// xeTemp is the same element as xeNode; the InfoPath child is added to it after all
			// other children.
			XmlElement xeTemp = xeNode;

			// Reading the property here may first convert a legacy template. The template is saved
			// whatever SaveContents is, using the caller's XmlNamespace instead of the fixed
			// entity namespace.
			if (InfoPathTemplate != null)
			{
				XmlElement xeInfoPathTemplate = ((InfoPath.InfoPathTemplate)InfoPathTemplate).SaveToXML(XmlDoc, XmlNamespace, INFO_PATH_TEMPLATE_ELEMENT_NAME, SchemaVersion, SaveContents);
				xeTemp.AppendChild(xeInfoPathTemplate);
			}

			return xeTemp;
		}

		/// <summary>
		/// Load the content of an XML element into the state of this entity.
		/// </summary>
		/// <param name="Element">XML element from which to load.</param>
		/// <param name="LoadContents">Identifies whether the full state of the entity should be loaded (metadata only if false).</param>
		/// <param name="EntityFactory">Object operable for constructing child entities.</param>
		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			// Base state is loaded first; each block below then overwrites a property only when
			// its named child element exists.
			base.LoadXML(Element, LoadContents, EntityFactory);

			// The XmlElement string indexer returns the first child element whose qualified name
			// matches, or null when none does.
			if(Element["ContentTypeId"] != null)
			{
				ContentTypeId = Element["ContentTypeId"].InnerText;
			}

			if (Element["ParentName"] != null)
			{
				ParentName = Element["ParentName"].InnerText;
			}

			if (Element["FeatureId"] != null)
			{
				// new Guid accepts the hyphenated form that XmlConvert.ToString(Guid) writes; any
				// malformed text throws FormatException.
				FeatureId = new Guid(Element["FeatureId"].InnerText);
			}
			
			if (Element["ReadOnly"] != null)
			{
				ReadOnly = bool.Parse(Element["ReadOnly"].InnerText);
			}

			if (Element["Hidden"] != null)
			{
				Hidden = bool.Parse(Element["Hidden"].InnerText);
			}

			if (Element["Group"] != null)
			{
				Group = Element["Group"].InnerText;
			}

			if (Element["Description"] != null)
			{
				Description = Element["Description"].InnerText;
			}

			// Each child element is handed to the factory by its element name, and the result is
			// cast to MetadataLinkEntity; a factory result of any other type throws.
			if (Element["MetadataLinkDictionary"] != null)
			{
				XmlElement xeMetadataLinkDictionary = Element["MetadataLinkDictionary"];
				System.Collections.Generic.List<MetadataLinkEntity> tempMetaDataLinks = new System.Collections.Generic.List<MetadataLinkEntity>();
				// Every child of these list elements must be an XmlElement, because the foreach
				// casts each child node; a text or comment node would throw InvalidCastException.
				foreach(XmlElement xeMetaDataLink in xeMetadataLinkDictionary)
				{
					var mle = (MetadataLinkEntity)EntityFactory.CreateEntity(xeMetaDataLink.Name);
					mle.LoadXML(xeMetaDataLink, LoadContents, EntityFactory);
					tempMetaDataLinks.Add(mle);
				}
				MetadataLinks = tempMetaDataLinks.ToArray();
			}

			if(Element["RequireClientRenderingOnNew"] != null)
			{
				RequireClientRenderingOnNew = bool.Parse(Element["RequireClientRenderingOnNew"].InnerText);
			}

			if(Element["DocumentTemplateUrl"] != null)
			{
				DocumentTemplateUrl = Element["DocumentTemplateUrl"].InnerText;
			}

			if(Element["DocumentTemplateName"] != null)
			{
				DocumentTemplateName = Element["DocumentTemplateName"].InnerText;
			}

			if(Element["DocumentTemplate"] != null)
			{
				// Text that is not valid Base64 makes Convert.FromBase64String throw
				// FormatException.
				DocumentTemplate = Convert.FromBase64String(Element["DocumentTemplate"].InnerText);
			}

			if (Element["NewDocumentControlSet"] != null)
			{
				NewDocumentControlSet = bool.Parse(Element["NewDocumentControlSet"].InnerText);
			}
			if (Element["NewDocumentControl"] != null)
			{
				NewDocumentControl = Element["NewDocumentControl"].InnerText;
			}

			if (Element["DocSetContentTypeIds"] != null)
			{
				XmlElement xeDocSetContentTypeIds = Element["DocSetContentTypeIds"];
				System.Collections.Generic.List<string> tempDocSetContentTypeIds = new System.Collections.Generic.List<string>();
				foreach (XmlElement xeDocSetContentTypeId in xeDocSetContentTypeIds)
				{
					tempDocSetContentTypeIds.Add(xeDocSetContentTypeId.InnerText);
				}
				DocSetContentTypeIds = tempDocSetContentTypeIds.ToArray();
			}

			if (Element["SharedColumns"] != null)
			{
				XmlElement xeSharedColumns = Element["SharedColumns"];
				System.Collections.Generic.List<string> tempSharedColumns = new System.Collections.Generic.List<string>();
				foreach (XmlElement xeSharedColumn in xeSharedColumns)
				{
					tempSharedColumns.Add(xeSharedColumn.InnerText);
				}
				SharedColumns = tempSharedColumns.ToArray();
			}

			if (Element["SharedWelcomeColumns"] != null)
			{
				XmlElement xeSharedWelcomeColumns = Element["SharedWelcomeColumns"];
				System.Collections.Generic.List<string> tempSharedWelcomeColumns = new System.Collections.Generic.List<string>();
				foreach (XmlElement xeSharedWelcomeColumn in xeSharedWelcomeColumns)
				{
					tempSharedWelcomeColumns.Add(xeSharedWelcomeColumn.InnerText);
				}
				SharedWelcomeColumns = tempSharedWelcomeColumns.ToArray();
			}

			if (Element["DefaultDocuments"] != null)
			{
				XmlElement xeDefaultDocuments = Element["DefaultDocuments"];
				System.Collections.Generic.List<IDefaultDocumentEntity> tempDefaultDocuments = new System.Collections.Generic.List<IDefaultDocumentEntity>();
				foreach (XmlElement xeDefaultDocument in xeDefaultDocuments)
				{
					// GetAttribute returns an empty string, not null, when the attribute is
					// missing, so Name and ContentTypeId are never null here.
					IDefaultDocumentEntity ddeData = new DefaultDocumentEntity();
					ddeData.Name = xeDefaultDocument.GetAttribute("Name");
					ddeData.ContentTypeId = xeDefaultDocument.GetAttribute("ContentTypeId");
					tempDefaultDocuments.Add(ddeData);
				}
				DefaultDocuments = tempDefaultDocuments.ToArray();
			}

			XmlElement xeInfoPathTemplate = null;

			// The unprefixed name is checked first. When both forms are present, only the
			// unprefixed one is loaded.
			if (Element[INFO_PATH_TEMPLATE_ELEMENT_NAME] != null) //For new ones
			{
				xeInfoPathTemplate = Element[INFO_PATH_TEMPLATE_ELEMENT_NAME];
			}
			else if (Element["rep:InfoPathTemplate"] != null) //For old ones (srz v7.1)
			{
				// The indexer matches on the qualified name, so this finds an element written with
				// the literal "rep" prefix.
				xeInfoPathTemplate = Element["rep:InfoPathTemplate"];
			}

			if (xeInfoPathTemplate != null)
			{
				// A fresh template object replaces any existing one before it loads its own state
				// from the chosen element.
				InfoPathTemplate = new InfoPath.InfoPathTemplate();
				((InfoPath.InfoPathTemplate) InfoPathTemplate).LoadXML(xeInfoPathTemplate, LoadContents, EntityFactory);
			}
		}
		#endregion

		#region FieldLinks

		/// <summary>
		/// Wraps each metadata link in a FieldLink, keeping the array order; with MetadataLinks
		/// null, it returns an empty array rather than null.
		/// </summary>
		public object[] FieldLinks()
		{
			System.Collections.Generic.List<FieldLink> fls = new System.Collections.Generic.List<FieldLink>();
			if (MetadataLinks != null)
			{
				foreach(IMetadataLinkEntity mle in MetadataLinks)
				{
					FieldLink fl = new FieldLink(mle);
					fls.Add(fl);
				}
			}
			return fls.ToArray();
		}
		#endregion

		#region IPlatformEntity Members
		/// <summary>
		/// The backing field is NonSerialized, so after binary deserialization this property reads
		/// null until it is set again.
		/// </summary>
		public object PlatformEntity
		{
			get { return _platformEntity; }
			set { _platformEntity = value; }
		}
		#endregion
	}
}
