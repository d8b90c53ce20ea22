using System;
using System.Collections;
using System.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// The entries of an offline transport manifest: one per exported queue item. The manifest
	/// is an XML file, read from the import path given and written to ExportPath on each save.
	/// </summary>
	public class ExportQueueItemsCollection : DatabaseCollection
	{
		private string _importPath;
		private ExportQueueItemsDS _dsExportQueueItems;

		/// <summary>
		/// A manifest read from ImportPath; with no import path the manifest starts empty.
		/// </summary>
		internal ExportQueueItemsCollection(string ImportPath, Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject)
			: base(Replicator, Database, ParentObject)
		{
			_importPath = ImportPath;
		}

		/// <summary>
		/// The manifest file the entries are written to.
		/// </summary>
		public string ExportPath { get; set; }

		protected override ICollection createCollectionContainer()
		{
			return new ArrayList();
		}

		protected override void retrieveRowsFromDB()
		{
			using (ExportQueueItemsDAL dal = new ExportQueueItemsDAL(Replicator, ReplicatorDatabase))
			{
				_dsExportQueueItems = dal.GetAllExportQueueItems(_importPath);
			}
		}

		internal override void loadArray()
		{
			base.loadArray();
			foreach (ExportQueueItemsDS.ExportQueueItemsRow itemRow in _dsExportQueueItems.ExportQueueItems)
			{
				addObject(new ExportQueueItems(this, itemRow, false));
			}
		}

		internal override void addObject(BaseObject Object)
		{
			((IList)collectionContainer).Add(Object);
		}

		/// <summary>
		/// Writes the manifest to ExportPath.
		/// </summary>
		internal override void saveState()
		{
			if (IsUpdateOK && _dsExportQueueItems != null)
			{
				using (ExportQueueItemsDAL dal = new ExportQueueItemsDAL(Replicator, ReplicatorDatabase))
				{
					_dsExportQueueItems = dal.UpdateExportQueueItems(ExportPath, _dsExportQueueItems);
				}
			}
			base.saveState();
		}

		/// <summary>
		/// Adds a manifest entry for an exported queue item; it joins the manifest when it is
		/// updated.
		/// </summary>
		public ExportQueueItems Add(int ID, string LocalServerName, Guid LocalVirtualServerID, Guid DestinationVirtualServerID, string RemoteServerName,
			string DestinationURL, Guid DestinationSiteID, Guid DestinationWebID, string ZipFileName, Guid QueueItemID, Guid PackageID,
			string PackageSequenceKey, long PackageSequenceNumber, string PackageName, Version ReplicatorVersion, ReplicationMode ServerReplicationMode,
			long TotalPackageSize, long FileCRC, int ClassificationId, bool Adaptive)
		{
			if (_dsExportQueueItems == null)
				_dsExportQueueItems = new ExportQueueItemsDS();

			ExportQueueItemsDS.ExportQueueItemsRow createdRow = _dsExportQueueItems.ExportQueueItems.NewExportQueueItemsRow();
			createdRow.ID = ID;
			createdRow.LocalServerName = LocalServerName;
			createdRow.LocalVirtualServerID = LocalVirtualServerID;
			createdRow.DestinationVirtualServerID = DestinationVirtualServerID;
			createdRow.RemoteServerName = RemoteServerName;
			createdRow.DestinationURL = DestinationURL;
			createdRow.DestinationSiteID = DestinationSiteID;
			createdRow.DestinationWebID = DestinationWebID;
			createdRow.ZipFileName = ZipFileName;
			createdRow.QueueItemID = QueueItemID;
			createdRow.PackageID = PackageID;
			createdRow.PackageSequenceKey = PackageSequenceKey;
			createdRow.PackageSequenceNumber = PackageSequenceNumber;
			createdRow.PackageName = PackageName;
			createdRow.ReplicatorVersion = ReplicatorVersion.ToString();
			createdRow.ServerReplicationMode = (int)ServerReplicationMode;
			createdRow.TotalPackageSize = TotalPackageSize;
			createdRow.FileCRC = FileCRC;
			createdRow.ClassificationId = ClassificationId;
			createdRow.Adaptive = Adaptive;
			createdRow.Processed = false;

			ExportQueueItems retVal = new ExportQueueItems(this, createdRow, true);
			addObject(retVal);
			return retVal;
		}

		internal override DataRow createNewRow()
		{
			return _dsExportQueueItems.ExportQueueItems.NewExportQueueItemsRow();
		}

		internal override DataTable Table
		{
			get { return _dsExportQueueItems.ExportQueueItems; }
		}
	}
}
