/*
 * Manages Windows Background Intelligent Transfer Service (BITS) jobs for replication packages:
 * creating upload and download jobs, resuming, cancelling, inspecting and finalizing them, and
 * reporting finished packages to the replication service through .NET Remoting. The class holds no
 * fields. Each method opens its own BackgroundCopyManager, looks a job up by GUID or walks the
 * current user's jobs, and releases the COM objects itself. Jobs are tied back to packages by
 * their display name: FileTransfer writes fixed text, the package ID and the creation time, and
 * the other methods match a prefix constant or parse the ID back out. A transferred job passes
 * through PreFinalizeBITSJob and then FinalizeBITSJob, which complete the BITS job and notify the
 * service over a tcp URL built from the configured port, retrying up to a configured count. Job
 * state is copied into TransportJob and BITSJobStats records, with negative or unknown sizes
 * clamped to zero and BITS file times converted to DateTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Data.SqlTypes;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting;
using Lorvevex.Replicator.Utilities.BITS;

using Brabefen.Replicator;
using Brabefen.Replicator.Transports.Interfaces;
using Brabefen.Replicator.Transports.Transports;
using Brabefen.Utilities;

namespace Lorvevex.Replicator.Utilities
{
    /// <summary>
    /// Static members act on BITS jobs by ID or by enumeration. Instance members build TransportJob
    /// and BITSJobStats records and hand them to UpdateTransportJobStatus.
    /// </summary>
    internal class BITSHelpers : TransportHelpers
    {
        /// <summary>
        /// Releases a BITS object; one that is no COM object (the BITS stand-in off Windows) holds nothing to release.
        /// </summary>
        internal static void releaseComObject(object ComObject)
        {
            if (Marshal.IsComObject(ComObject))
                Marshal.ReleaseComObject(ComObject);
        }

        /// <summary>
        /// FileTransfer maps these values onto BITS authentication schemes: Basic to BASIC, NTLM to
        /// NTLM, and Kerberos to NEGOTIATE.
        /// </summary>
        public enum BitsAuthentication
        { 
            Basic,
            NTLM,
            Kerberos
        }

        #region "Constructor"
        public BITSHelpers() : base() { }
        #endregion



        #region "Static Methods"

        /// <summary>
        /// Completes a job that BITS reports as transferred and then tells the replication service
        /// where the finished file is. A job in any other state is left untouched and the service
        /// is not called.
        /// </summary>
        internal static void FinalizeBITSJob(IBackgroundCopyJob Job, int TransportRetryCount, bool ThrowErrorIfFileIsMissing)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "Start - BITSHelpers::FinalizeBITSJob"); }
            Guid JobID;
            // The ID is read before the job is completed, because it is still needed for the
            // service call after Complete has ended the job.
            Job.GetId(out JobID);
            
            //get the file here so if we error we can send that back to the transport service to report back to whomever
            IEnumBackgroundCopyFiles FileList = null;
            // Only the first file is read. Jobs made by FileTransfer hold exactly one file. The
            // local path is taken before Complete, while the job can still be queried.
            Job.EnumFiles(out FileList);
            uint Count = 0;
            IBackgroundCopyFile File = null;
            FileList.Next(1 , out File, out Count);
            String FilePath;
            File.GetLocalName(out FilePath);
            releaseComObject(File);
            releaseComObject(FileList);
            bool PublishComplete = false;

            try
            {
                // This is the value used if GetState does not overwrite it, so an unread state
                // never counts as transferred.
                BG_JOB_STATE State = BG_JOB_STATE.BG_JOB_STATE_ERROR;
                Job.GetState(out State);

                if (State == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
                {
                    // In BITS, Complete makes the downloaded file available under its local name
                    // and ends the job. From here on, only the saved JobID and FilePath refer to
                    // it.
                    Job.Complete();
                    PublishComplete = true;
                }
            }
            catch (System.IO.FileNotFoundException fnfex)
            {
                // A missing file cancels the job so that it is not retried, and the exception is
                // then rethrown to the caller. An access error is only traced and rethrown, and
                // the job is kept.
                Job.Cancel();

                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::FinalizeBITSJob", "ERROR=FileNotFound"); }
                throw;
            }
            catch (System.UnauthorizedAccessException uaex)
            {
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::FinalizeBITSJob", "ERROR=UnauthorizedAccessException"); }
                throw;
            }
            // Each try gets a fresh proxy. A failure is logged and the loop moves to the next try,
            // and the first success breaks out. If the count is zero or less, or every try fails,
            // the method returns without error.
            if (PublishComplete)
            {
                //tell service that job is complete
                for(int iLoop = 0 ; iLoop < TransportRetryCount ; iLoop++)
                {
                    try
                    {
                        // Failures connecting to the service only show up at the
                        // ReceivePackageComplete call, because Activator.GetObject returns a
                        // remoting proxy without contacting the server. That call is inside the
                        // try, so those failures also count as retries.
                        ITransport Transport = GetTransportForTransportMode(Brabefen.Replicator.Transports.Interfaces.TransportMode.BITS);
                        Transport.ReceivePackageComplete(JobID,
                            FilePath,
                            Lorvevex.Replicator.ReplicationQueueItemStatus.Active,
                            false,
                            String.Empty,
                            false,
                            ThrowErrorIfFileIsMissing);
                    }
                    catch (Exception ex)
                    {
                        if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::FinalizeBITSJob", "ERROR=" + ex.Message.ToString(), string.Empty, string.Empty); }
                        ReplicatorException.LogException(ex, "Service Communication");
                        continue;
                    }
                    break;
                }
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "End - BITSHelpers::FinalizeBITSJob"); }
        } // end FinalizeBITSJob

        /// <summary>
        /// Reads the port from the "Replicator" configuration section each time it is called. If
        /// reading the section throws, the error is traced and a default-built ReplicatorSettings
        /// supplies the port instead.
        /// </summary>
        public static uint getReplicationServicePort()
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "Start - BITSHelpers::getReplicationServicePort"); }

            ReplicatorSettings ReplicatorSettings = null;
            try
            {
                ReplicatorSettings = (ReplicatorSettings)ConfigurationSettings.GetConfig("Replicator");
            }
            catch (Exception ex)
            {
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::getReplicationServicePort", "ERROR=" + ex.Message.ToString(), string.Empty, string.Empty); }
                ReplicatorSettings = new ReplicatorSettings();
            }


            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "End - BITSHelpers::getReplicationServicePort"); }

            // The port comes from ServiceSettings.ReplicationPort as an unsigned value.
            return ReplicatorSettings.ServiceSettings.ReplicationPort;
        }

        /// <summary>
        /// The URL is built again on every read, so a change to the configured port is picked up by
        /// the next proxy that is created.
        /// </summary>
        public static String ReplicationServiceURL
        {
            get
            {
                String URL = "tcp://localhost:" + getReplicationServicePort() + "/Replicator/ReplicationService";
                return URL;
            }
        }


        // this method will return the transport class that can be used to make calls to the replication service
        
        internal static ITransport GetTransportForTransportMode(TransportMode TransportMode)
        {
            ITransport Transport = null;
            Type TransportType = null;
            // Both branches pick BITSTransport, so every TransportMode value gives the same proxy
            // type.
            if (TransportMode == Brabefen.Replicator.Transports.Interfaces.TransportMode.BITS)
            {
                TransportType = typeof(BITSTransport);
            }
            else
            {
                TransportType = typeof(BITSTransport);

            }
            // Activator.GetObject only creates a client proxy for the well-known object at the
            // URL. No connection is made until a method is invoked on it.
            Transport = (ITransport)Activator.GetObject(TransportType, ReplicationServiceURL);
            return Transport;
        }



        // this method will return the transport class that can be used to make calls to the replication service
        internal static Lorvevex.Replicator.Transport GetReplicatorTransport()
        {
            Lorvevex.Replicator.Transport Transport = null;

            // Same URL as the ITransport proxy, but typed as the Lorvevex Replicator Transport
            // class.
            Transport = (Lorvevex.Replicator.Transport)Activator.GetObject(typeof(Lorvevex.Replicator.Transport), ReplicationServiceURL);

            return Transport;
        }

        /// <summary>
        /// This method will tell the service that the job has finished its download jobs and can be completed and verified . I combined the two
        /// methods into one so we can have greater control over the process for bailing out on invalid packages
        /// </summary>
        /// <param name="job"></param>
        public static bool PreFinalizeBITSJob(IBackgroundCopyJob job, int TransportRetryCount)
        {
            // The method returns true only if one ReceivePackageComplete call finished without
            // throwing. It stays false when the retry count is zero or less.
            bool blnReturn = false;

            Guid JobID;
            job.GetId(out JobID);

            
            // The proxy and the file path are fetched again on each try, so a try that fails on
            // the service connection starts fresh.
            for(int iLoop = 0 ; iLoop < TransportRetryCount ; iLoop++)
            {
                try
                {
                    ITransport Transport = GetTransportForTransportMode(Brabefen.Replicator.Transports.Interfaces.TransportMode.BITS);
                    // This opens its own manager and looks the job up again by ID. It returns an
                    // empty string if anything fails, so the service may receive an empty path.
                    String FilePath = getFileDownloadLocationForBITSJob(JobID);
                    

                    // This differs from the call in FinalizeBITSJob only in the sixth argument,
                    // which is true here, and the seventh, which is always false here.
                    Transport.ReceivePackageComplete(JobID,
                                                    FilePath,
                                                    Lorvevex.Replicator.ReplicationQueueItemStatus.Active,
                                                    false,
                                                    String.Empty,
                                                    true,
                                                    false);
                    blnReturn = true;
                }
                catch (Exception ex)
                {
                    ReplicatorException.LogException(ex, "Service Communication");
                    continue;
                }
                break;
            }
            return blnReturn;
        }
        /// <summary>
        /// This method will tell the service that the job has finished its download jobs and can be completed and verified . I combined the two
        /// methods into one so we can have greater control over the process for bailing out on invalid packages
        /// </summary>
        /// <param name="JobID"></param>
        public static void FinalizeBITSJob(Guid JobID, int TransportRetryCount, bool ThrowErrorIfFileIsMissing)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "Start - BITSHelpers::FinalizeBITSJob2"); }
            IBackgroundCopyManager Manager = null;
            IBackgroundCopyJob Job = null;
            
            try
            {
                

                // The manager and job fetched here belong to this method and are released in the
                // finally block. The inner FinalizeBITSJob only reads and completes the job and
                // does not release it.
                Manager = new BackgroundCopyManager();
                Manager.GetJob(ref JobID, out Job);
                // Exceptions from the inner overload, such as FileNotFoundException or a failed
                // GetJob, reach the caller after the finally block has released the COM objects.
                FinalizeBITSJob(Job, TransportRetryCount, ThrowErrorIfFileIsMissing);
                
            }
            finally
            {
                if (Job != null) { releaseComObject(Job); }
                if (Manager != null) { releaseComObject(Manager); }
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "End - BITSHelpers::FinalizeBITSJob2"); }
        } // end FinalizeBITSJob2


        /// <summary>
        /// This method is responsible for the Publisher populating the status of the transport service global queue
        /// </summary>
        /// <param name="EngineName">This should always be "Publisher"</param>
        /// <param name="BitsJobId">The BITS Job ID</param>
        public TransportJob AddTransportJobStatus(String EngineName, Guid BitsJobId)
        {
            TransportJob GlobalQueueItem = null;

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("BITS", "Start - BITSHelpers::AddTransportJobStatus");
                GeneralSettings.TraceExecution("BITS", "BITSHelpers::AddTransportJobStatus", "EngineName=" + EngineName, "BitsJobId=" + BitsJobId.ToString(), string.Empty);
            }

            try
            {
                // This uses a new helper instance, not this one. GetJobStats(String, Guid) opens
                // the job by ID and fills a TransportJob from it.
                BITSHelpers Helper = new BITSHelpers();
                GlobalQueueItem = Helper.GetJobStats(EngineName, BitsJobId);
                // When the job lookup returns null, this line throws, and the catch below logs the
                // error.
                GlobalQueueItem.EngineName = EngineName;
            }
            catch (Exception ex)
            {
                ReplicatorException.LogException(ex, "AddTransportJobStatus");
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::AddTransportJobStatus", "ERROR=" + ex.Message.ToString(), string.Empty, string.Empty); }
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "End - BITSHelpers::AddTransportJobStatus"); }

            // The result is null if the lookup or the EngineName assignment failed. No exception
            // reaches the caller.
            return GlobalQueueItem;
        }

        /// <summary>
        /// This method appends a Transport Job to the service's Transport Job collection.
        /// </summary>
        /// <param name="TransportJob">This is a copy the Transport Job being passed so this method doesn't have to find the object again </param>
        public void AddTransportJobStatusByTransportJob(String EngineName, TransportJob TransportJob)
        {
            if (GeneralSettings.TraceInfo) 
            { 
                GeneralSettings.TraceExecution("BITS", "Start - BITSHelpers::AddTransportJobStatusByTransportJob");
                if (TransportJob != null)
                {
                    GeneralSettings.TraceExecution("BITS", "BITSHelpers::AddTransportJobStatusByTransportJob", "EngineName=" + EngineName, "TransportJobId=" + TransportJob.Id.ToString(), string.Empty);
                }
            }
            try
            {
                // A null TransportJob does nothing apart from the start and end traces. EngineName
                // is used only in the trace text.
                if (TransportJob != null)
                {
                    // Any exception from the status update is logged and traced, and is not
                    // rethrown.
                    UpdateTransportJobStatus(TransportJob);
                }
            }
            catch (Exception ex)
            {
                ReplicatorException.LogException(ex, "AddTransportJobStatusByTransportJob");
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::AddTransportJobStatusByTransportJob", "ERROR=" + ex.Message.ToString(), string.Empty, string.Empty); }
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "End - BITSHelpers::AddTransportJobStatusByTransportJob"); }
        }

        /// <summary>
        /// This method is responsible for the Publisher marking as completed transported jobs in its own internal list of transported jobs
        /// </summary>
        /// <param name="ReplicationPackage">The Replicaton Package : used to get a ReplicationQueueItem </param>
        /// <param name="EngineName">This should always be "Publisher"</param>
        /// <param name="BitsJobId">The BITS Job ID</param>
        /// <param name="TransferredSize">The size of the transferred file</param>
        public void MarkTransportJobComplete(ReplicationPackage ReplicationPackage, String EngineName, Guid BitsJobId, long TransferredSize)
        {
            try
            {
                if (GeneralSettings.TraceInfo) 
                { 
                    GeneralSettings.TraceExecution("BITS", "Start - BITSHelpers::MarkTransportJobComplete");
                    GeneralSettings.TraceExecution("BITS", "BITSHelpers::MarkTransportJobComplete", "EngineName=" + EngineName, "BitsJobId=" + BitsJobId.ToString(), string.Empty);
                }

                // Guid.Empty means there is no BITS job to look up, so nothing is marked.
                if (BitsJobId != Guid.Empty)
                {
                    TransportJob TransportJob = null;
                    try
                    {
                        // A missing key leaves TransportJob null, so the update below is skipped
                        // without any error being logged.
                        TransportJob = ReplicationEngine.CurrentEngine.TransportJobs[BitsJobId];
                    }
                    catch (KeyNotFoundException) //happens if the job has been canceled from the service and the job was still in the upload queue
                    {
                    }

                    if (TransportJob != null)
                    {
                        /*
                         * The BITS API sometimes reports 0/0 bytes transferred, even when complete.  In these cases, use
                         * ReplicationPackage.PackageSize (the size the system expected), or TransferredSize (the size of the
                         * returned file) when the expected size is unknown, to set the TransportJob's BytesTransferred value.
                         */
                        if (TransportJob.BytesTotal == 0)
                        {
                            // Worked cases: BytesTotal 0 with PackageSize 0 and TransferredSize
                            // 5000 sets both counts to 5000. BytesTotal 0 with PackageSize 4096
                            // sets both to 4096.
                            if (ReplicationPackage.PackageSize == 0)
                            {
                                TransportJob.BytesTransferred = TransferredSize;
                                TransportJob.BytesTotal = TransferredSize;
                            }
                            else
                            {
                                TransportJob.BytesTransferred = ReplicationPackage.PackageSize;
                                TransportJob.BytesTotal = ReplicationPackage.PackageSize;
                            }
                        }
                        else
                        {
                            // A known total is trusted, so the transferred count is raised to
                            // match it. For example, a total of 8192 gives 8192 transferred.
                            TransportJob.BytesTransferred = TransportJob.BytesTotal;
                        }

                        // State and RawState are set together, so displays that use either one
                        // show the job as transferred.
                        TransportJob.State = Lorvevex.Replicator.TransportJob.TransportStates.TRANSPORT_JOB_STATE_TRANSFERRED;
                        TransportJob.RawState = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED.ToString();

                        UpdateTransportJobStatus(TransportJob);
                    }

                }
            }
            catch (Exception ex)
            {
                ReplicatorException.LogException(ex, "MarkTransportJobComplete");
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::MarkTransportJobComplete", "ERROR=" + ex.Message.ToString(), string.Empty, string.Empty); }
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "End - BITSHelpers::MarkTransportJobComplete"); }
        }


        /// <summary>
        /// Takes over an existing job by ID. It attaches a new notify callback and retry settings
        /// from configuration, then acts on the job's state: it resumes a suspended job, cancels a
        /// dead one, or finalizes a transferred one.
        /// </summary>
        public static void ResumeBITSJob(Guid JobID)
        {
            if (GeneralSettings.TraceInfo) 
            { 
                GeneralSettings.TraceExecution("BITS", "Start - BITSHelpers::ResumeBITSJob");
                GeneralSettings.TraceExecution("BITS", "BITSHelpers::ResumeBITSJob", "JobID=" + JobID.ToString(), string.Empty, string.Empty);
            }

            IBackgroundCopyManager Manager = null;
            IBackgroundCopyJob Job = null;
            ReplicatorSettings ReplicatorSettings = null;
            try
            {
                ReplicatorSettings = (ReplicatorSettings)ConfigurationSettings.GetConfig("Replicator");
            }
            catch { }
            // A null or unreadable configuration falls back to a default-built ReplicatorSettings,
            // so the retry settings below can always be read.
            if (ReplicatorSettings == null) { ReplicatorSettings = new ReplicatorSettings(); }
            


            try
            {
                // Lookup failures are swallowed here. A job that cannot be found leaves Job null,
                // which leads to the ReplicatorException in the else branch.
                Manager = new BackgroundCopyManager();
                Manager.GetJob(ref JobID, out Job);
            }
            catch {}

            try
            {
                if (Job != null)
                {
                    try
                    {
                        // BITSNotify receives the job callbacks from this point on. The flags
                        // below limit those callbacks to transferred, error and modification
                        // events.
                        BITSNotify myNotify = new BITSNotify();
                        Job.SetNotifyInterface(myNotify);
                        Job.SetNotifyFlags(BG_JOB_NOTIFICATION_TYPE.BG_NOTIFY_JOB_TRANSFERRED | BG_JOB_NOTIFICATION_TYPE.BG_NOTIFY_JOB_ERROR | BG_JOB_NOTIFICATION_TYPE.BG_NOTIFY_JOB_MODIFICATION);
                        // BITS takes both values in seconds. Convert.ToUInt32 throws on a negative
                        // setting.
                        Job.SetMinimumRetryDelay(Convert.ToUInt32(ReplicatorSettings.BITSSettings.RetryDelay));
                        Job.SetNoProgressTimeout(Convert.ToUInt32(ReplicatorSettings.BITSSettings.RetryTimeOut));

                        BG_JOB_STATE State;
                        Job.GetState(out State);

                        String JobName;
                        Job.GetDisplayName(out JobName);


                        // States not listed here, such as queued, connecting, transferring,
                        // transient error or acknowledged, fall through. Those jobs only get the
                        // new callback and retry settings.
                        switch (State)
                        {
                            case BG_JOB_STATE.BG_JOB_STATE_SUSPENDED:
                                IEnumBackgroundCopyFiles FileList = null;
                                uint FilesCount = 0;
                                Job.EnumFiles(out FileList);
                                if (FileList != null)
                                {
                                    FileList.GetCount(out FilesCount);
                                }
                                // A suspended job with no files has nothing to transfer, so it is
                                // cancelled rather than resumed. FileTransfer leaves new jobs
                                // suspended, and this branch is what resumes them.
                                if (FilesCount > 0)
                                {
                                    Job.Resume();
                                }
                                else
                                {
                                    // The callback is detached before Cancel, so the cancellation
                                    // is not reported to BITSNotify.
                                    Job.SetNotifyInterface(null);
                                    Job.Cancel();
                                }
                                break;
                            case BG_JOB_STATE.BG_JOB_STATE_ERROR:
                            case BG_JOB_STATE.BG_JOB_STATE_CANCELLED:    
                                //we just bail out because no point in repeated calls
                                Job.SetNotifyInterface(null);
                                Job.Cancel();
                                throw new ReplicatorException("Unable to find BITS Job ID '" + JobID + "'");                                
                            // Finalizing happens only if PreFinalizeBITSJob got through to the
                            // service. FinalizeBITSJob then checks the state again and completes
                            // the job.
                            case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
                                //download is complete, time to verify the package
                                bool ok = PreFinalizeBITSJob(Job, ReplicatorSettings.ServiceSettings.TransportRetryCount);
                                if (ok)
                                {
                                    FinalizeBITSJob(Job, ReplicatorSettings.ServiceSettings.TransportRetryCount, true);
                                }
                                break;


                        }
                        

                        // This message is printed only when the block above finishes without an
                        // exception.
                        Console.WriteLine(ResourceText.GetString("RESUMING_JOB", JobID.ToString()));
                    }
                    catch
                    {
                    }
                }
                else
                {
                    throw new ReplicatorException("Unable to find BITS Job ID '" + JobID + "'");

                }
            }
            finally
            {
                if (Job != null) { releaseComObject(Job); }
                if (Manager != null) { releaseComObject(Manager); }
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "End - BITSHelpers::ResumeBITSJob"); }
        }


        /// <summary>
        /// When the service starts up is will call this method in order to ensure that the all BITS jobs that were active when
        /// the service went down are resumed
        /// </summary>
        public static void RestartActiveBITSJobs()
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "Start - BITSHelpers::RestartActiveBITSJobs"); }

            IBackgroundCopyManager Manager = null;
            IEnumBackgroundCopyJobs Jobs = null;

            try
            {
                Manager = new BackgroundCopyManager();

                // Only jobs belonging to the current user are listed, so jobs created under
                // another account are not restarted.
                Manager.EnumJobs((uint)BG_JOB_ENUM.BG_JOB_ENUM_CURRENT_USER, out Jobs);

                uint JobCount = 0;
                uint Index = 0;
                Jobs.GetCount(out JobCount);
                Console.WriteLine(ResourceText.GetString("ACTIVE_BITS_JOBS", JobCount));

                // The index runs from 1 to JobCount and serves only as a counter. Each pass pulls
                // the next job from the enumerator.
                for (Index = 1; Index <= JobCount ; Index++)
                {
                    uint PulledCount = 0;
                    IBackgroundCopyJob Job = null;
                    try
                    { 
                        // An enumerator that is exhausted or fails causes an exception on this
                        // job. The exception is printed, and the loop goes on to the next index.
                        Jobs.Next(1,  out Job, out PulledCount);
                        
                        String JobName = string.Empty;
                        Job.GetDisplayName(out JobName);
                        // Only jobs whose display name starts with the replication prefix constant
                        // are resumed. Other BITS jobs owned by the user are left alone.
                        if (JobName.StartsWith(constLorvevexReplicationPackage))
                        {
                            Guid JobID;
                            Job.GetId(out JobID);

                            // ResumeBITSJob opens its own manager and job by ID, so the job pulled
                            // here is used only to read its name and ID.
                            ResumeBITSJob(JobID);
                        }
                        releaseComObject(Job);
                    }
                    catch (System.ExecutionEngineException execex)
                    {
                        Console.WriteLine(ResourceText.GetString("BAD_BITS_JOB_FOUND"));
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    releaseComObject(Job);
                }

                releaseComObject(Manager);
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }


            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "End - BITSHelpers::RestartActiveBITSJobs"); }
        } // end RestartActiveBITSJobs

        /// <summary>
        /// Prints a job's ID, owner, display name and description through the
        /// DUMP_JOB_INFO_TO_CONSOLE resource text. Any failure prints only the exception message.
        /// </summary>
        private static void dumpJobInfo(ref IBackgroundCopyJob bcj)
        {
            try
            {
                Guid ID;
                bcj.GetId(out ID);

                String Description;
                bcj.GetDescription(out Description);

                String DisplayName;
                bcj.GetDisplayName(out DisplayName);

                String Owner;
                bcj.GetOwner(out Owner);

                Console.WriteLine(ResourceText.GetString("DUMP_JOB_INFO_TO_CONSOLE", ID.ToString(), Owner, DisplayName, Description));
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        } // end dumpJobInfo()

        /// <summary>
        /// Searches the current user's BITS jobs for one whose display name contains the package
        /// ID. The first match wins: its ID is returned in JobID and the method returns true.
        /// </summary>
        internal static bool checkForSimilarBITSJob(System.Guid PackageID, out System.Guid JobID)
        {
            bool Found = false;
            JobID = System.Guid.Empty;
            // Guid.ToString uses the same hyphenated form as the string concatenation in
            // FileTransfer, so the search text matches the ID embedded in the job names.
            String strPackageID = PackageID.ToString();
            IBackgroundCopyManager Manager = null;
            IEnumBackgroundCopyJobs Jobs = null;

            try
            {

                Manager = new BackgroundCopyManager();

                Manager.EnumJobs((uint)BG_JOB_ENUM.BG_JOB_ENUM_CURRENT_USER, out Jobs);

                uint Count = 0;
                Jobs.GetCount(out Count);

                for (int i = 0; i < Count; i++)
                {
                    uint PulledCount = 0;
                    IBackgroundCopyJob Job = null;
                    Jobs.Next(1,  out Job, out PulledCount);

                    // this check just tests to see if the package ID is in the display name
                    string DisplayName = String.Empty;
                    Job.GetDisplayName(out DisplayName);

                    // This is a plain substring test, so the ID can appear anywhere in the name
                    // and the prefix is not checked.
                    if (DisplayName.IndexOf(strPackageID) > -1)
                    {
                        Found = true;
                        Job.GetId(out JobID);
                        break;
                    }
                }
            }
            catch {}

            // Any exception ends the search and returns false, with JobID left as Guid.Empty,
            // unless a match was already found.
            return Found;
        }

        /// <summary>
        /// Returns the local file name of the job's first file. It returns an empty string when the
        /// job, its file list or its first file is missing, or when any call throws.
        /// </summary>
        internal static String getFileDownloadLocationForBITSJob(System.Guid JobID)
        {
            String FilePath = String.Empty;
            IBackgroundCopyManager Manager = null;
            IBackgroundCopyJob Job = null;

            try
            {
                Manager = new BackgroundCopyManager();
                Manager.GetJob(ref JobID, out Job);

                if (Job != null)
                {
                    IEnumBackgroundCopyFiles FileList = null;
                    Job.EnumFiles(out FileList);
                    if (FileList != null)
                    {
                        IBackgroundCopyFile File = null;
                        uint Count = 0;
                        // Jobs from FileTransfer hold one file, so the first file is the package.
                        // For a download this is the destination path, and for an upload it is the
                        // source path.
                        FileList.Next(1, out File, out Count);

                        if (File != null)
                        {
                            File.GetLocalName(out FilePath);
                        }
                    }
                }
            }
            catch {}

            return FilePath;
        }
        #endregion

        #region "Public Methods"

        /// <summary>
        /// The package ID goes into the job's display name. Passing a nonempty JobID lets
        /// FileTransfer reuse that job, or a similar one, rather than create a new job.
        /// </summary>
        public Guid UploadFile(Guid JobID, Guid PackageID, string username, string password, String LocalFile, String RemoteFile, BG_JOB_PRIORITY Priority, BitsAuthentication Authentication)
        {
            return FileTransfer( JobID , PackageID, username, password, LocalFile, RemoteFile, Priority, true, Authentication);
        }

        public Guid DownloadFile(Guid JobID, Guid ID,string username, string password, String LocalTempDir, String LocalFileName, String RemoteFile, BG_JOB_PRIORITY Priority, BitsAuthentication Authentication)
        {
			// The two parts are joined with no separator, so LocalTempDir must already end in one.
			// For example, "C:\Temp\" plus "pkg.zip" gives "C:\Temp\pkg.zip".
			String LocalFile = LocalTempDir + LocalFileName;
			return FileTransfer(JobID, ID, username, password, LocalFile, RemoteFile, Priority, false, Authentication);
        }

        /// <summary>
        /// Looks a job up by ID and fills a TransportJob from it, with EngineName set. It returns
        /// null if GetJob gives no job without throwing.
        /// </summary>
        public TransportJob GetJobStats(String EngineName, Guid JobID)
        {
            if (GeneralSettings.TraceInfo) 
            { 
                GeneralSettings.TraceExecution("BITS", "Start - BITSHelpers::GetJobStats");
                GeneralSettings.TraceExecution("BITS", "BITSHelpers::GetJobStats", "EngineName=" + EngineName, "JobID=" + JobID.ToString(), string.Empty);
            }

            TransportJob TransportJob = null;
            IBackgroundCopyManager Manager = null;
            IBackgroundCopyJob Job = null;

            try
            {
                Manager = new BackgroundCopyManager();
                Manager.GetJob(ref JobID, out Job);

                if (Job != null)
                {
                    TransportJob = GetJobStats(Job);
                    TransportJob.EngineName = EngineName;
                }
            }
            catch (Exception ex)
            {
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::GetJobStats", "ERROR=" + ex.Message.ToString(), string.Empty, string.Empty); }
                // Errors are traced and then rethrown. The finally block still releases the job
                // and the manager.
                throw;
            }
            finally
            {
                if (Job != null) { releaseComObject(Job); }
                if (Manager != null) { releaseComObject(Manager); }
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "End - BITSHelpers::GetJobStats"); }

            return TransportJob;
        } // end GetJobStats(string, Guid)

        /// <summary>
        /// Copies a live BITS job into a new TransportJob. The job is borrowed from the caller and
        /// is not released here.
        /// </summary>
        internal TransportJob GetJobStats(IBackgroundCopyJob job)
        {
            if (GeneralSettings.TraceInfo) 
            { 
                GeneralSettings.TraceExecution("BITS", "Start - BITSHelpers::GetJobStats2"); 
            }

            TransportJob TransportJob = new TransportJob();

            try
            {
                _BG_JOB_TIMES Times;
                // GetTimes and GetProgress are outside the inner try blocks, so their failure
                // aborts the whole method. Every other field is read in its own try, and a failure
                // there leaves that field at its default.
                job.GetTimes(out Times);

                try
                {
                    Guid JobID = Guid.Empty;
                    job.GetId(out JobID);
                    TransportJob.Id = JobID;
                }
                catch { }
                try
                {
                    TransportJob.TransportMode = Lorvevex.Replicator.Server.TransportMode.BITS;
                }
                catch { }
                try
                {
                    String DisplayName = String.Empty;
                    job.GetDisplayName(out DisplayName);
                    TransportJob.DisplayName = DisplayName;
                }
                catch { }
                try
                {
                    String Description = String.Empty;
                    job.GetDescription(out Description);
                    TransportJob.Description = Description;
                }
                catch { }

                if (!String.IsNullOrEmpty(TransportJob.DisplayName))
                {
                    //the packageid is actually added to the display name when the job is created
                    // see FileTransfer()
                    Guid TempID = Guid.Empty;
                    String QueueItemID = String.Empty;
                    if (TransportJob.DisplayName.StartsWith(constLorvevexReplicationPackage))
                    {
                        
                        // The display name has the form "Lorvevex Replication Package - {ID} -
                        // {DateTime.Now}", as created in FileTransfer. Removing the prefix and
                        // then cutting at the first " - " leaves the ID. Neither the ID's own
                        // hyphens nor those of the date are spaced, so they are not affected.
                        QueueItemID = TransportJob.DisplayName.Replace("Lorvevex Replication Package - ", "");
                        int Pos = QueueItemID.IndexOf(" - ");
                        // The ID is kept only when a " - " separator follows it. If no separator
                        // is found, or the text is not a valid GUID, QueueItemId stays Guid.Empty,
                        // and UpdateActiveBITSJobs then drops the job.
                        if (Pos > 0)
                        {
                            QueueItemID = QueueItemID.Substring(0, Pos);
                            QueueItemID = QueueItemID.TrimEnd();
                            QueueItemID = QueueItemID.TrimStart();
                            if (!String.IsNullOrEmpty(QueueItemID))
                            {
                                try
                                {
                                    TransportJob.QueueItemId = new Guid(QueueItemID);
                                }
                                catch (FormatException) { }
                            }
                        }
                    }
                }
                try
                {
                    // Owner is first set to the raw SID string. It is replaced by the account name
                    // only if the translation succeeds, so an unmapped SID stays visible as the
                    // SID.
                    String SidString = String.Empty;
                    job.GetOwner(out SidString);
                    String UserName = String.Empty;
                    TransportJob.Owner = SidString;
                    UserName = new System.Security.Principal.SecurityIdentifier(SidString).Translate(typeof(System.Security.Principal.NTAccount)).ToString();
                    TransportJob.Owner = UserName;
                }
                catch { }
                try
                {
                    BG_JOB_TYPE Type;
                    job.GetType(out Type);
                    // Any job type other than download is reported as upload.
                    if (Type == BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD)
                    {
                        TransportJob.JobType = Lorvevex.Replicator.TransportJob.TransportTypes.Download;
                    }
                    else
                    {
                        TransportJob.JobType = Lorvevex.Replicator.TransportJob.TransportTypes.Upload;
                    }
                }
                catch { }
                try
                {
                    String StateString = String.Empty;
                    BG_JOB_STATE State;
                    job.GetState(out State);
                    StateString = State.ToString();

                    TransportJob.RawState = StateString;
                    // This cast relies on TransportStates using the same numeric values as
                    // BG_JOB_STATE. RawState keeps the BITS name either way.
                    TransportJob.State = (TransportJob.TransportStates)State;
                }
                catch { }
                try
                {
                    String PriorityString = String.Empty;
                    BG_JOB_PRIORITY Priority;
                    job.GetPriority(out Priority);
                    PriorityString = Priority.ToString();
                    TransportJob.Priority = PriorityString;
                }
                catch { }
                try
                {
                    uint ErrorCount = 0;
                    job.GetErrorCount(out ErrorCount);
                    TransportJob.ErrorCount = (int)ErrorCount;
                }
                catch { }
                try
                {
                    String Description = String.Empty;
                    IBackgroundCopyError BgError = null;
                    job.GetError(out BgError);
                    if (BgError != null)
                    {
                        System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
                        // GetErrorDescription takes a LANGID, so one is built from the current
                        // culture's LCID. For en-US, LCID 0x0409 gives primary 0x09 and sub 1,
                        // which rebuild to 0x0409.
                        int nPrimary = PRIMARYLANGID(ci.LCID);
                        int nSub = SUBLANGID(ci.LCID);
                        uint dwMessageId = (uint)MAKELANGID(nPrimary, nSub);

                        BgError.GetErrorDescription(dwMessageId, out Description);
                        TransportJob.ErrorMessage = Description;
                    }
                    
                }
                catch { }
                try
                {
                    // Each of the three times is converted separately, and an unset time becomes
                    // the SQL minimum date.
                    _FILETIME BITSDateTime = Times.TransferCompletionTime;
                    TransportJob.TransferCompletionTime = convertFromBITSFileTime(BITSDateTime);
                }
                catch { }
                try
                {
                    _FILETIME BITSDateTime = Times.CreationTime;
                    TransportJob.CreationTime = convertFromBITSFileTime(BITSDateTime);
                }
                catch { }
                try
                {
                    _FILETIME BITSDateTime = Times.ModificationTime;
                    TransportJob.ModificationTime = convertFromBITSFileTime(BITSDateTime);
                }
                catch { }
                                    
                _BG_JOB_PROGRESS Progress;
                job.GetProgress(out Progress);
                try
                {
                    // BITS reports an unknown size as the largest UInt64 value. An unchecked cast
                    // makes that -1, which is clamped to 0 here. A checked cast would throw
                    // instead, and the catch also sets 0.
                    TransportJob.BytesTransferred = (long)Progress.BytesTransferred;
                    if (TransportJob.BytesTransferred < 0)
                    {
                        TransportJob.BytesTransferred = 0;
                    }
                }
                catch { TransportJob.BytesTransferred = 0; }
                try
                {
                    TransportJob.BytesTotal = (long)Progress.BytesTotal;
                    if (TransportJob.BytesTotal < 0)
                    {
                        TransportJob.BytesTotal = 0;
                    }
                }
                catch { TransportJob.BytesTotal = 0; }
                try
                {
                    TransportJob.FilesTotal = (int)Progress.FilesTotal;
                    if (TransportJob.FilesTotal < 0)
                    {
                        TransportJob.FilesTotal = 0;
                    }
                }
                catch { TransportJob.FilesTotal = 0; }
                try
                {
                    TransportJob.FilesTransferred = (int)Progress.FilesTransferred;
                    if (TransportJob.FilesTransferred < 0)
                    {
                        TransportJob.FilesTransferred = 0;
                    }
                }
                catch { TransportJob.FilesTransferred = 0; }

            }
            catch (Exception ex)
            {
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::GetJobStats2", "ERROR=" + ex.Message.ToString(), string.Empty, string.Empty); }
                throw;
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "End - BITSHelpers::GetJobStats2"); }

            return TransportJob;

        } // end GetJobStats(IBackgroundCopyJob)

        /// <summary>
        /// Builds a BITSJobStats snapshot with times, progress, percentage, type and a
        /// remaining-time estimate. It returns null if the lookup, GetTimes or GetProgress fails.
        /// </summary>
        public BITSJobStats GetCurrentJobStats(System.Guid JobID)
        {
            if (GeneralSettings.TraceInfo) 
            { 
                GeneralSettings.TraceExecution("BITS", "Start - BITSHelpers::GetCurrentJobStats"); 
                GeneralSettings.TraceExecution("BITS", "BITSHelpers::GetCurrentJobStats", "JobID=" + JobID.ToString(), string.Empty, string.Empty);
            }

            BITSJobStats Stats = new BITSJobStats();
            IBackgroundCopyManager Manager = null;
            IBackgroundCopyJob Job = null;
            
            try
            {    
                Manager = new BackgroundCopyManager();
                Manager.GetJob(ref JobID, out Job);

                _BG_JOB_TIMES Times;
                // A null Job from GetJob throws here, which sends control to the outer catch.
                Job.GetTimes(out Times);

                try
                {
                    _FILETIME BITSDateTime = Times.TransferCompletionTime;
                    Stats.TransferCompletionTime = convertFromBITSFileTime(BITSDateTime);
                }
                catch { }
                try
                {
                    _FILETIME BITSDateTime = Times.CreationTime;
                    Stats.CreationTime = convertFromBITSFileTime(BITSDateTime);
                }
                catch { }
                try
                {
                    _FILETIME BITSDateTime = Times.ModificationTime;
                    Stats.ModificationTime = convertFromBITSFileTime(BITSDateTime);
                }
                catch { }


                _BG_JOB_PROGRESS Progress;
                Job.GetProgress(out Progress);

                try
                {
                    Stats.BytesTransferred = (long)Progress.BytesTransferred;
                    if (Stats.BytesTransferred < 0)
                    {
                        Stats.BytesTransferred = 0;
                    }
                }
                catch { Stats.BytesTransferred = 0; }
                try
                {
                    Stats.BytesTotal = (long)Progress.BytesTotal;
                    if (Stats.BytesTotal < 0)
                    {
                        Stats.BytesTotal = 0;
                    }
                }
                catch { Stats.BytesTotal = 0; }
                try
                {
                    // This is computed in floating point. For example, 2500 of 10000 bytes gives
                    // 25.
                    Stats.PercentComplete = (int)((float)Stats.BytesTransferred / Stats.BytesTotal * 100);
                }
                catch { Stats.PercentComplete = 0; }
                try
                {
                    Stats.FilesTotal = (int)Progress.FilesTotal;
                    if (Stats.FilesTotal < 0)
                    {
                        Stats.FilesTotal = 0;
                    }
                }
                catch { Stats.FilesTotal = 0; }
                try
                {
                    Stats.FilesTransferred = (int)Progress.FilesTransferred;
                    if (Stats.FilesTransferred < 0)
                    {
                        Stats.FilesTransferred = 0;
                    }
                }
                catch { Stats.FilesTransferred = 0; }


                try
                {
                    BG_JOB_TYPE Type;
                    Job.GetType(out Type);
                    if (Type == BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD)
                    {
                        Stats.JobType = Lorvevex.Replicator.ReplicationBITSType.Download;
                    }
                    else
                    {
                        Stats.JobType = Lorvevex.Replicator.ReplicationBITSType.Upload;
                    }
                }
                catch { }

                try
                {
                    int ts = 0;
                    // CreationTime is in local time because convertFromBITSFileTime uses
                    // FromFileTime, so subtracting it from DateTime.Now measures the job's age.
                    TimeSpan diff = DateTime.Now - Stats.CreationTime;
                    double total = diff.TotalSeconds;
                    float rate = (float)(Stats.BytesTransferred / total);

                    // The result is in minutes. For example, a job created 100 seconds ago with
                    // 2,000,000 of 5,000,000 bytes moved has a rate of 20,000 bytes per second.
                    // The remaining time is 150 seconds, and 150 divided by 60 gives 2 in integer
                    // division.
                    ts = (int)((Stats.BytesTotal - Stats.BytesTransferred) / rate)/60;
                    Stats.EstimatedCompletionDuration = ts;

                    if (Stats.EstimatedCompletionDuration < 0)
                    {
                        Stats.EstimatedCompletionDuration = 0;
                    }
                }
                catch {  Stats.EstimatedCompletionDuration = 0;}
            }
            catch
            {
                // Any failure outside the per-field try blocks throws away the partial snapshot.
                Stats = null;
            }
            finally
            {
                if (Job != null) { releaseComObject(Job); }
                if (Manager != null) { releaseComObject(Manager); }
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "End - BITSHelpers::GetCurrentJobStats"); }

            return Stats;
        } // GetCurrentJobStats

        /// <summary>
        /// Returns the integer percentage of bytes transferred. It returns 0 when the total is 0 or
        /// when any call fails.
        /// </summary>
        public int JobPercentComplete(Guid JobID)
        {
            int percentComplete = 0;
            IBackgroundCopyManager Manager = null;
            IBackgroundCopyJob Job = null;
            try
            {
                Manager = new BackgroundCopyManager();
                Manager.GetJob(ref JobID, out Job);

                _BG_JOB_PROGRESS Progress;
                Job.GetProgress(out Progress);

                ulong TransferredBytes = Progress.BytesTransferred;
                ulong TotalBytes = Progress.BytesTotal;

                if(TotalBytes!=0)
                {
                    // The arithmetic is unsigned integer, so the result is truncated. For example,
                    // 2999 of 10000 bytes gives 29.
                    percentComplete = (int)(TransferredBytes * 100 / TotalBytes);
                }else
                {
                    percentComplete = 0;
                }
            }
            catch { }

            return percentComplete;
        } // end JobPercentComplete()



        /// <summary>
        /// Checks whether the old job still exists, and optionally suspends it. If it does not, the
        /// method falls back to any job whose name contains the package ID. On success, NewJobID is
        /// the job that was found.
        /// </summary>
        public static bool CheckStatus(System.Guid OldJobID, System.Guid PackageID, bool SuspendJob, out BG_JOB_STATE JobState, out System.DateTime JobTransferredDate, out System.Guid NewJobID)
        {
            bool Found = false;
            JobState = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
            JobTransferredDate = System.DateTime.MinValue;
            NewJobID = System.Guid.Empty;
            
            IBackgroundCopyManager Manager = null;
            IBackgroundCopyJob Job = null;

            //see if we can find the same job
            try
            {
                
                Manager = new BackgroundCopyManager();
                // If the old job is gone, GetJob throws, and the catch below leaves Found false.
                Manager.GetJob( ref OldJobID , out Job);

                JobState = BG_JOB_STATE.BG_JOB_STATE_ERROR;
                Job.GetState(out JobState);
                // A completion date is read only for transferred jobs. For other states,
                // JobTransferredDate stays DateTime.MinValue.
                if (JobState == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
                {
                    _BG_JOB_TIMES BGTime;
                    Job.GetTimes(out BGTime);
                    // The two 32-bit halves are combined into one 64-bit file time. For example,
                    // high 1 and low 0 gives 4294967296. FromFileTime then returns local time.
                    long hFT = ((long)BGTime.TransferCompletionTime.dwHighDateTime << 32) + BGTime.TransferCompletionTime.dwLowDateTime;
                    JobTransferredDate = System.DateTime.FromFileTime(hFT);
                }
                

                // FileTransfer passes true, so a job it reuses ends up suspended.
                if (SuspendJob)
                {
                    Job.Suspend();
                }

                Found = true;
                NewJobID = OldJobID;
            }
            catch { }


            // A failure anywhere above, including in Suspend after a successful lookup, leads to
            // the similar-job search. The JobState and date already set are kept.
            if (!Found)
            {
                //ok try to find a similar job if we can 
                Found = checkForSimilarBITSJob(PackageID, out NewJobID);
            }
            return Found;
        } // end CheckStatus()
         



        /// <summary>
        /// Cancels the job with the given ID if it can be found. A lookup failure is swallowed and
        /// nothing is cancelled.
        /// </summary>
        public static void CancelBITSJob(Guid JobID)
        {
            IBackgroundCopyManager Manager = null;
            IBackgroundCopyJob Job = null;

            ReplicatorSettings ReplicatorSettings = null;
            try
            {
                ReplicatorSettings = (ReplicatorSettings)ConfigurationSettings.GetConfig("Replicator");
            }
            catch { }
            if (ReplicatorSettings == null) { ReplicatorSettings = new ReplicatorSettings(); }


            try
            {
                Manager = new BackgroundCopyManager();
                Manager.GetJob(ref JobID, out Job);
            }
            catch { }

            try
            {
                if (Job != null)
                {
                    // The callback is detached first, so the cancel is not reported to BITSNotify.
                    // An exception from Cancel reaches the caller after the finally block has
                    // released the objects.
                    Job.SetNotifyInterface(null);
                    Job.Cancel();
                }
            }
            finally
            {
                if (Job != null) { releaseComObject(Job); }
                if (Manager != null) { releaseComObject(Manager); }
            }
        } // end CancelBITSJob()


        /// <summary>
        /// This method is for updating the list of active BITS jobs in Publisher search packages GUI form
        /// </summary>
        public List<TransportJob> UpdateActiveBITSJobs(String EngineName)
        {
            // The list is returned even when enumeration fails, and may then be partly filled or
            // empty.
            List<TransportJob> ActiveJobs = new List<TransportJob>();
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::UpdateActiveBITSJobs", "Start"); }
            IBackgroundCopyManager Manager = null;
            IEnumBackgroundCopyJobs Jobs = null;

            try
            {
                Manager = new BackgroundCopyManager();

                Manager.EnumJobs((uint)BG_JOB_ENUM.BG_JOB_ENUM_CURRENT_USER, out Jobs);

                uint JobsCount = 0;
                uint JobsIndex = 0;
                Jobs.GetCount(out JobsCount);
                Console.WriteLine(ResourceText.GetString("ACTIVE_BITS_JOBS", JobsCount));
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::UpdateActiveBITSJobs", "ACTIVE_BITS_JOBS=" + JobsCount.ToString()); }
                // As in RestartActiveBITSJobs, the index is only a counter. Each pass pulls the
                // next job, and a failure on one job is logged without stopping the loop.
                for (JobsIndex = 1; JobsIndex <= JobsCount; JobsIndex++)
                {
                    uint PulledCount = 0;
                    IBackgroundCopyJob Job = null;
                   
                    try
                    {
                        
                        Jobs.Next(1,  out Job, out PulledCount);

                        String DisplayName = string.Empty;
                        Job.GetDisplayName(out DisplayName);

                        // Only prefixed replication jobs are converted. Jobs whose display name
                        // gives no queue item ID are then left out of the list.
                        if (DisplayName.StartsWith(constLorvevexReplicationPackage))
                        {
                            Guid JobID = Guid.Empty;
                            Job.GetId(out JobID);

                            TransportJob JobStats = GetJobStats(Job);
                            JobStats.EngineName = EngineName;
                            if (JobStats.QueueItemId != Guid.Empty)
                            {
                                ActiveJobs.Add(JobStats);
                            }
                        } 
                    }
                    catch (System.ExecutionEngineException execex)
                    {
                        if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::UpdateActiveBITSJobs", "ERROR1=" + ResourceText.GetString("BAD_BITS_JOB_FOUND")); }
                        Console.WriteLine(ResourceText.GetString("BAD_BITS_JOB_FOUND"));
                    }
                    catch(Exception ex)
                    {
                        if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::UpdateActiveBITSJobs", "ERROR2=" + ex.Message.ToString()); }
                        ReplicatorException.LogException(ex, "UpdateActiveBITSJobs");
                    }
                    finally
                    {
                        // Each job is released as soon as its pass ends, whether or not that pass
                        // failed.
                        if (Job != null)
                        {
                            releaseComObject(Job);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::UpdateActiveBITSJobs", "ERROR3=" + ex.Message.ToString()); }
                ReplicatorException.LogException(ex, "UpdateActiveBITSJobs2");
                Console.WriteLine(ex.Message);
            }
            finally
            {
                if (Manager != null)
                {
                    releaseComObject(Manager);
                }
            }
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("BITS", "BITSHelpers::UpdateActiveBITSJobs", "End"); }

            return ActiveJobs;
        } // end UpdateActiveBITSJobs()

        #endregion

        #region "Private Methods"

        /// <summary>
        /// Reuses or creates the BITS job that moves one file between RemoteFile and LocalFile. It
        /// returns the ID of the job in use, or Guid.Empty if none was reused or made.
        /// </summary>
        private Guid FileTransfer(Guid JobID, Guid ID, string username, string password, String LocalFile, String RemoteFile, BG_JOB_PRIORITY Priority, bool UploadPackage, BitsAuthentication Authentication)
        {
            IBackgroundCopyManager Manager = null;
            IBackgroundCopyJob Job = null;
            IBackgroundCopyJob2 Job2 = null;
            Guid BITSJobID = Guid.Empty;

            ReplicatorSettings ReplicatorSettings = null;
            try
            {
                ReplicatorSettings = (ReplicatorSettings)ConfigurationSettings.GetConfig("Replicator");
            }
            catch { }
            if (ReplicatorSettings == null) { ReplicatorSettings = new ReplicatorSettings(); }

            try
            {
                Manager = new BackgroundCopyManager();

                bool Found = false;
                // Guid.Empty skips the reuse check and always creates a new job.
                if (JobID != System.Guid.Empty)
                {
                    BG_JOB_STATE JobState = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
                    System.DateTime JobTransferredDate = System.DateTime.Now;
                    // A found job is suspended by CheckStatus and used as it is. No file,
                    // credentials or settings are added to it.
                    Found = CheckStatus(JobID, ID, true, out JobState, out JobTransferredDate, out BITSJobID);
                }
                
                if (!Found)
                {
                    BG_JOB_TYPE jobType = BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD;
                    if (UploadPackage) { jobType = BG_JOB_TYPE.BG_JOB_TYPE_UPLOAD; }

                    Guid TmpGuid = Guid.Empty;
                    // The name is the fixed text, then the package ID, then the local creation
                    // time, joined by " - ". GetJobStats and checkForSimilarBITSJob read the ID
                    // back from this name.
                    Manager.CreateJob("Lorvevex Replication Package - " + ID + " - " + DateTime.Now, jobType, out TmpGuid, out Job);
                    // adding a description	
                    Job.SetDescription("Lorvevex Replication Job: " + LocalFile);

                    
                    Job.SetPriority(Priority);
                    
                    // Both values are in seconds. A negative setting makes Convert.ToUInt32 throw,
                    // and the error ends up as a ReplicatorException.
                    Job.SetMinimumRetryDelay( Convert.ToUInt32(ReplicatorSettings.BITSSettings.RetryDelay ));
                    Job.SetNoProgressTimeout(Convert.ToUInt32(ReplicatorSettings.BITSSettings.RetryTimeOut ));



                    // The cast runs QueryInterface on the COM object. If IBackgroundCopyJob2 is
                    // not supported, it throws, and the general catch turns that into a
                    // ReplicatorException.
                    Job2 = (IBackgroundCopyJob2)Job;


                    BG_AUTH_CREDENTIALS cred = new BG_AUTH_CREDENTIALS();
                    // Every enum value has a case, so an unlisted value would leave the default
                    // Scheme.
                    switch (Authentication)
                    {
                        case BitsAuthentication.Kerberos:
                            cred.Scheme = BG_AUTH_SCHEME.BG_AUTH_SCHEME_NEGOTIATE;
                            break;
                        case BitsAuthentication.NTLM:
                            cred.Scheme = BG_AUTH_SCHEME.BG_AUTH_SCHEME_NTLM;
                            break;
                        case BitsAuthentication.Basic:
                            cred.Scheme = BG_AUTH_SCHEME.BG_AUTH_SCHEME_BASIC;
                            break;

                    }
                    
                    cred.Target = BG_AUTH_TARGET.BG_AUTH_TARGET_SERVER;
                    
                    // Credentials are set only when a user name is given, and then for the server
                    // target only. The user name must not be null, or the Length check throws.
                    if (username.Length > 0)
                    {
                        cred.Credentials.Basic.UserName = username;
                        cred.Credentials.Basic.Password = password;

                        Job2.SetCredentials(ref cred);
                    }

                    // BITS takes the remote name first and the local name second. For downloads,
                    // the remote file is the source. For uploads, the local file is sent.
                    Job2.AddFile(RemoteFile, LocalFile);

                    // The job was created in BITS's suspended state and has not been resumed here.
                    // ResumeBITSJob resumes suspended jobs that hold files.
                    BITSJobID = TmpGuid;
                }
                // This is BITSJobID, which for a found job may be a similar job's ID rather than
                // the original JobID.
                Console.Write(BITSJobID.ToString());


            }
            catch (System.IO.FileNotFoundException fnfex)
            {
                // The job is cancelled so that no half-built job is left behind, and a new
                // FileNotFoundException carrying the resource message is thrown.
                String FnfErrorMsg = ResourceText.GetString("ERR_BITS_DOWNLOAD", LocalFile, RemoteFile, fnfex.Message) + Environment.NewLine; 
                if (Job != null) { try { Job.Cancel(); } catch { } }
                throw new System.IO.FileNotFoundException(FnfErrorMsg);
            }
            catch (Exception ex)
            {
                String ErrorMsg = ResourceText.GetString("ERR_BITS_DOWNLOAD", LocalFile, RemoteFile, ex.Message) + Environment.NewLine; 
				// Upload failures get an extra hint about BITS server extensions appended to the
				// message.
				if (UploadPackage)
				{
				   ErrorMsg += ResourceText.GetString("CONFIRM_BITS_EXTENSIONS_INSTALLED");
				}    
                String DetailErrorMsg = Environment.NewLine + Environment.NewLine + ex.StackTrace; 
                if (Job != null) { try { Job.Cancel(); } catch { } }
                // The stack trace goes only to the log. The exception thrown to the caller carries
                // just the message text.
                ReplicatorException.LogException("Lorvevex Replicator", ErrorMsg + DetailErrorMsg, ReplicatorException.Level.Error, true);
                throw new ReplicatorException(ErrorMsg);
            }
            finally
            {
                if (Job != null) { releaseComObject(Job); }
                if (Job2 != null) { releaseComObject(Job2); }
                if (Manager != null) { releaseComObject(Manager); }
            }
            return BITSJobID;
        } // end FileTransfer()




        /// <summary>
        /// Converts a BITS file time to a DateTime; returns the SQL minimum date when the time is not set.
        /// </summary>
        private DateTime convertFromBITSFileTime(_FILETIME BITSDateTime)
        {
            // An all-zero file time means BITS has not set the time, so the SQL minimum date is
            // returned. Any conversion failure also returns that date.
            DateTime Time = SqlDateTime.MinValue.Value;
            try
            {
                if (BITSDateTime.dwHighDateTime > 0 || BITSDateTime.dwLowDateTime > 0)
                {
                    System.Runtime.InteropServices.FILETIME TmpDateTime = new System.Runtime.InteropServices.FILETIME();
                    long Jan012002 = DateTime.Now.ToFileTime();

                    TmpDateTime.dwLowDateTime = (int)(Jan012002 & 0xFFFFFFFF);
                    TmpDateTime.dwHighDateTime = (int)(Jan012002 >> 32);

                    // High and low halves are combined as in CheckStatus, and FromFileTime gives
                    // local time.
                    long hFT = ((long)BITSDateTime.dwHighDateTime << 32) + BITSDateTime.dwLowDateTime;
                    Time = System.DateTime.FromFileTime(hFT);

                }
            }
            catch { }
            return Time;
        }


        // The following are #Defines from WinNls.h


        private int MAKELANGID(int primary, int sub)
        {
            // The sub-language goes in bits 10 and up, and the primary language in the low 10
            // bits. For example, primary 9 and sub 1 give 0x0409.
            return ((((ushort)(sub)) << 10) | ((ushort)(primary)));
        }

        private int PRIMARYLANGID(int lcid)
        {
            // The LCID is cut to its low 16 bits, so the sort ID is dropped. The low 10 bits are
            // the primary language, so 0x0409 gives 0x09.
            return (((ushort)(lcid)) & 0x3ff);
        }


        private int SUBLANGID(int lcid)
        {
            // The top 6 of the 16 bits are the sub-language, so 0x0409 shifted right by 10 gives
            // 1.
            return (((ushort)(lcid)) >> 10);
        }



        private string getNameFromSID(System.Security.Principal.SecurityIdentifier sid)
        {
            System.Security.Principal.NTAccount ntAccount = (System.Security.Principal.NTAccount)sid.Translate(typeof(System.Security.Principal.NTAccount));
            return ntAccount.ToString();
        }
#endregion

    }
}
