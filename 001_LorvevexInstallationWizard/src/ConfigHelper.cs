using System;
using System.Collections;
using System.ComponentModel;
using System.Threading;

using Microsoft.SharePoint.Administration;
using Microsoft.Win32;

using Lorvevex.Common;
using Lorvevex.Replicator;

namespace Lorvevex.InstallationWizard
{
    /// <summary>
    /// What the wizard reads from and checks against the farm: the saved settings that fill the
    /// form, the state of the replicator database, the farm id and the licence activation.
    /// </summary>
    public class ConfigHelper
    {
        private bool activationSuccessful = false;
        private bool activationWarningFound = false;

        /// <summary>
        /// True when the last ValidateLicenseKey activated the key.
        /// </summary>
        public bool ActivationSuccessful
        {
            get { return activationSuccessful; }
        }

        /// <summary>
        /// True when the last activated key is used on more servers than it licenses.
        /// </summary>
        public bool ActivationWarningFound
        {
            get { return activationWarningFound; }
        }

        /// <summary>
        /// Fills the form with the farm's saved settings (data folder, virtual directory account,
        /// farm name, cloud account, the key saved by an earlier activation) and its web
        /// applications. A setting that can't be read leaves the form's value and is logged.
        /// </summary>
        public void LoadFormData(ConfigWizard wizard)
        {
            try
            {
                Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
                wizard.workingFolder.Text = replicator.uncDefaultPath.UNCPath;
                wizard.localAdminUserName.Text = replicator.LocalAdminUser.Name;
                wizard.txtFarmFriendlyName.Text = replicator.FarmFriendlyName;
                wizard.txtTornenorUserName.Text = replicator.TornenorSettings.TornenorUserName;
                wizard.chkPushKPIToMonitor.Checked = replicator.TornenorSettings.EnableKPIPushToMonitor;
            }
            catch (Exception ex)
            {
                EventLogHelper logger = new EventLogHelper();
                logger.LogError(ex.ToString());
            }

            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brabefen\Replicator"))
                {
                    if (regKey != null && regKey.GetValue("LicenseKey") != null)
                    {
                        wizard.licenseKey.Text = Utilities.Security.DecryptMessage(regKey.GetValue("LicenseKey").ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogHelper logger = new EventLogHelper();
                logger.LogError(ex.ToString());
            }

            try
            {
                wizard.RefreshWebAppStatus(ReplicatorSetupHelper.GetWebAppInfo(false));
            }
            catch (Exception ex)
            {
                EventLogHelper logger = new EventLogHelper();
                logger.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// True when the replicator configuration database exists in an older version than this
        /// build works with.
        /// </summary>
        public bool ReplicatorDatabaseUpgradeRequired()
        {
            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
            return replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists && !replicator.ReplicatorConnection.ReplicatorConfigDatabase.IsCompatibleVersion;
        }

        /// <summary>
        /// True when the replicator configuration database can be seen as the given account. The
        /// services just installed create it when they start, so while tries remain (triesLeft
        /// above 1) a missing database is waited for before answering.
        /// </summary>
        public bool IsDatabaseReady(int triesLeft, string userName, string password)
        {
            bool ready = false;
            try
            {
                Impersonator imp = new Impersonator(userName, password);
                imp.ImpersonateUser();
                try
                {
                    Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
                    ready = replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists;
                }
                finally
                {
                    imp.RevertToPreviousIdentity();
                }
            }
            catch (Exception ex)
            {
                EventLogHelper logger = new EventLogHelper();
                logger.LogError(ex.ToString());
            }

            if (!ready && triesLeft > 1)
            {
                Thread.Sleep(5000);
            }
            return ready;
        }

        /// <summary>
        /// The request the licence server's offline activation page takes, for this key and farm.
        /// </summary>
        public string GenerateOfflineActivationRequest(string licenseKey, Guid farmId, string userLogon, string password)
        {
            Impersonator imp = new Impersonator(userLogon, password);
            imp.ImpersonateUser();
            try
            {
                return LorvevexLicense.GetOfflineActivationRequestData(licenseKey, farmId, userLogon);
            }
            finally
            {
                imp.RevertToPreviousIdentity();
            }
        }

        /// <summary>
        /// The id of the local farm, read as the given account.
        /// </summary>
        public Guid GetFarmId(string userLogon, string password)
        {
            Impersonator imp = new Impersonator(userLogon, password);
            imp.ImpersonateUser();
            try
            {
                return SPFarm.Local.Id;
            }
            finally
            {
                imp.RevertToPreviousIdentity();
            }
        }

        /// <summary>
        /// Activates the key online, or offline from the licence server's answer file, the way the
        /// silent install does, then reports the licence (or the reason it was refused) to the
        /// worker as a Hashtable with LicenseKeyInfo and LicenseKeyType.
        /// </summary>
        public void ValidateLicenseKey(bool activateOnline, string licenseKey, string userLogon, string licenseKeyFileName, BackgroundWorker worker, string password)
        {
            activationSuccessful = false;
            activationWarningFound = false;
            Hashtable licenseRetVals = new Hashtable();

            try
            {
                DeploymentHelper.ActivateLicense(licenseKey, activateOnline ? string.Empty : licenseKeyFileName, userLogon, password);

                ReplicatorLicense license = new Lorvevex.Replicator.Replicator().License;
                activationWarningFound = license.LicensedServers != -1 && license.UsedServers > license.LicensedServers;
                activationSuccessful = true;
                licenseRetVals["LicenseKeyInfo"] = license.ToString();
                licenseRetVals["LicenseKeyType"] = license.LicenseTermAsString;
            }
            catch (Exception ex)
            {
                licenseRetVals["LicenseKeyInfo"] = string.Empty;
                licenseRetVals["LicenseKeyType"] = ex.Message;
            }

            worker.ReportProgress(0, licenseRetVals);
        }
    }
}
