/*
 * Reads and writes the root ReplicationPackage element of a package manifest: identity and
 * classification as attributes, a ReplicationDetails child with sequence and origin data plus a
 * TargetInfo destination, then the Files and Events children. Both directions hand the Files
 * element to BitBucketXmlMinimalSurrogate and the Events element to
 * ReplicationPackageEventCollectionXmlMinimalSurrogate, so the layout of those children is set
 * there. XmlSchema exposes a schema set for the urn:Brabefen-ReplicatorPackage namespace.
 */
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator;
using System;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;

namespace Brabefen.Replicator.XmlSerialization.XmlMinimal
{
	internal class ReplicationPackageXmlMinimalSurrogate : IEntityXmlSerilizationSurrogate, IEntityXmlSerilizationSurrogateRoot
	{
		private System.Xml.Schema.XmlSchemaSet _xmlSchemaSet;

		/// <summary>
		/// Creates the schema set on first access and returns the same instance on every later
		/// call.
		/// </summary>
		public System.Xml.Schema.XmlSchemaSet XmlSchema
		{
			get
			{
				if (this._xmlSchemaSet == null)
				{
					this._xmlSchemaSet = new XmlSchemaSet();
                    XmlSerializationHelpers.AddNamespace(this._xmlSchemaSet, "urn:Brabefen-ReplicatorPackage", "ReplicatorPackage-Min.xsd");
				}
				return this._xmlSchemaSet;
			}
		}

		public ReplicationPackageXmlMinimalSurrogate()
		{
		}

		public object loadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			ReplicationPackage replicationPackage = new ReplicationPackage();
			replicationPackage.PackageID = new Guid(Element.GetAttribute("ID"));
			// Unlike the GetAttribute calls, the Attributes indexer returns null for a missing
			// GroupName, so a missing attribute throws NullReferenceException here.
			replicationPackage.GroupName = Element.Attributes["GroupName"].Value;
			int classificationId = int.Parse(Element.GetAttribute("Classification"));
			Type type = typeof(ReplicationPackage);
			// Classification is set through the non-public field _classificationId by reflection;
			// if that field is renamed, GetField returns null and SetValue throws
			// NullReferenceException.
			FieldInfo field = type.GetField("_classificationId", BindingFlags.Instance | BindingFlags.NonPublic);
			field.SetValue(replicationPackage, classificationId);
			// saveToXml writes this date without an offset, so the parsed value has Kind
			// Unspecified.
			replicationPackage.CreatedDate = DateTime.Parse(Element.GetAttribute("CreatedDate"));
			replicationPackage.QueueSetName = Element.GetAttribute("QueuesetName");
			replicationPackage.Name = Element.GetAttribute("Name");
			// Only the exact string "0" means adaptive; "1", any other value or a missing
			// attribute loads as non-adaptive, matching the 0 and 1 that saveToXml writes.
			if (Element.GetAttribute("ReplicationMode") == "0")
			{
				replicationPackage.Adaptive = true;
			}
			else
			{
				replicationPackage.Adaptive = false;
			}
			// The indexer returns the first child element named ReplicationDetails or null, in
			// which case the next line throws; the GUID and long attributes inside are all
			// required.
			XmlElement detailsElement = Element["ReplicationDetails"];
			replicationPackage.FamilyId = new Guid(detailsElement.GetAttribute("MapFamilyID"));
			replicationPackage.SequenceKey = detailsElement.GetAttribute("SequenceKey");
			replicationPackage.SequenceNumber = long.Parse(detailsElement.GetAttribute("SequenceNumber"));
			replicationPackage.PrevPackageID = new Guid(detailsElement.GetAttribute("PreviousID"));
			replicationPackage.PrevSequenceNumber = long.Parse(detailsElement.GetAttribute("PreviousSequenceNumber"));
			replicationPackage.OriginWebApplicationId = new Guid(detailsElement.GetAttribute("OriginPlatformId"));
			XmlElement targetInfoElement = detailsElement["TargetInfo"];
			replicationPackage.Destination = targetInfoElement.GetAttribute("Destination");
			BitBucketXmlMinimalSurrogate bitBucketXmlMinimalSurrogate = new BitBucketXmlMinimalSurrogate();
			replicationPackage.BitBucket = (BitBucket)bitBucketXmlMinimalSurrogate
				.loadXML(XmlSerializationHelpers.GetElement(Element, "Files"), LoadContents, EntityFactory);
			replicationPackage.BitBucketDataNeeded = replicationPackage.BitBucket.PrefixedStorageFiles.Count > 0;
			ReplicationPackageEventCollectionXmlMinimalSurrogate replicationPackageEventCollectionXmlMinimalSurrogate = new ReplicationPackageEventCollectionXmlMinimalSurrogate();
			replicationPackage.Events = (Lorvevex.Replicator.EventHandlers.ReplicationPackageEventCollection)replicationPackageEventCollectionXmlMinimalSurrogate.loadXML(XmlSerializationHelpers.GetElement(Element, "Events"), LoadContents, EntityFactory);
            return replicationPackage;
        }

