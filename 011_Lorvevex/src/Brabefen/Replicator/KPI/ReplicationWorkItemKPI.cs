/*
 * Measures the age of the current replication engine's work items for one direction and reports
 * Pass, Warning or Fail against thresholds given in seconds. Evaluate first checks that the
 * current engine appears among the replicator's engines. It then walks that engine's work items
 * and measures each matching item's age from its creation time. formatThreshold turns the crossed
 * threshold into seconds, minutes or hours for the message, and results that do not pass link to
 * the working section of the monitoring page.
 */
using System;
using System.Text;

using Brabefen.KPI;
using Brabefen.KPI.Contracts.Configuration;
using Brabefen.KPI.Contracts.Comparator;
using Brabefen.KPI.Resultant;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.KPI.Contracts;
using Brabefen.KPI.Utilities;

using Lorvevex.Replicator;
using Lorvevex.Replicator.WorkItems;
using Lorvevex.Replicator.Utilities;
using ExportSettingsAttribute = Brabefen.KPI.Utilities.ExportSettingsAttribute;

namespace Brabefen.Replicator.KPI
{
  [Serializable]
  public class ReplicationWorkItemKPI : KPIBase, IKPI, IReplicationWorkItemKPI, IConfigurationKPI, INumericalRangeKPI
    {
    private string _engineName = string.Empty;
    private ReplicationDirection _direction = ReplicationDirection.Both;
    private int _minimumThreshold = int.MinValue;
    private int _maximumThreshold = int.MaxValue;

    public ReplicationWorkItemKPI()
    {
      _name = ResourceText.GetString(@"REP_WORK_ITEM_KPI_NAME");
      _description = ResourceText.GetString(@"REP_WORK_ITEM_KPI_DESC");
    }

    public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
    {
      IKPIResultant result = null;

      if (shouldEvaluate(this))
      {
        Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
        ReplicationEngine requiredEngine = null;

        // Matches on the name of ReplicationEngine.CurrentEngine; EngineName is used only in the
        // not-found message and in ToString.
        foreach (ReplicationEngine re in replicator.ReplicationEngines)
        {
          if (re.Name.Equals(ReplicationEngine.CurrentEngine.Name))
          {
            requiredEngine = re;
            break;
          }
        }
        
        string statusMessage = string.Empty;
        if (requiredEngine != null)
        {
          // Starts as Pass, so an empty queue or one with no matching item passes. Otherwise the
          // status is left to the items below.
          _KPIStatus = KPIStatus.Pass;

          // A matching item only raises the status, never lowers it, so the oldest item decides
          // and an error is not hidden by a later, fresher item.
          foreach (WorkItem wi in ReplicationEngine.CurrentEngine.WorkItems)
            {
            // Work item types are compared with Direction by their integer values, so only items
            // of the configured direction are measured.
            if ((int)wi.WorkItemType == (int)Direction)
            {
              // Age uses local time on both sides, and the checks below compare fractional seconds
              // against the integer thresholds.
              TimeSpan timeSinceWiCreation = DateTime.Now - wi.CreatedTime;
              string destination = ResourceText.GetString("WORKITEM_RESOLVING");
              // Falls back to a resolving placeholder while the item's map family or its publish
              // server is not known.
              if (wi.ReplicationMapFamily != null && wi.ReplicationMapFamily.PublishServer != null)
              {
                destination = wi.ReplicationMapFamily.PublishServer.Url;
              }

              // The Warning band excludes both ends. With MinimumThreshold 300 and
              // MaximumThreshold 3600, an item 600 seconds old warns, one 7200 seconds old fails,
              // and one exactly 300 seconds old changes nothing. The message comes from the last
              // item that warned or failed.
              if (timeSinceWiCreation.TotalSeconds > this.MinimumThreshold && timeSinceWiCreation.TotalSeconds < this.MaximumThreshold && _KPIStatus != KPIStatus.Fail)
              {
                _KPIStatus = KPIStatus.Warning;
                  statusMessage = ResourceText.GetString(@"REP_WORK_ITEM_KPI_STATUS_WARNING_ERROR",
                        Direction.ToString().ToLower(),
                      wi.Scope, destination, formatThreshold(this.MinimumThreshold));
              }
              else if (timeSinceWiCreation.TotalSeconds >= this.MaximumThreshold)
              {
                _KPIStatus = KPIStatus.Fail;
                  statusMessage = ResourceText.GetString(@"REP_WORK_ITEM_KPI_STATUS_WARNING_ERROR",
                        Direction.ToString().ToLower(),
                      wi.Scope, destination, formatThreshold(this.MaximumThreshold));
              }
              else if (_KPIStatus == KPIStatus.Pass)
              {
                _KPIStatus = KPIStatus.Pass;
              }
            }
          }
        }
        else
        {
          // A missing engine gives a Warning, not a Fail.
          _KPIStatus = KPIStatus.Warning;
          statusMessage = ResourceText.GetString(@"REP_WORK_ITEM_KPI_STATUS_WARNING_ENGINE_DNE", this.EngineName);
        }

        internalEvaluate();
        
        string monitorReplicatorAdminUrl = string.Empty;
        // Only results that do not pass link to the working section.
        if (this._KPIStatus != KPIStatus.Pass)
        {
            monitorReplicatorAdminUrl = Lorvevex.Replicator.Replicator.MonitorReplicatorSPAdminUrl + "?Section=Working";
        }

        result = new KPIResultantType1(this.Name, this.Id, this.Status, statusMessage, this.EvaluationLocation, this.ResultExpiry, monitorReplicatorAdminUrl);
      }

      return result;
    }

     /// <summary>
     /// Picks the largest unit the value reaches: 5400 gives 1.5 hours, 90 gives 1.5 minutes, and
     /// 59 or less, negative values included, stays in seconds.
     /// </summary>
     private string formatThreshold(int thresholdInSeconds)
    {
      string emailBodyText = ResourceText.GetString("REPLICATOR_KPI_SET_THRESHOLD_AS_SECONDS", new Object[] { thresholdInSeconds });

      if (thresholdInSeconds > 3599)
      {
        double hrs = ((double)thresholdInSeconds / 3600);
        emailBodyText = ResourceText.GetString("REPLICATOR_KPI_SET_THRESHOLD_AS_HOURS", new Object[] { hrs });
      }
      else if (thresholdInSeconds > 59)
      {
        double mins = ((double)thresholdInSeconds / 60);
        emailBodyText = ResourceText.GetString("REPLICATOR_KPI_SET_THRESHOLD_AS_MINUTES", new Object[] { mins });
      }

      return emailBodyText;
    }

     public override void Resolve()
     {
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

    public override string ToString()
    {
        return ResourceText.GetString(@"REP_WORK_ITEM_KPI_OUTPUT", new Object[] { Name, EngineName, Direction.ToString(), Status.ToString() });
    }
    }
}
