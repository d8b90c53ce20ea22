/*
 * Wraps BITS helper calls so replication queue items can be sent, received, resumed, cancelled and
 * finished through one remotable object. The send and receive calls build the account name and
 * choose an authentication scheme from the queue item's server. They then hand the job to
 * BITSHelpers and return the job's GUID. When a download ends, ReceivePackageComplete looks up the
 * queue item by that GUID, moves an inbound package into the publish server's package folder, and
 * records completion, retry or error on the item. The remaining methods forward to BITSHelpers,
 * some statically and some through a new helper instance per call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.Utilities.BITS;
using TransportPriority=Lorvevex.Replicator.Transport.TransportPriority;
using Lorvevex.Replicator.Utilities;
using BitsAuthentication = Lorvevex.Replicator.Utilities.BITSHelpers.BitsAuthentication;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets a caller in another application domain use this object
    /// through a proxy instead of a serialized copy.
    /// </summary>
    public class Transport : MarshalByRefObject
    {
        /// <summary>
        /// This is the caller-facing priority. CreateReceivePackage maps each value one step higher
        /// onto the BITS priority scale.
        /// </summary>
        public enum TransportPriority
        {
            High,
            Normal,
            Low
        }

        internal Transport()
        {
            
        }

        /// <summary>
        /// Basic wins whenever the mode text equals "BASIC" in any letter case, even for a Kerberos
        /// server. Otherwise the server's Kerberos flag decides between Kerberos and NTLM. A null
        /// mode throws NullReferenceException at ToUpper before any choice is made.
        /// </summary>
        private BitsAuthentication getAuthenticationMode(ReplicationQueueItem QueueItem,string AuthenticationMode)
        {
            BitsAuthentication auth = BitsAuthentication.NTLM;

            if (AuthenticationMode.ToUpper() == "BASIC")
            {
                auth = BitsAuthentication.Basic;
            }
            else if (QueueItem.Server.Kerberos)
            {
                auth = BitsAuthentication.Kerberos;
            }
            else
            {
                auth = BitsAuthentication.NTLM;
            }

            return auth;
        }



        public Guid CreateSendPackage(ReplicationQueueItem QueueItem, string Password, string AuthenticationMode, bool UploadPackage)
        {
            // The GUID already stored on the queue item is checked first, so a repeated call for
            // the same package reuses the existing BITS job instead of creating another one.
            Guid id = QueueItem.BITSJobID;
            BG_JOB_STATE state = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
            DateTime modTime = DateTime.Now;
            Guid fileToken = Guid.Empty;

            bool bFound = BITSHelpers.CheckStatus(id, QueueItem.PackageID, false, out state, out modTime, out fileToken);
            
            if (bFound)
            {
                //if it has already been transfered or is suspended, just return
                id = fileToken;
                // The job is resumed and returned under the token that CheckStatus reports, not
                // under the GUID stored on the queue item.
                BITSHelpers.ResumeBITSJob(id);
                return id;
            }

            // Only a firewalled sender pushes by upload. For every other mode no job is created
            // and the queue item's stored GUID comes back unchanged.
            if (QueueItem.Server.ServerReplicationMode == ReplicationMode.FirewalledSender)
            {
                Utilities.BITSHelpers helper = new Lorvevex.Replicator.Utilities.BITSHelpers();
                string userName = null;
                if (QueueItem.Server.Domain.Length > 0)
                    userName =QueueItem.Server.Domain + "\\" + QueueItem.Server.UserName;
                else
                    userName = QueueItem.Server.UserName;

                BitsAuthentication auth = getAuthenticationMode(QueueItem, AuthenticationMode);

                // The source path is PackageDataPath and FileNameFull joined without a separator,
                // so PackageDataPath has to end in one. Uploads always run at BITS high priority,
                // whatever the caller wants.
                id = helper.UploadFile(QueueItem.BITSJobID, QueueItem.ID, userName, Password, QueueItem.PublishServer.PackageDataPath + QueueItem.FileNameFull, QueueItem.UploadURL, BG_JOB_PRIORITY.BG_JOB_PRIORITY_HIGH, auth);
            }

            return id;
        }

        public Guid CreateReceivePackage(ReplicationQueueItem QueueItem, string Password, string AuthenticationMode, string TempPath,TransportPriority Priority)
        {
            PublishServer server = QueueItem.PublishServer;
            BITSHelpers helper = new BITSHelpers();
            string userName = null;
            if (QueueItem.Server.Domain.Length > 0)
                userName = QueueItem.Server.Domain + "\\" + QueueItem.Server.UserName;
            else
                userName = @".\" + QueueItem.Server.UserName;

            BG_JOB_PRIORITY priority = BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL;
            // For example, TransportPriority.Normal becomes BG_JOB_PRIORITY_HIGH and High becomes
            // FOREGROUND. Any value outside the three cases keeps the NORMAL default.
            switch (Priority)
            {
                case TransportPriority.High:
                    priority = BG_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND;
                    break;
                case TransportPriority.Normal:
                    priority = BG_JOB_PRIORITY.BG_JOB_PRIORITY_HIGH;
                    break;
                case TransportPriority.Low:
                    priority = BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL;
                    break;
            }
            BitsAuthentication auth = getAuthenticationMode(QueueItem, AuthenticationMode);

            // The file lands in TempPath. ReceivePackageComplete later moves it to its final
            // place, using the same job GUID to find the item.
            Guid id = helper.DownloadFile(QueueItem.BITSJobID, QueueItem.ID, userName, Password, TempPath, QueueItem.FileNameFull, QueueItem.DownloadURL, priority, auth);

            return id;
        }
        public void StartTransfer(Guid BITSJobID)
        {
            BITSHelpers.ResumeBITSJob(BITSJobID);	
        }

        public void CancelTransfer(Guid BITSJobID)
        {
            // An empty GUID means no BITS job was ever created, so there is nothing to cancel.
            if (BITSJobID != Guid.Empty)
            {
                Utilities.BITSHelpers.CancelBITSJob(BITSJobID);
            }
        }

        /// <summary>
        /// This runs once a BITS download ends. A Status of Error sends the item back for retry.
        /// When PreStateChange is true the file is not moved, and the item is only marked complete
        /// with that flag passed on.
        /// </summary>
        public void ReceivePackageComplete(Guid BITSJobID, string FileDownloadLocation, ReplicationQueueItemStatus Status, bool FailIfError, string StatusMessage, bool PreStateChange, bool ThrowErrorIfFileIsMissing)
        {
            Replicator replicator = new Replicator();
            ReplicationQueueItem queueItem = replicator.FindReplicationQueueItemByBITSJobID(BITSJobID);

            if (queueItem != null)
            {
                if (Status == ReplicationQueueItemStatus.Error)
                {
                    queueItem.MarkDownloadRetry(StatusMessage, FailIfError);
                }
                else
                {
                    if (!PreStateChange)
                    {
                        try
                        {
                            // Only inbound items have their file moved. Outbound items go straight
                            // to being marked complete.
                            if (queueItem.ReplicationDirection == Brabefen.Replicator.Interfaces.ReplicationDirection.Inbound)
                            {
                                string destinationFile = queueItem.PublishServer.PackageDataPath + queueItem.FileNameFull;

                                // The old destination is removed first because File.Move fails
                                // when the target exists. If that delete fails it is ignored, and
                                // the Move below then raises IOException, which leads to a retry.
                                if(System.IO.File.Exists(destinationFile))
                                {
                                    try
                                    {
                                        System.IO.File.Delete(destinationFile);
                                    }
                                    catch
                                    {
                                    }
                                }

                                System.IO.File.Move(FileDownloadLocation, destinationFile);
                            }
                        }
                        catch (System.IO.IOException ex)
                        {
                            // A missing downloaded file also lands here, because
                            // FileNotFoundException derives from IOException. So that case is
                            // retried and never reaches the branch below.
                            queueItem.MarkDownloadRetry(ex.Message, FailIfError);
                            return;
                        }
                        catch (Exception ex)
                        {
                            // For any other exception, when ThrowErrorIfFileIsMissing is false
                            // nothing is recorded here and the item is still marked complete.
                            if (ThrowErrorIfFileIsMissing)
                            {
                                queueItem.MarkError(ex.Message, false,false,ex);
                                return;
                            }
                        }
                    }

                    // This runs only when no retry or error was recorded for the item.
                    queueItem.MarkDownloadComplete(DateTime.UtcNow,PreStateChange,false);
                }
            }
            else
            {
                try
                {
                    // With no matching queue item the downloaded file has no owner, so it is
                    // deleted, any failure is ignored, and the mismatch is logged.
                    System.IO.File.Delete(FileDownloadLocation);
                }
                catch
                {
                }
                
                Brabefen.Replicator.ReplicatorException.LogException("BITS Transfer", ResourceText.GetString("UNABLE_TO_MATCH_BITSJOB_TO_REP_QUEUEITEM",new object[]{BITSJobID,FileDownloadLocation}), Brabefen.Replicator.ReplicatorException.Level.Error, true);
            }
        }

        public void FinalizeBITSJob(Guid JobID, int TransportRetryCount, bool ThrowErrorIfFileIsMissing)
        {
            BITSHelpers.FinalizeBITSJob(JobID, TransportRetryCount, ThrowErrorIfFileIsMissing);
        }

        public void RestartActiveBITSJobs()
        {
            BITSHelpers.RestartActiveBITSJobs();
        }

        /// <summary>
        /// Insert new job record
        /// </summary>
        public TransportJob AddTransportJobStatus(string EngineName, Guid BitsJobId)
        {
            // Each call builds a new helper, so no helper state carries over between calls.
            Utilities.BITSHelpers helpers = new Utilities.BITSHelpers();
            return helpers.AddTransportJobStatus(EngineName, BitsJobId);
        }

        /// <summary>
        /// Updates all active jobs
        /// Return the active jobs
        /// </summary>
        public List<TransportJob> UpdateActiveBITSJobs(string EngineName)
        {
            Utilities.BITSHelpers helpers = new Utilities.BITSHelpers();
            return helpers.UpdateActiveBITSJobs(EngineName);
        }
    }
}
