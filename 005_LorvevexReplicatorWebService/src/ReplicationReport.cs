/*
 * Holds one replication object's list report and list details as a serializable record, keyed by a
 * Guid and tagged with a report version.
 */
using System;
using Lorvevex.Replicator.BusinessEntities;

namespace Lorvevex.Replicator.WebService
{
    /// <summary>
    /// Class to persist replication status report
    /// </summary>
    [Serializable]
    public class ReplicationReport
    {
        /// <summary>
        /// Stays Guid.Empty when the parameterless constructor is used.
        /// </summary>
        public System.Guid ReplicationObjectID = System.Guid.Empty;
        public ListReportDS ListReport;
        public string ListRootFolderName;
        /// <summary>
        /// Remains DateTime.MinValue until a creation time is assigned.
        /// </summary>
        public DateTime ListCreatedTime = DateTime.MinValue;
        public string Culture;
        public string ListUrl;
        /// <summary>
        /// Stays -1 unless the two-argument constructor or the ReportVersion setter assigns it.
        /// </summary>
        private int _reportVersion = -1;
        public ReplicationReport()
        {
        }
        public ReplicationReport(Guid ParamReplicationObjectID, int ReportVersion)
        {
            ReplicationObjectID = ParamReplicationObjectID;
            _reportVersion = ReportVersion;
        }
        public int ReportVersion
        {
            get
            {
                return _reportVersion;
            }
            set
            {
                _reportVersion = value;
            }
        }
    }
}
