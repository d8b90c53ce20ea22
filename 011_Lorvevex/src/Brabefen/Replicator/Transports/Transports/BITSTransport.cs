using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

using Brabefen.Replicator;
using Lorvevex.Replicator;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Transports.Interfaces;
using Brabefen.Replicator.Transports.ProtocolConfigurations;

namespace Brabefen.Replicator.Transports.Transports
{
    /// <summary>
    /// Transport that moves package files with BITS jobs. It derives from MarshalByRefObject, so an
    /// instance can be called across application domain boundaries by reference instead of being
    /// copied.
    /// </summary>
    public class BITSTransport : MarshalByRefObject, ITransport
    {
        public BITSTransport()
            : base() { }

        /// <summary>
        /// Gets whether or not a transport supports differential compression.  If this returns true, the transport will adjust the level of 
        /// differential compression based upon the current value of the ReplicationPackage's DifferentialCompressionSupported property, which 
        /// is populated when ReplicationPackage.MatchEntities() is called.
        /// </summary>
        public bool DifferentialCompressionSupported
        {
            get { return true; }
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
                states.Add(PackageDataState.Encrypted);
                states.Add(PackageDataState.Compressed);
                states.Add(PackageDataState.EncryptedCompressed);

                return states.ToArray();
            }
        }


        /// <summary>
        /// Basic wins whenever the mode text is "basic" in any case, even if Kerberos is set;
        /// otherwise the Kerberos flag picks Kerberos, and anything else falls back to NTLM. A null
        /// AuthenticationMode throws on ToUpper.
        /// </summary>
        internal BITSHelpers.BitsAuthentication getAuthenticationMode(string AuthenticationMode, bool Kerberos)
        {
            // The default is overwritten on every branch below, so it only documents the fallback.
            BITSHelpers.BitsAuthentication authentication = BITSHelpers.BitsAuthentication.NTLM;
            //NTLM will use basic or NTLM autmoatically based upon server configuration
            if (AuthenticationMode.ToUpper() == "BASIC")
                authentication = BITSHelpers.BitsAuthentication.Basic;
            else if (Kerberos)
                authentication = BITSHelpers.BitsAuthentication.Kerberos;
            else
                authentication = BITSHelpers.BitsAuthentication.NTLM;

            return authentication;
        }

        /// <summary>
        /// This method should create a BITS download job to download the file and return the BITS JOB ID for the new job.
        /// </summary>
        /// <param name="TransportProtocolConfiguration">Specific protocol configuration (if needed to create a download job)</param>
        /// <param name="QueueItemID">queue item id (needed to uniquely map BITS job back to queue item)</param>
        /// <param name="LocalFileName">fully qualified name with path in which to save file</param>
        /// <param name="RemoteFile">MS Sync protocol webservice file download path - normally qualified with host server and web service name and ends with the file name to download</param>
        /// <param name="AuthenticationMode">Basic or NTLM</param>
        /// <param name="TransferComplete">returns true if the transfer is complete, otherwise false if the transfer is downloading</param>
        /// <returns>BITS job ID if job successfully created, otherwise NULL if no job necessary because file already downloaded.</returns>
        public Guid CreateReceivePackage(ITransportProtocolConfiguration TransportProtocolConfiguration, Guid QueueItemID, string LocalFileName, string RemoteFile, string AuthenticationMode, string TempPath, out bool TransferComplete)
        {
            BITSHelpers bitsHelper = new BITSHelpers();
            string domainUser = string.Empty;
            BITSTransportProtocolConfiguration bitsConfig = (BITSTransportProtocolConfiguration)TransportProtocolConfiguration;
            // An empty Domain gives the local-machine form, e.g. user "svc" becomes ".\svc"; with
            // Domain "CORP" it becomes "CORP\svc".
            if (bitsConfig.Domain.Length > 0)
                domainUser = bitsConfig.Domain + "\\" + bitsConfig.UserName;
            else
                domainUser = ".\\" + bitsConfig.UserName;

            Lorvevex.Replicator.Utilities.BITS.BG_JOB_PRIORITY bitsTransportPriority = Lorvevex.Replicator.Utilities.BITS.BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL;

            // The mapping is shifted up one level: High goes to FOREGROUND, Normal to HIGH, and
            // Low to NORMAL. A priority not listed keeps NORMAL.
            switch (bitsConfig.TransportPriority)
            {
                case Brabefen.Replicator.Transports.Interfaces.TransportPriority.High:
                    bitsTransportPriority = Lorvevex.Replicator.Utilities.BITS.BG_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND;
                    break;
                case Brabefen.Replicator.Transports.Interfaces.TransportPriority.Normal:
                    bitsTransportPriority = Lorvevex.Replicator.Utilities.BITS.BG_JOB_PRIORITY.BG_JOB_PRIORITY_HIGH;
                    break;
                case Brabefen.Replicator.Transports.Interfaces.TransportPriority.Low:
                    bitsTransportPriority = Lorvevex.Replicator.Utilities.BITS.BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL;
                    break;
            }

            BITSHelpers.BitsAuthentication bitsAuthentication = getAuthenticationMode(AuthenticationMode, bitsConfig.Kerberos);


            // The existing BITSJobID from the configuration is passed in, so the helper can reuse
            // a job already tied to this configuration.
            Guid retVal = bitsHelper.DownloadFile(bitsConfig.BITSJobID, QueueItemID, domainUser, bitsConfig.Password, TempPath, LocalFileName, RemoteFile, bitsTransportPriority, bitsAuthentication);
            // Always reported as not complete here; completion arrives later through
            // ReceivePackageComplete.
            TransferComplete = false;

            return retVal;
        }

