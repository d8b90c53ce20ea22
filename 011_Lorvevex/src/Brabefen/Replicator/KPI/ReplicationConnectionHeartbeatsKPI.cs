/*
 * Watches the heartbeat of many connections by building one ReplicationConnectionHeartbeatKPI
 * child per matching server, and leaves the roll-up to DynamicKPIBase.Evaluate. generateKPISet
 * opens a Replicator and walks every enabled and valid publish server and its servers. It creates
 * a child for each server whose name equals ConnectionName, or for every server when
 * ConnectionName is empty.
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
using ExportSettingsAttribute = Brabefen.KPI.Utilities.ExportSettingsAttribute;

namespace Brabefen.Replicator.KPI
{
	[Serializable]
	public class ReplicationConnectionHeartbeatsKPI : DynamicKPIBase,
		Brabefen.Replicator.KPI.Contracts.IReplicationConnectionKPI
	{
		public ReplicationConnectionHeartbeatsKPI()
		{
			this._name = ResourceText.GetString("REPLICATOR_CONNECTIONS_HEARTBEAT_KPI_NAME");
			this._description = ResourceText.GetString("REPLICATOR_CONNECTIONS_HEARTBEAT_KPI_DESC");
		}

		public override void Resolve()
		{
		}

		#region properties

		/// <summary>
		/// Empty selects every connection; otherwise only servers with exactly this name get a
		/// child.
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

		internal override void generateKPISet()
		{
			// Each call builds a new set and replaces any previous children.
			this._kpiSet = new Brabefen.KPI.KPISet();
			this._kpiSet.Enabled = true;
			this._kpiSet.Name = ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REPLICATOR_SERVERS_CONNECTION_HEARTBEAT_NAME");
			this._kpiSet.EvaluationSchedule = 60;
			this._kpiSet.OwnerId = base.OwnerId;
			this._kpiSet.ContainerId = base.ContainerId;

			Lorvevex.Replicator.Replicator _replicator = new Lorvevex.Replicator.Replicator();
			// The replicator is disposed when the block ends, after all children have been created
			// and configured.
			using (_replicator)
			{
				foreach (PublishServer _publishServer in _replicator.PublishServers)
				{
					if (_publishServer.Enabled && _publishServer.IsValid)
					{
						foreach (Server _server in _publishServer.Servers)
						{
							// string.Equals is ordinal and case-sensitive, so with ConnectionName
							// Hub a server named hub gets no child.
							if (string.IsNullOrEmpty(this.ConnectionName) || _server.Name.Equals(this.ConnectionName))
							{
								// Created through KPIFactory by type name, passing the server
								// name, the ServerID as a string, the publish server ID and this
								// KPI's ResultantType.
								IReplicationConnectionKPI _replicationConnectionKPI = (IReplicationConnectionKPI)Lorvevex.Replicator.KPIFactory.CreateKPI
									(
									"Lorvevex.Replicator",
									"Brabefen.Replicator.KPI.ReplicationConnectionHeartbeatKPI",
									true,
									_server.Name,
									false,
									_server.ServerID.ToString(),
									_publishServer.ID,
									this.ResultantType
									);

								// The child's Evaluate looks its server up by this name; the URL
								// comes from the publish server and the expiry minutes from the
								// parent.
								_replicationConnectionKPI.ConnectionName = _server.Name;
								((Brabefen.KPI.Contracts.Configuration.ISPContextKPI)_replicationConnectionKPI).URL = _publishServer.Url;
								((Brabefen.KPI.Contracts.Configuration.IKPIResultantExpiryKPIConfiguration)_replicationConnectionKPI).MinutesUntilExpiry = this.MinutesUntilExpiry;

								this._kpiSet.Add((IKPI)_replicationConnectionKPI);
							}
						}
					}
				}
			}
		}
	} //end class ReplicationConnectionHeartbeatsKPI
}
