using System;

namespace Lorvevex.Common
{
    /// <summary>
    /// Enum whose values reflect elements in a license file    
    /// </summary>
    public enum LicenseFeatureType
    {
        /// <summary>
        /// Values are implicit, counting from 0 in declaration order. Inserting or reordering
        /// members changes the number of every later feature, so new features go at the end.
        /// </summary>
        AdvancedPowershellSupport,
        AdvancedPowershellSupportManagementCommands,
        AllowImmediateReplication,
        UnrestrictedConnectionsPerWebApplication,
        ModifySharepointWorkflowSupport,
        SharepointWorkflowSupport,        
        AllowEventAuditTracking,
        AllowReplicationOfCapturedEvents,
        AllowUserRemapping,
        UnrestrictedReplicationInterval,
        AllowFasterScheduling,
        AllowMultiEngineSupport,
        UnrestrictedMapFamilyReplicationInternal,
        AllowCustomSiteBinding,
        SharepointLookAndFeelSupport,
        UnrestrictedProcessingThreads,
        ArchiveSettings,
        EnableBetaFeatures,
        SftpTransportTypeSupport,
        AllowSelectionOfPackageFormat,
        EnterpriseMonitoring,
        Legacy,
        AllowGenerationLegacyPackages,
        AllowDatabaseHooksMode,
        AllowO365Connection,
        SoftlockFeature,
        EncryptionOption,
        // Features the admin pages and commands check that no licence record lists: with no
        // entry in the licence's feature table, IsEnabledFeature refuses them.
        Adaptive,
        AdvancedReplicationGroups,
        CommandLine,
        DestinationRelativeUrl,
        FAR,
        FiltersAndFarmSettingsBulkUpload,
        MODULE_REPLICATOR_POLL,
        MODULE_REPLICATOR_REPLICATE_BITS,
        Parallel,
        ReplicationGroups,
        Rule_Actions_and_Conditions,
        SPSiteMigration,
        UdaListMonitoring,
        UnderMigration
    }
}
