/*
 * Inbound queue limited to items already transferred and ready to apply, scoped to one package
 * sequence key and one replication map family. The constructor marks the base queue as
 * ready-to-apply only and caps the look-ahead from the inbound settings. retrieveRowsFromDB
 * overrides the base fetch to fill queueDS from the database.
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
    internal class InboundReadyToApplyQueue : ReplicationQueue
    {
        private string _packageSequenceKey = String.Empty;
        private Guid _replicationMapFamilyId = Guid.Empty;

        internal InboundReadyToApplyQueue(Lorvevex.Replicator.Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject, string PackageSequenceKey, Guid ReplicationMapFamilyId) :
            base(Replicator, Database, ParentObject, Guid.Empty, ReplicationDirection.Inbound, false, true)
        {
            this._packageSequenceKey = PackageSequenceKey;
            this._replicationMapFamilyId = ReplicationMapFamilyId;
            this._readyToApplyOnly = true;
            // The DAL call below takes this as its item limit, so the setting bounds how many
            // queue items one fetch loads.
            this.MaxPackageCount = Replicator.Settings.GeneralSettings.InboundQueueItemLookAhead;
        }

        protected override void retrieveRowsFromDB()
        {
            using (ReplicationQueueItemsDAL d = new ReplicationQueueItemsDAL(Replicator, this.ReplicatorDatabase))
            {
                // The parent object must be a Server; any other type throws InvalidCastException
                // here.
                int SourceServerID = ((Server)this._ParentObject).ServerID;
                // This method is being used via package to package chain replications
                this.queueDS = d.GetAllReplicationQueueItems(this.PublishServer.ID, ReplicationDirection.Inbound, SourceServerID, this.MaxPackageCount,
                    false, false, ReplicationQueueItemState.TransferComplete, true, false, true, this._packageSequenceKey, this._replicationMapFamilyId);
            }
        }
    }
}
