using System;
using System.Collections.Generic;
using System.IO;

using Brabefen.Replicator;
using Lorvevex.Replicator;
using Lorvevex.Replicator.EventHandlers;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Transports.Interfaces;
using Brabefen.Replicator.Transports.ProtocolConfigurations;

namespace Brabefen.Replicator.Transports.Transports
{
    /// <summary>
    /// Transport that moves package files by copying them to and from a shared folder (the
    /// configuration's RemoteUNCPath). A copy is done when it is asked for, so there are no
    /// transfer jobs to start, watch or finish.
    /// </summary>
    public class FileCopyTransport : ITransport
    {
        public FileCopyTransport()
            : base() { }

        /// <summary>
        /// The files are copied as they are, without differential compression.
        /// </summary>
        public bool DifferentialCompressionSupported
        {
            get { return false; }
        }

        /// <summary>
        /// The package data states a copied package file can be in.
        /// </summary>
        public PackageDataState[] PackageDataStatesSupported
        {
            get
            {
                List<PackageDataState> states = new List<PackageDataState>();
                states.Add(PackageDataState.Memory);
                states.Add(PackageDataState.Encrypted);
                states.Add(PackageDataState.Compressed);
                states.Add(PackageDataState.EncryptedCompressed);

                return states.ToArray();
            }
        }

        /// <summary>
        /// Copies the file named by RemoteFile (its last path or URL segment) from the shared
        /// folder to LocalFileName under TempPath. The transfer is complete on return, so no job
        /// is created.
        /// </summary>
        public Guid CreateReceivePackage(ITransportProtocolConfiguration TransportProtocolConfiguration, Guid QueueItemID, string LocalFileName, string RemoteFile, string AuthenticationMode, string TempPath, out bool TransferComplete)
        {
            FileCopyTransportProtocolConfiguration fileCopyConfig = (FileCopyTransportProtocolConfiguration)TransportProtocolConfiguration;

            File.Copy(Path.Combine(fileCopyConfig.RemoteUNCPath, remoteFileName(RemoteFile)), Path.Combine(TempPath, LocalFileName), true);
            TransferComplete = true;

            return Guid.Empty;
        }

        /// <summary>
        /// Copies LocalFileName to the shared folder under the name RemoteFile names, and returns
        /// the id the copy is known by (kept on the configuration as its job id).
        /// </summary>
        public Guid CreateSendPackage(ITransportProtocolConfiguration TransportProtocolConfiguration, Guid PackageID, Guid QueueItemID, string LocalFileName, string RemoteFile, string AuthenticationMode)
        {
            FileCopyTransportProtocolConfiguration fileCopyConfig = (FileCopyTransportProtocolConfiguration)TransportProtocolConfiguration;

            File.Copy(LocalFileName, Path.Combine(fileCopyConfig.RemoteUNCPath, remoteFileName(RemoteFile)), true);
            fileCopyConfig.FileCopyJobID = Guid.NewGuid();

            return fileCopyConfig.FileCopyJobID;
        }

        /// <summary>
        /// The last segment of a path or URL: the file name.
        /// </summary>
        private static string remoteFileName(string RemoteFile)
        {
            return RemoteFile.Substring(RemoteFile.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
        }

        public void StartTransfer(Guid TransferJobID)
        {
        }

        public void CancelTransfer(Guid TransferJobID)
        {
        }

        public void ReceivePackageComplete(Guid TransferJobID, string FileDownloadLocation, ReplicationQueueItemStatus Status, bool FailIfError, string StatusMessage, bool PreStateChange, bool ThrowErrorIfFileIsMissing)
        {
        }

        public void FinalizeTransfer(Guid TransferJobID, int TransportRetryCount, bool ThrowErrorIfFileIsMissing)
        {
        }

        public void RestartTransfer()
        {
        }

        /// <summary>
        /// Returns null because a copy has no job status to report.
        /// </summary>
        public TransportJob AddTransportJobStatus(string EngineName, Guid TransferJobID)
        {
            return null;
        }

        /// <summary>
        /// Returns null, as the offline transport does: there are no jobs.
        /// </summary>
        public List<TransportJob> UpdateTransportJobStatuses(string EngineName)
        {
            return null;
        }

        #region Replication Methods

        /// <summary>
        /// Prepares an outbound item as the BITS transport does: adaptive packages are accepted
        /// (a firewalled sender cascades its subscriptions first), others replicate directly when
        /// changed or forced; a firewalled sender's file goes out through a queued upload, which
        /// this transport copies. Unchanged, unforced packages end as an error or as skipped.
        /// </summary>
        public void ReplicatePackage(ReplicationQueueItem PreviousItem, OutboundReplicationQueueItem CurrentItem, bool Force, bool MarkOutboundComplete)
        {
            ReplicationPackage rpPackage = CurrentItem.ReplicationPackage;

            bool isFirewalledSender = rpPackage.CurrentPackageConnection != null &&
                                    rpPackage.CurrentPackageConnection.Server != null ?
                                    rpPackage.CurrentPackageConnection.Server.ServerReplicationMode == ReplicationMode.FirewalledSender : false;

            if (PreviousItem == null || PreviousItem.Status != ReplicationQueueItemStatus.NestedPublish)
            {
                CurrentItem.FileName = rpPackage.TransferFileName(CurrentItem);

                if (rpPackage.Adaptive)
                {
                    if (isFirewalledSender)
                    {
                        rpPackage.CurrentPackageConnection.cascadePackage(true);
                    }

                    CurrentItem.AcceptQueueItem(true, -1L);
                }
                else
                {
                    if (rpPackage.State != PackageState.Unknown || Force)
                        CurrentItem.ReplicateDirect();
                }

                if (isFirewalledSender)
                {
                    CurrentItem.QueueBITSUpload();
                }

                if (rpPackage.State == PackageState.Unknown && !Force)
                {
                    bool error = false;
                    for (int i = 0; i < rpPackage.Events.Count; i++)
                    {
                        if (rpPackage.Events[i].Status == EventStatus.ErrorOnOutbound)
                        {
                            error = true;
                            break;
                        }
                    }

                    if (error)
                    {
                        CurrentItem.MarkError(Lorvevex.Replicator.Utilities.ResourceText.GetString("ERR_OCCURRED_ONE_OR_MORE_EVENTS"), false);
                    }
                    else
                    {
                        CurrentItem.MarkSkipped(Lorvevex.Replicator.Utilities.ResourceText.GetString("REPLICATION_NOT_NEEDED_PACKAGE"));
                    }
                }
            }
        }

        #endregion
    }
}
