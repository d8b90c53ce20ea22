using System;
using System.ServiceProcess;
using System.Management;
using System.Configuration.Install;
using System.Collections.Generic;

using Microsoft.SharePoint.Administration;

using Lorvevex.Replicator;
using Brabefen.Replicator;

namespace Lorvevex.InstallationWizard
{
    /// <summary>
    /// Reads and changes the replication state of the farm's web applications through the
    /// SharePoint object model.
    /// </summary>
    public class ReplicatorSetupHelper
    {
        public ReplicatorSetupHelper()
        {
        }


        /// <summary>
        /// Builds one status entry per web application, leaving out Central Administration. The
        /// status codes are 1 (still checking), 2 (ok) and 4 (failed). With logFailures set, each
        /// failure is also written to the event log.
        /// </summary>
        public static List<ReplicatorWebAppStatus> GetWebAppInfo(bool logFailures)
        {
            List<ReplicatorWebAppStatus> returnValue = new List<ReplicatorWebAppStatus>();

            Lorvevex.Replicator.Replicator rep = new Lorvevex.Replicator.Replicator();
            EventLogHelper logger = new EventLogHelper();
            // Database creation is turned off while probing, so checking status never creates the
            // config database; it is turned back on before returning.
            rep.Settings.GeneralSettings.CreateDatabaseIfMissing = false;
            bool repDBD = true;

            //Verify the config DB exists and has been updated. If the table rows are over 0 then
            //the rest of the configuration will be verified.
            try
            {
                // No publish servers means nothing has been registered, so every app is reported
                // as not enabled.
                if(rep.PublishServers.Count < 1)
                {
                    repDBD = false;
                }
            }
            catch (System.Data.ConstraintException)
            {
                repDBD = false;
            }
            catch (System.Data.SqlClient.SqlException)
            {
                repDBD = false;
            }
            catch (Brabefen.Replicator.ReplicatorException)
            {
                repDBD = false;
            }

            // Loop through all installed web applications to retrieve their names and urls.
            // After that lookup the registered web app status.
            SPServiceCollection cols = Microsoft.SharePoint.Administration.SPFarm.Local.Services;
            foreach (SPService webSvc in cols)
            {
                if (webSvc is SPWebService)
                {
                    SPWebService svc = (SPWebService)webSvc;
                    foreach (SPWebApplication webApp in svc.WebApplications)
                    {
                        // Skip the central administration web application.
                        if(webApp.IsAdministrationWebApplication)
                        {
                            continue;
                        }

                        ReplicatorWebAppStatus appStatus = new ReplicatorWebAppStatus();
                        appStatus.Name = webApp.Name;
                        // The URL comes from the Default zone; EnableWebApps later looks up
                        // publishers by this same URL.
                        appStatus.Url = webApp.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
                        appStatus.Enabled = false;

                        if(repDBD)
                        {
                            try
                            {
                                // A lookup that throws counts as not enabled, not as an error.
                                appStatus.Enabled = rep.PublishServers.GetPublishServerByID(webApp.Id).Enabled;
                            }
                            catch (System.Data.SqlClient.SqlException)
                            {
                                appStatus.Enabled = false;
                            }
                            catch (Brabefen.Replicator.ReplicatorException)
                            {
                                appStatus.Enabled = false;
                            }
                            
                            if (appStatus.Enabled)
                            {
                                // Check the web.config has been updated.
                                Lorvevex.Replicator.Utilities.WEBMaintenance wm = new Lorvevex.Replicator.Utilities.WEBMaintenance();
                                // Both the Import and the Export directory must exist; if either
                                // is missing the app is marked 4.
                                if (wm.VirtualDirectoryExists(Environment.MachineName, webApp.Name, "_layouts/Lorvevex/Replicator/Import") &&
                                    wm.VirtualDirectoryExists(Environment.MachineName, webApp.Name, "_layouts/Lorvevex/Replicator/Export"))
                                {
                                    appStatus.VirtualDirectoriesCreated = 2;
                                }
                                else
                                {
                                    appStatus.VirtualDirectoriesCreated = WebAppSetupStatus.Failed;
                                    
                                    if (logFailures)
                                    {
                                        logger.LogError(appStatus.Url + " missing virtual directory.");
                                    }
                                }

                                //Registration complete that's the first part, second part we must verify that the deployment
                                //succeeded on the WebApp.
                                if (((SPPublishServer)rep.PublishServers.GetPublishServerByID(webApp.Id)).SolutionsDeployed())
                                {
                                    appStatus.SolutionDeployed = 2;
                                }
                                else
                                {
                                    //Check to see if the SP2010 Admin is checking the status, we only show condition still checking
                                    //during that window of time.
                                    if (CheckForDeploymentInProgress())
                                    {
                                        appStatus.SolutionDeployed = 1;
                                    }
                                    else
                                    {
                                        //The deployment checks have timed out.  Time to mark that as a failure.
                                        appStatus.SolutionDeployed = WebAppSetupStatus.Failed;
                                        if (logFailures)
                                        {
                                            logger.LogError(appStatus.Url + " solution deployment failed.");
                                        }
                                    }
                                }
                            }
                        }

                        returnValue.Add(appStatus);

                    } // for
                } // if
            } //foreach

            // Only reached when no exception escapes; an unhandled exception leaves
            // CreateDatabaseIfMissing false on this instance.
            rep.Settings.GeneralSettings.CreateDatabaseIfMissing = true;
            return returnValue;
        }

