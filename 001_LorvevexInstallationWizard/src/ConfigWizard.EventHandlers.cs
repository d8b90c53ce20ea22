/*
 * Handles wizard form events: once the background database upgrade finishes, it checks the
 * configuration database version and either reports failure or unlocks the next page and reloads
 * data; it also stores license details sent as worker progress, toggles admin controls, and
 * disposes components.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.SharePoint.Administration;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Features;
using Brabefen.Licensing;
using Brabefen;

namespace Lorvevex.InstallationWizard
{
  public partial class ConfigWizard : Form
  {
    private void databaseUpgradeWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      this.databaseUpgradePage.AllowCancel = true;
      this.upgradeFinishedLabel.Visible = true;
      this.upgradeMarquee.Visible = false;
      this.upgradeMarquee.Properties.Stopped = true;

      // Compatibility is checked through a new Replicator instance; the completion event's own
      // result is not read.
      Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();

      if (!replicator.ReplicatorConnection.ReplicatorConfigDatabase.IsCompatibleVersion)
      {
        this.upgradeFinishedLabel.Text = "Database Upgrade Failed!";
        this.lblUpgradeFailed.Visible = true;
        // Returning here skips setting AllowNext, so the user cannot advance from this handler
        // after a failed upgrade.
        return;
      }

      // allow moving to next page if database is compatible
      this.databaseUpgradePage.AllowNext = true;

      this.upgradeFinishedLabel.Text = "Database Upgrade Complete!";

      // Form data and web application status are loaded only after compatibility is confirmed.
      configHelper.LoadFormData(this);

      RefreshWebAppStatus(ReplicatorSetupHelper.GetWebAppInfo(false));

    }

    private void activateLicenseWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      // UserState must be a Hashtable holding both keys; a missing key yields null and ToString
      // throws.
      Hashtable licenseRetVals = (Hashtable)e.UserState;
      LicenseKeyInfo = licenseRetVals["LicenseKeyInfo"].ToString();
      LicenseKeyType = licenseRetVals["LicenseKeyType"].ToString();
    }

    private void chkFarmAdmin_CheckedChanged(object sender, EventArgs e)
    {
      // Both admin-related controls are enabled or disabled together, following the checkbox.
      adminWebAppGrid.Enabled = chkFarmAdmin.Checked;
      txtAlertEmailAddresses.Enabled = chkFarmAdmin.Checked;
    }

    protected override void Dispose(bool disposing)
    {
      // The components container can be null, so it is only disposed when present.
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

  }
}
