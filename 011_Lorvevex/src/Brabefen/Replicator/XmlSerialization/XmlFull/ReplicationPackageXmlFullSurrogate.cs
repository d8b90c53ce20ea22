/*
 * Converts a ReplicationPackage to and from the full XML package format. loadXML checks the root
 * element's namespace and copies the root attributes into a new package. It then reads the
 * optional ReplicationDetails block for family, destination and map type, and hands the Files and
 * Events children to the package's BitBucket and Events loaders. saveToXml builds the same
 * structure as the document root, taking agent and repository values from the running environment
 * rather than from the package. XmlSchema builds the schema set for both namespaces the format
 * uses and caches it.
 */
using System;
using System.Linq;
using System.Text;
using Lorvevex.Replicator;
using System.Xml;
using Brabefen.Entities;
using System.Runtime.Serialization;
using System.DirectoryServices;
using Lorvevex.Replicator.Utilities;
using System.Xml.Schema;
using Lorvevex.Replicator.ReplicationMaps;
using System.Threading;

namespace Brabefen.Replicator.XmlSerialization.XmlFull
{
	public class ReplicationPackageXmlFullSurrogate : IEntityXmlSerilizationSurrogate, IEntityXmlSerilizationSurrogateRoot
	{
		#region Fields

		/// <summary>
		/// Null until XmlSchema is first read; after that it holds the schema set for the lifetime
		/// of this surrogate.
		/// </summary>
		private XmlSchemaSet _xmlSchemaSet = null;

		#endregion
		#region Methods - IEntityXmlSerilizationSurrgate

