/*
 * Rewrites list replication maps from the old replication object lists after a database upgrade.
 * For each publish server, it visits every non-virtual web map and reads its replication object
 * list rows. For a web map that has such rows, or that does not use full replication, it sets each
 * list map's Enabled, InheritParentSettings and FullReplication according to whether the list
 * appears in those rows, and saves each change with UpdateWithoutEvent. An error on a single list
 * is logged and the run continues; an error anywhere else ends the run and selects the "with
 * errors" trace message.
 */
using System;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Replicator;
using Lorvevex.Replicator.SharePointEvents;
using Microsoft.SharePoint;
using Brabefen.Replicator.Interfaces;
using Brabefen.EntityOperations.SOM;

namespace Brabefen.Replicator.Utilities
{
    internal class UpgradeHelper : IUpgradeHelper
    {
        /// <summary>
        /// Nothing is needed before the schema upgrade; all work happens in PostDatabaseUpgrade.
        /// </summary>
        public void PreDatabaseUpgrade()
        {
        }

        public void PostDatabaseUpgrade()
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Upgrade Helper", "Begin Upgrading Maps");
            }

            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
            string serverName = replicator.SharePointConfigDatabase.ServerName;
            string databaseName = replicator.SharePointConfigDatabase.Name;

            // The replicator database is built from the SharePoint configuration database's server
            // and name, and the data access object below uses it.
            ReplicatorDatabase database = new ReplicatorDatabaseConfig(serverName,
                databaseName, replicator.EnableConnectionPooling);

            ReplicationObjectsDAL ReplicationObjectsDataAccess = new ReplicationObjectsDAL(replicator, database);

            bool successful = false;

            try
            {
                foreach (PublishServer publishServer in replicator.PublishServers)
                {
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("Upgrade Helper", "Upgrading Maps for publish server" + publishServer.Url);
                    }

                    foreach (ReplicationMap map in publishServer.AllReplicationMaps)
                    {
                        // Virtual maps and maps that are not web maps are skipped.
                        if (!map.IsVirtualMap && map is WebReplicationMap)
                        {
                            WebReplicationMap webMap = (WebReplicationMap)map;

                            ReplicationObjectListsDS ROLists = ReplicationObjectsDataAccess.GetAllReplicationObjectLists(webMap.LocalFamilyId, webMap.VirtualServerID, webMap.ID);

                            // Web maps with no list rows that already use full replication are
                            // left unchanged.
                            if (ROLists.ReplicationObjectLists.Count > 0 || !webMap.FullReplication)
                            {
                                if (GeneralSettings.TraceInfo)
                                {
                                    GeneralSettings.TraceExecution("Upgrade Helper", "Upgrading Maps for web site " + webMap.Url);
                                }

                                foreach (ReplicationMap subMap in webMap.GetReplicationMaps(true))
                                {
                                    if (subMap is ListReplicationMap)
                                    {
                                        ListReplicationMap listMap = (ListReplicationMap)subMap;

                                        try
                                        {
                                            // True means the list is absent from a non-empty set
                                            // of rows. It becomes false when a row's ListID
                                            // matches the list's entity ID, or when there are no
                                            // rows at all.
                                            bool ROListChecked = true;

                                            if (ROLists.ReplicationObjectLists.Count > 0)
                                            {

                                                foreach (ReplicationObjectListsDS.ReplicationObjectListsRow row in ROLists.ReplicationObjectLists)
                                                {
                                                    if (row.ListID == listMap.MapOwner.EntityId)
                                                    {
                                                        ROListChecked = false;
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                ROListChecked = false;
                                            }

                                            // With the web map enabled, a list missing from the
                                            // rows is disabled. Otherwise, if the web map is not
                                            // full replication, a list of a supported type is
                                            // given its own full replication. For example, rows
                                            // listing only list A make list B disabled and, on a
                                            // partial web map, list A enabled.
                                            if (webMap.Enabled)
                                            {
                                                ////Enable old style FR and check lists that are in the ROLists
                                                if (ROListChecked)
                                                {
                                                    listMap.Enabled = false;
                                                    listMap.InheritParentSettings = false;
                                                    listMap.FullReplication = false;
                                                    listMap.UpdateWithoutEvent();
                                                }
                                                else if (!webMap.FullReplication)
                                                {
                                                    // Only list types accepted by
                                                    // ListEvent.IsSupportedListType are switched on;
                                                    // others keep their existing settings.
                                                    if (ListEvent.IsSupportedListType(replicator, ((ReplicatorListEntity)listMap.MapOwner).GetSPList()))
                                                    {
                                                        listMap.Enabled = true;
                                                        listMap.InheritParentSettings = false;
                                                        listMap.FullReplication = true;
                                                        listMap.UpdateWithoutEvent();
                                                    }
                                                }
                                                
                                               
                                            }
                                            else
                                            {
                                                // With the web map disabled, lists under a
                                                // full-replication web map are turned off; other
                                                // lists are left as they are.
                                                if (webMap.FullReplication)
                                                {
                                                    listMap.Enabled = false;
                                                    listMap.InheritParentSettings = false;
                                                    listMap.FullReplication = false;
                                                    listMap.UpdateWithoutEvent();
                                                }
                                            }

                                            if (GeneralSettings.TraceInfo)
                                            {
                                                GeneralSettings.TraceExecution("Upgrade Helper", "Upgrading Map complete for list " + listMap.Url);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failure on one list is logged and the loop moves
                                            // on to the next list map.
                                            ReplicatorException.LogException(ex, "Upgrade Helper Map Exception");
                                        }
                                    }
                                }
                             }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ReplicatorException.LogException(ex, "Upgrade Helper");
                // The flag is set only when the outer loop fails, and it chooses the "with errors"
                // trace message below.
                successful = true;
            }

            if (GeneralSettings.TraceInfo)
            {
                if (successful)
                {
                    GeneralSettings.TraceExecution("Upgrade Helper", "Finished upgrading maps with errors");
                }
                else
                {
                    GeneralSettings.TraceExecution("Upgrade Helper", "End Upgrading Maps");
                }
            }
        }
    }
}
