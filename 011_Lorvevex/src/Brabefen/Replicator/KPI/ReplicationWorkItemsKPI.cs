/*
 * Builds a set of per-engine work item KPIs. generateKPISet asks the replicator for its engines
 * and, through KPIFactory, creates one ReplicationWorkItemKPI for each engine. It copies this
 * object's Direction and thresholds into every child, so those settings must be in place before
 * the set is generated. The pass message and the information link describe the set as a whole.
 */
using System;
using System.Text;

using Brabefen.KPI;
using Brabefen.KPI.Contracts.Configuration;
using Brabefen.KPI.Contracts.Comparator;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Utilities;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.KPI.Contracts;
using Microsoft.SharePoint.Administration;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using ExportSettingsAttribute = Brabefen.KPI.Utilities.ExportSettingsAttribute;


namespace Brabefen.Replicator.KPI
{
  [Serializable]
  public class ReplicationWorkItemsKPI : DynamicKPIBase, IKPI, IReplicationWorkItemKPI, IConfigurationKPI, INumericalRangeKPI
  {
    private string _engineName = string.Empty;
    private ReplicationDirection _direction = ReplicationDirection.Both;
    private int _minimumThreshold = int.MinValue;
    private int _maximumThreshold = int.MaxValue;

    public ReplicationWorkItemsKPI()
    {
      _name = ResourceText.GetString(@"REP_WORK_ITEMS_KPI_SET_NAME");
      _description = ResourceText.GetString(@"REP_WORK_ITEMS_KPI_DESC");
    }

    public override void Resolve()
    {}

    internal override void generateKPISet()
    {
      _kpiSet = new KPISet();
      _kpiSet.Enabled = true;
      _kpiSet.Name = ResourceText.GetString(@"REP_WORK_ITEMS_KPI_SET_NAME");
      _kpiSet.EvaluationSchedule = 60;
      _kpiSet.OwnerId = this.OwnerId;
      _kpiSet.ContainerId = this.ContainerId;

      // Every child is created with the local farm's ID.
      Guid localFarmId = SPFarm.Local.Id;

      Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
      using (replicator)
      {
        foreach (ReplicationEngine engine in replicator.ReplicationEngines)
        {
            string name = string.Empty;
            // Only Outbound and Inbound have names; for Both, the default, each child is created
            // with an empty name.
            switch (Direction)
            {
               case ReplicationDirection.Outbound:
                         name = ResourceText.GetString("REPLICATOR_KPI_STATUS_LOCAL_PACKAGE_STATUS_OB_PACKAGING_STUCK_NAME",
                                new Object[]{engine.Name});
                        break;
                    case ReplicationDirection.Inbound:
                         name = ResourceText.GetString("REPLICATOR_KPI_STATUS_LOCAL_PACKAGE_STATUS_IB_APPLYING_STUCK_NAME",
                                new Object[]{engine.Name});
                        break;
                    default:
                        break;
            }

            // The child type is named by assembly and type strings. The casts below assume the
            // created object implements both IReplicationWorkItemKPI and INumericalRangeKPI;
            // otherwise they throw InvalidCastException. Every child gets the same direction and
            // thresholds, and its EngineName comes from the engine, not from this object's
            // EngineName.
            IKPI workITemKPI = KPIFactory.CreateKPI("Lorvevex.Replicator",
            "Brabefen.Replicator.KPI.ReplicationWorkItemKPI",
            true, name, false, engine.Name, localFarmId);

            ((IReplicationWorkItemKPI)workITemKPI).EngineName = engine.Name;
            ((IReplicationWorkItemKPI)workITemKPI).Direction = Direction;
            ((INumericalRangeKPI)workITemKPI).MinimumThreshold = MinimumThreshold;
            ((INumericalRangeKPI)workITemKPI).MaximumThreshold = MaximumThreshold;
            
            _kpiSet.Add(workITemKPI);
        }
      }
    }

    #region IReplicationWorkItemKPI Members
    [ExportSettings]
    public string EngineName
    {
      get { return _engineName; }
      set { _engineName = value; }
    }

    [ExportSettings]
    public ReplicationDirection Direction
    {
      get { return _direction; }
      set { _direction = value; }
    }

    [ExportSettings]
    public int MinimumThreshold
    {
      get { return _minimumThreshold; }
      set { this._minimumThreshold = value; }
    }

    [ExportSettings]
    public int MaximumThreshold
    {
      get { return _maximumThreshold; }
      set { this._maximumThreshold = value; }
    }
    #endregion


    internal override string kpiStatusPassMessage
    {
      // Direction is lowercased into the text, so Both reads as "both".
      get { return ResourceText.GetString(@"REPLICATOR_KPI_SET_WORK_ITEMS_STATUS_PASS", new Object[] { Direction.ToString().ToLower() }); }
    }

    internal override string standardInformationUrl
    {
        // Points to the same working section that each child links to when it does not pass.
        get { return Lorvevex.Replicator.Replicator.MonitorReplicatorSPAdminUrl + "?Section=Working"; }
    }
  }
}