		public object loadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			ReplicationPackage replicationPackage = new ReplicationPackage();
			// Any other namespace, including none, raises SerializationException before any
			// attribute is read.
			if (Element.NamespaceURI != XmlSerializationHelpers.BRABEFEN_REPLICATOR_NAMESPACE)
			{
				throw new SerializationException(ResourceText.GetString("UNSUPPORTED_PACKAGE_FORMAT"));
			}
			// GetAttribute returns an empty string for a missing attribute, and the Guid, Version
			// and XmlConvert conversions here then throw, so these attributes are effectively
			// required.
			replicationPackage.PackageID = new Guid(Element.GetAttribute("ID"));
			replicationPackage.AgentVersion = new Version(Element.GetAttribute("AgentVersion"));
			replicationPackage.RepositoryVersion = new Version(Element.GetAttribute("RepositoryVersion"));
			replicationPackage.RepositoryPlatform = Element.GetAttribute("RepositoryPlatform");
			replicationPackage.SequenceKey = Element.GetAttribute("SequenceKey");
			replicationPackage.SequenceNumber = XmlConvert.ToInt64(Element.GetAttribute("SequenceNumber"));
			replicationPackage.PrevPackageID = XmlConvert.ToGuid(Element.GetAttribute("PreviousID"));
			replicationPackage.PrevSequenceNumber = XmlConvert.ToInt64(Element.GetAttribute("PreviousSequenceNumber"));
			replicationPackage.OriginWebApplicationId = XmlConvert.ToGuid(Element.GetAttribute("OriginConnectionId"));
			replicationPackage.OriginConnectionName = Element.GetAttribute("OriginConnectionName");
			// This uses the indexer rather than GetAttribute, so a missing ConnectionTag makes the
			// indexer return null and reading Value throws NullReferenceException.
			replicationPackage.GroupName = Element.Attributes["ConnectionTag"].Value;
			// Split always returns at least one element, so this branch runs for every tag. For
			// example, "A;B" yields two names and an empty tag yields one empty name.
			string[] specifiedRepGroups = replicationPackage.GroupName.Split(';');
			if (specifiedRepGroups.Length > 0)
			{
				replicationPackage.setSpecificReplicationGroupNames(specifiedRepGroups);
			}
			// The classification id is written straight into the private _classificationId field
			// by reflection. Any failure here (missing or non-numeric attribute, or field not
			// found) is swallowed and leaves the field untouched.
			try
			{
				int classificationID = int.Parse(Element.GetAttribute("Classification"));
				Type rpType = typeof(ReplicationPackage);
				System.Reflection.FieldInfo fieldInfo = null;
				fieldInfo = rpType.GetField("_classificationId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
				fieldInfo.SetValue(replicationPackage, classificationID);
			}
			catch { }
			// DateTime.Parse uses the current culture; saveToXml writes this value through
			// XmlConvert in ISO form with Unspecified kind.
			replicationPackage.CreatedDate = DateTime.Parse(Element.GetAttribute("Created"));
			replicationPackage.QueueSetName = Element.GetAttribute("QueuesetName");
			replicationPackage.Name = Element.GetAttribute("Name");
			// UILocale is optional. When absent, the package's UILocale is left as is; when
			// present but not an integer, the current thread's UI culture LCID is used instead.
			if (Element.Attributes["UILocale"] != null)
			{
				int lcid = int.MinValue;
				if (!int.TryParse(Element.GetAttribute("UILocale"), out lcid))
				{
					lcid = Thread.CurrentThread.CurrentUICulture.LCID;
				}
				replicationPackage.UILocale = lcid;
			}
			// "0" means adaptive, and any other value, including a missing attribute, selects
			// non-adaptive, matching the "0"/"1" written by saveToXml.
			if (Element.GetAttribute("ReplicationMode") == "0")
			{
				replicationPackage.Adaptive = true;
			}
			else
			{
				replicationPackage.Adaptive = false;
			}
			XmlElement ReplicationDetailsElement = null;
			// The lookup matches the qualified name "rep:ReplicationDetails", so it depends on the
			// document using the rep prefix.
			ReplicationDetailsElement = XmlSerializationHelpers.GetElement(Element, "ReplicationDetails", XmlSerializationHelpers.BRABEFEN_REPLICATOR_NAMESPACE_PREFIX);
			if (ReplicationDetailsElement != null)
			{
				try
				{
					// A missing ReplicationMap element or an unparsable FamilyID is swallowed,
					// leaving FamilyId unchanged.
					XmlElement ReplicationMapElement = XmlSerializationHelpers.GetElement(ReplicationDetailsElement, "ReplicationMap", XmlSerializationHelpers.BRABEFEN_REPLICATOR_NAMESPACE_PREFIX);
					replicationPackage.FamilyId = new Guid(ReplicationMapElement.GetAttribute("FamilyID"));
				}
				catch { }
				XmlElement SourceInfoElement = XmlSerializationHelpers.GetElement(ReplicationDetailsElement, "SourceInfo", XmlSerializationHelpers.BRABEFEN_REPLICATOR_NAMESPACE_PREFIX);
				// SourceInfo is required once ReplicationDetails is present; without it this
				// access throws NullReferenceException.
				replicationPackage.Destination = SourceInfoElement.GetAttribute("ContainerPath");
				if (SourceInfoElement.Attributes["ContainerRootRelativePath"] != null)
				{
					replicationPackage.DestinationRootRelativeUrl = SourceInfoElement.GetAttribute("ContainerRootRelativePath");
				}
				if (SourceInfoElement.Attributes["Type"] != null)
				{
					// Type holds the map type as a short. saveToXml omits it for the minimal
					// format, and then the package falls back to WebApplication.
					replicationPackage.mapType = (ReplicationMap.ReplicationMapType)XmlConvert.ToInt16(SourceInfoElement.Attributes["Type"].Value);
				}
				else
				{
					replicationPackage.mapType = ReplicationMap.ReplicationMapType.WebApplication;
				}
			}
			// Files and Events are looked up the same way and passed on without a null check.
			replicationPackage.BitBucket.loadXML(XmlSerializationHelpers.GetElement(Element, "Files", XmlSerializationHelpers.BRABEFEN_REPLICATOR_NAMESPACE_PREFIX));
			// Bit-bucket data is marked as needed only when the loaded Files list contains at
			// least one prefixed storage file.
			replicationPackage.BitBucketDataNeeded = replicationPackage.BitBucket.PrefixedStorageFiles.Count > 0;
			replicationPackage.Events.loadXML(XmlSerializationHelpers.GetElement(Element, "Events", XmlSerializationHelpers.BRABEFEN_REPLICATOR_NAMESPACE_PREFIX));
			return replicationPackage;
		}

