/*
 * Serializes a list item entity to and from XML: identity, list linkage and replication fields as
 * attributes, and title, name, users, dates, paths, version, metadata, attachments and permissions
 * as child elements. saveToXml delegates each user, field, attachment and permission to its own
 * surrogate, and loadXML mirrors it, choosing the concrete entity class from the element name. The
 * flags gate different data: saveToXml writes the child elements always and only check-in, content
 * type order and moderation data under SaveContents, while loadXML reads that data always and the
 * title, users, dates and collections only under LoadContents.
 */
using Brabefen;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using System;
using System.Collections.Generic;
using System.Xml;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.Replicator.XmlSerialization.XmlMinimal
{
    internal class ReplicatorListItemEntityXmlMinimalSurrogate : IEntityXmlSerilizationSurrogate
    {
        public ReplicatorListItemEntityXmlMinimalSurrogate()
        {
        }

        public virtual XmlElement saveToXml(IEntity entity, XmlDocument XmlDoc, string XmlNamespace, string ElementName, bool SaveContents)
        {
            ReplicatorListItemEntity replicatorListItemEntity = (ReplicatorListItemEntity)entity;
            string elementName = "ListItemEntity";
            // A null or empty ElementName falls back to ListItemEntity; loadXML accepts only
            // ListItemEntity, PageLibraryItemEntity or FormLibraryItemEntity, so any other name
            // saved here cannot be read back by it.
            if (!string.IsNullOrEmpty(ElementName))
            {
                elementName = ElementName;
            }
            XmlElement itemElement = XmlSerializationHelpers.CreateElement(XmlDoc, elementName, XmlNamespace);
            // EntityId is written twice, here and as UniqueId below; loadXML reads UniqueId first
            // and then overwrites it with EntityId, so EntityId wins if the two differ.
            itemElement.Attributes.Append(XmlDoc.CreateAttribute("EntityId")).Value = XmlConvert.ToString(entity.EntityId);
            itemElement.Attributes.Append(XmlDoc.CreateAttribute("Type")).Value = replicatorListItemEntity.Type.ToString();
            if (!string.IsNullOrEmpty(replicatorListItemEntity.Title))
            {
                itemElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "Title", XmlNamespace)).InnerText = replicatorListItemEntity.Title;
            }
            if (!string.IsNullOrEmpty(replicatorListItemEntity.EntityName))
            {
                itemElement.AppendChild(XMLHelpers.CreateElement(XmlDoc, "Name", XmlNamespace)).InnerText = replicatorListItemEntity.EntityName;
            }
            ReplicatorUserEntityXmlMinimalSurrogate replicatorUserEntityXmlMinimalSurrogate = new ReplicatorUserEntityXmlMinimalSurrogate();
            // Users are saved with SaveContents false, so their Notes attribute is never written
            // from here.
            if (replicatorListItemEntity.AuthorEntity != null)
            {
                XmlElement authorElement = replicatorUserEntityXmlMinimalSurrogate.saveToXml(replicatorListItemEntity.AuthorEntity, XmlDoc, XmlNamespace, "Author", false);
                itemElement.AppendChild(authorElement);
            }
            if (replicatorListItemEntity.EditorEntity != null)
            {
                XmlElement editorElement = replicatorUserEntityXmlMinimalSurrogate.saveToXml(replicatorListItemEntity.EditorEntity, XmlDoc, XmlNamespace, "Editor", false);
                itemElement.AppendChild(editorElement);
            }
            // Only null skips this element; an empty ContentTypeName still produces an empty
            // element.
            if (replicatorListItemEntity.ContentTypeName != null)
            {
                itemElement.AppendChild(XmlSerializationHelpers.CreateElement(XmlDoc, "ContentTypeName", XmlNamespace)).InnerText = replicatorListItemEntity.ContentTypeName;
            }
            // ParentName is always written, empty when there is no list name, because loadXML
            // reads its InnerText without a null check.
            XmlElement childElement = (XmlElement)itemElement.AppendChild(XmlSerializationHelpers.CreateElement(XmlDoc, "ParentName", XmlNamespace));
            if (!string.IsNullOrEmpty(replicatorListItemEntity.ListName))
            {
                childElement.InnerText = replicatorListItemEntity.ListName;
            }
            // DateTime.MinValue marks an unset date and leaves the element out. The format has no
            // offset, so when loadXML parses it with RoundtripKind the result has Kind Unspecified
            // whatever the original Kind was; fractions are kept to three digits.
            if (replicatorListItemEntity.Created != DateTime.MinValue)
            {
                childElement = (XmlElement)itemElement.AppendChild(XmlSerializationHelpers.CreateElement(XmlDoc, "CreatedDate", XmlNamespace));
                childElement.InnerText = XmlConvert.ToString(replicatorListItemEntity.Created, "yyyy-MM-ddTHH:mm:ss.fff");
            }
            if (replicatorListItemEntity.Modified != DateTime.MinValue)
            {
                childElement = (XmlElement)itemElement.AppendChild(XmlSerializationHelpers.CreateElement(XmlDoc, "ModifiedDate", XmlNamespace));
                childElement.InnerText = XmlConvert.ToString(replicatorListItemEntity.Modified, "yyyy-MM-ddTHH:mm:ss.fff");
            }
            // Like ParentName, FolderPath is always present because loadXML requires it.
            childElement = (XmlElement)itemElement.AppendChild(XmlSerializationHelpers.CreateElement(XmlDoc, "FolderPath", XmlNamespace));
            if (!string.IsNullOrEmpty(replicatorListItemEntity.FolderPath))
            {
                childElement.InnerText = replicatorListItemEntity.FolderPath;
            }
            if (!string.IsNullOrEmpty(replicatorListItemEntity.Version))
            {
                childElement = (XmlElement)itemElement.AppendChild(XmlSerializationHelpers.CreateElement(XmlDoc, "Version", XmlNamespace));
                childElement.InnerText = replicatorListItemEntity.Version;
            }
            // Null and empty collections differ: null writes no MetadataDictionary, while an empty
            // collection writes an empty element that loadXML turns into an empty array rather
            // than null; attachments and permissions below behave the same way.
            if (replicatorListItemEntity.Metadata != null)
            {
                XmlElement metadataElement = XmlSerializationHelpers.CreateElement(XmlDoc, "MetadataDictionary", XmlNamespace);
                itemElement.AppendChild(metadataElement);
                FieldEntityXmlMinimalSurrogate fieldEntityXmlMinimalSurrogate = new FieldEntityXmlMinimalSurrogate();
                foreach (IMetadataEntity metadatum in replicatorListItemEntity.Metadata)
                {
                    metadataElement.AppendChild(fieldEntityXmlMinimalSurrogate.saveToXml(metadatum, XmlDoc, XmlNamespace, string.Empty, true));
                }
            }
            if (replicatorListItemEntity.Attachments != null)
            {
                XmlElement attachedFilesElement = XmlSerializationHelpers.CreateElement(XmlDoc, "AttachedFiles", XmlNamespace);
                itemElement.AppendChild(attachedFilesElement);
                AttachmentEntityXmlMinimalSurrogate attachmentEntityXmlMinimalSurrogate = new AttachmentEntityXmlMinimalSurrogate();
                foreach (IAttachmentEntity attachment in replicatorListItemEntity.Attachments)
                {
                    attachedFilesElement.AppendChild(attachmentEntityXmlMinimalSurrogate.saveToXml(attachment, XmlDoc, XmlNamespace, string.Empty, true));
                }
            }
            if (replicatorListItemEntity.Permissions != null)
            {
                XmlElement permissionsElement = XmlSerializationHelpers.CreateElement(XmlDoc, "Permissions", XmlNamespace);
                itemElement.AppendChild(permissionsElement);
                // HasUniquePermissions is written only when Permissions is non-null, and loadXML
                // reads it only from this element, so an item saved without a permission list
                // loads with the class default.
                permissionsElement.Attributes.Append(XmlDoc.CreateAttribute("HasUniquePermissions")).Value = XmlConvert.ToString(replicatorListItemEntity.HasUniquePermissions);
                PermissionEntityXmlMinimalSurrogate permissionEntityXmlMinimalSurrogate = new PermissionEntityXmlMinimalSurrogate();
                foreach (IPermissionEntity permission in replicatorListItemEntity.Permissions)
                {
                    permissionsElement.AppendChild(permissionEntityXmlMinimalSurrogate.saveToXml(permission, XmlDoc, XmlNamespace, string.Empty, false));
                }
            }
            // Id and ListId are required by loadXML; the parent references below are optional and
            // use int.MinValue and Guid.Empty as their not-set values.
            itemElement.Attributes.Append(XmlDoc.CreateAttribute("Id")).Value = XmlConvert.ToString(replicatorListItemEntity.Id);
            itemElement.Attributes.Append(XmlDoc.CreateAttribute("ListId")).Value = XmlConvert.ToString(replicatorListItemEntity.ListId);
            if (replicatorListItemEntity.ParentListItemId != int.MinValue)
            {
                itemElement.Attributes.Append(XmlDoc.CreateAttribute("ParentListItemId")).Value = XmlConvert.ToString(replicatorListItemEntity.ParentListItemId);
            }
            if (replicatorListItemEntity.ParentListId != Guid.Empty)
            {
                itemElement.Attributes.Append(XmlDoc.CreateAttribute("ParentListId")).Value = XmlConvert.ToString(replicatorListItemEntity.ParentListId);
            }
            itemElement.Attributes.Append(XmlDoc.CreateAttribute("ReplicatorId")).Value = XmlConvert.ToString(replicatorListItemEntity.ReplicatorId);
            itemElement.Attributes.Append(XmlDoc.CreateAttribute("UniqueId")).Value = XmlConvert.ToString(replicatorListItemEntity.EntityId);
            itemElement.Attributes.Append(XmlDoc.CreateAttribute("ForceDeletePermanent")).Value = XmlConvert.ToString(replicatorListItemEntity.ForceDeletePermanent);
            // OriginPlatformVersion is always written here but optional on load.
            itemElement.Attributes.Append(XmlDoc.CreateAttribute("OriginPlatformVersion")).Value = replicatorListItemEntity.OriginPlatformVersion;
            if (SaveContents)
            {
                if (!string.IsNullOrEmpty(replicatorListItemEntity.CheckInComment))
                {
                    itemElement.AppendChild(XmlDoc.CreateElement("PublishComment")).InnerText = replicatorListItemEntity.CheckInComment;
                }
                if (replicatorListItemEntity.ContentTypeOrder != null)
                {
                    // Content type names are joined with a pipe, for example Item and Page become
                    // "Item|Page", and split on the same character when loading; a name containing
                    // '|' comes back as two names.
                    itemElement.Attributes.Append(XmlDoc.CreateAttribute("ContentTypeOrder")).Value = string.Join("|", replicatorListItemEntity.ContentTypeOrder);
                }
                // -32768 is Int16.MinValue, the value treated as no moderation status; loadXML
                // parses the attribute back with Int16.Parse.
                if (replicatorListItemEntity.ModerationStatus != -32768)
                {
                    itemElement.Attributes.Append(XmlDoc.CreateAttribute("ModerationStatus")).Value = replicatorListItemEntity.ModerationStatus.ToString();
                }
                if (!string.IsNullOrEmpty(replicatorListItemEntity.ModerationComment))
                {
                    itemElement.Attributes.Append(XmlDoc.CreateAttribute("ModerationComment")).Value = replicatorListItemEntity.ModerationComment;
                }
            }
            return itemElement;
        }

        public virtual object loadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            ReplicatorListItemEntity replicatorListItemEntity = null;
            string localName = Element.LocalName;
            // Element names are compared after ToUpperInvariant, so casing is ignored; each
            // accepted name creates its own entity class and anything else throws
            // ReplicatorException.
            if (localName.ToUpperInvariant() != "LISTITEMENTITY")
            {
                if (localName.ToUpperInvariant() != "PAGELIBRARYITEMENTITY")
                {
                    if (localName.ToUpperInvariant() != "FORMLIBRARYITEMENTITY")
                    {
                        throw new ReplicatorException(ResourceText.GetString("UNSUPPORTED_ENTITY_TYPE_XML_MIN"));
                    }
                    else
                    {
                        replicatorListItemEntity = (ReplicatorListItemEntity)Activator.CreateInstance(typeof(FormLibraryItemEntity));
                    }
                }
                else
                {
                    replicatorListItemEntity = (ReplicatorListItemEntity)Activator.CreateInstance(typeof(PageLibraryItemEntity));
                }
            }
            else
            {
                replicatorListItemEntity = (ReplicatorListItemEntity)Activator.CreateInstance(typeof(ReplicatorListItemEntity));
            }
            // These attributes are read through the Attributes indexer without a check, so a
            // missing Id, ListId, ReplicatorId, UniqueId or ForceDeletePermanent throws
            // NullReferenceException, and a value in the wrong form makes XmlConvert throw
            // FormatException.
            replicatorListItemEntity.Id = XmlConvert.ToInt32(Element.Attributes["Id"].Value);
            replicatorListItemEntity.ListId = XmlConvert.ToGuid(Element.Attributes["ListId"].Value);
            if (Element.Attributes["ParentListItemId"] != null)
            {
                replicatorListItemEntity.ParentListItemId = XmlConvert.ToInt32(Element.Attributes["ParentListItemId"].Value);
            }
            if (Element.Attributes["ParentListId"] != null)
            {
                replicatorListItemEntity.ParentListId = XmlConvert.ToGuid(Element.Attributes["ParentListId"].Value);
            }
            replicatorListItemEntity.ReplicatorId = XmlConvert.ToGuid(Element.Attributes["ReplicatorId"].Value);
            replicatorListItemEntity.EntityId = XmlConvert.ToGuid(Element.Attributes["UniqueId"].Value);
            replicatorListItemEntity.ForceDeletePermanent = XmlConvert.ToBoolean(Element.Attributes["ForceDeletePermanent"].Value);
            if (Element.Attributes["OriginPlatformVersion"] != null)
            {
                replicatorListItemEntity.OriginPlatformVersion = Element.Attributes["OriginPlatformVersion"].Value;
            }
            // Check-in comment, moderation data and content type order are read whether or not
            // LoadContents is set, though saveToXml writes them only under SaveContents.
            if (Element["PublishComment"] != null)
            {
                replicatorListItemEntity.CheckInComment = Element["PublishComment"].InnerText;
            }
            if (Element.Attributes["ModerationStatus"] != null)
            {
                replicatorListItemEntity.ModerationStatus = Int16.Parse(Element.Attributes["ModerationStatus"].Value);
            }
            if (Element.Attributes["ModerationComment"] != null)
            {
                replicatorListItemEntity.ModerationComment = Element.Attributes["ModerationComment"].Value;
            }
            // ContentTypeName is accepted as an attribute or a child element; when both exist the
            // element, read second, wins.
            if (Element.Attributes["ContentTypeName"] != null)
            {
                replicatorListItemEntity.ContentTypeName = Element.Attributes["ContentTypeName"].Value;
            }
            if (Element["ContentTypeName"] != null)
            {
                replicatorListItemEntity.ContentTypeName = Element["ContentTypeName"].InnerText;
            }
            if (Element.Attributes["ContentTypeOrder"] != null)
            {
                replicatorListItemEntity.ContentTypeOrder = Element.Attributes["ContentTypeOrder"].Value.Split(new char[] { '|' });
            }
            // Overwrites the UniqueId value read above. GetAttribute returns an empty string for a
            // missing EntityId, and XmlConvert.ToGuid then throws FormatException.
            replicatorListItemEntity.EntityId = XmlConvert.ToGuid(Element.GetAttribute("EntityId"));
            // Enum.Parse takes the member name written by Type.ToString(), or its number, and
            // throws ArgumentException for a name it does not know, including one in different
            // casing.
            replicatorListItemEntity.Type = (ListItemEntityType)Enum.Parse(typeof(ListItemEntityType), Element.Attributes["Type"].Value);
            if (Element["Name"] != null)
            {
                replicatorListItemEntity.EntityName = Element["Name"].InnerText;
            }
            replicatorListItemEntity.ListName = Element["ParentName"].InnerText;
            replicatorListItemEntity.FolderPath = Element["FolderPath"].InnerText;
            if (Element["Version"] != null)
            {
                replicatorListItemEntity.Version = Element["Version"].InnerText;
            }
            // Everything from here on is skipped when LoadContents is false, leaving title, users,
            // dates, metadata, attachments and permissions at the entity's defaults.
            if (LoadContents)
            {
                if (Element["Title"] != null)
                {
                    replicatorListItemEntity.Title = Element["Title"].InnerText;
                }
                ReplicatorUserEntityXmlMinimalSurrogate replicatorUserEntityXmlMinimalSurrogate = new ReplicatorUserEntityXmlMinimalSurrogate();
                // Users are loaded with LoadContents false, matching saveToXml, so Notes are not
                // read.
                if (Element["Author"] != null)
                {
                    replicatorListItemEntity.AuthorEntity = (IUserEntity)EntityFactory.CreateEntity("UserEntity");
                    replicatorListItemEntity.AuthorEntity = (IUserEntity)replicatorUserEntityXmlMinimalSurrogate.loadXML(Element["Author"], false, EntityFactory);
                }
                if (Element["Editor"] != null)
                {
                    replicatorListItemEntity.EditorEntity = (IUserEntity)EntityFactory.CreateEntity("UserEntity");
                    replicatorListItemEntity.EditorEntity = (IUserEntity)replicatorUserEntityXmlMinimalSurrogate.loadXML(Element["Editor"], false, EntityFactory);
                }
                if (Element["CreatedDate"] != null)
                {
                    replicatorListItemEntity.Created = XmlConvert.ToDateTime(Element["CreatedDate"].InnerText, XmlDateTimeSerializationMode.RoundtripKind);
                }
                if (Element["ModifiedDate"] != null)
                {
                    replicatorListItemEntity.Modified = XmlConvert.ToDateTime(Element["ModifiedDate"].InnerText, XmlDateTimeSerializationMode.RoundtripKind);
                }
                if (Element["MetadataDictionary"] != null)
                {
                    XmlElement metadataElement = Element["MetadataDictionary"];
                    List<IMetadataEntity> replicatorFieldEntities = new List<IMetadataEntity>();
                    FieldEntityXmlMinimalSurrogate fieldEntityXmlMinimalSurrogate = new FieldEntityXmlMinimalSurrogate();
                    // Each child node is cast to XmlElement, so a comment inside
                    // MetadataDictionary throws InvalidCastException; fields keep document order.
                    foreach (XmlElement fieldElement in metadataElement)
                    {
                        IMetadataEntity metadataEntity = (IMetadataEntity)fieldEntityXmlMinimalSurrogate.loadXML(fieldElement, LoadContents, EntityFactory);
                        replicatorFieldEntities.Add(metadataEntity);
                    }
                    replicatorListItemEntity.Metadata = replicatorFieldEntities.ToArray();
                }
                if (Element["AttachedFiles"] != null)
                {
                    XmlElement attachedFilesElement = Element["AttachedFiles"];
                    List<IAttachmentEntity> attachmentEntities = new List<IAttachmentEntity>();
                    AttachmentEntityXmlMinimalSurrogate attachmentEntityXmlMinimalSurrogate = new AttachmentEntityXmlMinimalSurrogate();
                    int attachmentIndex = 0;
                    // GetElementsByTagName searches all descendants, not just direct children, for
                    // elements named File.
                    foreach (XmlElement fileElement in attachedFilesElement.GetElementsByTagName("File"))
                    {
                        IAttachmentEntity attachment = (IAttachmentEntity)attachmentEntityXmlMinimalSurrogate.loadXML(fileElement, LoadContents, EntityFactory);
                        // Each key is the entity GUID's text followed by the zero-based position,
                        // so the second File gets the GUID text with 1 appended and keys stay
                        // distinct within the item.
                        attachment.Key = string.Concat(new object[] { replicatorListItemEntity.EntityId, attachmentIndex.ToString() });
                        attachmentEntities.Add(attachment);
                        attachmentIndex++;
                    }
                    replicatorListItemEntity.Attachments = attachmentEntities.ToArray();
                }
                if (Element["Permissions"] != null)
                {
                    XmlElement permissionsElement = Element["Permissions"];
                    // HasUniquePermissions is required on a Permissions element; a missing
                    // attribute throws NullReferenceException.
                    replicatorListItemEntity.HasUniquePermissions = XmlConvert.ToBoolean(permissionsElement.Attributes["HasUniquePermissions"].Value);
                    List<IPermissionEntity> permissionEntities = new List<IPermissionEntity>();
                    // Every child node must be an element; each is read by
                    // ReplicatorPermissionEntity.LoadXML itself rather than by the
                    // PermissionEntityXmlMinimalSurrogate used on save, so the two must agree on
                    // the format.
                    foreach (XmlElement permissionElement in permissionsElement)
                    {
                        IPermissionEntity permissionEntity = new ReplicatorPermissionEntity();
                        permissionEntity.LoadXML(permissionElement, LoadContents, EntityFactory);
                        permissionEntities.Add(permissionEntity);
                    }
                    replicatorListItemEntity.Permissions = permissionEntities.ToArray();
                }
            }
            return replicatorListItemEntity;
        }
    }
}
