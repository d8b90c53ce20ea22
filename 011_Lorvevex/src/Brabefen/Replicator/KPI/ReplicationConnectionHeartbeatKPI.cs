/*
 * Checks one replication connection. Evaluate finds the server named by ConnectionName on
 * PublishServer and calls VerifyConnection. It reports Pass when that succeeds and Fail with the
 * error text when it throws a ReplicatorException, returning a single KPIResultantType1.
 * ReplicationConnectionHeartbeatsKPI creates one of these per server and sets its connection name
 * and URL.
 */
using System;
using Brabefen.KPI.Resultant;
using Brabefen.KPI;
using Brabefen.KPI.Utilities;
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
	public class ReplicationConnectionHeartbeatKPI : ReplicatorKPIBase,
		Brabefen.Replicator.KPI.Contracts.IReplicationConnectionKPI
	{
		public ReplicationConnectionHeartbeatKPI()
		{
			this._name = ResourceText.GetString("REPLICATOR_CONNECTION_HEARTBEAT_KPI_NAME");
			this._description = ResourceText.GetString("REPLICATOR_CONNECTION_HEARTBEAT_KPI_DESC");
		}

		public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
		{
			// Stays null when the predicate rejects this KPI, and DynamicKPIBase then leaves it
			// out of the parent's results.
			IKPIResultant result = null;

			if (shouldEvaluate(this))
			{
				//set some initial things
				string strAdditionalInfo = string.Empty;

				//now the actual verification of the connection itself
				try
				{
					Server _server = this.PublishServer.Servers.GetServerByName(this.ConnectionName);
					_server.VerifyConnection();

					//If it's valid and responding, we're passing.
					this._KPIStatus = KPIStatus.Pass;
				}
				catch (ReplicatorException x)
				{
					// Only ReplicatorException is caught; any other exception from the lookup or
					// the check leaves Evaluate.
					this._KPIStatus = KPIStatus.Fail;
					strAdditionalInfo = ResourceText.GetString("REPLICATOR_CONNECTION_HEARTBEAT_KPI_STATUS_ERROR", this.ConnectionName, x.Message);
				}

				//we're done.  add the result
				this.internalEvaluate();
				// The result is built only after internalEvaluate has run, and takes its status
				// from Status.
				result = new KPIResultantType1(this.Name, this.Id, this.Status, strAdditionalInfo, this.EvaluationLocation, this.ResultExpiry);
			}
			return result;
		}

		public override void Resolve()
		{
		}

		#region properties

		/// <summary>
		/// Matched by the lookup in Evaluate against the server names of the publish server;
		/// exported with the KPI's settings.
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

		public ReplicationDirection ReplicationDirection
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

		public override string ToString()
		{
			return
				ResourceText.GetString
				(
					"REPLICATOR_CONNECTION_HEARTBEAT_KPI_OUTPUT",
					this.Name,
					this.URL,
					this.ConnectionName,
					this.Status.ToString()
				);
		}
	} //end class ReplicationConnectionHeartbeatKPI
}