        public XmlElement saveToXml(IEntity entity, XmlDocument XmlDoc, string XmlNamespace, string ElementName, bool SaveContents)
        {
            XmlAttribute xmlAttribute = null;
            ReplicationPackage replicationPackage = (ReplicationPackage)entity;
            XmlElement packageElement = XmlDoc.CreateElement("ReplicationPackage", XmlNamespace);
            // The package element becomes the document element of XmlDoc, so XmlDoc must not
            // already have one; XmlDocument throws InvalidOperationException on a second root.
            XmlDoc.AppendChild(packageElement);
            xmlAttribute = packageElement.Attributes.Append(XmlDoc.CreateAttribute("ID"));
            xmlAttribute.Value = replicationPackage.PackageID.ToString();
            xmlAttribute = packageElement.Attributes.Append(XmlDoc.CreateAttribute("GroupName"));
            xmlAttribute.Value = replicationPackage.GroupName;
            xmlAttribute = packageElement.Attributes.Append(XmlDoc.CreateAttribute("Classification"));
            // Written from Classification.Id; loadXML puts this number back into
            // _classificationId.
            xmlAttribute.Value = replicationPackage.Classification.Id.ToString();
            xmlAttribute = packageElement.Attributes.Append(XmlDoc.CreateAttribute("CreatedDate"));
            xmlAttribute.Value = XmlConvert.ToString(replicationPackage.CreatedDate, XmlDateTimeSerializationMode.Unspecified);
            xmlAttribute = packageElement.Attributes.Append(XmlDoc.CreateAttribute("QueuesetName"));
            xmlAttribute.Value = replicationPackage.QueueSetName;
            xmlAttribute = packageElement.Attributes.Append(XmlDoc.CreateAttribute("Name"));
            xmlAttribute.Value = replicationPackage.Name;
            xmlAttribute = packageElement.Attributes.Append(XmlDoc.CreateAttribute("ReplicationMode"));
            if (replicationPackage.Adaptive)
            {
                xmlAttribute.Value = "0";
            }
            else
            {
                xmlAttribute.Value = "1";
            }
            XmlElement detailsElement = XmlDoc.CreateElement("ReplicationDetails", XmlNamespace);
            packageElement.AppendChild(detailsElement);
            xmlAttribute = detailsElement.Attributes.Append(XmlDoc.CreateAttribute("MapFamilyID"));
            xmlAttribute.Value = replicationPackage.FamilyId.ToString();
            xmlAttribute = detailsElement.Attributes.Append(XmlDoc.CreateAttribute("SequenceKey"));
            xmlAttribute.Value = replicationPackage.SequenceKey;
            xmlAttribute = detailsElement.Attributes.Append(XmlDoc.CreateAttribute("SequenceNumber"));
            xmlAttribute.Value = replicationPackage.SequenceNumber.ToString();
            xmlAttribute = detailsElement.Attributes.Append(XmlDoc.CreateAttribute("PreviousID"));
            xmlAttribute.Value = replicationPackage.PrevPackageID.ToString();
            xmlAttribute = detailsElement.Attributes.Append(XmlDoc.CreateAttribute("PreviousSequenceNumber"));
            xmlAttribute.Value = replicationPackage.PrevSequenceNumber.ToString();
            xmlAttribute = detailsElement.Attributes.Append(XmlDoc.CreateAttribute("OriginPlatformId"));
            xmlAttribute.Value = replicationPackage.OriginWebApplicationId.ToString();
            XmlElement targetInfoElement = XmlDoc.CreateElement("TargetInfo", XmlNamespace);
            detailsElement.AppendChild(targetInfoElement);
            xmlAttribute = targetInfoElement.Attributes.Append(XmlDoc.CreateAttribute("Destination"));
            // For a folder replication map whose owner is a ReplicatorFolderEntity, the
            // destination written is the URL of the web holding the folder's list instead of the
            // Destination property; loadXML reads whichever was written back into Destination.
            xmlAttribute.Value = (replicationPackage.ReplicationMap is Lorvevex.Replicator.ReplicationMaps.FolderReplicationMap && replicationPackage.ReplicationMap.MapOwner is ReplicatorFolderEntity ? ((ReplicatorFolderEntity)replicationPackage.ReplicationMap.MapOwner).ParentList.ParentWeb.Url : replicationPackage.Destination);
            BitBucketXmlMinimalSurrogate bitBucketXmlMinimalSurrogate = new BitBucketXmlMinimalSurrogate();
            // Children are appended in the order ReplicationDetails, Files, Events; string.Empty
            // is passed as ElementName, and the bit bucket surrogate names its element Files
            // regardless.
            packageElement.AppendChild(bitBucketXmlMinimalSurrogate.saveToXml(replicationPackage.BitBucket, XmlDoc, XmlNamespace, string.Empty, SaveContents));
            ReplicationPackageEventCollectionXmlMinimalSurrogate replicationPackageEventCollectionXmlMinimalSurrogate = new ReplicationPackageEventCollectionXmlMinimalSurrogate();
            packageElement.AppendChild(replicationPackageEventCollectionXmlMinimalSurrogate.saveToXml(replicationPackage.Events, XmlDoc, XmlNamespace, string.Empty, SaveContents));
            return packageElement;
        }
    }
}
