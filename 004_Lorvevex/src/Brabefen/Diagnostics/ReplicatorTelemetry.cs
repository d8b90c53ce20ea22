/*
 * Records product-usage events for a replication service. Each public static method stands for one
 * action and carries a PreEmptive Feature attribute with the same name as the method; its body
 * only writes the fixed line "Telemetry." plus that name through System.Diagnostics.Trace. Callers
 * invoke the method where the action happens; nothing is returned and no state is read or changed
 * here. Argument values reach the telemetry only through the attribute's
 * ExtendedKeyMethodArguments = "*" selection, because the bodies never reference them. The class
 * derives from Telemetry, so Init, Setup, InstanceId and OptIn are reachable through it, but no
 * method here checks them.
 */
using System;
using PreEmptive.Attributes;
using System.Diagnostics;

namespace Brabefen.Diagnostics
{
    /// <summary>
    /// Adds no fields or instance members and every member is static, so the class is used by name.
    /// Its inherited statics are the same single _instanceId and _optIn that Telemetry itself
    /// holds.
    /// </summary>
    public class ReplicatorTelemetry : Telemetry
    {
        #region Windows Service
        #region StartEngine
        /// <summary>
        /// Start and stop only write their trace line. Pairing StartEngine with StopEngine is up to
        /// the callers, since nothing here tracks whether an engine is running.
        /// </summary>
        [Feature("StartEngine")]
        public static void StartEngine()
        {
            // Trace.WriteLine sends the text to every listener in Trace.Listeners and is marked
            // Conditional("TRACE"). In a build without the TRACE symbol, this call and each one
            // like it below is removed, and the method does nothing at run time.
            Trace.WriteLine("Telemetry.StartEngine");
        }
        #endregion
        #region StopEngine
        [Feature("StopEngine")]
        public static void StopEngine()
        {
            Trace.WriteLine("Telemetry.StopEngine");
        }
        #endregion
        #region RegisterEngine
        /// <summary>
        /// The "*" value on ExtendedKeyMethodArguments selects all of the method's arguments for
        /// the attribute. Adding, removing or reordering parameters here or in the methods below
        /// changes what that selection covers.
        /// </summary>
        [Feature("RegisterEngine", ExtendedKeyMethodArguments = "*")]
        public static void RegisterEngine(String SharePointVersion)
        {
            // The trace line holds the feature name only; SharePointVersion is not written to it,
            // so trace output cannot show which version was passed.
            Trace.WriteLine("Telemetry.RegisterEngine");
        }
        #endregion
        #region UnregisterEngine
        [Feature("UnregisterEngine")]
        public static void UnregisterEngine()
        {
            Trace.WriteLine("Telemetry.UnregisterEngine");
        }
        #endregion
        #region LicenseRefresh
        /// <summary>
        /// LicenseRefresh and ManualLicenseRefresh have separate feature names and trace strings,
        /// so the two refresh paths are counted apart as long as each caller uses its own method.
        /// </summary>
        [Feature("LicenseRefresh")]
        public static void LicenseRefresh()
        {
            Trace.WriteLine("Telemetry.LicenseRefresh");
        }
        #endregion   
        #region ManualLicenseRefresh
        [Feature("ManualLicenseRefresh")]
        public static void ManualLicenseRefresh()
        {
            Trace.WriteLine("Telemetry.ManualLicenseRefresh");
        }
        #endregion
        #endregion
        #region Sharepoint App
        #region MonitorReplicator_Summary
        /// <summary>
        /// Each MonitorReplicator_* method is parameterless and writes "Telemetry." plus its own
        /// name. Because the prefix is "Telemetry." rather than the class name, searching trace
        /// output for "ReplicatorTelemetry" finds none of these lines.
        /// </summary>
        [Feature("MonitorReplicator_Summary")]
        public static void MonitorReplicator_Summary()
        {
            Trace.WriteLine("Telemetry.MonitorReplicator_Summary");
        }
        #endregion
        #region MonitorReplicator_Conflicts
        [Feature("MonitorReplicator_Conflicts")]
        public static void MonitorReplicator_Conflicts()
        {
            Trace.WriteLine("Telemetry.MonitorReplicator_Conflicts");
        }
        #endregion
        #region MonitorReplicator_History
        [Feature("MonitorReplicator_History")]
        public static void MonitorReplicator_History()
        {
            Trace.WriteLine("Telemetry.MonitorReplicator_History");
        }
        #endregion
        #region MonitorReplicator_Packages
        [Feature("MonitorReplicator_Packages")]
        public static void MonitorReplicator_Packages()
        {
            Trace.WriteLine("Telemetry.MonitorReplicator_Packages");
        }
        #endregion
        #region MonitorReplicator_Transfers
        [Feature("MonitorReplicator_Transfers")]
        public static void MonitorReplicator_Transfers()
        {
            Trace.WriteLine("Telemetry.MonitorReplicator_Transfers");
        }
        #endregion
        #region MonitorReplicator_WorkItems
        [Feature("MonitorReplicator_WorkItems")]
        public static void MonitorReplicator_WorkItems()
        {
            Trace.WriteLine("Telemetry.MonitorReplicator_WorkItems");
        }
        #endregion
        #region MonitorReplicator_KPIClick
        /// <summary>
        /// The only monitor event with an argument. KPIName goes only to the attribute's "*"
        /// selection; the trace line below omits it, so every call writes the same text whatever
        /// KPI name was passed.
        /// </summary>
        [Feature("MonitorReplicator_KPIClick", ExtendedKeyMethodArguments = "*")]
        public static void MonitorReplicator_KPIClick(String KPIName)
        {
            Trace.WriteLine("Telemetry.MonitorReplicator_KPIClick");
        }
        #endregion
        #region AppManagement_ConfigureWA
        /// <summary>
        /// Each AppManagement_* method is a separate parameterless feature with no argument
        /// selection on its attribute, so only the fact that the call happened is recorded.
        /// </summary>
        [Feature("AppManagement_ConfigureWA")]
        public static void AppManagement_ConfigureWA()
        {
            Trace.WriteLine("Telemetry.AppManagement_ConfigureWA");
        }
        #endregion
        #region AppManagement_ManageRepGroups
        [Feature("AppManagement_ManageRepGroups")]
        public static void AppManagement_ManageRepGroups()
        {
            Trace.WriteLine("Telemetry.AppManagement_ManageRepGroups");
        }
        #endregion
        #region AppManagement_ManageConnections
        [Feature("AppManagement_ManageConnections")]
        public static void AppManagement_ManageConnections()
        {
            Trace.WriteLine("Telemetry.AppManagement_ManageConnections");
        }
        #endregion
        #region AppManagement_ManageClassifications
        [Feature("AppManagement_ManageClassifications")]
        public static void AppManagement_ManageClassifications()
        {
            Trace.WriteLine("Telemetry.AppManagement_ManageClassifications");
        }
        #endregion
        #region AppManagement_ManageMapFamilies
        [Feature("AppManagement_ManageMapFamilies")]
        public static void AppManagement_ManageMapFamilies()
        {
            Trace.WriteLine("Telemetry.AppManagement_ManageMapFamilies");
        }
        #endregion
        #region AppManagement_MonitorReplicator
        /// <summary>
        /// Has its own feature name, distinct from every MonitorReplicator_* name above, so counts
        /// for this event and for those never merge.
        /// </summary>
        [Feature("AppManagement_MonitorReplicator")]
        public static void AppManagement_MonitorReplicator()
        {
            Trace.WriteLine("Telemetry.AppManagement_MonitorReplicator");
        }
        #endregion
        #region AppManagement_AboutReplicator
        [Feature("AppManagement_AboutReplicator")]
        public static void AppManagement_AboutReplicator()
        {
            Trace.WriteLine("Telemetry.AppManagement_AboutReplicator");
        }
        #endregion
        #endregion
        #region RepAdm
        #region Repadm_JobExecuted
        /// <summary>
        /// Repadm_JobExecuted and PowerShell_JobExecuted both take a jobName string but report
        /// under different feature names, which keeps the two entry points apart. A null jobName
        /// passes through without error because the body never touches it.
        /// </summary>
        [Feature("Repadm_JobExecuted", ExtendedKeyMethodArguments = "*")]
        public static void Repadm_JobExecuted(String jobName)
        {
            Trace.WriteLine("Telemetry.Repadm_JobExecuted");
        }
        #endregion
        #endregion
        #region PowerShell
        #region PowerShell_JobExecuted
        [Feature("PowerShell_JobExecuted", ExtendedKeyMethodArguments = "*")]
        public static void PowerShell_JobExecuted(String jobName)
        {
            Trace.WriteLine("Telemetry.PowerShell_JobExecuted");
        }
        #endregion
        #endregion
        #region Configuration
        #region Configuration_WebAppAdded
        /// <summary>
        /// All seven settings arrive as Booleans, so callers must reduce each one to true or false
        /// before the call. ReplicatorPassphraseSet, for example, can only carry a flag, never any
        /// passphrase text.
        /// </summary>
        [Feature("Configuration_WebAppAdded", ExtendedKeyMethodArguments = "*")]
        public static void Configuration_WebAppAdded(Boolean Enabled,
                                                     Boolean EnableDomainRemapping,
                                                     Boolean EnableUserRemappingTable,
                                                     Boolean ReplicatorPassphraseSet,
                                                     Boolean EnableEventCapture,
                                                     Boolean ProcessQueueItems,
                                                     Boolean ArchivingLog)
        {
            Trace.WriteLine("Telemetry.Configuration_WebAppAdded");
        }
        #endregion

