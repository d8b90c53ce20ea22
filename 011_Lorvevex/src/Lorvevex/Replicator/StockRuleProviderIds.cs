/*
 * Keeps a fixed ID, display name, user-control name and UI order for each of six stock rule
 * conditions and six stock rule actions, and registers them on a publish server. The static
 * constructor fills every field before the class is first used. AddStockProviders reads these
 * fields and adds each provider whose ID the server's RuleProviders lookup does not return.
 * Conditions and actions each number their UI order from 1 to 6 separately.
 */
using Lorvevex.Replicator.Rules;
using Brabefen.Replicator.Interfaces;
using System;
namespace Lorvevex.Replicator
{

    public sealed class StockRuleProviderIds
    {
        /// <summary>
        /// Skip action: AddStockProviders looks up and registers the provider under this ID, and
        /// passes the name, user control and UI order to Add along with it.
        /// </summary>
        public static System.Guid ruleActionSkipId;
        public static string ruleActionSkipName;
        public static string ruleActionSkipUserControl;
        public static int ruleActionSkipUIOrder;

        /// <summary>
        /// Skip-and-delete action, the only stock provider registered with Local scope; its
        /// direction is Outbound.
        /// </summary>
        public static System.Guid ruleActionSkipAndDeleteId;
        public static string ruleActionSkipAndDeleteName;
        public static string ruleActionSkipAndDeleteUserControl;
        public static int ruleActionSkipAndDeleteUIOrder;

        /// <summary>
        /// Change-classification action, registered for the Outbound direction only, with Both
        /// scope.
        /// </summary>
        public static System.Guid ruleActionChangeClassificationId;
        public static string ruleActionChangeClassificationName;
        public static string ruleActionChangeClassificationUserControl;
        public static int ruleActionChangeClassificiationUIOrder;

        /// <summary>
        /// Stop-rule-processing action. It takes UI order 6, last among the actions, although its
        /// fields are declared before the two redirect actions.
        /// </summary>
        public static Guid ruleActionStopRuleProcessingId;
        public static String ruleActionStopRuleProcessingName;
        public static String ruleActionStopRuleProcessingUserControl;
        public static int ruleActionStopRuleProcessingUIOrder;

        /// <summary>
        /// Redirect-by-lookup-list action, UI order 5 among the actions.
        /// </summary>
        public static Guid ruleActionOverrideDestinationByConfigId;
        public static String ruleActionOverrideDestinationByConfigName;
        public static String ruleActionOverrideDestinationByConfigUserControl;
        public static int ruleActionOverrideDestinationByConfigUIOrder;

        /// <summary>
        /// Redirect-to-selected-connections action, UI order 4 among the actions.
        /// </summary>
        public static Guid ruleActionOverrideDestinationId;
        public static String ruleActionOverrideDestinationName;
        public static String ruleActionOverrideDestinationUserControl;
        public static int ruleActionOverrideDestinationUIOrder;

        /// <summary>
        /// List-item-column condition, registered with RuleConditionListItemMetadataMatch as its
        /// type and given UI order 2 among the conditions.
        /// </summary>
        public static System.Guid ruleConditionListItemMetaDataId;
        public static string ruleConditionListItemMetaDataName;
        public static string ruleConditionListItemMetaDataUserControl;
        public static int ruleConditionListItemMetaDataUIOrder;

        /// <summary>
        /// List-name condition, first in the condition UI order and the first provider registered.
        /// </summary>
        public static System.Guid ruleConditionListMatchId;
        public static string ruleConditionListMatchName;
        public static string ruleConditionListMatchUserControl;
        public static int ruleConditionListMatchUIOrder;

        /// <summary>
        /// Content-type condition, UI order 3, although AddStockProviders registers it second,
        /// before the list-item-column condition.
        /// </summary>
        public static System.Guid ruleConditionContentTypeMatchId;
        public static string ruleConditionContentTypeMatchName;
        public static string ruleConditionContentTypeMatchUserControl;
        public static int ruleConditionContentTypeMatchUIOrder;

        /// <summary>
        /// Folder-path condition, UI order 4 among the conditions.
        /// </summary>
        public static System.Guid ruleConditionFolderMatchId;
        public static string ruleConditionFolderMatchName;
        public static string ruleConditionFolderMatchUserControl;
        public static int ruleConditionFolderMatchUIOrder;