        /// <summary>
        /// Returns true while deployment may still be running. It is false only when the main
        /// solution exists and its job succeeded, and the UI solution is either absent or its job
        /// also succeeded.
        /// </summary>
        private static bool CheckForDeploymentInProgress()
        {
            bool returnValue;

            //Assume deployment is still completing
            returnValue = true;

            // The farm solution indexer is expected to return null for a solution that is not
            // installed, and the checks below allow for that.
            SPSolution repSol = SPFarm.Local.Solutions[SolutionIds.MainWebApp];
            SPSolution repUISol = SPFarm.Local.Solutions[SolutionIds.MainWebAppUI];

            //check the solution still exists
            if (repSol != null)
            {

                //check for job existance
                if (repSol.JobExists)
                {

                    //A job that has succeeded means the deployment is no longer in progress.
                    if (repSol.JobStatus == SPRunningJobStatus.Succeeded)
                    {
                        returnValue = false;
                    }
                }
            }

            // The UI solution is checked only once the main one has finished. A UI solution with
            // no job, or a job still running, sets the result back to in progress.
            if (!returnValue && repUISol != null)
            {
                returnValue = true;

                //check for job existance
                if (repUISol.JobExists)
                {

                    //A job that has succeeded means the deployment is no longer in progress.
                    if (repUISol.JobStatus == SPRunningJobStatus.Succeeded)
                    {
                        returnValue = false;
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Finds the publisher by URL or registers it. It then saves it as enabled with deployment
        /// off for that save, and turns deployment back on in memory without saving again.
        /// </summary>
        public static void EnableWebApps(ReplicatorWebAppStatus status)
        {
            Lorvevex.Replicator.Replicator rep = new Lorvevex.Replicator.Replicator();
            SPPublishServer publisher;

            try
            {
                publisher = (SPPublishServer)rep.PublishServers.GetPublishServerByURL(status.Url);
            }
            catch (Brabefen.Replicator.ReplicatorException)
            {
                // A failed URL lookup means the app is not registered yet. GetWebApp returns null
                // when no name matches.
                publisher = (SPPublishServer)rep.PublishServers.Add(GetWebApp(status.Name));
            }

            publisher.Enabled = true;
            publisher.DeploySolutions = false;
            publisher.Update();
            publisher.DeploySolutions = true;
        }

        /// <summary>
        /// Returns the first web application whose name matches exactly (case-sensitive), or null.
        /// </summary>
        private static SPWebApplication GetWebApp(string name)
        {
            // Loop through all installed web applications to retrieve their names and urls.
            // After that lookup the registered web app status.
            SPServiceCollection cols = Microsoft.SharePoint.Administration.SPFarm.Local.Services;
            SPWebApplication returnValue = null;

            foreach (SPService webSvc in cols)
            {
                if (webSvc is SPWebService)
                {
                    SPWebService svc = (SPWebService)webSvc;
                    foreach (SPWebApplication webApp in svc.WebApplications)
                    {
                        if (webApp.Name == name)
                        {
                            returnValue = webApp;
                            break;
                        }
                    }

                    if (returnValue != null)
                    {
                        break;
                    }
                }
            }

            return returnValue;
        }
    }
}
