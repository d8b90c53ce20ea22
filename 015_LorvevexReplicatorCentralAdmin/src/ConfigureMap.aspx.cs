/*
 * Edits one replication map through a SharePoint administration form: on/off switches, queued
 * events, a target connection per server, column matching and a default classification. On the
 * first request loadPage copies the map's values into the controls and binds the grid to the
 * replication group's members, while gvConnections_DataBindings fills each row from the map's
 * entry for that server. Submitting runs ValidateCustomPath; savePage then compares each control
 * with the map, writes only the values that differ, and persists through UpdateWithoutEvent and
 * SystemUpdate before redirecting to PostDestinationUrl. The Test row command checks one target
 * URL without saving. toggleControls inverts the enabled state of the settings that inheriting
 * from the parent map overrides.
 */
using Brabefen.Diagnostics;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Interfaces.ReplicationMaps;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.WebUICommon;
using System;
using System.Web.UI.WebControls;

namespace Lorvevex.Replicator.CentralAdmin
{
    public class ConfigureMap : MapPage
    {
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Grid handlers are attached on every request, postbacks included, so row binding and
            // the Test command keep working after the first load.
            this.InitializeComponent();
        }

        #region WebFormsDesigner

        private void InitializeComponent()
        {
            this.gvConnections.RowDataBound += gvConnections_DataBindings;
            this.gvConnections.RowCommand += gvConnections_RowCommand;
        }

        #endregion WebFormsDesigner