        /// <summary>
        /// Maximum-file-size condition, registered with RuleConditionListItemFileSize as its type
        /// and given UI order 5.
        /// </summary>
        public static System.Guid ruleConditionMaxFileSizeId;
        public static string ruleConditionMaxFileSizeName;
        public static string ruleConditionMaxFileSizeUserControl;
        public static int ruleConditionMaxFileSizeUIOrder;

        /// <summary>
        /// File-extension condition, UI order 6, last among the conditions.
        /// </summary>
        public static System.Guid ruleConditionFileExtensionId;
        public static string ruleConditionFileExtensionName;
        public static string ruleConditionFileExtensionUserControl;
        public static int ruleConditionFileExtensionUIOrder;

        /// <summary>
        /// A static constructor runs once, before any static field is read or AddStockProviders is
        /// called, so every field holds its value by the time providers are registered. Some GUID
        /// strings are upper case and some lower case; Guid parsing ignores case, so either form
        /// gives the same value.
        /// </summary>
        static StockRuleProviderIds()
        {
            //Rule Action Skip IDs
            ruleActionSkipId = new Guid("a9ff9a63-ea9f-4ecb-a4e7-922d7fb362c5");
            // Action UI orders start at 1 here and run 2 to 6 through the next blocks, in the
            // order they are assigned.
            ruleActionSkipName = "Skip Event";
            ruleActionSkipUserControl = "RuleActionSkip_UC";
            ruleActionSkipUIOrder = 1;

            //Rule Action Skip Delete IDs
            ruleActionSkipAndDeleteId = new Guid("00217b13-efc9-4b28-a7da-7ed3c3802ce7");
            ruleActionSkipAndDeleteName = "Skip Event and Delete Item on Targets";
            ruleActionSkipAndDeleteUserControl = "RuleActionDeleteRemote_UC";
            ruleActionSkipAndDeleteUIOrder = 2;

            //Rule Action Change Classification IDs
            ruleActionChangeClassificationId = new Guid("d7c75d37-65a0-4e4b-9f8c-ec7ba2b94a1e");
            ruleActionChangeClassificationName = "Change Event Classification";
            ruleActionChangeClassificationUserControl = "RuleActionChangeClassification_UC";
            ruleActionChangeClassificiationUIOrder = 3;

            //Rule Action Override Destination IDs
            ruleActionOverrideDestinationId = new Guid("D492A020-D94E-11E0-B401-B9044824019B");
            ruleActionOverrideDestinationName = "Redirect to Selected Connections";
            ruleActionOverrideDestinationUserControl = "RuleActionOverrideDestination_UC";
            ruleActionOverrideDestinationUIOrder = 4;

            //Rule Action Override Destination By Config IDs
            ruleActionOverrideDestinationByConfigId = new Guid("0D7FEBBE-D94E-11E0-ACE9-F4034824019B");
            ruleActionOverrideDestinationByConfigName = "Redirect Using Lookup List";
            ruleActionOverrideDestinationByConfigUserControl = "RuleActionOverrideDestinationByConfig_UC";
            ruleActionOverrideDestinationByConfigUIOrder = 5;

            //Rule Action Stop Rule Processing IDs
            ruleActionStopRuleProcessingId = new Guid("291092F4-D94C-11E0-AC55-3E014824019B");
            ruleActionStopRuleProcessingName = "Stop Processing Rules";
            ruleActionStopRuleProcessingUserControl = "RuleActionStopRuleProcessing_UC";
            ruleActionStopRuleProcessingUIOrder = 6;
        
            //Rule Condition List Match IDs
            ruleConditionListMatchId = new Guid("F5256B2C-F999-11E0-90CD-DEAC4824019B");
            // Condition UI orders restart at 1, so an action and a condition can share the same
            // number.
            ruleConditionListMatchName = "List Name";
            ruleConditionListMatchUserControl = "RuleConditionList_UC";
            ruleConditionListMatchUIOrder = 1;

            //Rule Condition ListItemMetadata Match IDs
            ruleConditionListItemMetaDataId = new Guid("726e0fd2-c623-4fb5-aead-2df00ea1e5e2");
            ruleConditionListItemMetaDataName = "List Item Column";
            ruleConditionListItemMetaDataUserControl = "RuleConditionListItemMetadata_UC";
            ruleConditionListItemMetaDataUIOrder = 2;

            //Rule Condition ContentType Match IDs
            ruleConditionContentTypeMatchId = new Guid("11828E08-F99A-11E0-9FFF-F3AC4824019B");
            ruleConditionContentTypeMatchName = "List Item Content Type";
            ruleConditionContentTypeMatchUserControl = "RuleConditionContentType_UC";
            ruleConditionContentTypeMatchUIOrder = 3;

            //Rule Condition Folder Match IDs
            ruleConditionFolderMatchId = new Guid("7356CA60-9CBB-4B50-87CF-6BA78557D6AD");
            ruleConditionFolderMatchName = "Folder Path";
            ruleConditionFolderMatchUserControl = "RuleConditionFolderMatch_UC";
            ruleConditionFolderMatchUIOrder = 4;

            //Rule Condition File Size IDs
            ruleConditionMaxFileSizeId = new Guid("7B66292F-6F63-4B54-8DE0-978829C62541");
            ruleConditionMaxFileSizeName = "Maximum File Size";
            ruleConditionMaxFileSizeUserControl = "RuleConditionListItemFileSize_UC";
            ruleConditionMaxFileSizeUIOrder = 5;

            // RuleConditionListItemFileExtension
            ruleConditionFileExtensionId = new Guid("40A29F38-9F1D-4216-A7AF-D61D5523FF57");
            ruleConditionFileExtensionName = "List Item File Extension";
            ruleConditionFileExtensionUserControl = "RuleConditionListItemFileExtension_UC";
            ruleConditionFileExtensionUIOrder = 6;
        }

