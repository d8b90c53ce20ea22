using System;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Holds inbound and outbound package counts by status for one publish server. The constructor
    /// fills it from the config database, and it refills whenever PackageThreshold changes.
    /// </summary>
    public class PublishServerPackageProcessingStats
    {
        private PublishServer _publishServer;

        /// <summary>
        /// Window passed to the stats query along with the server ID. The default is 24. What unit
        /// it counts in is set by the data layer, not here.
        /// </summary>
        private int _packageThreshold = 24;

        private DateTime _outboundLastPackage = DateTime.MinValue;

        /// <summary>
        /// A count of -1 means the data layer has not set this value. Callers should treat it as
        /// "no data" rather than zero.
        /// </summary>
        private int _outboundActivePackageCount = -1;

        private int _outboundCompletedPackageCount = -1;

        private int _outboundWarningPackageCount = -1;

        private int _outboundTransferredPackageCount = -1;

        private int _outboundUnknownPackageCount = -1;

        private int _outboundErrorPackageCount = -1;

        /// <summary>
        /// DateTime.MinValue stays in place when no inbound package time has been loaded.
        /// </summary>
        private DateTime _inboundLastPackage = DateTime.MinValue;

        private int _inboundActivePackageCount = -1;

        private int _inboundCompletedPackageCount = -1;

        private int _inboundWarningPackageCount = -1;

        private int _inboundTransferredPackageCount = -1;

        private int _inboundUnknownPackageCount = -1;

        private int _inboundErrorPackageCount = -1;

        private int _inboundConflictPackageCount = -1;

        public int PackageThreshold
        {
            get { return _packageThreshold; }
            // Every assignment runs a database query, including an assignment of the same value.
            // Setting this in a loop costs one round trip per set.
            set
            {
                _packageThreshold = value;
                // reload data with the new threshold
                Refresh();
            }
        }

        /// <summary>
        /// The data being presented in this class
        /// </summary>
        public PublishServer PublishServer
        {
            get { return _publishServer; }
        }

        /// <summary>
        /// Gets or sets the most recent outbound package on this server
        /// </summary>
        public DateTime OutboundLastPackage
        {
            get { return _outboundLastPackage; }
            set { _outboundLastPackage = value; }
        }

        /// <summary>
        /// Gets the most recent outbound package on this server as local time
        /// </summary>
        public DateTime LocalOutboundLastPackage
        {
            // ToLocalTime treats an Unspecified Kind as UTC. A MinValue left unset converts to a
            // time that may land before MinValue, and the framework clamps that result to
            // MinValue.
            get { return (this.OutboundLastPackage.ToLocalTime()); }
        }

        /// <summary>
        /// Gets or sets the number of active outbound packages on this server
        /// </summary>
        public int OutboundActivePackageCount
        {
            get { return _outboundActivePackageCount; }
            set { _outboundActivePackageCount = value; }
        }

        /// <summary>
        /// Gets or sets the number of completed outbound packages on this server within a set number of days
        /// </summary>
        public int OutboundCompletedPackageCount
        {
            get { return _outboundCompletedPackageCount; }
            set { _outboundCompletedPackageCount = value; }
        }

        /// <summary>
        /// Gets or sets the number of completed with warnings outbound packages on this server within a set number of days
        /// </summary>
        public int OutboundWarningPackageCount
        {
            get { return _outboundWarningPackageCount; }
            set { _outboundWarningPackageCount = value; }
        }

        /// <summary>
        /// Gets or sets the number of transferred outbound packages on this server within a set number of days
        /// </summary>
        public int OutboundTransferredPackageCount
        {
            get { return _outboundTransferredPackageCount; }
            set { _outboundTransferredPackageCount = value; }
        }

        /// <summary>
        /// Gets or sets the number of unknown-status outbound packages on this server within a set number of days
        /// </summary>
        public int OutboundUnknownPackageCount
        {
            get { return _outboundUnknownPackageCount; }
            set { _outboundUnknownPackageCount = value; }
        }

        /// <summary>
        /// Gets or sets the number of error outbound packages on this server within a set number of days
        /// </summary>
        public int OutboundErrorPackageCount
        {
            get { return _outboundErrorPackageCount; }
            set { _outboundErrorPackageCount = value; }
        }

        /// <summary>
        /// Gets or sets the most recent inbound package on this server
        /// </summary>
        public DateTime InboundLastPackage
        {
            get { return _inboundLastPackage; }
            set { _inboundLastPackage = value; }
        }

        /// <summary>
        /// Gets the most recent inbound package on this server as local time
        /// </summary>
        public DateTime LocalInboundLastPackage
        {
            get { return (this.InboundLastPackage.ToLocalTime()); }
        }

        /// <summary>
        /// Gets or sets the number of active inbound packages on this server
        /// </summary>
        public int InboundActivePackageCount
        {
            get { return _inboundActivePackageCount; }
            set { _inboundActivePackageCount = value; }
        }

        /// <summary>
        /// Gets or sets the number of completed inbound packages on this server within a set number of days
        /// </summary>
        public int InboundCompletedPackageCount
        {
            get { return _inboundCompletedPackageCount; }
            set { _inboundCompletedPackageCount = value; }
        }

        /// <summary>
        /// Gets or sets the number of completed with warnings inbound packages on this server within a set number of days
        /// </summary>
        public int InboundWarningPackageCount
        {
            get { return _inboundWarningPackageCount; }
            set { _inboundWarningPackageCount = value; }
        }

        /// <summary>
        /// Gets or sets the number of transferred inbound packages on this server within a set number of days
        /// </summary>
        public int InboundTransferredPackageCount
        {
            get { return _inboundTransferredPackageCount; }
            set { _inboundTransferredPackageCount = value; }
        }

        /// <summary>
        /// Gets or sets the number of unknown-status inbound packages on this server within a defined number of days
        /// </summary>
        public int InboundUnknownPackageCount
        {
            get { return _inboundUnknownPackageCount; }
            set { _inboundUnknownPackageCount = value; }
        }

        /// <summary>
        /// Gets or sets the number of error inbound packages on this server within a defined number of days
        /// </summary>
        public int InboundErrorPackageCount
        {
            get { return _inboundErrorPackageCount; }
            set { _inboundErrorPackageCount = value; }
        }

        /// <summary>
        /// Gets or sets the number of conflict inbound packages on this server within a defined number of days
        /// </summary>
        public int InboundConflictPackageCount
        {
            get { return _inboundConflictPackageCount; }
            set { _inboundConflictPackageCount = value; }
        }

        /// <summary>
        /// Only assemblies inside the library can construct this. Construction hits the database
        /// straight away, so pubServ and its Replicator connection must already be usable. A null
        /// pubServ throws in Refresh, not here.
        /// </summary>
        internal PublishServerPackageProcessingStats(PublishServer pubServ)
        {
            _publishServer = pubServ;
            this.Refresh();
        }

        /// <summary>
        /// The DAL writes its results straight into this instance through the setters. Any field it
        /// does not assign keeps its earlier value, or -1 / MinValue on first load.
        /// </summary>
        private void Refresh()
        {
            Replicator repl = this.PublishServer.Replicator;
            // The DAL is disposed at the end of every refresh, so no connection is held between
            // loads.
            using (Data.PublishServersDAL dal = new Data.PublishServersDAL(repl, repl.ReplicatorConnection.ReplicatorConfigDatabase))
            {
                dal.GetPublishServerPackageProcessingStats(this.PublishServer.ID, this.PackageThreshold, this);
            }
        }
    }
}
