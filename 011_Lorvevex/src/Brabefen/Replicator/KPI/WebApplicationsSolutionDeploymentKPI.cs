/*
 * A dynamic KPI that checks a configured solution's deployment against each enabled and valid
 * SharePoint publish server by adding one SolutionDeploymentKPI per server to its KPI set. The
 * solution name, friendly name and ID set through the exported properties are copied onto every
 * child. Each child is scoped to the web site at that server's URL, and the set is rebuilt from
 * scratch on each generateKPISet call.
 */
using System;
using System.Text;
using Brabefen.KPI.Contracts.Configuration;
using Brabefen.KPI;
using Lorvevex.Replicator;
using Brabefen.KPI.Utilities;

namespace Brabefen.Replicator.KPI
{
	[Serializable]
	public class WebApplicationsSolutionDeploymentKPI : DynamicKPIBase, ISolutionConfigurationKPI
	{
		/// <summary>
		/// All three start empty until set through the exported properties.
		/// </summary>
		private string _solutionName = string.Empty;
		private string _friendlySolutionName = string.Empty;
		private Guid _solutionId = Guid.Empty;

		public WebApplicationsSolutionDeploymentKPI():base()
		{
			_name = Utilities.ResourceText.GetString("WEB_APPS_SOLUTION_DEPLOYMENT_KPI_NAME");
			_description = Utilities.ResourceText.GetString("WEB_APPS_SOLUTION_DEPLOYMENT_KPI_DESC");
		}

		#region ISolutionConfigurationKPI Members

		[ExportSettingsAttribute]
		public string SolutionName
		{
			get { return _solutionName; }
			set { _solutionName = value; }
		}

		[ExportSettingsAttribute]
		public string FriendlySolutionName
		{
			get { return _friendlySolutionName; }
			set { _friendlySolutionName = value; }
		}

		[ExportSettingsAttribute]
		public Guid SolutionId
		{
			get { return _solutionId; }
			set { _solutionId = value; }
		}

		#endregion

		public override void Resolve()
		{
		}

		internal override void generateKPISet()
		{
			this._kpiSet = new Brabefen.KPI.KPISet();
			_kpiSet.Enabled = true;
			_kpiSet.Name = Utilities.ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION_SOLUTION_DEPLOYMENT_NAME");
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
						// When SolutionName is empty, the child's display name shows the solution
						// ID as a GUID string instead.
						string solutionNameDisplay = !string.IsNullOrEmpty(this.SolutionName) ? this.SolutionName : this.SolutionId.ToString();
						string friendlyName = Utilities.ResourceText.GetString("REPLICATOR_KPI_STATUS_REP_CONFIGURATION_SOLUTION_DEPLOYMENT_NAME", solutionNameDisplay, publishServer.Url);
						// Children are keyed by publish server ID, giving each qualifying server
						// exactly one deployment check.
						IKPI rdcrKPI = KPIFactory.CreateKPI("Brabefen.KPI.Common", "Brabefen.KPI.Common.SolutionDeploymentKPI", true, friendlyName, false, publishServer.ID.ToString(), publishServer.ID);
						((ISolutionConfigurationKPI)rdcrKPI).SolutionId = this.SolutionId;
						((ISolutionConfigurationKPI)rdcrKPI).SolutionName = this.SolutionName;
						((ISolutionConfigurationKPI)rdcrKPI).FriendlySolutionName = this.FriendlySolutionName;
						((ISPContextKPI)rdcrKPI).Scope = SPScope.WebSite;
						((ISPContextKPI)rdcrKPI).URL = publishServer.Url;
						this._kpiSet.Add(rdcrKPI);
					}
				}
			}
		}

		/// <summary>
		/// This text is reported when every per-server deployment check in the set passes.
		/// </summary>
		internal override string kpiStatusPassMessage
		{
			get { return Utilities.ResourceText.GetString("REPLICATOR_KPI_SET_REP_SOLUTIONS_STATUS_PASS"); }
		}
	}
}
