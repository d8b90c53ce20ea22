/*
 * Carries out the deployment steps of the installation wizard for a SharePoint farm. It saves farm
 * settings, activates the license, and checks account logons and local admin rights. It also
 * installs or removes the Windows services and the PowerShell snap-in, deploys or retracts the
 * farm solutions, registers this machine as a replication engine and sets or clears the
 * administrative farm. Progress messages go through the BackgroundWorker given to the constructor,
 * always with percentage 0, so only the text tells the wizard where the run is. Most failures are
 * written to the console, reported as progress and rethrown for the caller. EventLogHelper writes
 * other errors to the Application event log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Security.Principal;
using System.Text;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Commands;
using Brabefen.Licensing;
using Brabefen.Licensing.LicenseServer;
using Brabefen.Replicator;
using Microsoft.SharePoint.Administration;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Common;
using System.Linq;
namespace Lorvevex.InstallationWizard
{
    /// <summary>
    /// Each instance is tied to one BackgroundWorker. DeploySolutions, UpdateVirtualDirectories and
    /// ClearFarmAsAdmin use the shared replicator field. SaveChangesToDatabase, RegisterEngine,
    /// UnregisterEngine, SetFarmAsAdmin and the static ActivateLicense each build a Replicator of
    /// their own.
    /// </summary>
    public class DeploymentHelper
    {
        /// <summary>
        /// Used both to remove any existing registration of the snap-in and to register it again
        /// under the same name.
        /// </summary>
        public const string SNAP_IN_NAME = "LorvevexPSSnapIn";

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern bool LogonUser(string lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        // Close token function
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public extern static bool CloseHandle(IntPtr handle);

        #region Replicator Constants
        private const  string DESCRIPTION = "This Windows PowerShell snap-in contains cmdlets to manage Brabefen Replicator.";
        /// <summary>
        /// The same text as DESCRIPTION with a leading comma. Both are passed side by side to
        /// InstallExtension.
        /// </summary>
        private const  string DECSRIPTION_INDIRECT  = ",This Windows PowerShell snap-in contains cmdlets to manage Brabefen Replicator.";
        private const  string VENDOR   = "Brabefen";
        private const  string ASSEMBLY_NAME = "Lorvevex.Replicator.Commands";

        /// <summary>
        /// The {0} placeholder takes the name of the Replicator call that failed, for example
        /// "DeployWSSSolutions" or "RemoveWSSSolutions".
        /// </summary>
        private const string ERR_LORVEVEXREPLICATORSOLUTIONS = "Exception occurred processing Brabefen Replicator Solutions '{0}'";
        #endregion

        private bool licenseKeyFailed = false;
        private BackgroundWorker deploymentWorker;
        /// <summary>
        /// Created once, when the helper is constructed, and reused by every call that goes through
        /// this field.
        /// </summary>
        private Lorvevex.Replicator.Replicator replicator = Lorvevex.Replicator.Replicator.Create(null);

        public DeploymentHelper(BackgroundWorker deploymentWorker)
        {
            this.deploymentWorker = deploymentWorker;
        }

        public bool LicenseKeyFailed
        {
            get { return licenseKeyFailed; }
        }

        /// <summary>
        /// Saves the specified farm settings to the Replicator database
        /// </summary>
        internal void SaveChangesToDatabase(string userName, string password, string path, string uncUserName, string uncPassword, string localAdminUserName, string localAdminPassword, string farmFriendlyName, string tornenorUserName, string tornenorPassword, bool enableKPIPushToMonitor)
        {
            // Reported before impersonation starts, so the wizard shows the step even if the logon
            // fails.
            this.deploymentWorker.ReportProgress(0, ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_SAVE_TO_DB_PROGRESS_START));
            DateTime start = DateTime.Now;

            // All database writes below run as the given account. The finally block reverts the
            // identity whether the save succeeds or throws.
            Impersonator imp = new Impersonator(userName, password);
            try
            {
                imp.ImpersonateUser();
                Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
                // The farm ID comes from the local SharePoint farm and is stored first. Each later
                // group of values is assigned and then written by its own Update call, in this
                // order: farm ID, friendly name, general update, UNC path, local admin user, then
                // the TornenorSettings.
                replicator.FarmID = SPFarm.Local.Id;
                replicator.UpdateFarmID();
                replicator.FarmFriendlyName = farmFriendlyName;
                replicator.UpdateFarmFriendlyName();
                replicator.Update();
                replicator.uncDefaultPath.UNCPath = path;
                replicator.uncDefaultPath.UNCUserName = uncUserName;
                replicator.uncDefaultPath.UNCPassword = uncPassword;
                replicator.UpdateUNCDefaultPath();
                replicator.LocalAdminUser.Name = localAdminUserName;
                replicator.LocalAdminUser.Password = localAdminPassword;
                replicator.UpdateLocalAdminUser();
                replicator.TornenorSettings.TornenorUserName = tornenorUserName;
                replicator.TornenorSettings.TornenorPassword = tornenorPassword;
                replicator.TornenorSettings.EnableKPIPushToMonitor = enableKPIPushToMonitor;
                // Both KPI push timestamps are set to the same current UTC time when the settings
                // are saved.
                replicator.TornenorSettings.LastAttemptKPIPushToMonitor = DateTime.UtcNow;
                replicator.TornenorSettings.LastSuccessKPIPushToMonitor = DateTime.UtcNow;
                replicator.TornenorSettings.Update();
            }
            catch(Exception ex)
            {
                // Failures are written to the console and passed on, so the caller's run ends as
                // failed.
                Console.WriteLine(ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_SAVE_TO_DB_EX, ex.ToString()));
                throw;
            }
            finally
            {
                imp.RevertToPreviousIdentity();
            }
        }

        /// <summary>
        /// This way of activating the license is to be used only when the Configuration Wizard is being used
        /// to deploy this solution or set up a new farm. In other situations the method of activating the
        /// license will be different.
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <param name="licenseKeyFileName"></param>
        /// <param name="userLogon">The farm account user name to perform the online activation using.</param>
        public static void ActivateLicense(string licenseKey, string licenseKeyFileName, string userLogon, string password )
        {
            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
            // A key is required for both online and offline activation. Null or empty input fails
            // with ArgumentException before any activation is attempted.
            if (string.IsNullOrEmpty(licenseKey))
            {
                throw new ArgumentException(ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_ACTIVATE_LIC_MISSING_KEY));
            }
            replicator.License.LicenseKey = licenseKey;
            // An empty or null key file name selects online activation. Any other value is treated
            // as the path to a key file for offline activation.
            if (string.IsNullOrEmpty(licenseKeyFileName))
            {
                // online
                try
                {
                    replicator.License.ActivateOnline(licenseKey, replicator.FarmID, userLogon, false);
                }
                catch(InvalidLicenseException ilEx)
                {
                    // A LicensedServers value of -1 skips the server-count message. For example,
                    // with 2 licensed servers and 3 used, the message reports 3, 2 and the number
                    // of front-end servers. With -1, the license exception's own message is passed
                    // on.
                    if (replicator.License.LicensedServers != -1 && replicator.License.UsedServers > replicator.License.LicensedServers)
                    {
                        throw new ArgumentException(ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_ACTIVATE_LIC_ERR, replicator.License.UsedServers, replicator.License.LicensedServers, replicator.NumberOfFrontEndServers));
                    }
                    else
                    {
                        throw new ArgumentException(ilEx.Message);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_ACTIVATE_LIC_ONLINE_EX));
                    throw new ArgumentException(ex.Message);
                }
            }
            else
            {
                // offline
                try
                {
                    // Offline activation uses the local farm and this replicator's FarmID. Any
                    // failure is rethrown as ArgumentException carrying only the inner message.
                    replicator.License.ActivateOffline(SPFarm.Local, replicator.FarmID, licenseKeyFileName);
                }
                catch(Exception ex)
                {
                    Console.WriteLine(ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_ACTIVATE_OFFLINE_EX));
                    throw new ArgumentException(ex.Message);
                }
            }
        }

		/// <summary>
		/// Returns false for a null or empty name or password without trying a logon. Otherwise it
		/// returns true if Logon does not throw, and a Win32Exception from a failed logon reaches
		/// the caller.
		/// </summary>
		public static bool VerifyUserLogon(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                return false;
            }
            try
            {
                Impersonator imp = new Impersonator(userName, password);
                imp.Logon();
            }
            catch (Win32Exception ex)
            {
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// Works in two stages. First, under impersonation, it checks the account's token for the
        /// built-in Administrator role and, if the role is absent, collects the token's group
        /// names. Then, under the caller's own identity, it lists the members of the local
        /// Administrators group and looks for the user or one of those groups in them. Errors in
        /// either stage are logged, and the result stays false.
        /// </summary>
        public static bool VerifyUserIsLocalAdmin(string userName, string password)
        {
            if (userName.IndexOf(@"\") == -1)
            {
                throw new ReplicatorException("User account must contain domain and user name.");
            }

            // Splits at the first backslash. For example, "CORP\svc" gives domain "CORP" and user
            // "svc".
            string domain = userName.Substring(0, userName.IndexOf(@"\"));
            string user = userName.Substring(userName.IndexOf(@"\") + 1);

            bool localAdmin = false;

            List<string> machineAdminGroups = new List<string>();

			// This call sits outside the try, so a failed logon propagates to the caller instead
			// of being logged.
			Impersonator imp = new Impersonator(userName, password);
			imp.ImpersonateUser();

            try
            {
                WindowsPrincipal principal = new WindowsPrincipal(imp.WindowsId);

                if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    localAdmin = true;
                }
                else
                {
                    // Check if user has administrator privileges
                    foreach (var group in imp.WindowsId.Groups)
                    {
                        try
                        {
                            //get the groups display name
                            string ntname = group.Translate(typeof(NTAccount)).ToString().Replace('\\', ' ').Replace('/', ' ');
                            machineAdminGroups.Add(ntname);
                        }
                        catch (Exception ex)
                        {
                            EventLogHelper log = new EventLogHelper();
                            log.LogError(ex.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogHelper log = new EventLogHelper();
                log.LogError(ex.Message);
            }
            finally
            {
				// The identity is reverted before the directory lookup, so the group listing below
				// runs under the wizard's own account.
				imp.RevertToPreviousIdentity();
            }

            if (!localAdmin)
            {
                //need to get the local Administrators group name regardless of localization.
                SecurityIdentifier localAdminIdentity = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                string localAdminGroupName = localAdminIdentity.Translate(typeof(System.Security.Principal.NTAccount)).Value;

                if (localAdminGroupName.Contains("\\"))
                {
                    // Keeps only the part after the last backslash. For example,
                    // "BUILTIN\Administrators" becomes "Administrators".
                    localAdminGroupName = localAdminGroupName.Substring(localAdminGroupName.LastIndexOf("\\") + 1);
                }
                string machineName = "WinNT://./" + localAdminGroupName + ",group";

                // Check if user has administrator privileges
                try
                {
                    using (DirectoryEntry machine = new DirectoryEntry(machineName))
                    {
                        // Invoking "Members" returns the group's members as native objects, and
                        // each one is wrapped in a DirectoryEntry to read its path.
                        foreach (object member in (IEnumerable)(machine.Invoke("Members", new object[0])))
                        {
                            using (DirectoryEntry x = new DirectoryEntry(member))
                            {
                                string groupMemberPath = x.Path.Replace('\\', ' ').Replace('/', ' '); //this is the us or domain we're in

                                // Check if the user name matches
                                if (groupMemberPath.ToLower().Contains(user.ToLower()))
                                {
                                    localAdmin = true;
                                }
                                else
                                {
                                    if (machineAdminGroups != null && machineAdminGroups.Count > 0)
                                    {
                                        foreach (string groupname in machineAdminGroups)
                                        {
                                            if (groupMemberPath.ToLower().Contains(groupname.ToLower()))
                                            {
                                                localAdmin = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                // Stops scanning members as soon as one match is found.
                                if (localAdmin)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    EventLogHelper log = new EventLogHelper();
                    log.LogError(ex.ToString());
                }
            }

            return localAdmin;
        }

        /// <summary>
        /// Install the Replicator Web Services
        /// </summary>
        internal void InstallReplicatorServices(string filter, bool startServices, string userName, string password)
        {
            // Event log sources are set up before any service work, so errors from the steps below
            // can be logged.
            ReplicatorException.InstallEventLogSources();
            ReplicatorServiceInstaller installer = new ReplicatorServiceInstaller();
            string serviceFile;;
            string serviceDisplayName;
            string serviceInternalName;

            // Both service executables are expected in the same folder as the running assembly.
            Assembly a = Assembly.GetExecutingAssembly();
            string newpath = System.IO.Path.GetDirectoryName(a.Location);

            // Register the Replicator Transport Service
            serviceFile = newpath + "\\Lorvevex.Replicator.TransportService.exe";
            serviceInternalName = "Brabefen Replicator Transport Service";
            serviceDisplayName = "Brabefen Replicator Transport Service";

            bool serviceStarting = false;
            // The transport service is handled first. In the install branch, the main service
            // below names it as a dependency.
            if (filter == "uninstall")
            {
                try
                {
                    installer.UnInstallService(serviceDisplayName);
                    // Progress is reported only after the call returns. On failure, the error
                    // message is reported instead and the exception is rethrown.
                    this.deploymentWorker.ReportProgress(0, ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_UNINSTALL_REP_TRANSPORT_SVC_PROGRESS_START));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_UNINSTALL_REP_TRANSPORT_SVC_ERR, ex.ToString()));
                    this.deploymentWorker.ReportProgress(0, ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_UNINSTALL_REP_TRANSPORT_SVC_PROGRESS_ERR));
                    throw;
                }
            }
            else if (filter == "install")
            {
                try
                {
                    // The transport service is installed with no account and no dependency.
                    // Whether it is started follows startServices.
                    serviceStarting = installer.InstallService(serviceFile, serviceDisplayName, serviceInternalName, ResourceText.GetString(ResourceText.Tags.REPLICATOR_TRANSPORT_SERVICE_DESCRIPTION), null, null, null, startServices);
                    this.deploymentWorker.ReportProgress(0, ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_INSTALL_REP_TRANSPORT_SVC_PROGRESS_START));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_INSTALL_REP_TRANSPORT_SVC_ERR, ex.ToString()));
                    this.deploymentWorker.ReportProgress(0, ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_INSTALL_REP_TRANSPORT_SVC_PROGRESS_ERR));
                    throw;
                }
            }
            
            // Register the Replicator Service
            serviceFile = newpath + "\\Lorvevex.Replicator.Service.exe";
            serviceInternalName = "Brabefen Replicator Service";
            serviceDisplayName = "Brabefen Replicator Service";

            if (filter == "uninstall")
            {
                try
                {
                    installer.UnInstallService(serviceDisplayName);
                    this.deploymentWorker.ReportProgress(0, ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_UNINSTALL_REP_SVC_PROGRESS_START));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_UNINSTALL_REP_SVC_ERR, ex.ToString()));
                    this.deploymentWorker.ReportProgress(0, ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_UNINSTALL_REP_SVC_PROGRESS_ERR));
                    throw;
                }
            }
            else if (filter == "install")
            {
                // If userName or password are empty, no account information was specified so be sure to nullify these for the installer call.
                if (userName == null || password == null)
                {
                    userName = null;
                    password = null;
                }

                try
                {
                    // Unlike the transport service, this service gets the given account and
                    // depends on the transport service, named by its display name.
                    serviceStarting = installer.InstallService(serviceFile, serviceDisplayName, serviceInternalName, ResourceText.GetString(ResourceText.Tags.REPLICATOR_SERVICE_DESCRIPTION), userName, password, "Brabefen Replicator Transport Service", startServices);
                    this.deploymentWorker.ReportProgress(0, ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_INSTALL_REP_SVC_PROGRESS_START));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_INSTALL_REP_SVC_ERR, ex.ToString()));
                    this.deploymentWorker.ReportProgress(0, ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_INSTALL_REP_SVC_PROGRESS_ERR));
                    throw;
                }

                // serviceStarting holds the result of the last InstallService call, which is the
                // main service. A service that did not start is reported as a warning and does not
                // stop the run.
                if (startServices && !serviceStarting)
                {
                    Console.WriteLine(ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_START_SERVICES_PROGRESS_ERR));
                    this.deploymentWorker.ReportProgress(0, ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_START_SERVICES_PROGRESS_ERR));
                }
                
            }
            // Need to uninstall BEFORE installing in order to have a working solution.
            // Errors from the uninstall are ignored and the install carries on.
            try
            {
                PowerShellSnapInInstaller psInstaller = new PowerShellSnapInInstaller();
                try
                {
                    psInstaller.UnInstallExtension(SNAP_IN_NAME);
                }
                catch { }


                if (filter == "install")
                {
                    // The snap-in is registered for the commands assembly under the fixed name,
                    // vendor and descriptions.
                    psInstaller.InstallExtension(SNAP_IN_NAME, ASSEMBLY_NAME, VENDOR, DESCRIPTION, DECSRIPTION_INDIRECT);

                    if (psInstaller != null)
                        psInstaller.Dispose();
                }
            }
            catch (Exception ex)
            {
                ReplicatorException.LogException(ex, "DeploymentHelper", "Install PowerShell SnapIn", ReplicatorException.Level.Error);
                throw new ReplicatorException(ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_INSTALL_PSSNAPIN_ERR), ex);
            }
        }

        /// <summary>
        /// Deploys the MOSS Solutions
        /// </summary>
        internal void DeploySolutions(string filter, string userName, string password, bool removeFarm,bool removeDatabase)
        {
            Assembly a = Assembly.GetExecutingAssembly();
            // These progress strings come from the assembly's embedded "text" resources through
            // ResourceManager, not from ResourceText.
            ResourceManager resourceManager = new ResourceManager("Lorvevex.InstallationWizard.text", a);
            string farmOpen = resourceManager.GetString("WAITING_ON_SOLUTIONS");
            string testSolutions = resourceManager.GetString("CHECKING_FOR_SOLUTIONS");
            string uninstall = resourceManager.GetString("DISABLING_REP");
            string removeDb = resourceManager.GetString("REMOVING_DB");
            Impersonator imp = new Impersonator(userName, password);
            imp.ImpersonateUser();
            try
            {

            this.deploymentWorker.ReportProgress(0, testSolutions);

            // Both values take the same deploy path, and the match is case-sensitive.
            if (filter == "install" || filter == "upgrade")
            {
                SPFarm spfarm = SPFarm.Local;

                String path = a.Location;
                // Removes the file name from the assembly path. For example, "C:\wiz\setup.exe"
                // gives "C:\wiz", the folder the solutions are deployed from.
                int index = path.LastIndexOf('\\');   // Assumes we're running on windows only
                String newpath = path.Substring(0, index);
                this.deploymentWorker.ReportProgress(0, farmOpen);
                try
                {
                    replicator.DeployWSSSolutions(newpath,true,true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_DEPLOY_SOLUTIONS_ERR, ex.ToString()));
                    this.deploymentWorker.ReportProgress(0, ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_DEPLOY_SOLUTIONS_PROGRESS_ERR));
                    ReplicatorException.LogException(ex, "DeploymentHelper", string.Format(ERR_LORVEVEXREPLICATORSOLUTIONS, "DeployWSSSolutions"));
                    throw;
                }
            }
            else if (filter.Length > 0 && filter.ToLower().Equals("uninstall") && removeFarm)
            {
                this.deploymentWorker.ReportProgress(0, uninstall);
                //Disable the Replicator first
                try
                {
                    // Errors from disabling are ignored so that the removal below still runs.
                    replicator.DisableReplicator();
                }
                catch
                {
                }

                // Then remove the replicator
                try
                {
                    if (removeFarm)
                    {
                        // Jobs are cleaned up before the solutions are removed.
                        replicator.CleanupWSSJobs();
                        replicator.RemoveWSSSolutions(true,true);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_RETRACT_SOLUTIONS_ERR, ex.ToString()));
                    this.deploymentWorker.ReportProgress(0, ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_RETRACT_SOLUTIONS_PROGRESS_ERR));
                    ReplicatorException.LogException(ex, "DeploymentHelper", string.Format(ERR_LORVEVEXREPLICATORSOLUTIONS, "RemoveWSSSolutions"));
                    throw;
                }

                // If the user has chosen to remove the Replicator Database
                if (removeDatabase)
                {
                    //Remove All Hooks before deleting database
                    if (replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists && replicator.PublishServers != null && replicator.PublishServers.Count > 0)
                    {
                        foreach (PublishServer ps in replicator.PublishServers)
                        {
                            if (ps is SPPublishServer)
                            {
                                SPPublishServer p = (SPPublishServer)ps;
                                if (!p.HooksRemovedFromContentDB())
                                {
                                    replicator.ClearConfiguration(ps.Url, false, false, String.Empty, true,false,true);
                                }
                                if (!p.HooksRemovedFromContentDB())
                                {
                                    throw new ReplicatorException(ResourceText.GetString(ResourceText.Tags.CFG_WZRD_DEPLOY_REMOVE_HOOKS_ERR));
                                }
                            }
                        }
                    }
                    this.deploymentWorker.ReportProgress(0, removeDb);
                    replicator.DeleteDatabases();
                }
            }
            }
            finally
            {
                imp.RevertToPreviousIdentity();
            }

        }

        /// <summary>
        /// Registers this machine as a replication engine in the Replicator database
        /// </summary>
        internal void RegisterEngine()
        {
            // Register the engine
            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
            // The tolerance is at least 10000 ms. For example, a setting of 5000 gives 10 seconds,
            // and a setting of 30000 gives 30 seconds.
            TimeSpan tsTime = new TimeSpan(0, 0, 0, 0, Math.Max(replicator.Settings.GeneralSettings.EnginePingTolerance, 10000));
            // Without the configuration database nothing is registered, and the method returns
            // silently.
            if (replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
            {
                // Telemetry is set up before the engine is registered under this machine's name
                // with the Running state.
                replicator.InitTelemetry();
                replicator.ReplicationEngines.RegisterEngine(Environment.MachineName, tsTime, ReplicationEngine.EngineState.Running);
            }

        }

        /// <summary>
        /// Removes the engine entry keyed by this machine's name, and only when the configuration
        /// database exists.
        /// </summary>
        internal void UnregisterEngine()
        {
            // Unregister the engine
            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
            if (replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
            {
                replicator.InitTelemetry();
                replicator.ReplicationEngines.UnregisterEngine(Environment.MachineName);
            }

        }

        internal void UpdateVirtualDirectories(bool createTimerJob)
        {

            // Only publish servers that are both enabled and valid get virtual directories.
            foreach (PublishServer ps in replicator.PublishServers.Cast<PublishServer>().Where(pubServ => pubServ.Enabled && pubServ.IsValid))
            {
                ps.AddVirtualDirectories(createTimerJob);
            }
        }
        internal void SetFarmAsAdmin(string farmFriendlyName, string selectedWebAppUrl, List<string> alertEmails)
        {
            Lorvevex.Replicator.Replicator rep = new Lorvevex.Replicator.Replicator();
            PublishServer selectedWebApp;
            try
            {
                // Any exception from the lookup by URL is taken to mean the server is absent, and
                // it is added instead.
                selectedWebApp = rep.PublishServers.GetPublishServerByURL(selectedWebAppUrl);
            }
            catch {
                selectedWebApp = rep.PublishServers.Add(selectedWebAppUrl);
            }
                        
            //only set the alertEmails if there are some supplied.
            if (alertEmails != null && alertEmails.Count > 0)
            {
                // Clear followed by AddRange replaces the stored list with the given addresses.
                rep.AdministrativeFarmSettings.ReportingEmailAddresses.Clear();
                rep.AdministrativeFarmSettings.ReportingEmailAddresses.AddRange(alertEmails);
                rep.AdministrativeFarmSettings.UpdateReportingEmailAddresses();
            }           

            // Marks this farm as the administrative farm using its friendly name, farm ID and the
            // selected web application's RemoteID.
            rep.AdministrativeFarmSettings.Update(farmFriendlyName, rep.FarmID, selectedWebApp.RemoteID, true);
        }
        internal void ClearFarmAsAdmin()
        {
            // Only an administrative farm is reset, using an empty name and Guid.Empty for the
            // farm and web application IDs.
            if (replicator.IsAdminFarm)
                replicator.AdministrativeFarmSettings.Update(string.Empty, Guid.Empty, Guid.Empty, true);
        }
    }
    #region Event Log Helper
    /// <summary>
    /// Writes error entries to the Application log under a fixed source name. The constructor
    /// creates the source if it is missing, and errors from creating the source or writing an entry
    /// are swallowed.
    /// </summary>
    public class EventLogHelper
    {
        string source = "Brabefen Replicator Configuration Wizard";
        string log = "Application";

        public EventLogHelper()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                Impersonator imp = new Impersonator(identity);
                // Checking and creating the source run under ImpersonateAdmin for the current
                // Windows identity, and the finally block reverts it.
                imp.ImpersonateAdmin();
                try
                {
                    if (!EventLog.SourceExists(source))
                    {
                        EventLog.CreateEventSource(source, log);
                    }
                }
                catch
                {
                    //ignore exception, just nothing to log if this fails
                }
                finally
                {
                    imp.RevertToPreviousIdentity();
                }
            }
        }

        public void LogError(string message)
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                Impersonator imp = new Impersonator(identity);
                try
                {
                    imp.ImpersonateAdmin();
                    // Any failure to impersonate or write the entry is ignored, so callers can log
                    // from inside their own catch blocks without a new exception.
                    EventLog.WriteEntry(source, message, EventLogEntryType.Error);
                }
                catch
                {
                    //ignore exception, just nothing to log if this fails
                }
                finally
                {
                    imp.RevertToPreviousIdentity();
                }
            }
        }
    }
    #endregion
}
