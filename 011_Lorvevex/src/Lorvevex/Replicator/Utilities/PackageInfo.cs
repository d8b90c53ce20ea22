/*
 * Carries the state of one replication package as a serializable set of public fields. The fields
 * are filled either from a local ReplicationQueueItem and its PackageConnection, or by copying
 * another PackageInfo such as one received from the remote side. UpdatePackage then pushes the
 * snapshot into a local queue item found by package ID, preferring the item that runs opposite to
 * this snapshot's direction when several exist. QueueItemID falls back to ID when no queue item ID
 * was set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Replicator.Interfaces;

namespace Lorvevex.Replicator.Utilities
{
    [Serializable]
    public class PackageInfo
    {

        public Lorvevex.Replicator.ReplicationQueueItemState State = Lorvevex.Replicator.ReplicationQueueItemState.Invalid;

        public Lorvevex.Replicator.ReplicationQueueItemStatus Status = Lorvevex.Replicator.ReplicationQueueItemStatus.Invalid;

        public string StatusMessage = string.Empty;

        public ReplicationDirection Direction;

        public System.Guid ID = System.Guid.Empty;

        public System.Guid _queueItemID = System.Guid.Empty;

        public string DestinationURL = string.Empty;

        public string PackageSequenceKey = string.Empty;

        public long PackageSequenceNumber;

        public string Name = string.Empty;

        public System.Guid SiteID = System.Guid.Empty;

        public System.Guid WebID = System.Guid.Empty;

        public string RepositoryId = string.Empty;

        public System.Guid FamilyId = System.Guid.Empty;

        public long TotalPackageSize;

        public long TotalTransferredSize;

        public long FileCRC;

        /// <summary>
        /// int.MinValue marks that no classification was copied; the queue-item constructor sets it
        /// only when the item has a ReplicationPackage.
        /// </summary>
        public int ClassificationId = int.MinValue;

        public bool Adaptive;

        /// <summary>
        /// Fills _queueItemID from ID on first read while it is still Guid.Empty, so a snapshot
        /// without a queue item ID reports the package ID; the getter writes the field, so the
        /// fallback sticks even if ID changes later.
        /// </summary>
        public System.Guid QueueItemID
        {
            get
            {
                if (this._queueItemID == System.Guid.Empty)
                {
                    this._queueItemID = this.ID;
                }
                return this._queueItemID;
            }
        }

        public PackageInfo()
        {
        }

        public PackageInfo(PackageInfo RemotePackage)
        {
            this.ID = RemotePackage.ID;
            // Reads the property rather than the field, so the source's getter may write its own
            // ID into the source's empty _queueItemID before the value is copied here.
            this._queueItemID = RemotePackage.QueueItemID;
            this.Direction = RemotePackage.Direction;
            this.DestinationURL = RemotePackage.DestinationURL;
            this.PackageSequenceKey = RemotePackage.PackageSequenceKey;
            this.PackageSequenceNumber = RemotePackage.PackageSequenceNumber;

            this.Name = RemotePackage.Name;
            this.State = RemotePackage.State;
            this.Status = RemotePackage.Status;
            this.StatusMessage = RemotePackage.StatusMessage;
            this.SiteID = RemotePackage.SiteID;
            this.WebID = RemotePackage.WebID;
            this.RepositoryId = RemotePackage.RepositoryId;
            this.FamilyId = RemotePackage.FamilyId;
            this.TotalPackageSize = RemotePackage.TotalPackageSize;
            this.TotalTransferredSize = RemotePackage.TotalTransferredSize;
            this.FileCRC = RemotePackage.FileCRC;
            this.ClassificationId = RemotePackage.ClassificationId;
            this.Adaptive = RemotePackage.Adaptive;
        }

        public PackageInfo(Lorvevex.Replicator.ReplicationQueueItem QueueItem, Lorvevex.Replicator.PackageConnection PackageConnection)
        {
            this.ID = QueueItem.PackageID;
            this._queueItemID = QueueItem.ID;
            this.Direction = QueueItem.ReplicationDirection;
            // DestinationURL stays empty unless a connection exists and reports a redirect, in
            // which case the redirected URL is carried along.
            if (PackageConnection == null || !PackageConnection.Redirected)
            {
                this.DestinationURL = string.Empty;
            }
            else
            {
                this.DestinationURL = PackageConnection.RedirectedUrl;
            }
            this.PackageSequenceKey = QueueItem.PackageSequenceKey;
            this.PackageSequenceNumber = QueueItem.PackageSequenceNumber;
            this.Name = QueueItem.Name;
            this.State = QueueItem.State;
            this.Status = QueueItem.Status;
            this.StatusMessage = QueueItem.StatusMessage;
            this.TotalPackageSize = QueueItem.TotalPackageSize;
            this.TotalTransferredSize = QueueItem.TotalTransferredSize;
            this.FileCRC = QueueItem.FileCRC;
            // Site, web, repository, family, classification and adaptive values come only from an
            // attached ReplicationPackage; without one they keep their field defaults (Guid.Empty,
            // string.Empty, int.MinValue, false).
            if (QueueItem.ReplicationPackage != null)
            {
                this.SiteID = QueueItem.SiteID;
                this.WebID = QueueItem.WebID;
                this.RepositoryId = QueueItem.ReplicationPackage.RepositoryId;
                this.FamilyId = QueueItem.ReplicationPackage.FamilyId;
                this.ClassificationId = QueueItem.ReplicationPackage.Classification.Id;
                this.Adaptive = QueueItem.ReplicationPackage.Adaptive;
            }
        }

        public void UpdatePackage(Lorvevex.Replicator.ReplicationQueue Queue, Lorvevex.Replicator.Server Server, bool UpdateStatus)
        {
            ReplicationQueueItem item = null;

            // A KeyNotFoundException from the lookup or the update is swallowed and leaves the
            // queue unchanged; any other exception reaches the caller.
            try
            {
                // Any direction other than Outbound maps to Outbound, so an Inbound snapshot looks
                // for the Outbound item and an Outbound one for the Inbound item.
                ReplicationDirection reverse = (this.Direction == ReplicationDirection.Outbound) ? ReplicationDirection.Inbound : ReplicationDirection.Outbound;
                List<ReplicationQueueItem> replicationQueueItems = Queue.GetQueueItemByPackageID(this.ID);
                // With two or more items, e.g. one Outbound and one Inbound while this.Direction
                // is Outbound, the Inbound item is chosen, and if none runs the reverse direction
                // nothing is updated; with exactly one item it is used whatever its direction;
                // with none nothing happens.
                if (replicationQueueItems.Count > 1)
                {
                    if (replicationQueueItems.Count((ReplicationQueueItem qI) => qI.ReplicationDirection == reverse) > 0)
                    {
                        item = replicationQueueItems.First((ReplicationQueueItem qI) => qI.ReplicationDirection == reverse);
                    }
                }
                else if (replicationQueueItems.Count > 0)
                {
                    item = replicationQueueItems[0];
                }
                if (item != null)
                {
                    // Hands this snapshot, the server and the UpdateStatus flag to the chosen
                    // queue item, which applies them.
                    item.updateQueueItem(this, Server, UpdateStatus);
                }
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
            }
        }
    }
}
