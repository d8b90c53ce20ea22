/*
 * Removes, re-adds and redeploys the replicator's SharePoint solution packages across the farm,
 * and manages the timer jobs that carry out that work. DeployWSSSolutions runs under elevated
 * privileges and first clears pending replicator jobs through CleanupWSSJobs. For each package it
 * retracts and deletes any existing copy, adds the package file again from the execution folder,
 * and deploys it, either through the job built by InvokeDeploySolutionJob or through
 * SPSolution.Deploy. WaitForSolutionDeployment polls between the steps so that one step's timer
 * job has finished before the next step uses the same solution. The file also has helpers to
 * disable publish servers, give a version tag and test access to a shared folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Collections.ObjectModel;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Health;
using Microsoft.SharePoint.Utilities;

using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Portal.UserProfiles;

using Brabefen.Connections.SOM;
using Brabefen.Connections;
using Brabefen.Licensing;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Utilities;
using Brabefen.KPI;

using System.Data;
using System.Data.SqlClient;

using Lorvevex.Replicator.Utilities;
using Lorvevex.Common;
using Brabefen;
using Microsoft.Office.Excel.WebUI;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;

namespace Lorvevex.Replicator
{
    public partial class Replicator : ApplicationRoot
    {
        #region Public Methods

        /// <summary>
        /// Disables the replicator service
        /// </summary>
        public void DisableReplicator()
        {
            // Connection pooling is switched off before the servers are disabled. Each server is
            // saved with Update as soon as it is changed, so if one server fails, the servers
            // before it stay disabled and the exception reaches the caller.
            try
            {
                this.EnableConnectionPooling = false;
                foreach (PublishServer publishServer in this.PublishServers)
                {
                    publishServer.Enabled = false;
                    publishServer.Update();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Deploys Replicator WSS Solutions
        /// </summary>
        /// <param name="ExecutionPath">path to the Wss Pakage Files</param>
        /// <param name="WaitForDeployed">Boolean specifying if this should block until the solution is deployed</param>
        public void DeployWSSSolutions(string ExecutionPath, bool WaitForDeployed)
        {
            // Passes true for IncludeCASolution, so the Central Administration packages are always
            // handled on this overload.
            DeployWSSSolutions(ExecutionPath, WaitForDeployed, true);
        }

        /// <summary>
        /// gets the wss solution version string
        /// </summary>
        public static string WSSVersionString
        {
            // Maps the farm's major version to a tag. WSS30 gives "WSS30" and MSF40 gives "WSS40".
            // Every other value, including MSF15 and later, falls through to "MSF15".
            get
            {
                if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
                {
                    return "WSS30";
                }
                else if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.MSF40)
                {
                    return "WSS40";
                }
                else
                {
                    return "MSF15";
                }
            }
        }

        /// <summary>
        /// attempts to assert that <paramref name="userName"/> and <paramref name="password"/> have
        /// access to the shared folder specified in <paramref name="path"/>
        /// </summary>
        /// <param name="path">the path to test</param>
        /// <param name="userName">the username</param>
        /// <param name="password">the password</param>
        /// <returns></returns>
        public static bool VerifySharedFolderAccess(string path, string userName, string password)
        {
            // Returns false in three cases: impersonation cannot be set up, the directory is
            // missing, or creating or deleting the probe file throws. Any exception becomes false
            // rather than propagating.
            bool success = true;
            Lorvevex.Common.Impersonator i;
            try
            {
                i = new Lorvevex.Common.Impersonator(userName, password);
                i.ImpersonateUser();
            }
            catch
            {
                // This return happens before the second try block, so the finally block never
                // calls RevertToPreviousIdentity on an impersonator that failed to start.
                return false;
            }
            try
            {
                DirectoryInfo dirInfo = null;
                if (Directory.Exists(path))
                {
                    dirInfo = new DirectoryInfo(path);
                    // Write access is tested by creating an empty probe file of a unique name and
                    // deleting it again, so no existing file in the folder is touched.
                    string probeFile = dirInfo.FullName + "\\" + Guid.NewGuid().ToString("N") + ".tmp";
                    using (StreamWriter sw = File.CreateText(probeFile)) { }
                    File.Delete(probeFile);
                }
                else
                {
                    success = false;
                }
            }
            catch
            {
                success = false;
            }
            finally
            {
                // Runs on every path once impersonation has begun, so the calling thread gets its
                // own identity back even when the probe throws.
                i.RevertToPreviousIdentity();
            }
            return success;
        }

        /// <summary>
        /// Deploys Replicator WSS Solutions
        /// </summary>
        /// <param name="ExecutionPath">path to the Wss Pakage Files</param>
        /// <param name="WaitForDeployed">Boolean specifying if this should block until the solution is deployed</param>
        /// <param name="IncludeCASolution">boolean value specifying whether to include CA solutions.</param>
        public void DeployWSSSolutions(string ExecutionPath, bool WaitForDeployed, bool IncludeCASolution)
        {
            // The whole sequence runs as the application pool identity so that it can change
            // farm-level solutions and features. The packages are handled in a fixed order: main,
            // UI, site, Central Administration, then the Central Administration feature package.
            // Feature definitions are registered last because they depend on the deployed files.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_DEPLOYWSSSOLUTIONSSTARTED"), ReplicatorException.Level.Information, true);

                // Only used when manually deploying the solution
                if (ExecutionPath == string.Empty)
                {
                    // With an empty path, the folder of the running assembly is used as the source
                    // of the package files.
                    ExecutionPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }

                // Adds a trailing backslash so that package names can be appended directly. For
                // example, "C:\pkg" becomes "C:\pkg\". A null path is left as is, so the later
                // concatenations yield just the file name, which File.Exists resolves against the
                // current directory.
                if (ExecutionPath != null && ExecutionPath.Length > 0 && ExecutionPath[ExecutionPath.Length - 1] != '\\')
                {
                    ExecutionPath += "\\";
                }

                SPFarm farm = SPFarm.Local;

                if (farm != null)
                {
                    SPService wssJobSvc = farm.TimerService;
                    // Pending replicator jobs are removed before any retract or deploy is queued,
                    // so an older queued job cannot run against the solution while it is being
                    // replaced.
                    CleanupWSSJobs();

                    // The lookup by solution id returns null when the package is not in the farm
                    // solution store. In that case the retract and delete steps are skipped and
                    // only the add-and-deploy path runs.
                    SPSolution solution = farm.Solutions[SolutionIds.MainWebApp];
                    // Holds the IDs of the sites whose event receiver feature is removed below, so
                    // that the feature can be re-added on those same sites after the redeploy.
                    List<Guid> sidl = new List<Guid>();

                    Guid erFeatureID = SolutionIds.EventReceiverFeature;

                    if (solution != null)
                    {
                        if (solution.Deployed)
                        {
                            // Need to remove these features before the solution is retracted
                            // The event receiver might not be in the root site so need to loop over all sites
                            ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Upgrade " + SolutionIds.siteSolution, ExecutionPath + SolutionIds.siteSolution), ReplicatorException.Level.Information, true);
                            Collection<SPWebApplication> spWebApplications = solution.DeployedWebApplications;
                            foreach (SPWebApplication app in spWebApplications)
                            {
                                foreach (SPSite site in app.Sites)
                                {
                                    // Errors on a single site are swallowed so that one
                                    // unreachable site does not stop the feature removal on the
                                    // other sites.
                                    try
                                    {
                                        if (site.RootWeb.Features[erFeatureID] != null)
                                        {
                                            site.RootWeb.Features.Remove(erFeatureID);
                                            sidl.Add(site.ID);
                                        }
                                    }
                                    catch { }
                                }
                            }
                            if (spWebApplications != null)
                            {
                                // The retract is scheduled for now on every web application the
                                // solution is deployed to. The wait then blocks for up to five
                                // minutes so that Delete is not called while the retract job still
                                // exists.
                                solution.Retract(DateTime.Now, spWebApplications);
                                WaitForSolutionDeployment(solution.Id);
                            }
                            solution.Delete();
                            solution = null;
                        }
                        else
                        {
                            // A solution that is in the store but not deployed has nothing to
                            // retract, so it is deleted directly.
                            ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Delete " + SolutionIds.siteSolution, "0"), ReplicatorException.Level.Information, true);
                            solution.Delete();
                            solution = null;
                        }
                    }	// end if solution != null

                    // The package is only re-added when its file exists. If the file is missing, a
                    // solution that was just retracted and deleted stays absent, and the deploy
                    // block and feature reactivation below are skipped.
                    if (solution == null && File.Exists(ExecutionPath + SolutionIds.siteSolution))
                    {
                        farm.Solutions.Add(ExecutionPath + SolutionIds.siteSolution);
                        // The solution is read back from the store by id after Add, so the deploy
                        // steps work on the stored object.
                        solution = farm.Solutions[SolutionIds.MainWebApp];
                    }

                    if (solution != null)
                    {
                        SPWebService spWebSvc = SPWebService.ContentService;
                        // The deploy targets are Central Administration plus the web applications
                        // of publish servers that are enabled, valid and SharePoint-backed. If
                        // enumerating the servers throws, the error is swallowed and the
                        // collection keeps whatever was added before the failure.
                        Collection<SPWebApplication> spWebApplications = new Collection<SPWebApplication>();
                        spWebApplications.Add(SPAdministrationWebApplication.Local);
                        try
                        {
                            foreach (PublishServer pServer in this.PublishServers)
                            {
                                if (pServer is SPPublishServer)
                                {
                                    SPPublishServer spPServer = (SPPublishServer)pServer;
                                    if (pServer.Enabled && pServer.IsValid)
                                    {
                                        spWebApplications.Add(spPServer.SPWebApplication);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // Web applications the solution already lists as deployed are taken out,
                        // so a deploy is requested only for the ones still missing. If none
                        // remain, no deploy is queued.
                        foreach (SPWebApplication app in solution.DeployedWebApplications)
                        {
                            spWebApplications.Remove(app);
                        }
                        if (spWebApplications != null && spWebApplications.Count > 0)
                        {
                            ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Deploy " + SolutionIds.siteSolution, spWebApplications[0].Name), ReplicatorException.Level.Information, true);
                            // The reflection-based job targets all compatibility ranges. When it
                            // is unavailable, the public Deploy is scheduled two minutes ahead
                            // with the global-install and force flags set.
                            var deploySolutionJob = InvokeDeploySolutionJob(solution, spWebApplications, SharePointCompatibilityRange.AllVersions);
                            if (deploySolutionJob != null)
                            {
                                deploySolutionJob();
                            }
                            else
                            {
                                solution.Deploy(DateTime.Now.AddMinutes(2), true, spWebApplications, true);
                            }
                        }

                        // Reactivates the event receiver only on the sites it was removed from
                        // above. This runs once the deploy job has finished or the wait has
                        // timed out, and only if the feature definition is installed.
                        WaitForSolutionDeployment(solution.Id);
                        // Reactivation is skipped entirely when the feature definition is not
                        // installed. In that case the sites recorded in sidl keep the event
                        // receiver removed.
                        if (farm.FeatureDefinitions[erFeatureID] != null)
                        {
                            foreach (Guid sid in sidl)
                            {
                                using (SPSite site = new SPSite(sid))
                                {
                                    site.RootWeb.Features.Add(erFeatureID);
                                }
                            }
                        }

                    }	// end if solution != null after delete;

                    // The UI package is handled for every version except WSS30 and follows the
                    // same pattern as the main package. It has no event receiver handling, and its
                    // fallback deploy is scheduled three minutes ahead.
                    if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
                    {
                        solution = farm.Solutions[SolutionIds.MainWebAppUI];
                        if (solution != null)
                        {
                            if (solution.Deployed)
                            {
                                ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Upgrade " + SolutionIds.siteUISolution, ExecutionPath + SolutionIds.siteUISolution), ReplicatorException.Level.Information, true);
                                Collection<SPWebApplication> spWebApplications = solution.DeployedWebApplications;
                                if (spWebApplications != null)
                                {
                                    solution.Retract(DateTime.Now, spWebApplications);
                                    WaitForSolutionDeployment(solution.Id);
                                }
                                solution.Delete();
                                solution = null;
                            }
                            else
                            {
                                ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Delete " + SolutionIds.siteUISolution, "0"), ReplicatorException.Level.Information, true);
                                solution.Delete();
                                solution = null;
                            }
                        }

                        // As above, a missing UI package file leaves the solution null, so nothing
                        // is deployed for it.
                        if (solution == null && File.Exists(ExecutionPath + SolutionIds.siteUISolution))
                        {
                            farm.Solutions.Add(ExecutionPath + SolutionIds.siteUISolution);
                            solution = farm.Solutions[SolutionIds.MainWebAppUI];
                        }

                        if (solution != null)
                        {
                            SPWebService spWebSvc = SPWebService.ContentService;
                            Collection<SPWebApplication> spWebApplications = new Collection<SPWebApplication>();
                            spWebApplications.Add(SPAdministrationWebApplication.Local);
                            try
                            {
                                foreach (PublishServer pServer in this.PublishServers)
                                {
                                    if (pServer is SPPublishServer)
                                    {
                                        SPPublishServer spPServer = (SPPublishServer)pServer;
                                        if (pServer.Enabled && pServer.IsValid)
                                        {
                                            spWebApplications.Add(spPServer.SPWebApplication);
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                            foreach (SPWebApplication app in solution.DeployedWebApplications)
                            {
                                spWebApplications.Remove(app);
                            }
                            // Deploys only when at least one target web application is not yet
                            // deployed. The first remaining entry's name is used in the log
                            // message.
                            if (spWebApplications != null && spWebApplications.Count > 0)
                            {
                                ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Deploy " + SolutionIds.siteUISolution, spWebApplications[0].Name), ReplicatorException.Level.Information, true);
                                var deploySolutionJob = InvokeDeploySolutionJob(solution, spWebApplications, SharePointCompatibilityRange.AllVersions);
                                if (deploySolutionJob != null)
                                {
                                    deploySolutionJob();
                                }
                                else
                                {
                                    solution.Deploy(DateTime.Now.AddMinutes(3), true, spWebApplications, true);
                                }
                            }
                        }
                    }

                    // Sharepoint 2013  Site Solution (Parts of WSS, MOSS Solutions now need to be registered as part of wsp)
                    if (WSSVersionHelper.GetMajorVersion >= WSSVersionHelper.SharePointVersion.MSF15)
                    {
                        // The enclosing check is a >= comparison on the version enum, so this
                        // block also runs for any version ordered after MSF15. The package is
                        // removed in the same retract, wait and delete order used above.
                        solution = farm.Solutions[SolutionIds.TornenorSolution];
                        if (solution != null)
                        {
                            if (solution.Deployed)
                            {
                                ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Upgrade " + SolutionIds.tornenorSolution, ExecutionPath + SolutionIds.tornenorSolution), ReplicatorException.Level.Information, true);
                                Collection<SPWebApplication> spWebApplications = solution.DeployedWebApplications;
                                if (spWebApplications != null)
                                {
                                    solution.Retract(DateTime.Now, spWebApplications);
                                    WaitForSolutionDeployment(solution.Id);
                                }
                                solution.Delete();
                                solution = null;
                            }
                            else
                            {
                                ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Delete " + SolutionIds.tornenorSolution, "0"), ReplicatorException.Level.Information, true);
                                solution.Delete();
                                solution = null;
                            }
                        }

                        if (solution == null && File.Exists(ExecutionPath + SolutionIds.tornenorSolution))
                        {
                            // The solution object returned by Add is used directly here. Unlike
                            // the main packages, it is deployed only to the Central Administration
                            // web application.
                            solution = farm.Solutions.Add(ExecutionPath + SolutionIds.tornenorSolution);

                            Collection<SPWebApplication> webApps = new Collection<SPWebApplication>();
                            webApps.Add(SPAdministrationWebApplication.Local);

                            ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Deploy " + SolutionIds.tornenorSolution, webApps[0].Name), ReplicatorException.Level.Information, true);

                            // Requests the old-versions compatibility range. If the
                            // reflection-based job cannot be built, the public Deploy runs
                            // immediately instead.
                            var deploySolutionJob = InvokeDeploySolutionJob(solution, webApps, SharePointCompatibilityRange.OldVersions);
                            if (deploySolutionJob != null)
                            {
                                deploySolutionJob();
                            }
                            else
                            {
                                solution.Deploy(DateTime.Now, true, webApps, true);
                            }
                        }
                    }

                    // The Central Administration packages are only touched when the caller asks
                    // for them. When they are skipped, the waits and feature registration at the
                    // end still run.
                    if (IncludeCASolution)
                    {
                        solution = farm.Solutions[SolutionIds.CentralAdminWebApp];
                        if (solution != null)
                        {
                            // Before the retract, the feature is deactivated at the web service
                            // scope and its farm feature definition is removed, so that the
                            // retract does not take away files behind a feature that is still
                            // registered.
                            if (solution.Deployed)
                            {
                                //Need to retract the feature
                                if (SPWebService.ContentService.Features[FeatureIds.CentralAdminWebApp] != null)
                                {
                                    SPWebService.ContentService.Features.Remove(FeatureIds.CentralAdminWebApp);
                                }
                                if (SPFarm.Local.FeatureDefinitions[FeatureIds.CentralAdminWebApp] != null)
                                {
                                    SPFarm.Local.FeatureDefinitions.Remove(FeatureIds.CentralAdminWebApp);
                                }

                                ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Upgrade " + SolutionIds.caSolution, ExecutionPath + SolutionIds.caSolution), ReplicatorException.Level.Information, true);
                                Collection<SPWebApplication> spWebApplications = solution.DeployedWebApplications;
                                if (spWebApplications != null)
                                {
                                    solution.Retract(DateTime.Now, spWebApplications);
                                    WaitForSolutionDeployment(solution.Id);
                                }
                                solution.Delete();
                                solution = null;
                            }
                            else
                            {
                                ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Delete " + SolutionIds.caSolution, "0"), ReplicatorException.Level.Information, true);
                                solution.Delete();
                                solution = null;
                            }
                        }

                        // The package is re-added and deployed to the Central Administration web
                        // application only, following the same job-or-Deploy choice as the other
                        // packages.
                        if (solution == null && File.Exists(ExecutionPath + SolutionIds.caSolution))
                        {
                            solution = farm.Solutions.Add(ExecutionPath + SolutionIds.caSolution);

                            Collection<SPWebApplication> webApps = new Collection<SPWebApplication>();
                            webApps.Add(SPAdministrationWebApplication.Local);

                            ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Deploy " + SolutionIds.caSolution, webApps[0].Name), ReplicatorException.Level.Information, true);

                            var deploySolutionJob = InvokeDeploySolutionJob(solution, webApps, SharePointCompatibilityRange.OldVersions);
                            if (deploySolutionJob != null)
                            {
                                deploySolutionJob();
                            }
                            else
                            {
                                solution.Deploy(DateTime.Now, true, webApps, true);
                            }
                        }


                        // CA Web App Features solution
                        solution = farm.Solutions[SolutionIds.CentralAdminWebAppFeature];
                        // This lookup is for the Central Administration feature package. Its
                        // retract below takes no web application list, so the whole solution is
                        // retracted wherever it is deployed.
                        if (solution != null)
                        {
                            if (solution.Deployed)
                            {
                                // Need to retract the feature
                                if (SPWebService.ContentService.Features[FeatureIds.CentralAdminWebApp] != null)
                                {
                                    SPWebService.ContentService.Features.Remove(FeatureIds.CentralAdminWebApp);
                                }

                                ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Upgrade " + SolutionIds.caFeatureSolution, ExecutionPath + SolutionIds.caFeatureSolution), ReplicatorException.Level.Information, true);
                                solution.Retract(DateTime.Now);
                                WaitForSolutionDeployment(solution.Id);
                                solution.Delete();
                                solution = null;
                            }
                            else
                            {
                                ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Delete " + SolutionIds.caFeatureSolution, "0"), ReplicatorException.Level.Information, true);
                                solution.Delete();
                                solution = null;
                            }
                        }

                        // After Add, this package is deployed with the overload that takes no web
                        // application list, and it is not routed through InvokeDeploySolutionJob.
                        if (solution == null && File.Exists(ExecutionPath + SolutionIds.caFeatureSolution))
                        {
                            // Need to add the solution for management
                            solution = farm.Solutions.Add(ExecutionPath + SolutionIds.caFeatureSolution);

                            ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", "Deploy " + SolutionIds.caFeatureSolution, ""), ReplicatorException.Level.Information, true);
                            solution.Deploy(DateTime.Now, true, true);
                        }
                    }

                    // Add this ~hack!~ in as an extension to the CleanupWSSJobs...
                    Execadmsvcjobs();

                    if (WaitForDeployed)
                    {
                        //We want to wait for this to be completed before trying to
                        //install the features below
                        WaitForSolutionDeployment(SolutionIds.CentralAdminWebApp);
                    }
                    // The wait for the feature package always runs, while the wait for the Central
                    // Administration web app package depends on WaitForDeployed. Each wait returns
                    // at once if its solution is absent or has no pending job.
                    WaitForSolutionDeployment(SolutionIds.CentralAdminWebAppFeature);

                    // Registers the feature from its folder under the features directory when it
                    // is not already known to the farm. This covers the case where the definition
                    // was removed during the upgrade above.
                    if (SPFarm.Local.FeatureDefinitions[FeatureIds.CentralAdminWebApp] == null)
                    {
                        SPFarm.Local.FeatureDefinitions.Add(@"LorvevexReplicator\Feature.xml", Guid.Empty);
                    }
                    // The feature is activated at the web service scope only if the feature
                    // definition is now present, so a failed registration leaves the feature
                    // inactive instead of throwing here.
                    if (SPWebService.ContentService.Features[FeatureIds.CentralAdminWebApp] == null)
                    {
                        if (SPFarm.Local.FeatureDefinitions[FeatureIds.CentralAdminWebApp] != null)
                        {
                            SPWebService.ContentService.Features.Add(FeatureIds.CentralAdminWebApp);
                        }
                    }
                }

                ReplicatorException.LogException("DeployWSSSolutions", ResourceText.GetString("ERR_DEPLOYWSSSOLUTIONSFINISHED"), ReplicatorException.Level.Information, true);
            });
        }

        /// <summary>
        /// Tries to build a deploy timer job through the non-public CreateSolutionDeployTimerJob
        /// method, which takes a compatibility range argument. The method returns null when the
        /// SPCompatibilityRange type or the method cannot be resolved, and callers then use the
        /// public SPSolution.Deploy instead.
        /// </summary>
        private Action InvokeDeploySolutionJob(SPSolution solution, Collection<SPWebApplication> webApps, SharePointCompatibilityRange compatibility)
        {
            // The member name of the enum value selects the property to read later. For example,
            // SharePointCompatibilityRange.AllVersions gives "AllVersions", which is read as a
            // static property of SPCompatibilityRange.
            var compatibilityProperty = compatibility.ToString();

            // The timer job method is looked up on the solution's language pack with ID 0, and
            // that pack is also the object the method is later invoked on.
            var solutionLPack = solution.GetLanguagePack(0);

            Type compatibilityType = null;
            try
            {
                // An assembly that is found but cannot be loaded raises one of the two exceptions
                // caught below. A type that cannot be found makes Type.GetType return null. Both
                // outcomes leave compatibilityType null.
                compatibilityType = Type.GetType("Microsoft.SharePoint.SPCompatibilityRange, Microsoft.SharePoint, Version=15.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");
            }
            catch (FileLoadException) { }
            catch (BadImageFormatException) { }

            Action deploySolutionJob = null;
            MethodInfo createDeployTimerJobMethod = null;

            if (compatibilityType != null)
            {
                // The modifier array only gives the parameter count of seven. None of its
                // by-reference flags are set.
                var paramMods = new ParameterModifier[] { new ParameterModifier(7) };
                var paramTypes = new Type[]
                {
                    typeof(DateTime),
                    typeof(Collection<SPWebApplication>),
                    typeof(SPSolutionDeploymentJobType),
                    typeof(bool),
                    typeof(bool),
                    typeof(bool),
                    compatibilityType
                };
                // The method is matched on its exact seven parameter types. A signature that
                // differs in any position gives null rather than throwing.
                createDeployTimerJobMethod = solutionLPack.GetType().GetMethod("CreateSolutionDeployTimerJob", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, paramTypes, paramMods);
            }

            if (createDeployTimerJobMethod != null)
            {
                // The lambda captures the method, the language pack and the targets. DateTime.Now
                // and the compatibility value are evaluated when the action is invoked, not when
                // it is built.
                deploySolutionJob = () => createDeployTimerJobMethod.Invoke(solutionLPack, new object[]
                {
                    DateTime.Now,
                    webApps,
                    SPSolutionDeploymentJobType.Deploy,
                    true,
                    true,
                    false,
                    compatibilityType.GetProperty(compatibilityProperty).GetValue(compatibilityType, null)
                });
            }

            return deploySolutionJob;
        }

        /// <summary>
        /// Polls the farm every two seconds while the solution still has a pending job, and gives
        /// up after five minutes. It returns at once when there is no local farm, the solution is
        /// not found, or no job exists, and it never reports a timeout.
        /// </summary>
        private void WaitForSolutionDeployment(Guid solutionId)
        {
            SPFarm farm = SPFarm.Local;
            SPSolution sol = null;
            if (farm != null)
            {
                DateTime StartTime = System.DateTime.Now;
                TimeSpan MaxWait = new TimeSpan(0, 0, 5, 0);
                sol = farm.Solutions[solutionId];
                // The check runs before the first sleep, so a solution with no job causes no
                // delay. The worst case is just over five minutes, because the deadline is
                // compared before each sleep.
                while (sol != null && sol.JobExists && (StartTime + MaxWait >= System.DateTime.Now))
                {
                    System.Threading.Thread.Sleep(2000);
                    // The solution is fetched again on each pass so that JobExists reflects the
                    // current job state rather than the state captured by the first lookup.
                    sol = farm.Solutions[solutionId];
                }
            }
        }

        /// <summary>
        /// Executes all Replicator related WSS jobs, even if they haven't been
        /// scheduled to run yet.  They will also remove themselves from the Job
        /// Queue once completed.
        /// </summary>
        public void ForceWSSJobs()
        {
            // Matching uses case-sensitive substring checks on the job name. Each matching job is
            // run on the local server and then deleted, and a failure on one job is swallowed so
            // the remaining jobs are still processed.
            SPService wssJobSvc = SPFarm.Local.TimerService;
            foreach (SPJobDefinition jobdef in wssJobSvc.JobDefinitions)
            {
                if (jobdef.Name.Contains("Lorvevexreplicator") || jobdef.Name.Contains("Lorvevexpresentation"))
                {
                    try
                    {
                        jobdef.Execute(SPServer.Local.Id);
                        jobdef.Delete();
                    }
                    catch
                    {
                    }
                }
            }
        }
        // part of the hack to make the timer service job that isn't executing run...  from the STSADM object directly
        public void Execadmsvcjobs()
        {
            // Loads STSADM.EXE from the SharePoint BIN folder and builds its internal
            // SPExecuteAdministrationServiceJobs type with a global admin object. It then calls
            // Run with an empty argument dictionary, which runs pending administration service
            // jobs in this process. Any failure along the way is swallowed, so the caller
            // continues as if nothing happened.
            try
            {
                string pathevent = SPUtility.GetGenericSetupPath(@"BIN");
                Assembly asmLoaded = Assembly.LoadFile(System.IO.Path.GetFullPath(pathevent + @"\STSADM.EXE"));

                Type t = asmLoaded.GetType("Microsoft.SharePoint.StsAdmin.SPExecuteAdministrationServiceJobs");

                // The constructor that takes a single SPGlobalAdmin argument is looked up by type.
                // If the type or constructor is not found, the null reference throws and is caught
                // by the outer handler.
                ConstructorInfo cs = t.GetConstructor(new Type[] { typeof(Microsoft.SharePoint.Administration.SPGlobalAdmin) });

                // The global admin object is disposed once Run has returned.
                using (Microsoft.SharePoint.Administration.SPGlobalAdmin globalAdmin = new Microsoft.SharePoint.Administration.SPGlobalAdmin())
                {
                    object o = cs.Invoke(new object[] { globalAdmin });
                    MethodInfo mi = t.GetMethod("Run", BindingFlags.Public | BindingFlags.Instance);
                    mi.Invoke(o, new object[] { new System.Collections.Specialized.StringDictionary() });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes All Replicator Related WSS jobs.
        /// </summary>
        public void CleanupWSSJobs()
        {
            // Pending administration jobs are run first, then every replicator or presentation job
            // definition is deleted without being executed. Deletion failures are swallowed per
            // job so that one failure does not stop the others.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                Execadmsvcjobs();
                SPService wssJobSvc = SPFarm.Local.TimerService;
                foreach (SPJobDefinition jobdef in wssJobSvc.JobDefinitions)
                {
                    if (jobdef.Name.Contains("Lorvevexreplicator") ||
                        jobdef.Name.Contains("Lorvevexpresentation"))
                    {
                        try
                        {
                            jobdef.Delete();
                        }
                        catch
                        {
                        }
                    }
                }
            });
        }
        #endregion

    }	// end class Replicator

}	// end namespace Lorvevex.Replicator
