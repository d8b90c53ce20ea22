using System;
using System.Collections.Generic;

using Lorvevex.Replicator.SharePointEvents;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Persists the administrative farm settings of this farm: the farm that collects the KPI
    /// results of the farms it replicates with, the web application through which its settings
    /// travel, and the addresses its reports go to. The values are read from the configuration
    /// database on first use.
    /// </summary>
    public class AdminFarmSettings
    {
        private Lorvevex.Replicator.Replicator _replicator;
        private string _adminFarmName;
        private Guid? _adminFarmID;
        private Guid? _farmSettingsProxyWebAppID;
        private List<string> _reportingEmailAddresses;

        /// <summary>
        /// Constructor
        /// </summary>
        public AdminFarmSettings()
        {
        }

        #region Properties
        public Lorvevex.Replicator.Replicator Replicator
        {
            get
            {
                if (_replicator == null)
                {
                    _replicator = new Replicator();
                }

                return _replicator;
            }
        }

        /// <summary>
        /// The name of the administrative farm; empty when there is none (or no configuration
        /// database yet).
        /// </summary>
        public string AdminFarmName
        {
            get
            {
                if (_adminFarmName == null && this.Replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                {
                    using (var dal = new Data.ReplicatorConfigDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase))
                    {
                        _adminFarmName = dal.GetReplicatorAdminFarmName();
                    }
                }
                return _adminFarmName ?? string.Empty;
            }
        }

        /// <summary>
        /// The farm ID of the administrative farm; empty when there is none.
        /// </summary>
        public Guid AdminFarmID
        {
            get
            {
                if (_adminFarmID == null && this.Replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                {
                    using (var dal = new Data.ReplicatorConfigDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase))
                    {
                        _adminFarmID = dal.GetReplicatorAdminFarmID();
                    }
                }
                return _adminFarmID ?? Guid.Empty;
            }
        }

        /// <summary>
        /// The external ID (RemoteID) of the web application whose connections carry the
        /// administrative farm settings; empty when there is none.
        /// </summary>
        public Guid FarmSettingsProxyWebAppID
        {
            get
            {
                if (_farmSettingsProxyWebAppID == null && this.Replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                {
                    using (var dal = new Data.ReplicatorConfigDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase))
                    {
                        _farmSettingsProxyWebAppID = dal.GetReplicatorFarmSettingsProxyWebAppID();
                    }
                }
                return _farmSettingsProxyWebAppID ?? Guid.Empty;
            }
        }

        /// <summary>
        /// The addresses the administrative farm's reports are sent to; changes are stored by
        /// UpdateReportingEmailAddresses.
        /// </summary>
        public List<string> ReportingEmailAddresses
        {
            get
            {
                if (_reportingEmailAddresses == null)
                {
                    if (this.Replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                    {
                        using (var dal = new Data.ReplicatorConfigDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase))
                        {
                            _reportingEmailAddresses = dal.GetReplicatorAdminFarmReportingEmailAddresses();
                        }
                    }
                    else
                    {
                        _reportingEmailAddresses = new List<string>();
                    }
                }
                return _reportingEmailAddresses;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Stores the administrative farm settings; with QueueEvent the change is queued to every
        /// connection of the proxy web application, so that the farms this one replicates with
        /// take it over.
        /// </summary>
        public void Update(string AdminFarmName, Guid AdminFarmID, Guid FarmSettingsProxyWebAppID, bool QueueEvent)
        {
            using (var dal = new Data.ReplicatorConfigDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase))
            {
                dal.SetReplicatorAdminFarmName(AdminFarmName);
                dal.SetReplicatorAdminFarmID(AdminFarmID);
                dal.SetReplicatorFarmSettingsProxyWebAppID(FarmSettingsProxyWebAppID);
            }

            _adminFarmName = AdminFarmName;
            _adminFarmID = AdminFarmID;
            _farmSettingsProxyWebAppID = FarmSettingsProxyWebAppID;

            if (QueueEvent)
            {
                QueueAdminFarmEvent(string.Empty);
            }
        }

        /// <summary>
        /// Stores the reporting addresses.
        /// </summary>
        public void UpdateReportingEmailAddresses()
        {
            using (var dal = new Data.ReplicatorConfigDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase))
            {
                dal.SetReplicatorAdminFarmReportingEmailAddresses(ReportingEmailAddresses);
            }
        }

        /// <summary>
        /// Queues the administrative farm settings event on the proxy web application, for the
        /// given connections (a comma-separated list of server IDs; all when empty). Without a
        /// proxy web application there is nothing to queue it on.
        /// </summary>
        public void QueueAdminFarmEvent(string SpecificServers)
        {
            if (FarmSettingsProxyWebAppID == Guid.Empty)
                return;

            PublishServer publishServer = this.Replicator.PublishServers.GetPublishServerByExternalID(FarmSettingsProxyWebAppID);

            publishServer.AddEvent(null, null, SpecificServers, Guid.Empty, null, null, null, -1, Guid.Empty, string.Empty,
                this.Replicator.FarmID, AdminFarmName, string.Empty, EventGroupIds.SystemEvents, Event.ADMINSETTINGSUPDATE, AdminFarmName,
                true, false, false, string.Empty, string.Empty, null, publishServer.Classifications.DefaultClassification.InternalId);
        }
        #endregion
    }
}
