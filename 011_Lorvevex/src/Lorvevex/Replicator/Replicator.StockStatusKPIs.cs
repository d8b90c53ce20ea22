/*
 * Builds the Replicator's default status monitoring tree in one call to createStockStatusKPIs. It
 * obtains a top-level ReplicatorKPISet from AllKPISets, stamps it with the farm id, a fixed owner
 * id and the caller's engine name, then fills it with five KPISet groups: system health,
 * configuration, replicator health, local package status and global package status. Each KPI is
 * built by KPIFactory.CreateKPI from an assembly name and a type name string. It is then cast to
 * one or more configuration interfaces to set thresholds, service names, directions or statuses,
 * and added to its group. Every group and nested group copies its owner and container ids from the
 * top-level set, so all KPIs built here share them.
 */
using System;
using Lorvevex.Common;
using Microsoft.SharePoint.Administration;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
using Brabefen.KPI;
using Brabefen.Replicator.KPI;
using Brabefen.Replicator.Utilities;
using System.ServiceProcess;
using Brabefen.Replicator.KPI.Contracts;
using Brabefen.KPI.Contracts.Comparator;
using Brabefen.KPI.Contracts.Configuration;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Class handling the creation and initial configuration of the Replicator
    /// </summary>
    public partial class Replicator : ApplicationRoot
    {
        /// <summary>
        /// Creates the out of the box status based KPIs
        /// </summary>
        /// Should only be called once all SharePoint configuration is in place
        internal void createStockStatusKPIs(String EngineName)
        {
            // SPFarm.Local is null on a server that is not joined to a farm, so this dereference
            // throws there; this is one reason the method must run only after SharePoint
            // configuration is in place. The farm id becomes the ContainerId of the top-level set
            // and, through it, of every group and KPI below.
            Guid farmId = SPFarm.Local.Id;
            // set is assigned once and is the single parent of all groups built here; childSet is
            // reassigned for each of the five groups, and each one must be added to set.KPIs
            // before it is replaced, or that group is lost.
            ReplicatorKPISet set;
            KPISet childSet;


            ///
            /// Create the Replicator Status KPI set and associated KPIs
            ///
            set = AllKPISets.Add();
            // The set's display name comes from a resource key rather than a literal, so its text
            // follows whatever the resource lookup returns.
            set.Name = ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_NAME");
            set.KPISetAccess = ReplicatorKPISetAccess.CanEdit;
            set.KPISetEngineAffinity = ReplicatorKPISetEngineAffinity.Utility;
            // The owner id is a fixed constant turned into a string, and every group below copies
            // it from set.OwnerId. Changing it here changes the owner for the whole tree, but not
            // for sets created by earlier runs.
            set.OwnerId = KPIConstants.KPI_SET_REPLICATOR_STATUS_ID.ToString();
            set.ContainerId = farmId;
            // The engine name is the method's only input and is stored on the top-level set only;
            // the child KPISets built below do not receive it.
            set.EngineName = EngineName;

            // Clearing first means that the groups added below are the set's only contents when
            // the method ends, whatever the set returned by AllKPISets.Add() held before.
            set.KPIs.Clear();


            /// System Health
            childSet = new KPISet()
            {
                Enabled = true,
                Name = ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_SYS_HEALTH_NAME"),
                EvaluationSchedule = 60,
                OwnerId = set.OwnerId,
                ContainerId = set.ContainerId,
            };

            /// Replicator DB Connectivity
            childSet.Add(KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicatorDatabasesConnectivityKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_SYS_HEALTH_DB_CONNS_CONNECTIVITY_NAME"), false, childSet.OwnerId, childSet.ContainerId));
            /// Replicator DB Disk Space 
            IKPI diskSpaceKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicatorDatabasesDiskSpaceKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_SYS_HEALTH_DB_DISK_SPACE_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((INumericalRangeKPI)diskSpaceKPI).MinimumThreshold = 100;
            ((INumericalRangeKPI)diskSpaceKPI).MaximumThreshold = 4096;
            // Both casts on diskSpaceKPI require the object built from the
            // ReplicatorDatabasesDiskSpaceKPI type name to implement INumericalRangeKPI. If a type
            // name and a cast do not agree, the cast throws InvalidCastException and the rest of
            // the tree is not built. The range set here runs from 100 up to 4096.
            childSet.Add(diskSpaceKPI);

            /// System Memory Utilization
            IKPI sysMemKPI = KPIFactory.CreateKPI("Brabefen.KPI.Common", "Brabefen.KPI.Common.SystemMemoryUtilizationKPI", true, ResourceText.GetString("REPLICATOR_KPI_STATUS_SYS_HEALTH_SYS_MEMORY_NAME"), true, childSet.OwnerId, childSet.ContainerId);
            ((INumericalRangeKPI)sysMemKPI).MaximumThreshold = 512;
            // Only a maximum threshold of 512 is set here, with no minimum. This is also the only
            // CreateKPI call in the file that passes true as the fifth argument; every other call
            // passes false.
            childSet.Add(sysMemKPI);

            /// System Disk Space
            IKPI sysDiskSpaceKPI = KPIFactory.CreateKPI("Brabefen.KPI.Common", "Brabefen.KPI.Common.DiskSpaceKPI", true, ResourceText.GetString("REPLICATOR_KPI_STATUS_SYS_HEALTH_SYS_DISK_SPACE_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IFileSystemConfigurationKPI)sysDiskSpaceKPI).FileSystemPath = "%TEMP%";
            ((IFileSystemConfigurationKPI)sysDiskSpaceKPI).PathScope = FileSystemScope.Folder;
            ((INumericalRangeKPI)sysDiskSpaceKPI).MinimumThreshold = 1024;
            ((INumericalRangeKPI)sysDiskSpaceKPI).MaximumThreshold = 5120;
            // The disk space KPI is configured through two interfaces. The path %TEMP% is given as
            // an unexpanded environment-variable string with folder scope, and the range is 1024
            // to 5120, so the minimum and maximum are 4096 apart.
            childSet.Add(sysDiskSpaceKPI);

            // SP Admin
            string strAdmin, strTimer;
            // The SharePoint service names depend on the version. Any major version other than
            // WSS30 takes the V4 names, so a version this check does not list also gets V4.
            if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
            {
                // Used for any major version other than WSS30: the admin service is SPAdminV4 and
                // the timer service is SPTimerV4.
                strAdmin = "SPAdminV4";
                strTimer = "SPTimerV4";
            }
            else
            {
                // Used only for WSS30: the admin service is SPAdmin and the timer service is
                // SPTimerV3. Unlike the V4 branch, the admin name here has no version suffix.
                strAdmin = "SPAdmin";
                strTimer = "SPTimerV3";
            }

            // The same ServiceStatusKPI type is reused for every Windows service check in this
            // method. Each instance differs only in the ServiceName, the FriendlyName and the
            // resource key for its display name, and each expects the Running state.
            IKPI adminServiceKPI = KPIFactory.CreateKPI("Brabefen.KPI.Common", "Brabefen.KPI.Common.ServiceStatusKPI", true, ResourceText.GetString("REPLICATOR_KPI_STATUS_SYS_HEALTH_SP_ADMIN_SERVICE_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IServiceControlManagerConfigurationKPI)adminServiceKPI).ServiceName = strAdmin;
            ((IServiceControlManagerConfigurationKPI)adminServiceKPI).FriendlyName = ResourceText.GetString("REPLICATOR_KPI_STATUS_SYS_HEALTH_SP_ADMIN_SERVICE_NAME");
            ((IServiceControlManagerConfigurationKPI)adminServiceKPI).ExpectedState = ServiceControllerStatus.Running;

            // The FriendlyName uses the same resource key as the KPI's display name passed to
            // CreateKPI two lines earlier, so the two stay in step.
            childSet.Add(adminServiceKPI);

            // SP Timer
            IKPI timerServiceKPI = KPIFactory.CreateKPI("Brabefen.KPI.Common", "Brabefen.KPI.Common.ServiceStatusKPI", true, ResourceText.GetString("REPLICATOR_KPI_STATUS_SYS_HEALTH_SP_TIMER_SERVICE_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IServiceControlManagerConfigurationKPI)timerServiceKPI).ServiceName = strTimer;
            ((IServiceControlManagerConfigurationKPI)timerServiceKPI).FriendlyName = ResourceText.GetString("REPLICATOR_KPI_STATUS_SYS_HEALTH_SP_TIMER_SERVICE_NAME");
            ((IServiceControlManagerConfigurationKPI)timerServiceKPI).ExpectedState = ServiceControllerStatus.Running;

            // strTimer was fixed by the version branch above; both strAdmin and strTimer are
            // assigned on every path, so the compiler accepts their use here.
            childSet.Add(timerServiceKPI);

            // Background Intelligent Transfer Service
            IKPI bitsServiceKPI = KPIFactory.CreateKPI("Brabefen.KPI.Common", "Brabefen.KPI.Common.ServiceStatusKPI", true, ResourceText.GetString("REPLICATOR_KPI_STATUS_SYS_HEALTH_BITS_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IServiceControlManagerConfigurationKPI)bitsServiceKPI).ServiceName = "Background Intelligent Transfer Service";
            ((IServiceControlManagerConfigurationKPI)bitsServiceKPI).FriendlyName = ResourceText.GetString("REPLICATOR_KPI_STATUS_SYS_HEALTH_BITS_NAME");
            ((IServiceControlManagerConfigurationKPI)bitsServiceKPI).ExpectedState = ServiceControllerStatus.Running;

            // This service is looked up by the literal "Background Intelligent Transfer Service",
            // not by a version-dependent variable. It is the last KPI in the system health group.
            childSet.Add(bitsServiceKPI);

            // This adds the finished system health group as the first entry of set.KPIs. childSet
            // is then free to be reassigned to the configuration group.
            set.KPIs.Add(childSet);


            /// Configuration
            childSet = new KPISet()
            {
                Enabled = true,
                Name = ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION"),
                EvaluationSchedule = 60,
                OwnerId = set.OwnerId,
                ContainerId = set.ContainerId,
            };

            /// Replicator WSP(s) Deployed
            IKPI deployedSolutionsKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.WebApplicationsSolutionDeploymentKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION_REPLICATOR_SOLUTIONS_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((ISolutionConfigurationKPI)deployedSolutionsKPI).SolutionId = SolutionIds.MainWebApp;
            ((ISolutionConfigurationKPI)deployedSolutionsKPI).SolutionName = SolutionIds.siteSolution;
            ((ISolutionConfigurationKPI)deployedSolutionsKPI).FriendlySolutionName = SolutionIds.siteSolution;
            // SolutionName and FriendlySolutionName are both set to the same
            // SolutionIds.siteSolution value, while SolutionId comes from SolutionIds.MainWebApp.
            childSet.Add(deployedSolutionsKPI);

            /// Replicator Virtual Directories Exist
            IKPI virtualDirectoriesKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicatorVirtualDirectoriesExistKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION_REP_VIRTUAL_DIR_EXIST_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            // No further configuration is applied to this KPI after it is created; it is added
            // with only the arguments passed to CreateKPI.
            childSet.Add(virtualDirectoriesKPI);


            /*
             * No Replication Options are paused
             * parent kpi
             *      - no web app WA/CA processing
             *          - no web application event capture
             *          - no web application event processing (paused processing)
             *      - no connections WA processing
             *          - no connections event capture
             *          - no connections event processing (paused processing)
             */
            #region "No Replication Options are paused" KPIs

            KPISet configurationPauseOptions = new KPISet()
            {
                Enabled = true,
                Name = ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION_OB_PROCESSING_PAUSED_NAME"),
                EvaluationSchedule = 60,
                OwnerId = childSet.OwnerId,
                ContainerId = childSet.ContainerId,
            };

            #region "no web app WA/CA processing" KPIS
            //No WSP WA event capture
            IKPI waCapture_packageProcessSettingsKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.WebApplicationsPackageProcessingSettingsKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION_OB_EC_PAUSED_WA_NAME"), false, configurationPauseOptions.OwnerId, configurationPauseOptions.ContainerId);
            ((IWebApplicationProcessingKPI)waCapture_packageProcessSettingsKPI).PackageProcessingSettings = WebApplicationPackageProcessingSettings.EventCapture;
            // The nested pause-options set is a KPISet added inside the configuration group, so
            // groups can contain other groups as well as KPIs. This first entry checks
            // WebApplicationPackageProcessingSettings.EventCapture.
            configurationPauseOptions.Add(waCapture_packageProcessSettingsKPI);
            #endregion

            #region "no web application event processing" KPIs
            //No WSP WA Paused Outbound Processing
            IKPI waProcessing_packageProcessSettingsKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.WebApplicationsPackageProcessingSettingsKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION_OB_PROCESSING_PAUSED_WA_NAME"), false, configurationPauseOptions.OwnerId, configurationPauseOptions.ContainerId);
            ((IWebApplicationProcessingKPI)waProcessing_packageProcessSettingsKPI).PackageProcessingSettings = WebApplicationPackageProcessingSettings.InboundOutboundPackageProcessing;
            // This KPI uses the same WebApplicationsPackageProcessingSettingsKPI type as the one
            // above and differs only in its display name and in the setting checked,
            // InboundOutboundPackageProcessing.
            configurationPauseOptions.Add(waProcessing_packageProcessSettingsKPI);
            #endregion
            #endregion

            #region "no connections WA processing" KPIs

            #region "no connections event capture" KPIs
            //No connections event capture
            IKPI connectionCapture_packageProcessSettingsKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicationConnectionsPackageProcessingSettingsKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION_OB_EC_PAUSED_CONN_NAME"), false, configurationPauseOptions.OwnerId, configurationPauseOptions.ContainerId);
            ((IReplicationConnectionKPI)connectionCapture_packageProcessSettingsKPI).PackageProcessingSettings = ConnectionPackageProcessingSettings.EventCapture;
            // The connection checks use a different KPI type and cast than the web application
            // checks. They take IReplicationConnectionKPI with ConnectionPackageProcessingSettings
            // values instead of IWebApplicationProcessingKPI with
            // WebApplicationPackageProcessingSettings values.
            configurationPauseOptions.Add(connectionCapture_packageProcessSettingsKPI);
            #endregion

            #region "no connections event processing" KPIs
            //No connections Outbound Packaging
            IKPI connectionProcessing_packageProcessSettingsKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicationConnectionsPackageProcessingSettingsKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION_OB_PROCESSING_PAUSED_CONN_NAME"), false, configurationPauseOptions.OwnerId, configurationPauseOptions.ContainerId);
            ((IReplicationConnectionKPI)connectionProcessing_packageProcessSettingsKPI).PackageProcessingSettings = ConnectionPackageProcessingSettings.OutboundPackaging;
            // This is the fourth and last KPI of configurationPauseOptions and checks
            // ConnectionPackageProcessingSettings.OutboundPackaging.
            configurationPauseOptions.Add(connectionProcessing_packageProcessSettingsKPI);
            #endregion
            #endregion

            // The outbound pause group is added to the configuration group only after all four of
            // its KPIs are in place. Its owner and container ids came from childSet, which in turn
            // copied them from set.
            childSet.Add(configurationPauseOptions);

            /*
             * No inbound processing is paused
             * parent kpi
             *      - no web app inbound/outbound processing
             *      - no connections inbound processing
             */
            #region "No inbound processing is paused" KPIs

            KPISet inboundProcessingPauseOptions = new KPISet()
            {
                Enabled = true,
                Name = ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION_IB_PROCESSING_PAUSED_NAME"),
                EvaluationSchedule = 60,
                OwnerId = childSet.OwnerId,
                ContainerId = childSet.ContainerId,
            };

            #region "no web app inbound processing" KPIS
            //No WSP WA Paused Inbound Processing
            IKPI wa_Inbound_packageProcessSettingsKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.WebApplicationsPackageProcessingSettingsKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION_IB_PROCESSING_PAUSED_WA_NAME"), false, inboundProcessingPauseOptions.OwnerId, inboundProcessingPauseOptions.ContainerId);
            ((IWebApplicationProcessingKPI)wa_Inbound_packageProcessSettingsKPI).PackageProcessingSettings = WebApplicationPackageProcessingSettings.InboundOutboundPackageProcessing;
            // The web application entry reuses
            // WebApplicationPackageProcessingSettings.InboundOutboundPackageProcessing, the same
            // value as the outbound group's second KPI; only the resource key for the name
            // differs.
            inboundProcessingPauseOptions.Add(wa_Inbound_packageProcessSettingsKPI);
            #endregion

            #region "connection inbound processing" KPIs
            //No connections Inbound Packaging
            IKPI connections_Inbound_packageProcessSettingsKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicationConnectionsPackageProcessingSettingsKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REP_CONFIGURATION_IB_PROCESSING_PAUSED_CONN_NAME"), false, inboundProcessingPauseOptions.OwnerId, inboundProcessingPauseOptions.ContainerId);
            ((IReplicationConnectionKPI)connections_Inbound_packageProcessSettingsKPI).PackageProcessingSettings = ConnectionPackageProcessingSettings.InboundProcessing;
            // The connection inbound check uses
            // ConnectionPackageProcessingSettings.InboundProcessing, unlike the EventCapture and
            // OutboundPackaging values in the outbound group.
            inboundProcessingPauseOptions.Add(connections_Inbound_packageProcessSettingsKPI);
            #endregion
            #endregion

            // After this line the configuration group holds two KPIs followed by two nested
            // KPISets, in that order.
            childSet.Add(inboundProcessingPauseOptions);

            // This adds the configuration group as the second entry of set.KPIs.
            set.KPIs.Add(childSet);


            /// Replicator Health
            childSet = new KPISet()
            {
                Enabled = true,
                Name = ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REPLICATOR_HEALTH_NAME"),
                EvaluationSchedule = 60,
                OwnerId = set.OwnerId,
                ContainerId = set.ContainerId,
            };

            /// Replicator Servers Running and Processing
            IKPI serversKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicationServerKPI", true, ResourceText.GetString("REPLICATOR_KPI_STATUS_REPLICATOR_HEALTH_SERVERS_RUNNING_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IKPIResultantExpiryKPIConfiguration)serversKPI).MinutesUntilExpiry = (2 * Settings.GeneralSettings.KPIProcessingJobInterval) / 60000;
            // MinutesUntilExpiry is computed as twice the KPI processing job interval divided by
            // 60000. For an interval of 300000 the result is 600000 / 60000 = 10. Three KPIs in
            // this group use the same expression, so a change to it must be made in all three
            // places.
            childSet.Add(serversKPI);

            /// Local Replicator Service
            IKPI repServiceKPI = KPIFactory.CreateKPI("Brabefen.KPI.Common", "Brabefen.KPI.Common.ServiceStatusKPI", true, ResourceText.GetString("REPLICATOR_KPI_STATUS_REPLICATOR_HEALTH_REP_SERVICE_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IServiceControlManagerConfigurationKPI)repServiceKPI).ServiceName = "Brabefen Replicator Service ";
            ((IServiceControlManagerConfigurationKPI)repServiceKPI).FriendlyName = ResourceText.GetString("REPLICATOR_KPI_STATUS_REPLICATOR_HEALTH_REP_SERVICE_NAME");
            ((IServiceControlManagerConfigurationKPI)repServiceKPI).ExpectedState = ServiceControllerStatus.Running;
            ((IKPIResultantExpiryKPIConfiguration)repServiceKPI).MinutesUntilExpiry = (2 * Settings.GeneralSettings.KPIProcessingJobInterval) / 60000;
            // The service name is a literal string, and unlike the SharePoint services it does not
            // depend on the version. This check gets the same expiry expression as serversKPI.
            childSet.Add(repServiceKPI);

            /// Local Replicator Transport Service
            IKPI repTransportServiceKPI = KPIFactory.CreateKPI("Brabefen.KPI.Common", "Brabefen.KPI.Common.ServiceStatusKPI", true, ResourceText.GetString("REPLICATOR_KPI_STATUS_REPLICATOR_HEALTH_REP_TRANSPORT_SERVICE_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IServiceControlManagerConfigurationKPI)repTransportServiceKPI).ServiceName = "Brabefen Replicator Transport Service ";
            ((IServiceControlManagerConfigurationKPI)repTransportServiceKPI).FriendlyName = ResourceText.GetString("REPLICATOR_KPI_STATUS_REPLICATOR_HEALTH_REP_TRANSPORT_SERVICE_NAME");
            ((IServiceControlManagerConfigurationKPI)repTransportServiceKPI).ExpectedState = ServiceControllerStatus.Running;
            ((IKPIResultantExpiryKPIConfiguration)repTransportServiceKPI).MinutesUntilExpiry = (2 * Settings.GeneralSettings.KPIProcessingJobInterval) / 60000;
            // This is the third KPI with the two-interval expiry. The service name is again a
            // fixed literal and the expected state is Running.
            childSet.Add(repTransportServiceKPI);

            /// Replicator WSP Package Disk Space
            IKPI packageDiskSpaceKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.WebApplicationsPackageDiskSpaceKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_REPLICATOR_HEALTH_PACKAGE_DISK_SPACE_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((INumericalRangeKPI)packageDiskSpaceKPI).MinimumThreshold = (Int32)Settings.GeneralSettings.MinimumDiskSystemDiskSpace;
            ((INumericalRangeKPI)packageDiskSpaceKPI).MaximumThreshold = 10240;
            // The minimum comes from Settings.GeneralSettings.MinimumDiskSystemDiskSpace, cast to
            // Int32, so it follows the configured settings. The maximum stays fixed at 10240.
            childSet.Add(packageDiskSpaceKPI);

            /// Data DISK EventCaching Disk Space        
            IKPI dataFolderDiskSpaceKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ArchiveEventLogDiskSpaceKPI", true, ResourceText.GetString("REPLICATOR_KPI_STATUS_REPLICATOR_HEALTH_EVENT_LOG_DISK_SPACE_DATA_PATH_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((INumericalRangeKPI)dataFolderDiskSpaceKPI).MinimumThreshold = (Int32)Settings.GeneralSettings.MinimumDiskSystemDiskSpace;
            ((INumericalRangeKPI)dataFolderDiskSpaceKPI).MaximumThreshold = 10240;
            // This KPI uses the same settings-derived minimum and the same 10240 maximum as the
            // package disk space KPI above. A change to that setting moves both minimums together.
            childSet.Add(dataFolderDiskSpaceKPI);

            /// Replicator License Expiry
            IKPI replicatorLicenceKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicatorLicenseKPI", true, ResourceText.GetString("REPLICATOR_KPI_STATUS_REPLICATOR_HEALTH_LICENSE_EXPIRY_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((ILicenseConfigurationKPI)replicatorLicenceKPI).LicenseEvaluationMode = LicenseMode.LicenseExpiry;
            ((ILicenseConfigurationKPI)replicatorLicenceKPI).ExpirationWindow = 3;
            // The LicenseExpiry mode is given an ExpirationWindow of 3. The maintenance KPI below
            // uses the same ReplicatorLicenseKPI type and differs in mode and window.
            childSet.Add(replicatorLicenceKPI);

            /// Replicator License Maintenance
            IKPI replicatorLicenceMaintenanceKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicatorLicenseKPI", true, ResourceText.GetString("REPLICATOR_KPI_STATUS_REPLICATOR_HEALTH_LICENSE_MAINTENANCE_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((ILicenseConfigurationKPI)replicatorLicenceMaintenanceKPI).LicenseEvaluationMode = LicenseMode.LicenseMaintenance;
            ((ILicenseConfigurationKPI)replicatorLicenceMaintenanceKPI).ExpirationWindow = DEPLOYMENT_WAIT_TIME;
            // This KPI reuses ReplicatorLicenseKPI in LicenseMaintenance mode, and its window is
            // the class constant DEPLOYMENT_WAIT_TIME rather than a literal.
            childSet.Add(replicatorLicenceMaintenanceKPI);

            // This adds the replicator health group as the third entry of set.KPIs.
            set.KPIs.Add(childSet);


            // Local Package Status
            childSet = new KPISet()
            {
                Enabled = true,
                Name = ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_LOCAL_PACKAGE_STATUS_NAME"),
                EvaluationSchedule = 60,
                OwnerId = set.OwnerId,
                ContainerId = set.ContainerId,
            };

            /// Outbound Package Retry Count
            IKPI outboundRetryCountKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicationConnectionsQueueItemKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_LOCAL_PACKAGE_STATUS_PACKAGE_RETRY_COUNT_NAME_W_DIRECTION", ReplicationDirection.Outbound), false, childSet.OwnerId, childSet.ContainerId);
            ((IReplicationConnectionKPI)outboundRetryCountKPI).ReplicationDirection = ReplicationDirection.Outbound;
            ((INumericalRangeKPI)outboundRetryCountKPI).MaximumThreshold = 10;
            // The same resource key is used for the outbound and inbound retry counts; only the
            // ReplicationDirection argument passed to GetString differs. The direction is set on
            // the KPI too, and only a maximum of 10 is given.
            childSet.Add(outboundRetryCountKPI);

            /// Outbound Package Packaging Duration
            IKPI outboundPackagingDurationKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicationWorkItemsKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_LOCAL_PACKAGE_STATUS_OB_PACKAGING_STUCK_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IReplicationWorkItemKPI)outboundPackagingDurationKPI).Direction = ReplicationDirection.Outbound;
            ((INumericalRangeKPI)outboundPackagingDurationKPI).MinimumThreshold = 600;
            ((INumericalRangeKPI)outboundPackagingDurationKPI).MaximumThreshold = 3600;
            // The duration range is 600 to 3600. The inbound duration KPI below repeats the same
            // numbers with the direction flipped.
            childSet.Add(outboundPackagingDurationKPI);

            /// Outbound Package in error
            IKPI outboundErrorKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.WebApplicationsPackageStatusCountKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_LOCAL_PACKAGE_STATUS_OB_LOCAL_STATUS_ERROR_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IReplicationPackageKPI)outboundErrorKPI).ReplicationPackageStatusType = PackageStatusType.Local;
            ((IReplicationPackageKPI)outboundErrorKPI).ReplicationPackageStatus = PackageStatus.Error;
            ((IReplicationPackageKPI)outboundErrorKPI).ReplicationDirection = ReplicationDirection.Outbound;
            ((INumericalRangeKPI)outboundErrorKPI).MinimumThreshold = 1;
            ((INumericalRangeKPI)outboundErrorKPI).MaximumThreshold = 10;
            // An error status count on the Local status type with outbound direction, with a range
            // of 1 to 10. Its inbound counterpart below uses the same values.
            childSet.Add(outboundErrorKPI);

            /// Outbound Package warning
            IKPI outboundWarningKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.WebApplicationsPackageStatusCountKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_LOCAL_PACKAGE_STATUS_OB_LOCAL_STATUS_WARNINGS_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IReplicationPackageKPI)outboundWarningKPI).ReplicationPackageStatusType = PackageStatusType.Local;
            ((IReplicationPackageKPI)outboundWarningKPI).ReplicationPackageStatus = PackageStatus.Warning;
            ((IReplicationPackageKPI)outboundWarningKPI).ReplicationDirection = ReplicationDirection.Outbound;
            ((INumericalRangeKPI)outboundWarningKPI).MinimumThreshold = 101;
            // Warning counts set only a minimum of 101 and no maximum, unlike the error and
            // conflict counts, which use 1 to 10.
            childSet.Add(outboundWarningKPI);

            /// Inbound Package Retry Count
            IKPI inboundRetryCountKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicationConnectionsQueueItemKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_LOCAL_PACKAGE_STATUS_PACKAGE_RETRY_COUNT_NAME_W_DIRECTION", ReplicationDirection.Inbound), false, childSet.OwnerId, childSet.ContainerId);
            ((IReplicationConnectionKPI)inboundRetryCountKPI).ReplicationDirection = ReplicationDirection.Inbound;
            ((INumericalRangeKPI)inboundRetryCountKPI).MaximumThreshold = 10;
            // Mirrors the outbound retry count above, with Inbound passed both to the name lookup
            // and to the KPI's direction.
            childSet.Add(inboundRetryCountKPI);

            /// Inbound Package Processing Duration
            IKPI inboundPackagingDurationKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicationWorkItemsKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_LOCAL_PACKAGE_STATUS_IB_APPLYING_STUCK_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IReplicationWorkItemKPI)inboundPackagingDurationKPI).Direction = ReplicationDirection.Inbound;
            ((INumericalRangeKPI)inboundPackagingDurationKPI).MinimumThreshold = 600;
            ((INumericalRangeKPI)inboundPackagingDurationKPI).MaximumThreshold = 3600;
            // The variable is named for packaging, but the KPI is configured with the Inbound
            // direction and the applying-stuck resource key; the thresholds match the outbound
            // duration KPI.
            childSet.Add(inboundPackagingDurationKPI);

            /// Inbound Package in Error
            IKPI inboundErrorKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.WebApplicationsPackageStatusCountKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_LOCAL_PACKAGE_STATUS_IB_LOCAL_STATUS_ERROR_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IReplicationPackageKPI)inboundErrorKPI).ReplicationPackageStatusType = PackageStatusType.Local;
            ((IReplicationPackageKPI)inboundErrorKPI).ReplicationPackageStatus = PackageStatus.Error;
            ((IReplicationPackageKPI)inboundErrorKPI).ReplicationDirection = ReplicationDirection.Inbound;
            ((INumericalRangeKPI)inboundErrorKPI).MinimumThreshold = 1;
            ((INumericalRangeKPI)inboundErrorKPI).MaximumThreshold = 10;
            // Same error-count configuration as the outbound one, with only ReplicationDirection
            // changed to Inbound.
            childSet.Add(inboundErrorKPI);

            /// Inbound Package in Warning
            IKPI inboundWarningKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.WebApplicationsPackageStatusCountKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_LOCAL_PACKAGE_STATUS_IB_LOCAL_STATUS_WARNINGS_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IReplicationPackageKPI)inboundWarningKPI).ReplicationPackageStatusType = PackageStatusType.Local;
            ((IReplicationPackageKPI)inboundWarningKPI).ReplicationPackageStatus = PackageStatus.Warning;
            ((IReplicationPackageKPI)inboundWarningKPI).ReplicationDirection = ReplicationDirection.Inbound;
            ((INumericalRangeKPI)inboundWarningKPI).MinimumThreshold = 101;
            // The inbound warning count matches the outbound warning count: a minimum of 101 and
            // no maximum.
            childSet.Add(inboundWarningKPI);

            /// Inbound Package in Conflict
            IKPI inboundConflictKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.WebApplicationsPackageStatusCountKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_LOCAL_PACKAGE_STATUS_IB_LOCAL_STATUS_CONFLICTS_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IReplicationPackageKPI)inboundConflictKPI).ReplicationPackageStatusType = PackageStatusType.Local;
            ((IReplicationPackageKPI)inboundConflictKPI).ReplicationPackageStatus = PackageStatus.Conflict;
            ((IReplicationPackageKPI)inboundConflictKPI).ReplicationDirection = ReplicationDirection.Inbound;
            ((INumericalRangeKPI)inboundConflictKPI).MinimumThreshold = 1;
            ((INumericalRangeKPI)inboundConflictKPI).MaximumThreshold = 10;
            // The Conflict status is checked for the inbound direction only in this group, with
            // the same 1 to 10 range as the error counts.
            childSet.Add(inboundConflictKPI);

            /// ETA_Inbound_Packages
            IKPI inboundPackageETA = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.ReplicationConnectionsPackageETAKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_LOCAL_PACKAGE_STATUS_IB_PACKAGE_ETA_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IReplicationConnectionKPI)inboundPackageETA).ReplicationDirection = ReplicationDirection.Inbound;
            ((INumericalRangeKPI)inboundPackageETA).MaximumThreshold = 24 * 60; // 1 day
            // The maximum works out to 24 * 60 = 1440, and no minimum is set.
            childSet.Add(inboundPackageETA);

            // This adds the local package status group as the fourth entry of set.KPIs.
            set.KPIs.Add(childSet);



            // Global Package Status
            childSet = new KPISet()
            {
                Enabled = true,
                Name = ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_GLOBAL_STATUS_NAME"),
                EvaluationSchedule = 60,
                OwnerId = set.OwnerId,
                ContainerId = set.ContainerId,
            };

            //WSPV3 Global Error
            IKPI globalErrorKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.WebApplicationsPackageStatusCountKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_GLOBAL_STATUS_GLOBAL_STATUS_ERROR_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IReplicationPackageKPI)globalErrorKPI).ReplicationPackageStatusType = PackageStatusType.Global;
            ((IReplicationPackageKPI)globalErrorKPI).ReplicationPackageStatus = PackageStatus.Error;
            ((INumericalRangeKPI)globalErrorKPI).MinimumThreshold = 1;
            ((INumericalRangeKPI)globalErrorKPI).MaximumThreshold = 10;
            // The global counts set ReplicationPackageStatusType to Global and, unlike the local
            // ones, assign no ReplicationDirection. The error range is again 1 to 10.
            childSet.Add(globalErrorKPI);

            //WSPV3 Global Warning
            IKPI globalWarningKPI = KPIFactory.CreateKPI("Lorvevex.Replicator", "Brabefen.Replicator.KPI.WebApplicationsPackageStatusCountKPI", true, ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_GLOBAL_STATUS_GLOBAL_STATUS_WARNINGS_NAME"), false, childSet.OwnerId, childSet.ContainerId);
            ((IReplicationPackageKPI)globalWarningKPI).ReplicationPackageStatusType = PackageStatusType.Global;
            ((IReplicationPackageKPI)globalWarningKPI).ReplicationPackageStatus = PackageStatus.Warning;
            ((INumericalRangeKPI)globalWarningKPI).MinimumThreshold = 101;
            // The global warning count follows the local warning pattern: a minimum of 101 and no
            // maximum.
            childSet.Add(globalWarningKPI);

            // This adds the global package status group as the fifth and last entry of set.KPIs.
            // The method returns nothing, so callers reach the result only through AllKPISets.
            set.KPIs.Add(childSet);
        }
    }
}