		public XmlElement saveToXml(IEntity entity, XmlDocument XmlDoc, string XmlNamespace, string ElementName, bool SaveContents)
		{
			ReplicationPackage replicationPackage = (ReplicationPackage)entity;
			// This new Replicator instance supplies the running agent's Version for AgentVersion;
			// the package's own AgentVersion is not written.
			Lorvevex.Replicator.Replicator Replicator = new Lorvevex.Replicator.Replicator();
			XmlAttribute attr = null;

			XmlElement ReplicationPackageElement = XmlDoc.CreateElement("rep", ElementName, XmlNamespace);
			// The package element becomes the document's root, so the XmlDoc passed in must have
			// no root element yet or AppendChild throws.
			XmlDoc.AppendChild(ReplicationPackageElement);
			ReplicationPackageElement.SetAttribute("xmlns", XmlSerializationHelpers.BRABEFEN_ENTITIES_NAMESPACE); 

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("ID"));
			attr.Value = replicationPackage.PackageID.ToString();

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("AgentVersion"));
			attr.Value = Replicator.Version.ToString();

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("RepositoryPlatform"));
			attr.Value = "SharePoint";

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("RepositoryVersion"));
			attr.Value = Utilities.WSSVersionHelper.SharePointVersionNumber.ToString();

			// TenantId is always written as the empty Guid and loadXML does not read it back.
			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("TenantId"));
			attr.Value = XmlConvert.ToString(Guid.Empty);

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("SequenceKey"));
			attr.Value = replicationPackage.SequenceKey;

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("SequenceNumber"));
			attr.Value = replicationPackage.SequenceNumber.ToString();

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("PreviousID"));
			attr.Value = replicationPackage.PrevPackageID.ToString();

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("PreviousSequenceNumber"));
			attr.Value = replicationPackage.PrevSequenceNumber.ToString();

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("OriginConnectionId"));
			attr.Value = replicationPackage.OriginWebApplicationId.ToString();

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("OriginConnectionName"));
			attr.Value = replicationPackage.OriginConnectionName;

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("ConnectionTag"));
			attr.Value = replicationPackage.GroupName;

			// attr still refers to ConnectionTag here. When specific groups exist, their names
			// joined with ';' replace GroupName; for example, groups A and B give "A;B".
			if (replicationPackage.SpecificReplicationGroups.Count > 0)
			{
				string[] groupNames = replicationPackage.SpecificReplicationGroups.Select((g) => { return g.Name; }).ToArray<string>();
				attr.Value = string.Join(";", groupNames.ToArray<string>());
			}

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("Classification"));
			attr.Value = replicationPackage.Classification.Id.ToString();

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("Created"));
			attr.Value = XmlConvert.ToString(replicationPackage.CreatedDate, XmlDateTimeSerializationMode.Unspecified);

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("QueuesetName"));
			attr.Value = replicationPackage.QueueSetName;

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("Name"));
			attr.Value = replicationPackage.Name;

			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("UILocale"));
			attr.Value = replicationPackage.UILocale.ToString();

			// ReplicationMode
			attr = ReplicationPackageElement.Attributes.Append(XmlDoc.CreateAttribute("ReplicationMode"));
			if (replicationPackage.Adaptive)
			{
				attr.Value = "0";
			}
			else
			{
				attr.Value = "1";
			}

			XmlElement ReplicationDetailsElement = XmlDoc.CreateElement("rep", "ReplicationDetails", XmlNamespace);
			ReplicationPackageElement.AppendChild(ReplicationDetailsElement);

			XmlElement ReplicationMapElement = XmlDoc.CreateElement("rep", "ReplicationMap", XmlNamespace);
			ReplicationDetailsElement.AppendChild(ReplicationMapElement);
			attr = ReplicationMapElement.Attributes.Append(XmlDoc.CreateAttribute("ID"));
			// ID is written from the map's resolved ID, but loadXML reads back only FamilyID.
			attr.Value = XmlConvert.ToString(replicationPackage.ReplicationMap.ResolvedMapID);
			attr = ReplicationMapElement.Attributes.Append(XmlDoc.CreateAttribute("FamilyID"));
			attr.Value = XmlConvert.ToString(replicationPackage.FamilyId);

			XmlElement SourceInfoElement = XmlDoc.CreateElement("rep", "SourceInfo", XmlNamespace);
			ReplicationDetailsElement.AppendChild(SourceInfoElement);
			attr = SourceInfoElement.Attributes.Append(XmlDoc.CreateAttribute("ContainerPath"));
			attr.Value = replicationPackage.Destination;
			attr = SourceInfoElement.Attributes.Append(XmlDoc.CreateAttribute("ContainerRootRelativePath"));
			attr.Value = replicationPackage.DestinationRootRelativeUrl;
			if (replicationPackage.Format != Interfaces.PackageFormat.XML_Minimal)
			{
				attr = SourceInfoElement.Attributes.Append(XmlDoc.CreateAttribute("Type"));
				attr.Value = XmlConvert.ToString((short)replicationPackage.mapType);
			}

			ReplicationPackageElement.AppendChild(replicationPackage.BitBucket.saveToXml(XmlDoc, XmlNamespace, string.Empty));
			ReplicationPackageElement.AppendChild(replicationPackage.Events.saveToXml(XmlDoc, XmlNamespace, string.Empty));

			return ReplicationPackageElement;
		}

		public XmlSchemaSet XmlSchema
		{
			get
			{
				if (_xmlSchemaSet == null)
				{
					_xmlSchemaSet = new XmlSchemaSet();
					XmlSerializationHelpers.AddNamespace(_xmlSchemaSet, XmlSerializationHelpers.BRABEFEN_ENTITIES_NAMESPACE, XmlSerializationHelpers.REPLICATOR_PACKAGE_FULL_XSD);
					XmlSerializationHelpers.AddNamespace(_xmlSchemaSet, XmlSerializationHelpers.BRABEFEN_REPLICATOR_NAMESPACE, XmlSerializationHelpers.BRABEFEN_REPLICATOR_XSD);
				}
				return _xmlSchemaSet;
			}
		}
		#endregion
	}
}
