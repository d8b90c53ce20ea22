using System;
using Lorvevex.Replicator.BusinessEntities;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// One entry of an offline transport manifest: an exported queue item, its package and the
	/// place it is bound for.
	/// </summary>
	public class ExportQueueItems : DatabaseBaseObject
	{
		internal ExportQueueItems(BaseCollection ParentCollection, ExportQueueItemsDS.ExportQueueItemsRow Row, bool bNewDSRow)
			: base(ParentCollection, Row, bNewDSRow)
		{
		}

		internal ExportQueueItemsDS.ExportQueueItemsRow Row
		{
			get { return (ExportQueueItemsDS.ExportQueueItemsRow)row; }
		}

		/// <summary>
		/// The ID of the exported queue item.
		/// </summary>
		public Guid ID
		{
			get { return Row.QueueItemID; }
		}

		public string ZipFileName
		{
			get { return Row.IsZipFileNameNull() ? string.Empty : Row.ZipFileName; }
		}

		public Guid DestinationVirtualServerID
		{
			get { return Row.IsDestinationVirtualServerIDNull() ? Guid.Empty : Row.DestinationVirtualServerID; }
		}

		public string RemoteServerName
		{
			get { return Row.IsRemoteServerNameNull() ? string.Empty : Row.RemoteServerName; }
		}

		public string DestinationURL
		{
			get { return Row.IsDestinationURLNull() ? null : Row.DestinationURL; }
		}

		public Guid DestinationSiteID
		{
			get { return Row.IsDestinationSiteIDNull() ? Guid.Empty : Row.DestinationSiteID; }
		}

		public Guid DestinationWebID
		{
			get { return Row.IsDestinationWebIDNull() ? Guid.Empty : Row.DestinationWebID; }
		}

		public Guid PackageID
		{
			get { return Row.IsPackageIDNull() ? Guid.Empty : Row.PackageID; }
		}

		/// <summary>
		/// The package's classification (its Id, as the package XML gives it); -1 when the
		/// manifest does not say.
		/// </summary>
		public int ClassificationId
		{
			get { return Row.IsClassificationIdNull() ? -1 : Row.ClassificationId; }
		}

		public string PackageSequenceKey
		{
			get { return Row.IsPackageSequenceKeyNull() ? null : Row.PackageSequenceKey; }
		}

		/// <summary>
		/// Int64.MinValue when the manifest gives no sequence number.
		/// </summary>
		public long PackageSequenceNumber
		{
			get { return Row.IsPackageSequenceNumberNull() ? Int64.MinValue : Row.PackageSequenceNumber; }
		}

		public string PackageName
		{
			get { return Row.IsPackageNameNull() ? string.Empty : Row.PackageName; }
		}

		public long TotalPackageSize
		{
			get { return Row.IsTotalPackageSizeNull() ? 0 : Row.TotalPackageSize; }
		}

		public long FileCRC
		{
			get { return Row.IsFileCRCNull() ? 0 : Row.FileCRC; }
		}

		/// <summary>
		/// Null when the manifest does not say (manifests of older versions).
		/// </summary>
		public bool? Adaptive
		{
			get { return Row.IsAdaptiveNull() ? null : Row.Adaptive; }
		}

		public bool Processed
		{
			get { return !Row.IsProcessedNull() && Row.Processed; }
			set { Row.Processed = value; }
		}

		public DateTime ProcessedDate
		{
			get { return Row.IsProcessedDateNull() ? DateTime.MinValue : Row.ProcessedDate; }
			set { Row.ProcessedDate = value; }
		}
	}
}
