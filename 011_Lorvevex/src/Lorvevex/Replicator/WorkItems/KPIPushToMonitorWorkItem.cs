/*
 * Pushes the local farm's status KPIs to a monitor service. Each run records the attempt time. If
 * pushing is enabled, a monitor connection exists and the Tornenor credentials authenticate, it
 * walks a chain of feed, application, farm, group and service, retrieving each one and creating it
 * when it is missing. An existing feed, farm, group or service that is inactive logs a warning and
 * ends the run. An application that is missing after creation, or inactive, stops the chain
 * without a warning. Once an active service is reached, the local KPI set is refreshed and its
 * results are sent, and the success time is recorded. Every monitor call passes the same endpoint,
 * user name and password.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Brabefen.Replicator.WorkItems;
using Lorvevex.Replicator.Utilities;
using ML = Brabefen.Replicator;

namespace Lorvevex.Replicator.WorkItems
{
    internal class KPIPushToMonitorWorkItem : WorkItem
    {
        /// <summary>
        /// These fixed ids are passed when creating the application, group and service. The group
        /// and service ids are also appended to their parent's id to form lookup keys.
        /// </summary>
        private readonly Guid REPLICATOR_APP_ID = new Guid("4DB5C342-0E59-4D5B-A48A-587B13B1C0F6");
        private readonly Guid REPLICATOR_GROUP_ID = new Guid("EE56E705-EC0F-44AD-93E1-C5C902817128");
        private readonly Guid REPLICATOR_SERVICE_ID = new Guid("ABC713BA-4EC7-4059-A840-CEBA31B594C0");
        
        public KPIPushToMonitorWorkItem()
            : base()
        {
            
        }

        public KPIPushToMonitorWorkItem(WorkList ParentWorkList)
            : base(ParentWorkList)
        {
        }

        public override void Process()
        {
            base.Process();

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.ClearThreadContextId();
                GeneralSettings.TraceExecution("Work Item", "Start");
            }

            Replicator currentReplicator = new Replicator();
            using (currentReplicator)
            {
                // The attempt time is saved before the enabled check, so it advances even when
                // pushing is disabled, authentication fails or a later step stops the run.
                currentReplicator.TornenorSettings.LastAttemptKPIPushToMonitor = System.DateTime.UtcNow;
                currentReplicator.TornenorSettings.Update();

                if (currentReplicator.TornenorSettings.EnableKPIPushToMonitor)
                {
                    Brabefen.Replicator.Interfaces.Monitor.IMonitorConnection monitorConnection = currentReplicator.GetMonitorConnection();
                        
                    if (monitorConnection != null)
                    {
                        // Failed authentication falls through to the else branch, which logs a
                        // warning that the user is not authorised.
                        bool isAuthenticated = monitorConnection.CanAuthenticateToMonitor(currentReplicator.MonitorAuthenticationEndPoint, currentReplicator.TornenorSettings.TornenorUserName, currentReplicator.TornenorSettings.TornenorPassword);

                        if (isAuthenticated)
                        {
                            // The local farm id string is the key used to find the feed, and it is
                            // stored on a newly created feed.
                            string localFarmId = SPFarm.Local.Id.ToString();
                            Brabefen.Replicator.Interfaces.Monitor.IFeedEntity currentFeed = monitorConnection.RetrieveFeed(currentReplicator.MonitorAuthenticationEndPoint, currentReplicator.TornenorSettings.TornenorUserName, currentReplicator.TornenorSettings.TornenorPassword, localFarmId);
                            if (currentFeed == null)
                            {
                                // A new feed is named from resource text with the farm display
                                // name filled in.
                                currentFeed = monitorConnection.CreateFeed(currentReplicator.MonitorAuthenticationEndPoint, currentReplicator.TornenorSettings.TornenorUserName, currentReplicator.TornenorSettings.TornenorPassword, ResourceText.GetString("KPI_PUSH_TO_MONITOR_DEFAULT_FEED_NAME", SPFarm.Local.DisplayName), SPFarm.Local.DisplayName, ResourceText.GetString("KPI_PUSH_TO_MONITOR_DEFAULT_DESCRIPTION"), localFarmId);

                            }
                            else if (!currentFeed.IsActive)
                            {
                                // Returning here stops the run before the application, farm, group
                                // or service is touched.
                                ML.ReplicatorException.LogException(ResourceText.GetString("KPI_PUSH_TO_MONITOR_FEED_IS_INACTIVE", currentFeed.Name, currentFeed.NaturalKey), Brabefen.Replicator.ReplicatorException.Level.Warning, true);
                                return;
                            }

                            // A feed that is still null or inactive after creation leads to no
                            // further work.
                            if (currentFeed != null && currentFeed.IsActive)
                            {
                                Brabefen.Replicator.Interfaces.Monitor.IApplicationEntity currentApplication = null;

                                currentApplication = monitorConnection.RetrieveApplication(currentReplicator.MonitorAuthenticationEndPoint, currentReplicator.TornenorSettings.TornenorUserName, currentReplicator.TornenorSettings.TornenorPassword, REPLICATOR_APP_ID);
                                if (currentApplication == null)
                                {
                                    currentApplication = monitorConnection.CreateApplication(currentReplicator.MonitorAuthenticationEndPoint, currentReplicator.TornenorSettings.TornenorUserName, currentReplicator.TornenorSettings.TornenorPassword, REPLICATOR_APP_ID, ResourceText.GetString("KPI_PUSH_TO_MONITOR_DEFAULT_APPLICATION_NAME"));
                                }

                                if (currentApplication != null && currentApplication.IsActive)
                                {
                                    Brabefen.Replicator.Interfaces.Monitor.IFarmEntity currentFarm = null;
                                    List<Brabefen.Replicator.Interfaces.Monitor.IFarmEntity> farms = monitorConnection.RetrieveFarms(currentReplicator.MonitorAuthenticationEndPoint, currentReplicator.TornenorSettings.TornenorUserName, currentReplicator.TornenorSettings.TornenorPassword);
                                    // Matching uses string.Equals, which is ordinal and
                                    // case-sensitive, so an SPID stored in upper case will not
                                    // match the lower-case output of Guid.ToString(). Farms with
                                    // an empty SPID are ignored.
                                    IEnumerable<Brabefen.Replicator.Interfaces.Monitor.IFarmEntity> matchingFarms = farms.Where(farm => !string.IsNullOrEmpty(farm.SPID) && farm.SPID.Equals(SPFarm.Local.Id.ToString()));

                                    if (matchingFarms != null && matchingFarms.Any())
                                    {
                                        currentFarm = matchingFarms.First();

                                    }
                                    
                                    // The default-zone Central Administration URL is used both for
                                    // the fallback match and when creating the farm.
                                    SPAdministrationWebApplication localAdmin = Microsoft.SharePoint.Administration.SPAdministrationWebApplication.Local;
                                    System.Uri centralWebUrl = localAdmin.GetResponseUri(Microsoft.SharePoint.Administration.SPUrlZone.Default);

                                    if (currentFarm == null)
                                    {
                                        // This fallback is tried only when no farm matched by id.
                                        // The URL must equal Uri.ToString() exactly, so a
                                        // differing trailing slash or letter case means no match.
                                        matchingFarms = farms.Where(farm => !string.IsNullOrEmpty(farm.CentralAdminURL) && farm.CentralAdminURL.Equals(centralWebUrl.ToString()));
                                        
                                        if(matchingFarms != null && matchingFarms.Any())
                                        {
                                            currentFarm = matchingFarms.First();
                                        }
                                    }

                                    if (currentFarm == null)
                                    {
                                        // The config database and server stay empty if anything in
                                        // the try block fails.
                                        string ConfigDB = string.Empty;
                                        string ConfigServer = string.Empty;
                                        string connstr = string.Empty;

                                        try
                                        {
                                            // The registry path uses the farm build's major and
                                            // minor numbers. For example, build 15.0.4569.1000
                                            // gives the segment "15.0".
                                            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format("SOFTWARE\\Microsoft\\Shared Tools\\Web Server Extensions\\{0}\\Secure\\ConfigDB", SPFarm.Local.BuildVersion.Major.ToString() + "." + SPFarm.Local.BuildVersion.Minor.ToString()));
                                            
                                            if (key != null)
                                            {
                                                // If the "dsn" value is absent, ToString on null
                                                // throws, and the empty catch leaves the defaults in
                                                // place.
                                                connstr = key.GetValue("dsn").ToString();
                                            }

                                            if (!string.IsNullOrEmpty(connstr))
                                            {
                                                // InitialCatalog supplies the config database name
                                                // and DataSource supplies its server.
                                                System.Data.SqlClient.SqlConnectionStringBuilder sqlb = new System.Data.SqlClient.SqlConnectionStringBuilder(connstr);
                                                if (sqlb != null)
                                                {
                                                    ConfigDB = sqlb.InitialCatalog;
                                                    ConfigServer = sqlb.DataSource;
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }

                                        // A new farm is registered with the local farm's names,
                                        // id, Central Admin URL and build version. ConfigDB and
                                        // ConfigServer may be empty.
                                        currentFarm = monitorConnection.CreateFarm(currentReplicator.MonitorAuthenticationEndPoint, currentReplicator.TornenorSettings.TornenorUserName, currentReplicator.TornenorSettings.TornenorPassword, SPFarm.Local.DisplayName, SPFarm.Local.Name, SPFarm.Local.Id, centralWebUrl.ToString(), SPFarm.Local.DisplayName, string.Empty, SPFarm.Local.BuildVersion.ToString(), string.Empty, ConfigDB, ConfigServer);

                                    }
                                    else if (!currentFarm.IsActive)
                                    {
                                        // An inactive farm that already exists is logged as a
                                        // warning and ends the run.
                                        ML.ReplicatorException.LogException(ResourceText.GetString("KPI_PUSH_TO_MONITOR_FARM_IS_INACTIVE", currentFarm.FarmFriendlyName, currentFarm.FarmId), Brabefen.Replicator.ReplicatorException.Level.Warning, true);
                                        return;

                                    }

                                    if (currentFarm != null && currentFarm.IsActive)
                                    {                                    
                                        // The group lookup key is the farm id string followed
                                        // directly by the fixed group id string, with no
                                        // separator.
                                        string groupId = currentFarm.FarmId.ToString() + REPLICATOR_GROUP_ID.ToString();
                                        Brabefen.Replicator.Interfaces.Monitor.IGroupEntity currentGroup = monitorConnection.RetrieveGroup(currentReplicator.MonitorAuthenticationEndPoint, currentReplicator.TornenorSettings.TornenorUserName, currentReplicator.TornenorSettings.TornenorPassword, groupId);
                                        if (currentGroup == null)
                                        {
                                            // Creation takes the bare group id and the farm id
                                            // separately, rather than the concatenated key.
                                            currentGroup = monitorConnection.CreateGroup(currentReplicator.MonitorAuthenticationEndPoint, currentReplicator.TornenorSettings.TornenorUserName, currentReplicator.TornenorSettings.TornenorPassword, REPLICATOR_GROUP_ID, ResourceText.GetString("BRABEFEN_REPLICATOR_KPI_MONITOR_DEFAULT_GROUP_NAME"), currentFarm.FarmId);
                                        }
                                        else if (!currentGroup.IsActive)
                                        {
                                            ML.ReplicatorException.LogException(ResourceText.GetString("KPI_PUSH_TO_MONITOR_GROUP_IS_INACTIVE", currentGroup.GroupName, currentGroup.GroupId), Brabefen.Replicator.ReplicatorException.Level.Warning, true);
                                            return;
                                        }
                                        
                                        if (currentGroup != null && currentGroup.IsActive)
                                        {
                                            // The service lookup key follows the same pattern: the
                                            // group id string followed by the fixed service id
                                            // string. The groupId variable is reused to hold it.
                                            groupId = currentGroup.GroupId.ToString() + REPLICATOR_SERVICE_ID.ToString();
                                            Brabefen.Replicator.Interfaces.Monitor.IServiceEntity currentService = monitorConnection.RetrieveService(currentReplicator.MonitorAuthenticationEndPoint, currentReplicator.TornenorSettings.TornenorUserName, currentReplicator.TornenorSettings.TornenorPassword, groupId);
                                            if (currentService == null)
                                            {
                                                currentService = monitorConnection.CreateService(currentReplicator.MonitorAuthenticationEndPoint, currentReplicator.TornenorSettings.TornenorUserName, currentReplicator.TornenorSettings.TornenorPassword, REPLICATOR_SERVICE_ID, ResourceText.GetString("BRABEFEN_REPLICATOR_KPI_MONITOR_DEFAULT_SERVICE_NAME"), currentGroup.GroupId);
                                            }
                                            else if (!currentService.IsActive)
                                            {
                                                ML.ReplicatorException.LogException(ResourceText.GetString("KPI_PUSH_TO_MONITOR_SERVICE_IS_INACTIVE", currentService.ServiceName, currentService.ServiceId), Brabefen.Replicator.ReplicatorException.Level.Warning, true);
                                                return;
                                            }                                           

                                            if (currentService != null && currentService.IsActive)
                                            {
                                                try
                                                {
                                                    // The KPI set is refreshed first, so the results
                                                    // read below reflect the farm's current state.
                                                    currentReplicator.refreshLocalFarmStatusKPISet();

                                                    // When the set or its results are null, nothing is
                                                    // pushed and the success time stays unchanged.
                                                    if (currentReplicator.LocalFarmStatusKPISet != null && currentReplicator.LocalFarmStatusKPISet.KPIResults != null)
                                                    {
                                                        monitorConnection.UpdateKpi(currentReplicator.MonitorAuthenticationEndPoint, currentReplicator.TornenorSettings.TornenorUserName, currentReplicator.TornenorSettings.TornenorPassword, currentReplicator.LocalFarmStatusKPISet.KPIResults, currentService);
                                                        // The success time is saved only after UpdateKpi
                                                        // returns without throwing.
                                                        currentReplicator.TornenorSettings.LastSuccessKPIPushToMonitor = System.DateTime.UtcNow;
                                                        currentReplicator.TornenorSettings.Update();
                                                    }
                                                }                                               
                                                catch (ML.ReplicatorException repExc)
                                                {
                                                    // Only ReplicatorException is caught and logged here
                                                    // as a warning. Any other exception leaves Process,
                                                    // and the using block still disposes the Replicator.
                                                    ML.ReplicatorException.LogException(repExc, "KPIPushToMonitorWorkItem", ML.ReplicatorException.Level.Warning);
                                                }
                                            }
                                        }
                                    }
                                }
                            }                            
                        }
                        else
                        {
                            ML.ReplicatorException.LogException(ResourceText.GetString("KPI_PUSH_TO_MONITOR_USER_NOT_AUTHORIZED"), Brabefen.Replicator.ReplicatorException.Level.Warning, true);
                        }
                    }                    
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Work Item", "End");
                GeneralSettings.ClearThreadContextId();
            }
        }       
    }
}
