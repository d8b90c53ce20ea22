using System.Windows.Forms;

namespace Lorvevex.InstallationWizard
{
  public partial class ConfigWizard : Form
  {
    /// <summary>
    /// Page navigation order follows Pages.AddRange, not the Controls.Add order.
    /// </summary>
    private void InitializeComponent() {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigWizard));
      this.wizard = new DevExpress.XtraWizard.WizardControl();
      this.welcomePage = new DevExpress.XtraWizard.WelcomeWizardPage();
      this.pictureEdit1 = new DevExpress.XtraEditors.PictureEdit();
      this.welcomePageLabel = new DevExpress.XtraEditors.LabelControl();
      this.prerequisiteCheckPage = new DevExpress.XtraWizard.WizardPage();
      this.retestPrereqs = new DevExpress.XtraEditors.SimpleButton();
      this.errorLabel = new DevExpress.XtraEditors.LabelControl();
      this.prereqCheckGrid = new DevExpress.XtraGrid.GridControl();
      this.prereqCheckGridview = new DevExpress.XtraGrid.Views.Grid.GridView();
      this.completePage = new DevExpress.XtraWizard.WizardPage();
      this.retestPostChecks = new DevExpress.XtraEditors.SimpleButton();
      this.postConfigCheckGrid = new DevExpress.XtraGrid.GridControl();
      this.postConfigGridView = new DevExpress.XtraGrid.Views.Grid.GridView();
      this.licenseKeyPage = new DevExpress.XtraWizard.WizardPage();
      this.lblLicenseInfo = new DevExpress.XtraEditors.LabelControl();
      this.lblLicenseCountExceeded = new DevExpress.XtraEditors.LabelControl();
      this.btnActivate = new DevExpress.XtraEditors.SimpleButton();
      this.panelControl1 = new DevExpress.XtraEditors.PanelControl();
      this.lblActivationRequestStatus = new DevExpress.XtraEditors.LabelControl();
      this.labelControl5 = new DevExpress.XtraEditors.LabelControl();
      this.labelControl4 = new DevExpress.XtraEditors.LabelControl();
      this.labelControl3 = new DevExpress.XtraEditors.LabelControl();
      this.btnLicenseFileBrowse = new DevExpress.XtraEditors.SimpleButton();
      this.txtLicenseKeyFileName = new DevExpress.XtraEditors.TextEdit();
      this.labelControl2 = new DevExpress.XtraEditors.LabelControl();
      this.btnSaveToFile = new DevExpress.XtraEditors.SimpleButton();
      this.btnCopyToClipboard = new DevExpress.XtraEditors.SimpleButton();
      this.btnActivateOffline = new DevExpress.XtraEditors.CheckEdit();
      this.btnActivateOnline = new DevExpress.XtraEditors.CheckEdit();
      this.licenseKeyType = new DevExpress.XtraEditors.LabelControl();
      this.licenseKeyStatusImage = new DevExpress.XtraEditors.PictureEdit();
      this.licenseKey = new DevExpress.XtraEditors.TextEdit();
      this.description = new DevExpress.XtraEditors.LabelControl();
      this.appPoolCredentialsPage = new DevExpress.XtraWizard.WizardPage();
      this.password = new DevExpress.XtraEditors.TextEdit();
      this.userLogon = new DevExpress.XtraEditors.TextEdit();
      this.passwordLabel = new DevExpress.XtraEditors.LabelControl();
      this.userLabel = new DevExpress.XtraEditors.LabelControl();
      this.uninstallOptionsPage = new DevExpress.XtraWizard.WizardPage();
      this.lblFeatureWarning = new DevExpress.XtraEditors.LabelControl();
      this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
      this.uninstallUser = new DevExpress.XtraEditors.TextEdit();
      this.repEnginesGrid = new DevExpress.XtraGrid.GridControl();
      this.repEnginesGridView = new DevExpress.XtraGrid.Views.Grid.GridView();
      this.repEnginesLabel = new DevExpress.XtraEditors.LabelControl();
      this.removeConnectSolution = new DevExpress.XtraEditors.CheckEdit();
      this.uninstallPassword = new DevExpress.XtraEditors.TextEdit();
      this.removeReplicatorOptionGroup = new DevExpress.XtraEditors.RadioGroup();
      this.uninstallUserLabel = new DevExpress.XtraEditors.LabelControl();
      this.uninstallPasswordLabel = new DevExpress.XtraEditors.LabelControl();
      this.removeDatabases = new DevExpress.XtraEditors.CheckEdit();
      this.installAndDeployPage = new DevExpress.XtraWizard.WizardPage();
      this.workingPicture = new DevExpress.XtraEditors.PictureEdit();
      this.spNotInstalledLabel = new DevExpress.XtraEditors.LabelControl();
      this.otherServersLabel = new DevExpress.XtraEditors.LabelControl();
      this.finishedLabel = new DevExpress.XtraEditors.LabelControl();
      this.progressLabel = new DevExpress.XtraEditors.LabelControl();
      this.progressBar = new DevExpress.XtraEditors.ProgressBarControl();
      this.installationOptionsPage = new DevExpress.XtraWizard.WizardPage();
      this.upgradeSolutions = new DevExpress.XtraEditors.CheckEdit();
      this.startServices = new DevExpress.XtraEditors.CheckEdit();
      this.selectInstallationTypePage = new DevExpress.XtraWizard.WizardPage();
      this.installationTypeGroup = new DevExpress.XtraEditors.RadioGroup();
      this.existingWorkingFoldersPage = new DevExpress.XtraWizard.WizardPage();
      this.lblUseExistingShareWarning = new DevExpress.XtraEditors.LabelControl();
      this.browseUnc = new DevExpress.XtraEditors.SimpleButton();
      this.workingFolder = new DevExpress.XtraEditors.TextEdit();
      this.pathLabel = new DevExpress.XtraEditors.LabelControl();
      this.createShareChoicePage = new DevExpress.XtraWizard.WizardPage();
      this.shareOptions = new DevExpress.XtraEditors.RadioGroup();
      this.workingFolderExplanation = new DevExpress.XtraEditors.LabelControl();
      this.createWorkingFoldersPage = new DevExpress.XtraWizard.WizardPage();
      this.lblCreateShareWarning = new DevExpress.XtraEditors.LabelControl();
      this.browseLocalFileSystem = new DevExpress.XtraEditors.SimpleButton();
      this.sharedNetworkFolderLabel = new DevExpress.XtraEditors.LabelControl();
      this.sharedNetworkFolderNameLabel = new DevExpress.XtraEditors.LabelControl();
      this.fileSystemPath = new DevExpress.XtraEditors.TextEdit();
      this.localFileSystemPathLabel = new DevExpress.XtraEditors.LabelControl();
      this.shareName = new DevExpress.XtraEditors.TextEdit();
      this.shareNameLabel = new DevExpress.XtraEditors.LabelControl();
      this.localAdminInfoPage = new DevExpress.XtraWizard.WizardPage();
      this.noLocalAdminCredWarning = new DevExpress.XtraEditors.LabelControl();
      this.userProvidedLocalAdmin = new DevExpress.XtraEditors.CheckEdit();
      this.localAdminPassword = new DevExpress.XtraEditors.TextEdit();
      this.localAdminUserName = new DevExpress.XtraEditors.TextEdit();
      this.localAdminPasswordLabel = new DevExpress.XtraEditors.LabelControl();
      this.localAdminUserLabel = new DevExpress.XtraEditors.LabelControl();
      this.localAdminExplanation = new DevExpress.XtraEditors.LabelControl();
      this.listWebAppsPage = new DevExpress.XtraWizard.WizardPage();
      this.alreadyEnabledLabel = new DevExpress.XtraEditors.LabelControl();
      this.alreadyEnabledGrid = new DevExpress.XtraGrid.GridControl();
      this.alreadyEnabledGridView = new DevExpress.XtraGrid.Views.Grid.GridView();
      this.uacWarningLabel = new DevExpress.XtraEditors.LabelControl();
      this.enableWebAppsGrid = new DevExpress.XtraGrid.GridControl();
      this.enableWebAppsGridview = new DevExpress.XtraGrid.Views.Grid.GridView();
      this.databaseUpgradePage = new DevExpress.XtraWizard.WizardPage();
      this.lblUpgradeFailed = new DevExpress.XtraEditors.LabelControl();
      this.upgradeFinishedLabel = new DevExpress.XtraEditors.LabelControl();
      this.upgradeLabel = new DevExpress.XtraEditors.LabelControl();
      this.btnUpgrade = new DevExpress.XtraEditors.SimpleButton();
      this.upgradeMarquee = new DevExpress.XtraEditors.MarqueeProgressBarControl();
      this.completionWizardPage1 = new DevExpress.XtraWizard.CompletionWizardPage();
      this.finishPageText = new DevExpress.XtraEditors.MemoEdit();
      this.launchCentralAdminOnClose = new DevExpress.XtraEditors.CheckEdit();
      this.farmOptionsPage = new DevExpress.XtraWizard.WizardPage();
      this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
      this.lblAlertEmail = new DevExpress.XtraEditors.LabelControl();
      this.txtAlertEmailAddresses = new DevExpress.XtraEditors.MemoEdit();
      this.lblChooseWebApp = new DevExpress.XtraEditors.LabelControl();
      this.adminWebAppGrid = new DevExpress.XtraGrid.GridControl();
      this.adminWebAppGridview = new DevExpress.XtraGrid.Views.Grid.GridView();
      this.chkFarmAdmin = new DevExpress.XtraEditors.CheckEdit();
      this.txtFarmFriendlyName = new DevExpress.XtraEditors.TextEdit();
      this.lblFarmFriendlyName = new DevExpress.XtraEditors.LabelControl();
      this.tornenorCloudConfiguration = new DevExpress.XtraWizard.WizardPage();
      this.lnkRetrieveAccount = new System.Windows.Forms.LinkLabel();
      this.btnSignIn = new DevExpress.XtraEditors.SimpleButton();
      this.txtSignIn = new DevExpress.XtraEditors.LabelControl();
      this.txtTornenorPassword = new DevExpress.XtraEditors.TextEdit();
      this.txtTornenorUserName = new DevExpress.XtraEditors.TextEdit();
      this.cloudServicesLabel = new DevExpress.XtraEditors.LabelControl();
      this.enableTelemetry = new DevExpress.XtraEditors.CheckEdit();
      this.prereqCheckWorker = new System.ComponentModel.BackgroundWorker();
      this.deploymentWorker = new System.ComponentModel.BackgroundWorker();
      this.fileSystemPathBrowser = new System.Windows.Forms.FolderBrowserDialog();
      this.postConfigCheckWorker = new System.ComponentModel.BackgroundWorker();
      this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
      this.databaseUpgradeWorker = new System.ComponentModel.BackgroundWorker();
      this.activateLicenseWorker = new System.ComponentModel.BackgroundWorker();
      this.chkPushKPIToMonitor = new System.Windows.Forms.CheckBox();
      ((System.ComponentModel.ISupportInitialize)(this.wizard)).BeginInit();
      this.wizard.SuspendLayout();
      this.welcomePage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.pictureEdit1.Properties)).BeginInit();
      this.prerequisiteCheckPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.prereqCheckGrid)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.prereqCheckGridview)).BeginInit();
      this.completePage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.postConfigCheckGrid)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.postConfigGridView)).BeginInit();
      this.licenseKeyPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.panelControl1)).BeginInit();
      this.panelControl1.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.txtLicenseKeyFileName.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.btnActivateOffline.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.btnActivateOnline.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.licenseKeyStatusImage.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.licenseKey.Properties)).BeginInit();
      this.appPoolCredentialsPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.password.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.userLogon.Properties)).BeginInit();
      this.uninstallOptionsPage.SuspendLayout();
      this.tableLayoutPanel1.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.uninstallUser.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.repEnginesGrid)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.repEnginesGridView)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.removeConnectSolution.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.uninstallPassword.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.removeReplicatorOptionGroup.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.removeDatabases.Properties)).BeginInit();
      this.installAndDeployPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.workingPicture.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.progressBar.Properties)).BeginInit();
      this.installationOptionsPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.upgradeSolutions.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.startServices.Properties)).BeginInit();
      this.selectInstallationTypePage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.installationTypeGroup.Properties)).BeginInit();
      this.existingWorkingFoldersPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.workingFolder.Properties)).BeginInit();
      this.createShareChoicePage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.shareOptions.Properties)).BeginInit();
      this.createWorkingFoldersPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.fileSystemPath.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.shareName.Properties)).BeginInit();
      this.localAdminInfoPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.userProvidedLocalAdmin.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.localAdminPassword.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.localAdminUserName.Properties)).BeginInit();
      this.listWebAppsPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.alreadyEnabledGrid)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.alreadyEnabledGridView)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.enableWebAppsGrid)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.enableWebAppsGridview)).BeginInit();
      this.databaseUpgradePage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.upgradeMarquee.Properties)).BeginInit();
      this.completionWizardPage1.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.finishPageText.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.launchCentralAdminOnClose.Properties)).BeginInit();
      this.farmOptionsPage.SuspendLayout();
      this.tableLayoutPanel2.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.txtAlertEmailAddresses.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.adminWebAppGrid)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.adminWebAppGridview)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.chkFarmAdmin.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.txtFarmFriendlyName.Properties)).BeginInit();
      this.tornenorCloudConfiguration.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.txtTornenorPassword.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.txtTornenorUserName.Properties)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.enableTelemetry.Properties)).BeginInit();
      this.SuspendLayout();
      // 
      // wizard
      // 
      this.wizard.Controls.Add(this.welcomePage);
      this.wizard.Controls.Add(this.prerequisiteCheckPage);
      this.wizard.Controls.Add(this.completePage);
      this.wizard.Controls.Add(this.licenseKeyPage);
      this.wizard.Controls.Add(this.appPoolCredentialsPage);
      this.wizard.Controls.Add(this.uninstallOptionsPage);
      this.wizard.Controls.Add(this.installAndDeployPage);
      this.wizard.Controls.Add(this.installationOptionsPage);
      this.wizard.Controls.Add(this.selectInstallationTypePage);
      this.wizard.Controls.Add(this.existingWorkingFoldersPage);
      this.wizard.Controls.Add(this.createShareChoicePage);
      this.wizard.Controls.Add(this.createWorkingFoldersPage);
      this.wizard.Controls.Add(this.localAdminInfoPage);
      this.wizard.Controls.Add(this.listWebAppsPage);
      this.wizard.Controls.Add(this.databaseUpgradePage);
      this.wizard.Controls.Add(this.completionWizardPage1);
      this.wizard.Controls.Add(this.farmOptionsPage);
      this.wizard.Controls.Add(this.tornenorCloudConfiguration);
      this.wizard.Dock = System.Windows.Forms.DockStyle.Fill;
      this.wizard.Location = new System.Drawing.Point(0, 0);
      this.wizard.Name = "wizard";
      this.wizard.Pages.AddRange(new DevExpress.XtraWizard.BaseWizardPage[] {
            this.welcomePage,
            this.uninstallOptionsPage,
            this.appPoolCredentialsPage,
            this.prerequisiteCheckPage,
            this.selectInstallationTypePage,
            this.licenseKeyPage,
            this.databaseUpgradePage,
            this.tornenorCloudConfiguration,
            this.createShareChoicePage,
            this.existingWorkingFoldersPage,
            this.createWorkingFoldersPage,
            this.localAdminInfoPage,
            this.listWebAppsPage,
            this.farmOptionsPage,
            this.installationOptionsPage,
            this.installAndDeployPage,
            this.completePage,
            this.completionWizardPage1});
      this.wizard.Size = new System.Drawing.Size(644, 575);
      this.wizard.Text = "";
      this.wizard.WizardStyle = DevExpress.XtraWizard.WizardStyle.WizardAero;
      this.wizard.SelectedPageChanged += new DevExpress.XtraWizard.WizardPageChangedEventHandler(this.wizard_SelectedPageChanged);
      this.wizard.SelectedPageChanging += new DevExpress.XtraWizard.WizardPageChangingEventHandler(this.wizard_SelectedPageChanging);
      this.wizard.CancelClick += new System.ComponentModel.CancelEventHandler(this.wizard_CancelClick);
      this.wizard.FinishClick += new System.ComponentModel.CancelEventHandler(this.wizard_FinishClick);
      this.wizard.CustomizeCommandButtons += new DevExpress.XtraWizard.WizardCustomizeCommandButtonsEventHandler(this.wizard_CustomizeCommandButtons);
      // 
      // welcomePage
      // 
      this.welcomePage.Controls.Add(this.pictureEdit1);
      this.welcomePage.Controls.Add(this.welcomePageLabel);
      this.welcomePage.Name = "welcomePage";
      this.welcomePage.Size = new System.Drawing.Size(584, 415);
      this.welcomePage.Text = "Welcome to the Brabefen Replicator Configuration Wizard";
      // 
      // pictureEdit1
      // 
      this.pictureEdit1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
      this.pictureEdit1.EditValue = global::Lorvevex.InstallationWizard.Properties.Resources.brabefen_logo;
      this.pictureEdit1.Location = new System.Drawing.Point(270, 327);
      this.pictureEdit1.Name = "pictureEdit1";
      this.pictureEdit1.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
      this.pictureEdit1.Size = new System.Drawing.Size(311, 85);
      this.pictureEdit1.TabIndex = 1;
      // 
      // welcomePageLabel
      // 
      this.welcomePageLabel.Location = new System.Drawing.Point(4, 4);
      this.welcomePageLabel.Name = "welcomePageLabel";
      this.welcomePageLabel.Size = new System.Drawing.Size(266, 13);
      this.welcomePageLabel.TabIndex = 0;
      this.welcomePageLabel.Text = "This wizard will help you configure Brabefen Replicator.";
      // 
      // prerequisiteCheckPage
      // 
      this.prerequisiteCheckPage.Controls.Add(this.retestPrereqs);
      this.prerequisiteCheckPage.Controls.Add(this.errorLabel);
      this.prerequisiteCheckPage.Controls.Add(this.prereqCheckGrid);
      this.prerequisiteCheckPage.Name = "prerequisiteCheckPage";
      this.prerequisiteCheckPage.Size = new System.Drawing.Size(584, 415);
      this.prerequisiteCheckPage.Text = "Prerequisite Checks";
      // 
      // retestPrereqs
      // 
      this.retestPrereqs.Location = new System.Drawing.Point(506, 389);
      this.retestPrereqs.Name = "retestPrereqs";
      this.retestPrereqs.Size = new System.Drawing.Size(75, 23);
      this.retestPrereqs.TabIndex = 2;
      this.retestPrereqs.Text = "Retest";
      this.retestPrereqs.Click += new System.EventHandler(this.retestPrereqs_Click);
      // 
      // errorLabel
      // 
      this.errorLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.errorLabel.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.errorLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.errorLabel.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
      this.errorLabel.Location = new System.Drawing.Point(4, 389);
      this.errorLabel.MaximumSize = new System.Drawing.Size(495, 0);
      this.errorLabel.Name = "errorLabel";
      this.errorLabel.Size = new System.Drawing.Size(495, 0);
      this.errorLabel.TabIndex = 1;
      // 
      // prereqCheckGrid
      // 
      this.prereqCheckGrid.Location = new System.Drawing.Point(0, 0);
      this.prereqCheckGrid.MainView = this.prereqCheckGridview;
      this.prereqCheckGrid.Name = "prereqCheckGrid";
      this.prereqCheckGrid.Size = new System.Drawing.Size(580, 383);
      this.prereqCheckGrid.TabIndex = 0;
      this.prereqCheckGrid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.prereqCheckGridview});
      // 
      // prereqCheckGridview
      // 
      this.prereqCheckGridview.AppearancePrint.Row.Options.UseTextOptions = true;
      this.prereqCheckGridview.AppearancePrint.Row.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.prereqCheckGridview.GridControl = this.prereqCheckGrid;
      this.prereqCheckGridview.HorzScrollStep = 1;
      this.prereqCheckGridview.Name = "prereqCheckGridview";
      this.prereqCheckGridview.OptionsBehavior.Editable = false;
      this.prereqCheckGridview.OptionsCustomization.AllowFilter = false;
      this.prereqCheckGridview.OptionsCustomization.AllowGroup = false;
      this.prereqCheckGridview.OptionsCustomization.AllowSort = false;
      this.prereqCheckGridview.OptionsMenu.EnableColumnMenu = false;
      this.prereqCheckGridview.OptionsView.ColumnAutoWidth = false;
      this.prereqCheckGridview.OptionsView.RowAutoHeight = true;
      this.prereqCheckGridview.OptionsView.ShowGroupPanel = false;
      // 
      // completePage
      // 
      this.completePage.Controls.Add(this.retestPostChecks);
      this.completePage.Controls.Add(this.postConfigCheckGrid);
      this.completePage.Name = "completePage";
      this.completePage.Size = new System.Drawing.Size(584, 415);
      this.completePage.Text = "Configuration Confirmation";
      // 
      // retestPostChecks
      // 
      this.retestPostChecks.Location = new System.Drawing.Point(506, 389);
      this.retestPostChecks.Name = "retestPostChecks";
      this.retestPostChecks.Size = new System.Drawing.Size(75, 23);
      this.retestPostChecks.TabIndex = 2;
      this.retestPostChecks.Text = "Retest";
      this.retestPostChecks.Click += new System.EventHandler(this.retestPostChecks_Click);
      // 
      // postConfigCheckGrid
      // 
      this.postConfigCheckGrid.Location = new System.Drawing.Point(0, 0);
      this.postConfigCheckGrid.MainView = this.postConfigGridView;
      this.postConfigCheckGrid.Name = "postConfigCheckGrid";
      this.postConfigCheckGrid.Size = new System.Drawing.Size(580, 383);
      this.postConfigCheckGrid.TabIndex = 1;
      this.postConfigCheckGrid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.postConfigGridView});
      // 
      // postConfigGridView
      // 
      this.postConfigGridView.AppearancePrint.Row.Options.UseTextOptions = true;
      this.postConfigGridView.AppearancePrint.Row.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.postConfigGridView.GridControl = this.postConfigCheckGrid;
      this.postConfigGridView.Name = "postConfigGridView";
      this.postConfigGridView.OptionsBehavior.Editable = false;
      this.postConfigGridView.OptionsCustomization.AllowFilter = false;
      this.postConfigGridView.OptionsCustomization.AllowGroup = false;
      this.postConfigGridView.OptionsCustomization.AllowSort = false;
      this.postConfigGridView.OptionsMenu.EnableColumnMenu = false;
      this.postConfigGridView.OptionsView.ColumnAutoWidth = false;
      this.postConfigGridView.OptionsView.RowAutoHeight = true;
      this.postConfigGridView.OptionsView.ShowGroupPanel = false;
      // 
      // licenseKeyPage
      // 
      this.licenseKeyPage.Controls.Add(this.lblLicenseInfo);
      this.licenseKeyPage.Controls.Add(this.lblLicenseCountExceeded);
      this.licenseKeyPage.Controls.Add(this.btnActivate);
      this.licenseKeyPage.Controls.Add(this.panelControl1);
      this.licenseKeyPage.Controls.Add(this.licenseKeyType);
      this.licenseKeyPage.Controls.Add(this.licenseKeyStatusImage);
      this.licenseKeyPage.Controls.Add(this.licenseKey);
      this.licenseKeyPage.Controls.Add(this.description);
      this.licenseKeyPage.Name = "licenseKeyPage";
      this.licenseKeyPage.Size = new System.Drawing.Size(584, 415);
      this.licenseKeyPage.Text = "License Key Information";
      // 
      // lblLicenseInfo
      // 
      this.lblLicenseInfo.Location = new System.Drawing.Point(6, 64);
      this.lblLicenseInfo.Name = "lblLicenseInfo";
      this.lblLicenseInfo.Size = new System.Drawing.Size(0, 13);
      this.lblLicenseInfo.TabIndex = 12;
      // 
      // lblLicenseCountExceeded
      // 
      this.lblLicenseCountExceeded.Appearance.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.lblLicenseCountExceeded.Appearance.ForeColor = System.Drawing.Color.Red;
      this.lblLicenseCountExceeded.Location = new System.Drawing.Point(6, 390);
      this.lblLicenseCountExceeded.Name = "lblLicenseCountExceeded";
      this.lblLicenseCountExceeded.Size = new System.Drawing.Size(476, 16);
      this.lblLicenseCountExceeded.TabIndex = 11;
      this.lblLicenseCountExceeded.Text = "Activating Replicator on this farm would exceed your purchased licenses.";
      this.lblLicenseCountExceeded.Visible = false;
      // 
      // btnActivate
      // 
      this.btnActivate.Enabled = false;
      this.btnActivate.Location = new System.Drawing.Point(6, 355);
      this.btnActivate.Name = "btnActivate";
      this.btnActivate.Size = new System.Drawing.Size(75, 23);
      this.btnActivate.TabIndex = 10;
      this.btnActivate.Text = "Activate";
      this.btnActivate.Click += new System.EventHandler(this.btnActivate_Click);
      // 
      // panelControl1
      // 
      this.panelControl1.Controls.Add(this.lblActivationRequestStatus);
      this.panelControl1.Controls.Add(this.labelControl5);
      this.panelControl1.Controls.Add(this.labelControl4);
      this.panelControl1.Controls.Add(this.labelControl3);
      this.panelControl1.Controls.Add(this.btnLicenseFileBrowse);
      this.panelControl1.Controls.Add(this.txtLicenseKeyFileName);
      this.panelControl1.Controls.Add(this.labelControl2);
      this.panelControl1.Controls.Add(this.btnSaveToFile);
      this.panelControl1.Controls.Add(this.btnCopyToClipboard);
      this.panelControl1.Controls.Add(this.btnActivateOffline);
      this.panelControl1.Controls.Add(this.btnActivateOnline);
      this.panelControl1.Location = new System.Drawing.Point(4, 81);
      this.panelControl1.Name = "panelControl1";
      this.panelControl1.Size = new System.Drawing.Size(577, 303);
      this.panelControl1.TabIndex = 9;
      // 
      // lblActivationRequestStatus
      // 
      this.lblActivationRequestStatus.Location = new System.Drawing.Point(39, 120);
      this.lblActivationRequestStatus.Name = "lblActivationRequestStatus";
      this.lblActivationRequestStatus.Size = new System.Drawing.Size(0, 13);
      this.lblActivationRequestStatus.TabIndex = 11;
      // 
      // labelControl5
      // 
      this.labelControl5.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.labelControl5.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.labelControl5.Enabled = false;
      this.labelControl5.Location = new System.Drawing.Point(27, 199);
      this.labelControl5.Name = "labelControl5";
      this.labelControl5.Size = new System.Drawing.Size(501, 13);
      this.labelControl5.TabIndex = 9;
      this.labelControl5.Text = "3. Click \"Browse\" to locate the file and click \"Activate\" to complete the activation process.";
      // 
      // labelControl4
      // 
      this.labelControl4.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.labelControl4.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.labelControl4.Enabled = false;
      this.labelControl4.Location = new System.Drawing.Point(27, 152);
      this.labelControl4.Name = "labelControl4";
      this.labelControl4.Size = new System.Drawing.Size(501, 13);
      this.labelControl4.TabIndex = 8;
      this.labelControl4.Text = "2. Submit the collected data to http://vendor.example/OfflineActivation to get an" +
          " activation key file.";
      // 
      // labelControl3
      // 
      this.labelControl3.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.labelControl3.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.labelControl3.Enabled = false;
      this.labelControl3.Location = new System.Drawing.Point(27, 65);
      this.labelControl3.Name = "labelControl3";
      this.labelControl3.Size = new System.Drawing.Size(545, 13);
      this.labelControl3.TabIndex = 7;
      this.labelControl3.Text = "1. Click \"Copy Activation Data to Clipboard\" or \"Save Activation Data to File\" t" +
          "o collect the activation data. ";
      // 
      // btnLicenseFileBrowse
      // 
      this.btnLicenseFileBrowse.Enabled = false;
      this.btnLicenseFileBrowse.Location = new System.Drawing.Point(496, 223);
      this.btnLicenseFileBrowse.Name = "btnLicenseFileBrowse";
      this.btnLicenseFileBrowse.Size = new System.Drawing.Size(75, 23);
      this.btnLicenseFileBrowse.TabIndex = 6;
      this.btnLicenseFileBrowse.Text = "Browse";
      this.btnLicenseFileBrowse.Click += new System.EventHandler(this.btnLicenseFileBrowse_Click);
      // 
      // txtLicenseKeyFileName
      // 
      this.txtLicenseKeyFileName.Enabled = false;
      this.txtLicenseKeyFileName.Location = new System.Drawing.Point(146, 226);
      this.txtLicenseKeyFileName.Name = "txtLicenseKeyFileName";
      this.txtLicenseKeyFileName.Size = new System.Drawing.Size(344, 20);
      this.txtLicenseKeyFileName.TabIndex = 5;
      this.txtLicenseKeyFileName.EditValueChanged += new System.EventHandler(this.txtLicenseKeyFileName_EditValueChanged);
      // 
      // labelControl2
      // 
      this.labelControl2.Enabled = false;
      this.labelControl2.Location = new System.Drawing.Point(53, 229);
      this.labelControl2.Name = "labelControl2";
      this.labelControl2.Size = new System.Drawing.Size(92, 13);
      this.labelControl2.TabIndex = 4;
      this.labelControl2.Text = "Activation Key File:";
      // 
      // btnSaveToFile
      // 
      this.btnSaveToFile.Enabled = false;
      this.btnSaveToFile.Location = new System.Drawing.Point(308, 93);
      this.btnSaveToFile.Name = "btnSaveToFile";
      this.btnSaveToFile.Size = new System.Drawing.Size(185, 23);
      this.btnSaveToFile.TabIndex = 3;
      this.btnSaveToFile.Text = "Save Activation Data to File";
      this.btnSaveToFile.Click += new System.EventHandler(this.btnSaveToFile_Click);
      // 
      // btnCopyToClipboard
      // 
      this.btnCopyToClipboard.Enabled = false;
      this.btnCopyToClipboard.Location = new System.Drawing.Point(105, 93);
      this.btnCopyToClipboard.Name = "btnCopyToClipboard";
      this.btnCopyToClipboard.Size = new System.Drawing.Size(185, 23);
      this.btnCopyToClipboard.TabIndex = 2;
      this.btnCopyToClipboard.Text = "Copy Activation Data to Clipboard";
      this.btnCopyToClipboard.Click += new System.EventHandler(this.btnCopyToClipboard_Click);
      // 
      // btnActivateOffline
      // 
      this.btnActivateOffline.Location = new System.Drawing.Point(6, 29);
      this.btnActivateOffline.Name = "btnActivateOffline";
      this.btnActivateOffline.Properties.Caption = "Activate Offline";
      this.btnActivateOffline.Properties.CheckStyle = DevExpress.XtraEditors.Controls.CheckStyles.Radio;
      this.btnActivateOffline.Properties.RadioGroupIndex = 1;
      this.btnActivateOffline.Size = new System.Drawing.Size(110, 19);
      this.btnActivateOffline.TabIndex = 1;
      this.btnActivateOffline.TabStop = false;
      this.btnActivateOffline.CheckedChanged += new System.EventHandler(this.btnActivateOffline_CheckedChanged);
      // 
      // btnActivateOnline
      // 
      this.btnActivateOnline.EditValue = true;
      this.btnActivateOnline.Location = new System.Drawing.Point(6, 2);
      this.btnActivateOnline.Name = "btnActivateOnline";
      this.btnActivateOnline.Properties.Caption = "Activate Online";
      this.btnActivateOnline.Properties.CheckStyle = DevExpress.XtraEditors.Controls.CheckStyles.Radio;
      this.btnActivateOnline.Properties.RadioGroupIndex = 1;
      this.btnActivateOnline.Size = new System.Drawing.Size(110, 19);
      this.btnActivateOnline.TabIndex = 0;
      // 
      // licenseKeyType
      // 
      this.licenseKeyType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.licenseKeyType.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.licenseKeyType.Location = new System.Drawing.Point(6, 47);
      this.licenseKeyType.Name = "licenseKeyType";
      this.licenseKeyType.Size = new System.Drawing.Size(575, 13);
      this.licenseKeyType.TabIndex = 3;
      this.licenseKeyType.Text = "labelControl1";
      this.licenseKeyType.Visible = false;
      // 
      // licenseKeyStatusImage
      // 
      this.licenseKeyStatusImage.EditValue = ((object)(resources.GetObject("licenseKeyStatusImage.EditValue")));
      this.licenseKeyStatusImage.Location = new System.Drawing.Point(491, 20);
      this.licenseKeyStatusImage.Name = "licenseKeyStatusImage";
      this.licenseKeyStatusImage.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
      this.licenseKeyStatusImage.Size = new System.Drawing.Size(28, 24);
      this.licenseKeyStatusImage.TabIndex = 2;
      this.licenseKeyStatusImage.Visible = false;
      // 
      // licenseKey
      // 
      this.licenseKey.EditValue = "";
      this.licenseKey.Location = new System.Drawing.Point(4, 24);
      this.licenseKey.Name = "licenseKey";
      this.licenseKey.Properties.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
      this.licenseKey.Properties.MaxLength = 29;
      this.licenseKey.Size = new System.Drawing.Size(481, 20);
      this.licenseKey.TabIndex = 1;
      this.licenseKey.EditValueChanged += new System.EventHandler(this.licenseKeyText_EditValueChanged);
      this.licenseKey.KeyDown += new System.Windows.Forms.KeyEventHandler(this.licenseKeyText_KeyDown);
      // 
      // description
      // 
      this.description.Location = new System.Drawing.Point(6, 4);
      this.description.Name = "description";
      this.description.Size = new System.Drawing.Size(274, 13);
      this.description.TabIndex = 0;
      this.description.Text = "Please enter the license key purchased with this product:";
      // 
      // appPoolCredentialsPage
      // 
      this.appPoolCredentialsPage.Controls.Add(this.password);
      this.appPoolCredentialsPage.Controls.Add(this.userLogon);
      this.appPoolCredentialsPage.Controls.Add(this.passwordLabel);
      this.appPoolCredentialsPage.Controls.Add(this.userLabel);
      this.appPoolCredentialsPage.Name = "appPoolCredentialsPage";
      this.appPoolCredentialsPage.Size = new System.Drawing.Size(584, 415);
      this.appPoolCredentialsPage.Text = "Central Administration Application Pool Credentials";
      // 
      // password
      // 
      this.password.Location = new System.Drawing.Point(75, 36);
      this.password.Name = "password";
      this.password.Properties.PasswordChar = '*';
      this.password.Size = new System.Drawing.Size(233, 20);
      this.password.TabIndex = 3;
      // 
      // userLogon
      // 
      this.userLogon.Location = new System.Drawing.Point(75, 10);
      this.userLogon.Name = "userLogon";
      this.userLogon.Size = new System.Drawing.Size(233, 20);
      this.userLogon.TabIndex = 2;
      // 
      // passwordLabel
      // 
      this.passwordLabel.Location = new System.Drawing.Point(4, 43);
      this.passwordLabel.Name = "passwordLabel";
      this.passwordLabel.Size = new System.Drawing.Size(46, 13);
      this.passwordLabel.TabIndex = 1;
      this.passwordLabel.Text = "Password";
      // 
      // userLabel
      // 
      this.userLabel.Location = new System.Drawing.Point(4, 18);
      this.userLabel.Name = "userLabel";
      this.userLabel.Size = new System.Drawing.Size(64, 13);
      this.userLabel.TabIndex = 0;
      this.userLabel.Text = "User Account";
      // 
      // uninstallOptionsPage
      // 
      this.uninstallOptionsPage.Controls.Add(this.lblFeatureWarning);
      this.uninstallOptionsPage.Controls.Add(this.tableLayoutPanel1);
      this.uninstallOptionsPage.Name = "uninstallOptionsPage";
      this.uninstallOptionsPage.Padding = new System.Windows.Forms.Padding(0, 0, 12, 0);
      this.uninstallOptionsPage.Size = new System.Drawing.Size(584, 415);
      this.uninstallOptionsPage.Text = "Uninstall Options";
      // 
      // lblFeatureWarning
      // 
      this.lblFeatureWarning.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.lblFeatureWarning.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.lblFeatureWarning.Location = new System.Drawing.Point(3, 386);
      this.lblFeatureWarning.Name = "lblFeatureWarning";
      this.lblFeatureWarning.Size = new System.Drawing.Size(569, 26);
      this.lblFeatureWarning.TabIndex = 1;
      this.lblFeatureWarning.Text = "NOTE: If the Brabefen Replicator for SharePoint - Replication Status Event Recei" +
          "ver feature has been enabled in any web sites, it should be deactivated before u" +
          "ninstalling.";
      // 
      // tableLayoutPanel1
      // 
      this.tableLayoutPanel1.BackColor = System.Drawing.Color.Transparent;
      this.tableLayoutPanel1.ColumnCount = 2;
      this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
      this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
      this.tableLayoutPanel1.Controls.Add(this.uninstallUser, 1, 0);
      this.tableLayoutPanel1.Controls.Add(this.repEnginesGrid, 0, 5);
      this.tableLayoutPanel1.Controls.Add(this.repEnginesLabel, 0, 4);
      this.tableLayoutPanel1.Controls.Add(this.removeConnectSolution, 0, 3);
      this.tableLayoutPanel1.Controls.Add(this.uninstallPassword, 1, 1);
      this.tableLayoutPanel1.Controls.Add(this.removeReplicatorOptionGroup, 1, 2);
      this.tableLayoutPanel1.Controls.Add(this.uninstallUserLabel, 0, 0);
      this.tableLayoutPanel1.Controls.Add(this.uninstallPasswordLabel, 0, 1);
      this.tableLayoutPanel1.Controls.Add(this.removeDatabases, 0, 2);
      this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
      this.tableLayoutPanel1.Name = "tableLayoutPanel1";
      this.tableLayoutPanel1.RowCount = 6;
      this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
      this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
      this.tableLayoutPanel1.Size = new System.Drawing.Size(572, 380);
      this.tableLayoutPanel1.TabIndex = 8;
      // 
      // uninstallUser
      // 
      this.uninstallUser.Dock = System.Windows.Forms.DockStyle.Fill;
      this.uninstallUser.Location = new System.Drawing.Point(178, 3);
      this.uninstallUser.Name = "uninstallUser";
      this.uninstallUser.Size = new System.Drawing.Size(391, 20);
      this.uninstallUser.TabIndex = 2;
      // 
      // repEnginesGrid
      // 
      this.tableLayoutPanel1.SetColumnSpan(this.repEnginesGrid, 2);
      this.repEnginesGrid.Dock = System.Windows.Forms.DockStyle.Fill;
      this.repEnginesGrid.Location = new System.Drawing.Point(3, 142);
      this.repEnginesGrid.MainView = this.repEnginesGridView;
      this.repEnginesGrid.Name = "repEnginesGrid";
      this.repEnginesGrid.Size = new System.Drawing.Size(566, 235);
      this.repEnginesGrid.TabIndex = 6;
      this.repEnginesGrid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.repEnginesGridView});
      // 
      // repEnginesGridView
      // 
      this.repEnginesGridView.GridControl = this.repEnginesGrid;
      this.repEnginesGridView.Name = "repEnginesGridView";
      this.repEnginesGridView.OptionsBehavior.Editable = false;
      this.repEnginesGridView.OptionsCustomization.AllowFilter = false;
      this.repEnginesGridView.OptionsCustomization.AllowGroup = false;
      this.repEnginesGridView.OptionsCustomization.AllowSort = false;
      this.repEnginesGridView.OptionsMenu.EnableColumnMenu = false;
      this.repEnginesGridView.OptionsView.ShowGroupPanel = false;
      // 
      // repEnginesLabel
      // 
      this.repEnginesLabel.Appearance.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.tableLayoutPanel1.SetColumnSpan(this.repEnginesLabel, 2);
      this.repEnginesLabel.Location = new System.Drawing.Point(3, 118);
      this.repEnginesLabel.Name = "repEnginesLabel";
      this.repEnginesLabel.Size = new System.Drawing.Size(246, 18);
      this.repEnginesLabel.TabIndex = 7;
      this.repEnginesLabel.Text = "Other Replication Engines in this farm:";
      // 
      // removeConnectSolution
      // 
      this.removeConnectSolution.Location = new System.Drawing.Point(3, 87);
      this.removeConnectSolution.Name = "removeConnectSolution";
      this.removeConnectSolution.Properties.Caption = "Remove Connect Solution";
      this.removeConnectSolution.Size = new System.Drawing.Size(169, 19);
      this.removeConnectSolution.TabIndex = 5;
      // 
      // uninstallPassword
      // 
      this.uninstallPassword.Dock = System.Windows.Forms.DockStyle.Fill;
      this.uninstallPassword.Location = new System.Drawing.Point(178, 29);
      this.uninstallPassword.Name = "uninstallPassword";
      this.uninstallPassword.Properties.PasswordChar = '*';
      this.uninstallPassword.Size = new System.Drawing.Size(391, 20);
      this.uninstallPassword.TabIndex = 3;
      // 
      // removeReplicatorOptionGroup
      // 
      this.removeReplicatorOptionGroup.Dock = System.Windows.Forms.DockStyle.Fill;
      this.removeReplicatorOptionGroup.Location = new System.Drawing.Point(178, 55);
      this.removeReplicatorOptionGroup.Name = "removeReplicatorOptionGroup";
      this.removeReplicatorOptionGroup.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "Remove Replicator from farm"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "Remove Replicator from this computer")});
      this.tableLayoutPanel1.SetRowSpan(this.removeReplicatorOptionGroup, 2);
      this.removeReplicatorOptionGroup.Size = new System.Drawing.Size(391, 57);
      this.removeReplicatorOptionGroup.TabIndex = 6;
      this.removeReplicatorOptionGroup.SelectedIndexChanged += new System.EventHandler(this.removeReplicatorOptionGroup_SelectedIndexChanged);
      // 
      // uninstallUserLabel
      // 
      this.uninstallUserLabel.Location = new System.Drawing.Point(3, 6);
      this.uninstallUserLabel.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
      this.uninstallUserLabel.Name = "uninstallUserLabel";
      this.uninstallUserLabel.Size = new System.Drawing.Size(64, 13);
      this.uninstallUserLabel.TabIndex = 0;
      this.uninstallUserLabel.Text = "User Account";
      // 
      // uninstallPasswordLabel
      // 
      this.uninstallPasswordLabel.Location = new System.Drawing.Point(3, 32);
      this.uninstallPasswordLabel.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
      this.uninstallPasswordLabel.Name = "uninstallPasswordLabel";
      this.uninstallPasswordLabel.Size = new System.Drawing.Size(46, 13);
      this.uninstallPasswordLabel.TabIndex = 1;
      this.uninstallPasswordLabel.Text = "Password";
      // 
      // removeDatabases
      // 
      this.removeDatabases.Location = new System.Drawing.Point(3, 62);
      this.removeDatabases.Margin = new System.Windows.Forms.Padding(3, 10, 3, 3);
      this.removeDatabases.Name = "removeDatabases";
      this.removeDatabases.Properties.Caption = "Remove Replicator Databases";
      this.removeDatabases.Size = new System.Drawing.Size(169, 19);
      this.removeDatabases.TabIndex = 4;
      // 
      // installAndDeployPage
      // 
      this.installAndDeployPage.Controls.Add(this.workingPicture);
      this.installAndDeployPage.Controls.Add(this.spNotInstalledLabel);
      this.installAndDeployPage.Controls.Add(this.otherServersLabel);
      this.installAndDeployPage.Controls.Add(this.finishedLabel);
      this.installAndDeployPage.Controls.Add(this.progressLabel);
      this.installAndDeployPage.Controls.Add(this.progressBar);
      this.installAndDeployPage.Name = "installAndDeployPage";
      this.installAndDeployPage.Size = new System.Drawing.Size(584, 415);
      this.installAndDeployPage.Text = "Progress";
      // 
      // workingPicture
      // 
      this.workingPicture.EditValue = global::Lorvevex.InstallationWizard.Properties.Resources.working;
      this.workingPicture.Location = new System.Drawing.Point(5, 28);
      this.workingPicture.Name = "workingPicture";
      this.workingPicture.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
      this.workingPicture.Size = new System.Drawing.Size(20, 20);
      this.workingPicture.TabIndex = 5;
      // 
      // spNotInstalledLabel
      // 
      this.spNotInstalledLabel.Appearance.Font = new System.Drawing.Font("Tahoma", 9.75F);
      this.spNotInstalledLabel.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.None;
      this.spNotInstalledLabel.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.spNotInstalledLabel.Location = new System.Drawing.Point(5, 78);
      this.spNotInstalledLabel.Name = "spNotInstalledLabel";
      this.spNotInstalledLabel.Size = new System.Drawing.Size(133, 16);
      this.spNotInstalledLabel.TabIndex = 4;
      this.spNotInstalledLabel.Text = "sharepoint not installed";
      // 
      // otherServersLabel
      // 
      this.otherServersLabel.Appearance.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.otherServersLabel.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.otherServersLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.otherServersLabel.Location = new System.Drawing.Point(4, 155);
      this.otherServersLabel.Name = "otherServersLabel";
      this.otherServersLabel.Size = new System.Drawing.Size(533, 16);
      this.otherServersLabel.TabIndex = 3;
      this.otherServersLabel.Text = "Please note that all Replication Engines in this farm must be updated individuall" +
          "y.";
      // 
      // finishedLabel
      // 
      this.finishedLabel.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.finishedLabel.Location = new System.Drawing.Point(5, 199);
      this.finishedLabel.Name = "finishedLabel";
      this.finishedLabel.Size = new System.Drawing.Size(109, 19);
      this.finishedLabel.TabIndex = 2;
      this.finishedLabel.Text = "finished label";
      // 
      // progressLabel
      // 
      this.progressLabel.Location = new System.Drawing.Point(28, 31);
      this.progressLabel.Name = "progressLabel";
      this.progressLabel.Size = new System.Drawing.Size(67, 13);
      this.progressLabel.TabIndex = 1;
      this.progressLabel.Text = "progress label";
      // 
      // progressBar
      // 
      this.progressBar.Location = new System.Drawing.Point(4, 4);
      this.progressBar.Name = "progressBar";
      this.progressBar.Properties.LookAndFeel.SkinName = "Office 2013";
      this.progressBar.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
      this.progressBar.Properties.ReadOnly = true;
      this.progressBar.Size = new System.Drawing.Size(577, 18);
      this.progressBar.TabIndex = 0;
      // 
      // installationOptionsPage
      // 
      this.installationOptionsPage.Controls.Add(this.upgradeSolutions);
      this.installationOptionsPage.Controls.Add(this.startServices);
      this.installationOptionsPage.Name = "installationOptionsPage";
      this.installationOptionsPage.Size = new System.Drawing.Size(584, 415);
      this.installationOptionsPage.Text = "Installation Options";
      // 
      // upgradeSolutions
      // 
      this.upgradeSolutions.EditValue = true;
      this.upgradeSolutions.Location = new System.Drawing.Point(3, 22);
      this.upgradeSolutions.Name = "upgradeSolutions";
      this.upgradeSolutions.Properties.Caption = "Install or upgrade Replicator solutions";
      this.upgradeSolutions.Size = new System.Drawing.Size(578, 19);
      this.upgradeSolutions.TabIndex = 6;
      // 
      // startServices
      // 
      this.startServices.EditValue = true;
      this.startServices.Location = new System.Drawing.Point(3, 3);
      this.startServices.Name = "startServices";
      this.startServices.Properties.Caption = "Start services";
      this.startServices.Size = new System.Drawing.Size(578, 19);
      this.startServices.TabIndex = 5;
      // 
      // selectInstallationTypePage
      // 
      this.selectInstallationTypePage.Controls.Add(this.installationTypeGroup);
      this.selectInstallationTypePage.Name = "selectInstallationTypePage";
      this.selectInstallationTypePage.Size = new System.Drawing.Size(584, 415);
      this.selectInstallationTypePage.Text = "Select Installation Type";
      // 
      // installationTypeGroup
      // 
      this.installationTypeGroup.Location = new System.Drawing.Point(3, 12);
      this.installationTypeGroup.Name = "installationTypeGroup";
      this.installationTypeGroup.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "Install or upgrade the first Replicator Engine in this farm"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "Install or upgrade an additional Replicator Engine in this farm")});
      this.installationTypeGroup.Size = new System.Drawing.Size(578, 79);
      this.installationTypeGroup.TabIndex = 0;
      // 
      // existingWorkingFoldersPage
      // 
      this.existingWorkingFoldersPage.Controls.Add(this.lblUseExistingShareWarning);
      this.existingWorkingFoldersPage.Controls.Add(this.browseUnc);
      this.existingWorkingFoldersPage.Controls.Add(this.workingFolder);
      this.existingWorkingFoldersPage.Controls.Add(this.pathLabel);
      this.existingWorkingFoldersPage.DescriptionText = "";
      this.existingWorkingFoldersPage.Name = "existingWorkingFoldersPage";
      this.existingWorkingFoldersPage.Size = new System.Drawing.Size(584, 415);
      this.existingWorkingFoldersPage.Text = "Use Existing Shared Network Folder";
      this.existingWorkingFoldersPage.Visible = false;
      // 
      // lblUseExistingShareWarning
      // 
      this.lblUseExistingShareWarning.Appearance.ForeColor = System.Drawing.Color.Red;
      this.lblUseExistingShareWarning.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.lblUseExistingShareWarning.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.lblUseExistingShareWarning.Location = new System.Drawing.Point(12, 138);
      this.lblUseExistingShareWarning.Name = "lblUseExistingShareWarning";
      this.lblUseExistingShareWarning.Size = new System.Drawing.Size(507, 26);
      this.lblUseExistingShareWarning.TabIndex = 27;
      this.lblUseExistingShareWarning.Text = "Shared folder location has significantly less than the recommended amount of free" +
          " space. See the Replicator Install and Evaluation Guide for Hardware Requirement" +
          "s.";
      this.lblUseExistingShareWarning.Visible = false;
      // 
      // browseUnc
      // 
      this.browseUnc.Location = new System.Drawing.Point(503, 24);
      this.browseUnc.Name = "browseUnc";
      this.browseUnc.Size = new System.Drawing.Size(75, 23);
      this.browseUnc.TabIndex = 26;
      this.browseUnc.Text = "Browse";
      this.browseUnc.Click += new System.EventHandler(this.browse_Click);
      // 
      // workingFolder
      // 
      this.workingFolder.EnterMoveNextControl = true;
      this.workingFolder.Location = new System.Drawing.Point(12, 27);
      this.workingFolder.Name = "workingFolder";
      this.workingFolder.Size = new System.Drawing.Size(485, 20);
      this.workingFolder.TabIndex = 20;
      this.workingFolder.Leave += new System.EventHandler(this.workingFolder_Leave);
      // 
      // pathLabel
      // 
      this.pathLabel.Location = new System.Drawing.Point(11, 8);
      this.pathLabel.Name = "pathLabel";
      this.pathLabel.Size = new System.Drawing.Size(114, 13);
      this.pathLabel.TabIndex = 19;
      this.pathLabel.Text = "Shared Network Folder:";
      // 
      // createShareChoicePage
      // 
      this.createShareChoicePage.Controls.Add(this.shareOptions);
      this.createShareChoicePage.Controls.Add(this.workingFolderExplanation);
      this.createShareChoicePage.Name = "createShareChoicePage";
      this.createShareChoicePage.Size = new System.Drawing.Size(584, 415);
      this.createShareChoicePage.Text = "Replicator Data Folders Configuration";
      // 
      // shareOptions
      // 
      this.shareOptions.Location = new System.Drawing.Point(4, 61);
      this.shareOptions.Name = "shareOptions";
      this.shareOptions.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
      this.shareOptions.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "I have a shared network folder available (recommended)"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "I would like to create a shared network folder on this server")});
      this.shareOptions.Size = new System.Drawing.Size(533, 74);
      this.shareOptions.TabIndex = 26;
      // 
      // workingFolderExplanation
      // 
      this.workingFolderExplanation.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.workingFolderExplanation.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.workingFolderExplanation.Location = new System.Drawing.Point(3, 3);
      this.workingFolderExplanation.Name = "workingFolderExplanation";
      this.workingFolderExplanation.Size = new System.Drawing.Size(578, 39);
      this.workingFolderExplanation.TabIndex = 25;
      this.workingFolderExplanation.Text = resources.GetString("workingFolderExplanation.Text");
      // 
      // createWorkingFoldersPage
      // 
      this.createWorkingFoldersPage.Controls.Add(this.lblCreateShareWarning);
      this.createWorkingFoldersPage.Controls.Add(this.browseLocalFileSystem);
      this.createWorkingFoldersPage.Controls.Add(this.sharedNetworkFolderLabel);
      this.createWorkingFoldersPage.Controls.Add(this.sharedNetworkFolderNameLabel);
      this.createWorkingFoldersPage.Controls.Add(this.fileSystemPath);
      this.createWorkingFoldersPage.Controls.Add(this.localFileSystemPathLabel);
      this.createWorkingFoldersPage.Controls.Add(this.shareName);
      this.createWorkingFoldersPage.Controls.Add(this.shareNameLabel);
      this.createWorkingFoldersPage.Name = "createWorkingFoldersPage";
      this.createWorkingFoldersPage.Size = new System.Drawing.Size(584, 415);
      this.createWorkingFoldersPage.Text = "Create Shared Network Folder";
      // 
      // lblCreateShareWarning
      // 
      this.lblCreateShareWarning.Appearance.ForeColor = System.Drawing.Color.Red;
      this.lblCreateShareWarning.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.lblCreateShareWarning.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.lblCreateShareWarning.Location = new System.Drawing.Point(11, 204);
      this.lblCreateShareWarning.Name = "lblCreateShareWarning";
      this.lblCreateShareWarning.Size = new System.Drawing.Size(570, 26);
      this.lblCreateShareWarning.TabIndex = 30;
      this.lblCreateShareWarning.Text = "Shared folder location has significantly less than the recommended amount of free" +
          " space. See the Replicator Install and Evaluation Guide for Hardware Requirement" +
          "s.";
      this.lblCreateShareWarning.Visible = false;
      // 
      // browseLocalFileSystem
      // 
      this.browseLocalFileSystem.Location = new System.Drawing.Point(506, 79);
      this.browseLocalFileSystem.Name = "browseLocalFileSystem";
      this.browseLocalFileSystem.Size = new System.Drawing.Size(75, 23);
      this.browseLocalFileSystem.TabIndex = 29;
      this.browseLocalFileSystem.Text = "Browse";
      this.browseLocalFileSystem.Click += new System.EventHandler(this.browseLocalFileSystem_Click);
      // 
      // sharedNetworkFolderLabel
      // 
      this.sharedNetworkFolderLabel.Location = new System.Drawing.Point(161, 108);
      this.sharedNetworkFolderLabel.Name = "sharedNetworkFolderLabel";
      this.sharedNetworkFolderLabel.Size = new System.Drawing.Size(0, 13);
      this.sharedNetworkFolderLabel.TabIndex = 28;
      // 
      // sharedNetworkFolderNameLabel
      // 
      this.sharedNetworkFolderNameLabel.Location = new System.Drawing.Point(11, 108);
      this.sharedNetworkFolderNameLabel.Name = "sharedNetworkFolderNameLabel";
      this.sharedNetworkFolderNameLabel.Size = new System.Drawing.Size(144, 13);
      this.sharedNetworkFolderNameLabel.TabIndex = 27;
      this.sharedNetworkFolderNameLabel.Text = "Shared Network Folder Name:";
      // 
      // fileSystemPath
      // 
      this.fileSystemPath.Location = new System.Drawing.Point(12, 82);
      this.fileSystemPath.Name = "fileSystemPath";
      this.fileSystemPath.Size = new System.Drawing.Size(488, 20);
      this.fileSystemPath.TabIndex = 26;
      this.fileSystemPath.Leave += new System.EventHandler(this.fileSystemPath_Leave);
      // 
      // localFileSystemPathLabel
      // 
      this.localFileSystemPathLabel.Location = new System.Drawing.Point(11, 63);
      this.localFileSystemPathLabel.Name = "localFileSystemPathLabel";
      this.localFileSystemPathLabel.Size = new System.Drawing.Size(157, 13);
      this.localFileSystemPathLabel.TabIndex = 25;
      this.localFileSystemPathLabel.Text = "Shared Network Folder Location:";
      // 
      // shareName
      // 
      this.shareName.EditValue = "";
      this.shareName.Location = new System.Drawing.Point(12, 27);
      this.shareName.Name = "shareName";
      this.shareName.Size = new System.Drawing.Size(488, 20);
      this.shareName.TabIndex = 24;
      this.shareName.EditValueChanged += new System.EventHandler(this.shareName_EditValueChanged);
      // 
      // shareNameLabel
      // 
      this.shareNameLabel.Location = new System.Drawing.Point(11, 8);
      this.shareNameLabel.Name = "shareNameLabel";
      this.shareNameLabel.Size = new System.Drawing.Size(144, 13);
      this.shareNameLabel.TabIndex = 23;
      this.shareNameLabel.Text = "Shared Network Folder Name:";
      // 
      // localAdminInfoPage
      // 
      this.localAdminInfoPage.Controls.Add(this.noLocalAdminCredWarning);
      this.localAdminInfoPage.Controls.Add(this.userProvidedLocalAdmin);
      this.localAdminInfoPage.Controls.Add(this.localAdminPassword);
      this.localAdminInfoPage.Controls.Add(this.localAdminUserName);
      this.localAdminInfoPage.Controls.Add(this.localAdminPasswordLabel);
      this.localAdminInfoPage.Controls.Add(this.localAdminUserLabel);
      this.localAdminInfoPage.Controls.Add(this.localAdminExplanation);
      this.localAdminInfoPage.Name = "localAdminInfoPage";
      this.localAdminInfoPage.Size = new System.Drawing.Size(584, 415);
      this.localAdminInfoPage.Text = "Replicator Virtual Directory Configuration";
      // 
      // noLocalAdminCredWarning
      // 
      this.noLocalAdminCredWarning.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.noLocalAdminCredWarning.Location = new System.Drawing.Point(3, 194);
      this.noLocalAdminCredWarning.Name = "noLocalAdminCredWarning";
      this.noLocalAdminCredWarning.Size = new System.Drawing.Size(578, 39);
      this.noLocalAdminCredWarning.TabIndex = 6;
      this.noLocalAdminCredWarning.Text = resources.GetString("noLocalAdminCredWarning.Text");
      this.noLocalAdminCredWarning.Visible = false;
      // 
      // userProvidedLocalAdmin
      // 
      this.userProvidedLocalAdmin.EditValue = true;
      this.userProvidedLocalAdmin.Location = new System.Drawing.Point(2, 86);
      this.userProvidedLocalAdmin.Name = "userProvidedLocalAdmin";
      this.userProvidedLocalAdmin.Properties.Caption = "Use the following account to configure virtual directories for the Replicator Dat" +
          "a Folders";
      this.userProvidedLocalAdmin.Size = new System.Drawing.Size(535, 19);
      this.userProvidedLocalAdmin.TabIndex = 1;
      this.userProvidedLocalAdmin.CheckedChanged += new System.EventHandler(this.userProvidedLocalAdmin_CheckedChanged);
      // 
      // localAdminPassword
      // 
      this.localAdminPassword.Location = new System.Drawing.Point(96, 139);
      this.localAdminPassword.Name = "localAdminPassword";
      this.localAdminPassword.Properties.PasswordChar = '*';
      this.localAdminPassword.Size = new System.Drawing.Size(233, 20);
      this.localAdminPassword.TabIndex = 3;
      // 
      // localAdminUserName
      // 
      this.localAdminUserName.Location = new System.Drawing.Point(96, 113);
      this.localAdminUserName.Name = "localAdminUserName";
      this.localAdminUserName.Size = new System.Drawing.Size(233, 20);
      this.localAdminUserName.TabIndex = 2;
      // 
      // localAdminPasswordLabel
      // 
      this.localAdminPasswordLabel.Location = new System.Drawing.Point(27, 142);
      this.localAdminPasswordLabel.Name = "localAdminPasswordLabel";
      this.localAdminPasswordLabel.Size = new System.Drawing.Size(46, 13);
      this.localAdminPasswordLabel.TabIndex = 2;
      this.localAdminPasswordLabel.Text = "Password";
      // 
      // localAdminUserLabel
      // 
      this.localAdminUserLabel.Location = new System.Drawing.Point(27, 116);
      this.localAdminUserLabel.Name = "localAdminUserLabel";
      this.localAdminUserLabel.Size = new System.Drawing.Size(64, 13);
      this.localAdminUserLabel.TabIndex = 1;
      this.localAdminUserLabel.Text = "User Account";
      // 
      // localAdminExplanation
      // 
      this.localAdminExplanation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.localAdminExplanation.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.localAdminExplanation.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.localAdminExplanation.Location = new System.Drawing.Point(3, 3);
      this.localAdminExplanation.Name = "localAdminExplanation";
      this.localAdminExplanation.Size = new System.Drawing.Size(578, 52);
      this.localAdminExplanation.TabIndex = 0;
      this.localAdminExplanation.Text = resources.GetString("localAdminExplanation.Text");
      // 
      // listWebAppsPage
      // 
      this.listWebAppsPage.Controls.Add(this.alreadyEnabledLabel);
      this.listWebAppsPage.Controls.Add(this.alreadyEnabledGrid);
      this.listWebAppsPage.Controls.Add(this.uacWarningLabel);
      this.listWebAppsPage.Controls.Add(this.enableWebAppsGrid);
      this.listWebAppsPage.Name = "listWebAppsPage";
      this.listWebAppsPage.Size = new System.Drawing.Size(584, 415);
      this.listWebAppsPage.Text = "Select Web Applications to Enable for Replication (Optional)";
      // 
      // alreadyEnabledLabel
      // 
      this.alreadyEnabledLabel.Appearance.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.alreadyEnabledLabel.Location = new System.Drawing.Point(4, 204);
      this.alreadyEnabledLabel.Name = "alreadyEnabledLabel";
      this.alreadyEnabledLabel.Size = new System.Drawing.Size(277, 18);
      this.alreadyEnabledLabel.TabIndex = 5;
      this.alreadyEnabledLabel.Text = "Web applications that are already enabled:";
      // 
      // alreadyEnabledGrid
      // 
      this.alreadyEnabledGrid.Location = new System.Drawing.Point(4, 222);
      this.alreadyEnabledGrid.MainView = this.alreadyEnabledGridView;
      this.alreadyEnabledGrid.Name = "alreadyEnabledGrid";
      this.alreadyEnabledGrid.Size = new System.Drawing.Size(580, 188);
      this.alreadyEnabledGrid.TabIndex = 4;
      this.alreadyEnabledGrid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.alreadyEnabledGridView});
      // 
      // alreadyEnabledGridView
      // 
      this.alreadyEnabledGridView.GridControl = this.alreadyEnabledGrid;
      this.alreadyEnabledGridView.Name = "alreadyEnabledGridView";
      this.alreadyEnabledGridView.OptionsCustomization.AllowFilter = false;
      this.alreadyEnabledGridView.OptionsCustomization.AllowGroup = false;
      this.alreadyEnabledGridView.OptionsMenu.EnableColumnMenu = false;
      this.alreadyEnabledGridView.OptionsSelection.MultiSelect = true;
      this.alreadyEnabledGridView.OptionsView.ColumnAutoWidth = false;
      this.alreadyEnabledGridView.OptionsView.ShowFilterPanelMode = DevExpress.XtraGrid.Views.Base.ShowFilterPanelMode.Never;
      this.alreadyEnabledGridView.OptionsView.ShowGroupPanel = false;
      // 
      // uacWarningLabel
      // 
      this.uacWarningLabel.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.uacWarningLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.uacWarningLabel.Location = new System.Drawing.Point(5, 20);
      this.uacWarningLabel.Name = "uacWarningLabel";
      this.uacWarningLabel.Size = new System.Drawing.Size(575, 13);
      this.uacWarningLabel.TabIndex = 3;
      this.uacWarningLabel.Text = "uac warning label";
      this.uacWarningLabel.Visible = false;
      // 
      // enableWebAppsGrid
      // 
      this.enableWebAppsGrid.Location = new System.Drawing.Point(4, 3);
      this.enableWebAppsGrid.MainView = this.enableWebAppsGridview;
      this.enableWebAppsGrid.Name = "enableWebAppsGrid";
      this.enableWebAppsGrid.Size = new System.Drawing.Size(580, 193);
      this.enableWebAppsGrid.TabIndex = 0;
      this.enableWebAppsGrid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.enableWebAppsGridview});
      // 
      // enableWebAppsGridview
      // 
      this.enableWebAppsGridview.GridControl = this.enableWebAppsGrid;
      this.enableWebAppsGridview.Name = "enableWebAppsGridview";
      this.enableWebAppsGridview.OptionsCustomization.AllowFilter = false;
      this.enableWebAppsGridview.OptionsCustomization.AllowGroup = false;
      this.enableWebAppsGridview.OptionsMenu.EnableColumnMenu = false;
      this.enableWebAppsGridview.OptionsSelection.MultiSelect = true;
      this.enableWebAppsGridview.OptionsView.ColumnAutoWidth = false;
      this.enableWebAppsGridview.OptionsView.ShowFilterPanelMode = DevExpress.XtraGrid.Views.Base.ShowFilterPanelMode.Never;
      this.enableWebAppsGridview.OptionsView.ShowGroupPanel = false;
      // 
      // databaseUpgradePage
      // 
      this.databaseUpgradePage.Controls.Add(this.lblUpgradeFailed);
      this.databaseUpgradePage.Controls.Add(this.upgradeFinishedLabel);
      this.databaseUpgradePage.Controls.Add(this.upgradeLabel);
      this.databaseUpgradePage.Controls.Add(this.btnUpgrade);
      this.databaseUpgradePage.Controls.Add(this.upgradeMarquee);
      this.databaseUpgradePage.Name = "databaseUpgradePage";
      this.databaseUpgradePage.Size = new System.Drawing.Size(584, 415);
      this.databaseUpgradePage.Text = "Database Upgrade Required";
      // 
      // lblUpgradeFailed
      // 
      this.lblUpgradeFailed.Appearance.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.lblUpgradeFailed.Location = new System.Drawing.Point(4, 214);
      this.lblUpgradeFailed.Name = "lblUpgradeFailed";
      this.lblUpgradeFailed.Size = new System.Drawing.Size(522, 13);
      this.lblUpgradeFailed.TabIndex = 4;
      this.lblUpgradeFailed.Text = "Configuration of Replicator cannot continue.  Please contact technical support f" +
          "or help in resolving this issue.";
      this.lblUpgradeFailed.Visible = false;
      // 
      // upgradeFinishedLabel
      // 
      this.upgradeFinishedLabel.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.upgradeFinishedLabel.Location = new System.Drawing.Point(4, 189);
      this.upgradeFinishedLabel.Name = "upgradeFinishedLabel";
      this.upgradeFinishedLabel.Size = new System.Drawing.Size(234, 19);
      this.upgradeFinishedLabel.TabIndex = 3;
      this.upgradeFinishedLabel.Text = "Database upgrade complete!";
      this.upgradeFinishedLabel.Visible = false;
      // 
      // upgradeLabel
      // 
      this.upgradeLabel.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.upgradeLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.upgradeLabel.Location = new System.Drawing.Point(4, 4);
      this.upgradeLabel.Name = "upgradeLabel";
      this.upgradeLabel.Size = new System.Drawing.Size(577, 26);
      this.upgradeLabel.TabIndex = 2;
      this.upgradeLabel.Text = resources.GetString("upgradeLabel.Text");
      // 
      // btnUpgrade
      // 
      this.btnUpgrade.Location = new System.Drawing.Point(506, 389);
      this.btnUpgrade.Name = "btnUpgrade";
      this.btnUpgrade.Size = new System.Drawing.Size(75, 23);
      this.btnUpgrade.TabIndex = 1;
      this.btnUpgrade.Text = "Upgrade";
      this.btnUpgrade.Click += new System.EventHandler(this.btnUpgrade_Click);
      // 
      // upgradeMarquee
      // 
      this.upgradeMarquee.EditValue = 0;
      this.upgradeMarquee.Location = new System.Drawing.Point(19, 79);
      this.upgradeMarquee.Name = "upgradeMarquee";
      this.upgradeMarquee.Properties.LookAndFeel.SkinName = "Office 2013";
      this.upgradeMarquee.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
      this.upgradeMarquee.Properties.MarqueeAnimationSpeed = 40;
      this.upgradeMarquee.Properties.ProgressAnimationMode = DevExpress.Utils.Drawing.ProgressAnimationMode.Cycle;
      this.upgradeMarquee.Size = new System.Drawing.Size(547, 18);
      this.upgradeMarquee.TabIndex = 0;
      // 
      // completionWizardPage1
      // 
      this.completionWizardPage1.Controls.Add(this.finishPageText);
      this.completionWizardPage1.Controls.Add(this.launchCentralAdminOnClose);
      this.completionWizardPage1.Name = "completionWizardPage1";
      this.completionWizardPage1.Size = new System.Drawing.Size(584, 415);
      this.completionWizardPage1.Text = "Configuration complete!";
      // 
      // finishPageText
      // 
      this.finishPageText.Location = new System.Drawing.Point(3, 3);
      this.finishPageText.Name = "finishPageText";
      this.finishPageText.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
      this.finishPageText.Properties.ScrollBars = System.Windows.Forms.ScrollBars.None;
      this.finishPageText.Size = new System.Drawing.Size(578, 149);
      this.finishPageText.TabIndex = 5;
      // 
      // launchCentralAdminOnClose
      // 
      this.launchCentralAdminOnClose.EditValue = true;
      this.launchCentralAdminOnClose.Location = new System.Drawing.Point(3, 393);
      this.launchCentralAdminOnClose.Name = "launchCentralAdminOnClose";
      this.launchCentralAdminOnClose.Properties.Caption = "Launch Central Administration on finish";
      this.launchCentralAdminOnClose.Size = new System.Drawing.Size(236, 19);
      this.launchCentralAdminOnClose.TabIndex = 3;
      // 
      // farmOptionsPage
      // 
      this.farmOptionsPage.Controls.Add(this.tableLayoutPanel2);
      this.farmOptionsPage.Name = "farmOptionsPage";
      this.farmOptionsPage.Size = new System.Drawing.Size(584, 415);
      this.farmOptionsPage.Text = "Farm Options";
      // 
      // tableLayoutPanel2
      // 
      this.tableLayoutPanel2.BackColor = System.Drawing.Color.Transparent;
      this.tableLayoutPanel2.ColumnCount = 2;
      this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
      this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
      this.tableLayoutPanel2.Controls.Add(this.lblAlertEmail, 0, 5);
      this.tableLayoutPanel2.Controls.Add(this.txtAlertEmailAddresses, 0, 5);
      this.tableLayoutPanel2.Controls.Add(this.lblChooseWebApp, 0, 3);
      this.tableLayoutPanel2.Controls.Add(this.adminWebAppGrid, 0, 4);
      this.tableLayoutPanel2.Controls.Add(this.chkFarmAdmin, 0, 2);
      this.tableLayoutPanel2.Controls.Add(this.txtFarmFriendlyName, 1, 0);
      this.tableLayoutPanel2.Controls.Add(this.lblFarmFriendlyName, 0, 0);
      this.tableLayoutPanel2.Location = new System.Drawing.Point(6, 17);
      this.tableLayoutPanel2.Name = "tableLayoutPanel2";
      this.tableLayoutPanel2.RowCount = 6;
      this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
      this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
      this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
      this.tableLayoutPanel2.Size = new System.Drawing.Size(572, 395);
      this.tableLayoutPanel2.TabIndex = 9;
      // 
      // lblAlertEmail
      // 
      this.lblAlertEmail.Location = new System.Drawing.Point(3, 280);
      this.lblAlertEmail.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
      this.lblAlertEmail.Name = "lblAlertEmail";
      this.lblAlertEmail.Size = new System.Drawing.Size(187, 13);
      this.lblAlertEmail.TabIndex = 14;
      this.lblAlertEmail.Text = "Alert Email Addresses (separate with ;)";
      // 
      // txtAlertEmailAddresses
      // 
      this.txtAlertEmailAddresses.Dock = System.Windows.Forms.DockStyle.Top;
      this.txtAlertEmailAddresses.EditValue = "";
      this.txtAlertEmailAddresses.Location = new System.Drawing.Point(196, 277);
      this.txtAlertEmailAddresses.Name = "txtAlertEmailAddresses";
      this.txtAlertEmailAddresses.Properties.Appearance.Options.UseTextOptions = true;
      this.txtAlertEmailAddresses.Properties.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.Word;
      this.txtAlertEmailAddresses.Properties.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.txtAlertEmailAddresses.Size = new System.Drawing.Size(373, 50);
      this.txtAlertEmailAddresses.TabIndex = 13;
      // 
      // lblChooseWebApp
      // 
      this.lblChooseWebApp.Appearance.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.tableLayoutPanel2.SetColumnSpan(this.lblChooseWebApp, 2);
      this.lblChooseWebApp.Location = new System.Drawing.Point(3, 54);
      this.lblChooseWebApp.Name = "lblChooseWebApp";
      this.lblChooseWebApp.Size = new System.Drawing.Size(370, 18);
      this.lblChooseWebApp.TabIndex = 12;
      this.lblChooseWebApp.Text = "Choose the administration Web Application for Replicator:";
      // 
      // adminWebAppGrid
      // 
      this.tableLayoutPanel2.SetColumnSpan(this.adminWebAppGrid, 2);
      this.adminWebAppGrid.Location = new System.Drawing.Point(3, 78);
      this.adminWebAppGrid.MainView = this.adminWebAppGridview;
      this.adminWebAppGrid.Name = "adminWebAppGrid";
      this.adminWebAppGrid.Size = new System.Drawing.Size(566, 193);
      this.adminWebAppGrid.TabIndex = 11;
      this.adminWebAppGrid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.adminWebAppGridview});
      // 
      // adminWebAppGridview
      // 
      this.adminWebAppGridview.GridControl = this.adminWebAppGrid;
      this.adminWebAppGridview.Name = "adminWebAppGridview";
      this.adminWebAppGridview.OptionsCustomization.AllowFilter = false;
      this.adminWebAppGridview.OptionsCustomization.AllowGroup = false;
      this.adminWebAppGridview.OptionsMenu.EnableColumnMenu = false;
      this.adminWebAppGridview.OptionsSelection.EnableAppearanceFocusedCell = false;
      this.adminWebAppGridview.OptionsView.ColumnAutoWidth = false;
      this.adminWebAppGridview.OptionsView.ShowFilterPanelMode = DevExpress.XtraGrid.Views.Base.ShowFilterPanelMode.Never;
      this.adminWebAppGridview.OptionsView.ShowGroupPanel = false;
      // 
      // chkFarmAdmin
      // 
      this.tableLayoutPanel2.SetColumnSpan(this.chkFarmAdmin, 2);
      this.chkFarmAdmin.Location = new System.Drawing.Point(3, 29);
      this.chkFarmAdmin.Name = "chkFarmAdmin";
      this.chkFarmAdmin.Properties.Caption = "Make this farm the Administrator for Replicator";
      this.chkFarmAdmin.Size = new System.Drawing.Size(566, 19);
      this.chkFarmAdmin.TabIndex = 6;
      this.chkFarmAdmin.CheckedChanged += new System.EventHandler(this.chkFarmAdmin_CheckedChanged);
      // 
      // txtFarmFriendlyName
      // 
      this.txtFarmFriendlyName.Dock = System.Windows.Forms.DockStyle.Fill;
      this.txtFarmFriendlyName.Location = new System.Drawing.Point(196, 3);
      this.txtFarmFriendlyName.Name = "txtFarmFriendlyName";
      this.txtFarmFriendlyName.Size = new System.Drawing.Size(373, 20);
      this.txtFarmFriendlyName.TabIndex = 2;
      // 
      // lblFarmFriendlyName
      // 
      this.lblFarmFriendlyName.Location = new System.Drawing.Point(3, 6);
      this.lblFarmFriendlyName.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
      this.lblFarmFriendlyName.Name = "lblFarmFriendlyName";
      this.lblFarmFriendlyName.Size = new System.Drawing.Size(95, 13);
      this.lblFarmFriendlyName.TabIndex = 0;
      this.lblFarmFriendlyName.Text = "Farm Friendly Name";
      // 
      // tornenorCloudConfiguration
      // 
      this.tornenorCloudConfiguration.Controls.Add(this.chkPushKPIToMonitor);
      this.tornenorCloudConfiguration.Controls.Add(this.lnkRetrieveAccount);
      this.tornenorCloudConfiguration.Controls.Add(this.btnSignIn);
      this.tornenorCloudConfiguration.Controls.Add(this.txtSignIn);
      this.tornenorCloudConfiguration.Controls.Add(this.txtTornenorPassword);
      this.tornenorCloudConfiguration.Controls.Add(this.txtTornenorUserName);
      this.tornenorCloudConfiguration.Controls.Add(this.cloudServicesLabel);
      this.tornenorCloudConfiguration.Name = "tornenorCloudConfiguration";
      this.tornenorCloudConfiguration.Size = new System.Drawing.Size(584, 415);
      this.tornenorCloudConfiguration.Text = "Brabefen Cloud Services Configuration";
      // 
      // lnkRetrieveAccount
      // 
      this.lnkRetrieveAccount.AutoSize = true;
      this.lnkRetrieveAccount.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
      this.lnkRetrieveAccount.Location = new System.Drawing.Point(0, 209);
      this.lnkRetrieveAccount.Name = "lnkRetrieveAccount";
      this.lnkRetrieveAccount.Size = new System.Drawing.Size(139, 13);
      this.lnkRetrieveAccount.TabIndex = 8;
      this.lnkRetrieveAccount.TabStop = true;
      this.lnkRetrieveAccount.Text = "Can\'t access your account?";
      this.lnkRetrieveAccount.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkRetrieveAccount_LinkClicked);
      // 
      // btnSignIn
      // 
      this.btnSignIn.Appearance.ForeColor = System.Drawing.Color.Black;
      this.btnSignIn.Appearance.Options.UseBackColor = true;
      this.btnSignIn.Appearance.Options.UseForeColor = true;
      this.btnSignIn.Location = new System.Drawing.Point(3, 168);
      this.btnSignIn.Name = "btnSignIn";
      this.btnSignIn.Size = new System.Drawing.Size(75, 23);
      this.btnSignIn.TabIndex = 7;
      this.btnSignIn.Text = "Sign In";
      this.btnSignIn.Click += new System.EventHandler(this.btnSignIn_Click);
      // 
      // txtSignIn
      // 
      this.txtSignIn.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.txtSignIn.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.txtSignIn.Location = new System.Drawing.Point(0, 66);
      this.txtSignIn.Name = "txtSignIn";
      this.txtSignIn.Size = new System.Drawing.Size(577, 13);
      this.txtSignIn.TabIndex = 6;
      this.txtSignIn.Text = "Sign in with your Brabefen account";
      // 
      // txtTornenorPassword
      // 
      this.txtTornenorPassword.Location = new System.Drawing.Point(0, 131);
      this.txtTornenorPassword.Name = "txtTornenorPassword";
      this.txtTornenorPassword.Properties.MaxLength = 260;
      this.txtTornenorPassword.Properties.NullText = "Password";
      this.txtTornenorPassword.Properties.PasswordChar = '*';
      this.txtTornenorPassword.Size = new System.Drawing.Size(283, 20);
      this.txtTornenorPassword.TabIndex = 5;
      // 
      // txtTornenorUserName
      // 
      this.txtTornenorUserName.Location = new System.Drawing.Point(0, 90);
      this.txtTornenorUserName.Name = "txtTornenorUserName";
      this.txtTornenorUserName.Properties.MaxLength = 50;
      this.txtTornenorUserName.Properties.NullText = "someone@example.com";
      this.txtTornenorUserName.Size = new System.Drawing.Size(283, 20);
      this.txtTornenorUserName.TabIndex = 4;
      // 
      // cloudServicesLabel
      // 
      this.cloudServicesLabel.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
      this.cloudServicesLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
      this.cloudServicesLabel.Location = new System.Drawing.Point(0, 3);
      this.cloudServicesLabel.Name = "cloudServicesLabel";
      this.cloudServicesLabel.Size = new System.Drawing.Size(577, 26);
      this.cloudServicesLabel.TabIndex = 3;
      this.cloudServicesLabel.Text = "Replicator has the ability to utilize Brabefen Cloud Services for a number of a" +
          "dditional capabilities if your tenancy provides these options";
      // 
      // enableTelemetry
      // 
      this.enableTelemetry.Location = new System.Drawing.Point(0, 0);
      this.enableTelemetry.Name = "enableTelemetry";
      this.enableTelemetry.Size = new System.Drawing.Size(75, 14);
      this.enableTelemetry.TabIndex = 0;
      // 
      // prereqCheckWorker
      // 
      this.prereqCheckWorker.WorkerReportsProgress = true;
      this.prereqCheckWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.prereqCheckWorker_DoWork);
      this.prereqCheckWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.prereqCheckWorker_ProgressChanged);
      this.prereqCheckWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.prereqCheckWorker_RunWorkerCompleted);
      // 
      // deploymentWorker
      // 
      this.deploymentWorker.WorkerReportsProgress = true;
      this.deploymentWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.deploymentWorker_DoWork);
      this.deploymentWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.deploymentWorker_ProgressChanged);
      this.deploymentWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.deploymentWorker_RunWorkerCompleted);
      // 
      // postConfigCheckWorker
      // 
      this.postConfigCheckWorker.WorkerReportsProgress = true;
      this.postConfigCheckWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.postConfigCheckWorker_DoWork);
      this.postConfigCheckWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.postConfigCheckWorker_ProgressChanged);
      this.postConfigCheckWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.postConfigCheckWorker_RunWorkerCompleted);
      // 
      // databaseUpgradeWorker
      // 
      this.databaseUpgradeWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.databaseUpgradeWorker_DoWork);
      this.databaseUpgradeWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.databaseUpgradeWorker_RunWorkerCompleted);
      // 
      // activateLicenseWorker
      // 
      this.activateLicenseWorker.WorkerReportsProgress = true;
      this.activateLicenseWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.activateLicenseWorker_DoWork);
      this.activateLicenseWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.activateLicenseWorker_ProgressChanged);
      this.activateLicenseWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.activateLicenseWorker_RunWorkerCompleted);
      // 
      // chkPushKPIToMonitor
      // 
      this.chkPushKPIToMonitor.AutoSize = true;
      this.chkPushKPIToMonitor.Location = new System.Drawing.Point(3, 249);
      this.chkPushKPIToMonitor.Name = "chkPushKPIToMonitor";
      this.chkPushKPIToMonitor.Size = new System.Drawing.Size(233, 17);
      this.chkPushKPIToMonitor.TabIndex = 9;
      this.chkPushKPIToMonitor.Text = "Push Key Performance Indicators to Monitor";
      this.chkPushKPIToMonitor.UseVisualStyleBackColor = true;
      this.chkPushKPIToMonitor.Visible = false;
      // 
      // ConfigWizard
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(644, 575);
      this.Controls.Add(this.wizard);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "ConfigWizard";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Brabefen Replicator Configuration Wizard";
      ((System.ComponentModel.ISupportInitialize)(this.wizard)).EndInit();
      this.wizard.ResumeLayout(false);
      this.welcomePage.ResumeLayout(false);
      this.welcomePage.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.pictureEdit1.Properties)).EndInit();
      this.prerequisiteCheckPage.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.prereqCheckGrid)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.prereqCheckGridview)).EndInit();
      this.completePage.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.postConfigCheckGrid)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.postConfigGridView)).EndInit();
      this.licenseKeyPage.ResumeLayout(false);
      this.licenseKeyPage.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.panelControl1)).EndInit();
      this.panelControl1.ResumeLayout(false);
      this.panelControl1.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.txtLicenseKeyFileName.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.btnActivateOffline.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.btnActivateOnline.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.licenseKeyStatusImage.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.licenseKey.Properties)).EndInit();
      this.appPoolCredentialsPage.ResumeLayout(false);
      this.appPoolCredentialsPage.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.password.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.userLogon.Properties)).EndInit();
      this.uninstallOptionsPage.ResumeLayout(false);
      this.tableLayoutPanel1.ResumeLayout(false);
      this.tableLayoutPanel1.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.uninstallUser.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.repEnginesGrid)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.repEnginesGridView)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.removeConnectSolution.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.uninstallPassword.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.removeReplicatorOptionGroup.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.removeDatabases.Properties)).EndInit();
      this.installAndDeployPage.ResumeLayout(false);
      this.installAndDeployPage.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.workingPicture.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.progressBar.Properties)).EndInit();
      this.installationOptionsPage.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.upgradeSolutions.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.startServices.Properties)).EndInit();
      this.selectInstallationTypePage.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.installationTypeGroup.Properties)).EndInit();
      this.existingWorkingFoldersPage.ResumeLayout(false);
      this.existingWorkingFoldersPage.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.workingFolder.Properties)).EndInit();
      this.createShareChoicePage.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.shareOptions.Properties)).EndInit();
      this.createWorkingFoldersPage.ResumeLayout(false);
      this.createWorkingFoldersPage.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.fileSystemPath.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.shareName.Properties)).EndInit();
      this.localAdminInfoPage.ResumeLayout(false);
      this.localAdminInfoPage.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.userProvidedLocalAdmin.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.localAdminPassword.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.localAdminUserName.Properties)).EndInit();
      this.listWebAppsPage.ResumeLayout(false);
      this.listWebAppsPage.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.alreadyEnabledGrid)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.alreadyEnabledGridView)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.enableWebAppsGrid)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.enableWebAppsGridview)).EndInit();
      this.databaseUpgradePage.ResumeLayout(false);
      this.databaseUpgradePage.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.upgradeMarquee.Properties)).EndInit();
      this.completionWizardPage1.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.finishPageText.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.launchCentralAdminOnClose.Properties)).EndInit();
      this.farmOptionsPage.ResumeLayout(false);
      this.tableLayoutPanel2.ResumeLayout(false);
      this.tableLayoutPanel2.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.txtAlertEmailAddresses.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.adminWebAppGrid)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.adminWebAppGridview)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.chkFarmAdmin.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.txtFarmFriendlyName.Properties)).EndInit();
      this.tornenorCloudConfiguration.ResumeLayout(false);
      this.tornenorCloudConfiguration.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.txtTornenorPassword.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.txtTornenorUserName.Properties)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.enableTelemetry.Properties)).EndInit();
      this.ResumeLayout(false);

    }
  }
}
