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
    /// Transport that moves no data itself. All job methods are no-ops that return empty or null
    /// values, and replication only marks ready items as exported.
    /// </summary>
    public class GatewayTransport : ITransport
    {

        public GatewayTransport()
            : base() { }

        /// <summary>
        /// Gets whether or not a transport supports differential compression.  If this returns true, the transport will adjust the level of 
        /// differential compression based upon the current value of the ReplicationPackage's DifferentialCompressionSupported property, which 
        /// is populated when ReplicationPackage.MatchEntities() is called.
        /// </summary>
        public bool DifferentialCompressionSupported
        {
            // No differential compression is done, because this transport never handles file
            // bytes.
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
        /// <param name="RemoteFile">MS Sync protocol webservice file download path - normally qualified with host server and web service name and ends with the file name to download</param>
        /// <param name="AuthenticationMode">Basic or NTLM</param>
        /// <param name="TransferComplete">returns true if the transfer is complete, otherwise false if the transfer is downloading</param>
        /// <returns>Transfer job ID if job successfully created, otherwise NULL if no job necessary because file already downloaded.</returns>
         public Guid CreateReceivePackage(Brabefen.Replicator.Transports.Interfaces.ITransportProtocolConfiguration TransportProtocolConfiguration, Guid QueueItemID, string LocalFileName, string RemoteFile, string AuthenticationMode, string TempPath, out bool TransferComplete)
        {
            // No job is created. Guid.Empty tells the caller that there is nothing to track.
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
         /// <param name="RemoteFile">MS Sync protocol webservice file upload path - normally qualified with host server and web service name and ends with the file name to upload</param>
         /// <param name="AuthenticationMode">Basic or NTLM</param>
         /// <returns>Transfer job ID if job successfully created</returns>
         public Guid CreateSendPackage(Brabefen.Replicator.Transports.Interfaces.ITransportProtocolConfiguration TransportProtocolConfiguration, Guid PackageID, Guid QueueItemID, string LocalFileName, string RemoteFile, string AuthenticationMode)
         {
             // Guid.Empty means no transfer job exists; the BITS CancelTransfer treats this value
             // as "nothing to cancel".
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
         /// Returns null because there is no job status to report; callers must handle null.
         /// </summary>
         public TransportJob AddTransportJobStatus(string EngineName, Guid TransferJobID)
         {
             return null;
         }

         /// <summary>
         /// Returns null rather than an empty list, so callers must check before iterating.
         /// </summary>
         public List<TransportJob> UpdateTransportJobStatuses(string EngineName)
         {
             return null;
         }

        #region Replication Methods

        /// <summary>
        /// Only items in ReadyForTransfer move on; items in any other state are left unchanged.
        /// This transport marks them exported, while the offline transport marks them ready for
        /// export.
        /// </summary>
        public void ReplicatePackage(ReplicationQueueItem PreviousItem, OutboundReplicationQueueItem CurrentItem, bool Force, bool MarkOutboundComplete)
        {
            if (CurrentItem.State == ReplicationQueueItemState.ReadyForTransfer)
            {
                CurrentItem.MarkExported();
            }
        }

        #endregion
    }
}
