/*
 * Lets a site administrator edit one replication map: the enable flags, inheritance from the
 * parent map, queued events, column matching and per-connection target bindings. On the first
 * request, loadPage copies the map's stored values into the radios, the event picker and the
 * connections grid. The grid's RowDataBound handler then fills each row from the matching map
 * server. On submit, savePage compares each control with the map, writes the values that differ,
 * and persists through the family for a root map or through the map otherwise. Each grid row's
 * Test button looks up the destination site on that row's server and reports the outcome in a
 * message box.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;

using Lorvevex.Replicator.WebUICommon;
using Lorvevex.Replicator.CentralAdmin;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Events;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Interfaces.ReplicationMaps;

using Lorvevex.Replicator;
using Brabefen;
using Lorvevex.Common;
using Brabefen.Entities;
using Brabefen.Connections.SOM;
using Brabefen.Utilities;

namespace Lorvevex.Replicator.SiteAdmin
{
	/// <summary>
	/// Map, PublishServer, CAConnection, SPWeb, GetString and the configureResources, loadPage and
	/// savePage hooks come from the inherited page, not from this class.
	/// </summary>
	public class ConfigureMap : MapPage
	{
        /// <summary>
        /// Shows the map's selected events; filled by loadEvents in loadPage and written back by
        /// saveEvents in savePage.
        /// </summary>
        protected Lorvevex.Replicator.WebUICommon.EventPicker ucSupportEventPicker;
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
		
		protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionEvents;
		protected System.Web.UI.WebControls.Panel pnlEvents;

        protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionTargetConnections;
		protected System.Web.UI.WebControls.Label lblReplicationGroupName;
		/// <summary>
		/// One row per replication group member. Each row's template must hold txtId, chkSelected,
		/// chkUseRelativeUrl, txtRelativeUrl and btnTest, because savePage and both row handlers
		/// find those controls by ID and cast them without a null check.
		/// </summary>
		protected Microsoft.SharePoint.WebControls.SPGridView gvConnections;

		protected Microsoft.SharePoint.WebControls.InputFormSection InputFormSectionAdvanced;
        protected Microsoft.SharePoint.WebControls.InputFormControl InputFormControlEnableColumnMatching;
		protected Panel pnlAdvanced;
		protected RadioButton radColumnMatchingOn;
		protected RadioButton radColumnMatchingOff;
		
        protected Microsoft.SharePoint.WebControls.ButtonSection ButtonSection2;
        protected System.Web.UI.WebControls.Button btnSubmitBottom;

        /// <summary>
        /// Displays both save errors and Test results as an alert.
        /// </summary>
        protected msgBox mbConfirm;

		#region Web Form Designer generated code
        
		/// <summary>
		/// Runs the base init first, then attaches the grid's row-bound and row-command handlers,
		/// so they are in place before loadPage binds the grid.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			base.OnInit (e);

            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.gvConnections.RowDataBound += new System.Web.UI.WebControls.GridViewRowEventHandler(this.gvConnections_DataBindings);
			this.gvConnections.RowCommand += new System.Web.UI.WebControls.GridViewCommandEventHandler(this.gvConnections_RowCommand);
		}

		#endregion

        /// <summary>
        /// Sets localized titles and labels through GetString. The column indexes 0 to 3 follow the
        /// grid's column order, so reordering the columns in markup means changing these indexes.
        /// </summary>
        protected override void configureResources()
        {
            base.configureResources();

            InputFormSectionGeneralSettings.Title = GetString("GENERAL_SETTINGS");
            InputFormSectionGeneralSettings.Description = GetString("CFGMAP_ENABLE_REP_DESC");
            InputFormControlEnableInherit.LabelText = GetString("CFGMAP_ENABLE_INHERIT_PARENT_FIELD");
            InputFormControlEnableMap.LabelText = GetString("CFGMAP_ENABLE_REP_FIELD");
            InputFormControlEnableFullReplication.LabelText = GetString("ENABLE_FULL_REP");

            InputFormSectionEvents.Title = GetString("EVENTS");
            InputFormSectionEvents.Description = GetString("CFGMAP_EVENTS_DESC");

            InputFormSectionTargetConnections.Title = GetString("CFGMAP_TARGET_REP_CONN_SECT");
            InputFormSectionTargetConnections.Description = GetString("CFGMAP_TARGET_CONN_DESC") + GetString("CFGMAP_TARGET_CONN_CUSTOM_BINDING_DESC");

            gvConnections.Columns[0].HeaderText = GetString("SELECT");
            gvConnections.Columns[1].HeaderText = GetString("CONNECTION");
            gvConnections.Columns[2].HeaderText = GetString("CFGMAP_USE_REL_URL_FIELD");
            gvConnections.Columns[3].HeaderText = GetString("CFGMAP_TARGET_REPLICATION_URL_FIELD");

            InputFormSectionAdvanced.Title = GetString("ADVANCED_SETTINGS");
            InputFormSectionAdvanced.Description = GetString("CFGMAP_ENABLE_COL_MATCH_DESC");
            InputFormControlEnableColumnMatching.LabelText = GetString("CFGMAP_ENABLE_COL_MATCH_FIELD");

            // Without the DestinationRelativeUrl license feature, the relative-URL column and the
            // advanced section are hidden, and the description loses the custom binding sentence
            // appended above.
            if (!((LorvevexLicense)Replicator.License).IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.DestinationRelativeUrl))
            {
                gvConnections.Columns[2].Visible = false;
                InputFormSectionTargetConnections.Description = GetString("CFGMAP_TARGET_CONN_DESC");
                InputFormSectionAdvanced.Visible = false;                
            }
        }

        /// <summary>
        /// Controls are filled only on the first request. On postbacks their values come back from
        /// view state and the posted form, which savePage then reads.
        /// </summary>
        protected override void loadPage()
        {
            base.loadPage();

            if(!this.Page.IsPostBack)
            {
                // A root map has no parent to inherit from, so the inherit choice is hidden.
                if (Map.IsRootMap)
                {
                    InputFormControlEnableInherit.Visible = false;
                }
                radEnableInheritOn.Checked = Map.InheritParentSettings;
                radEnableInheritOff.Checked = !Map.InheritParentSettings;

                // When the map inherits, toggleControls flips the parent-controlled settings
                // (events, connections, advanced, full replication) once, so they leave their
                // initial enabled state.
                if (radEnableInheritOn.Checked)
                {
                    toggleControls();
                }

                // An EnableMap request parameter with any value forces both enabled and full
                // replication on instead of showing the stored values.
                if (Request["EnableMap"] == null)
                {
                    radEnableMapOn.Checked = Map.Enabled;
                    radEnableMapOff.Checked = !Map.Enabled;
                    radEnableFullReplicationOn.Checked = Map.FullReplication;
                    radEnableFullReplicationOff.Checked = !Map.FullReplication;
                }
                else
                {
                    radEnableMapOn.Checked = true;
                    radEnableMapOff.Checked = false;
                    radEnableFullReplicationOn.Checked = true;
                    radEnableFullReplicationOff.Checked = false;
                }

                // The picker gets the family's package format, grouping NONE and the map's
                // queueable event groups before it loads the map's selected events.
                ucSupportEventPicker.PackageFileFormat = Map.Family.PackageFileFormat;
                ucSupportEventPicker.GroupEventsType = ReplicatorGroupEventsType.NONE;
                ucSupportEventPicker.SupportedEventGroups = Map.QueueableEventGroups;
                ucSupportEventPicker.loadEvents(Map.SelectedEvents);

                // Binding raises RowDataBound once per member, and gvConnections_DataBindings
                // fills that row.
                gvConnections.DataSource = ((ReplicationGroup)Map.Family.ReplicationGroup).Members;
                gvConnections.DataBind();

                radColumnMatchingOn.Checked = Map.ColumnMatching;
                radColumnMatchingOff.Checked = !Map.ColumnMatching;
                
                lblReplicationGroupName.Text = ((ReplicationMapFamily)Map.Family).ReplicationGroupName;
            }
        }

		/// <summary>
		/// Inverts each control's Enabled state instead of setting it, so two calls restore the
		/// earlier state. It runs at first load when the map inherits, and again on each change of
		/// the inherit radio.
		/// </summary>
		private void toggleControls()
		{
			pnlEvents.Enabled = !pnlEvents.Enabled;
			gvConnections.Enabled = !gvConnections.Enabled;
			pnlAdvanced.Enabled = !pnlAdvanced.Enabled;
            radEnableFullReplicationOn.Enabled = !radEnableFullReplicationOn.Enabled;
            radEnableFullReplicationOff.Enabled = !radEnableFullReplicationOff.Enabled;
		}
		
        /// <summary>
        /// Save decides only whether UpdateWithoutEvent runs; the closing SystemUpdate runs either
        /// way. bIsDirty is always true, so each bPageDirty |= bIsDirty marks a change, and
        /// bPageDirty turns true once any compared value differs.
        /// </summary>
        protected override void savePage(bool Save)
		{
            bool bIsDirty = true;

			// The base class saves its own part before the map fields are compared here.
			base.savePage (Save);
            
			bool bPageDirty = false;

            if (Map.InheritParentSettings != radEnableInheritOn.Checked)
            {
                Map.InheritParentSettings = radEnableInheritOn.Checked;
                bPageDirty |= bIsDirty;
            }

            if (Map.Enabled != radEnableMapOn.Checked)
            {
                Map.Enabled = radEnableMapOn.Checked;
                bPageDirty |= bIsDirty;
            }

            if (Map.FullReplication != radEnableFullReplicationOn.Checked)
            {
                Map.FullReplication = radEnableFullReplicationOn.Checked;
                bPageDirty |= bIsDirty;
            }

            // This check and the next read InheritParentSettings after it was updated from the
            // radio above. Switching to inherit in the same submit therefore skips saving events,
            // column matching and connections. The bool that saveEvents returns is folded into the
            // dirty flag.
            if (!Map.InheritParentSettings)
		    {
                bPageDirty |= ucSupportEventPicker.saveEvents(Map.SelectedEvents);
			}			

            if (!Map.InheritParentSettings)
            {
                if (Map.ColumnMatching != radColumnMatchingOn.Checked)
                {
                    Map.ColumnMatching = radColumnMatchingOn.Checked;
                    bPageDirty |= bIsDirty;
                }			
            }

            // Only the general settings, events and column matching can reach UpdateWithoutEvent
            // here, because the connection changes below set bPageDirty after this call.
            if (Save && bPageDirty)
            {                
                Map.UpdateWithoutEvent();
            }

			//save the connections
		    if (!Map.InheritParentSettings)
			{
                // Each row's txtId holds the server ID. Convert.ToInt32 throws on non-numeric
                // text, and btnSubmit_Click turns such an exception into an alert.
                foreach (GridViewRow row in gvConnections.Rows)
                {
                    
                    bool bIsAccessible = false;
					TextBox txtServerId = (TextBox)row.FindControl("txtId");
					CheckBox chkEnabled = (CheckBox)row.FindControl("chkSelected");
                    TextBox txtUrl = (TextBox)row.FindControl("txtRelativeUrl");
					CheckBox chkUseCustomSiteSettings = (CheckBox)row.FindControl("chkUseRelativeUrl");

					Int32 intServerId = Convert.ToInt32(txtServerId.Text);

                    Server server = PublishServer.Servers[intServerId];
					ReplicationMapServer rmServer = null;					
					
					//check to see if the mapping already exists.....
					if (Map.Servers.Contains(server))
					{
						rmServer = Map.Servers.GetReplicationMapServerByServerID(intServerId);
					}
					else
					{
						//need to create new one - this makes the website look new
						rmServer = Map.Servers.Add(server, false);
						// Adding a map server counts as a change even when the row's other values
						// already match.
						bPageDirty |= bIsDirty;
					}
					
					if (rmServer.Enabled != chkEnabled.Checked)
                    {
                        rmServer.Enabled = chkEnabled.Checked;
						bPageDirty |= bIsDirty;
					}
					
                    // These stay Guid.Empty and empty unless a lookup below succeeds;
                    // bIsAccessible decides whether they are copied to rmServer.
                    Guid siteID = Guid.Empty;
                    Guid webID = Guid.Empty;
                    string title = string.Empty;
                    string strTrimmedURL = txtUrl.Text;

                    // When the typed text contains the server's address, it is parsed as a URI and
                    // cut down to its path, so a full address ending in /sites/team is stored as
                    // /sites/team. Text that fails to parse is kept as typed.
                    if (strTrimmedURL.ToUpper().Contains(server.Address) && !string.IsNullOrEmpty(strTrimmedURL))
                    {
                        try
                        {
                            Uri Url = new Uri(strTrimmedURL);
                            strTrimmedURL = Url.AbsolutePath;
                        }
                        catch (UriFormatException) { }
                    }

					// The destination lookup runs only for custom-bound rows on an accessible
					// server. For every other row, bIsAccessible stays false.
					if (chkUseCustomSiteSettings.Checked && server.IsAccessible)
					{
                        if (Map.Type == ReplicationMap.ReplicationMapType.MySiteHost)
                        {
                            try
                            {
                                // The repository ID is the current site collection ID and web ID
                                // joined by a semicolon. It finds the source web, and that web's
                                // user entity for the current login is passed to GetWebSiteInfo,
                                // which fills siteID, webID and title.
                                String strRepositoryId = string.Format("{0};{1}", SPWeb.Site.ID, SPWeb.ID);                                
                                IEntity iSourceWeb = CAConnection.FetchEntityByRepositoryId(strRepositoryId, false);
                                IUserEntity iSourceUser = (IUserEntity)CAConnection.PublishServer.FetchUserEntityByID(iSourceWeb, SPWeb.CurrentUser.LoginName);

                                server.GetWebSiteInfo(iSourceUser, strTrimmedURL,  out siteID, out webID, out title);
                                bIsAccessible = true;
                            }
                            catch (ReplicatorException) { } // This should never happen because we've already checked that the server is accessible.
                        }
                        else
                        {
                            try
                            {
                                // servers that arent accessible need manual intervention so we dont need to bother updating GUID settings 
                                // just update the rel/absolute url values
                                // that way if the destination farm goes down, and comes back up
                                // we dont need to go in manually and update the affected scopes which specify full paths AND ids.
                                siteID = server.GetSiteInfo(strTrimmedURL);
                                // Outside MySiteHost maps only siteID is looked up, so webID and
                                // title stay empty and are copied as such below.
                                bIsAccessible = true;
                            }
                            catch { }
                        }
					}
					
					// A custom-bound row keeps the typed URL; any other row is unbound and reset
					// to the map owner's URL.
					if (chkUseCustomSiteSettings.Checked)
					{
						if (!rmServer.CustomBound)
						{
							rmServer.CustomBound = true;
							bPageDirty |= bIsDirty;
						}
						if (!rmServer.URL.Equals(strTrimmedURL))
						{
                            rmServer.URL = strTrimmedURL;
							bPageDirty |= bIsDirty;
						}
                        
						// IDs and title are overwritten only after a successful lookup. A failed
						// lookup leaves the stored ones untouched while the URL above still
						// changes.
						if (bIsAccessible)
                        {
                            if (rmServer.SiteID != siteID)
                            {
                                rmServer.SiteID = siteID;
                                bPageDirty |= bIsDirty;
                            }

                            if (rmServer.WebID != webID)
                            {
                                rmServer.WebID = webID;
                                bPageDirty |= bIsDirty;
                            }

                            if (!rmServer.Title.Equals(title))
                            {
                                rmServer.Title = title;
                                bPageDirty |= bIsDirty;
                            }
                        }
					}
					else
					{
						if (rmServer.CustomBound)
						{
							rmServer.CustomBound = false;
							bPageDirty |= bIsDirty;
                        }
						if (!rmServer.URL.Equals(Map.MapOwner.Url))
						{
                            rmServer.URL = Map.MapOwner.Url;
							bPageDirty |= bIsDirty;
                        }
					}
				}
			}
            
            // Persists through the family for a root map and through the map otherwise, even when
            // Save is false or nothing changed.
            if (Map.IsRootMap)
            {
                ((ReplicationMapFamily)Map.Family).SystemUpdate(true);
            }
            else
            {
                Map.SystemUpdate(true);
            }

        }

        /// <summary>
        /// Handles the Test button. CommandArgument is the row index set in
        /// gvConnections_DataBindings, and it is used to find that row's server ID and URL text
        /// box.
        /// </summary>
        protected void gvConnections_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            if (e.CommandName == "Test")
            {
                // We should want to test the connection, ie, does the website exist or can we login to it - forget about farmgroups etc - just use the ids available.
                GridViewRow gvr = gvConnections.Rows[Convert.ToInt32(e.CommandArgument)];
                TextBox txtServerId = (TextBox)gvr.FindControl("txtId");
                TextBox txtRelativeUrl = (TextBox)gvr.FindControl("txtRelativeUrl");
                txtRelativeUrl.Enabled = true;

                String strSuccess = GetString("DESTINATION_WEBSITE_EXISTS");
                

                Int32 intServerId = Convert.ToInt32(txtServerId.Text);

                Server server = PublishServer.Servers[intServerId];

                if (server.IsAccessible)
                {
                    Guid siteID = Guid.Empty;
                    Guid webID = Guid.Empty;
                    string title = string.Empty;
                    
                    try
                    {

                        // Uses the same lookups as savePage, but on the raw box text, without
                        // reducing a full URL to its path.
                        if (Map.Type == ReplicationMap.ReplicationMapType.MySiteHost)
                        {
                            String strRepositoryId = string.Format("{0};{1}", SPWeb.Site.ID, SPWeb.ID);
                            IEntity iSourceWeb = CAConnection.FetchEntityByRepositoryId(strRepositoryId, false);
                            IUserEntity iSourceUser = (IUserEntity)CAConnection.PublishServer.FetchUserEntityByID(iSourceWeb, SPWeb.CurrentUser.LoginName);

                            server.GetWebSiteInfo(iSourceUser, txtRelativeUrl.Text, out siteID, out webID, out title);
                        }
                        else
                        {
                            siteID = server.GetSiteInfo(txtRelativeUrl.Text);
                        }
                    }
                    catch (ReplicatorException) // ie - we can connect to the server but there is NO site for this url
                    {
                        strSuccess = GetString("DESTINATION_WEBSITE_DOES_NOT_EXISTS");
                    }
                    catch (Exception ex)
                    {
                        // we cant connect to the server - security credentials etc 
                        // for now dump the exception message to the screen so user knows
                        strSuccess = ex.Message;
                    }
                }

                // The message starts as the exists text and is replaced only when a lookup throws.
                mbConfirm.alert(strSuccess);
            }
        }


        /// <summary>
        /// RowDataBound handler that ignores header and footer rows. Rows whose server is not yet
        /// in Map.Servers keep the template's defaults, apart from the Test button's argument and
        /// text.
        /// </summary>
        protected void gvConnections_DataBindings(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                CheckBox chkSelected = (CheckBox)e.Row.FindControl("chkSelected");
                CheckBox chkCustomBound = (CheckBox)e.Row.FindControl("chkUseRelativeUrl");
                TextBox txtUrl = (TextBox)e.Row.FindControl("txtRelativeUrl");
				

				Button btnTest = (Button)e.Row.FindControl("btnTest");

                // The row index becomes the Test button's argument and is read back in
                // gvConnections_RowCommand.
                btnTest.CommandArgument = e.Row.RowIndex.ToString();  
                btnTest.Text = GetString("TEST");

                Server server = ((ReplicationGroupMember)e.Row.DataItem).Server;

                if (Map.Servers.Contains(server))
                {
                    ReplicationMapServer repServer = Map.Servers.GetReplicationMapServerByServerID(server.ServerID);

                    chkSelected.Checked = repServer.Enabled;
					IReplicationGroup replicationGroup = Map.Family.ReplicationGroup;

                    chkCustomBound.Checked = false;

                    if (repServer.CustomBound)
                    {
                        chkCustomBound.Checked = true;
                    }

                    Uri uri = null;

                    // The stored absolute URL is shown in the box. If it does not parse, the
                    // exception is swallowed and uri stays null, which skips the owner-URL
                    // override below.
                    try
                    {
                        if (!string.IsNullOrEmpty(repServer.AbsoluteURL))
                        {
                            txtUrl.Text = repServer.AbsoluteURL;
                            uri = new Uri(repServer.AbsoluteURL);
                        }  
                    }
                    catch { }
                    
                    // For an inheriting map owned by a site whose host header is the site name, a
                    // stored URL that differs from the owner's URL is replaced in the box by the
                    // owner's URL.
                    if (uri != null && 
                        Map.InheritParentSettings &&
                        (Map.MapOwner is Site) &&  //get MySite goodness here until we can get a more generic way to grab the home url                    
                        !uri.Equals(Map.MapOwner.Url) &&
                        ((SPSite)(Site)Map.MapOwner).HostHeaderIsSiteName
                        )
                    {
                        txtUrl.Text = Map.MapOwner.Url;
                    }

                    // Custom binding is offered only on root maps of a non-Local type whose
                    // replication group allows it. Otherwise the checkbox, URL box and Test button
                    // are all disabled and the checkbox is cleared.
                    if (replicationGroup.AllowCustomBinding && 
                        Map.IsRootMap &&
                        (Map.Type != ReplicationMap.ReplicationMapType.Local)
                        )
                    {
                        chkCustomBound.Enabled = true;
                        // When Map.IsNewRow is set, the checkbox starts unchecked regardless of
                        // CustomBound.
                        if (Map.IsNewRow)
                        {
                            chkCustomBound.Checked = false;
                        }
                        // A click on the checkbox calls the client-side EnableCtrl with the
                        // checkbox and the URL box's client IDs.
                        chkCustomBound.Attributes.Add("onclick", string.Format("EnableCtrl({0}, '{1}');", chkCustomBound.ClientID, txtUrl.ClientID));
                        
                        txtUrl.Enabled = chkCustomBound.Checked;
                        
                        // Testing needs an accessible server, so the button follows IsAccessible.
                        btnTest.Enabled = server.IsAccessible;
                    }
                    else
                    {
                        chkCustomBound.Enabled = false;
                        chkCustomBound.Checked = false;
                        txtUrl.Enabled = false;

                        btnTest.Enabled = false;
                    }
                }

            }
        }

		/// <summary>
		/// Each change of the inherit radio flips the dependent controls again.
		/// </summary>
		protected void radEnableInheritOn_CheckedChanged(object sender, EventArgs e)
		{
			toggleControls();
        }

        /// <summary>
        /// Any exception from savePage is shown in the alert and the user stays on the page. Only a
        /// successful save redirects to PostDestinationUrl, and UseSource lets a Source query
        /// parameter pick the target.
        /// </summary>
        protected void btnSubmit_Click(object sender, EventArgs e)
        {
            try
            {
                savePage(true);
            }
            catch (Exception ex)
            {
                mbConfirm.alert(ex.Message);
                return;
            }


            SPUtility.Redirect(this.PostDestinationUrl, SPRedirectFlags.UseSource, this.Context);
        }

        /// <summary>
        /// The same destination a successful submit redirects to.
        /// </summary>
        public string PageToRedirectOnCancel
        {
            get
            {
                return this.PostDestinationUrl;
            }
        }
    }
}
