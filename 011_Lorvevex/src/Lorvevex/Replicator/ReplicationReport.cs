/*
 * Holds one replication run's report: the object's ID, list details, culture, a report version,
 * and an export UTC offset that is stored as a TimeSpan but read and written as text.
 */
using System;


using Lorvevex.Replicator.BusinessEntities;

namespace Lorvevex.Replicator
{
    [Serializable]
    public class ReplicationReport
    {
        public Guid ReplicationObjectID = Guid.Empty;

        public ListReportDS ListReport;
        public string ListRootFolderName;
        public string Culture;
        public string ListUrl;

        /// <summary>
        /// TimeSpan.MinValue means no offset has been set; ExportUTCOffset then returns that
        /// value's string form.
        /// </summary>
        internal TimeSpan _exportUTCOffset = TimeSpan.MinValue;
        /// <summary>
        /// Stays -1 unless the constructor or ReportVersion supplies a version.
        /// </summary>
        private int _reportVersion = -1;
        public DateTime ListCreatedTime = DateTime.MinValue;

        public ReplicationReport() { }
        public ReplicationReport(Guid ParamReplicationObjectID, int ReportVersion)
        {
            ReplicationObjectID = ParamReplicationObjectID;
            _reportVersion = ReportVersion;
        }
        public int ReportVersion
        {
            get { return _reportVersion; }
            set { _reportVersion = value; }
        }
        public string ExportUTCOffset
        {
            get { return _exportUTCOffset.ToString(); }
            set 
            {
                // Null or empty text leaves the offset unchanged. Other text goes through
                // TimeSpan.Parse, so "05:30:00" becomes five and a half hours and malformed text
                // throws FormatException.
                if (!string.IsNullOrEmpty(value))
                {
                    _exportUTCOffset = TimeSpan.Parse(value);
                }
            }
        }
    }
}
