/*
 * Looks up localized strings by key from the resource set named
 * Brabefen.Replicator.Resources.ResourceText in the executing assembly, creating the
 * ResourceManager on first use. Both GetString overloads return a visible placeholder of the form
 * [?:key] instead of throwing. A missing key, a missing resource set or a bad format string
 * therefore shows up in the text rather than as an exception. The nested Tags and IDs classes hold
 * key names as constants whose values equal their own names.
 */
using System;
using System.Text;

using System.Reflection;
using System.Resources;

namespace Lorvevex.Replicator.Utilities
{
    public class ResourceText
    {

        /// <summary>
        /// Shared by every caller; null until InitalizeResources runs, which either GetString
        /// overload triggers on its first call.
        /// </summary>
        private static System.Resources.ResourceManager _resourceManager = null;
        private ResourceText() { }

        /// <summary>
        /// Creates the resource manager for the string resources of the executing assembly.
        /// </summary>
        public static void InitalizeResources()
        {
            // GetExecutingAssembly resolves to the assembly that holds this class, so the resource
            // set must be embedded there; the manager is built without checking that it exists,
            // and a missing set only shows when a lookup throws.
            Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
            // Calling InitalizeResources again replaces the shared manager with a fresh one.
            _resourceManager = new ResourceManager("Brabefen.Replicator.Resources.ResourceText",a);

        }

        /// <summary>
        /// Gets a resource string based on a key, no arguments
        /// used when a format string isn't required.
        /// </summary>
        /// <param name="key">the key into the resource data</param>
        /// <returns>the string resource at the point in the table of the key</returns>
        public static string GetString(string key)
        {
            // Lazy creation means callers need not call InitalizeResources before the first
            // lookup.
            if (_resourceManager == null)
                InitalizeResources();
            try
            {
                // A null key or a missing resource set makes this call throw, which also ends in
                // the placeholder.
                string value = _resourceManager.GetString(key);
                // A null result means the key is absent; it is turned into an exception so the
                // single catch builds the placeholder, e.g. key FOO gives [?:FOO].
                if (value == null)
                    throw new Exception();
                else
                    return value;
            }
            catch
            {
                return string.Format("[?:{0}]", key);
            }
        }

        /// <summary>
        /// Gets a resource string based on a key 
        /// </summary>
        /// <param name="key">the key into the resource data</param>
        /// <param name="args">the data used to create a format string</param>
        /// <returns>the crafted string based on the format string found at the specified key</returns>
        public static string GetString(string key, params object[] args)
        {
            // A call with only a key binds to the one-argument overload, so this one runs when
            // format arguments are passed.
            if (_resourceManager == null)
                InitalizeResources();
            try
            {
                // The stored value is used as a composite format string for the arguments.
                string value = _resourceManager.GetString(key);
                if (value == null)
                    throw new Exception();
                else
                    return String.Format(value, args);
            }
            catch
            {
                // Format errors also land here: a value such as Copied {0} of {1} given only one
                // argument makes String.Format throw FormatException, so the caller gets [?:key]
                // and the arguments are dropped.
                return String.Format("[?:{0}]", key);
            }
        }


