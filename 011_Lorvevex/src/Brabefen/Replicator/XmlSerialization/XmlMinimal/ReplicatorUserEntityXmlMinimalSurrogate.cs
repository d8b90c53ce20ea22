/*
 * Maps a user entity to and from one element whose attributes hold display name, email address,
 * login name and, when contents are included, notes; list item serialization calls it for Author
 * and Editor.
 */
using Brabefen;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using System.Xml;

namespace Brabefen.Replicator.XmlSerialization.XmlMinimal
{
	public class ReplicatorUserEntityXmlMinimalSurrogate : IEntityXmlSerilizationSurrogate
	{
		
		public XmlElement saveToXml(IEntity entity, XmlDocument XmlDoc, string XmlNamespace, string ElementName, bool SaveContents)
		{
			ReplicatorUserEntity replicatorUserEntity = (ReplicatorUserEntity)entity;
			string elementName = "UserEntity";
			// Callers pass Author or Editor; null or empty falls back to UserEntity. EntityId is
			// never written here, so loadXML reads it only when present.
			if (!string.IsNullOrEmpty(ElementName))
			{
				elementName = ElementName;
			}
			XmlElement userElement = XmlSerializationHelpers.CreateElement(XmlDoc, elementName, XmlNamespace);
			userElement.Attributes.Append(XmlDoc.CreateAttribute("DisplayName")).Value = replicatorUserEntity.DisplayName;
			userElement.Attributes.Append(XmlDoc.CreateAttribute("EmailAddress")).Value = replicatorUserEntity.EmailAddress;
			if (SaveContents && !string.IsNullOrEmpty(replicatorUserEntity.Notes))
			{
				userElement.Attributes.Append(XmlDoc.CreateAttribute("Notes")).Value = replicatorUserEntity.Notes;
			}
			userElement.Attributes.Append(XmlDoc.CreateAttribute("LoginName")).Value = replicatorUserEntity.EntityName;
			return userElement;
		}

		public object loadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			ReplicatorUserEntity replicatorUserEntity = new ReplicatorUserEntity();
			if (Element.Attributes["EntityId"] != null)
			{
				replicatorUserEntity.EntityId = XmlConvert.ToGuid(Element.GetAttribute("EntityId"));
			}
			// DisplayName, EmailAddress and LoginName are required, a missing one throws
			// NullReferenceException, and LoginName is stored in EntityName.
			replicatorUserEntity.DisplayName = Element.Attributes["DisplayName"].Value;
			replicatorUserEntity.EmailAddress = Element.Attributes["EmailAddress"].Value;
			if (LoadContents && Element.Attributes["Notes"] != null)
			{
				replicatorUserEntity.Notes = Element.Attributes["Notes"].Value;
			}
			replicatorUserEntity.EntityName = Element.Attributes["LoginName"].Value;
			return replicatorUserEntity;
		}
	}
}