        /// <summary>
        /// For each of the twelve stock providers, asks the server's RuleProviders for its ID and
        /// adds the provider only when the lookup returns null. Providers already present are left
        /// untouched, including their names and orders, so changing a value in this class does not
        /// reach a server that already has that provider. Conditions are handled first, then
        /// actions.
        /// </summary>
        internal static void AddStockProviders(PublishServer PublishServer)
        {
            // Reused by every block to hold the provider just added so that Update can be called
            // on it. It is not returned.
            RuleProvider ruleProvider = null;

            // Every block passes, in order: the server's ID, the provider ID, Condition or Action,
            // the UI order, the name, an empty string, the provider class's full name from
            // typeof(...).ToString(), the direction, the scope, the rule mode and the user
            // control.
            if (PublishServer.RuleProviders.GetRuleProviderByID(ruleConditionListMatchId) == null)
            {
                ruleProvider = PublishServer.RuleProviders.Add(PublishServer.ID,
                    ruleConditionListMatchId,
                    RuleProvider.RuleProviderType.Condition,
                    ruleConditionListMatchUIOrder,
                    ruleConditionListMatchName,
                    string.Empty,
                    typeof(Lorvevex.Replicator.Rules.Conditions.RuleConditionListMatch).ToString(),
                    ReplicationDirection.Both,
                    RuleProvider.RuleProviderScope.Both,
                    Rule.RuleMode.Both,
                    ruleConditionListMatchUserControl);

                // Update is called only on a provider that this method has just added.
                ruleProvider.Update();
            }

            // Added second although its UI order is 3; the UI order argument, not the position of
            // this block, carries the order value.
            if (PublishServer.RuleProviders.GetRuleProviderByID(ruleConditionContentTypeMatchId) == null)
            {
                ruleProvider = PublishServer.RuleProviders.Add(PublishServer.ID,
                    ruleConditionContentTypeMatchId,
                    RuleProvider.RuleProviderType.Condition,
                    ruleConditionContentTypeMatchUIOrder,
                    ruleConditionContentTypeMatchName,
                    string.Empty,
                    typeof(Lorvevex.Replicator.Rules.Conditions.RuleConditionContentTypeMatch).ToString(),
                    ReplicationDirection.Both,
                    RuleProvider.RuleProviderScope.Both,
                    Rule.RuleMode.Both,
                    ruleConditionContentTypeMatchUserControl);

                ruleProvider.Update();
            }

            // Added third with UI order 2.
            if (PublishServer.RuleProviders.GetRuleProviderByID(ruleConditionListItemMetaDataId) == null)
            {
                ruleProvider = PublishServer.RuleProviders.Add(PublishServer.ID,
                    ruleConditionListItemMetaDataId,
                    RuleProvider.RuleProviderType.Condition,
                    ruleConditionListItemMetaDataUIOrder,
                    ruleConditionListItemMetaDataName,
                    string.Empty,
                    typeof(Lorvevex.Replicator.Rules.Conditions.RuleConditionListItemMetadataMatch).ToString(),
                    ReplicationDirection.Both,
                    RuleProvider.RuleProviderScope.Both,
                    Rule.RuleMode.Both,
                    ruleConditionListItemMetaDataUserControl);

                ruleProvider.Update();
            }

            if (PublishServer.RuleProviders.GetRuleProviderByID(ruleConditionFolderMatchId) == null)
            {
                ruleProvider = PublishServer.RuleProviders.Add(PublishServer.ID,
                    ruleConditionFolderMatchId,
                    RuleProvider.RuleProviderType.Condition,
                    ruleConditionFolderMatchUIOrder,
                    ruleConditionFolderMatchName,
                    string.Empty,
                    typeof(Lorvevex.Replicator.Rules.Conditions.RuleConditionFolderMatch).ToString(),
                    ReplicationDirection.Both,
                    RuleProvider.RuleProviderScope.Both,
                    Rule.RuleMode.Both,
                    ruleConditionFolderMatchUserControl);

                ruleProvider.Update();
            }

            if (PublishServer.RuleProviders.GetRuleProviderByID(ruleConditionMaxFileSizeId) == null)
            {
                ruleProvider = PublishServer.RuleProviders.Add(PublishServer.ID,
                    ruleConditionMaxFileSizeId,
                    RuleProvider.RuleProviderType.Condition,
                    ruleConditionMaxFileSizeUIOrder,
                    ruleConditionMaxFileSizeName,
                    string.Empty,
                    typeof(Lorvevex.Replicator.Rules.Conditions.RuleConditionListItemFileSize).ToString(),
                    ReplicationDirection.Both,
                    RuleProvider.RuleProviderScope.Both,
                    Rule.RuleMode.Both,
                    ruleConditionMaxFileSizeUserControl);

                ruleProvider.Update();
            }

            // Last condition block; the action providers follow.
            if (PublishServer.RuleProviders.GetRuleProviderByID(ruleConditionFileExtensionId) == null)
            {
                ruleProvider = PublishServer.RuleProviders.Add(PublishServer.ID,
                    ruleConditionFileExtensionId,
                    RuleProvider.RuleProviderType.Condition,
                    ruleConditionFileExtensionUIOrder,
                    ruleConditionFileExtensionName,
                    string.Empty,
                    typeof(Lorvevex.Replicator.Rules.Conditions.RuleConditionListItemFileExtension).ToString(),
                    ReplicationDirection.Both,
                    RuleProvider.RuleProviderScope.Both,
                    Rule.RuleMode.Both,
                    ruleConditionFileExtensionUserControl);

                ruleProvider.Update();
            }
 
 
            // Action providers start here. All but two of them use Both for direction, scope and
            // rule mode.
            if (PublishServer.RuleProviders.GetRuleProviderByID(ruleActionSkipId) == null)
            {
                ruleProvider = PublishServer.RuleProviders.Add(PublishServer.ID,
                    ruleActionSkipId,
                    RuleProvider.RuleProviderType.Action,
                    ruleActionSkipUIOrder,
                    ruleActionSkipName,
                    string.Empty,
                    typeof(Lorvevex.Replicator.Rules.Actions.RuleActionSkipEvent).ToString(),
                    ReplicationDirection.Both,
                    RuleProvider.RuleProviderScope.Both,
                    Rule.RuleMode.Both,
                    ruleActionSkipUserControl);

                ruleProvider.Update();
            }

            // Differs from the other stock providers by passing Outbound direction and Local
            // scope.
            if (PublishServer.RuleProviders.GetRuleProviderByID(ruleActionSkipAndDeleteId) == null)
            {
                ruleProvider = PublishServer.RuleProviders.Add(PublishServer.ID,
                    ruleActionSkipAndDeleteId,
                    RuleProvider.RuleProviderType.Action,
                    ruleActionSkipAndDeleteUIOrder,
                    ruleActionSkipAndDeleteName,
                    string.Empty,
                    typeof(Lorvevex.Replicator.Rules.Actions.RuleActionDeleteRemote).ToString(),
                    ReplicationDirection.Outbound,
                    RuleProvider.RuleProviderScope.Local,
                    Rule.RuleMode.Both,
                    ruleActionSkipAndDeleteUserControl);

                ruleProvider.Update();
            }

            // Outbound direction only, unlike the redirect and stop actions below, which keep
            // Both.
            if (PublishServer.RuleProviders.GetRuleProviderByID(ruleActionChangeClassificationId) == null)
            {
                ruleProvider = PublishServer.RuleProviders.Add(PublishServer.ID,
                    ruleActionChangeClassificationId,
                    RuleProvider.RuleProviderType.Action,
                    ruleActionChangeClassificiationUIOrder,
                    ruleActionChangeClassificationName,
                    string.Empty,
                    typeof(Lorvevex.Replicator.Rules.Actions.RuleActionChangeClassification).ToString(),
                    ReplicationDirection.Outbound,
                    RuleProvider.RuleProviderScope.Both,
                    Rule.RuleMode.Both,
                    ruleActionChangeClassificationUserControl);

                ruleProvider.Update();
            }

            // The two redirect actions are added here with orders 4 and 5, although their fields
            // are declared after the stop action's.
            if (PublishServer.RuleProviders.GetRuleProviderByID(ruleActionOverrideDestinationId) == null)
            {
                ruleProvider = PublishServer.RuleProviders.Add(PublishServer.ID,
                    ruleActionOverrideDestinationId,
                    RuleProvider.RuleProviderType.Action,
                    ruleActionOverrideDestinationUIOrder,
                    ruleActionOverrideDestinationName,
                    string.Empty,
                    typeof(Lorvevex.Replicator.Rules.Actions.RuleActionOverrideDestination).ToString(),
                    ReplicationDirection.Both,
                    RuleProvider.RuleProviderScope.Both,
                    Rule.RuleMode.Both,
                    ruleActionOverrideDestinationUserControl);

                ruleProvider.Update();
            }

            if (PublishServer.RuleProviders.GetRuleProviderByID(ruleActionOverrideDestinationByConfigId) == null)
            {
                ruleProvider = PublishServer.RuleProviders.Add(PublishServer.ID,
                    ruleActionOverrideDestinationByConfigId,
                    RuleProvider.RuleProviderType.Action,
                    ruleActionOverrideDestinationByConfigUIOrder,
                    ruleActionOverrideDestinationByConfigName,
                    string.Empty,
                    typeof(Lorvevex.Replicator.Rules.Actions.RuleActionOverrideDestinationByConfig).ToString(),
                    ReplicationDirection.Both,
                    RuleProvider.RuleProviderScope.Both,
                    Rule.RuleMode.Both,
                    ruleActionOverrideDestinationByConfigUserControl);

                ruleProvider.Update();
            }

            // Added last, matching its UI order of 6 among the actions.
            if (PublishServer.RuleProviders.GetRuleProviderByID(ruleActionStopRuleProcessingId) == null)
            {
                ruleProvider = PublishServer.RuleProviders.Add(PublishServer.ID,
                    ruleActionStopRuleProcessingId,
                    RuleProvider.RuleProviderType.Action,
                    ruleActionStopRuleProcessingUIOrder,
                    ruleActionStopRuleProcessingName,
                    string.Empty,
                    typeof(Lorvevex.Replicator.Rules.Actions.RuleActionStopRuleProcessing).ToString(),
                    ReplicationDirection.Both,
                    RuleProvider.RuleProviderScope.Both,
                    Rule.RuleMode.Both,
                    ruleActionStopRuleProcessingUserControl);

                ruleProvider.Update();
            }
        }
    }
}
