/*
 * Drives the configuration wizard, from licence entry through deployment to post-configuration
 * checks. The licence key is reformatted as it is typed and activated online or offline on a
 * background worker. A second worker runs the deployment: it installs or uninstalls services,
 * waits for the configuration database, saves settings, enables the selected web applications and
 * deploys solutions. A third worker runs post-configuration checks whose rows fill a status grid.
 * The workers share form fields such as success, installing, backspace, webAppsThatWereEnabled and
 * the status lists. The "filter" command-line argument picks the credentials and the branch taken
 * in several handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

using DevExpress.XtraEditors.Controls;
using DevExpress.XtraWizard;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Columns;

using Microsoft.Win32;
using Brabefen;
using Brabefen.Licensing;
using Brabefen.Utilities;
using Lorvevex.InstallationWizard.Utilities;

using Lorvevex.Replicator;

namespace Lorvevex.InstallationWizard
{
    public partial class ConfigWizard : Form
    {
        /// <summary>
        /// Reads the EnableLUA policy value from HKLM and treats any positive number as enabled;
        /// for example 1 gives true, while 0 or an absent key or value gives false.
        /// </summary>
        public static bool IsUACEnabled()
        {
            RegistryKey regKey = Registry.LocalMachine;
            // OpenSubKey returns null when the key does not exist, so the value lookup below only
            // runs for an existing key.
            regKey = regKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
            object value = null;
            if (regKey != null)
            {
                value = regKey.GetValue("EnableLUA");
            }
            // Convert.ToInt32(null) yields 0, so a missing key or value ends up on the false path.
            int regVal = Convert.ToInt32(value);
            if (regVal > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Records whether the last key pressed was Delete or Backspace. KeyDown is raised before
        /// the text changes, so FixDashes can tell deleting from typing and avoid pushing the caret
        /// forward past a dash while the user deletes.
        /// </summary>
        private void licenseKeyText_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.KeyCode == Keys.Delete) || (e.KeyCode == Keys.Back))
            {
                backspace = true;
                return;
            }
            backspace = false;
        }

        /// <summary>
        /// Rebuilds the key text as groups of five characters separated by dashes. All dashes are
        /// stripped, then one is inserted at index 5, 11, 17 and so on, while the index is below
        /// the current length. A 25-character key becomes 29 characters with dashes at 5, 11, 17
        /// and 23, the length the activation handlers wait for. No trailing dash is added:
        /// "ABCDEFGHIJ" becomes "ABCDE-FGHIJ".
        /// </summary>
        private void FixDashes()
        {
            // Caret position is captured before the text is replaced so it can be put back
            // afterwards.
            int pos = licenseKey.SelectionStart;
            StringBuilder txt = new StringBuilder(licenseKey.Text);

            txt.Replace("-", "");
            for (int i = 5; i < txt.Length; i += 6)
            {
                txt.Insert(i, "-");
                // When typing, a caret sitting just after a shifted character moves right by one.
                // Typing the sixth character of "ABCDEF" leaves the caret at 6; the dash goes in
                // at 5, so 6 equals i + 1 and the caret moves to 7, after the F.
                if (pos == (i + 1) && !backspace)
                {
                    pos++;
                }
            }

            licenseKey.Text = txt.ToString();
            licenseKey.Refresh();

            // The caret is restored with an empty selection so the next keystroke inserts rather
            // than replaces.
            licenseKey.SelectionStart = pos;
            licenseKey.SelectionLength = 0;
        }



        /// <summary>
        /// Reformats the key first, so the length test sees the dashed form. Activate is enabled
        /// only for a full 29-character key when online activation is chosen, or offline with a
        /// licence file named. A shorter key always disables it; a full key with neither condition
        /// leaves the button as it was.
        /// </summary>
        private void licenseKeyText_EditValueChanged(object sender, EventArgs e)
        {
            FixDashes();

            if (licenseKey.Text.Length == 29)
            {
                if ((btnActivateOnline.Checked || (btnActivateOffline.Checked && !string.IsNullOrEmpty(txtLicenseKeyFileName.Text))))
                {
                    this.btnActivate.Enabled = true;
                }
            }
            else
            {
                this.btnActivate.Enabled = false;
            }
        }

        /// <summary>
        /// Hands the sharePointInstalled field to doWork on the deployment worker's thread.
        /// </summary>
        private void deploymentWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            doWork(sharePointInstalled);
        }

        /// <summary>
        /// Runs the whole deployment and reports failure through the success field and
        /// Environment.ExitCode. When the flag is false, only the services are uninstalled, with
        /// empty credentials. Otherwise the credentials are verified, then one of three branches
        /// runs: a password reset, install, or any other filter value, which uninstalls.
        /// </summary>
        private void doWork(bool sharepointInstalled)
        {
            DeploymentHelper deploymentHelper = new DeploymentHelper(deploymentWorker);

            if (sharepointInstalled)
            {
                bool removeDataFromReplicatorDatabase = false;
                
                // SelectedIndex 0 of the remove option group means data is removed from the
                // database; this flag is only passed to DeploySolutions.
                if (removeReplicatorOptionGroup.SelectedIndex == 0)
                {
                    removeDataFromReplicatorDatabase = true;
                }

                bool changePassword = false;
                //check commandline arguments
                if (argDictionary.ContainsKey("resetpassword"))
                {
                    changePassword = true;
                }

                string userName = "";
                string password = "";
                string filter = argDictionary["filter"];

                // This comparison is case-sensitive, unlike the ToLower test below; any value
                // other than exactly "uninstall" uses the main logon fields.
                if (filter == "uninstall")
                {
                    userName = uninstallUser.Text;
                    password = uninstallPassword.Text;
                }
                else
                {
                    userName = userLogon.Text;
                    password = this.password.Text;
                }

                // This throw happens before the try below, so it is not caught here.
                // BackgroundWorker hands it to RunWorkerCompleted as e.Error, which shows the
                // error text, while ExitCode stays unchanged on this path.
                if (!DeploymentHelper.VerifyUserLogon(userName, password))
                {
                    throw new ArgumentException("Login or password information is incorrect.");
                }

                try
                {
                    // Checked before the install test, so resetpassword takes precedence. The
                    // services are reinstalled with the current filter and the new credentials.
                    if (changePassword)
                    {
                        Console.WriteLine("Begin changing password.");
                        deploymentHelper.InstallReplicatorServices(filter, startServices.Checked, userName, password);
                        Console.WriteLine("Change password completed.");
                    }
                    else if (filter.ToLower() == "install")
                    {
                        // In silent mode the licence is activated here, because the licence page
                        // is never clicked. A failed activation prints the message and returns
                        // as a failed run, so the services are not installed.
                        if (InstallSilent)
                        {
                            try
                            {
                                DeploymentHelper.ActivateLicense(LicenseKey, txtLicenseKeyFileName.Text, userLogon.Text, this.password.Text);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.Message);
                                Environment.ExitCode = 1;
                                success = false;
                                return;
                            }
                        }

                        Console.WriteLine("Begin installation of Replicator services.");
                        // Services are installed before the database check, because the loop below
                        // needs them to be running.
                        deploymentHelper.InstallReplicatorServices(filter, startServices.Checked, userName, password);
                        Console.WriteLine("Installation of Replicator services completed.");

                        bool databaseExists = false;
                        //check to see if database is available
                        for (int j = 4; j > 0; j--)
                        {
                            databaseExists = configHelper.IsDatabaseReady(j, userName, password);
                            if (databaseExists)
                            {
                                break;
                            }
                        }

                        if (databaseExists)
                        {
                            Console.WriteLine("Begin saving settings to Replicator database.");

                            // Settings are saved for every index of installationTypeGroup except
                            // 1.
                            if (installationTypeGroup.SelectedIndex != 1)
                            {
                                bool pushKPIToMonitor = chkPushKPIToMonitor.Checked;
                                // Monitor credentials are sent only when pushing KPIs is checked;
                                // otherwise both are empty strings.
                                string tornenorUserName = pushKPIToMonitor ? txtTornenorUserName.Text : string.Empty;
                                string tornenorPassword = pushKPIToMonitor ? txtTornenorPassword.Text : string.Empty;

                                // Index 0 saves the working folder path; any other index saves the
                                // UNC path built by shareName_EditValueChanged.
                                // postConfigCheckWorker_DoWork makes the same choice for UNCPath.
                                // The logon credentials are passed twice, in two parameter
                                // positions.
                                if (shareOptions.SelectedIndex == 0)
                                {
                                    deploymentHelper.SaveChangesToDatabase(userName, password, workingFolder.Text,
                                                                              userName, password,
                                                                              localAdminUserName.Text, localAdminPassword.Text, txtFarmFriendlyName.Text, tornenorUserName, tornenorPassword, pushKPIToMonitor);
                                }
                                else
                                {
                                    deploymentHelper.SaveChangesToDatabase(userName, password, sharedNetworkFolderLabel.Text,
                                                                              userName, password,
                                                                              localAdminUserName.Text, localAdminPassword.Text, txtFarmFriendlyName.Text, tornenorUserName, tornenorPassword, pushKPIToMonitor);
                                }
                            }

                            // A failure to register the engine is ignored and the run continues.
                            try
                            {
                                deploymentHelper.RegisterEngine();
                            }
                            catch
                            {
                            }

                            Console.WriteLine("Enabling web applications for replication.");
                            // If enableWebApps throws, the applications already added to
                            // webAppsThatWereEnabled stay there, including the one whose enable
                            // call failed, because each is added before it is enabled.
                            try
                            {
                                enableWebApps();
                            }
                            catch
                            {
                            }

                            // Passes true when UAC is off.
                            deploymentHelper.UpdateVirtualDirectories(!IsUACEnabled());

                            Console.WriteLine("Enabling web applications for replication completed.");

                            if (chkFarmAdmin.Checked)
                            {
                                List<string> listOfAlertEmailAddresses = new List<string>();
                                string[] emailAddresses = txtAlertEmailAddresses.Text.Split(';');
                                foreach (string email in emailAddresses)
                                {
                                    if (string.IsNullOrEmpty(email.Trim()))
                                        continue;

                                    listOfAlertEmailAddresses.Add(email.Trim());
                                }

                                // The proxy URL comes from the row focused in adminWebAppGridview,
                                // mapped to its data-source index in adminWebAppStatus.
                                deploymentHelper.SetFarmAsAdmin(txtFarmFriendlyName.Text,
                                                                adminWebAppStatus[adminWebAppGridview.GetFocusedDataSourceRowIndex()].Url, listOfAlertEmailAddresses);
                            }
                            else
                            {
                                deploymentHelper.ClearFarmAsAdmin();
                            }

                            Console.WriteLine("Saving settings to Replicator database completed.");
                        }
                        else
                        {
                            // The progress message contains "Error", so
                            // deploymentWorker_ProgressChanged sets success to false. The run
                            // still goes on to the solution step below.
                            Console.WriteLine("Could not save to database.  Verify that the Replicator Services have been started and the database has been created.");
                            deploymentWorker.ReportProgress(0, @"Error saving settings to Replicator Configuration Database.");
                        }

                        // Solutions are deployed whether or not the settings were saved.
                        if (upgradeSolutions.Checked)
                        {
                            Console.WriteLine("Beginning solution deployment.");
                            deploymentHelper.DeploySolutions(filter, userName, password, removeDataFromReplicatorDatabase, removeDatabases.Checked);
                            Console.WriteLine("Solution deployment completed.");
                        }
                        Console.WriteLine("Configuration Completed.");
                    }
                    else
                    {
                        // Reached for any filter other than install. The engine is unregistered
                        // first, then the same InstallReplicatorServices call used for installing
                        // runs with this filter.
                        deploymentHelper.UnregisterEngine();

                        Console.WriteLine("Begin uninstalling Replicator services.");
                        deploymentHelper.InstallReplicatorServices(filter, startServices.Checked, userName, password);
                        Console.WriteLine("Uninstallation of Replicator services completed.");

                        if (upgradeSolutions.Checked)
                        {
                            Console.WriteLine("Begin retracting Replicator solutions.");
                            deploymentHelper.DeploySolutions(filter, userName, password, removeDataFromReplicatorDatabase, removeDatabases.Checked);
                            Console.WriteLine("Replicator solutions retraction completed.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches anything thrown in the three branches. It sets the exit code, writes
                    // the full exception to the console and the event log, and clears success, so
                    // the completion handler shows the error text even though e.Error is null.
                    Environment.ExitCode = 1;
                    Console.WriteLine(ex.ToString());

                    EventLogHelper log = new EventLogHelper();
                    log.LogError(ex.ToString());

                    success = false;
                }
            }
            else
            {
                Console.WriteLine("Begin uninstalling Replicator services.");
                // The filter is ignored on this path, and success is left unchanged, so the
                // completion handler reports success.
                deploymentHelper.InstallReplicatorServices("uninstall", false, string.Empty, string.Empty);
                Console.WriteLine("Uninstallation of Replicator services compelted.");
            }
        }



        private void deploymentWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Every ReportProgress call on this worker must pass a string. A message containing
            // "Error" (case-sensitive) marks the run failed and does not advance the bar; every
            // other message advances it by one step.
            string message = (string)e.UserState;
            progressLabel.Text = message;

            
            if (!message.Contains("Error"))
            {
                progressBar.PerformStep();
            }
            else
            {
                success = false;
            }

            installAndDeployPage.Refresh();
        }

        /// <summary>
        /// Clears installing, then either closes the form (silent mode) or refreshes the wizard
        /// buttons by calling wizard_CustomizeCommandButtons directly. Close does not leave this
        /// method, so in silent mode the status and registry steps below still run.
        /// </summary>
        private void deploymentWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            installing = false;

            if (InstallSilent)
            {
                this.Close();
            }
            else
            {
                wizard_CustomizeCommandButtons(sender, new CustomizeCommandButtonsEventArgs(new WizardViewInfo(wizard), installAndDeployPage));
            }
            
            // Success needs both the success field and no exception from DoWork; only then is the
            // install flag written to the registry.
            if (success && e.Error == null)
            {
                finishedLabel.Text = "Configuration complete!";
                progressLabel.Visible = false;
                progressBar.EditValue = progressBar.Properties.Maximum;
                SetRegKey();
            }
            else
            {
                progressLabel.Text = "An error occurred during Brabefen Replicator configuration.  Please see the event log for details.";
                progressLabel.Location = new Point(5, 30);
            }
            workingPicture.Visible = false;
        }

        /// <summary>
        /// Writes LocalMachineInstall as the string "0" after an uninstall and "1" otherwise. It
        /// writes to both the native and the Wow6432Node key. A missing key is skipped, since
        /// OpenSubKey does not create it. Only the second write is inside a try.
        /// </summary>
        private void SetRegKey()
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brabefen\Replicator", true))
            {
                if (regKey != null)
                {
                    if (argDictionary["filter"].Equals("uninstall"))
                    {
                        regKey.SetValue("LocalMachineInstall", "0");
                    }
                    else
                    {
                        regKey.SetValue("LocalMachineInstall", "1");
                    }
                }
            }

            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Brabefen\Replicator", true))
                {
                    if (regKey != null)
                    {
                        if (argDictionary["filter"].Equals("uninstall"))
                        {
                            regKey.SetValue("LocalMachineInstall", "0");
                        }
                        else
                        {
                            regKey.SetValue("LocalMachineInstall", "1");
                        }
                    }
                }
            }
            catch
            {

            }
        }

        private void browse_Click(object sender, EventArgs e)
        {
            // Seeds the dialog with the current path. The free-space check runs even when the
            // dialog is cancelled.
            fileSystemPathBrowser.SelectedPath = workingFolder.Text;
            if (fileSystemPathBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                workingFolder.Text = fileSystemPathBrowser.SelectedPath;
            }

            VerifyWorkingFolderFreeSpace();

        }



        private void shareName_EditValueChanged(object sender, EventArgs e)
        {
            // Builds the UNC path from the local machine name and the typed share name; machine
            // SRV01 with share "Repl" gives \\SRV01\Repl.
            sharedNetworkFolderLabel.Text = @"\\" + System.Environment.MachineName + @"\" + shareName.Text;
        }

        private void browseLocalFileSystem_Click(object sender, EventArgs e)
        {
            // Same pattern as browse_Click, for the path used when creating a share.
            fileSystemPathBrowser.SelectedPath = fileSystemPath.Text;
            if (fileSystemPathBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                fileSystemPath.Text = fileSystemPathBrowser.SelectedPath;
            }

            VerifyFileSystemPathFreeSpace();
        }

        /// <summary>
        /// Database removal is only allowed alongside data removal. Index 1 unchecks and disables
        /// the checkbox, index 0 re-enables it, and any other index leaves it as is.
        /// </summary>
        private void removeReplicatorOptionGroup_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (removeReplicatorOptionGroup.SelectedIndex == 0)
            {
                removeDatabases.Enabled = true;
            }
            else if (removeReplicatorOptionGroup.SelectedIndex == 1)
            {
                removeDatabases.Checked = false;
                removeDatabases.Enabled = false;
            }
        }



        /// <summary>
        /// Shows the local admin credential fields when checked, and the warning otherwise. Hiding
        /// the fields does not clear them, and doWork reads their text whatever this box's state.
        /// </summary>
        private void userProvidedLocalAdmin_CheckedChanged(object sender, EventArgs e)
        {
            if (userProvidedLocalAdmin.Checked)
            {
                localAdminUserLabel.Visible = true;
                localAdminUserName.Visible = true;
                localAdminPasswordLabel.Visible = true;
                localAdminPassword.Visible = true;
                noLocalAdminCredWarning.Visible = false;
            }
            else
            {
                localAdminUserLabel.Visible = false;
                localAdminUserName.Visible = false;
                localAdminPasswordLabel.Visible = false;
                localAdminPassword.Visible = false;
                noLocalAdminCredWarning.Visible = true;
            }
        }

        /// <summary>
        /// Collects the chosen settings into a Hashtable under fixed keys for
        /// PostConfigCheckHelper. The credential and UNC path choices are made the same way as in
        /// doWork. Each key is added once, as Hashtable.Add throws on duplicates. "enabledwebapps"
        /// is present only when some selected application is still disabled, so consumers must
        /// allow for it to be missing.
        /// </summary>
        private void postConfigCheckWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Hashtable configCheckValues = new Hashtable();

            if (argDictionary["filter"] == "uninstall")
            {
                configCheckValues.Add("UNCUserName", uninstallUser.Text);
                configCheckValues.Add("UNCPassword", uninstallPassword.Text);
            }
            else
            {
                configCheckValues.Add("UNCUserName", userLogon.Text);
                configCheckValues.Add("UNCPassword", password.Text);
            }

            if (shareOptions.SelectedIndex == 0)
            {
                configCheckValues.Add("UNCPath", workingFolder.Text);
            }
            else
            {
                configCheckValues.Add("UNCPath", sharedNetworkFolderLabel.Text);
            }

            if (removeConnectSolution.Checked)
            {
                configCheckValues.Add("removeconnect", true);
            }
            else
            {
                configCheckValues.Add("removeconnect", false);
            }

            configCheckValues.Add("licensekey", licenseKey.Text);
            configCheckValues.Add("removedatabase", removeDatabases.Checked);

            bool removedFromFarm = false;
            // A failure reading the option group leaves removedFromFarm false.
            try
            {
                if (removeReplicatorOptionGroup.SelectedIndex == 0)
                {
                    removedFromFarm = true;
                }
            }
            catch
            {
            }
            configCheckValues.Add("removedfromfarm", removedFromFarm);

            if (EnablingWebApps())
            {
                configCheckValues.Add("enabledwebapps", webAppsThatWereEnabled);
            }

            configCheckValues.Add("farmisadmin", chkFarmAdmin.Checked);
            // Read even when the farm admin box is unchecked, using the same focused-row lookup as
            // doWork.
            configCheckValues.Add("proxywebappurl", adminWebAppStatus[adminWebAppGridview.GetFocusedDataSourceRowIndex()].Url);
            configCheckValues.Add("alertemailaddresses", txtAlertEmailAddresses.Text);

            configCheckValues.Add("friendlyname", txtFarmFriendlyName.Text);

            // Web application info is fetched fresh here rather than taken from the grids.
            PostConfigCheckHelper.CheckConfiguration(postConfigCheckWorker, configCheckValues, argDictionary["filter"], sharePointInstalled, ReplicatorSetupHelper.GetWebAppInfo(true));
        }

        private void postConfigCheckWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Merges by CheckToPerform: an existing row gets the new message and image, otherwise
            // the row is appended. A check reported twice therefore updates one grid row.
            StatusGridRow gridStatus = (StatusGridRow)e.UserState;

            bool found = false;
            for (int i = 0; i < postConfigCheckStatus.Count; i++)
            {
                if (gridStatus.CheckToPerform == postConfigCheckStatus[i].CheckToPerform)
                {
                    postConfigCheckStatus[i].Message = gridStatus.Message;
                    postConfigCheckStatus[i].StatusImage = gridStatus.StatusImage;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                postConfigCheckStatus.Add(gridStatus);
            }


             // The column widths are changed once, the first time a row with status image 3 or 4
             // arrives; after that the Message width is already 255.
             if (this.postConfigGridView.Columns["Message"].Width != 255)
            {
                if (gridStatus.StatusImage == 4 || gridStatus.StatusImage == 3)
                {
                    this.postConfigGridView.Columns["CheckToPerform"].Width = 275;
                    this.postConfigGridView.Columns["Message"].Width = 255;
                }
            }
            postConfigCheckGrid.RefreshDataSource();

        }

        /// <summary>
        /// Moves to the first row and lets the user continue or retest. The wizard child at index 2
        /// is enabled only if it is a WizardButton.
        /// </summary>
        private void postConfigCheckWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            postConfigGridView.MoveFirst();
            completePage.AllowNext = true;
            retestPostChecks.Enabled = true;

            if (wizard.Controls[2].GetType() == typeof(WizardButton))
            {
                wizard.Controls[2].Enabled = true;
            }
        }

        /// <summary>
        /// Clears the grid and blocks Next, Retest and the same wizard button until
        /// postConfigCheckWorker_RunWorkerCompleted turns them back on. This keeps RunWorkerAsync
        /// from being called while the worker is still busy.
        /// </summary>
        private void retestPostChecks_Click(object sender, EventArgs e)
        {
            postConfigCheckStatus.Clear();
            postConfigCheckGrid.RefreshDataSource();

            completePage.AllowNext = false;
            retestPostChecks.Enabled = false;

            if (wizard.Controls[2].GetType() == typeof(WizardButton))
            {
                wizard.Controls[2].Enabled = false;
            }

            postConfigCheckWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Same reset for the prerequisite grid. The wizard buttons are refreshed after the worker
        /// starts, so they reflect the disabled Next.
        /// </summary>
        private void retestPrereqs_Click(object sender, EventArgs e)
        {
            errorLabel.Text = string.Empty;
            prereqCheckStatus.Clear();
            prereqCheckGrid.RefreshDataSource();

            prerequisiteCheckPage.AllowNext = false;

            retestPrereqs.Enabled = false;
            prereqCheckWorker.RunWorkerAsync();

            wizard_CustomizeCommandButtons(sender, new CustomizeCommandButtonsEventArgs(new WizardViewInfo(wizard), prerequisiteCheckPage));
        }

        /// <summary>
        /// Despite its name, this tests btnActivateOnline. Online activation disables the request
        /// and licence-file controls, and enables Activate for a full key without disabling it for
        /// a short one. Offline activation enables those controls, and then Activate needs both a
        /// licence file name and a full 29-character key.
        /// </summary>
        private void btnActivateOffline_CheckedChanged(object sender, EventArgs e)
        {
            if (btnActivateOnline.Checked)
            {
                labelControl3.Enabled = false;
                labelControl4.Enabled = false;
                labelControl5.Enabled = false;
                btnCopyToClipboard.Enabled = false;
                btnSaveToFile.Enabled = false;

                labelControl2.Enabled = false;
                txtLicenseKeyFileName.Enabled = false;
                btnLicenseFileBrowse.Enabled = false;

                if (licenseKey.Text.Length == 29)
                    btnActivate.Enabled = true;
            }
            else
            {
                labelControl3.Enabled = true;
                labelControl4.Enabled = true;
                labelControl5.Enabled = true;
                btnCopyToClipboard.Enabled = true;
                btnSaveToFile.Enabled = true;

                labelControl2.Enabled = true;
                txtLicenseKeyFileName.Enabled = true;
                btnLicenseFileBrowse.Enabled = true;

                btnActivate.Enabled = false;

                if (txtLicenseKeyFileName.Text != string.Empty && licenseKey.Text.Length == 29)
                    btnActivate.Enabled = true;
            }


        }

        private void btnLicenseFileBrowse_Click(object sender, EventArgs e)
        {
            // Seeds the dialog with the current file name.
            openFileDialog.FileName = this.txtLicenseKeyFileName.Text;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
                this.txtLicenseKeyFileName.Text = this.openFileDialog.FileName;

        }

        private void txtLicenseKeyFileName_EditValueChanged(object sender, EventArgs e)
        {
            // Any non-empty file name enables Activate, whatever the key length or mode. The
            // length rule is applied again when the key text or mode changes.
            if (txtLicenseKeyFileName.Text != string.Empty)
                this.btnActivate.Enabled = true;
        }

        private void btnCopyToClipboard_Click(object sender, EventArgs e)
        {
            // If generation fails, the request field keeps its previous value, so the check below
            // tests whatever request was last generated.
            GenerateOfflineActivationRequest();

            if (!string.IsNullOrEmpty(_offlineActivationRequestString))
            {
                Clipboard.SetText(_offlineActivationRequestString);
                lblActivationRequestStatus.Text = @"Activation Request successfully copied to clipboard.";
            }
        }

        private void btnSaveToFile_Click(object sender, EventArgs e)
        {
            GenerateOfflineActivationRequest();

            if (!string.IsNullOrEmpty(_offlineActivationRequestString))
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();

                // The filter shows .lic files only. The StreamWriter disposes the stream from
                // OpenFile, and the request is written followed by a line break.
                saveFileDialog.Filter = "Lic file| *.lic";
                saveFileDialog.Title = "Save the Offline Activation Request String";

                if ((saveFileDialog.ShowDialog() == DialogResult.OK) && (!string.IsNullOrEmpty(saveFileDialog.FileName)))
                {
                    using (StreamWriter sw = new StreamWriter(saveFileDialog.OpenFile()))
                        sw.WriteLine(_offlineActivationRequestString);

                    lblActivationRequestStatus.Text = @"Activation Request written to file """ + saveFileDialog.FileName + @"""";
                }
            }
        }

        private void GenerateOfflineActivationRequest()
        {
            try
            {
                // Looks up the farm ID with the same logon and password, then builds the request
                // from it and the key. Any exception's message goes to the status label instead of
                // propagating to the click handlers.
                _offlineActivationRequestString = configHelper.GenerateOfflineActivationRequest(
                    LicenseKey,
                    configHelper.GetFarmId(UserLogon, password.Text),
                    UserLogon,
                    password.Text);
            }
            catch (Exception ex)
            {
                lblActivationRequestStatus.Text = ex.Message;
            }
        }

        private void btnActivate_Click(object sender, EventArgs e)
        {
            // Disables Activate and Next while activation runs, and resets the label to black in
            // case an earlier failure turned it red.
            btnActivate.Enabled = false;
            
            licenseKeyType.ForeColor = Color.Black;
            licenseKeyType.Text = "Activating...";
            licenseKeyType.Visible = true;

            licenseKeyPage.AllowNext = false;
            activateLicenseWorker.RunWorkerAsync();
        }

        private void activateLicenseWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker itself is passed in. The outcome is read from configHelper's
            // ActivationWarningFound and ActivationSuccessful flags when the worker completes.
            configHelper.ValidateLicenseKey(ActivateOnline, LicenseKey, UserLogon, LicenseKeyFileName, activateLicenseWorker, password.Text);
        }

        private void activateLicenseWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            licenseKeyStatusImage.Visible = true;
            lblLicenseCountExceeded.Visible = false;
            // The warning is checked first, so a warning shows the Wrong icon and the count label
            // and keeps Next blocked even if ActivationSuccessful is also set. Only a plain
            // success allows Next and saves the key.
            if (configHelper.ActivationWarningFound)
            {
                licenseKeyStatusImage.Image = Image.FromStream(GetType().Assembly.GetManifestResourceStream("Lorvevex.InstallationWizard.Wrong.ico"));
                lblLicenseCountExceeded.Visible = true;
            }
            else if (configHelper.ActivationSuccessful)
            {
                licenseKeyStatusImage.Image = Image.FromStream(GetType().Assembly.GetManifestResourceStream("Lorvevex.InstallationWizard.Good.ico"));
                licenseKeyPage.AllowNext = true;
                SaveLicenseToRegistry();
            }
            else
            {
                licenseKeyType.ForeColor = Color.Red;
                licenseKeyStatusImage.Image = Image.FromStream(GetType().Assembly.GetManifestResourceStream("Lorvevex.InstallationWizard.Wrong.ico"));
            }

            // Activate is re-enabled whatever the outcome.
            btnActivate.Enabled = true;
        }

        private void SaveLicenseToRegistry()
        {
            // The key is encrypted once, and the same value is written to both the native and the
            // Wow6432Node key. Each write has its own try, so a failure on one does not stop the
            // other, and missing keys are skipped.
            string lic = Utilities.Security.EncryptMessage(licenseKey.Text);

            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brabefen\Replicator", true))
                {
                    if (regKey != null)
                    {
                        regKey.SetValue("LicenseKey", lic);
                    }
                }
            }
            catch
            {
            }

            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Brabefen\Replicator", true))
                {
                    if (regKey != null)
                    {
                        regKey.SetValue("LicenseKey", lic);
                    }
                }
            }
            catch
            {
            }
        }

        private void SaveFarmIDToRegistry()
        {
            // The farm ID is stored under the Lorvevex key, not the Brabefen key used for the
            // licence and install flag.
            string farmId = configHelper.GetFarmId(UserLogon, password.Text).ToString();

            // GetFarmId runs outside these guards, so its failure propagates. Each write below is
            // guarded separately and skips a missing key.
            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Lorvevex\Replicator", true))
                {
                    if (regKey != null)
                    {
                        regKey.SetValue("FarmID", farmId);
                    }
                }
            }
            catch
            {
            }

            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Lorvevex\Replicator", true))
                {
                    if (regKey != null)
                    {
                        regKey.SetValue("FarmID", farmId);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Re-checks free space whenever focus leaves the working folder box.
        /// </summary>
        private void workingFolder_Leave(object sender, EventArgs e)
        {
            VerifyWorkingFolderFreeSpace();
        }

        /// <summary>
        /// VerifyFreeDiskSpace returns true when there is enough space, which hides the warning.
        /// Otherwise the helper's message, passed by ref, is shown if it set one, or else the
        /// resource warning text.
        /// </summary>
        private void VerifyWorkingFolderFreeSpace()
        {
            FileShareHelper helper = new FileShareHelper();
            string customErrorMessage = string.Empty;
            if (helper.VerifyFreeDiskSpace(workingFolder.Text, ref customErrorMessage))
            {
                lblUseExistingShareWarning.Visible = false;
            }
            else
            {
                if (!string.IsNullOrEmpty(customErrorMessage))
                {
                    lblUseExistingShareWarning.Text = customErrorMessage;
                }
                else
                {
                    lblUseExistingShareWarning.Text = Replicator.Utilities.ResourceText.GetString("CONFIG_WIZARD_LOW_DISK_SPACE_WARNING");
                }
                lblUseExistingShareWarning.Visible = true;
            }
        }

        /// <summary>
        /// Re-checks free space whenever focus leaves the file system path box.
        /// </summary>
        private void fileSystemPath_Leave(object sender, EventArgs e)
        {
            VerifyFileSystemPathFreeSpace();
        }


        /// <summary>
        /// Same logic as VerifyWorkingFolderFreeSpace, for fileSystemPath and its warning label.
        /// </summary>
        private void VerifyFileSystemPathFreeSpace()
        {
            FileShareHelper helper = new FileShareHelper();
            string customErrorMessage = string.Empty;
            if (helper.VerifyFreeDiskSpace(fileSystemPath.Text, ref customErrorMessage))
            {
                lblCreateShareWarning.Visible = false;
            }
            else
            {
                if (!string.IsNullOrEmpty(customErrorMessage))
                {
                    lblCreateShareWarning.Text = customErrorMessage;
                }
                else
                {
                    lblCreateShareWarning.Text = Replicator.Utilities.ResourceText.GetString("CONFIG_WIZARD_LOW_DISK_SPACE_WARNING");
                }
                lblCreateShareWarning.Visible = true;
            }
        }

        private void enableWebApps()
        {
            // Walks disabledWebAppStatus by data index and converts each index to a row handle,
            // since the checkmark selection works by handle. Only selected rows still marked not
            // enabled are recorded and then enabled. The list is never cleared here, so repeated
            // runs append to it.
            for (int i = 0; i < this.disabledWebAppStatus.Count; i++)
            {
                int r = this.enableWebAppsGridview.GetRowHandle(i);
                if (selection.IsRowSelected(r) && !disabledWebAppStatus[i].Enabled)
                {
                    webAppsThatWereEnabled.Add(disabledWebAppStatus[i]);
                    ReplicatorSetupHelper.EnableWebApps(disabledWebAppStatus[i]);
                }
            }
        }

        /// <summary>
        /// Same test as enableWebApps without side effects; returns true at the first qualifying
        /// row. postConfigCheckWorker_DoWork uses it to decide whether to add the "enabledwebapps"
        /// entry.
        /// </summary>
        private bool EnablingWebApps()
        {
            for (int i = 0; i < this.disabledWebAppStatus.Count; i++)
            {
                int r = this.enableWebAppsGridview.GetRowHandle(i);
                if (selection.IsRowSelected(r) && !disabledWebAppStatus[i].Enabled)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Exposes the grid checkmark selection within the assembly.
        /// </summary>
        internal Lorvevex.InstallationWizard.CheckMarkSelection.GridCheckMarksSelection Selection
        {
            get { return this.selection; }
        }

        private void textedit_CustomDisplayText(object sender, CustomDisplayTextEventArgs e)
        {
            // e.Value must be a bool; the cast throws for any other type, including null.
            if ((bool)e.Value)
            { 
                e.DisplayText = "Yes";
            }
            else
            {
                e.DisplayText = "No";
            }
        }

        /// <summary>
        /// Click event of the upgrade button on the database upgrade page
        /// </summary>
        private void btnUpgrade_Click(object sender, EventArgs e)
        {
            // Locks Back and Cancel, starts the marquee and disables the button, so the upgrade
            // cannot be started twice or left midway.
            this.databaseUpgradePage.AllowCancel = false;
            this.databaseUpgradePage.AllowBack = false;
            this.upgradeMarquee.Visible = true;
            this.upgradeMarquee.Properties.Stopped = false;
            this.btnUpgrade.Enabled = false;
            databaseUpgradeWorker.RunWorkerAsync();
        }

        /// <summary>
        /// DoWork event of the database upgrade background thread
        /// </summary>
        private void databaseUpgradeWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs UpgradeDatabases on the worker thread.
            UpgradeDatabases();
        }

        /// <summary>
        /// This method upgrades the replication engine databases
        /// </summary>
        public void UpgradeDatabases()
        {
            // A new Replicator is created per call and passed with null and two false flags to the
            // static upgrade. Called directly, it runs on the caller's thread.
            Lorvevex.Replicator.Replicator replicator = new Replicator.Replicator();
            Lorvevex.Replicator.ReplicationEngine.UpgradeDatabases(replicator, null, false, false);
        }
    }
}
