/*
 * Counts the replication packages for one publish server that are in a chosen status, and turns
 * the count into a Pass, Warning or Fail result. Evaluate asks ReplicationPackagesDAL for a count
 * by local or remote status, filtered by direction. It then compares the count with
 * MinimumThreshold and MaximumThreshold and picks a localized message that fits the status, the
 * direction and whether an upper bound is set. When the outcome is not Pass, it adds a link to the
 * replicator monitoring page, filtered to the same packages. The settings are plain properties
 * that Evaluate reads, so they must be set before it runs.
 */
using System;
using System.Text;
using Microsoft.SharePoint.Administration;
using Brabefen.KPI;
using Brabefen.KPI.Contracts.Comparator;
using Brabefen.KPI.Contracts.Configuration;

using Brabefen.KPI.Resultant;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.KPI.Contracts;
using Brabefen.KPI.Utilities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using ExportSettingsAttribute = Brabefen.KPI.Utilities.ExportSettingsAttribute;

namespace Brabefen.Replicator.KPI
{
  [Serializable]
  public class ReplicationPackageStatusCountKPI : ReplicatorKPIBase, INumericalRangeKPI, IReplicationPackageKPI, IConfigurationKPI
    {
    private PackageStatusType _packageStatusType;
    /// <summary>
    /// With these defaults, any count lies inside both bounds, so an unconfigured instance reports
    /// Warning for every count it manages to read.
    /// </summary>
    private int _minimumThreshold = int.MinValue;
    private int _maximumThreshold = int.MaxValue;
    private PackageStatus _packageStatus = PackageStatus.All;
    /// <summary>
    /// By default the KPI looks at all statuses in both directions; Both also drops the direction
    /// word from the messages.
    /// </summary>
    private ReplicationDirection _replicationDirection = ReplicationDirection.Both;

    public ReplicationPackageStatusCountKPI()
    {
      _name = ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_NAME");
      _description = ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_DESC");
    }

