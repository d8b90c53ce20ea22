using System;
using System.Data;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// A package of this publish server on its way to one connection: it is serialized, then
    /// handed to the connection's transport, which sends it directly, accepts it for adaptive
    /// replication or leaves it for export.
    /// </summary>
    public class OutboundReplicationQueueItem : ReplicationQueueItem
    {
        #region ReplicationPackage Propery

        public override ReplicationPackage ReplicationPackage
        {
            get
            {
                // The package is loaded once and cached. If it is missing from the publish server
                // the getter throws on every access until one is found.
                if (_replicationPackage == null)
                {
                    _replicationPackage = (ReplicationPackage)PublishServer.ReplicationPackages[this.PackageID];
                    if (_replicationPackage != null)
                    {
                        PackageConnection Connection = _replicationPackage.PackageConnections.GetByServerId(this.ServerID);
                        // This item's server gets a package connection when it has none.
                        if (Connection == null)
                        {
                            Connection = _replicationPackage.PackageConnections.Add(this.ServerID, false);
                            Connection.QueueItem = this;
                            Connection.Update();
                        }

                        _replicationPackage.setContext(this.PublishServer, Connection);
                    }
                    else
                        throw new ReplicatorException(ResourceText.GetString("REP_PACKAGE_HAS_BEEN_DELETED"), false, false);
                }

                return _replicationPackage;
            }
        }
        #endregion

        #region DirectPackageState Property

        /// <summary>
        /// The state of the package file sent directly: the source signatures when the connection
        /// transfers differences only, else the complete package.
        /// </summary>
        public ReplicationPackageState DirectPackageState
        {
            get
            {
                if (this.Server.Compression == Server.CompressionScheme.DC)
                    return ReplicationPackageState.SourceSignatures;
                return ReplicationPackageState.Complete;
            }
        }
        #endregion

        #region Process Method

        public override void Process(ReplicationQueueItem PreviousItem)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("OutboundReplicationQueueItem::Process", "Start", string.Format("{0}/{1}", State, Status));

            ReplicationPackage CurrentPackage = null;
            try
            {
                CurrentPackage = this.ReplicationPackage;
            }
            catch (Exception ex)
            {
                MarkError(ex.Message, true, false, ex);
                return;
            }

            try
            {
                // A new package is serialized first; a package ready for transfer goes to the
                // connection's transport. Every other state waits for the remote side.
                if (this.State == ReplicationQueueItemState.NewPackage)
                {
                    CurrentPackage.preSerialize(this);
                    SerializePackage(CurrentPackage, PackageFolder);
                    if (CurrentPackage.Adaptive)
                    {
                        // An adaptive package's data files, which its connections fetch, are zipped as the direct send zips its own.
                        Server template = this.PublishServer.ReplicationGroups[CurrentPackage.ReplicationMapFamily.ReplicationGroupName].TemplateServer;
                        CurrentPackage.createAdaptiveZipFiles(template, template.Compression != Server.CompressionScheme.None, template.PackagePassword, false);
                        CurrentPackage.ChangePackageDataState(CurrentPackage.DataState);
                    }
                    MarkReadyForTransfer();
                }

                if (this.State == ReplicationQueueItemState.ReadyForTransfer)
                {
                    this.Server.Transports.ReplicatePackage(PreviousItem, this, false);
                }
            }
            catch (Exception ex)
            {
                MarkError(ex.Message, true, false, ex);
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("OutboundReplicationQueueItem::Process", "End", string.Format("{0}/{1}", State, Status));
        }

        #endregion

        #region Restart Method

        public override void Restart(bool Force, bool ResetErrors)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("OutboundReplicationQueueItem::Restart", "Start");

            // Cancelled items are never restarted, even when Force is set.
            if (this.Status == ReplicationQueueItemStatus.Cancelled)
                return;

            // Without Force, items in error and items already completed are left untouched;
            // others go back to ready for transfer and are sent again.
            if ((this.Status != ReplicationQueueItemStatus.Error && this.Status != ReplicationQueueItemStatus.Completed) || Force)
            {
                if (ResetErrors)
                    setIgnoreErrorEvents();
                MarkReadyForTransfer();
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("OutboundReplicationQueueItem::Restart", "Updated State/Status", string.Format("{0}/{1}", State, Status));
        }

        #endregion

        #region Transfer Methods

        /// <summary>
        /// Sends a package that is not adaptive straight to the connection: its files are zipped
        /// into the item's transfer file and the remote replication web service is told of it.
        /// </summary>
        public void ReplicateDirect()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("OutboundReplicationQueueItem::ReplicateDirect", "Start");

            this.ReplicationPackage.createPtPZipFiles(this.Server.PackagePassword);

            Guid DestinationSiteId;
            Guid DestinationWebId;
            string DestinationUrl;
            determineDestination(out DestinationSiteId, out DestinationWebId, out DestinationUrl);

            long FileCRC = this.Server.notifyDirectPackage(DestinationSiteId, DestinationWebId, DestinationUrl, this, this.Server.GetReplicationHandler());
            AcceptQueueItem(true, FileCRC);

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("OutboundReplicationQueueItem::ReplicateDirect", "End");
        }

        /// <summary>
        /// Uploads the item's transfer file to the connection through BITS.
        /// </summary>
        public void QueueBITSUpload()
        {
            queueBITSUpload();
        }

        /// <summary>
        /// The target of the package: the site and web of its specific destination ids (a site id
        /// and, after a semicolon, a web id; empty when not given) and the destination URL.
        /// </summary>
        internal void determineDestination(out Guid DestinationSiteId, out Guid DestinationWebId, out string DestinationUrl)
        {
            DestinationSiteId = Guid.Empty;
            DestinationWebId = Guid.Empty;
            DestinationUrl = this.ReplicationPackage.Destination;

            string[] ids = this.ReplicationPackage.SpecificDestinationIds.Split(';');
            if (ids.Length > 0 && !string.IsNullOrEmpty(ids[0]))
                DestinationSiteId = new Guid(ids[0]);
            if (ids.Length > 1 && !string.IsNullOrEmpty(ids[1]))
                DestinationWebId = new Guid(ids[1]);
        }

        #endregion

        #region Constructors

        public OutboundReplicationQueueItem(BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
        }

        #endregion
    }
}
