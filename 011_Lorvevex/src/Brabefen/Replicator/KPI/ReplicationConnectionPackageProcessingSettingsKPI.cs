/*
 * Checks whether one processing setting of a connection is switched on. Evaluate looks up the
 * server by ConnectionName and maps PackageProcessingSettings to CaptureEvents, EnableOutbound or
 * EnableInbound. It reports Pass when that flag is true, otherwise Warning naming the setting and
 * the connection. A ReplicatorException also gives Warning, with its message added, and the
 * outcome is returned as one KPIResultantType1.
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
	public class ReplicationConnectionPackageProcessingSettingsKPI : ReplicatorKPIBase,
		Brabefen.Replicator.KPI.Contracts.IReplicationConnectionKPI
	{
		public ReplicationConnectionPackageProcessingSettingsKPI()
		{
			this._name = ResourceText.GetString("REP_CONNECTION_PACKAGE_PROCESSING_SETTINGS_KPI_NAME");
			this._description = ResourceText.GetString("REP_CONNECTION_PACKAGE_PROCESSING_SETTINGS_KPI_DESC");
		}

		public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
		{
			IKPIResultant result = null;

			if (shouldEvaluate(this))
			{
				//set some initial things
				string strAdditionalInfo = string.Empty;

				//now the actual verification setting
				try
				{
					// Starts false, so a PackageProcessingSettings value that matches no case
					// below ends in Warning.
					bool settingEnabled = false;
					Server server = this.PublishServer.Servers.GetServerByName(this.ConnectionName);
					switch (this.PackageProcessingSettings)
					{
						case ConnectionPackageProcessingSettings.EventCapture:
							settingEnabled = server.CaptureEvents;
							break;
						case ConnectionPackageProcessingSettings.OutboundPackaging:
							settingEnabled = server.EnableOutbound;
							break;
						case ConnectionPackageProcessingSettings.InboundProcessing:
							settingEnabled = server.EnableInbound;
							break;
					}

					if (settingEnabled)
					{
						//If the setting is enabled, we're passing.
						_KPIStatus = KPIStatus.Pass;
					}
					else
					{
						_KPIStatus = KPIStatus.Warning;
						// The setting is named through StringEnum.GetStringValue rather than the
						// enum's ToString.
						strAdditionalInfo = ResourceText.GetString("REP_CONNECTION_PACKAGE_PROCESSING_SETTINGS_KPI_STATUS_WARNING", StringEnum.GetStringValue(this.PackageProcessingSettings), this.ConnectionName);
					}
				}
				catch (ReplicatorException x)
				{
					// Reached when the lookup or a property read throws ReplicatorException; other
					// exception types are not caught.
					_KPIStatus = KPIStatus.Warning;
					strAdditionalInfo = ResourceText.GetString("REP_CONNECTION_PACKAGE_PROCESSING_SETTINGS_KPI_STATUS_WARNING_EXCEPTION", StringEnum.GetStringValue(this.PackageProcessingSettings), this.ConnectionName, x.Message);
				}

				//we're done.  add the result
				this.internalEvaluate();
				// Built after internalEvaluate. The status comes from Status, and the additional
				// info is empty on Pass.
				result = new KPIResultantType1(this.Name, this.Id, this.Status, strAdditionalInfo, this.EvaluationLocation, this.ResultExpiry);
			}
			return result;
		}

		public override void Resolve()
		{
		}

		#region properties

		/// <summary>
		/// Names the server to look up; exported with the KPI's settings.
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

		/// <summary>
		/// Has no initializer, so until configured it holds the enum's zero value, whichever member
		/// that is.
		/// </summary>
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
		#endregion

		/// <summary>
		/// Reports name, URL, setting and status, but leaves out ConnectionName.
		/// </summary>
		public override string ToString()
		{
			return
				ResourceText.GetString
				(
					"REP_CONNECTION_PACKAGE_PROCESSING_SETTINGS_KPI_OUTPUT",
					this.Name,
					this.URL,
					this.PackageProcessingSettings.ToString(),
					this.Status.ToString()
				);
		}
	} //end class ReplicationConnectionPackageProcessingSettingsKPI
}