        /// <summary>
        /// This method should create an upload job to send the file to the remote location and return the BITSJobID for the new job.
        /// </summary>
        /// <param name="TransportProtocolConfiguration">Specific protocol configuration (if needed to create a download job)</param>
        /// <param name="PackageID">Package ID of the package being transported</param>
        /// <param name="QueueItemID">queue item id (needed to uniquely map BITS job back to queue item)</param>
        /// <param name="LocalFileName">fully qualified name with path in which to read file to upload</param>
        /// <param name="RemoteFile">MS Sync protocol webservice file upload path - normally qualified with host server and web service name and ends with the file name to upload</param>
        /// <param name="AuthenticationMode">Basic or NTLM</param>
        /// <returns>BITS job ID if job successfully created</returns>
        public Guid CreateSendPackage(ITransportProtocolConfiguration TransportProtocolConfiguration, Guid PackageID, Guid QueueItemID, string LocalFileName, string RemoteFile, string AuthenticationMode)
        {
            BITSTransportProtocolConfiguration bitsConfig = (BITSTransportProtocolConfiguration)TransportProtocolConfiguration;

            Guid jobGuid = bitsConfig.BITSJobID;

            Lorvevex.Replicator.Utilities.BITS.BG_JOB_STATE retVal = Lorvevex.Replicator.Utilities.BITS.BG_JOB_STATE.BG_JOB_STATE_QUEUED;

            //default values
            DateTime retTimeOut = DateTime.Now;
            Guid id = Guid.Empty;

            // Looks for an existing job for this package first, so a retried send resumes that job
            // instead of starting a duplicate upload.
            bool result = BITSHelpers.CheckStatus(jobGuid, PackageID, false, out retVal, out retTimeOut, out id);

            if (result == true)
            {
                // The job id found by the status check replaces the configured id, so the caller
                // gets the job that is actually running.
                jobGuid = id;

                //resume the job if it already exists
                Lorvevex.Replicator.Utilities.BITSHelpers.ResumeBITSJob(jobGuid);
            }
            else
            {
                BITSHelpers bitsHelper = new BITSHelpers();
                string domainUser = null;

                if (bitsConfig.Domain.Length > 0)
                    domainUser = bitsConfig.Domain + "\\" + bitsConfig.UserName;
                else
                    domainUser = ".\\" + bitsConfig.UserName;

                Lorvevex.Replicator.Utilities.BITS.BG_JOB_PRIORITY bitsTransportPriority = Lorvevex.Replicator.Utilities.BITS.BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL;

                switch (bitsConfig.TransportPriority)
                {
                    case Brabefen.Replicator.Transports.Interfaces.TransportPriority.High:
                        bitsTransportPriority = Lorvevex.Replicator.Utilities.BITS.BG_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND;
                        break;
                    case Brabefen.Replicator.Transports.Interfaces.TransportPriority.Normal:
                        bitsTransportPriority = Lorvevex.Replicator.Utilities.BITS.BG_JOB_PRIORITY.BG_JOB_PRIORITY_HIGH;
                        break;
                    case Brabefen.Replicator.Transports.Interfaces.TransportPriority.Low:
                        bitsTransportPriority = Lorvevex.Replicator.Utilities.BITS.BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL;
                        break;
                }

                BITSHelpers.BitsAuthentication bitsAuthentication = getAuthenticationMode(AuthenticationMode, bitsConfig.Kerberos);
                // The upload helper returns the id of the job it used, and that id replaces the
                // configured one.
                jobGuid = bitsHelper.UploadFile(jobGuid, QueueItemID, domainUser, bitsConfig.Password, LocalFileName, RemoteFile, bitsTransportPriority, bitsAuthentication);
            }

            return jobGuid;
        }