        #region Configuration_WebAppUpdated
        /// <summary>
        /// Takes the same seven Booleans in the same order as Configuration_WebAppAdded. The two
        /// differ only in feature name and trace text, and that difference is what separates an
        /// update from an add.
        /// </summary>
        [Feature("Configuration_WebAppUpdated", ExtendedKeyMethodArguments = "*")]
        public static void Configuration_WebAppUpdated(Boolean Enabled,
                                                       Boolean EnableDomainRemapping,
                                                       Boolean EnableUserRemappingTable,
                                                       Boolean ReplicatorPassphraseSet,
                                                       Boolean EnableEventCapture,
                                                       Boolean ProcessQueueItems,
                                                       Boolean ArchivingLog)
        {
            Trace.WriteLine("Telemetry.Configuration_WebAppUpdated");
        }
        #endregion
        #region Configuration_ReplicationGroupAdded
        /// <summary>
        /// Unlike the update method below, this also takes ReplicationMode, so among these two
        /// events a group's mode is reported only when the group is added.
        /// </summary>
        [Feature("Configuration_ReplicationGroupAdded",
            ExtendedKeyMethodArguments = "*")]
        public static void Configuration_ReplicationGroupAdded(String ReplicationMode,
                                                        Boolean AddNewConnectionsToGroup,
                                                        Boolean CustomBindingEnabled,
                                                        Int32 NumConnectionsInGroup)
        {
            Trace.WriteLine("Telemetry.Configuration_ReplicationGroupAdded");
        }
        #endregion
        #region Configuration_ReplicationGroupUpdated
        /// <summary>
        /// NumConnectionsInGroup is an Int32 with no range check here, so zero or a negative count
        /// is passed on exactly as given.
        /// </summary>
        [Feature("Configuration_ReplicationGroupUpdated", ExtendedKeyMethodArguments = "*")]
        public static void Configuration_ReplicationGroupUpdated(Boolean AddNewConnectionsToGroup,
                                                          Boolean CustomBindingEnabled,
                                                          Int32 NumConnectionsInGroup)
        {
            Trace.WriteLine("Telemetry.Configuration_ReplicationGroupUpdated");
        }
        #endregion
        #region Configuration_ReplicationGroupRemoved
        /// <summary>
        /// This removal event and those for connections, classifications, map families and rules
        /// take no arguments, so nothing identifies which item was removed.
        /// </summary>
        [Feature("Configuration_ReplicationGroupRemoved")]
        public static void Configuration_ReplicationGroupRemoved()
        {
            Trace.WriteLine("Telemetry.Configuration_ReplicationGroupRemoved");
        }
        #endregion
        #region Configuration_ConnectionAdded
        /// <summary>
        /// All twenty arguments are positional and several neighbours share a type. Swapping
        /// OutboundEnabled and InboundEnabled, for example, still compiles but reports the two
        /// values reversed; named arguments at the call site avoid that. CompressionThreshold is
        /// the only Single among them.
        /// </summary>
        [Feature("Configuration_ConnectionAdded", ExtendedKeyMethodArguments = "*")]
        public static void Configuration_ConnectionAdded(String Transport,
                                                  String Protocol,
                                                  Boolean IgnoreRemoteCertificateValidationWarnings,
                                                  Int32 NumOfGroupsInConnection,
                                                  String ConflictAction,
                                                  Boolean ConflictEmailsEnabled,
                                                  String CompressionMethod,
                                                  Single CompressionThreshold,
                                                  String BitsMode,
                                                  Boolean KerberosEnabled,
                                                  String ReplicationMode,
                                                  Int32 MaxRetryCount,
                                                  String ReplicationMonitorUpdateLevel,
                                                  Boolean SecondaryUrlSet,
                                                  Boolean EventCaptureEnabled,
                                                  Boolean OutboundEnabled,
                                                  Boolean InboundEnabled,
                                                  Boolean EncryptionEnabled,
                                                  Int32 Priority,
                                                  Int32 ExpectedSpeed)
        {
            Trace.WriteLine("Telemetry.Configuration_ConnectionAdded");
        }
        #endregion
        #region Configuration_ConnectionUpdated
        /// <summary>
        /// Has the same twenty parameters in the same order as Configuration_ConnectionAdded.
        /// Changing one list without the other leaves the add and update events reporting different
        /// fields.
        /// </summary>
        [Feature("Configuration_ConnectionUpdated", ExtendedKeyMethodArguments = "*")]
        public static void Configuration_ConnectionUpdated(String Transport,
                                                    String Protocol,
                                                    Boolean IgnoreRemoteCertificateValidationWarnings,
                                                    Int32 NumOfGroupsInConnection,
                                                    String ConflictAction,
                                                    Boolean ConflictEmailsEnabled,
                                                    String CompressionMethod,
                                                    Single CompressionThreshold,
                                                    String BitsMode,
                                                    Boolean KerberosEnabled,
                                                    String ReplicationMode,
                                                    Int32 MaxRetryCount,
                                                    String ReplicationMonitorUpdateLevel,
                                                    Boolean SecondaryUrlSet,
                                                    Boolean EventCaptureEnabled,
                                                    Boolean OutboundEnabled,
                                                    Boolean InboundEnabled,
                                                    Boolean EncryptionEnabled,
                                                    Int32 Priority,
                                                    Int32 ExpectedSpeed)
        {
            Trace.WriteLine("Telemetry.Configuration_ConnectionUpdated");
        }
        #endregion
        #region Configuration_ConnectionRemoved
        [Feature("Configuration_ConnectionRemoved")]
        public static void Configuration_ConnectionRemoved()
        {
            Trace.WriteLine("Telemetry.Configuration_ConnectionRemoved");
        }
        #endregion
        #region Configuration_ClassificationAdded
        /// <summary>
        /// UseSecondaryUrl is the only detail recorded when a classification is added or updated.
        /// </summary>
        [Feature("Configuration_ClassificationAdded", ExtendedKeyMethodArguments = "*")]
        public static void Configuration_ClassificationAdded(Boolean UseSecondaryUrl)
        {
            Trace.WriteLine("Telemetry.Configuration_ClassificationAdded");
        }
        #endregion
        #region Configuration_ClassificationUpdated
        [Feature("Configuration_ClassificationUpdated", ExtendedKeyMethodArguments = "*")]
        public static void Configuration_ClassificationUpdated(Boolean UseSecondaryUrl)
        {
            Trace.WriteLine("Telemetry.Configuration_ClassificationUpdated");
        }
        #endregion
        #region Configuration_ClassificationRemoved
        [Feature("Configuration_ClassificationRemoved")]
        public static void Configuration_ClassificationRemoved()
        {
            Trace.WriteLine("Telemetry.Configuration_ClassificationRemoved");
        }
        #endregion
        #region Configuration_MapFamilyAdded
        /// <summary>
        /// Scope, DefaultClassification and ReplicationSchedule are strings, so the reported values
        /// are whatever text the caller supplies. Null is accepted because nothing here reads them.
        /// </summary>
        [Feature("Configuration_MapFamilyAdded", ExtendedKeyMethodArguments = "*")]
        public static void Configuration_MapFamilyAdded(Boolean Enabled, 
                                                        String Scope,
                                                        String DefaultClassification,
                                                        String ReplicationSchedule)
        {
            Trace.WriteLine("Telemetry.Configuration_MapFamilyAdded");
        }
        #endregion
        #region Configuration_MapFamilyUpdated
        [Feature("Configuration_MapFamilyUpdated", ExtendedKeyMethodArguments = "*")]
        public static void Configuration_MapFamilyUpdated(Boolean Enabled, 
                                                          String Scope,
                                                          String DefaultClassification,
                                                          String ReplicationSchedule)
        {
            Trace.WriteLine("Telemetry.Configuration_MapFamilyUpdated");
        }
        #endregion
        #region Configuration_MapFamilyRemoved
        [Feature("Configuration_MapFamilyRemoved")]
        public static void Configuration_MapFamilyRemoved()
        {
            Trace.WriteLine("Telemetry.Configuration_MapFamilyRemoved");
        }
        #endregion
        #region Configuration_MapUpdated
        /// <summary>
        /// Maps have only this update event here; the class has no add or remove event for a single
        /// map.
        /// </summary>
        [Feature("Configuration_MapUpdated", ExtendedKeyMethodArguments = "*")]
        public static void Configuration_MapUpdated(Boolean Enable, 
                                                    Boolean EnableChildren,
                                                    Boolean EnableColumnMatchingOnTitle)
        {
            Trace.WriteLine("Telemetry.Configuration_MapUpdated");
        }
        #endregion
        #region Configuration_RuleAdded
        /// <summary>
        /// Rule add and update carry only Scope and RuleMode as strings, in that order, so swapping
        /// them at a call site compiles but reports each value under the other's position.
        /// </summary>
        [Feature("Configuration_RuleAdded", ExtendedKeyMethodArguments = "*")]
        public static void Configuration_RuleAdded(String Scope,
                                            String RuleMode)
        {
            Trace.WriteLine("Telemetry.Configuration_RuleAdded");
        }
        #endregion
        #region Configuration_RuleUpdated
        [Feature("Configuration_RuleUpdated", ExtendedKeyMethodArguments = "*")]
        public static void Configuration_RuleUpdated(String Scope,
                                              String RuleMode)
        {
            Trace.WriteLine("Telemetry.Configuration_RuleUpdated");
        }
        #endregion
        #region Configuration_RuleRemoved
        [Feature("Configuration_RuleRemoved")]
        public static void Configuration_RuleRemoved()
        {
            Trace.WriteLine("Telemetry.Configuration_RuleRemoved");
        }
        #endregion
        #endregion
        #region ReplicateNow
        #region ReplicateNow
        /// <summary>
        /// ReplicateNow and ResetCustomizedMaps take no arguments; QueueReplication is the only
        /// method in this group that selects argument detail.
        /// </summary>
        [Feature("ReplicateNow")]
        public static void ReplicateNow()
        {
            Trace.WriteLine("Telemetry.ReplicateNow");
        }
        #endregion
        #region ResetCustomizedMaps
        [Feature("ResetCustomizedMaps")]
        public static void ResetCustomizedMaps()
        {
            Trace.WriteLine("Telemetry.ResetCustomizedMaps");
        }
        #endregion
        #region QueueReplication
        /// <summary>
        /// NumOfConnections is an Int32 with no bounds check here, so a count of 0 or a negative
        /// value goes to the attribute unchanged, alongside the IncludeChildMaps flag.
        /// </summary>
        [Feature("QueueReplication", ExtendedKeyMethodArguments = "*")]
        public static void QueueReplication(Boolean IncludeChildMaps,
                                     Int32 NumOfConnections)
        {
            Trace.WriteLine("Telemetry.QueueReplication");
        }
        #endregion
        #endregion
    }
}
