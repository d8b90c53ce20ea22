/*
 * Reads and writes attachment entities as File elements of the minimal XML format. Loading builds
 * the attachment and fresh author and editor user entities through the supplied factory, naming
 * the users from the Author and Editor attributes. Saving writes the same attributes from the
 * entity. File contents are not carried: the size is written as "0" and set to 0 on load.
 */
using System;
using System.Linq;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.XmlSerialization.XmlMinimal
{
	public class AttachmentEntityXmlMinimalSurrogate : IEntityXmlSerilizationSurrogate
	{
		#region Methods - IEntityXmlSerilizationSurgrate

		public object loadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			// The factory creates entities by type name; the casts throw InvalidCastException if
			// it returns another type.
			IAttachmentEntity attachmentEntity = (IAttachmentEntity)EntityFactory.CreateEntity("AttachmentEntity");
			attachmentEntity.EntityName = Element.GetAttribute("Name");
			// Ordinal, CreatedDate and ModifiedDate are required, since a missing attribute gives
			// an empty string that int.Parse and DateTime.Parse reject.
			attachmentEntity.Ordinal = int.Parse(Element.GetAttribute("Ordinal"));
			attachmentEntity.Created = DateTime.Parse(Element.GetAttribute("CreatedDate"));
			attachmentEntity.Modified = DateTime.Parse(Element.GetAttribute("ModifiedDate"));
			attachmentEntity.AuthorEntity = (IUserEntity)EntityFactory.CreateEntity("UserEntity");
			attachmentEntity.AuthorEntity.EntityName = Element.GetAttribute("Author");
			attachmentEntity.EditorEntity = (IUserEntity)EntityFactory.CreateEntity("UserEntity");
			attachmentEntity.EditorEntity.EntityName = Element.GetAttribute("Editor");
			attachmentEntity.FileSize = 0;
			return attachmentEntity;
		}

		public XmlElement saveToXml(IEntity entity, XmlDocument XmlDoc, string XmlNamespace, string ElementName, bool SaveContents)
		{
			IAttachmentEntity attachmentEntity = (IAttachmentEntity)entity;
			// ElementName and SaveContents are ignored; the element is always named File.
			XmlElement fileElement = XmlSerializationHelpers.CreateElement(XmlDoc, "File", XmlNamespace);
			XmlAttribute attr = null;
			attr = fileElement.Attributes.Append(XmlDoc.CreateAttribute("Name"));
			attr.Value = attachmentEntity.EntityName;
			attr = fileElement.Attributes.Append(XmlDoc.CreateAttribute("Ordinal"));
			attr.Value = attachmentEntity.Ordinal.ToString();

			attr = fileElement.Attributes.Append(XmlDoc.CreateAttribute("CreatedDate"));
			attr.Value = XmlConvert.ToString(attachmentEntity.Created, XmlDateTimeSerializationMode.Unspecified);
			attr = fileElement.Attributes.Append(XmlDoc.CreateAttribute("ModifiedDate"));
			attr.Value = XmlConvert.ToString(attachmentEntity.Modified, XmlDateTimeSerializationMode.Unspecified);
			attr = fileElement.Attributes.Append(XmlDoc.CreateAttribute("Author"));
			// Author and Editor come from the entity's string properties, while loading fills
			// AuthorEntity and EditorEntity.
			attr.Value = attachmentEntity.Author;
			attr = fileElement.Attributes.Append(XmlDoc.CreateAttribute("Editor"));
			attr.Value = attachmentEntity.Editor;
			attr = fileElement.Attributes.Append(XmlDoc.CreateAttribute("FileSize"));
			attr.Value = "0";
			return fileElement;
		}
		#endregion
	}
}
