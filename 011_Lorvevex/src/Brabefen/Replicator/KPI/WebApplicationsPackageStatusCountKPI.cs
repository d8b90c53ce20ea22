/*
 * A dynamic KPI that spreads a package status count check over every enabled and valid SharePoint
 * publish server. Its exported settings are status, status type, direction and the two thresholds.
 * They are copied onto one ReplicationPackageStatusCountKPI per server, so a changed setting
 * reaches the children only when generateKPISet rebuilds the set. standardInformationUrl points to
 * the matching section of the monitoring page.
 */
using System;
using System.Text;
using Lorvevex.Replicator;
using Brabefen.KPI.Contracts.Configuration;
using Brabefen.KPI;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.KPI.Contracts;
using Brabefen.KPI.Contracts.Comparator;
using Brabefen.KPI.Utilities;

namespace Brabefen.Replicator.KPI
{
	[Serializable]
	public class WebApplicationsPackageStatusCountKPI : DynamicKPIBase, INumericalRangeKPI, IReplicationPackageKPI
	{
		private PackageStatusType _packageStatusType = new PackageStatusType();
		/// <summary>
		/// The default thresholds are the Int32 extremes, so the range is the widest an Int32
		/// allows until it is configured.
		/// </summary>
		private System.Int32 _minimumThreshold = System.Int32.MinValue;
		private System.Int32 _maximumThreshold = System.Int32.MaxValue;
		/// <summary>
		/// With no settings applied, the KPI watches Unknown status in the Outbound direction.
		/// </summary>
		private PackageStatus _packageStatus = PackageStatus.Unknown;
		private ReplicationDirection _replicationDirection = ReplicationDirection.Outbound;

		public WebApplicationsPackageStatusCountKPI():base()
		{
			_name = Utilities.ResourceText.GetString("WEB_APPS_PACKAGE_STATUS_COUNT_KPI_NAME");
			_description = Utilities.ResourceText.GetString("WEB_APPS_PACKAGE_STATUS_COUNT_KPI_DESC");
		}

		#region INumericalRangeKPI Members

		/// <summary>
		/// KPI status changes to warning when the record count falls to (MinimumThreshold + 1)
		/// </summary>
		[ExportSettingsAttribute]
		public System.Int32 MinimumThreshold
		{
			get { return _minimumThreshold; }
			set { _minimumThreshold = value; }
		}

		/// <summary>
		/// KPI status changes to warning when the record count exceeds (MaximumThreshold - 1)
		/// </summary>
		[ExportSettingsAttribute]
		public System.Int32 MaximumThreshold
		{
			get { return _maximumThreshold; }
			set { _maximumThreshold = value; }
		}

		#endregion

		#region IReplicationPackageKPI Members

		[ExportSettings]
		public PackageStatus ReplicationPackageStatus
		{
			get { return _packageStatus; }
			set { _packageStatus = value; }
		}

		[ExportSettings]
		public ReplicationDirection ReplicationDirection
		{
			get { return _replicationDirection; }
			set { _replicationDirection = value; }
		}

		[ExportSettings]
		public PackageStatusType ReplicationPackageStatusType
		{
			get { return _packageStatusType; }
			set { _packageStatusType = value; }
		}

		#endregion

		public override void Resolve()
		{
		}

		internal override void generateKPISet()
		{
			this._kpiSet = new Brabefen.KPI.KPISet();
			_kpiSet.Enabled = true;
			// The set name includes direction and status, for example Outbound and Unknown by
			// default, so instances configured differently get different set names.
			_kpiSet.Name = Utilities.ResourceText.GetString("REPLICATOR_KPI_STATUS_LOCAL_PACKAGE_STATUS_PACKAGE_STATUS_COUNT_NAME", this.ReplicationDirection.ToString(), this.ReplicationPackageStatus.ToString());
			_kpiSet.EvaluationSchedule = 60;
			_kpiSet.OwnerId = base.OwnerId;
			_kpiSet.ContainerId = base.ContainerId;

			Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
			using (replicator)
			{
				foreach (PublishServer publishServer in replicator.PublishServers)
				{
					if (publishServer.Enabled && publishServer.IsValid && publishServer is SPPublishServer)
					{
						// The child type is created by name from the Lorvevex.Replicator assembly
						// and keyed by the publish server ID. The server URL serves as the child's
						// display name and, on the next line, as its context URL.
						IKPI rpsKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicationPackageStatusCountKPI", true, publishServer.Url, false, publishServer.ID.ToString(), publishServer.ID);
						((ISPContextKPI)rpsKPI).URL = publishServer.Url;
						((IReplicationPackageKPI)rpsKPI).ReplicationPackageStatusType = this.ReplicationPackageStatusType;
						((IReplicationPackageKPI)rpsKPI).ReplicationPackageStatus = this.ReplicationPackageStatus;
						((IReplicationPackageKPI)rpsKPI).ReplicationDirection = this.ReplicationDirection;
						((INumericalRangeKPI)rpsKPI).MinimumThreshold = this.MinimumThreshold;
						((INumericalRangeKPI)rpsKPI).MaximumThreshold = this.MaximumThreshold;
						this._kpiSet.Add(rpsKPI);
					}
				}
			}
		}

		internal override string standardInformationUrl
		{
			get
			{
				// Error status always links to the Conflicts section, whatever the status type.
				// Any other status opens Packages filtered by status and direction.
				if (ReplicationPackageStatus == PackageStatus.Error)
					return Lorvevex.Replicator.Replicator.MonitorReplicatorSPAdminUrl + "?Section=Conflicts";
				else
				{
					string url = Lorvevex.Replicator.Replicator.MonitorReplicatorSPAdminUrl + "?Section=Packages";
					// For example, Local type with Unknown status and Outbound direction gives
					// "?Section=Packages&SELECTEDLOCALSTATUS=Unknown&SELECTEDDIRECTION=Outbound".
					// A status type matching neither case leaves the URL unfiltered.
					switch (this.ReplicationPackageStatusType)
					{
						case KPI.Contracts.PackageStatusType.Local:
							url += String.Format("&SELECTEDLOCALSTATUS={0}&SELECTEDDIRECTION={1}", this.ReplicationPackageStatus.ToString(), this.ReplicationDirection.ToString());
							break;
						case KPI.Contracts.PackageStatusType.Global:
							url += String.Format("&SELECTEDREMOTESTATUS={0}&SELECTEDDIRECTION={1}", this.ReplicationPackageStatus.ToString(), this.ReplicationDirection.ToString());
							break;
					}
					return url;
				}
			}
		}
	}
}
