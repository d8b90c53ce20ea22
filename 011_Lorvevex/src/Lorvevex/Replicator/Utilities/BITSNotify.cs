using System;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Settings;
using Lorvevex.Replicator.Utilities.BITS;

using Replicator = Brabefen.Replicator;
using Brabefen.Replicator.Transports.Transports;

namespace Lorvevex.Replicator.Utilities
{
    /// <summary>
    /// This class will deal will all BITS notification when called from the BITS job.
    /// </summary>
    internal class BITSNotify : IBackgroundCopyCallback
    {
        #region Variables
        /// <summary>
        /// Language id passed to the BITS description calls so error text comes back in the system
        /// default language.
        /// </summary>
        private const Int32 LANG_SYSTEM_DEFAULT = 0x0800;
        /// <summary>
        /// HTTP 404 reported by BITS for a remote file.
        /// </summary>
        private const Int32 BG_E_HTTP_ERROR_404 = unchecked((Int32)0x80190194);
        /// <summary>
        /// Connection failure to the remote host.
        /// </summary>
        private const Int32 WININET_E_CANNOT_CONNECT = unchecked((Int32)0x80072EFD);
        #endregion

        #region Properties/Methods

        #region Properties
        /// <summary>
        /// The constructor.
        /// </summary>
        public BITSNotify()
        {
        }

        /// <summary>
        /// Gets the port setting for the Replication Service from the configuration file.
        /// </summary>
        private UInt32 getReplicationServicePort()
        {
            ReplicatorSettings rsets = null;

            //We can't assume every environment will have this configuration so fall back to the default settings
            try
            {
                // A missing or unreadable "Replicator" section falls back to default settings
                // rather than failing the callback.
                rsets = (ReplicatorSettings) System.Configuration.ConfigurationSettings.GetConfig("Replicator");
            }
            catch{}

            if(rsets == null)
                rsets = new ReplicatorSettings();

            // This configuration is read again every time a URL is built.
            return rsets.ServiceSettings.ReplicationPort;
        }

        /// <summary>
        /// Gets the transport retry count setting from the configuration file.
        /// </summary>
        private Int32 transportRetryCount
        {
            get
            {
                ReplicatorSettings rsets = null;

                //We can't assume every environment will have this configuration so fall back to the default settings
                try
                {
                    rsets = (ReplicatorSettings)System.Configuration.ConfigurationSettings.GetConfig("Replicator");
                }
                catch { }
                if (rsets == null)
                    rsets = new ReplicatorSettings();

                // Used as the number of attempts to notify the transport service. A value of zero
                // or less means no notification is sent.
                return rsets.ServiceSettings.TransportRetryCount;
            }
        }

        /// <summary>
        /// Gets the Replication Service URL.
        /// </summary>
        private string ReplicationServiceURL
        {
            get
            {
                //Using localhost instead of machine name because we don't get permission access on Vista/Windows 2008 Server
                //This means we communicate only with a local transport service.
                string repURL = "tcp://localhost:" + getReplicationServicePort() + "/Replicator/ReplicationService";
                return repURL;
            }
        }
        #endregion

        #region Methods
        internal Replicator::Transports.Interfaces.ITransport GetTransportForTransportMode(Replicator::Transports.Interfaces.TransportMode TransportMode)
        {
            Replicator::Transports.Interfaces.ITransport transport = null;
            Type transportType = null;

            // Both branches pick BITSTransport, so the mode passed in does not change the result.
            if (TransportMode == Replicator::Transports.Interfaces.TransportMode.BITS)
                transportType = typeof(Brabefen.Replicator.Transports.Transports.BITSTransport);
            else
                transportType = typeof(Brabefen.Replicator.Transports.Transports.BITSTransport);
            
            // Activator.GetObject only creates a remoting proxy. Connection errors surface on the
            // first call made through it, not here.
            transport = (Replicator::Transports.Interfaces.ITransport)Activator.GetObject(transportType, ReplicationServiceURL);
            return transport;
        }

        /// <summary>
        /// Gets the transport object of the local Replication Service.
        /// </summary>
        internal Transport GetReplicatorTransport()
        {            
            Transport transport = null;

            transport = (Transport)Activator.GetObject(typeof(Transport), ReplicationServiceURL);
            return transport;
        }
        #endregion