    public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
    {
      // Stays null when shouldEvaluate rejects this KPI, so the caller gets null back instead of a
      // result.
      IKPIResultant result = null;

      if (shouldEvaluate(this))
      {
        string statusMessage = string.Empty;
        // -1 means no count was read. Outbound conflicts skip the query, a query exception leaves
        // it unset, and a status type other than Local or Global matches no case; any of these
        // skips the threshold checks below and keeps whatever status was set before.
        int packageCount = -1; 

        // Outbound conflicts are reported as a Warning without querying the database.
        if (ReplicationDirection == ReplicationDirection.Outbound && ReplicationPackageStatus == PackageStatus.Conflict)
        {
          _KPIStatus = Brabefen.KPI.KPIStatus.Warning;
          statusMessage = ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_WARNING_OB_CONFLICTS");
        }
        else
        {
          using (Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator())
          {
            // The DAL reads from the configuration database of the replicator opened above; both
            // are disposed when their using blocks end.
            ReplicationPackagesDAL replicationPackageDAL = new ReplicationPackagesDAL(replicator, replicator.ReplicatorConnection.ReplicatorConfigDatabase);

            using (replicationPackageDAL)
            {
                try
                {
                    // Local counts by the package's local status and Global by its remote status;
                    // both are limited to this publish server, direction and status, passed as
                    // their enum integer values.
                    switch (ReplicationPackageStatusType)
                    {
                        case PackageStatusType.Local:
                            packageCount = replicationPackageDAL.GetReplicationPackageCountByLocalStatus(PublishServer.ID, (int)ReplicationDirection, (int)ReplicationPackageStatus);
                            break;
                        case PackageStatusType.Global:
                            packageCount = replicationPackageDAL.GetReplicationPackageCountByRemoteStatus(PublishServer.ID, (int)ReplicationDirection, (int)ReplicationPackageStatus);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A failing query becomes a Warning that carries the exception text instead of
                    // propagating, and packageCount stays -1.
                    _KPIStatus = Brabefen.KPI.KPIStatus.Warning;
                    statusMessage = ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_WARNING_EXCEPTION", new object[]{ReplicationPackageStatus.ToString(), URL, ex.Message});
                }
            }
          }
        }


        // Holds the lowercased direction name, or an empty string for Both; empty selects the
        // message variants ending in _WO_DIRECTION, which take one argument fewer.
        string errorMessage = ReplicationDirection != ReplicationDirection.Both ? ReplicationDirection.ToString().ToLower() : string.Empty;
        if (packageCount != -1)
        {
          // Both bounds are inclusive. With MinimumThreshold 5 and MaximumThreshold 10, a count of
          // 7 or 10 is Warning, 11 is Fail and 4 is Pass, so Pass is reached only below the
          // minimum.
          if (packageCount >= MinimumThreshold && packageCount <= MaximumThreshold)
          {
            _KPIStatus = Brabefen.KPI.KPIStatus.Warning;
            if (ReplicationPackageStatus == PackageStatus.Conflict)
            {
              statusMessage = ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_WARNING_CONFLICTS", new Object[] { URL });
            }
            else
            {
              // int.MaxValue means no upper bound is set, so the message names only the minimum
              // instead of the interval.
              if (MaximumThreshold != int.MaxValue)
                statusMessage = !string.IsNullOrEmpty(errorMessage) ? ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_INTERVAL", new Object[] { MinimumThreshold, MaximumThreshold, StringEnum.GetStringValue(ReplicationPackageStatusType), errorMessage, ReplicationPackageStatus.ToString(), URL })
                : ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_INTERVAL_WO_DIRECTION", new Object[] { MinimumThreshold, MaximumThreshold, StringEnum.GetStringValue(ReplicationPackageStatusType), ReplicationPackageStatus.ToString(), URL });
              else
                statusMessage = !string.IsNullOrEmpty(errorMessage) ?
                    ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_MORE_THAN", new Object[] { MinimumThreshold, StringEnum.GetStringValue(ReplicationPackageStatusType), errorMessage, ReplicationPackageStatus.ToString(), URL })
                : ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_MORE_THAN_WO_DIRECTION", new Object[] { MinimumThreshold, StringEnum.GetStringValue(ReplicationPackageStatusType), ReplicationPackageStatus.ToString(), URL });
            }
          }
          else if (packageCount > MaximumThreshold)
          {
            // Above the maximum, the message quotes MaximumThreshold, reusing the MORE_THAN texts
            // that the warning branch fills with the minimum.
            _KPIStatus = Brabefen.KPI.KPIStatus.Fail;
            if (ReplicationPackageStatus != PackageStatus.Conflict)
            {
              statusMessage = !string.IsNullOrEmpty(errorMessage) ? ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_MORE_THAN", new Object[] { MaximumThreshold, StringEnum.GetStringValue(ReplicationPackageStatusType), errorMessage, ReplicationPackageStatus.ToString(), URL })
                : ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_MORE_THAN_WO_DIRECTION", new Object[] { MaximumThreshold, StringEnum.GetStringValue(ReplicationPackageStatusType), ReplicationPackageStatus.ToString(), URL });
            }
            else
            {
              statusMessage = ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_ERROR_CONFLICTS", new Object[] { MaximumThreshold, URL });
            }

          }
          else
          {
            _KPIStatus = Brabefen.KPI.KPIStatus.Pass;
            if (ReplicationPackageStatus != PackageStatus.Conflict)
            {
              // A zero count has its own wording with no threshold in it; other passing counts
              // quote MinimumThreshold.
              if (packageCount == 0)
              {
                statusMessage = !string.IsNullOrEmpty(errorMessage) ? ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_PASS_ZERO", new Object[] { StringEnum.GetStringValue(ReplicationPackageStatusType), errorMessage, ReplicationPackageStatus.ToString(), PublishServer.Url })
                  : ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_PASS_ZERO_WO_DIRECTION", new Object[] { StringEnum.GetStringValue(ReplicationPackageStatusType), ReplicationPackageStatus.ToString(), PublishServer.Url });
              }
              else
              {
                statusMessage = !string.IsNullOrEmpty(errorMessage) ? ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_PASS", new Object[] { MinimumThreshold, StringEnum.GetStringValue(ReplicationPackageStatusType), errorMessage, ReplicationPackageStatus.ToString(), PublishServer.Url })
                  : ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_PASS_WO_DIRECTION", new Object[] { MinimumThreshold, StringEnum.GetStringValue(ReplicationPackageStatusType), ReplicationPackageStatus.ToString(), PublishServer.Url });
              }
            }
            else
            {
              statusMessage = packageCount == 0 ? ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_PASS_ZERO_CONFLICTS", new Object[] { PublishServer.Url })
                : ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_STATUS_PASS_CONFLICTS", new Object[] { MinimumThreshold, PublishServer.Url });
            }
          }
        }
        
        // Runs once _KPIStatus and statusMessage are settled, before the status is read again for
        // the link and the result.
        internalEvaluate();
        string monitorReplicatorAdminUrl = string.Empty;
        // Only results that do not pass get a link. Conflicts go to the conflicts section; other
        // statuses go to the packages section, filtered by web application ID and then by local or
        // remote status and direction, to match the count that was taken.
        if (this._KPIStatus != KPIStatus.Pass)
        {
          if (ReplicationPackageStatus == PackageStatus.Conflict)
          {
              monitorReplicatorAdminUrl = Lorvevex.Replicator.Replicator.MonitorReplicatorSPAdminUrl + "?Section=Conflicts";
          }
          else
          {
            monitorReplicatorAdminUrl = Lorvevex.Replicator.Replicator.MonitorReplicatorSPAdminUrl + string.Format("?Section=Packages&WebApplicationId={0}", PublishServer.ID); 

            switch (ReplicationPackageStatusType)
            {
              case PackageStatusType.Local:
                monitorReplicatorAdminUrl += string.Format("&SELECTEDLOCALSTATUS={0}&SELECTEDDIRECTION={1}", ReplicationPackageStatus.ToString(), ReplicationDirection.ToString());
                break;
              case PackageStatusType.Global:
                monitorReplicatorAdminUrl += string.Format("&SELECTEDREMOTESTATUS={0}&SELECTEDDIRECTION={1}", ReplicationPackageStatus.ToString(), ReplicationDirection.ToString());
                break;
              default:
                break;
            }
          }
        }

        // The result carries the name, ID, status, message, evaluation location, expiry and
        // monitoring link; the link is empty on Pass.
        result = new KPIResultantType1(this.Name, this.Id, this.Status, statusMessage, this.EvaluationLocation, this.ResultExpiry, monitorReplicatorAdminUrl);
      }

      return result;
    }

    public override void Resolve()
    {}

    #region INumericalRangeKPI Members
    /// <summary>
    /// Inclusive lower bound of the Warning range; counts below it pass.
    /// </summary>
    [ExportSettings]
    public int MinimumThreshold
    {
      get { return _minimumThreshold; }
      set { this._minimumThreshold = value; }
    }

    /// <summary>
    /// Inclusive upper bound of the Warning range; counts above it fail.
    /// </summary>
    [ExportSettings]
    public int MaximumThreshold
    {
      get { return _maximumThreshold; }
      set { this._maximumThreshold = value; }
    }
    #endregion

    #region IReplicationPackageKPI Members
    [ExportSettings]
    public PackageStatus ReplicationPackageStatus
    {
        get { return  this._packageStatus; }
        set {  this._packageStatus = value; }
    }

    [ExportSettings]
    public ReplicationDirection ReplicationDirection
    {
        get { return this._replicationDirection; }
        set { this._replicationDirection = value; }
    }

    /// <summary>
    /// Decides whether Evaluate counts by local or remote package status, and which status filter
    /// the link uses.
    /// </summary>
    [ExportSettings]
    public PackageStatusType ReplicationPackageStatusType
    {
        get { return _packageStatusType; }
        set { _packageStatusType = value; }
    }
    #endregion

    public override string ToString()
    {
        // Describes the KPI by its name, URL, package status and current Status.
        return ResourceText.GetString("WEB_APP_PACKAGE_STATUS_COUNT_KPI_OUTPUT", new Object[] { Name, URL, ReplicationPackageStatus.ToString(), Status.ToString() });
    }
  }
}
