/*
 * Defines a SharePoint timer job that removes the Export and Import virtual directories under
 * _layouts/Lorvevex/Replicator from one IIS site on the machine that runs it. The site name and
 * local admin credentials are kept in [Persisted] fields, with the password encrypted through
 * Security.EncryptMessage and decrypted by the LocalAdminPassword property. Execute can
 * impersonate the local admin account, runs the deletions with elevated privileges through
 * WEBMaintenance, and then reverts the impersonation. Unlike the job that adds the directories, it
 * works only on the site named by SourceWebSiteName, not on every zone of the web application.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Security.Permissions;
using Microsoft.SharePoint.Security;
using Microsoft.ApplicationBlocks.Data;
using System.DirectoryServices;
using System.Web;
using Lorvevex.Common;

namespace Lorvevex.Replicator.Features
{
    /// <summary>
    /// This class handles all access to Remove Replicator Data Folders Timer job information
    /// </summary>
    public class RemoveVirtualDirectoriesTimerJob : SPJobDefinition
    {
        #region Constants
        private const string EVENTLOG_PROBLEM_AREA = "RemoveVirtualDirectoriesTimerJob";
        private const string ERR_REMOVEVIRTUALDIRECTORIESTIMERJOBEXPORT = "Exception removing Replicator Data Folders Export virtual directory";
        private const string ERR_REMOVEWEBDIRECTORYTIMERJOBEXPORT = "Exception removing Replicator Data Folders Lorvevex web directory";
        private const string ERR_REMOVEVIRTUALDIRECTORIESTIMERJOBEIMPORT = "Exception removing Replicator Data Folders Import virtual directory";
        private const string ERR_REMOVEVIRTUALDIRECTORIESTIMERJOBSTARTED = "Preparing to remove Replicator Data Folders virtual directories - Started '{0}'";
        private const string ERR_REMOVEVIRTUALDIRECTORIESTIMERJOBFINISHED = "Preparing to remove Replicator Data Folders virtual directories - Finished '{0}'";

        private static string ERR_REMOVEVIRTUALDIRECTORIESTIMERJOBCON2 =     "Preparing to remove Replicator Data Folders virtual directories - Constructor(2) '{0}'" + Environment.NewLine +
                                                                            "Web Application Information: '{1}'";
        #endregion

        #region Instance Fields
        /// <summary>
        /// Names the IIS site whose directories are removed; it is passed to WEBMaintenance as
        /// given.
        /// </summary>
        [Persisted]
        private string _sourceWebSiteName = string.Empty;

        [Persisted]
        private string _localAdminUserName = string.Empty;

        /// <summary>
        /// Holds the encrypted password; read it through LocalAdminPassword to get plain text.
        /// </summary>
        [Persisted]
        private string _localAdminPassword = string.Empty;
        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor for RemoveVirtualDirectoriesTimerJob
        /// </summary>
        public RemoveVirtualDirectoriesTimerJob()
        {
        }

        /// <summary>
        /// Constructor with the SPWebApplication, the job name and the site settings
        /// </summary>
        /// <param name="webApp"></param>
        /// <param name="JobName"></param>
        public RemoveVirtualDirectoriesTimerJob(SPWebApplication webApp, string JobName, string SourceWebSiteName, string LocalAdminUsername, string LocalAdminPassword)
            : base(JobName, webApp, null, SPJobLockType.None)
        {
            // The base call registers the job with no lock. Execute uses Environment.MachineName,
            // so each server that runs the job removes the directories only from its own IIS.
            this._sourceWebSiteName = SourceWebSiteName;
            this._localAdminUserName = LocalAdminUsername;
            this._localAdminPassword = Lorvevex.Replicator.Utilities.Security.EncryptMessage(LocalAdminPassword);
        }

        #endregion

        #region Properties
        public string SourceWebSiteName
        {
            get { return _sourceWebSiteName; }
            set { _sourceWebSiteName = value; }
        }

        public string LocalAdminUserName
        {
            get { return _localAdminUserName; }
            set { _localAdminUserName = value; }
        }

        public string LocalAdminPassword
        {
            get { return Lorvevex.Replicator.Utilities.Security.DecryptMessage(_localAdminPassword); }
            set { _localAdminPassword = Lorvevex.Replicator.Utilities.Security.EncryptMessage(value); }
        }

        #endregion

        #region Private Methods
        public override void Execute(Guid targetInstanceId)
        {
            ReplicatorFeatureException.LogException(EVENTLOG_PROBLEM_AREA, string.Format(ERR_REMOVEVIRTUALDIRECTORIESTIMERJOBSTARTED, Title),
                                                                                       ReplicatorFeatureException.Level.Information);

            Impersonator imp = null;
            // Both values must be non-empty. If the logon fails, the exception is dropped and the
            // deletions run without impersonation.
            if (!string.IsNullOrEmpty(LocalAdminUserName) && !string.IsNullOrEmpty(LocalAdminPassword))
            {
                try
                {
                    imp = new Impersonator(LocalAdminUserName, LocalAdminPassword);
                }
                catch { }
            }

            try
            {
                // Placed inside the try so that the finally block reverts it whatever happens
                // next.
                if (imp != null) imp.ImpersonateUser();

                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    WEBMaintenance objWebMaintenance = new WEBMaintenance();

                    // Each deletion has its own catch, so a failure on Export still lets Import be
                    // tried. Failures are logged at Information level only.
                    try { objWebMaintenance.DeleteVirtualDirectory(Environment.MachineName, SourceWebSiteName, "_layouts/Lorvevex/Replicator/Export"); }
                    catch (Exception ex)
                    {
                        ReplicatorFeatureException.LogException(ex, EVENTLOG_PROBLEM_AREA, string.Format(ERR_REMOVEVIRTUALDIRECTORIESTIMERJOBEXPORT),
                                                                ReplicatorFeatureException.Level.Information);
                    }

                    try { objWebMaintenance.DeleteVirtualDirectory(Environment.MachineName, SourceWebSiteName, "_layouts/Lorvevex/Replicator/Import"); }
                    catch (Exception ex)
                    {
                        ReplicatorFeatureException.LogException(ex, EVENTLOG_PROBLEM_AREA, string.Format(ERR_REMOVEVIRTUALDIRECTORIESTIMERJOBEIMPORT),
                                                                ReplicatorFeatureException.Level.Information);
                    }
                });
            }
            finally
            {
                // There is no catch at this level. An error outside the two inner catches, such as
                // one from RunWithElevatedPrivileges, reaches the timer service after the revert,
                // and the Finished entry below is not written.
                if (imp != null) imp.RevertToPreviousIdentity();
            }

            ReplicatorFeatureException.LogException(EVENTLOG_PROBLEM_AREA, string.Format(ERR_REMOVEVIRTUALDIRECTORIESTIMERJOBFINISHED, Title),
                                                                                       ReplicatorFeatureException.Level.Information);
        }

        #endregion
    }
}
