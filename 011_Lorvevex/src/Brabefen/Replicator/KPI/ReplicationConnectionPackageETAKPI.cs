/*
 * Checks how deep one connection's package queue is against MaximumThreshold. Evaluate looks up
 * the server by ConnectionName and reads InBoundDepth or OutBoundDepth according to
 * ReplicationDirection. It reports Pass when the depth is within the threshold and Warning when it
 * is above. The Both direction and a ReplicatorException also give Warning, with no depth
 * comparison. Messages show the threshold in minutes or hours through formatThreshold.
 */
using System;
using Brabefen.KPI.Resultant;
using Brabefen.KPI;
using System.Xml.Serialization;
using Brabefen.Replicator;
using Brabefen.KPI.Utilities;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator;
using Brabefen.Replicator.KPI.Contracts;
using Brabefen.Replicator.Interfaces;
using ExportSettingsAttribute = Brabefen.KPI.Utilities.ExportSettingsAttribute;

namespace Brabefen.Replicator.KPI
{
	[Serializable]
	public class ReplicationConnectionPackageETAKPI : ReplicatorKPIBase,
		Brabefen.Replicator.KPI.Contracts.IReplicationConnectionKPI,
		Brabefen.KPI.Contracts.Comparator.INumericalRangeKPI
	{
		public ReplicationConnectionPackageETAKPI()
		{
			this._name = ResourceText.GetString("REP_CONNECTION_PACKAGE_ETA_KPI_NAME");
			this._description = ResourceText.GetString("REP_CONNECTION_PACKAGE_ETA_KPI_DESC");
		}

		public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
		{
			IKPIResultant result = null;

			if (shouldEvaluate(this))
			{
				//set some initial things
				string strAdditionalInfo = string.Empty;

				//get the stats
				int depth = int.MinValue;
				try
				{
					Server server = this.PublishServer.Servers.GetServerByName(this.ConnectionName);
					// A direction matched by no case reads no depth and sets no status, so
					// _KPIStatus keeps its value from the previous evaluation.
					switch (this.ReplicationDirection)
					{
						case ReplicationDirection.Inbound:
							depth = server.Stats.InBoundDepth;
							break;
						case ReplicationDirection.Outbound:
							depth = server.Stats.OutBoundDepth;
							break;
						case ReplicationDirection.Both:
							_KPIStatus = KPIStatus.Warning;
							strAdditionalInfo = ResourceText.GetString("REP_CONNECTION_PACKAGE_ETA_KPI_STATUS_WARNING_BOTH_DIRECTION");
							break;
					}
				}
				catch (ReplicatorException x)
				{
					_KPIStatus = KPIStatus.Warning;
					strAdditionalInfo = ResourceText.GetString("REP_CONNECTION_PACKAGE_ETA_KPI_STATUS_WARNING_EXCEPTION", x.Message);
				}

				// int.MinValue marks that no depth was read (direction Both, or a
				// ReplicatorException). The threshold check is then skipped and the Warning set
				// above stands.
				if (depth != int.MinValue)
				{
					// Strictly greater: with MaximumThreshold 30, a depth of 30 passes and 31
					// warns. The default int.MaxValue never warns.
					if (depth > this.MaximumThreshold)
					{
						_KPIStatus = KPIStatus.Warning;
						strAdditionalInfo = ResourceText.GetString("REP_CONNECTION_PACKAGE_ETA_KPI_STATUS_WARNING", this.ConnectionName, this.formatThreshold(this.MaximumThreshold));
					}
					else
					{
						//If it's within the threshold, we're passing.
						_KPIStatus = KPIStatus.Pass;
					}
				}

				//we're done.  add the result
				this.internalEvaluate();
				result = new KPIResultantType1(this.Name, this.Id, this.Status, strAdditionalInfo, this.EvaluationLocation, this.ResultExpiry);
			}
			return result;
		}

		public override void Resolve()
		{
		}

		/// <summary>
		/// Shows thresholds up to 59 as minutes. From 60 on it divides by 60 as a double, so 90
		/// reads as 1.5 hours and 60 as 1 hour.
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

		/// <summary>
		/// Defaults to Both, which Evaluate reports as Warning, so a single direction must be set
		/// before any depth check happens.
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

		private int _minimumThreshold = int.MinValue;
		[ExportSettings()]
		public int MinimumThreshold
		{
			get { return this._minimumThreshold; }
			set { this._minimumThreshold = value; }
		}

		/// <summary>
		/// Defaults to int.MaxValue, which no int depth can exceed.
		/// </summary>
		private int _maximumThreshold = int.MaxValue;
		[ExportSettings()]
		public int MaximumThreshold
		{
			get { return this._maximumThreshold; }
			set { this._maximumThreshold = value; }
		}
		#endregion

		public override string ToString()
		{
			return
				ResourceText.GetString("REP_CONNECTION_PACKAGE_ETA_KPI_OUTPUT",
				this.Name,
				this.URL,
				this.ConnectionName,
				this.ReplicationDirection.ToString(),
				this.Status.ToString()
				);
		}
	} //end class ReplicationConnectionPackageETAKPI
}