        protected override void configureResources()
        {
            base.configureResources();
            InputFormSectionGeneralSettings.Title = GetString("GENERAL_SETTINGS");
            InputFormSectionGeneralSettings.Description = GetString("CFGMAP_ENABLE_REP_DESC");
            InputFormControlEnableInherit.LabelText = GetString("CFGMAP_ENABLE_INHERIT_PARENT_FIELD");
            this.InputFormControlEnableMap.LabelText = GetString("CFGMAP_ENABLE_REP_FIELD");
            InputFormControlEnableFullReplication.LabelText = GetString("ENABLE_FULL_REP");

            InputFormSectionEvents.Title = GetString("REPLICATION_EVENTS");
            InputFormSectionEvents.Description = GetString("CFGMAP_EVENTS_DESC");

            InputFormSectionTargetConnections.Title = GetString("CFGMAP_TARGET_REP_CONN_SECT");
            // With the FAR feature licensed, the description also covers custom binding; the
            // license check below falls back to the plain description.
            InputFormSectionTargetConnections.Description = GetString("CFGMAP_TARGET_CONN_DESC") + GetString("CFGMAP_TARGET_CONN_CUSTOM_BINDING_DESC");

            // Column indices follow the column order declared in the markup; index 2 is also
            // hidden below, so reordering columns must keep both places in step.
            gvConnections.Columns[0].HeaderText = GetString("SELECT");
            gvConnections.Columns[1].HeaderText = GetString("CONNECTION");
            gvConnections.Columns[2].HeaderText = GetString("CFGMAP_USE_REL_URL_FIELD");
            gvConnections.Columns[3].HeaderText = GetString("CFGMAP_TARGET_REPLICATION_URL_FIELD");

            InputFormSectionAdvanced.Title = GetString("ADVANCED_SETTINGS");
            InputFormSectionAdvanced.Description = GetString("CFGMAP_ENABLE_COL_MATCH_DESC");
            InputFormControlEnableColumnMatching.LabelText = GetString("CFGMAP_ENABLE_COL_MATCH_FIELD");

            InputFormControlClassification.LabelText = GetString("DEFAULT_CLASSIFICATION");

            // Without the FAR license feature, the relative-URL column, the custom binding text
            // and the whole advanced section are hidden; gvConnections_DataBindings repeats the
            // same check for each row.
            if (!Replicator.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.FAR))
            {
                gvConnections.Columns[2].Visible = false;
                InputFormSectionTargetConnections.Description = GetString("CFGMAP_TARGET_CONN_DESC");
                InputFormSectionAdvanced.Visible = false;
            }
        }

        protected override void loadPage()
        {
            base.loadPage();

            // Controls are filled only on the first request; on postback they keep the values the
            // user posted, which savePage then reads.
            if (!Page.IsPostBack)
            {
                // A root map has no parent to inherit from, so the inherit choice is hidden,
                // although its radio buttons are still set from InheritParentSettings.
                if (Map.IsRootMap)
                    InputFormControlEnableInherit.Visible = false;

                radEnableInheritOn.Checked = Map.InheritParentSettings;
                radEnableInheritOff.Checked = !Map.InheritParentSettings;

                // toggleControls inverts states rather than setting them, so this call disables
                // the overridden controls only because they start enabled on first load;
                // radEnableInheritOn_CheckedChanged inverts them again later.
                if (radEnableInheritOn.Checked)
                {
                    toggleControls();
                }

                // Any value in the EnableMap request parameter, whatever its content, switches
                // both the map and full replication on in the form; nothing is stored until
                // submit.
                if (Request["EnableMap"] == null)
                {
                    radEnableMapOn.Checked = Map.Enabled;
                    radEnableMapOff.Checked = (Map.Enabled ? false : true);
                    radEnableFullReplicationOn.Checked = Map.FullReplication;
                    radEnableFullReplicationOff.Checked = (Map.FullReplication ? false : true);
                }
                else
                {
                    radEnableMapOn.Checked = true;
                    radEnableMapOff.Checked = false;
                    radEnableFullReplicationOn.Checked = true;
                    radEnableFullReplicationOff.Checked = false;
                }

                // Each item shows the classification name and carries its InternalId as text,
                // which savePage parses back into a Guid to look the classification up.
                cbClassifications.Items.Clear();
                foreach (Classification cfc in PublishServer.Classifications)
                {
                    ListItem li = new ListItem(cfc.Name, cfc.InternalId.ToString());
                    cbClassifications.Items.Add(li);
                }
                cbClassifications.SelectedValue = Map.Classification.InternalId.ToString();

                // The picker is given its file format, group type and supported groups before
                // loadEvents marks Map.SelectedEvents; savePage writes the picker's choice back
                // through saveEvents.
                ucSupportEventPicker.PackageFileFormat = Map.Family.PackageFileFormat;
                ucSupportEventPicker.GroupEventsType = ReplicatorGroupEventsType.NONE;
                ucSupportEventPicker.SupportedEventGroups = Map.QueueableEventGroups;
                ucSupportEventPicker.loadEvents(Map.SelectedEvents);

                // Every member of the replication group becomes a row, whether or not the map
                // already has a server entry for it; DataBind raises gvConnections_DataBindings
                // once per row.
                gvConnections.DataSource = ((ReplicationGroup)Map.Family.ReplicationGroup).Members;
                gvConnections.DataBind();
                radColumnMatchingOn.Checked = Map.ColumnMatching;
                radColumnMatchingOff.Checked = (Map.ColumnMatching ? false : true);

                lblReplicationGroupName.Text = Map.Family.ReplicationGroupName;
                lblReplicationMode.Text = ((ReplicationGroup)Map.Family.ReplicationGroup).Mode.ToString();
            }
        }

        protected override void Page_Load(object sender, EventArgs e)
        {
            base.Page_Load(sender, e);

            if (Page.IsPostBack)
            {
                // Cancel is the default, so a missing or unparsable MsgBoxConfirmation field,
                // which makes Enum.Parse throw into the empty catch, leads to no action.
                msgBox.Results eResult = msgBox.Results.Cancel;
                try
                {
                    eResult = (msgBox.Results)Enum.Parse(typeof(msgBox.Results), this.Request.Form["MsgBoxConfirmation"]);
                }
                catch { }

                //make the changes
                if (eResult == msgBox.Results.OK)
                {
                    // The update runs only when view state holds 1 under hid_mapChange; a root map
                    // is updated through its family and any other map directly, the same split
                    // used at the end of savePage.
                    if (ViewState["hid_mapChange"] != null && int.Parse(ViewState["hid_mapChange"].ToString()) == 1)
                    {
                        if (Map.IsRootMap)
                            ((Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily)Map.Family).SystemUpdate(true);
                        else
                            Map.SystemUpdate(true);
                    }
                    // After an OK confirmation the page redirects to its source whether or not an
                    // update ran.
                    SPUtility.Redirect(PostDestinationUrl, SPRedirectFlags.UseSource, Context);
                }
            }
        }

        /// <summary>
        /// Toggles the controls active state
        /// </summary>
        private void toggleControls()
        {
            // Each line inverts the current value, so two calls restore the original state; the
            // result always depends on the state the controls start in.
            this.pnlEvents.Enabled = !this.pnlEvents.Enabled;
            this.gvConnections.Enabled = !this.gvConnections.Enabled;
            this.pnlAdvanced.Enabled = !this.pnlAdvanced.Enabled;
            this.radEnableFullReplicationOn.Enabled = !this.radEnableFullReplicationOn.Enabled;
            this.radEnableFullReplicationOff.Enabled = !this.radEnableFullReplicationOff.Enabled;
            this.cbClassifications.Enabled = !this.cbClassifications.Enabled;
        }

        /// <summary>
        /// Checks one custom target URL against its server and reports problems by throwing
        /// ReplicatorException, which btnSubmit_Click shows as an alert. Nothing is checked when
        /// the server is not part of the map or the map is a web application map; a blank or
        /// whitespace-only URL is rejected, and an inaccessible server skips the lookup.
        /// </summary>
        private void ValidateUrlServer(string txtidService, string relativeUrl)
        {
            Guid siteId;
            Guid webId;
            string webTitle;

            //Grab the server id and verify that it's in the Map
            Int32 serverId = Convert.ToInt32(txtidService);
            // txtidService is the row's server ID text; Convert.ToInt32 throws FormatException on
            // non-numeric text and returns 0 for null.
            Server server = PublishServer.Servers[serverId];

            if (Map.Servers.Contains(server) && Map.Type != Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType.WebApplication)
            {
                //Verify URL is correct
                if (!string.IsNullOrEmpty(relativeUrl.Trim()))
                {
                    //Check if server is accesible
                    if (server.IsAccessible)
                    {
                        //Try to get web info based on the url specified
                        try
                        {
                            // A site collection map resolves the typed URL as the current user:
                            // the repository ID joins the current site and web IDs with a
                            // semicolon, as "siteGuid;webGuid", and the entity it finds yields the
                            // user entity passed to GetWebSiteInfo.
                            if (Map.Type == Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType.SiteCollection)
                            {
                                string strRepositoryId = string.Format("{0};{1}", SPWeb.Site.ID, SPWeb.ID);
                                IEntity ieSourceEntity = CAConnection.FetchEntityByRepositoryId(strRepositoryId, false);
                                IUserEntity iUseEntity = (IUserEntity)CAConnection.PublishServer.FetchUserEntityByID(ieSourceEntity, SPWeb.CurrentUser.LoginName);

                                server.GetWebSiteInfo(iUseEntity, relativeUrl, out siteId, out webId, out webTitle);
                            }
                            else if (Map.Type == Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType.WebSite)
                            {
                                string strRepositoryId = string.Format("{0};{1}", SPWeb.Site.ID, SPWeb.ID);
                                IEntity ieSourceEntity = CAConnection.FetchEntityByRepositoryId(strRepositoryId, false);
                                IUserEntity iUseEntity = (IUserEntity)CAConnection.PublishServer.FetchUserEntityByID(ieSourceEntity, SPWeb.CurrentUser.LoginName);

                                // A website map probes the current web's own server-relative URL,
                                // not the typed one.
                                server.GetWebSiteInfo(iUseEntity, SPWeb.ServerRelativeUrl, out siteId, out webId, out webTitle);
                            }
                            else
                            {
                                // Other map types need only the site lookup; the returned ID is
                                // not used, so the call acts purely as a check.
                                siteId = server.GetSiteInfo(relativeUrl);
                            }
                        }
                        catch (ReplicatorException)
                        {
                            // A failed lookup is rechecked with VerifySiteExists, except for site
                            // collection maps, where the failure is ignored and the URL passes.
                            if (Map.Type != Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType.SiteCollection)
                            {
                                IReplicationGroup conn = Map.Family.ReplicationGroup;

                                // check to see if the site exists
                                if (!server.VerifySiteExists(relativeUrl))
                                {

                                    // This throw leaves the method directly; the following catch
                                    // of the same try does not handle exceptions raised inside a
                                    // sibling catch.
                                    throw new ReplicatorException(GetString("DESTINATION_WEBSITE_DOES_NOT_EXISTS"));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is rewrapped with the same message so the caller's
                            // ReplicatorException handler can show it.
                            throw new ReplicatorException(ex.Message);
                        }
                    }
                }
                else
                    throw new ReplicatorException(GetString("TARGET_REPLICATOR_URL_IS_BLANK"));
            }
        }

        private void ValidateCustomPath()
        {
            IReplicationGroup conn = Map.Family.ReplicationGroup;
            // Rows are validated only when the replication group allows custom binding and runs in
            // Direct mode. Otherwise custom paths are saved without any check.
            if (conn.AllowCustomBinding && ((ReplicationGroup)conn).Mode == ReplicationGroup.ReplicationMode.Direct)
            {
                foreach (GridViewRow row in gvConnections.Rows)
                {
                    // Only rows with the relative-URL box ticked are checked; unticked rows are
                    // reset to the owner URL in savePage.
                    if (((CheckBox)row.FindControl("chkUseRelativeUrl")).Checked == true)
                    {
                        TextBox txtId = (TextBox)row.FindControl("txtId");
                        TextBox txtRelativeUrl = (TextBox)row.FindControl("txtRelativeUrl");

                        ValidateUrlServer(txtId.Text, txtRelativeUrl.Text);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the form into Map and its server entries, recording in blnMadeChanges whether
        /// anything differed, so an unchanged form causes no write. Save only gates the
        /// intermediate UpdateWithoutEvent; the server rows and the final SystemUpdate run
        /// whichever value is passed.
        /// </summary>
        protected override void savePage(Boolean Save)
        {
            // madeChange is always true; OR-ing it into blnMadeChanges simply records that a
            // change happened.
            Boolean madeChange = true;
            base.savePage(Save);
            Boolean blnMadeChanges = false;

            if (Map.InheritParentSettings != radEnableInheritOn.Checked)
            {
                // InheritParentSettings is written first, so the later inheritance checks in this
                // method use the value just chosen.
                Map.InheritParentSettings = radEnableInheritOn.Checked;
                blnMadeChanges |= madeChange;
            }
            if (Map.Enabled != radEnableMapOn.Checked)
            {
                Map.Enabled = radEnableMapOn.Checked;
                blnMadeChanges |= madeChange;
            }
            if (Map.FullReplication != radEnableFullReplicationOn.Checked)
            {
                Map.FullReplication = radEnableFullReplicationOn.Checked;
                blnMadeChanges |= madeChange;
            }
            // Events and column matching are saved only when the map keeps its own settings; with
            // inheritance on, their controls were disabled by toggleControls and their values are
            // ignored.
            if (!Map.InheritParentSettings)
            {
                blnMadeChanges |= ucSupportEventPicker.saveEvents(Map.SelectedEvents);
                if (Map.ColumnMatching != radColumnMatchingOn.Checked)
                {
                    Map.ColumnMatching = radColumnMatchingOn.Checked;
                    blnMadeChanges |= madeChange;
                }
            }

            try
            {
                // The selected value is the InternalId text written by loadPage; an empty
                // selection or an unparsable ID makes this throw, and the catch leaves the
                // classification unchanged.
                Classification cfc = PublishServer.Classifications[new Guid(cbClassifications.SelectedValue)];
                if (Map.Classification != cfc)
                {
                    Map.Classification = cfc;
                    blnMadeChanges |= madeChange;
                }
            }
            catch { }

            // Map-level settings are persisted here, before the server rows are processed; later
            // row changes are stored only through the SystemUpdate at the end.
            if (Save && blnMadeChanges)
            {
                Map.UpdateWithoutEvent();
            }

            if (!Map.InheritParentSettings)
            {
                // Each row stands for one replication group member; a server not yet in the map is
                // added with Add(cfs, false), which counts as a change.
                foreach (GridViewRow row in gvConnections.Rows)
                {
                    bool isSelected = false;
                    TextBox txtId = (TextBox)row.FindControl("txtId");
                    CheckBox chkSelected = (CheckBox)row.FindControl("chkSelected");
                    TextBox txtRelativeUrl = (TextBox)row.FindControl("txtRelativeUrl");
                    CheckBox chkUseRelativeUrl = (CheckBox)row.FindControl("chkUseRelativeUrl");

                    //Grab the server
                    int serverID = System.Convert.ToInt32(txtId.Text);
                    Server cfs = PublishServer.Servers[serverID];

                    Lorvevex.Replicator.ReplicationMaps.ReplicationMapServer crmc = null;
                    if (Map.Servers.Contains(cfs))
                    {
                        crmc = Map.Servers.GetReplicationMapServerByServerID(serverID);
                    }
                    else
                    {
                        crmc = Map.Servers.Add(cfs, false);
                        blnMadeChanges |= madeChange;
                    }

                    // The row's Select box drives whether replication to this server is enabled.
                    if (crmc.Enabled != chkSelected.Checked)
                    {
                        crmc.Enabled = chkSelected.Checked;
                        blnMadeChanges |= madeChange;
                    }

                    // These stay empty unless a lookup succeeds; GetSiteInfo fills only siteId, so
                    // for maps that are not site collections webId and webTitle stay empty.
                    Guid siteId = Guid.Empty;
                    Guid webId = Guid.Empty;
                    string webTitle = string.Empty;
                    //Verify URL is correct
                    //Correct formatting - need to remove the server name from the full URL
                    string relativeUrl = txtRelativeUrl.Text;
                    if (relativeUrl.ToUpper().Contains(cfs.Address) && !string.IsNullOrEmpty(relativeUrl))
                    {
                        try
                        {
                            Uri newUrl = new Uri(relativeUrl);
                            relativeUrl = newUrl.AbsolutePath;
                        }
                        catch (UriFormatException)
                        {
                        }
                    }

                    // The target is resolved only for accessible servers, ticked rows and URLs
                    // that differ from the stored one; isSelected records success, and failures
                    // are swallowed, so the URL is still saved while the stored IDs stay as they
                    // were.
                    if (cfs.IsAccessible && chkUseRelativeUrl.Checked && !crmc.URL.Equals(relativeUrl))
                    {
                        if (Map.Type == Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType.SiteCollection)
                        {
                            try
                            {
                                string strRepositoryId = string.Format("{0};{1}", SPWeb.Site.ID, SPWeb.ID);
                                IEntity ieSourceEntity = CAConnection.FetchEntityByRepositoryId(strRepositoryId, false);
                                IUserEntity iUseEntity = (IUserEntity)CAConnection.PublishServer.FetchUserEntityByID(ieSourceEntity, SPWeb.CurrentUser.LoginName);

                                cfs.GetWebSiteInfo(iUseEntity, relativeUrl, out siteId, out webId, out webTitle);
                                isSelected = true;
                            }
                            catch (ReplicatorException) { }
                        }
                        else
                        {
                            try
                            {
                                siteId = cfs.GetSiteInfo(relativeUrl);
                                isSelected = true;
                            }
                            catch { }
                        }
                    }

                    // A ticked row stores the custom URL and, after a successful lookup, its site
                    // ID, web ID and title; after a GetSiteInfo lookup this sets WebID to
                    // Guid.Empty and Title to an empty string.
                    if (chkUseRelativeUrl.Checked)
                    {
                        if (!crmc.CustomBound)
                        {
                            crmc.CustomBound = true;
                            blnMadeChanges |= madeChange;
                        }

                        if (!crmc.URL.Equals(relativeUrl))
                        {
                            crmc.URL = relativeUrl;
                            blnMadeChanges |= madeChange;
                        }
                        if (isSelected)
                        {
                            if (crmc.SiteID != siteId)
                            {
                                crmc.SiteID = siteId;
                                blnMadeChanges |= madeChange;
                            }
                            if (crmc.WebID != webId)
                            {
                                crmc.WebID = webId;
                                blnMadeChanges |= madeChange;
                            }
                            if (!crmc.Title.Equals(webTitle))
                            {
                                crmc.Title = webTitle;
                                blnMadeChanges |= madeChange;
                            }
                        }
                    }
                    else
                    {
                        // An unticked row drops custom binding and points back to the map owner's
                        // URL.
                        if (crmc.CustomBound)
                        {
                            crmc.CustomBound = false;
                            blnMadeChanges |= madeChange;
                        }

                        if (!crmc.URL.Equals(Map.MapOwner.Url))
                        {
                            crmc.URL = Map.MapOwner.Url;
                            blnMadeChanges |= madeChange;
                        }
                    }
                }
            }

            // A root map is saved through its family and any other map on its own; afterwards the
            // family's modified date and most recent map are refreshed and telemetry records the
            // three main switches.
            if (blnMadeChanges)
            {
                if (Map.IsRootMap)
                {
                    ((Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily)Map.Family).SystemUpdate(true);
                }
                else
                {
                    Map.SystemUpdate(true);
                }

                ((Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily)Map.Family).UpdateModifiedDate();
                Map.Family.UpdateMostRecentMap(Map, false);

                // Calling telemetry function to send telemetry information.
                ReplicatorTelemetry.Configuration_MapUpdated(Map.Enabled, Map.FullReplication, Map.ColumnMatching);
            }
        }

        #region GRID VIEW

        /// <summary>
        /// Test button handler: checks the row's URL without saving and shows the outcome through
        /// mbConfirm. The message starts as the success text and is replaced by the blank-URL text,
        /// the not-found text or the exception message.
        /// </summary>
        protected void gvConnections_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            if (e.CommandName == "Test")
            {
                // CommandArgument holds the row index set in gvConnections_DataBindings, so it
                // indexes gvConnections.Rows directly.
                GridViewRow row = gvConnections.Rows[Convert.ToInt32(e.CommandArgument)];

                TextBox txtId = (TextBox)row.FindControl("txtId");
                TextBox txtRelativeUrl = (TextBox)row.FindControl("txtRelativeUrl");
                // Trimming writes back into the textbox, so the user sees the cleaned text and a
                // whitespace-only entry counts as blank.
                txtRelativeUrl.Text = txtRelativeUrl.Text.Trim();
                int serverId = Convert.ToInt32(txtId.Text);
                Server server = PublishServer.Servers[serverId];
                string webResult = GetString("DESTINATION_WEBSITE_EXISTS");

                if (!string.IsNullOrEmpty(txtRelativeUrl.Text))
                {
                    //Check if server is accessible
                    if (server.IsAccessible)
                    {
                        //Try to get web info based on the url specified
                        Guid siteId;
                        Guid webId;
                        string webTitle;

                        try
                        {
                            // These are the same three lookups as in ValidateUrlServer: the typed
                            // URL as the current user for site collections, the current web's URL
                            // for websites, and GetSiteInfo for the rest.
                            if (Map.Type == Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType.SiteCollection)
                            {
                                string strRepositoryId = string.Format("{0};{1}", SPWeb.Site.ID, SPWeb.ID);
                                IEntity ieSourceEntity = CAConnection.FetchEntityByRepositoryId(strRepositoryId, false);
                                IUserEntity iUseEntity = (IUserEntity)CAConnection.PublishServer.FetchUserEntityByID(ieSourceEntity, SPWeb.CurrentUser.LoginName);

                                server.GetWebSiteInfo(iUseEntity, txtRelativeUrl.Text, out siteId, out webId, out webTitle);
                            }
                            else if (Map.Type == Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType.WebSite)
                            {
                                string strRepositoryId = string.Format("{0};{1}", SPWeb.Site.ID, SPWeb.ID);
                                IEntity ieSourceEntity = CAConnection.FetchEntityByRepositoryId(strRepositoryId, false);
                                IUserEntity iUseEntity = (IUserEntity)CAConnection.PublishServer.FetchUserEntityByID(ieSourceEntity, SPWeb.CurrentUser.LoginName);

                                server.GetWebSiteInfo(iUseEntity, SPWeb.ServerRelativeUrl, out siteId, out webId, out webTitle);
                            }
                            else
                            {
                                siteId = server.GetSiteInfo(txtRelativeUrl.Text);
                            }
                        }
                        catch (ReplicatorException)
                        {
                            // Unlike ValidateUrlServer, no VerifySiteExists fallback is tried
                            // here.
                            webResult = GetString("DESTINATION_WEBSITE_DOES_NOT_EXISTS");
                        }
                        catch (Exception ex)
                        {
                            webResult = ex.Message;
                        }
                    }
                }
                else
                    webResult = GetString("TARGET_REPLICATOR_URL_IS_BLANK");

                mbConfirm.alert(webResult);
            }
        }

        /// <summary>
        /// Fills one grid row from the map's entry for the member's server. Visibility, the Test
        /// command argument and the button text are set for every data row; rows whose server has
        /// no entry in the map keep their markup defaults for everything else.
        /// </summary>
        protected void gvConnections_DataBindings(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                CheckBox chkSelected = (CheckBox)e.Row.FindControl("chkSelected");
                CheckBox chkUseRelativeUrl = (CheckBox)e.Row.FindControl("chkUseRelativeUrl");
                TextBox txtRelativeUrl = (TextBox)e.Row.FindControl("txtRelativeUrl");
                chkUseRelativeUrl.Visible = true;
                txtRelativeUrl.Visible = true;
                // Without the FAR feature only the checkbox is hidden; the URL textbox stays
                // visible.
                if (!Replicator.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.FAR))
                {
                    chkUseRelativeUrl.Visible = false;
                    txtRelativeUrl.Visible = true;
                }

                Button btnTest = (Button)e.Row.FindControl("btnTest");
                // The row index travels as the command argument to gvConnections_RowCommand.
                btnTest.CommandArgument = e.Row.RowIndex.ToString();
                btnTest.Text = GetString("TEST");

                Server currentServer = ((ReplicationGroupMember)e.Row.DataItem).Server;
                if (Map.Servers.Contains(currentServer))
                {
                    Lorvevex.Replicator.ReplicationMaps.ReplicationMapServer crmc = Map.Servers.GetReplicationMapServerByServerID(currentServer.ServerID);
                    chkSelected.Checked = crmc.Enabled;
                    //Check for custom mapping
                    IReplicationGroup conn = Map.Family.ReplicationGroup;

                    chkUseRelativeUrl.Checked = false;

                    // The relative-URL box mirrors the entry's CustomBound flag.
                    if (crmc.CustomBound)
                    {
                        chkUseRelativeUrl.Checked = true;
                    }

                    //set URL **
                    Uri url = null;
                    try
                    {
                        // The textbox receives the stored absolute URL before parsing, so a value
                        // that Uri rejects is still shown, while url stays null and the
                        // host-header check below is skipped.
                        if (!string.IsNullOrEmpty(crmc.AbsoluteURL))
                        {
                            txtRelativeUrl.Text = crmc.AbsoluteURL;
                            url = new Uri(crmc.AbsoluteURL);
                        }
                    }
                    catch { }

                    // This applies only when the stored URL parsed, the map inherits its settings,
                    // its owner is a Site and the stored URL differs from the owner URL.
                    if (url != null && Map.InheritParentSettings && Map.MapOwner is Site && !url.Equals(Map.MapOwner.Url))
                    {
                        Microsoft.SharePoint.SPSite mapSite = (Site)Map.MapOwner;
                        // On host named site collections, the url doesn't need to contain the site name,
                        //  so use the url of the map owner instead
                        if (mapSite.HostHeaderIsSiteName)
                        {
                            txtRelativeUrl.Text = Map.MapOwner.Url;
                        }
                    }

                    // Custom binding is editable only for root maps whose group allows it and
                    // whose type is not web application, list or website; every other case clears
                    // and locks the checkbox, the textbox and the Test button.
                    if (conn.AllowCustomBinding && Map.IsRootMap &&
                        (Map.Type != Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType.WebApplication) &&
                        (Map.Type != Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType.List) &&
                        (Map.Type != Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType.WebSite))
                    {
                        chkUseRelativeUrl.Enabled = true;
                        // When Map.IsNewRow is set, the box starts unticked regardless of
                        // CustomBound.
                        if (Map.IsNewRow)
                        {
                            chkUseRelativeUrl.Checked = false;
                        }

                        // The textbox is editable only while custom binding is ticked;
                        // SelectCheckBox_OnCheckedChanged keeps this in step on later changes.
                        txtRelativeUrl.Enabled = chkUseRelativeUrl.Checked;

                        if (Map.Type == Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType.WebSite)
                        {
                            btnTest.Enabled = false;
                        }
                        else
                        {
                            // Test is enabled only for accessible servers, matching the
                            // accessibility check in gvConnections_RowCommand.
                            btnTest.Enabled = currentServer.IsAccessible;
                        }
                    }
                    else
                    {
                        chkUseRelativeUrl.Enabled = false;
                        chkUseRelativeUrl.Checked = false;
                        txtRelativeUrl.Enabled = false;
                        btnTest.Enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Enables the row's URL textbox when the sending checkbox is ticked and disables it
        /// otherwise; the checkbox's NamingContainer is its GridViewRow, which is searched for the
        /// textbox.
        /// </summary>
        protected void SelectCheckBox_OnCheckedChanged(object sender, EventArgs e)
        {
            CheckBox chk = sender as CheckBox;
            TextBox txtRelativeUrl = (TextBox)((GridViewRow)chk.NamingContainer).FindControl("txtRelativeUrl");

            if (chk.Checked)
            {
                txtRelativeUrl.Enabled = true;
            }
            else
            {
                txtRelativeUrl.Enabled = false;
            }
        }

        #endregion GRID VIEW

        #region RADIO BUTTONS

        /// <summary>
        /// Runs on each change of the inherit choice; because toggleControls inverts states, the
        /// disabled set matches the choice only if each change raises this handler exactly once.
        /// </summary>
        protected void radEnableInheritOn_CheckedChanged(object sender, EventArgs e)
        {
            toggleControls();
        }

        #endregion RADIO BUTTONS

        /// <summary>
        /// Validation runs before savePage, so an invalid custom URL aborts before anything is
        /// written; a ReplicatorException from either step is shown as an alert and keeps the page
        /// open, and only a successful save redirects.
        /// </summary>
        protected void btnSubmit_Click(object sender, EventArgs e)
        {
            try
            {
                ValidateCustomPath();

                savePage(true);
                SPUtility.Redirect(PostDestinationUrl, SPRedirectFlags.UseSource, Context);
            }
            catch (ReplicatorException ex)
            {
                generateAlert(ex.Message);
            }
        }

        public String PageToRedirectOnCancel
        {
            get
            {
                // Returns the same destination used after a successful save.
                return this.PostDestinationUrl;
            }
        }

        /// <summary>
        /// ASP.NET binds these protected fields to the server controls with matching IDs in the
        /// page markup.
        /// </summary>
        protected EventPicker ucSupportEventPicker;
        protected Microsoft.SharePoint.WebControls.ToolBar Toolbar;
        protected Microsoft.SharePoint.WebControls.ButtonSection ButtonSection1;
        protected System.Web.UI.WebControls.Button btnSubmitTop;
        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionGeneralSettings;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlMapDetails;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlEnableMap;
        protected System.Web.UI.WebControls.RadioButton radEnableMapOn;
        protected System.Web.UI.WebControls.RadioButton radEnableMapOff;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlEnableInherit;
        protected System.Web.UI.WebControls.RadioButton radEnableInheritOn;
        protected System.Web.UI.WebControls.RadioButton radEnableInheritOff;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlEnableFullReplication;
        protected System.Web.UI.WebControls.RadioButton radEnableFullReplicationOn;
        protected System.Web.UI.WebControls.RadioButton radEnableFullReplicationOff;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlClassification;
        protected System.Web.UI.WebControls.DropDownList cbClassifications;
        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionEvents;
        protected System.Web.UI.WebControls.Panel pnlEvents;
        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionTargetConnections;
        protected System.Web.UI.WebControls.Label lblReplicationGroupName;
        protected System.Web.UI.WebControls.Label lblReplicationMode;
        protected Microsoft.SharePoint.WebControls.SPGridView gvConnections;
        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionAdvanced;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlEnableColumnMatching;
        protected System.Web.UI.WebControls.Panel pnlAdvanced;
        protected System.Web.UI.WebControls.RadioButton radColumnMatchingOn;
        protected System.Web.UI.WebControls.RadioButton radColumnMatchingOff;
        protected Microsoft.SharePoint.WebControls.ButtonSection ButtonSection2;
        protected System.Web.UI.WebControls.Button btnSubmitBottom;
        protected msgBox mbConfirm;
    }
}