        #endregion

        #region IBackgroundCopyCallback Members

        public void JobTransferred(IBackgroundCopyJob job)
        {
            Guid ID;
            job.GetId( out ID );

            // Finalizing happens only if the pre-finalize step approves it.
            bool bFinalize = BITSHelpers.PreFinalizeBITSJob(job, transportRetryCount);

            if (bFinalize)
                BITSHelpers.FinalizeBITSJob(job, transportRetryCount, true);
        }

        public void JobError(IBackgroundCopyJob job, IBackgroundCopyError error)
        {
            ReplicatorSettings replicatorSettings = null;

            try
            {
                replicatorSettings = (ReplicatorSettings)System.Configuration.ConfigurationSettings.GetConfig("Replicator");
            }
            catch { }
            if (replicatorSettings == null)
                replicatorSettings = new ReplicatorSettings();

            string sDescription = "";
            string sDisplayName = "";
            string sOwner = "";
            Guid guid = Guid.Empty;
            string Err = "";
            string ExError = "";

            BG_ERROR_CONTEXT context = BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_NONE;
            int errCode = -1;

            // The error details are read before the job details so the log entry can include both.
            error.GetError(out context, out errCode);
            error.GetErrorDescription(LANG_SYSTEM_DEFAULT, out Err);
            job.GetDescription(out sDescription);
            job.GetDisplayName(out sDisplayName);
            job.GetId(out guid);
            job.GetOwner(out sOwner);

            string remoteUrl = string.Empty;
            string localPath = string.Empty;

            try
            {
                IEnumBackgroundCopyFiles enumFiles = null;
                job.EnumFiles(out enumFiles);

                // Only the first file of the job is reported. If enumeration fails, the remote URL
                // and local path stay empty in the log.
                uint fetched = 1;
                IBackgroundCopyFile file = null;
                enumFiles.Next(fetched, out file, out fetched);

                if (fetched > 0)
                {
                    file.GetRemoteName(out remoteUrl);
                    file.GetLocalName(out localPath);
                }

                // The COM references are released right away instead of waiting for garbage
                // collection.
                if (file != null) BITSHelpers.releaseComObject(file);
                if (enumFiles != null) BITSHelpers.releaseComObject(enumFiles);
            }
            catch { }

            ExError = ResourceText.GetString("ERR_JOBID_JOBOWNER_JOBDESCRIPTION_JOBDISPLAYNAME_ERRORDESCRIPTION", new object[] { guid.ToString(), sOwner, sDescription, sDisplayName, Err, remoteUrl, localPath });

            try
            {
                ManageEventLogs m = new ManageEventLogs();
                // Logging failures are ignored so that the transport service is still notified and
                // the job can still be cancelled.
                m.createEventLogText(ExError, Brabefen.Replicator.ReplicatorException.Level.Warning);
            }
            catch {}
            
            Console.WriteLine(ExError);

            //boolean used to determine if we should call CANCEL.
            bool cancelJob = false;

            // Workout the job type so we know the error code that will tell us whether
            //  we need to cancel the job.
            BG_JOB_TYPE enumType = BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD;
            // The cancel rule depends on the job type: download jobs are cancelled only on a
            // remote 404 when FailOnMissingRemoteURL is set, and upload jobs on any local-file
            // error.
            job.GetType(out enumType);

            if(enumType == BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD)
            {
                //A remote download job can be started if the client-specified URL was not available
                //at the time Place Job: Download was called. This error indicates that we are still
                //attempting to download the file, but the download is not yet started.
                if(context == BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE && replicatorSettings.GeneralSettings.FailOnMissingRemoteURL && errCode == BG_E_HTTP_ERROR_404)
                    cancelJob = true;
            }
            else
            {
                //occurs on upload job and null reference isn't set to an instance of an object, 
                //try cancel the job.
                if (context == BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE)
                    cancelJob = true;
            }

            // Each attempt builds a new proxy. The loop stops after the first successful
            // notification or after transportRetryCount failures, each of which is logged.
            for (int i = 0; i < transportRetryCount; i++)
            {
                try
                {
                    //this sends an error status to the transport service to rollback the transfer
                    Replicator::Transports.Interfaces.ITransport transport = GetTransportForTransportMode(Replicator::Transports.Interfaces.TransportMode.BITS);
                    string fileLocation = BITSHelpers.getFileDownloadLocationForBITSJob(guid);
                    transport.ReceivePackageComplete(guid, fileLocation, ReplicationQueueItemStatus.Error, cancelJob, Err, true, true);
                }
                catch (Exception e) 
                { 
                    //unable to warn transport service that package failed, 
                    //job will remain stalled on the transport service until manually recovered,.
                    Brabefen.Replicator.ReplicatorException.LogException(e, "Service Communication");
                    continue;
                }
                break;
            }

            try
            {
                // The job is cancelled only after the transport service has been told, or every
                // attempt has failed, so the cancel flag always reaches the notification.
                if (cancelJob)
                    job.Cancel();
            }
            catch { }
        }

