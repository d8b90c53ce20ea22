/*
 * Represents one file transfer job as a business object backed by a TransportJobsDS row. It copies
 * the row's columns into fields on load and exposes them as settable properties. Derived
 * properties work out progress from those fields: percent done, minutes left from the average byte
 * rate since creation, a "1d 3h 21m" style string, whether the job has finished, and whether a
 * transferred or acknowledged job has sat past the service watchdog timeout. ReplicationQueueItem
 * resolves the owning queue item through a Replicator. It searches first by the job's BITS GUID,
 * then by queue item id and a direction taken from the job type.
 */
using System;
using System.Data.SqlClient;

using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Serializable allows the job to be binary serialized by value. The queue item field is marked
    /// NonSerialized, so it is null on a deserialized copy.
    /// </summary>
    [Serializable()]
    public class TransportJob : DatabaseBaseObject
    {
        public enum TransportTypes 
        { 
            Download
           ,Upload
        }

        public enum TransportActionTypes
        {
            None
           , Delete
        }

        /// <summary>
        /// The row constructor casts the integer State column straight to this enum, so stored
        /// values must use these numbers. The -1 member is the default for a job that was never
        /// loaded from a row.
        /// </summary>
        public enum TransportStates
        {
            TRANSPORT_JOB_STATE_INVALID = -1,
            TRANSPORT_JOB_STATE_QUEUED = 0,
            TRANSPORT_JOB_STATE_CONNECTING = 1,
            TRANSPORT_JOB_STATE_TRANSFERRING = 2,
            TRANSPORT_JOB_STATE_SUSPENDED = 3,
            TRANSPORT_JOB_STATE_ERROR = 4,
            TRANSPORT_JOB_STATE_TRANSIENT_ERROR = 5,
            TRANSPORT_JOB_STATE_TRANSFERRED = 6,
            TRANSPORT_JOB_STATE_ACKNOWLEDGED = 7,
            TRANSPORT_JOB_STATE_CANCELLED = 8
        }

        #region Constructors

        /// <summary>
        /// CreationTime and TransferCompletionTime start out equal. Until a later completion time
        /// is set, IsJobStalled therefore measures from CreationTime.
        /// </summary>
        internal TransportJob()
        {
            CreationTime = DateTime.UtcNow;
            TransferCompletionTime = CreationTime;
        }
        /// <summary>
        /// Fields are filled only when a row is given. With a null row every field keeps its
        /// initializer default. The mode, state, type and action columns are cast to enums without
        /// range checks, so an unknown number becomes an unnamed enum value rather than an error.
        /// </summary>
        internal TransportJob(BaseCollection ParentCollection, TransportJobsDS.TransportJobsRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
            if (Row != null)
            {
                // A non-null row needs a non-null ParentCollection, because the Replicator is
                // taken from it.
                this.Replicator = ParentCollection.Replicator;

                _id = Row.Id;
                _engineName = Row.EngineName;
                _queueItemId = Row.QueueItemId;
                _transportMode = (Server.TransportMode)Row.TransportMode;
                _displayName = Row.DisplayName;
                _owner = Row.Owner;
                _description = Row.Description;
                _state = (TransportJob.TransportStates)Row.State;
                _rawState = Row.RawState;
                _jobType = (TransportJob.TransportTypes)Row.JobType;
                _priority = Row.Priority;
                _bytesTotal = Row.BytesTotal;
                _bytesTransferred = Row.BytesTransferred;
                _modificationTime = Row.ModificationTime;
                _creationTime = Row.CreationTime;
                _transferCompletionTime = Row.TransferCompletionTime;
                _filesTransferred = Row.FilesTransferred;
                _filesTotal = Row.FilesTotal;
                _errorCount = Row.ErrorCount;
                _errorMessage = Row.ErrorMessage;
                _action = (TransportJob.TransportActionTypes)Row.Action;
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// The cast holds because the constructor hands the base class a TransportJobsRow.
        /// </summary>
        internal TransportJobsDS.TransportJobsRow Row
        {
            get
            {
                return (TransportJobsDS.TransportJobsRow)row;
            }
        }

        public TransportJob CurrentTransportJob
        {
            get
            {
                return this;
            }
        }

        private Guid _id = Guid.Empty;
        public Guid Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        private string _engineName = string.Empty;
        public string EngineName
        {
            get
            {
                return _engineName;
            }
            set
            {
                _engineName = value;
            }
        }

        private Guid _queueItemId = Guid.Empty;
        public Guid QueueItemId
        {
            get
            {
                return _queueItemId;
            }
            set
            {
                _queueItemId = value;
            }
        }

        /// <summary>
        /// The row constructor never sets this field, so it stays Guid.Empty unless a caller
        /// assigns it. The fallback lookup in ReplicationQueueItem passes it on as given.
        /// </summary>
        private Guid _webApplicationId = Guid.Empty;
        public Guid WebApplicattionId
        {
            get
            {
                return _webApplicationId;
            }
            set
            {
                _webApplicationId = value;
            }
        }

        private Server.TransportMode _transportMode = Server.TransportMode.BITS;
        public Server.TransportMode TransportMode
        {
            get
            {
                return _transportMode;
            }
            set
            {
                _transportMode = value;
            }
        }

        string _displayName = string.Empty;
        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                _displayName = value;
            }
        }

        string _owner = string.Empty;
        public string Owner
        {
            get
            {
                return _owner;
            }
            set
            {
                _owner = value;
            }
        }

        private string _description = string.Empty;
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        private TransportStates _state = TransportStates.TRANSPORT_JOB_STATE_INVALID;
        public TransportStates State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
            }
        }

        private string _rawState = string.Empty;
        public string RawState
        {
            get
            {
                return _rawState;
            }
            set
            {
                _rawState = value;
            }
        }

        private TransportTypes _jobType = TransportTypes.Download;
        public TransportTypes JobType
        {
            get
            {
                return _jobType;
            }
            set
            {
                _jobType = value;
            }
        }

        /// <summary>
        /// Priority is kept as the stored text, not as a BITS priority enum.
        /// </summary>
        private string _priority = string.Empty;
        public string Priority
        {
            get
            {
                return _priority;
            }
            set
            {
                _priority = value;
            }
        }

        private long _bytesTotal = 0;
        public long BytesTotal
        {
            get
            {
                return _bytesTotal;
            }
            set
            {
                _bytesTotal = value;
            }
        }

        private long _bytesTransferred = 0;
        public long BytesTransferred
        {
            get
            {
                return _bytesTransferred;
            }
            set
            {
                _bytesTransferred = value;
            }
        }

        private DateTime _modificationTime;
        public DateTime ModificationTime
        {
            get
            {
                return _modificationTime;
            }
            set
            {
                _modificationTime = value;
            }
        }

        private DateTime _creationTime;
        public DateTime CreationTime
        {
            get
            {
                return _creationTime;
            }
            set
            {
                _creationTime = value;
            }
        }

        private DateTime _transferCompletionTime;
        public DateTime TransferCompletionTime
        {
            get
            {
                return _transferCompletionTime;
            }
            set
            {
                _transferCompletionTime = value;
            }
        }

        private int _filesTransferred = 0;
        public int FilesTransferred
        {
            get
            {
                return _filesTransferred;
            }
            set
            {
                _filesTransferred = value;
            }
        }

        private int _filesTotal = 0;
        public int FilesTotal
        {
            get
            {
                return _filesTotal;
            }
            set
            {
                _filesTotal = value;
            }
        }

        private int _errorCount = 0;
        public int ErrorCount
        {
            get
            {
                return _errorCount;
            }
            set
            {
                _errorCount = value;
            }
        }

        private string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            set
            {
                _errorMessage = value;
            }
        }

        [NonSerialized]
        private ReplicationQueueItem _replicationQueueItem = null;
        /// <summary>
        /// The lookup runs again on every get; the field only holds the latest result and is not a
        /// cache. A missing Replicator, as after deserialization, is created on demand. When
        /// nothing matches the BITS GUID and a QueueItemId is known, uploads are searched as
        /// Outbound and downloads as Inbound.
        /// </summary>
        public ReplicationQueueItem ReplicationQueueItem
        {
            get
            {
                if (Replicator == null)
                {
                    Replicator = new Replicator();
                }

                if (Replicator != null)
                {
                    _replicationQueueItem = Replicator.FindReplicationQueueItemByBITSJobID(Id);

                    if ((_replicationQueueItem == null) && (QueueItemId != Guid.Empty))
                    {
                        if (_jobType == TransportTypes.Upload)
                        {
                            _replicationQueueItem = Replicator.FindReplicationQueueItemByIdDirection(WebApplicattionId, QueueItemId, Brabefen.Replicator.Interfaces.ReplicationDirection.Outbound);
                        }
                        else
                        {
                            _replicationQueueItem = Replicator.FindReplicationQueueItemByIdDirection(WebApplicattionId, QueueItemId, Brabefen.Replicator.Interfaces.ReplicationDirection.Inbound);
                        }
                    }
                }

                return _replicationQueueItem;
            }
        }

        private int _estimatedCompletiongTime = 0;
        public int EstimatedCompletionTime
        {
            get
            {
                try
                {
                    int estimatedCompletionTime = 0;
                    // This uses the average rate since creation. For example, 600 bytes in 60 s
                    // gives 10 bytes/s. With 6600 bytes in total, the remaining 6000 bytes take
                    // 600 s, and the integer division by 60 gives 10 minutes. Any exception, and
                    // any negative result, yields 0.
                    TimeSpan completionTime = DateTime.Now - CreationTime; 
                    double elapsedTime = completionTime.TotalSeconds; 
                    float rate = (float)(BytesTransferred / elapsedTime);
                    estimatedCompletionTime = (int)((BytesTotal - BytesTransferred) / rate) / 60;
                    _estimatedCompletiongTime = estimatedCompletionTime;
                    if (_estimatedCompletiongTime < 0) { _estimatedCompletiongTime = 0; }
                }
                catch
                {
                    _estimatedCompletiongTime = 0;
                }
                return _estimatedCompletiongTime;
            }
        }

        private string _estimatedCompletionTimeFormated = string.Empty;
        public string EstimatedCompletionTimeFormated
        {
            get
            {
                try
                {
                    // If formatting throws, the string from the previous successful get is
                    // returned.
                    _estimatedCompletionTimeFormated = formatAsTime(EstimatedCompletionTime);
                }
                catch
                {
                }

                return _estimatedCompletionTimeFormated;
            }
        }

        private bool _isJobCompleted = false;
        public bool IsJobCompleted
        {
            get
            {
                // The getter never resets the flag, so once it is true it stays true for this
                // object. A job also counts as complete when every byte has transferred, even if
                // State has not yet caught up.
                if (State == TransportStates.TRANSPORT_JOB_STATE_TRANSFERRED)
                {
                    _isJobCompleted = true;
                }
                else if ((BytesTotal > 0) && (BytesTransferred > 0))
                {
                    if (BytesTotal == BytesTransferred)
                    {
                        _isJobCompleted = true;
                    }
                }

                return _isJobCompleted;
            }
        }

        public bool IsJobStalled
        {
            get
            {
                bool isJobStalled = false;

                // Only transferred or acknowledged jobs can stall. The watchdog counts from the
                // later of TransferCompletionTime and CreationTime, in minutes taken from the
                // service settings. For example, a job created at 10:00 and completed at 10:05
                // with a 30-minute timeout is stalled after 10:35. Reaching this check with a null
                // Replicator throws.
                if ((State == TransportStates.TRANSPORT_JOB_STATE_TRANSFERRED) 
                    || (State == TransportStates.TRANSPORT_JOB_STATE_ACKNOWLEDGED))
                {
                    if ((CreationTime < TransferCompletionTime)
                        && (TransferCompletionTime.AddMinutes(this.Replicator.Settings.ServiceSettings.TransferWatchdogTimeout) < DateTime.Now))
                    {
                        isJobStalled = true;
                    }
                    else if ((TransferCompletionTime <= CreationTime) && (CreationTime.AddMinutes(this.Replicator.Settings.ServiceSettings.TransferWatchdogTimeout) < DateTime.Now))
                    {
                        isJobStalled = true;
                    }
                }

                // The trace records state, creation, completion and current time only when tracing
                // is on and the job is not stalled.
                if (!isJobStalled && GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("TransportJob::IsJobStalled"
                        , "Not Stalled"
                        , string.Format("{0}/{1}/{2}/{3}", State, CreationTime, TransferCompletionTime, DateTime.Now) );
                }

                return isJobStalled;
            }
        }

        public int PercentComplete
        {
            get
            {
                int percentComplete = 0;

                if (IsJobCompleted)
                {
                    percentComplete = 100;
                }

                // When both byte counts are positive, the ratio overrides the 100 set above, so
                // 250 of 1000 bytes gives 25 even for a completed state. The float cast keeps the
                // division from truncating to 0.
                if ((BytesTotal > 0) && (BytesTransferred > 0))
                {
                    percentComplete = (int)(((float)BytesTransferred / BytesTotal) * 100);
                }

                return percentComplete;
            }
        }

        private TransportActionTypes _action = TransportActionTypes.None;
        public TransportActionTypes Action
        {
            get
            {
                return _action;
            }
            set
            {
                _action = value;
            }
        }
        #endregion

        #region formatAsTime
        // sample format: 1d 3h 21m
        private string formatAsTime(object objDuration)
        {
            string duration = string.Empty;
            int minutes = 0;

            try
            {
                // A value that cannot convert, and any negative count, is treated as zero, which
                // prints as "0m".
                minutes = Convert.ToInt32(objDuration);
            }
            catch
            {
                minutes = 0;
            }

            if (minutes < 0)
            {
                minutes = 0;
            }

            if (minutes == 0)
            {
                duration += minutes + "m";
            }
            else
            {
                // For example, 1521 minutes is 1 day, 1 hour and 21 minutes, giving "1d 1h 21m".
                // Zero parts are left out, so 60 minutes gives "1h " with a trailing space.
                TimeSpan ts = TimeSpan.FromMinutes(minutes);

                if (ts.Days > 0)
                {
                    duration = ts.Days + "d ";
                }

                if (ts.Hours > 0)
                {
                    duration += ts.Hours + "h ";
                }

                if (ts.Minutes > 0)
                {
                    duration += ts.Minutes + "m";
                }
            }

            return duration;
        }
        #endregion
    }
}
