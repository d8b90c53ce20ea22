/*
 * Inbound queue for one source server that chooses its database query by whether a package
 * sequence key was given. With a key it loads items in the TransferComplete state for that key and
 * replication map family. Without one it loads the items that still need transfer. The constructor
 * keeps the key and family ID and caps the look-ahead from the inbound settings.
 */
using System;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;
using Microsoft.SharePoint;
using System.Xml.Schema;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities.Databases;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Licensing;
using Brabefen.Utilities;
using Newtonsoft.Json;
using System.Web.UI;

namespace Lorvevex.Replicator
{
    public class InboundReplicationQueue : ReplicationQueue
    {
        private string _packageSequenceKey = String.Empty;
        private Guid _replicationMapFamilyId = Guid.Empty;

        /// <summary>
        /// Unlike the ready-to-apply queue, this uses the base constructor's short form and does
        /// not set the ready-to-apply flag.
        /// </summary>
        internal InboundReplicationQueue(Lorvevex.Replicator.Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, string PackageSequenceKey, Guid ReplicationMapFamilyId) : 
            base(Replicator, Database, ParentObject)
        {
            this._packageSequenceKey = PackageSequenceKey;
            this._replicationMapFamilyId = ReplicationMapFamilyId;

            this.MaxPackageCount = Replicator.Settings.GeneralSettings.InboundQueueItemLookAhead;
        }

        protected override void retrieveRowsFromDB()
        {
            using (ReplicationQueueItemsDAL d = new ReplicationQueueItemsDAL(Replicator, this.ReplicatorDatabase))
            {
                int SourceServerID = ((Server)this._ParentObject).ServerID;
                // Null and empty keys both take the else branch, where neither the family ID nor
                // MaxPackageCount is passed.
                if (!String.IsNullOrEmpty(this._packageSequenceKey))
                {
                    // This method is being used for Scheduled replications.  
                    this.queueDS = d.GetAllReplicationQueueItems(this.PublishServer.ID, ReplicationDirection.Inbound, SourceServerID, this.MaxPackageCount,
                        true, true, ReplicationQueueItemState.TransferComplete, false, false, false, this._packageSequenceKey, this._replicationMapFamilyId);
                }
                else
                {
                    this.queueDS = d.GetQueueItemsThatNeedTransfer(this.PublishServer.ID, SourceServerID);
                }
            }
        }
    }
}