        public void StartTransfer(Guid TransferJobID)
        {
            Lorvevex.Replicator.Utilities.BITSHelpers.ResumeBITSJob(TransferJobID);
        }

        public void CancelTransfer(Guid TransferJobID)
        {
            // An empty id means no job was created, so there is nothing to cancel.
            if (TransferJobID != Guid.Empty)
                Lorvevex.Replicator.Utilities.BITSHelpers.CancelBITSJob(TransferJobID);
        }

        /// <summary>
        /// Completes a download by moving the temp file into the publish server's package folder
        /// and promoting the queue item. The item is found by BITS job id. If no item matches, the
        /// file is deleted and the problem is logged.
        /// </summary>
        public void ReceivePackageComplete(Guid TransferJobID, string FileDownloadLocation, ReplicationQueueItemStatus Status, bool FailIfError, string StatusMessage, bool PreStateChange, bool ThrowErrorIfFileIsMissing)
        {
            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
            ReplicationQueueItem localQueueItem = replicator.FindReplicationQueueItemByBITSJobID(TransferJobID);


            if (localQueueItem != null)
            {
                if (Status == ReplicationQueueItemStatus.Error)
                {
                    // An error status only schedules a retry, and the downloaded file is left
                    // where it is.
                    localQueueItem.MarkDownloadRetry(StatusMessage, FailIfError);
                }
                else
                {
                    bool promote = true;

                    // The file is moved only on the final state change; a pre-state-change call
                    // only promotes the item.
                    if (!PreStateChange)
                    {
                        try
                        {
                            //move from temp folder to PackageDataPath
                            if (localQueueItem.ReplicationDirection == ReplicationDirection.Inbound)
                            {
                                // The path is built by plain string concatenation, so
                                // PackageDataPath must already end with a separator.
                                string destFqn = localQueueItem.PublishServer.PackageDataPath + localQueueItem.FileNameFull;
                                if (File.Exists(destFqn))
                                {
                                    try
                                    {
                                        // An existing target is removed first because File.Move
                                        // throws if the destination exists. If the delete fails,
                                        // the error is swallowed and Move then raises an
                                        // IOException, which leads to a retry.
                                        File.Delete(destFqn);
                                    }
                                    catch { }
                                }
                                File.Move(FileDownloadLocation, destFqn);
                            }
                        }
                        catch (IOException ioex)
                        {
                            // IO failures such as a locked or already-existing file are treated as
                            // transient and retried, and the item is not promoted.
                            localQueueItem.MarkDownloadRetry(ioex.Message, FailIfError);
                            promote = false;
                        }
                        catch (Exception ex)
                        {
                            // Other failures mark the item as an error only when the caller asks
                            // for it; otherwise promotion still goes ahead.
                            if (ThrowErrorIfFileIsMissing)
                            {
                                localQueueItem.MarkError(ex.Message, false, false, ex);
                                promote = false; //don't try to call prestate change.  We've already marked the item as an error.
                            }
                        }
                    }

                    if (promote)
                        localQueueItem.MarkDownloadComplete(DateTime.UtcNow, PreStateChange, false);
                }
            }
            else
            {
                //this is bad, which means we lost track of the file since we can't match the BITSJobID back to the queue item - log the event and clean up the file
                try
                {
                    // No queue item owns this file, so it is removed to avoid leaving orphans in
                    // the temp folder. A failed delete is ignored so that logging still happens.
                    File.Delete(FileDownloadLocation);
                }
                catch { }

                ReplicatorException.LogException("BITS Transfer", Lorvevex.Replicator.Utilities.ResourceText.GetString("UNABLE_TO_MATCH_BITSJOB_TO_REP_QUEUEITEM", TransferJobID, FileDownloadLocation), ReplicatorException.Level.Error, true);
            }
        }

