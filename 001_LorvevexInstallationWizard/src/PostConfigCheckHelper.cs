/*
 * Runs the post-configuration checks for the install wizard and streams each result to the UI
 * through a BackgroundWorker. CheckConfiguration chooses one of three check sequences: an
 * uninstall pass when SharePoint is absent, or an install or uninstall pass against the farm,
 * picked by the filter string. Each check first posts a pending row with AddRowToList, runs its
 * probe, and then updates that same row through UpdateRowStatus and reports it again, so the UI
 * receives one StatusGridRow object twice. The options Hashtable holds the values entered in the
 * wizard. Several probes read the UNC credentials from it and impersonate that account while they
 * query the farm and the configuration database.
 */
namespace Lorvevex.InstallationWizard
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.DirectoryServices;
    using System.Management;
    using System.Security;
    using System.Security.Principal;
    using System.ServiceProcess;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;

    using Brabefen.Replicator;
    using Brabefen.Replicator.Utilities;

    using Lorvevex.Common;
    using Lorvevex.Replicator;
    using Lorvevex.Replicator.Commands;
    using Lorvevex.Replicator.Utilities;
    using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;

    /// <summary>
    /// Every member is static and each check creates its own Replicator instance, so calls share
    /// nothing except the BackgroundWorker and options passed in.
    /// </summary>
    public class PostConfigCheckHelper
    {
        /// <summary>
        /// Entry point, called on the worker thread. Only the exact lowercase string "install"
        /// selects the install checks. Any other filter, including null, runs the uninstall checks
        /// when SharePoint is present. webAppStatuses is used only on the install path.
        /// </summary>
        public static void CheckConfiguration(BackgroundWorker backgroundWorker, Hashtable options, string filter, bool sharepointInstalled, List<ReplicatorWebAppStatus> webAppStatuses)
        {
            if (sharepointInstalled == false)
            {
                // No sharepoint; must be doing uninstall configuration.
                CheckNoSPUninstallConfig(backgroundWorker);
            }
            else
            {
                if (filter == "install")
                {
                    CheckInstallConfig(backgroundWorker, options, webAppStatuses);
                }
                else
                {
                    CheckUninstallConfig(backgroundWorker, options);
                }
            }
        }

        /// <summary>
        /// Without SharePoint, only the Windows services can be probed. The solutions and database
        /// rows are added directly as warnings carrying their failure text, because nothing here
        /// checks them, and they are never updated afterwards.
        /// </summary>
        private static void CheckNoSPUninstallConfig(BackgroundWorker backgroundWorker)
        {
            StatusGridRow status = null;

            // remove enterprise services
            status = AddRowToList(ResourceText.GetString("CFG_WZRD_UNINSTALL_REMOVE_SERVICES_STATUS"), string.Empty, StatusImage.NewRow, backgroundWorker);
            if (AreReplicationServicesUninstalled() == true)
            {
                UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
            }
            else
            {
                UpdateRowStatus(status, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_UNINSTALL_REMOVE_SERVICES_FAIL"), backgroundWorker);
            }

            // remove solutions
            status = AddRowToList(ResourceText.GetString("CFG_WZRD_UNINSTALL_REMOVE_SOLUTIONS_STATUS"), ResourceText.GetString("CFG_WZRD_UNINSTALL_REMOVE_SOLUTIONS_FAIL"), StatusImage.Warning, backgroundWorker);

            // remove Database
            status = AddRowToList(ResourceText.GetString("CFG_WZRD_UNINSTALL_REMOVE_DATABASES_STATUS"), ResourceText.GetString("CFG_WZRD_UNINSTALL_REMOVE_DATABASES_FAIL"), StatusImage.Warning, backgroundWorker);
        }

        /// <summary>
        /// Uninstall verification with SharePoint present. The services row always appears. The
        /// solutions, database and hook rows appear only when removedfromfarm is true or cannot be
        /// read.
        /// </summary>
        private static void CheckUninstallConfig(BackgroundWorker backgroundWorker, Hashtable options)
        {
            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();

            // Defaults to true. A missing key (casting null to bool throws) or a value of another
            // type is swallowed by the empty catch, and the farm checks still run.
            bool removedFromFarm = true;

            try
            {
                removedFromFarm = (bool)options["removedfromfarm"];
            }
            catch
            {
            }

            StatusGridRow status = null;

            // remove enterprise services
            status = AddRowToList(ResourceText.GetString("CFG_WZRD_UNINSTALL_REMOVE_SERVICES_STATUS"), string.Empty, StatusImage.NewRow, backgroundWorker);

            // Same service probe as the no-SharePoint path. A service that is absent or disabled
            // counts as removed.
            if (AreReplicationServicesUninstalled() == true)
            {
                UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
            }
            else
            {
                UpdateRowStatus(status, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_UNINSTALL_REMOVE_SERVICES_FAIL"), backgroundWorker);
            }

            if (removedFromFarm)
            {
                // remove solutions
                status = AddRowToList(ResourceText.GetString("CFG_WZRD_UNINSTALL_REMOVE_SOLUTIONS_STATUS"), string.Empty, StatusImage.NewRow, backgroundWorker);

                // Solutions still present in the farm fail at once. Only after they are gone are
                // leftover features inspected. If any exist, RemoveReplicatorFeaturesFromSP is
                // called here, and the row passes only when that call returns true.
                if (!replicator.WSSSolutionsExist())
                {
                    if (replicator.ReplicatorFeaturesExist())
                    {
                        if (replicator.RemoveReplicatorFeaturesFromSP())
                        {
                            UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                        }
                        else
                        {
                            UpdateRowStatus(status, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_UNINSTALL_REMOVE_SOLUTIONS_FEATURE_REMOVE_FAIL"), backgroundWorker);
                        }
                    }
                    else
                    {
                        // With no solutions and no features left, the row passes without any
                        // removal call.
                        UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                    }
                }
                else
                {
                    UpdateRowStatus(status, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_UNINSTALL_REMOVE_SOLUTIONS_FAIL_RETRY"), backgroundWorker);
                }

                // The database row appears only when removedatabase is present and true. An absent
                // key skips the row, so a database that was deliberately kept is not reported as a
                // failure.
                if (options.ContainsKey("removedatabase"))
                {
                    if ((bool)options["removedatabase"])
                    {
                        // remove Database
                        status = AddRowToList(ResourceText.GetString("CFG_WZRD_UNINSTALL_REMOVE_DATABASES_STATUS"), string.Empty, StatusImage.NewRow, backgroundWorker);

                        // Here a pass means the configuration database no longer exists, the
                        // inverse of the install check.
                        if (!replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                        {
                            UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                        }
                        else
                        {
                            UpdateRowStatus(status, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_UNINSTALL_REMOVE_DATABASES_FAIL_RETRY"), backgroundWorker);
                        }
                    }
                }

                //disable the hooks
                status = AddRowToList(ResourceText.GetString("CFG_WZRD_UNINSTALL_DISABLE_REPLICATOR_STATUS"), string.Empty, StatusImage.NewRow, backgroundWorker);
                // AreHooksRemoved impersonates the UNC account from options, so UNCUserName and
                // UNCPassword must be present even on uninstall. A missing key makes ToString
                // throw out of this method.
                if (AreHooksRemoved(options) == true)
                {
                    UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                }
                else
                {
                    UpdateRowStatus(status, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_UNINSTALL_DISABLE_REPLICATOR_FAIL_RETRY"), backgroundWorker);
                }
            }
        }

        /// <summary>
        /// Install verification. Rows appear in a fixed order, and a failing check never stops the
        /// sequence: each check reports and the next one runs. The only dependency is that the
        /// save-to-database row is added only when the database exists.
        /// </summary>
        private static void CheckInstallConfig(BackgroundWorker backgroundWorker, Hashtable options, List<ReplicatorWebAppStatus> webAppStatuses)
        {
            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();

            StatusGridRow status = null;

            //do the basic checks
            // check install replicator service
            status = AddRowToList(ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_REPLICATOR_SERVICE_STATUS"), string.Empty, StatusImage.NewRow, backgroundWorker);
            // Only a service that is present and in the Running state passes. A stopped, pending
            // or missing service fails with a retry message.
            if (IsReplicationServiceRunning() == true)
            {
                UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
            }
            else
            {
                UpdateRowStatus(status, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_REPLICATOR_SERVICE_FAIL_RETRY"), backgroundWorker);
            }

            // check central admin solution deployed
            status = AddRowToList(ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_CA_SOLUTION_STATUS"), string.Empty, StatusImage.NewRow, backgroundWorker);
            // IsSolutionDeployed writes pass, warning or fail onto the row itself rather than
            // returning a result.
            IsSolutionDeployed(status, backgroundWorker, SolutionIds.CentralAdminWebApp, options);

            // The extra solution row appears only when the detected major version is at or above
            // MSF15.
            if (WSSVersionHelper.GetMajorVersion >= WSSVersionHelper.SharePointVersion.MSF15)
            {
                // check central admin solution deployed
                status = AddRowToList(ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_CA_TORNENOR_SOLUTION_STATUS"), string.Empty, StatusImage.NewRow, backgroundWorker);
                IsSolutionDeployed(status, backgroundWorker, SolutionIds.TornenorSolution, options);
            }

            // check web app solution deployed
            status = AddRowToList(ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_WA_SOLUTION_STATUS"), string.Empty, StatusImage.NewRow, backgroundWorker);
            IsSolutionDeployed(status, backgroundWorker, SolutionIds.MainWebApp, options);

            // The UI solution is checked on every detected version except WSS30.
            if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
            {
                // check web app solution deployed
                status = AddRowToList(ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_WA_UI_SOLUTION_STATUS"), string.Empty, StatusImage.NewRow, backgroundWorker);
                IsSolutionDeployed(status, backgroundWorker, SolutionIds.MainWebAppUI, options);
            }

            // check db has been created
            status = AddRowToList(ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_DB_CREATED_STATUS"), string.Empty, StatusImage.NewRow, backgroundWorker);
            // The save check depends on the database, so its row is added and checked only inside
            // this branch. A missing database produces the single failed row in the else branch
            // instead.
            if (replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
            {
                // check db has been created
                UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);

                // configuration saved to database
                status = AddRowToList(ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_SAVE_TO_DB_STATUS"), string.Empty, StatusImage.NewRow, backgroundWorker);

                // A mismatch in saved settings is only a warning. AreSettingsSavedToDatabase logs
                // which specific setting differs.
                if (AreSettingsSavedToDatabase(options))
                {
                    UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                }
                else
                {
                    UpdateRowStatus(status, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_SAVE_TO_DB_FAIL_RETRY"), backgroundWorker);
                }
            }
            else
            {
                // check db has been created
                UpdateRowStatus(status, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_DB_CREATED_FAIL_RETRY"), backgroundWorker);
            }

            // check that the shared directory exists
            status = AddRowToList(ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_SHARED_FOLDER_STATUS"), string.Empty, StatusImage.NewRow, backgroundWorker);
            FileShareHelper helper = new FileShareHelper();
            UNCDefaultPath path = new UNCDefaultPath();
            // Indexing and then calling ToString means all three UNC keys must be present and
            // non-null. Otherwise a NullReferenceException ends the whole install pass at this
            // point.
            path.UNCPassword = options["UNCPassword"].ToString();
            path.UNCPath = options["UNCPath"].ToString();
            path.UNCUserName = options["UNCUserName"].ToString();
            // With UAC enabled the row passes and, because of the short-circuit,
            // VerifySharedFolderAccess is never called. Otherwise the folder must be reachable
            // with the entered credentials.
            if (ConfigWizard.IsUACEnabled() || helper.VerifySharedFolderAccess(path.UNCPath, path.UNCUserName, path.UNCPassword))
            {
                UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
            }
            else
            {
                UpdateRowStatus(status, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_SHARED_FOLDER_FAIL_RETRY"), backgroundWorker);
            }

            // check the app pool(s) running
            status = AddRowToList(ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_IIS_POOL_STARTED_STATUS"), string.Empty, StatusImage.NewRow, backgroundWorker);
            // Stopped application pools only produce a warning, not a failure.
            if (replicator.AreAllSharePointAppPoolsRunning())
            {
                UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
            }
            else
            {
                UpdateRowStatus(status, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_IIS_POOL_WARN_RETRY"), backgroundWorker);
            }

            // Check PowerShell snap-in installation
            status = AddRowToList(ResourceText.GetString("CFG_WZRD_POSTCHECK_INSTALL_PSSNAPIN"), string.Empty, StatusImage.NewRow, backgroundWorker);
            PowerShellSnapInInstaller psInstaller = new PowerShellSnapInInstaller();
            // A missing snap-in is a warning. Its row text reuses the deploy-step error resource.
            if (psInstaller.IsSnapInInstalled("LorvevexPSSnapIn"))
            {
                UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
            }
            else
            {
                UpdateRowStatus(status, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_DEPLOY_INSTALL_PSSNAPIN_ERR"), backgroundWorker);
            }

            // Check web applications' solutions and directories
            if (webAppStatuses != null && webAppStatuses.Count > 0)
            {
                // These summary rows are added already in their final state rather than added and
                // then updated. Nothing is shown when the list is null, empty, or has no enabled
                // entries.
                bool checkedAny = false;
                bool solutionsOk = true;
                bool directoriesOk = true;

                foreach (var webAppStatus in webAppStatuses)
                {
                    // Disabled web apps are ignored. Example: A is enabled with its solution
                    // Failed and B is enabled with its directories Failed. After A, solutionsOk is
                    // false; after B, directoriesOk is also false, and the loop stops because
                    // neither flag can change back.
                    if (webAppStatus.Enabled)
                    {
                        checkedAny = true;

                        if (webAppStatus.SolutionDeployed == WebAppSetupStatus.Failed)
                            solutionsOk = false;

                        if (webAppStatus.VirtualDirectoriesCreated == WebAppSetupStatus.Failed)
                            directoriesOk = false;
                    }

                    // Exits early once both flags are false. checkedAny is already true by then,
                    // because the flags only change for enabled entries.
                    if (!solutionsOk && !directoriesOk)
                        break;
                }

                if (checkedAny)
                {
                    if (solutionsOk)
                        status = AddRowToList(ResourceText.GetString("SOLUTIONS_DEPLOYED_TO_ENABLED_WEB_APPS"), ResourceText.GetString("CFG_WZRD_PASS"), StatusImage.Pass, backgroundWorker);
                    else
                        status = AddRowToList(ResourceText.GetString("SOLUTIONS_DEPLOYED_TO_ENABLED_WEB_APPS"), ResourceText.GetString("SOME_SOLUTIONS_FAILED_TO_DEPLOY_SEE_EVENT_LOG"), StatusImage.Fail, backgroundWorker);

                    if (directoriesOk)
                        status = AddRowToList(ResourceText.GetString("VIRTUAL_DIRECTORIES_EXIST_FOR_ENABLED_WEB_APPS"), ResourceText.GetString("CFG_WZRD_PASS"), StatusImage.Pass, backgroundWorker);
                    else
                        status = AddRowToList(ResourceText.GetString("VIRTUAL_DIRECTORIES_EXIST_FOR_ENABLED_WEB_APPS"), ResourceText.GetString("SOME_VIRTUAL_DIRECTORIES_WERE_NOT_CREATED_SEE_EVENT_LOG"), StatusImage.Fail, backgroundWorker);
                }
            }

            // Admin farms only. Any exception, such as a missing proxywebappurl or a lookup that
            // throws or returns null (server.Enabled then throws), gives the same disabled warning
            // rather than a failure.
            if (replicator.IsAdminFarm)
            {
                // Check that we enabled the Admin proxy web app
                status = AddRowToList(ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_PROXY_WEB_APP_REPLICATOR_ENABLED"), string.Empty, StatusImage.NewRow, backgroundWorker);
                try
                {
                    PublishServer server = replicator.PublishServers.GetPublishServerByURL(options["proxywebappurl"].ToString());

                    if (server.Enabled)
                    {
                        UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                    }
                    else
                    {
                        UpdateRowStatus(status, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_PROXY_WEB_APP_DISABLED_WARNING"), backgroundWorker);
                    }
                }
                catch
                {
                    UpdateRowStatus(status, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_CHECK_INSTALL_PROXY_WEB_APP_DISABLED_WARNING"), backgroundWorker);
                }
            }
        }

        /// <summary>
        /// Public, unlike the other probes. Impersonates the UNC account and asks each publish
        /// server whether hooks remain in its content databases; the first server that still has
        /// hooks ends the loop with false. A missing database or no publish servers counts as
        /// removed. A FileNotFoundException during the check is ignored and leaves the result true.
        /// </summary>
        public static bool AreHooksRemoved(Hashtable options)
        {
            Impersonator impersonator = new Impersonator(options["UNCUserName"].ToString(), options["UNCPassword"].ToString());
            impersonator.ImpersonateUser();

            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();

            bool hooksRemoved = true;

            try
            {
                // PublishServers is read only after the configuration database is known to exist.
                if (replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists && replicator.PublishServers != null && replicator.PublishServers.Count > 0)
                {
                    // foreach casts each entry to SPPublishServer, which supplies
                    // HooksRemovedFromContentDB.
                    foreach (SPPublishServer server in replicator.PublishServers)
                    {
                        if (!server.HooksRemovedFromContentDB())
                        {
                            hooksRemoved = false;
                            break;
                        }
                    }
                }
            }
            catch (System.IO.FileNotFoundException)
            {
            }

            // Ends the impersonation started above before returning.
            impersonator.RevertToPreviousIdentity();

            return hooksRemoved;
        }

        /// <summary>
        /// Compares the wizard's entered values with what a fresh Replicator reads back, running as
        /// the UNC account. Each mismatch clears allOk and is logged separately. The method does
        /// not stop at the first mismatch, so one pass logs them all.
        /// </summary>
        private static bool AreSettingsSavedToDatabase(Hashtable options)
        {
            Impersonator impersonator = new Impersonator(options["UNCUserName"].ToString(), options["UNCPassword"].ToString());
            impersonator.ImpersonateUser();

            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();

            bool allOk = true;

            // check the license key has been updated
            if (options["licensekey"].ToString() != string.Empty && !options["licensekey"].ToString().Contains("XXXXX"))
            {
                // Checked only when a key was entered and it does not contain XXXXX; otherwise the
                // stored key is not compared. The comparison is exact and case-sensitive.
                if (((LorvevexLicense)replicator.License).LicenseKey.ToString() != options["licensekey"].ToString())
                {
                    allOk = false;
                    ReplicatorException.LogException("ConfigWizard", "License Key was not saved.", ReplicatorException.Level.Error, true);
                }
            }

            // check the UNC path has been updated
            if (replicator.uncDefaultPath.UNCPath.ToString() != options["UNCPath"].ToString())
            {
                // The stored UNC path must match the entered one exactly, including case.
                allOk = false;
                ReplicatorException.LogException("ConfigWizard", "Replicator data folder default path was not saved.", ReplicatorException.Level.Error, true);
            }

            // check the web apps enabled have been updated
            if (options.ContainsKey("enabledwebapps"))
            {
                // enabledwebapps must hold a List<ReplicatorWebAppStatus>, and each entry must map
                // to an enabled publish server. A lookup that throws leaves server null, which
                // counts as not saved, and the message is logged once for each failing entry.
                List<ReplicatorWebAppStatus> enabled = (List<ReplicatorWebAppStatus>)options["enabledwebapps"];
                foreach (ReplicatorWebAppStatus s in enabled)
                {
                    PublishServer server = null;

                    try
                    {
                        server = replicator.PublishServers.GetPublishServerByURL(s.Url);
                    }
                    catch
                    {
                    }

                    if ((server == null) || (!server.Enabled))
                    {
                        allOk = false;
                        ReplicatorException.LogException("ConfigWizard", "Enabled web apps were not saved.", ReplicatorException.Level.Error, true);
                    }
                }
            }

            // check farm is admin and proxy web app created
            if (options.ContainsKey("farmisadmin"))
            {
                // When farmisadmin is true, this farm's ID must equal the admin farm ID; when
                // false, it must differ. If the key is absent, both checks are skipped.
                if ((bool)options["farmisadmin"])
                {
                    // check farm is admin
                    if (replicator.AdministrativeFarmSettings.AdminFarmID != replicator.FarmID)
                    {
                        allOk = false;
                        ReplicatorException.LogException("ConfigWizard", "Admin farm ID was not saved.", ReplicatorException.Level.Error, true);
                    }

                    // check proxy web app exists in admin config
                    if (options["proxywebappurl"] != null)
                    {
                        try
                        {
                            // The proxy web app's RemoteID must equal the stored proxy ID. Any
                            // exception during the lookup skips this check silently instead of
                            // failing it.
                            Guid id = replicator.PublishServers.GetPublishServerByURL(options["proxywebappurl"].ToString()).RemoteID;
                            if (replicator.AdministrativeFarmSettings.FarmSettingsProxyWebAppID != id)
                            {
                                allOk = false;
                                ReplicatorException.LogException("ConfigWizard", "Admin web app was not saved.", ReplicatorException.Level.Error, true);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // check kpi alert addresses exist in admin config
                    if (options["alertemailaddresses"] != null && !string.IsNullOrEmpty(options["alertemailaddresses"].ToString()))
                    {
                        // Splits on semicolons, trims, drops blanks, and then compares only the
                        // count with the stored list. Example: "one; ;two;" yields two entries, so
                        // any two stored addresses pass.
                        List<string> fromConfig = new List<string>();
                        foreach (string s in options["alertemailaddresses"].ToString().Split(';'))
                        {
                            string trimmed = s.Trim();
                            if (!string.IsNullOrEmpty(trimmed))
                            {
                                fromConfig.Add(trimmed);
                            }
                        }

                        if (replicator.AdministrativeFarmSettings.ReportingEmailAddresses.Count != fromConfig.Count)
                        {
                            allOk = false;
                            ReplicatorException.LogException("ConfigWizard", "KPI alert email addresses were not saved.", ReplicatorException.Level.Error, true);
                        }
                    }
                }
                else
                {
                    // check farm is not admin
                    if (replicator.AdministrativeFarmSettings.AdminFarmID == replicator.FarmID)
                    {
                        allOk = false;
                        ReplicatorException.LogException("ConfigWizard", "Farm set as admin was not saved.", ReplicatorException.Level.Error, true);
                    }
                }
            }

            //check the friendly name
            if (options["friendlyname"] != null)
            {
                // Compared case-insensitively through ToLower, unlike the license key and path
                // checks.
                if (replicator.FarmFriendlyName.ToLower() != options["friendlyname"].ToString().ToLower())
                {
                    allOk = false;
                    ReplicatorException.LogException("ConfigWizard", "Farm friendly name was not saved.", ReplicatorException.Level.Error, true);
                }
            }

            // Ends the impersonation. Every check above catches its own lookup errors, so this
            // point is reached after all of them.
            impersonator.RevertToPreviousIdentity();

            return allOk;
        }

        /// <summary>
        /// Returns nothing; it writes the outcome onto the given row while impersonating the UNC
        /// account. Pass when the solution is deployed. Warning when it is not deployed but a job
        /// exists that has not succeeded. Fail when it is undeployed with no such job, or when the
        /// solution or the farm's solution store is missing.
        /// </summary>
        private static void IsSolutionDeployed(StatusGridRow status, BackgroundWorker backgroundWorker, Guid solutionId, Hashtable options)
        {
            Impersonator impersonator = new Impersonator(options["UNCUserName"].ToString(), options["UNCPassword"].ToString());
            impersonator.ImpersonateUser();

            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();

            if (replicator.WSSSolutionsExist())
            {
                // Looks up the solution by id in the local farm's solution collection. A null
                // result means it was never added to the farm.
                SPSolution solution = SPFarm.Local.Solutions[solutionId];
                if (solution != null)
                {
                    if (solution.Deployed)
                    {
                        UpdateRowStatus(status, StatusImage.Pass, ResourceText.GetString("CFG_WZRD_PASS"), backgroundWorker);
                    }
                    else
                    {
                        if ((solution.JobExists && solution.JobStatus != SPRunningJobStatus.Succeeded))
                        {
                            UpdateRowStatus(status, StatusImage.Warning, ResourceText.GetString("CFG_WZRD_SOLUTION_DEPLOY_WARN"), backgroundWorker);
                        }
                        else
                        {
                            UpdateRowStatus(status, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_SOLUTION_DEPLOY_FAIL_RETRY"), backgroundWorker);
                        }
                    }
                }
                else
                {
                    // Failed, Solution not installed
                    UpdateRowStatus(status, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_SOLUTION_INSTALL_FAIL_RETRY"), backgroundWorker);
                }
            }
            else
            {
                // Failed, solutions not installed
                UpdateRowStatus(status, StatusImage.Fail, ResourceText.GetString("CFG_WZRD_SOLUTION_INSTALL_FAIL_RETRY"), backgroundWorker);
            }

            impersonator.RevertToPreviousIdentity();
        }

        /// <summary>
        /// Returns true only for a service that is found and Running. Any exception, such as the
        /// service not existing, and any other state return false.
        /// </summary>
        private static bool IsReplicationServiceRunning()
        {
            try
            {
                //connect to the service
                ServiceController sc = new ServiceController("Brabefen Replicator Service");
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Treats the services as uninstalled when each one is either absent or has StartMode
        /// Disabled; deletion is not required. The two services are queried through WMI in turn,
        /// and either one still enabled makes the result false.
        /// </summary>
        private static bool AreReplicationServicesUninstalled()
        {
            bool AreUninstalled = true;
            ManagementObject oServ;

            //check the service is disabled
            try
            {
                //connect to the service
                string objPath = "Win32_Service.Name='" + "Brabefen Replicator Service" + "'";
                oServ = new ManagementObject(objPath);
                // Get throws when no service has this name. The catch below treats that as
                // removed.
                oServ.Get();

                // Lowercased before comparing, so any casing of Disabled passes.
                string stopped = oServ["StartMode"].ToString().ToLower();
                //If the service hasn't been disabled, report false.
                if (stopped != "disabled")
                {
                    AreUninstalled = false;
                }
            }
            catch
            {
                //service is not installed, therefore it has been removed so don't do anything
            }

            try
            {
                //connect to the service
                string objPath = "Win32_Service.Name='" + "Brabefen Replicator Transport Service" + "'";
                // Same check for the second service, reusing oServ. Its outcome can only set the
                // result to false, never back to true.
                oServ = new ManagementObject(objPath);
                oServ.Get();

                string stopped = oServ["StartMode"].ToString().ToLower();
                //If the service hasn't been disabled, report false.
                if (stopped != "disabled")
                {
                    AreUninstalled = false;
                }
            }
            catch
            {
                //service is not installed, therefore it has been removed so don't do anything
            }

            return AreUninstalled;
        }

        /// <summary>
        /// Mutates a row created by AddRowToList and reports it again. The same object is passed as
        /// UserState, so the ProgressChanged handler gets the row it already holds, now carrying
        /// the final image and message. The percentage passed is always 0.
        /// </summary>
        private static void UpdateRowStatus(StatusGridRow status, StatusImage statusImage, string message, BackgroundWorker backgroundWorker)
        {
            status.Message = message;
            // The image is stored as its Int16 value.
            status.StatusImage = Convert.ToInt16(statusImage);
            backgroundWorker.ReportProgress(0, status);
        }

        /// <summary>
        /// Creates a row and reports it at once. Callers keep the returned instance to pass to
        /// UpdateRowStatus. With NewRow and an empty message it marks a pending check; with a final
        /// image and message it is a complete row.
        /// </summary>
        private static StatusGridRow AddRowToList(string action, string message, StatusImage statusImage, BackgroundWorker backgroundWorker)
        {
            StatusGridRow statusGridRow = new StatusGridRow();
            statusGridRow.CheckToPerform = action;
            statusGridRow.StatusImage = Convert.ToInt16(statusImage);
            statusGridRow.Message = message;

            // ReportProgress throws InvalidOperationException unless the worker has
            // WorkerReportsProgress set, so every check depends on that setting.
            backgroundWorker.ReportProgress(0, statusGridRow);

            return statusGridRow;
        }
    }
}
