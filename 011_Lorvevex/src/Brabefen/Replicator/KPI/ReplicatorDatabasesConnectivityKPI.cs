/*
 * Builds a set of database connectivity checks. It covers the replicator configuration database,
 * the SharePoint configuration database, and the databases behind each enabled, valid SharePoint
 * publish server. generateKPISet creates each child through KPIFactory as a
 * DatabaseConnectivityKPI and sets its database name and server. Farm-level checks are keyed by
 * the local farm ID and per-server checks by the publish server's ID. For each server, it first
 * collects the replicator databases its map families reach, then adds one check per collected
 * database and one per SharePoint content database.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;

using Brabefen.KPI;
using Brabefen.KPI.Contracts.Configuration;

using Brabefen.Replicator.Interfaces;
using Microsoft.SharePoint.Administration;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.Replicator.KPI
{
  [Serializable]
  public class ReplicatorDatabasesConnectivityKPI : DynamicKPIBase, IKPI
    {
    public ReplicatorDatabasesConnectivityKPI()
    {
      _name = ResourceText.GetString(@"DBS_CONNECTIVITY_KPI_NAME");
      _description = ResourceText.GetString(@"DBS_CONNECTIVITY_KPI_DESC");
    }

    public override void Resolve()
    {}

    internal override void generateKPISet()
    {
      _kpiSet = new KPISet();
      _kpiSet.Enabled = true;
      _kpiSet.Name = ResourceText.GetString(@"REPLICATOR_KPI_SET_STATUS_SYS_HEALTH_DB_CONNS_CONNECTIVITY_NAME");
      _kpiSet.EvaluationSchedule = 60;
      _kpiSet.OwnerId = this.OwnerId;
      _kpiSet.ContainerId = this.ContainerId;

      Guid localFarmId = SPFarm.Local.Id;

      Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
      using (replicator)
      {
        // Each configuration database is added only when it exists, so a missing one is left out
        // of the set.
        if (replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
        {
          IKPI sysConfigDBKPI = KPIFactory.CreateKPI(
              "Brabefen.KPI.Common",
              "Brabefen.KPI.Common.DatabaseConnectivityKPI",
              true, replicator.ReplicatorConnection.ReplicatorConfigDatabase.Name, false, localFarmId.ToString(), localFarmId);

          ((IDatabaseConfigurationKPI)sysConfigDBKPI).DatabaseName = replicator.ReplicatorConnection.ReplicatorConfigDatabase.Name;
          ((IDatabaseConfigurationKPI)sysConfigDBKPI).DatabaseServer = replicator.ReplicatorConnection.ReplicatorConfigDatabase.ServerName;

          _kpiSet.Add(sysConfigDBKPI);
        }
        
        if ( replicator.SharePointConfigDatabase.DatabaseExists) 
            
        {
          IKPI sharePointConfgDBKPI = KPIFactory.CreateKPI(
              "Brabefen.KPI.Common",
              "Brabefen.KPI.Common.DatabaseConnectivityKPI",
              true, replicator.SharePointConfigDatabase.Name, false, localFarmId.ToString(), localFarmId);

          ((IDatabaseConfigurationKPI)sharePointConfgDBKPI).DatabaseName = replicator.SharePointConfigDatabase.Name;
          ((IDatabaseConfigurationKPI)sharePointConfgDBKPI).DatabaseServer = replicator.SharePointConfigDatabase.ServerName;

          _kpiSet.Add(sharePointConfgDBKPI);
        }
        
        foreach(Lorvevex.Replicator.PublishServer ps in replicator.PublishServers)
        {
          // Publish servers that are disabled, invalid or not SharePoint servers get no checks at
          // all.
          if(ps.Enabled && ps.IsValid && ps is Lorvevex.Replicator.SPPublishServer)
          {
            Lorvevex.Replicator.SPPublishServer sps = (Lorvevex.Replicator.SPPublishServer)ps;
            // Built per server from its map families; List.Contains, which relies on
            // ReplicatorDatabase equality, keeps duplicates out.
            List<Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase> dbs = new List<Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase>();

            foreach (Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily mapFamily in ps.AllReplicationMapFamilies)
            {
              // Owner types are tested in order, so an owner that matches more than one interface
              // takes the first branch; owners of other types add nothing.
              if (mapFamily.MapFamilyOwner != null)
              {
                if (mapFamily.MapFamilyOwner is Brabefen.Entities.IRepositoryEntity)
                {
                  // A repository-owned family replaces everything gathered so far with one entry
                  // per content database of the server, and the break below ends the scan of map
                  // families.
                  dbs.Clear();
                  foreach (SPContentDatabase content in sps.ContentDatabases)
                  {
                    try
                    {
                      // Each wrapper is built under admin impersonation, which the finally block
                      // reverts even on failure; a content database whose wrapper throws is left
                      // out of the list.
                      replicator.Impersonator.ImpersonateAdmin();
                      Lorvevex.Replicator.Utilities.Databases.ContentDatabase db = new Lorvevex.Replicator.Utilities.Databases.ContentDatabase(content, replicator.EnableConnectionPooling);
                      Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase md = new Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabaseContent(ps.Connection, db, true );
                      dbs.Add(md);
                    }
                    catch { }
                    finally
                    {
                      replicator.Impersonator.RevertToPreviousIdentity();
                    }
                  }
                  break;
                }
                else if (mapFamily.MapFamilyOwner is Brabefen.Entities.ISiteEntity)
                {
                  // Site-owned families add the database of their site, looked up by the owner's
                  // entity ID.
                  Lorvevex.Replicator.Site site = sps.Sites[mapFamily.MapFamilyOwner.EntityId];
                  if (!dbs.Contains(site.ReplicatorDatabase)) dbs.Add(site.ReplicatorDatabase);
                }
                else if (mapFamily.MapFamilyOwner is Brabefen.Entities.IWebEntity)
                {
                  // Web-owned families are cast to ReplicatorWebEntity and resolve to their parent
                  // site's database.
                  Brabefen.Replicator.Entities.ReplicatorWebEntity web = ((Brabefen.Replicator.Entities.ReplicatorWebEntity)mapFamily.MapFamilyOwner);
                  Lorvevex.Replicator.Site site = sps.Sites[web.ParentSite.EntityId];
                  if (!dbs.Contains(site.ReplicatorDatabase))
                    dbs.Add(site.ReplicatorDatabase);
                }
                else if (mapFamily.MapFamilyOwner is Brabefen.Replicator.Entities.ReplicatorFolderEntity)
                {
                  // Folder-owned families go up through list, web and site to reach the site's
                  // database.
                  Brabefen.Replicator.Entities.ReplicatorFolderEntity folder = ((Brabefen.Replicator.Entities.ReplicatorFolderEntity)mapFamily.MapFamilyOwner);
                  if (ps is Lorvevex.Replicator.SPPublishServer)
                  {
                    Lorvevex.Replicator.SPPublishServer sqlP = (Lorvevex.Replicator.SPPublishServer)ps;
                    Lorvevex.Replicator.Site site = sqlP.Sites[folder.ParentList.ParentWeb.ParentSite.EntityId];
                    if (!dbs.Contains(site.ReplicatorDatabase))
                      dbs.Add(site.ReplicatorDatabase);
                  }
                }
              }
            }

            // Each collected database becomes a check keyed by this publish server's ID.
            foreach (Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase db in dbs)
            {
              IKPI repDBKPI = KPIFactory.CreateKPI(
                      "Brabefen.KPI.Common",
                      "Brabefen.KPI.Common.DatabaseConnectivityKPI",
                      true, db.Name, false, ps.ID.ToString(), ps.ID);
              ((IDatabaseConfigurationKPI)repDBKPI).DatabaseName = db.Name;
              ((IDatabaseConfigurationKPI)repDBKPI).DatabaseServer = db.ServerName;

              _kpiSet.Add(repDBKPI);
            }

            // Content databases are added for every qualifying server, whether or not a map family
            // reached them.
            foreach (SPContentDatabase contentDb in sps.ContentDatabases)
            {
              IKPI contDBKPI = KPIFactory.CreateKPI(
                    "Brabefen.KPI.Common",
                    "Brabefen.KPI.Common.DatabaseConnectivityKPI",
                    true, contentDb.Name, false, ps.ID.ToString(), ps.ID);
              ((IDatabaseConfigurationKPI)contDBKPI).DatabaseName = contentDb.Name;
              ((IDatabaseConfigurationKPI)contDBKPI).DatabaseServer = contentDb.Server;

              _kpiSet.Add(contDBKPI);
            }
          }
        }
      }
    }

    internal override string kpiStatusPassMessage
    {
      // Fixed pass text for the set; it takes no arguments.
      get { return ResourceText.GetString(@"REPLICATOR_KPI_SET_DB_CONNECTIONS_STATUS_PASS"); }
    }
  }
}