        /// <summary>
        /// Names of the string resources, for callers that name a key by constant.
        /// </summary>
        public static class Tags
        {
            /// <summary>
            /// Each constant's value is its own name, so GetString(Tags.X) looks up key X; the
            /// names must match the resource keys exactly or lookups return the placeholder.
            /// </summary>
            public const string CFG_WZRD_DEPLOY_ACTIVATE_LIC_ERR = "CFG_WZRD_DEPLOY_ACTIVATE_LIC_ERR";
            public const string CFG_WZRD_DEPLOY_ACTIVATE_LIC_MISSING_KEY = "CFG_WZRD_DEPLOY_ACTIVATE_LIC_MISSING_KEY";
            public const string CFG_WZRD_DEPLOY_ACTIVATE_LIC_ONLINE_EX = "CFG_WZRD_DEPLOY_ACTIVATE_LIC_ONLINE_EX";
            public const string CFG_WZRD_DEPLOY_ACTIVATE_OFFLINE_EX = "CFG_WZRD_DEPLOY_ACTIVATE_OFFLINE_EX";
            public const string CFG_WZRD_DEPLOY_DEPLOY_SOLUTIONS_ERR = "CFG_WZRD_DEPLOY_DEPLOY_SOLUTIONS_ERR";
            public const string CFG_WZRD_DEPLOY_DEPLOY_SOLUTIONS_PROGRESS_ERR = "CFG_WZRD_DEPLOY_DEPLOY_SOLUTIONS_PROGRESS_ERR";
            public const string CFG_WZRD_DEPLOY_INSTALL_PSSNAPIN_ERR = "CFG_WZRD_DEPLOY_INSTALL_PSSNAPIN_ERR";
            public const string CFG_WZRD_DEPLOY_INSTALL_REP_SVC_ERR = "CFG_WZRD_DEPLOY_INSTALL_REP_SVC_ERR";
            public const string CFG_WZRD_DEPLOY_INSTALL_REP_SVC_PROGRESS_ERR = "CFG_WZRD_DEPLOY_INSTALL_REP_SVC_PROGRESS_ERR";
            public const string CFG_WZRD_DEPLOY_INSTALL_REP_SVC_PROGRESS_START = "CFG_WZRD_DEPLOY_INSTALL_REP_SVC_PROGRESS_START";
            public const string CFG_WZRD_DEPLOY_INSTALL_REP_TRANSPORT_SVC_ERR = "CFG_WZRD_DEPLOY_INSTALL_REP_TRANSPORT_SVC_ERR";
            public const string CFG_WZRD_DEPLOY_INSTALL_REP_TRANSPORT_SVC_PROGRESS_ERR = "CFG_WZRD_DEPLOY_INSTALL_REP_TRANSPORT_SVC_PROGRESS_ERR";
            public const string CFG_WZRD_DEPLOY_INSTALL_REP_TRANSPORT_SVC_PROGRESS_START = "CFG_WZRD_DEPLOY_INSTALL_REP_TRANSPORT_SVC_PROGRESS_START";
            public const string CFG_WZRD_DEPLOY_REMOVE_HOOKS_ERR = "CFG_WZRD_DEPLOY_REMOVE_HOOKS_ERR";
            public const string CFG_WZRD_DEPLOY_RETRACT_SOLUTIONS_ERR = "CFG_WZRD_DEPLOY_RETRACT_SOLUTIONS_ERR";
            public const string CFG_WZRD_DEPLOY_RETRACT_SOLUTIONS_PROGRESS_ERR = "CFG_WZRD_DEPLOY_RETRACT_SOLUTIONS_PROGRESS_ERR";
            public const string CFG_WZRD_DEPLOY_SAVE_TO_DB_EX = "CFG_WZRD_DEPLOY_SAVE_TO_DB_EX";
            public const string CFG_WZRD_DEPLOY_SAVE_TO_DB_PROGRESS_START = "CFG_WZRD_DEPLOY_SAVE_TO_DB_PROGRESS_START";
            public const string CFG_WZRD_DEPLOY_START_SERVICES_PROGRESS_ERR = "CFG_WZRD_DEPLOY_START_SERVICES_PROGRESS_ERR";
            public const string CFG_WZRD_DEPLOY_UNINSTALL_REP_SVC_ERR = "CFG_WZRD_DEPLOY_UNINSTALL_REP_SVC_ERR";
            public const string CFG_WZRD_DEPLOY_UNINSTALL_REP_SVC_PROGRESS_ERR = "CFG_WZRD_DEPLOY_UNINSTALL_REP_SVC_PROGRESS_ERR";
            public const string CFG_WZRD_DEPLOY_UNINSTALL_REP_SVC_PROGRESS_START = "CFG_WZRD_DEPLOY_UNINSTALL_REP_SVC_PROGRESS_START";
            public const string CFG_WZRD_DEPLOY_UNINSTALL_REP_TRANSPORT_SVC_ERR = "CFG_WZRD_DEPLOY_UNINSTALL_REP_TRANSPORT_SVC_ERR";
            public const string CFG_WZRD_DEPLOY_UNINSTALL_REP_TRANSPORT_SVC_PROGRESS_ERR = "CFG_WZRD_DEPLOY_UNINSTALL_REP_TRANSPORT_SVC_PROGRESS_ERR";
            public const string CFG_WZRD_DEPLOY_UNINSTALL_REP_TRANSPORT_SVC_PROGRESS_START = "CFG_WZRD_DEPLOY_UNINSTALL_REP_TRANSPORT_SVC_PROGRESS_START";
            public const string REPLICATOR_SERVICE_DESCRIPTION = "REPLICATOR_SERVICE_DESCRIPTION";
            public const string REPLICATOR_TRANSPORT_SERVICE_DESCRIPTION = "REPLICATOR_TRANSPORT_SERVICE_DESCRIPTION";
        }

        /// <summary>
        /// Names of the string resources, for callers that name a key by constant.
        /// </summary>
        public static class IDs
        {
            /// <summary>
            /// Same rule as Tags: each value equals the constant name and must exist as a resource
            /// key, otherwise GetString returns [?:key].
            /// </summary>
            public const string DEFAULT_REPLICATION_GROUP_NAME = "DEFAULT_REPLICATION_GROUP_NAME";
            public const string ERR_PP_NOT_LICENSED = "ERR_PP_NOT_LICENSED";
            public const string ERR_UNABLE_TO_LOCATE_ASSEMBLY = "ERR_UNABLE_TO_LOCATE_ASSEMBLY";
            public const string ERR_UNABLE_TO_LOCATE_CLASS = "ERR_UNABLE_TO_LOCATE_CLASS";
            public const string ERR_WI_NOT_LICENSED = "ERR_WI_NOT_LICENSED";
            public const string GRP_CFG_SERVER_REPLICATION_MODE_UNSUPPORTED = "GRP_CFG_SERVER_REPLICATION_MODE_UNSUPPORTED";
            public const string INVALID_GROUP_NAME = "INVALID_GROUP_NAME";
            public const string SHAREPOINT_VERSION_NOT_MATCHING_MAXIMUM = "SHAREPOINT_VERSION_NOT_MATCHING_MAXIMUM";
            public const string SHAREPOINT_VERSION_NOT_MATCHING_MINIMUM = "SHAREPOINT_VERSION_NOT_MATCHING_MINIMUM";
        }
    }
}
