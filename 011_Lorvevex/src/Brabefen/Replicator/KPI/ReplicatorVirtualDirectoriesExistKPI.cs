/*
 * A dynamic KPI that expands into a KPI set checking, on this machine, that each enabled and valid
 * SharePoint publish server's web application has both the Replicator export and import virtual
 * directories. Each call to generateKPISet rebuilds the set from scratch. It adds two
 * VirtualDirectoryExistsKPI instances per qualifying server, created through KPIFactory by
 * assembly and type name.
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
	public class ReplicatorVirtualDirectoriesExistKPI : DynamicKPIBase
	{
		public ReplicatorVirtualDirectoriesExistKPI():base()
		{
			_name = Utilities.ResourceText.GetString("WEB_APPS_VIRTUAL_DIRECTORY_EXISTS_KPI_NAME");
			_description = Utilities.ResourceText.GetString("WEB_APPS_VIRTUAL_DIRECTORY_EXISTS_KPI_DESC");
		}

		/// <summary>
		/// Resolve is empty; all of this KPI's work happens in generateKPISet.
		/// </summary>
		public override void Resolve()
		{
		}

		internal override void generateKPISet()
		{
			this._kpiSet = new Brabefen.KPI.KPISet();
			_kpiSet.Enabled = true;
			_kpiSet.Name = Utilities.ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION_VIRTUAL_DIR_EXIST");
			_kpiSet.EvaluationSchedule = 60;
			_kpiSet.OwnerId = base.OwnerId;
			_kpiSet.ContainerId = base.ContainerId;

			Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
			using (replicator)
			{
				foreach (PublishServer publishServer in replicator.PublishServers)
				{
					// Disabled, invalid or non-SharePoint publish servers add no KPIs, so when no
					// server qualifies the set is empty.
					if (publishServer.Enabled && publishServer.IsValid && publishServer is SPPublishServer)
					{
						string exportFriendlyName = Utilities.ResourceText.GetString("REPLICATOR_KPI_STATUS_REP_CONFIGURATION_EXPORT_DIR_EXIST", publishServer.Url);
						// Each child is keyed by the publish server's ID, passed both as a string
						// and as the ID itself. The export and import children share that key and
						// differ only in display name and directory path.
						IKPI exportVDRKPI = KPIFactory.CreateKPI("Brabefen.KPI.Common", "Brabefen.KPI.Common.VirtualDirectoryExistsKPI", true, exportFriendlyName, false, publishServer.ID.ToString(), publishServer.ID);
						((IVirtualDirectoryConfigurationKPI)exportVDRKPI).ServerName = Environment.MachineName;
						((IVirtualDirectoryConfigurationKPI)exportVDRKPI).WebApplicationName = ((SPPublishServer)publishServer).SPWebApplication.Name;
						((IVirtualDirectoryConfigurationKPI)exportVDRKPI).VirtualDirectoryPath = "_layouts/Lorvevex/Replicator/Export";
						this._kpiSet.Add(exportVDRKPI);

						string importFriendlyName = Utilities.ResourceText.GetString("REPLICATOR_KPI_STATUS_REP_CONFIGURATION_IMPORT_DIR_EXIST", publishServer.Url);
						IKPI importVDRKPI = KPIFactory.CreateKPI("Brabefen.KPI.Common", "Brabefen.KPI.Common.VirtualDirectoryExistsKPI", true, importFriendlyName, false, publishServer.ID.ToString(), publishServer.ID);
						((IVirtualDirectoryConfigurationKPI)importVDRKPI).ServerName = Environment.MachineName;
						((IVirtualDirectoryConfigurationKPI)importVDRKPI).WebApplicationName = ((SPPublishServer)publishServer).SPWebApplication.Name;
						((IVirtualDirectoryConfigurationKPI)importVDRKPI).VirtualDirectoryPath = "_layouts/Lorvevex/Replicator/Import";
						this._kpiSet.Add(importVDRKPI);
					}
				}
			}
		}

		/// <summary>
		/// This text is reported when the whole set passes.
		/// </summary>
		internal override string kpiStatusPassMessage
		{
			get { return Utilities.ResourceText.GetString("REPLICATOR_KPI_SET_REP_VIRTUAL_DIRS_EXIST_STATUS_PASS"); }
		}
	}
}
