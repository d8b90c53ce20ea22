/*
 * Drives a Central Administration form that creates or edits one replicator classification, with
 * its numeric ID, name, queue number and secondary-URL flag. On load, loadPage reads the
 * InternalId query value, looks the classification up in the publish server's collection, or adds
 * a new one when no usable id arrives, and copies its fields into the controls. On submit,
 * savePage finds the classification again through the hidden internal id, validates each field and
 * calls Update. Any failure is shown as an alert; on success the user returns to the
 * classifications list.
 */
using Brabefen.Replicator;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Lorvevex.Replicator.WebUICommon;

namespace Lorvevex.Replicator.CentralAdmin
{
    public partial class ConfigClassification : ReplicatorPage
    {
        #region Form Controls

        protected ButtonSection ButtonSectionTop;
        protected Button btnSubmitTop;

        protected InputFormSection InputFormSectionWA;
        protected InputFormSection InputFormSectionGeneralSettings;

        protected InputFormControl InputFormControlID;
        protected InputFormTextBox txtInternalId;
        protected InputFormTextBox txtId;

        protected InputFormControl InputFormControlName;
        protected InputFormTextBox txtName;

        protected InputFormControl InputFormControlQueueNumber;
        protected InputFormTextBox txtQueueNumber;

        protected InputFormControl InputFormControlUseSecondaryUrl;
        protected CheckBox chkUseSecondaryUrl;

        protected ButtonSection ButtonSectionBottom;
        protected Button Button1;

        #endregion

        /// <summary>
        /// Calls the base first, then sets localized section texts and control labels, adding a
        /// colon to each label.
        /// </summary>
        protected override void configureResources()
        {
            base.configureResources();

					InputFormSectionWA.Title = this.GetString("WEB_APP");
					InputFormSectionWA.Description = this.GetString("SELECT_THE_SOURCE_WEB_APP");

					InputFormSectionGeneralSettings.Title = this.GetString("CFGCLASSIFICATION_SETTINGS");
					InputFormSectionGeneralSettings.Description = this.GetString("CFGCLASSIFICATION_GENERALSETTINGS_DESC");
					InputFormControlID.LabelText = this.GetString("ID") + ":";
          InputFormControlName.LabelText = this.GetString("NAME") + ":";
          InputFormControlQueueNumber.LabelText = this.GetString("QUEUENUMBER") + ":";
          InputFormControlUseSecondaryUrl.LabelText = this.GetString("USE_SECONDARY_URL") + ":";
        }

        protected override void loadPage()
        {
            base.loadPage();

            Guid iid = new Guid();
            // A missing or malformed InternalId makes the Guid constructor throw; the error is
            // swallowed and iid stays Guid.Empty, so the request is handled as a new
            // classification.
            try { iid = new Guid(Request["InternalId"]); } catch { }

            Classification classification = null;

            if (iid != Guid.Empty)
            {
                // An unknown internal id sends the user back to the classifications list instead
                // of showing an empty form.
                try { classification = this.PublishServer.Classifications[iid]; }
                catch (KeyNotFoundException) { SPUtility.Redirect("/_admin/Lorvevex/Replicator/ManageClassifications.aspx", Microsoft.SharePoint.Utilities.SPRedirectFlags.DoNotEncodeUrl, Context); }
            }
            else
            {
                // Picks an ID above both the count and every existing ID, e.g. with IDs 1, 2 and 5
                // the start is 4, and seeing 5 raises it to 6.
                int newId = this.PublishServer.Classifications.Count + 1;

                foreach (Classification t in this.PublishServer.Classifications)
                {
                    if (t.Id >= newId) newId = t.Id + 1;
                }

                // The new entry takes the next free ID, an empty name and queue number Count + 1.
                classification = this.PublishServer.Classifications.Add(newId, string.Empty, this.PublishServer.Classifications.Count + 1, false, false);
            }

            // The internal id is kept in a text box so savePage can find the same classification
            // on postback.
            txtInternalId.Text = classification.InternalId.ToString();
            txtId.Text = classification.Id.ToString();
            txtName.Text = classification.Name;
            txtQueueNumber.Text = classification.QueueNumber.ToString();
            chkUseSecondaryUrl.Checked = classification.UseSecondaryUrl;
        }

        protected override void savePage(bool Save)
        {
            base.savePage(Save);

            Classification classification = null;

            // Any parse or lookup failure is swallowed, which leads to a new classification below.
            try 
            { 
                Guid iid = new Guid(txtInternalId.Text); 
                classification = this.PublishServer.Classifications[iid]; 
            }
            catch{ }

            if (classification == null)
            {
                // The -1 values are overwritten from the form before Update runs.
                classification = this.PublishServer.Classifications.Add(-1, string.Empty, -1, false, false);
            }

            try
            {
                // The empty check throws a ReplicatorException, which the FormatException catch
                // does not intercept, so a blank field reports missing and non-numeric text
                // reports invalid.
                if (string.IsNullOrEmpty(txtId.Text)) { throw new ReplicatorException(this.GetString("MISSING_CLASSIFICATION_ID")); }
                classification.Id = int.Parse(txtId.Text);
            }
            catch (FormatException) { throw new ReplicatorException(this.GetString("INVALID_CLASSIFICATION_ID")); }

            // Checks run in the order ID, name, queue number, and the first failure stops the save
            // before Update. Fields assigned before that point stay set on the object.
            if (string.IsNullOrEmpty(txtName.Text)) { throw new ReplicatorException(this.GetString("INVALID_CLASSIFICATION_NAME")); }
            classification.Name = txtName.Text;

            try
            {
                if (string.IsNullOrEmpty(txtQueueNumber.Text)) { throw new ReplicatorException(this.GetString("MISSING_CLASSIFICATION_QUEUENUMBER")); }
                classification.QueueNumber = int.Parse(txtQueueNumber.Text);
            }
            catch (FormatException) { throw new ReplicatorException(this.GetString("INVALID_CLASSIFICATION_QUEUENUMBER")); }

            classification.UseSecondaryUrl = chkUseSecondaryUrl.Checked;
            
            // Update runs only after every field has passed its check.
            classification.Update();
        }

        protected void btnSubmit_Click(object sender, EventArgs e)
        {
            try
            {
                this.savePage(true);
                SPUtility.Redirect("/_admin/Lorvevex/Replicator/ManageClassifications.aspx", Microsoft.SharePoint.Utilities.SPRedirectFlags.DoNotEncodeUrl, Context);
            }
            catch (ReplicatorException ex) { this.generateAlert(ex.Message); }
        }

        public string PageToRedirectOnCancel
        {
            // Cancel returns to the same list page used after a save and for an unknown internal
            // id.
            get { return "/_admin/Lorvevex/Replicator/ManageClassifications.aspx"; }
        }
    }
}