        public void JobModification(IBackgroundCopyJob job, uint reserved)
        {
            ReplicatorSettings replicatorSettings = null;

            try
            {
                replicatorSettings = (ReplicatorSettings)System.Configuration.ConfigurationSettings.GetConfig("Replicator");
            }
            catch { }
            if (replicatorSettings == null)
                replicatorSettings = new ReplicatorSettings();

            Guid guid = Guid.Empty;
            job.GetId(out guid);

            BG_JOB_STATE enumState = BG_JOB_STATE.BG_JOB_STATE_ERROR;
            job.GetState(out enumState);

            // Only transient errors are handled; other state changes are ignored.
            if (enumState == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR)
            {
                string Err = string.Empty;
                IBackgroundCopyError error = null;

                //we can get an unmarshal error on this method if the service is being misused by
                //unknown COM objects, that shouldn't crash the job
                try
                {
                    job.GetError(out error);
                }
                catch { }

                bool bCancel = false;
                if (error != null)
                {
                    error.GetErrorDescription(LANG_SYSTEM_DEFAULT, out Err);

                    string ErrContext = string.Empty;

                    BG_ERROR_CONTEXT enumContext = BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_NONE;
                    int errCode = -1;

                    error.GetError(out enumContext, out errCode);
                    error.GetErrorContextDescription(LANG_SYSTEM_DEFAULT, out ErrContext);

                    Err = string.Format("{0} {1}", Err, ErrContext);

                    // Workout the job type so we know the error code that will tell us whether
                    //  we need to cancel the job.
                    BG_JOB_TYPE enumType = BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD;
                    job.GetType(out enumType);

                    if (enumType == BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD)
                    {
                        // Unlike JobError, a failure to connect also cancels the download here.
                        if (enumContext == BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE && replicatorSettings.GeneralSettings.FailOnMissingRemoteURL && (errCode == BG_E_HTTP_ERROR_404 || errCode == WININET_E_CANNOT_CONNECT))
                            bCancel = true; //This is valid and can occur when the URL of the file has not yet started or ready to download.  Lets cancel the job.
                    }
                    else
                    {
                        if (enumContext == BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE)
                            bCancel = true;
                    }
                }
                else
                {
                    try
                    {
                        // When no error object is available, the job is suspended instead of being
                        // cancelled.
                        job.Suspend();
                    }
                    catch { }
                }

                //this sends an error status to the transport service to rollback the transfer
                for (int i = 0; i < transportRetryCount; i++)
                {
                    try
                    {
                        Replicator::Transports.Interfaces.ITransport transport = GetTransportForTransportMode(Replicator::Transports.Interfaces.TransportMode.BITS);
                        string fileLocation = BITSHelpers.getFileDownloadLocationForBITSJob(guid);
                        transport.ReceivePackageComplete(guid, fileLocation, ReplicationQueueItemStatus.Error, bCancel, Err, true, true);
                    }
                    catch (Exception e)
                    {
                        //unable to warn transport service that package failed, 
                        //job will remain stalled on the transport service until manually recovered,.
                        Brabefen.Replicator.ReplicatorException.LogException(e, "Service Communication");
                        continue;
                    }
                    break;
                }
            }
        }
        #endregion
    }
}
