using System;
using Lorvevex.Replicator;

namespace Lorvevex.Replicator.Utilities
{
    /// <summary>
    /// Plain data holder for the progress and timing of one BITS job; no values are checked.
    /// </summary>
    internal class BITSJobStats
    {
        private long _BytesTransferred;
        private DateTime _ModificationTime;
        private DateTime _CreationTime;
        private DateTime _TransferCompletionTime;
        private int _PercentComplete;
        private long _BytesTotal;
        private int _FilesTransferred;
        private int _FilesTotal;
        private ReplicationBITSType _JobType;
        private int _EstimatedCompletionDuration;

        /// <summary>
        /// Total number of bytes transferred so far.
        /// </summary>
        public long BytesTransferred
        {
            get
            {
                return _BytesTransferred;
            }
            set
            {
                _BytesTransferred = value;
            }
        }

        /// <summary>
        /// Time job was last modified.
        /// </summary>
        public DateTime ModificationTime
        {
            get
            {
                return _ModificationTime;
            }
            set
            {
                _ModificationTime = value;
            }
        }

        /// <summary>
        /// Time job was last created.
        /// </summary>
        public DateTime CreationTime
        {
            get
            {
                return _CreationTime;
            }
            set
            {
                _CreationTime = value;
            }
        }

        /// <summary>
        /// Time job was transferred.
        /// </summary>
        public DateTime TransferCompletionTime
        {
            get
            {
                return _TransferCompletionTime;
            }
            set
            {
                _TransferCompletionTime = value;
            }
        }

        /// <summary>
        /// Percentage complete.
        /// </summary>
        public int PercentComplete
        {
            get
            {
                return _PercentComplete;
            }
            set
            {
                _PercentComplete = value;
            }
        }

        /// <summary>
        /// Size in bytes of entire job.
        /// </summary>
        public long BytesTotal
        {
            get
            {
                return _BytesTotal;
            }
            set
            {
                _BytesTotal = value;
            }
        }

        /// <summary>
        /// Number of file in job that has been transferred so far.
        /// </summary>
        public int FilesTransferred
        {
            get
            {
                return _FilesTransferred;
            }
            set
            {
                _FilesTransferred = value;
            }
        }

        /// <summary>
        /// Number of file in job.
        /// </summary>
        public int FilesTotal
        {
            get
            {
                return _FilesTotal;
            }
            set
            {
                _FilesTotal = value;
            }
        }

        /// <summary>
        /// Job type.
        /// </summary>
        public ReplicationBITSType JobType
        {
            get
            {
                return _JobType;
            }
            set
            {
                _JobType = value;
            }
        }

        /// <summary>
        /// Units are not set by this class.
        /// </summary>
        public int EstimatedCompletionDuration
        {
            get { return _EstimatedCompletionDuration; }
            set { _EstimatedCompletionDuration = value; }
        }
    }
}
