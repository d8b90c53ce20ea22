/*
 * Contract for a package transport. It reports the package data states it supports and whether
 * differential compression is available. It creates send and receive transfer jobs identified by
 * Guid, starts, cancels, restarts and finalizes them, and records when a received package
 * completes. It also tracks transport job statuses for each engine name.
 */
using System;
using System.Collections.Generic;
using Lorvevex.Replicator;

namespace Brabefen.Replicator.Transports.Interfaces
{
    public interface ITransport
    {
        Brabefen.Replicator.Interfaces.PackageDataState[] PackageDataStatesSupported { get; }

        bool DifferentialCompressionSupported { get; }

        /// <summary>
        /// TransferComplete is an out flag, so the caller learns at creation time whether the
        /// receive transfer has already finished.
        /// </summary>
        Guid CreateReceivePackage(ITransportProtocolConfiguration TransportProtocolConfiguration, Guid QueueItemID, string LocalFileName, string RemoteFile, string AuthenticationMode, string TempPath, out bool TransferComplete);

        Guid CreateSendPackage(ITransportProtocolConfiguration TransportProtocolConfiguration, Guid PackageID, Guid QueueItemID, string LocalFileName, string RemoteFile, string AuthenticationMode);
        void StartTransfer(Guid TransferJobID);

        void CancelTransfer(Guid TransferJobID);

        void RestartTransfer();

        /// <summary>
        /// The retry count and the missing-file flag decide how finalization treats a transfer
        /// whose file is not there.
        /// </summary>
        void FinalizeTransfer(Guid TransferJobID,int TransportRetryCount, bool ThrowErrorIfFileIsMissing);

        void ReceivePackageComplete(Guid TransferJobID, string FileDownloadLocation, ReplicationQueueItemStatus Status, bool FailIfError, string StatusMessage, bool PreStateChange, bool ThrowErrorIfFileIsMissing);
        TransportJob AddTransportJobStatus(string EngineName, Guid TransferJobID);
        List<TransportJob> UpdateTransportJobStatuses(string EngineName);
        /// <summary>
        /// Force and MarkOutboundComplete are passed along with the previous and current queue
        /// items.
        /// </summary>
        void ReplicatePackage(ReplicationQueueItem PreviousItem, OutboundReplicationQueueItem CurrentItem, bool Force, bool MarkOutboundComplete);
    }
}
