using System;
using System.Xml;
using Brabefen.Entities;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// The package as an entity: the container its events' entities hang under. Its id and name
	/// are the package's; its XML is the package document.
	/// </summary>
	public partial class ReplicationPackage
	{
		public Guid EntityId
		{
			get { return PackageID; }
			set { PackageID = value; }
		}

		public string EntityName
		{
			get { return Name; }
			set { Name = value; }
		}

		public DateTime Created
		{
			get { return CreatedDate; }
			set { CreatedDate = value; }
		}

		DateTime IEntity.Modified
		{
			get { return Modified; }
			set { _modified = value; }
		}

		public string RootRelativeUrl { get; set; }

		public bool IsContainer
		{
			get { return true; }
		}

		public bool IsAnchorPoint { get; set; }

		public EntityFillLevel FillLevel { get; set; }

		public System.Enum ContentFillLevel { get; set; }

		public string Author { get; set; }

		public string Editor { get; set; }

		[NonSerialized]
		private IEntity _parentEntity;

		public IEntity ParentEntity
		{
			get { return _parentEntity; }
			set { _parentEntity = value; }
		}

		public string ParentRepositoryId { get; set; }

		public LogicalContainerType LogicalContainerType
		{
			get { return LogicalContainerType.Unknown; }
		}

		/// <summary>
		/// The package document (see saveToXml) as an element of XmlDoc.
		/// </summary>
		public XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			return (XmlElement)XmlDoc.ImportNode(saveToXml().DocumentElement, true);
		}

		/// <summary>
		/// Reads the package from a package document's root element (see loadXML).
		/// </summary>
		public void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			XmlDocument packageDocument = new XmlDocument();
			packageDocument.AppendChild(packageDocument.ImportNode(Element, true));
			loadXML(packageDocument);
		}
	}
}
