using System;
using System.Collections.Generic;
using System.Linq;

using Brabefen.Replicator;
using Lorvevex.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Transports.Interfaces;
using Brabefen.Replicator.Transports.ProtocolConfigurations;


namespace Brabefen.Replicator.Transports.Transports
{
    /// <summary>
    /// Transport for offline movement of packages. Like the gateway transport it creates no jobs;
    /// replication only marks ready items for a later manual export.
    /// </summary>
    public class OfflineTransport : ITransport
    {

        public OfflineTransport()
            : base() { }

        /// <summary>
        /// Gets whether or not a transport supports differential compression.  If this returns true, the transport will adjust the level of 
        /// differential compression based upon the current value of the ReplicationPackage's DifferentialCompressionSupported property, which 
        /// is populated when ReplicationPackage.MatchEntities() is called.
        /// </summary>
        public bool DifferentialCompressionSupported
        {
            // No differential compression is done, because no transfer is carried out here.
            get { return false; }
        }

        /// <summary>
        /// Gets a collection of the allowed package data states allowed by the transport.  If a package is not in one of these states when it
        /// reaches the transport, the transport should convert the state.
        /// </summary>
        public PackageDataState[] PackageDataStatesSupported
        {
            get
            {
                List<PackageDataState> states = new List<PackageDataState>();
                states.Add(PackageDataState.Memory);

                return states.ToArray();
            }
        }


        /// <summary>
        /// This method should create a job to download the file and return the transfer job ID for the new job.
        /// </summary>
        /// <param name="TransportProtocolConfiguration">Specific protocol configuration (if needed to create a download job)</param>
        /// <param name="QueueItemID">queue item id (needed to uniquely map job back to queue item)</param>
        /// <param name="LocalFileName">fully qualified name with path in which to save file</param>
        /// <param name="RemoteFile">unused for offline transport</param>
        /// <param name="AuthenticationMode">unused for offline transport</param>
        /// <param name="TransferComplete">returns true if the transfer is complete, otherwise false if the transfer is downloading</param>
        /// <returns>Transfer job ID if job successfully created, otherwise NULL if no job necessary because file already downloaded.</returns>
        public Guid CreateReceivePackage(Brabefen.Replicator.Transports.Interfaces.ITransportProtocolConfiguration TransportProtocolConfiguration, Guid QueueItemID, string LocalFileName, string RemoteFile, string AuthenticationMode, string TempPath, out bool TransferComplete)
        {
            // No download job is created; an empty id means nothing to track or finalize.
            TransferComplete = false;
            return Guid.Empty;
        }

        /// <summary>
        /// This method should create an upload job to send the file to the remote location and return the transfer job ID for the new job.
        /// </summary>
        /// <param name="TransportProtocolConfiguration">Specific protocol configuration (if needed to create a download job)</param>
        /// <param name="PackageID">Package ID of the package being transported</param>
        /// <param name="QueueItemID">queue item id (needed to uniquely map BITS job back to queue item)</param>
        /// <param name="LocalFileName">fully qualified name with path in which to read file to upload</param>
        /// <param name="RemoteFile">unused for offline transport</param>
        /// <param name="AuthenticationMode">unused for offline transport</param>
        /// <returns>Transfer job ID if job successfully created</returns>
        public Guid CreateSendPackage(Brabefen.Replicator.Transports.Interfaces.ITransportProtocolConfiguration TransportProtocolConfiguration, Guid PackageID, Guid QueueItemID, string LocalFileName, string RemoteFile, string AuthenticationMode)
        {
            // No upload job exists; callers should treat Guid.Empty as "no transfer".
            return Guid.Empty;
        }

        public void StartTransfer(Guid TransferJobID)
        {
        }

        public void CancelTransfer(Guid TransferJobID)
        {
        }

        public void ReceivePackageComplete(Guid TransferJobID, string FileDownloadLocation, Lorvevex.Replicator.ReplicationQueueItemStatus Status, bool FailIfError, string StatusMessage, bool PreStateChange, bool ThrowErrorIfFileIsMissing)
        {
        }

        public void FinalizeTransfer(Guid TransferJobID, int TransportRetryCount, bool ThrowErrorIfFileIsMissing)
        {
        }

        public void RestartTransfer()
        {
        }

        /// <summary>
        /// Returns null because offline items have no job status to report.
        /// </summary>
        public TransportJob AddTransportJobStatus(string EngineName, Guid TransferJobID)
        {
            return null;
        }

        /// <summary>
        /// Returns null, not an empty list, so callers must check before iterating.
        /// </summary>
        public List<TransportJob> UpdateTransportJobStatuses(string EngineName)
        {
            return null;
        }

        #region Replication Methods

        /// <summary>
        /// Only ReadyForTransfer items change. They become ready for export rather than exported,
        /// which is the difference from the gateway transport.
        /// </summary>
        public void ReplicatePackage(ReplicationQueueItem PreviousItem, OutboundReplicationQueueItem CurrentItem, bool Force, bool MarkOutboundComplete)
        {
            if (CurrentItem.State == ReplicationQueueItemState.ReadyForTransfer)
            {
                CurrentItem.MarkReadyForExport();
            }
        }

        #endregion
    }
}
