/*
 * Reports whether one replication connection is paused. Evaluate reads IsPaused, FullURL and
 * PauseRetriesUntilInLocalTime from the server named by ConnectionName. A paused connection gives
 * Warning with its name, URL and pause-until time, an unpaused one gives Pass, and a
 * ReplicatorException gives Warning. For any non-Pass status the result also carries a link to the
 * ManageConnections page of the local SharePoint central administration web application.
 */
using System;
using Brabefen.KPI.Resultant;
using Brabefen.KPI;
using Brabefen.KPI.Utilities;
using System.Xml.Serialization;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator;
using Brabefen.Replicator.KPI.Contracts;
using Brabefen.Replicator.Interfaces;
using System.Data.SqlTypes;
using ExportSettingsAttribute = Brabefen.KPI.Utilities.ExportSettingsAttribute;

namespace Brabefen.Replicator.KPI
{
	[Serializable]
	public class ReplicationConnectionPausedKPI : ReplicatorKPIBase,
		Brabefen.Replicator.KPI.Contracts.IReplicationConnectionKPI
	{
		public ReplicationConnectionPausedKPI()
		{
			this._name = ResourceText.GetString("REPLICATION_CONNECTION_PAUSED_KPI_NAME");
			this._description = ResourceText.GetString("REPLICATION_CONNECTION_PAUSED_KPI_DESC");
		}

		public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
		{
			IKPIResultant result = null;
			// Nullable, so an exception before IsPaused is read leaves it null and the paused
			// check below is skipped.
			bool? isPausedFlag = null;
			// Suppose reading PauseRetriesUntilInLocalTime throws after IsPaused was read. The
			// flag still has a value, so the branch below replaces the exception message and, when
			// paused, prints this default time.
			DateTime pausedUntil = (DateTime)SqlDateTime.MinValue;
			string strConnectionUrl = String.Empty;

			if (shouldEvaluate(this))
			{
				//set some initial things
				string strAdditionalInfo = string.Empty;

				//now the actual verification setting
				try
				{
					Server server = this.PublishServer.Servers.GetServerByName(this.ConnectionName);
					isPausedFlag = server.IsPaused;
					strConnectionUrl = server.FullURL;
					pausedUntil = server.PauseRetriesUntilInLocalTime;
				}
				catch (ReplicatorException x)
				{
					_KPIStatus = KPIStatus.Warning;
					strAdditionalInfo = ResourceText.GetString("REPLICATION_CONNECTION_PAUSED_KPI_STATUS_WARNING_EXCEPTION", x.Message);
				}

				if (isPausedFlag.HasValue)
				{
					if (isPausedFlag.Value)
					{
						_KPIStatus = KPIStatus.Warning;
						// The time is written month-day-year, with a 12-hour clock and an AM/PM
						// marker.
						strAdditionalInfo = ResourceText.GetString("REPLICATION_CONNECTION_PAUSED_KPI_STATUS_WARNING", this.ConnectionName, strConnectionUrl, pausedUntil.ToString("MM-dd-yyyy h:mm tt"));
					}
					else
					{
						//If it's not paused, we're passing.
						_KPIStatus = KPIStatus.Pass;
					}
				}

				//we're done.  add the result
				this.internalEvaluate();
				string informationUrl = string.Empty;
				// Only non-Pass results get a link. It joins the default-zone address of the local
				// administration web application with the ManageConnections page, passing the
				// publish server ID as WebApplicationId.
				if (this._KPIStatus != KPIStatus.Pass)
				{
					Microsoft.SharePoint.Administration.SPAdministrationWebApplication adminWebApp = Microsoft.SharePoint.Administration.SPAdministrationWebApplication.Local; //get local web app
					System.Uri webAppUri = adminWebApp.GetResponseUri(Microsoft.SharePoint.Administration.SPUrlZone.Default);
					informationUrl = webAppUri + String.Format("_admin/Lorvevex/Replicator/ManageConnections.aspx?WebApplicationId={0}", this.PublishServer.ID);
				}
				result = new KPIResultantType1(this.Name, this.Id, this.Status, strAdditionalInfo, this.EvaluationLocation, this.ResultExpiry, informationUrl);
			}
			return result;
		}

		public override void Resolve()
		{
		}

		#region properties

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

		public ConnectionPackageProcessingSettings PackageProcessingSettings
		{
			get
			{
				throw new NotImplementedException();
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		#endregion
	} //end class ReplicationConnectionPausedKPI
}
