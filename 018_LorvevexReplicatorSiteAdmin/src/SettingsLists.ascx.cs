/*
 * Edits two per-list options of a web replication map, replicating the document template and
 * relinking forms, for the list named by the ListID and AnchorRepositoryId query values. Each
 * request refetches the map and its list in Page_Load, and the first request also copies the flags
 * into checkboxes and shows the panels that fit the list's kind. Submitting writes the changed
 * flags, updates the map and list, and returns to the map settings page.
 */
using System;
using System.Resources;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using Lorvevex.Replicator.WebUICommon;
using Lorvevex.Replicator.ReplicationMaps;

using Brabefen;
using Brabefen.Replicator;
using Brabefen.EntityOperations.SOM;
using Lorvevex.Common;
using Lorvevex.Replicator.Features;

namespace Lorvevex.Replicator.SiteAdmin
{
	public class ListAdvancedSettings_UC : ReplicatorUserControl
    {
        #region overridden Methods

        /// <summary>
        /// Set on every Page_Load, so the click handlers, which run later in the page lifecycle,
        /// see the fetched map and list.
        /// </summary>
        protected Lorvevex.Replicator.ReplicationMaps.WebReplicationMap _replicationMap;
        protected Lorvevex.Replicator.ReplicationMaps.ReplicationMapList _replicationMapList;
        protected SPList _spList;

        #region Designer Variables

        protected System.Web.UI.WebControls.PlaceHolder pnlNoSettings;
        protected System.Web.UI.WebControls.CheckBox chkRepDocTemplate;
        protected System.Web.UI.WebControls.PlaceHolder pnlRepDocTemplates;
        protected System.Web.UI.WebControls.CheckBox chkRelinkForm;
        protected System.Web.UI.WebControls.PlaceHolder pnlRelink;
        protected System.Web.UI.WebControls.Button btnToggleHidden;
        protected System.Web.UI.WebControls.Button BtnSubmit;

        #endregion

        override protected void Page_Load(System.Object sender, System.EventArgs e)
        {
            base.Page_Load(sender, e);

            String strRepositoryId = Request["AnchorRepositoryId"];
            String strListId = Request["ListID"];

            // Ensure we got query string values                                    
            if (String.IsNullOrEmpty(strRepositoryId) || strListId == null)
            {
                // Both query values are required. Response.Redirect ends the response, so the
                // lookups below do not run.
                Response.Redirect(Request.UrlReferrer.ToString());
            }

            _replicationMap = (WebReplicationMap)PublishServer.Connection.FetchMapByRepositoryId(strRepositoryId, Guid.Empty, false); //hack to set up editing
            // The ListID text must be a GUID, or the Guid constructor throws.
            _replicationMapList = _replicationMap.MapLists[new Guid(strListId)];

            if (!_replicationMapList.IsValid) //this will perform a refresh if we dont have a good list - probably a new website
                Response.Redirect(MapSettingsURL(_replicationMap));

            if (!IsPostBack)
            {
                chkRepDocTemplate.Checked = _replicationMapList.ReplicateDocTemplate;
                chkRelinkForm.Checked = _replicationMapList.RelinkForms;

                // The two checks are independent, so a list matching both shows both panels.
                // pnlNoSettings stays visible only when neither check matches.
                if (_replicationMapList.List.GetSPList().BaseType == SPBaseType.DocumentLibrary)
                {
                    pnlRepDocTemplates.Visible = true;
                    pnlNoSettings.Visible = false;
                    btnToggleHidden.Visible = false;
                }

                if (_replicationMapList.List.GetSPList().BaseTemplate == SPListTemplateType.XMLForm)
                {
                    pnlRelink.Visible = true;
                    pnlNoSettings.Visible = false;
                }

                // Enabled states are set after DataBind and follow the map's Enabled flag, so a
                // disabled map shows the options read-only.
                DataBind();

                btnToggleHidden.Enabled = _replicationMap.Enabled;
                chkRelinkForm.Enabled = _replicationMap.Enabled;
                chkRepDocTemplate.Enabled = _replicationMap.Enabled;

            }
        }

        /// <summary>
        /// Handlers, including Load for Page_Load, are attached before the base OnInit runs.
        /// </summary>
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
            this.btnToggleHidden.Click += new System.EventHandler(this.btnToggleHidden_Click);
            this.BtnSubmit.Click += new System.EventHandler(this.BtnSubmit_Click);
            this.Error += new EventHandler(this.Page_Error);
            this.Unload += new EventHandler(this.Page_Unload);
            this.Load += new EventHandler(this.Page_Load);
        }
        
        #endregion

        /// <summary>
        /// Only changed flags mark the list dirty. With no change, nothing is updated, but the
        /// redirect still happens.
        /// </summary>
        private void BtnSubmit_Click(object sender, EventArgs e)
        {
            bool bIsDirty = false;
            
            // repDocTemplate
            if (_replicationMapList.ReplicateDocTemplate != chkRepDocTemplate.Checked)
            {
                _replicationMapList.ReplicateDocTemplate = chkRepDocTemplate.Checked;
                bIsDirty = true;
            }

            // relinkForms
            if (_replicationMapList.RelinkForms != chkRelinkForm.Checked)
            {
                _replicationMapList.RelinkForms = chkRelinkForm.Checked;
                bIsDirty = true;
            }

            if (bIsDirty)
            {
                // When the map's ID equals Guid.Empty, the map itself is updated before its list.
                if (_replicationMap.ID == Guid.Empty)
                {
                    _replicationMap.Update();
                }
                _replicationMapList.Update();
            }
            
            Response.Redirect(MapSettingsURL(_replicationMap));
        }


        #region events

        private void ReplicationObjectSettings_Error(object sender, EventArgs e)
        {
            processError();
        }

        /// <summary>
        /// Delegates to ToggleReplicatorColumnsVisibility on the map list. The button is hidden for
        /// document libraries and disabled when the map is disabled.
        /// </summary>
        private void btnToggleHidden_Click(object sender, System.EventArgs e)
        {
            _replicationMapList.ToggleReplicatorColumnsVisibility();
        }

        #endregion
    }
}
