/*
 * Sets up the installation wizard and runs its steps, either page by page or silently from the
 * command line. The constructor parses the command line into argDictionary, binds the status lists
 * to their grids, checks whether SharePoint is present and, when it can, fills the form through
 * ConfigHelper. As the user moves between pages, SelectedPageChanging redirects around the pages
 * the chosen job does not need, and SelectedPageChanged starts the work of the page just shown:
 * the prerequisite check, the deployment or the post-configuration check. The installing flag and
 * the busy state of the check worker are shared by the button and cancel handlers. A silent run
 * calls InstallAndDeploy(false), which does the work on the calling thread and then ends through
 * the same completion handler the deployment worker uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using DevExpress.XtraWizard;

namespace Lorvevex.InstallationWizard
{
    public partial class ConfigWizard : Form
    {
        /// <summary>
        /// The options the command line may give; each is written "-name value", or "-name" alone
        /// for true.
        /// </summary>
        private static readonly string[] KnownArgs = new string[] {
            "silent", "filter", "resetpassword", "user", "password", "licensekey", "licensefile",
            "datafolder", "localadminuser", "localadminpassword", "farmname", "startservices", "upgradesolutions" };

        /// <summary>
        /// ParseArgs appends this text, after a line break, to the message of every
        /// ArgumentException it throws.
        /// </summary>
        private const string USAGE = "Usage: Lorvevex.InstallationWizard.exe [-silent] [-filter install|uninstall] [-resetpassword] [-user DOMAIN\\user -password pwd] [-licensekey key] [-licensefile file] [-datafolder path] [-localadminuser DOMAIN\\user -localadminpassword pwd] [-farmname name] [-startservices true|false] [-upgradesolutions true|false]";

        private IContainer components = null;

        /// <summary>
        /// ParseArgs always adds a "filter" entry, so the constructor and SelectedPageChanging can
        /// index argDictionary["filter"] directly without a KeyNotFoundException.
        /// </summary>
        private Dictionary<string, string> argDictionary = new Dictionary<string, string>();
        private ConfigHelper configHelper = new ConfigHelper();
        /// <summary>
        /// Wraps the grid of web applications that can still be enabled, and reports which of its
        /// rows are selected there.
        /// </summary>
        private Lorvevex.InstallationWizard.CheckMarkSelection.GridCheckMarksSelection selection;
        /// <summary>
        /// Reset to true at the start of each InstallAndDeploy and cleared when the silent run's
        /// work throws.
        /// </summary>
        private bool success = true;
        /// <summary>
        /// Set when InstallAndDeploy starts. While it is true, CustomizeCommandButtons disables
        /// Back, Next and Cancel, and CancelClick refuses to close the wizard.
        /// </summary>
        private bool installing = false;
        private bool backspace = false;
        /// <summary>
        /// Starts true and is cleared by the constructor when SPFarm.Local can't be loaded. It is
        /// passed to doWork and guards the Central Administration launch in FinishClick.
        /// </summary>
        private bool sharePointInstalled = true;
        private bool errorOccurred = false;
        private bool installSilent = false;
        /// <summary>
        /// Lets the prerequisite check start by itself only on the first visit to its page; after
        /// that it runs again only from the retest button.
        /// </summary>
        private bool prereqsChecked = false;
        private string _offlineActivationRequestString = string.Empty;

        /// <summary>
        /// These lists are the DataSource objects of their grids, so they are changed in place and
        /// never replaced, and each change is followed by RefreshDataSource. A new list assigned
        /// here would no longer be the one the grid displays.
        /// </summary>
        private List<StatusGridRow> prereqCheckStatus = new List<StatusGridRow>();
        private List<StatusGridRow> postConfigCheckStatus = new List<StatusGridRow>();
        private List<ReplicatorWebAppStatus> disabledWebAppStatus = new List<ReplicatorWebAppStatus>();
        private List<ReplicatorWebAppStatus> enabledWebAppStatus = new List<ReplicatorWebAppStatus>();
        private List<ReplicatorWebAppStatus> adminWebAppStatus = new List<ReplicatorWebAppStatus>();
        private List<ReplicatorWebAppStatus> webAppsThatWereEnabled = new List<ReplicatorWebAppStatus>();

        private DevExpress.XtraWizard.WizardControl wizard;
        private DevExpress.XtraWizard.WelcomeWizardPage welcomePage;
        private DevExpress.XtraEditors.PictureEdit pictureEdit1;
        private DevExpress.XtraEditors.LabelControl welcomePageLabel;
        private DevExpress.XtraWizard.WizardPage prerequisiteCheckPage;
        private DevExpress.XtraEditors.SimpleButton retestPrereqs;
        private DevExpress.XtraEditors.LabelControl errorLabel;
        private DevExpress.XtraGrid.GridControl prereqCheckGrid;
        private DevExpress.XtraGrid.Views.Grid.GridView prereqCheckGridview;
        private DevExpress.XtraWizard.WizardPage completePage;
        private DevExpress.XtraEditors.SimpleButton retestPostChecks;
        private DevExpress.XtraGrid.GridControl postConfigCheckGrid;
        private DevExpress.XtraGrid.Views.Grid.GridView postConfigGridView;
        private DevExpress.XtraWizard.WizardPage licenseKeyPage;
        private DevExpress.XtraEditors.LabelControl lblLicenseInfo;
        private DevExpress.XtraEditors.LabelControl lblLicenseCountExceeded;
        private DevExpress.XtraEditors.SimpleButton btnActivate;
        private DevExpress.XtraEditors.PanelControl panelControl1;
        private DevExpress.XtraEditors.LabelControl lblActivationRequestStatus;
        private DevExpress.XtraEditors.LabelControl labelControl5;
        private DevExpress.XtraEditors.LabelControl labelControl4;
        private DevExpress.XtraEditors.LabelControl labelControl3;
        private DevExpress.XtraEditors.SimpleButton btnLicenseFileBrowse;
        private DevExpress.XtraEditors.TextEdit txtLicenseKeyFileName;
        private DevExpress.XtraEditors.LabelControl labelControl2;
        private DevExpress.XtraEditors.SimpleButton btnSaveToFile;
        private DevExpress.XtraEditors.SimpleButton btnCopyToClipboard;
        private DevExpress.XtraEditors.CheckEdit btnActivateOffline;
        private DevExpress.XtraEditors.CheckEdit btnActivateOnline;
        private DevExpress.XtraEditors.LabelControl licenseKeyType;
        private DevExpress.XtraEditors.PictureEdit licenseKeyStatusImage;
        internal DevExpress.XtraEditors.TextEdit licenseKey;
        private DevExpress.XtraEditors.LabelControl description;
        private DevExpress.XtraWizard.WizardPage appPoolCredentialsPage;
        private DevExpress.XtraEditors.TextEdit password;
        private DevExpress.XtraEditors.TextEdit userLogon;
        private DevExpress.XtraEditors.LabelControl passwordLabel;
        private DevExpress.XtraEditors.LabelControl userLabel;
        private DevExpress.XtraWizard.WizardPage uninstallOptionsPage;
        private DevExpress.XtraEditors.LabelControl lblFeatureWarning;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private DevExpress.XtraEditors.TextEdit uninstallUser;
        private DevExpress.XtraGrid.GridControl repEnginesGrid;
        private DevExpress.XtraGrid.Views.Grid.GridView repEnginesGridView;
        private DevExpress.XtraEditors.LabelControl repEnginesLabel;
        private DevExpress.XtraEditors.CheckEdit removeConnectSolution;
        private DevExpress.XtraEditors.TextEdit uninstallPassword;
        private DevExpress.XtraEditors.RadioGroup removeReplicatorOptionGroup;
        private DevExpress.XtraEditors.LabelControl uninstallUserLabel;
        private DevExpress.XtraEditors.LabelControl uninstallPasswordLabel;
        private DevExpress.XtraEditors.CheckEdit removeDatabases;
        private DevExpress.XtraWizard.WizardPage installAndDeployPage;
        private DevExpress.XtraEditors.PictureEdit workingPicture;
        private DevExpress.XtraEditors.LabelControl spNotInstalledLabel;
        private DevExpress.XtraEditors.LabelControl otherServersLabel;
        private DevExpress.XtraEditors.LabelControl finishedLabel;
        private DevExpress.XtraEditors.LabelControl progressLabel;
        private DevExpress.XtraEditors.ProgressBarControl progressBar;
        private DevExpress.XtraWizard.WizardPage installationOptionsPage;
        private DevExpress.XtraEditors.CheckEdit upgradeSolutions;
        private DevExpress.XtraEditors.CheckEdit startServices;
        private DevExpress.XtraWizard.WizardPage selectInstallationTypePage;
        private DevExpress.XtraEditors.RadioGroup installationTypeGroup;
        private DevExpress.XtraWizard.WizardPage existingWorkingFoldersPage;
        private DevExpress.XtraEditors.LabelControl lblUseExistingShareWarning;
        private DevExpress.XtraEditors.SimpleButton browseUnc;
        internal DevExpress.XtraEditors.TextEdit workingFolder;
        private DevExpress.XtraEditors.LabelControl pathLabel;
        private DevExpress.XtraWizard.WizardPage createShareChoicePage;
        private DevExpress.XtraEditors.RadioGroup shareOptions;
        private DevExpress.XtraEditors.LabelControl workingFolderExplanation;
        private DevExpress.XtraWizard.WizardPage createWorkingFoldersPage;
        private DevExpress.XtraEditors.LabelControl lblCreateShareWarning;
        private DevExpress.XtraEditors.SimpleButton browseLocalFileSystem;
        private DevExpress.XtraEditors.LabelControl sharedNetworkFolderLabel;
        private DevExpress.XtraEditors.LabelControl sharedNetworkFolderNameLabel;
        private DevExpress.XtraEditors.TextEdit fileSystemPath;
        private DevExpress.XtraEditors.LabelControl localFileSystemPathLabel;
        private DevExpress.XtraEditors.TextEdit shareName;
        private DevExpress.XtraEditors.LabelControl shareNameLabel;
        private DevExpress.XtraWizard.WizardPage localAdminInfoPage;
        private DevExpress.XtraEditors.LabelControl noLocalAdminCredWarning;
        private DevExpress.XtraEditors.CheckEdit userProvidedLocalAdmin;
        private DevExpress.XtraEditors.TextEdit localAdminPassword;
        internal DevExpress.XtraEditors.TextEdit localAdminUserName;
        private DevExpress.XtraEditors.LabelControl localAdminPasswordLabel;
        private DevExpress.XtraEditors.LabelControl localAdminUserLabel;
        private DevExpress.XtraEditors.LabelControl localAdminExplanation;
        private DevExpress.XtraWizard.WizardPage listWebAppsPage;
        private DevExpress.XtraEditors.LabelControl alreadyEnabledLabel;
        private DevExpress.XtraGrid.GridControl alreadyEnabledGrid;
        private DevExpress.XtraGrid.Views.Grid.GridView alreadyEnabledGridView;
        private DevExpress.XtraEditors.LabelControl uacWarningLabel;
        private DevExpress.XtraGrid.GridControl enableWebAppsGrid;
        private DevExpress.XtraGrid.Views.Grid.GridView enableWebAppsGridview;
        private DevExpress.XtraWizard.WizardPage databaseUpgradePage;
        private DevExpress.XtraEditors.LabelControl lblUpgradeFailed;
        private DevExpress.XtraEditors.LabelControl upgradeFinishedLabel;
        private DevExpress.XtraEditors.LabelControl upgradeLabel;
        private DevExpress.XtraEditors.SimpleButton btnUpgrade;
        private DevExpress.XtraEditors.MarqueeProgressBarControl upgradeMarquee;
        private DevExpress.XtraWizard.CompletionWizardPage completionWizardPage1;
        private DevExpress.XtraEditors.MemoEdit finishPageText;
        private DevExpress.XtraEditors.CheckEdit launchCentralAdminOnClose;
        private DevExpress.XtraWizard.WizardPage farmOptionsPage;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private DevExpress.XtraEditors.LabelControl lblAlertEmail;
        private DevExpress.XtraEditors.MemoEdit txtAlertEmailAddresses;
        private DevExpress.XtraEditors.LabelControl lblChooseWebApp;
        private DevExpress.XtraGrid.GridControl adminWebAppGrid;
        private DevExpress.XtraGrid.Views.Grid.GridView adminWebAppGridview;
        private DevExpress.XtraEditors.CheckEdit chkFarmAdmin;
        internal DevExpress.XtraEditors.TextEdit txtFarmFriendlyName;
        private DevExpress.XtraEditors.LabelControl lblFarmFriendlyName;
        private DevExpress.XtraWizard.WizardPage tornenorCloudConfiguration;
        private System.Windows.Forms.LinkLabel lnkRetrieveAccount;
        private DevExpress.XtraEditors.SimpleButton btnSignIn;
        private DevExpress.XtraEditors.LabelControl txtSignIn;
        private DevExpress.XtraEditors.TextEdit txtTornenorPassword;
        internal DevExpress.XtraEditors.TextEdit txtTornenorUserName;
        private DevExpress.XtraEditors.LabelControl cloudServicesLabel;
        private DevExpress.XtraEditors.CheckEdit enableTelemetry;
        private System.ComponentModel.BackgroundWorker prereqCheckWorker;
        private System.ComponentModel.BackgroundWorker deploymentWorker;
        private System.Windows.Forms.FolderBrowserDialog fileSystemPathBrowser;
        private System.ComponentModel.BackgroundWorker postConfigCheckWorker;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.ComponentModel.BackgroundWorker databaseUpgradeWorker;
        private System.ComponentModel.BackgroundWorker activateLicenseWorker;
        internal System.Windows.Forms.CheckBox chkPushKPIToMonitor;

        /// <summary>
        /// Builds the wizard for the options on the command line. In the interactive run the form is
        /// filled from the farm's saved settings unless the database must be upgraded first (the
        /// upgrade page fills it afterwards); the silent run fills it itself. A farm or database that
        /// can't be reached sets ErrorOccurred.
        /// </summary>
        public ConfigWizard(string[] args)
        {
            // The controls used below are assigned in InitializeComponent, so it has to run before
            // anything touches them.
            InitializeComponent();

            // This call sits outside the try block, so an ArgumentException for a bad command line
            // leaves the constructor and reaches whoever created the wizard, instead of setting
            // ErrorOccurred.
            ParseArgs(args, argDictionary);
            installSilent = argDictionary.ContainsKey("silent");

            // Each grid keeps a reference to its list. Worker handlers and RefreshWebAppStatus
            // later fill these same lists.
            prereqCheckGrid.DataSource = prereqCheckStatus;
            postConfigCheckGrid.DataSource = postConfigCheckStatus;
            enableWebAppsGrid.DataSource = disabledWebAppStatus;
            alreadyEnabledGrid.DataSource = enabledWebAppStatus;
            adminWebAppGrid.DataSource = adminWebAppStatus;
            // The selection is built on enableWebAppsGridview, the view over disabledWebAppStatus,
            // which holds the web applications that can still be enabled.
            selection = new Lorvevex.InstallationWizard.CheckMarkSelection.GridCheckMarksSelection(enableWebAppsGridview);

            // ParseArgs has already lower-cased the filter and limited it to install or uninstall,
            // so a plain string comparison is enough here.
            if (argDictionary["filter"] == "uninstall")
            {
                welcomePageLabel.Text = text.UninstallPage_Description;
                completionWizardPage1.Text = text.UNINSTALL_THANKS_TITLE;
                finishPageText.Text = text.UNINSTALL_THANKS_DESCRIPTION;
            }

            try
            {
                // Reading the local farm is the probe, as in the prerequisite checks: a missing
                // SharePoint assembly means SharePoint is not installed.
                try
                {
                    // The farm object itself is not used. Reading SPFarm.Local is only a probe for
                    // the SharePoint assemblies.
                    Microsoft.SharePoint.Administration.SPFarm farm = Microsoft.SharePoint.Administration.SPFarm.Local;
                }
                catch (System.IO.FileNotFoundException)
                {
                    // Only a missing assembly means SharePoint is absent. Any other exception from
                    // the probe goes to the outer catch and sets errorOccurred instead.
                    sharePointInstalled = false;
                }
                spNotInstalledLabel.Visible = !sharePointInstalled;

                // The && short-circuits, so ReplicatorDatabaseUpgradeRequired, which builds a
                // Replicator, is called only for an interactive run on a SharePoint server. If it
                // throws, the outer catch records the error.
                if (sharePointInstalled && !installSilent && !configHelper.ReplicatorDatabaseUpgradeRequired())
                {
                    configHelper.LoadFormData(this);
                }
            }
            catch (Exception ex)
            {
                // The wizard is still built in this case; the flag only tells the caller through
                // ErrorOccurred.
                errorOccurred = true;
                EventLogHelper logger = new EventLogHelper();
                logger.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Reads the command line into argDictionary under lower-case names ("-name value", or
        /// "-name" alone for "true"); filter defaults to "install". Returns true for a silent run.
        /// An unknown option, a stray value or a filter other than install or uninstall raises an
        /// ArgumentException carrying the usage.
        /// </summary>
        public static bool ParseArgs(string[] args, Dictionary<string, string> argDictionary)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Option names are matched without regard to case. A bare "-" has an empty name,
                // which is not in KnownArgs, so it throws. A token without a leading dash in this
                // position is a stray value and also throws.
                if (!args[i].StartsWith("-") || Array.IndexOf(KnownArgs, args[i].Substring(1).ToLower()) == -1)
                {
                    throw new ArgumentException(String.Format("Unknown argument: {0}{1}{2}", args[i], Environment.NewLine, USAGE));
                }

                string name = args[i].Substring(1).ToLower();
                string value = "true";
                // A value that itself begins with "-" is not taken as this option's value. It is
                // read on the next pass as an option name, so "-password -x" throws as an unknown
                // argument.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                {
                    value = args[++i];
                }
                // Assignment through the indexer means a repeated option does not throw; its last
                // value wins.
                argDictionary[name] = value;
            }

            if (!argDictionary.ContainsKey("filter"))
            {
                argDictionary["filter"] = "install";
            }
            // Only the filter value is lower-cased. The other values, passwords included, are kept
            // exactly as typed.
            argDictionary["filter"] = argDictionary["filter"].ToLower();
            if (argDictionary["filter"] != "install" && argDictionary["filter"] != "uninstall")
            {
                throw new ArgumentException(String.Format("Unknown filter: {0}{1}{2}", argDictionary["filter"], Environment.NewLine, USAGE));
            }

            // Any value given after -silent counts: the key's presence alone makes the run silent.
            return argDictionary.ContainsKey("silent");
        }

        /// <summary>
        /// True when the wizard could not reach the farm or its database while starting.
        /// </summary>
        public bool ErrorOccurred
        {
            get { return errorOccurred; }
        }

        public ConfigHelper ConfigHelper
        {
            get { return configHelper; }
        }

        /// <summary>
        /// True for a run without the wizard's pages (-silent).
        /// </summary>
        public bool InstallSilent
        {
            get { return installSilent; }
        }

        public string LicenseKey
        {
            get { return licenseKey.Text; }
        }

        public string UserLogon
        {
            get { return userLogon.Text; }
        }

        public bool ActivateOnline
        {
            get { return btnActivateOnline.Checked; }
        }

        public string LicenseKeyFileName
        {
            get { return txtLicenseKeyFileName.Text; }
        }

        /// <summary>
        /// The licence details shown under the key once it is activated.
        /// </summary>
        public string LicenseKeyInfo
        {
            get { return lblLicenseInfo.Text; }
            set { lblLicenseInfo.Text = value; }
        }

        /// <summary>
        /// The licence type, or the reason activation failed, shown beside the key.
        /// </summary>
        public string LicenseKeyType
        {
            get { return licenseKeyType.Text; }
            set { licenseKeyType.Text = value; }
        }

        /// <summary>
        /// Puts the values given on the command line into the form, over what LoadFormData read.
        /// </summary>
        public void LoadUserProvidedSettings()
        {
            // TryGetValue leaves each control unchanged when its option is absent, so saved
            // settings already loaded stay in place unless the command line overrides them.
            string value;
            if (argDictionary.TryGetValue("user", out value))
            {
                // One account serves both the install credentials page and the uninstall options
                // page.
                userLogon.Text = value;
                uninstallUser.Text = value;
            }
            if (argDictionary.TryGetValue("password", out value))
            {
                password.Text = value;
                uninstallPassword.Text = value;
            }
            if (argDictionary.TryGetValue("licensekey", out value))
            {
                licenseKey.Text = value;
            }
            if (argDictionary.TryGetValue("licensefile", out value))
            {
                txtLicenseKeyFileName.Text = value;
                // Giving a licence file switches activation to offline, so ActivateOnline then
                // reads false from the radio buttons.
                btnActivateOffline.Checked = true;
            }
            if (argDictionary.TryGetValue("datafolder", out value))
            {
                // Index 0 is the share choice that SelectedPageChanging routes to
                // existingWorkingFoldersPage, so the given folder is taken as an existing share.
                shareOptions.SelectedIndex = 0;
                workingFolder.Text = value;
            }
            if (argDictionary.TryGetValue("localadminuser", out value))
            {
                localAdminUserName.Text = value;
            }
            if (argDictionary.TryGetValue("localadminpassword", out value))
            {
                localAdminPassword.Text = value;
            }
            if (argDictionary.TryGetValue("farmname", out value))
            {
                txtFarmFriendlyName.Text = value;
            }
            if (argDictionary.TryGetValue("startservices", out value))
            {
                // Convert.ToBoolean accepts only "true" or "false", in any case, and throws
                // FormatException for values such as "yes" or "1". A bare "-startservices" has
                // already been stored as "true".
                startServices.Checked = Convert.ToBoolean(value);
            }
            if (argDictionary.TryGetValue("upgradesolutions", out value))
            {
                upgradeSolutions.Checked = Convert.ToBoolean(value);
            }
        }

        /// <summary>
        /// Runs the configuration: on the deployment worker for the wizard's progress page, or on
        /// this thread (runInBackground false) for the silent run, which then ends the way the
        /// worker's completion does.
        /// </summary>
        public void InstallAndDeploy(bool runInBackground)
        {
            // The flag is set before the worker starts, so the buttons and Cancel are locked from
            // the first moment of the run.
            installing = true;
            success = true;
            workingPicture.Visible = true;
            finishedLabel.Text = string.Empty;

            if (runInBackground)
            {
                // In the background case the method returns at once. The worker raises
                // deploymentWorker_RunWorkerCompleted itself when the work ends.
                deploymentWorker.RunWorkerAsync();
                return;
            }

            Exception error = null;
            try
            {
                doWork(sharePointInstalled);
            }
            catch (Exception ex)
            {
                // A failed silent run sets exit code 1 for the process and writes only the
                // exception message to the console.
                Environment.ExitCode = 1;
                Console.WriteLine(ex.Message);
                success = false;
                error = ex;
            }
            // Calls the completion handler directly with a null result, the caught error or null,
            // and cancelled false, so the silent run finishes through the same path as the
            // background run.
            deploymentWorker_RunWorkerCompleted(deploymentWorker, new RunWorkerCompletedEventArgs(null, error, false));
        }

        /// <summary>
        /// Splits the farm's web applications into those still to enable and those enabled, for
        /// the web application page, and lists them all for the administrator farm choice.
        /// </summary>
        internal void RefreshWebAppStatus(List<ReplicatorWebAppStatus> webAppStatuses)
        {
            // All three lists are cleared first, so each call replaces the previous picture of the
            // farm instead of adding to it.
            disabledWebAppStatus.Clear();
            enabledWebAppStatus.Clear();
            adminWebAppStatus.Clear();
            foreach (ReplicatorWebAppStatus status in webAppStatuses)
            {
                // Each web application goes into exactly one of the enabled and disabled lists,
                // and into adminWebAppStatus in either case.
                if (status.Enabled)
                {
                    enabledWebAppStatus.Add(status);
                }
                else
                {
                    disabledWebAppStatus.Add(status);
                }
                adminWebAppStatus.Add(status);
            }
            // The grids do not see changes to their lists until RefreshDataSource is called.
            enableWebAppsGrid.RefreshDataSource();
            alreadyEnabledGrid.RefreshDataSource();
            adminWebAppGrid.RefreshDataSource();
        }

        /// <summary>
        /// Skips the pages the chosen job does not need: uninstall goes from its options to the
        /// progress page, a password reset from the credentials to the progress page, the upgrade
        /// page shows only when the database needs it, and the share choice picks one of the two
        /// folder pages.
        /// </summary>
        private void wizard_SelectedPageChanging(object sender, WizardPageChangingEventArgs e)
        {
            // Only the first matching rule below applies to a page change. Back redirects to the
            // page before the skipped one, and Next to the page after it.
            bool forward = e.Direction == Direction.Forward;
            bool uninstall = argDictionary["filter"] == "uninstall";

            // Example: in an install run, Next from the welcome page lands on uninstallOptionsPage
            // and is sent on to appPoolCredentialsPage; Back from appPoolCredentialsPage is sent
            // to welcomePage.
            if (e.Page == uninstallOptionsPage && !uninstall)
            {
                e.Page = forward ? appPoolCredentialsPage : welcomePage;
            }
            else if (e.Page == appPoolCredentialsPage && uninstall)
            {
                e.Page = forward ? installAndDeployPage : uninstallOptionsPage;
            }
            else if (forward && e.PrevPage == appPoolCredentialsPage && argDictionary.ContainsKey("resetpassword"))
            {
                e.Page = installAndDeployPage;
            }
            else if (e.Page == databaseUpgradePage && !configHelper.ReplicatorDatabaseUpgradeRequired())
            {
                e.Page = forward ? tornenorCloudConfiguration : licenseKeyPage;
            }
            else if (e.Page == existingWorkingFoldersPage && shareOptions.SelectedIndex != 0)
            {
                e.Page = forward ? createWorkingFoldersPage : createShareChoicePage;
            }
            else if (e.Page == createWorkingFoldersPage && shareOptions.SelectedIndex == 0)
            {
                e.Page = forward ? localAdminInfoPage : existingWorkingFoldersPage;
            }
        }

        /// <summary>
        /// Starts the work of the page shown: the prerequisite checks (once), the configuration,
        /// or the post-configuration checks.
        /// </summary>
        private void wizard_SelectedPageChanged(object sender, WizardPageChangedEventArgs e)
        {
            // The flag is set before the check starts, so coming back to this page does not run
            // the check again; only the retest button does.
            if (e.Page == prerequisiteCheckPage && !prereqsChecked)
            {
                prereqsChecked = true;
                retestPrereqs_Click(sender, EventArgs.Empty);
            }
            else if (e.Page == installAndDeployPage && e.Direction == Direction.Forward)
            {
                InstallAndDeploy(true);
            }
            else if (e.Page == completePage && e.Direction == Direction.Forward)
            {
                retestPostChecks_Click(sender, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Keeps Back, Next and Cancel off while the configuration or a prerequisite check runs.
        /// </summary>
        private void wizard_CustomizeCommandButtons(object sender, CustomizeCommandButtonsEventArgs e)
        {
            // IsBusy keeps the buttons locked while the prerequisite worker runs, even when
            // installing is false.
            if (installing || prereqCheckWorker.IsBusy)
            {
                e.PrevButton.Enabled = false;
                e.NextButton.Enabled = false;
                e.CancelButton.Enabled = false;
            }
            else if (e.Page == installAndDeployPage)
            {
                // The configuration has run; it can't be gone back over.
                e.PrevButton.Enabled = false;
                // Next leads on to the post-configuration check page.
                e.NextButton.Enabled = true;
            }
        }

        /// <summary>
        /// The wizard can't be left while the configuration runs.
        /// </summary>
        private void wizard_CancelClick(object sender, CancelEventArgs e)
        {
            // Cancel is refused only while installing is true; otherwise the wizard closes.
            e.Cancel = installing;
        }

        /// <summary>
        /// Opens Central Administration when asked to on the last page.
        /// </summary>
        private void wizard_FinishClick(object sender, CancelEventArgs e)
        {
            // When sharePointInstalled is false, the check stops before any SharePoint type is
            // used here.
            if (launchCentralAdminOnClose.Checked && sharePointInstalled)
            {
                try
                {
                    // The browser opens at the Default-zone address of the Central Administration
                    // web application. Any failure is logged and does not stop the wizard from
                    // closing.
                    System.Diagnostics.Process.Start(Microsoft.SharePoint.Administration.SPAdministrationWebApplication.Local.GetResponseUri(Microsoft.SharePoint.Administration.SPUrlZone.Default).AbsoluteUri);
                }
                catch (Exception ex)
                {
                    EventLogHelper logger = new EventLogHelper();
                    logger.LogError(ex.ToString());
                }
            }
        }

        private void prereqCheckWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // PrerequisiteHelper reports each check through this worker's ReportProgress, which
            // raises ProgressChanged below with a StatusGridRow as its user state.
            PrerequisiteHelper.CheckPrerequisites(prereqCheckWorker, userLogon.Text, password.Text);
        }

        /// <summary>
        /// Adds a check's row, or shows the row again after its status changed (the helper sends
        /// the same row object both times).
        /// </summary>
        private void prereqCheckWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Contains is what keeps a row from being listed twice. When the helper reports a row
            // again after its status changes, only RefreshDataSource runs.
            StatusGridRow gridStatus = (StatusGridRow)e.UserState;
            if (!prereqCheckStatus.Contains(gridStatus))
            {
                prereqCheckStatus.Add(gridStatus);
            }
            prereqCheckGrid.RefreshDataSource();
        }

        /// <summary>
        /// Next is allowed only when no check failed; warnings don't stop the wizard.
        /// </summary>
        private void prereqCheckWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The check counts as failed if the worker threw, or if any row ended with
            // StatusImage.Fail. Rows with other statuses, warnings included, don't block Next.
            bool failed = e.Error != null;
            foreach (StatusGridRow row in prereqCheckStatus)
            {
                if (row.StatusImage == (int)StatusImage.Fail)
                {
                    failed = true;
                }
            }

            if (e.Error != null)
            {
                // The exception message is shown on the page, and failed is already true, so Next
                // stays disabled.
                errorLabel.Text = e.Error.Message;
            }
            // The grid focus returns to the first check row after the refresh.
            prereqCheckGridview.MoveFirst();
            prerequisiteCheckPage.AllowNext = !failed;
            retestPrereqs.Enabled = true;
            // Runs the button rules against the check page again, so the button state reflects the
            // finished check.
            wizard_CustomizeCommandButtons(sender, new CustomizeCommandButtonsEventArgs(new WizardViewInfo(wizard), prerequisiteCheckPage));
        }

        /// <summary>
        /// Signing in to the cloud services: no service is reachable from here, so nothing is done.
        /// </summary>
        private void btnSignIn_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The account retrieval page of the cloud services: its address is in no file.
        /// </summary>
        private void lnkRetrieveAccount_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
        }
    }
}
