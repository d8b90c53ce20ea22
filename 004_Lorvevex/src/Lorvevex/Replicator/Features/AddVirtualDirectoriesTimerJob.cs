/*
 * Defines a SharePoint timer job that rebuilds two IIS virtual directories, Export and Import,
 * under _layouts/Lorvevex/Replicator for a web application. The constructor stores folder paths
 * and two sets of credentials in [Persisted] fields, encrypting both passwords with
 * Security.EncryptMessage. The Password and LocalAdminPassword properties decrypt on read and
 * encrypt on write, so callers always pass and receive plain text. Execute can log on as the local
 * admin account through Impersonator. It then runs with elevated privileges and, through
 * WEBMaintenance, deletes and recreates both directories for each IIS zone of the web application.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Security.Permissions;
using Microsoft.SharePoint.Security;
using Microsoft.ApplicationBlocks.Data;
using System.Collections.Generic;
using System.Web;
using Lorvevex.Common;

namespace Lorvevex.Replicator.Features
{
    /// <summary>
    /// This class handles all access to Add Replicator Data Folders Timer job information
    /// </summary>
    public class AddVirtualDirectoriesTimerJob : SPJobDefinition
    {
        #region Constants
        private const string EVENTLOG_PROBLEM_AREA = "AddVirtualDirectoriesTimerJob";
        private const string ERR_ADDVIRTUALDIRECTORIESTIMERJOBDELETE = "Exception removing Replicator Data Folders";
        private const string ERR_ADDVIRTUALDIRECTORIESTIMERJOBCREATE = "Exception adding Replicator Data Folders";
        private const string ERR_ADDVIRTUALDIRECTORIESTIMERJOBSTARTED = "Preparing to add Replicator Data Folders virtual directories - Started '{0}'";
        private const string ERR_ADDVIRTUALDIRECTORIESTIMERJOBFINISHED = "Preparing to add Replicator Data Folders virtual directories - Finished '{0}'";

        private static string ERR_ADDVIRTUALDIRECTORIESTIMERJOBCON2 = "Preparing to add Replicator Data Folders virtual directories - Constructor(2) '{0}'" + Environment.NewLine +
                                                                     "Web Application Information: '{1}'";
        #endregion

        #region Instance Fields
        /// <summary>
        /// Persisted fields are saved with the job definition so that Execute, run later by the
        /// timer service, sees the constructor's values.
        /// </summary>
        [Persisted]
        private string _sourceWebSiteName = string.Empty;

        [Persisted]
        private string _exportPath = string.Empty;

        [Persisted]
        private string _importPath = string.Empty;

        [Persisted]
        private string _userName = string.Empty;

        /// <summary>
        /// Holds the output of EncryptMessage, not the plain password; set it through the
        /// constructor or the Password property.
        /// </summary>
        [Persisted]
        private string _password = string.Empty;

        [Persisted]
        private string _localAdminUserName = string.Empty;

        [Persisted]
        private string _localAdminPassword = string.Empty;

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor for AddVirtualDirectoriesTimerJob
        /// </summary>
        public AddVirtualDirectoriesTimerJob()
        {
        }

        /// <summary>
        /// Constructor with the SPWebApplication, the job name and the folder settings
        /// </summary>
        /// <param name="webApp"></param>
        /// <param name="JobName"></param>
        public AddVirtualDirectoriesTimerJob(SPWebApplication webApp, string JobName, string SourceWebSiteName, string ExportPath, string ImportPath, string Username, string Password, string LocalAdminUsername, string LocalAdminPassword)
            : base(JobName, webApp, null, SPJobLockType.None)
        {
            this._sourceWebSiteName = SourceWebSiteName;
            this._exportPath = ExportPath;
            this._importPath = ImportPath;
            this._userName = Username;
            // Both passwords are stored encrypted, and the matching properties decrypt them again.
            this._password = Lorvevex.Replicator.Utilities.Security.EncryptMessage(Password);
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

        public string ExportPath
        {
            get { return _exportPath; }
            set { _exportPath = value; }
        }

        public string ImportPath
        {
            get { return _importPath; }
            set { _importPath = value; }
        }

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        public string Password
        {
            // Decrypts on every read; the plain value handed to WEBMaintenance in Execute comes
            // from here.
            get { return Lorvevex.Replicator.Utilities.Security.DecryptMessage(_password); }
            set { _password = Lorvevex.Replicator.Utilities.Security.EncryptMessage(value); }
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

        /// <summary>
        /// Recreates the Export and Import folders under _layouts/Lorvevex/Replicator in every IIS
        /// site of the web application, on this machine only. Because the lock type is None, each
        /// server that runs the job builds its own folders.
        /// </summary>
        public override void Execute(Guid targetInstanceId)
        {
            ReplicatorFeatureException.LogException(EVENTLOG_PROBLEM_AREA, string.Format(ERR_ADDVIRTUALDIRECTORIESTIMERJOBSTARTED, Title),
                                                    ReplicatorFeatureException.Level.Information);
            Impersonator imp = null;
            // Impersonation is used only when both local admin values are set. A failed logon is
            // swallowed and imp stays null, so the job carries on under its own account.
            if (!string.IsNullOrEmpty (LocalAdminUserName) && !string.IsNullOrEmpty (LocalAdminPassword)) {
                try {
                    imp = new Impersonator(LocalAdminUserName, LocalAdminPassword);
                } catch { }
            }

            try
            {
                // Impersonation starts inside the try, so the finally block below reverts it even
                // if the work throws.
                if (imp != null) imp.ImpersonateUser();

                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    WEBMaintenance objWebMaintenance = new WEBMaintenance();

                    // Makes one pass for each zone of the web application; ServerComment, the IIS
                    // site description, serves as the site name for WEBMaintenance.
                    foreach (KeyValuePair<SPUrlZone, SPIisSettings> kvp in WebApplication.IisSettings)
                    {
                        string sVirtualDirectoryName = string.Empty;
                        sVirtualDirectoryName = kvp.Value.ServerComment;

                        // Any deletion error is ignored, so a directory that does not exist yet
                        // does not stop the rebuild.
                        try { objWebMaintenance.DeleteVirtualDirectory(Environment.MachineName, sVirtualDirectoryName, "_layouts/Lorvevex/Replicator/Export"); }
                        catch { }

                        // Creation is not wrapped in its own catch: if it throws, the remaining
                        // zones are skipped and the outer catch logs the error.
                        objWebMaintenance.CreateVirtualDirectory(Environment.MachineName, sVirtualDirectoryName, "_layouts/Lorvevex/Replicator/Export", ExportPath, UserName, Password);

                        try { objWebMaintenance.DeleteVirtualDirectory(Environment.MachineName, sVirtualDirectoryName, "_layouts/Lorvevex/Replicator/Import"); }
                        catch { }

                        // Import is created as a BITS upload directory rather than a plain virtual
                        // directory, using the same account as Export.
                        objWebMaintenance.CreateBITSUploadDirectory(Environment.MachineName, sVirtualDirectoryName, "_layouts/Lorvevex/Replicator/Import", ImportPath, UserName, Password);
                    }

                    return;
                });
            }
            catch (Exception ex)
            {
                // string.Format with no arguments returns the message unchanged. The error is
                // logged at Error level and not rethrown, so Execute returns normally.
                ReplicatorFeatureException.LogException(ex, EVENTLOG_PROBLEM_AREA, string.Format(ERR_ADDVIRTUALDIRECTORIESTIMERJOBCREATE), ReplicatorFeatureException.Level.Error);
            }
            finally
            {
                if (imp != null) imp.RevertToPreviousIdentity();
            }

            // Written after a handled error as well as after success.
            ReplicatorFeatureException.LogException(EVENTLOG_PROBLEM_AREA, string.Format(ERR_ADDVIRTUALDIRECTORIESTIMERJOBFINISHED, Title),
                                                    ReplicatorFeatureException.Level.Information);

        }

        #endregion
    }
}