        public void FinalizeTransfer(Guid TransferJobID, int TransportRetryCount, bool ThrowErrorIfFileIsMissing)
        {
            Lorvevex.Replicator.Utilities.BITSHelpers.FinalizeBITSJob(TransferJobID, TransportRetryCount, ThrowErrorIfFileIsMissing);
        }

        //called on service startup
        public void RestartTransfer()
        {
            Lorvevex.Replicator.Utilities.BITSHelpers.RestartActiveBITSJobs();
        }

        public TransportJob AddTransportJobStatus(string EngineName, Guid TransferJobID)
        {
            BITSHelpers bitsHelper = new BITSHelpers();
            return bitsHelper.AddTransportJobStatus(EngineName, TransferJobID);
        }

        public List<TransportJob> UpdateTransportJobStatuses(string EngineName)
        {
            BITSHelpers bitsHelper = new BITSHelpers();

            // Each active job's status is also recorded under EngineName. The list may be null,
            // and null is returned unchanged.
            List<TransportJob> tmpJobList = bitsHelper.UpdateActiveBITSJobs(EngineName);
            if (tmpJobList != null && tmpJobList.Count > 0)
            {
                foreach (TransportJob thisJob in tmpJobList)
                {
                    bitsHelper.AddTransportJobStatusByTransportJob(EngineName, thisJob);
                }
            }


            return tmpJobList;
        }

        #region Replication Methods

        /// <summary>
        /// Prepares an outbound item for BITS. A nested-publish child whose parent is not yet ready
        /// is left untouched. Adaptive packages are accepted, and for a firewalled sender the
        /// subscriptions are cascaded; other packages replicate directly when changed or forced.
        /// Unchanged, unforced packages end as an error or as skipped.
        /// </summary>
        public void ReplicatePackage(ReplicationQueueItem PreviousItem, OutboundReplicationQueueItem CurrentItem, bool Force, bool MarkOutboundComplete)
        {
            //Initialize package and determine if replication necessary
            ReplicationPackage rpPackage = CurrentItem.ReplicationPackage;
            

            //Here we need to know if ServerReplicationMode is FirewalledSender as it has not been set yet!
            bool isFirewalledSender = rpPackage.CurrentPackageConnection != null &&
                                    rpPackage.CurrentPackageConnection.Server != null ?
                                    rpPackage.CurrentPackageConnection.Server.ServerReplicationMode == ReplicationMode.FirewalledSender : false; 
            
            //if this item is not a nested publication of a parent, or if it is and the parent is ready to be populated then
            //PreviousItem is populate in a prior step if it exists
            if (PreviousItem == null || PreviousItem.Status != ReplicationQueueItemStatus.NestedPublish)
            {
                //This needs to be done for both conditions - because the dependent item needs this filename to create its export file name
                CurrentItem.FileName = rpPackage.TransferFileName(CurrentItem);

                // For adaptive packages, AcceptQueueItem runs whether or not the package state
                // changed.
                if (rpPackage.Adaptive)
                {
                    //Here we need to know if ServerReplicationMode is FirewalledSender as it has not been set yet!
                    if (isFirewalledSender)
                    {
                        //for firewalled sender we want to go ahead and cascade the package subscriptions
                        //the file transfer will happen outside of these steps, via BITS uploaded via a web service
                        rpPackage.CurrentPackageConnection.cascadePackage(true);
                    }

                    // -1L is passed as the size argument of AcceptQueueItem.
                    CurrentItem.AcceptQueueItem(true, -1L);
                }
                else
                {
                    // Direct replication runs only when the package has changes, unless Force is
                    // set.
                    if (rpPackage.State != PackageState.Unknown || Force)
                        CurrentItem.ReplicateDirect();
                }
                // A firewalled sender cannot be pushed to, so its file goes out through a queued
                // BITS upload in addition to the steps above.
                if (isFirewalledSender)
                {
                    CurrentItem.QueueBITSUpload();
                }

                // Nothing to replicate. If any event failed on outbound, the item becomes an error
                // rather than being skipped quietly.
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
