/*
 * Watches package queue depth across many connections. generateKPISet builds one
 * ReplicationConnectionPackageETAKPI child per matching server on enabled, valid SharePoint
 * publish servers, handing each its connection name, direction, URL and MaximumThreshold.
 * DynamicKPIBase.Evaluate then rolls the children up. When the roll-up passes,
 * kpiStatusPassMessage supplies the set's additional info, stating the threshold in minutes or
 * hours.
 */
using System;
using Brabefen.KPI.Resultant;
using Brabefen.KPI;
using System.Xml.Serialization;
using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator;
using Brabefen.Replicator.KPI.Contracts;
using Brabefen.Replicator.Interfaces;
using ExportSettingsAttribute = Brabefen.KPI.Utilities.ExportSettingsAttribute;

namespace Brabefen.Replicator.KPI
{
	[Serializable]
	public class ReplicationConnectionsPackageETAKPI : Brabefen.Replicator.KPI.DynamicKPIBase,
		Brabefen.Replicator.KPI.Contracts.IReplicationConnectionKPI,
		Brabefen.KPI.Contracts.Comparator.INumericalRangeKPI
	{
		public ReplicationConnectionsPackageETAKPI()
		{
			this._name = ResourceText.GetString("REP_CONNECTIONS_PACKAGE_ETA_KPI_NAME");
			this._description = ResourceText.GetString("REP_CONNECTIONS_PACKAGE_ETA_KPI_DESC");
		}

		public override void Resolve()
		{
		}

		#region properties

		/// <summary>
		/// Empty builds a child for every connection on the qualifying publish servers; otherwise
		/// only for servers with exactly this name.
		/// </summary>
		private string _connectionName = string.Empty;
		[ExportSettings()]
		public string ConnectionName
		{
			get
			{
				return _connectionName;
			}
			set
			{
				_connectionName = value;
			}
		}

		/// <summary>
		/// Copied to every child; at the default Both, each child reports Warning instead of
		/// checking a depth.
		/// </summary>
		private ReplicationDirection _replicationDirection = ReplicationDirection.Both;
		[ExportSettings()]
		public ReplicationDirection ReplicationDirection
		{
			get
			{
				return _replicationDirection;
			}
			set
			{
				_replicationDirection = value;
			}
		}

		private ConnectionPackageProcessingSettings _packageProcessingSettings;
		[ExportSettings()]
		public ConnectionPackageProcessingSettings PackageProcessingSettings
		{
			get
			{
				return _packageProcessingSettings;
			}
			set
			{
				_packageProcessingSettings = value;
			}
		}

		private int _minimumThreshold = int.MinValue;
		[ExportSettings()]
		public int MinimumThreshold
		{
			get { return this._minimumThreshold; }
			set { this._minimumThreshold = value; }
		}

		/// <summary>
		/// Copied into the children only when the set is built. KPISet is built once and cached, so
		/// a later change reaches the children only after KPISet is set to null and rebuilt.
		/// </summary>
		private int _maximumThreshold = int.MaxValue;
		[ExportSettings()]
		public int MaximumThreshold
		{
			get { return this._maximumThreshold; }
			set { this._maximumThreshold = value; }
		}
		#endregion

		internal override void generateKPISet()
		{
			this._kpiSet = new Brabefen.KPI.KPISet();
			this._kpiSet.Enabled = true;
			this._kpiSet.Name = ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_LOCAL_PACKAGE_STATUS_PACKAGE_ETA_NAME");
			this._kpiSet.EvaluationSchedule = 60;
			this._kpiSet.OwnerId = base.OwnerId;
			this._kpiSet.ContainerId = base.ContainerId;

			Lorvevex.Replicator.Replicator _replicator = new Lorvevex.Replicator.Replicator();
			using (_replicator)
			{
				//we're ONLY interested in SharePoint servers for this
				foreach (PublishServer _publishServer in _replicator.PublishServers)
				{
					// Publish servers that are not SPPublishServer instances are skipped, even
					// when enabled and valid.
					if (_publishServer.Enabled && _publishServer.IsValid && _publishServer is SPPublishServer)
					{
						foreach (Server _server in _publishServer.Servers)
						{
							if (string.IsNullOrEmpty(this.ConnectionName) || _server.Name.Equals(this.ConnectionName))
							{
								// Unlike the heartbeat set, no ResultantType is passed; the
								// child's name is a resource string formatted with the server
								// name.
								IReplicationConnectionKPI _replicationConnectionKPI = (IReplicationConnectionKPI)Lorvevex.Replicator.KPIFactory.CreateKPI
									(
									"Lorvevex.Replicator",
									"Brabefen.Replicator.KPI.ReplicationConnectionPackageETAKPI",
									true,
									ResourceText.GetString("REPLICATOR_KPI_STATUS_LOCAL_PACKAGE_STATUS_PACKAGE_ETA_NAME", _server.Name),
									false,
									_server.ServerID.ToString(),
									_publishServer.ID
									);

								// The child looks its server up by this name and reads inbound or
								// outbound depth according to the direction set next.
								_replicationConnectionKPI.ConnectionName = _server.Name;
								_replicationConnectionKPI.ReplicationDirection = this.ReplicationDirection;
								((Brabefen.KPI.Contracts.Configuration.ISPContextKPI)_replicationConnectionKPI).URL = _publishServer.Url;
								((Brabefen.KPI.Contracts.Comparator.INumericalRangeKPI)_replicationConnectionKPI).MaximumThreshold = this.MaximumThreshold;

								this._kpiSet.Add((IKPI)_replicationConnectionKPI);
							}
						}
					}
				}
			}
		}

		internal override string kpiStatusPassMessage
		{
			get
			{
				// DynamicKPIBase.Evaluate uses this only when the roll-up status is Pass.
				return ResourceText.GetString("REPLICATOR_KPI_SET_PACKAGES_ETA_STATUS_PASS", this.formatThreshold(this.MaximumThreshold));
			}
		}

		/// <summary>
		/// Same rule as the single-connection KPI: 45 stays 45 minutes, and 120 becomes 2 hours.
		/// </summary>
		private string formatThreshold(int thresholdInMinutes)
		{
			string returnVal = ResourceText.GetString("REPLICATOR_KPI_SET_THRESHOLD_AS_MINUTES", thresholdInMinutes);
			if (thresholdInMinutes > 59)
			{
				//convert time threshold
				double adjustedThreshold = (double)thresholdInMinutes / 60;

				returnVal = ResourceText.GetString("REPLICATOR_KPI_SET_THRESHOLD_AS_HOURS", adjustedThreshold);
			}
			return returnVal;
		}

	} //end class ReplicationConnectionsPackageETAKPI
}
