using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Lorvevex.Common;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.CentralAdmin {
    /// <summary>
    /// Represents the Summary Tab in the Monitor Replicator frame in the central administration web application
    /// </summary>
    public class MonitorReplicator_Summary_UC : WebUICommon.ReplicatorUserControl
    {
        /// <summary>
        /// The key used to keep PublishServer ID consistent for the monitor replicator summary tab across sessions
        /// </summary>
        private const string WEBAPPLICATIONID = "SummaryWebAppId";

        /// <summary>
        /// The key used to keep the MapFamily ID consistent for the monitor replicator summary tab across sessions
        /// </summary>
        private const string MAPFAMILYID = "MapFamilyId";

        protected DropDownList lbSummaryPublishServers;
        protected DropDownList lbMapFamilies;
        protected DataGrid dgOutboundSequenceKeys;
        protected DataGrid dgInboundSequenceKeys;

        /// <summary>
        /// Gets the publish server.
        /// </summary>
        /// <value>The publish server.</value>
        public override PublishServer PublishServer
        {
            get
            {
                // Uses the server selected in the list, then the id in application state, then the
                // request; a malformed id is ignored and leaves the server unset.
                if (this._publishServer == null)
                {
                    Guid pubServerId = Guid.Empty;
                    try                    
                    {
                        if (this.lbSummaryPublishServers != null && !string.IsNullOrEmpty(this.lbSummaryPublishServers.SelectedValue))
                        {
                            pubServerId = new Guid(this.lbSummaryPublishServers.SelectedValue);
                        }
                        else if (this.Context.Application[WEBAPPLICATIONID] != null)
                        {
                            pubServerId = new Guid(this.Context.Application[WEBAPPLICATIONID].ToString());
                        }
                        else if (this.Request[WEBAPPLICATIONID] != null)
                        {
                            pubServerId = new Guid(Request[WEBAPPLICATIONID].ToString());
                        }
                    }
                    catch (FormatException)
                    { }
                    catch (OverflowException)
                    { }
                    if (pubServerId != Guid.Empty)
                    {
                        this.SetPublishServer(pubServerId, this.ThrowExceptionOnSetPublishServer);
                    }
                }
                return base.PublishServer;
            }
        }

        /// <summary>
        /// OnLoad event for the Page
        /// </summary>
        /// <param name="sender">The object that sent this event</param>
        /// <param name="e">Event Data</param>
        protected override void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                this.configureResources();
                this.loadPublishServers();
            }
        }

        /// <summary>
        /// Loads the Publish Servers into the central admin and selects the first element to populate data on the page
        /// </summary>
        private void loadPublishServers()
        {
            // Same filtering as the event tab: the Tornenor server is added only under its
            // license, and invalid servers are skipped.
            IEnumerable<PublishServer> pubServers = this.Replicator.PublishServers.Cast<PublishServer>().Where((pubServ) => pubServ.ID != TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID && pubServ.IsValid).OrderBy((pubServ)=> pubServ.Url);
            foreach (PublishServer server in pubServers)
            {
                ListItem item = new ListItem(string.Format("{0} - {1}", server.Name, server.Url), server.ID.ToString());
                // ListItem equality on Text and Value stops the same server being added twice.
                if (!this.lbSummaryPublishServers.Items.Contains(item))
                {
                    this.lbSummaryPublishServers.Items.Add(item);
                }
            }

            if (((LorvevexLicense)base.Replicator.License).IsEnabledFeature(LicenseFeatureType.AllowO365Connection) && ((LorvevexLicense)base.Replicator.License).EnterpriseLicense)
            {
                try
                {
                    PublishServer server = base.Replicator.PublishServers.GetPublishServerByID(TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID);
                    if (server != null)
                    {
                        ListItem item = new ListItem(server.Name, server.ID.ToString());
                        if (!this.lbSummaryPublishServers.Items.Contains(item))
                        {
                            this.lbSummaryPublishServers.Items.Add(item);
                        }
                    }
                }
                catch (Brabefen.Replicator.ReplicatorException)
                {
                    // no-op
                }
            }            

            string publishServerId = string.Empty;
                        
            // Get the previously viewed publishServer Id as the value for the search string WebAppId            
            if (this.Request[WEBAPPLICATIONID] != null)
            {
                publishServerId = this.Request[WEBAPPLICATIONID].ToString();
            }
            else if (this.lbSummaryPublishServers.Items.Count > 0)
            {
                publishServerId = this.lbSummaryPublishServers.Items[0].Value;
            }

            if (!string.IsNullOrEmpty(publishServerId))
            {
                ListItem pubServerItem = this.lbSummaryPublishServers.Items.FindByValue(publishServerId);
                if (pubServerItem != null)
                {
                    Guid pubServerId = new Guid(pubServerItem.Value);
                    this.SetPublishServer(pubServerId, this.ThrowExceptionOnSetPublishServer);
                    this.lbSummaryPublishServers.SelectedValue = pubServerItem.Value;
                    this.Context.Application[WEBAPPLICATIONID] = pubServerId.ToString();
                }
            }
            this.loadMapFamilies();
        }

        /// <summary>
        /// Handles the SelectedIndexChanged event of the lbSummaryPublishServers control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void lbSummaryPublishServers_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Parsed but never used; only the list selection sets the server.
            Guid webAppId = Guid.Empty;
            if (this.Context.Application[WEBAPPLICATIONID] != null)
            {
                try
                {
                    webAppId = new Guid(this.Context.Application[WEBAPPLICATIONID].ToString());
                }
                catch (FormatException)
                { }
                catch (OverflowException)
                { }
            }

            if (this.lbSummaryPublishServers != null && this.lbSummaryPublishServers.SelectedItem != null)
            {
                Guid pubServerId = Guid.Empty;
                try
                {
                    pubServerId = new Guid(lbSummaryPublishServers.SelectedValue);
                }
                catch (FormatException)
                { }
                catch (OverflowException)
                { }
                if (pubServerId != Guid.Empty)
                {
                    this.SetPublishServer(pubServerId, this.ThrowExceptionOnSetPublishServer);
                }

                if (this.PublishServer != null)
                {
                    // Stored as a Guid here and as a string in loadPublishServers; readers call
                    // ToString before parsing, so both forms work.
                    this.Context.Application[WEBAPPLICATIONID] = this.PublishServer.ID;
                }
            }
            this.loadMapFamilies();
        }

        /// <summary>
        /// Loads the map families associated with the Given publish server
        /// </summary>
        private void loadMapFamilies()
        {
            // Cleared first so the families of a previously selected server do not remain in the
            // list.
            lbMapFamilies.Items.Clear();
            // PublishServer is null when no server could be resolved; the grids are then hidden.
            if (this.PublishServer == null)
            {
                dgOutboundSequenceKeys.Visible = false;
                dgInboundSequenceKeys.Visible = false;
                return;
            }
            foreach (Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily mapFamily in PublishServer.AllReplicationMapFamilies)
            {
                ListItem item = new ListItem(string.Format("{0} - {1}", mapFamily.Name, mapFamily.Url), mapFamily.Id.ToString());
                if (!this.lbMapFamilies.Items.Contains(item))
                {
                    this.lbMapFamilies.Items.Add(item);
                }
            }

            // With no families the grids are hidden rather than bound, so bindSequenceKeys never
            // sees an empty family list from here.
            if (this.PublishServer.AllReplicationMapFamilies.Count > 0)
            {
                bindSequenceKeys();
                dgOutboundSequenceKeys.Visible = true;
                dgInboundSequenceKeys.Visible = true;
            }
            else
            {
                dgOutboundSequenceKeys.Visible = false;
                dgInboundSequenceKeys.Visible = false;
            }
        }

        /// <summary>
        /// Handles the SelectedIndexChanged event of the lbMapFamilies control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void lbMapFamilies_SelectedIndexChanged(object sender, EventArgs e)
        {
            Guid mapFamilyId = Guid.Empty;
            // Parsed but not used; the current list selection decides which keys are bound.
            if (this.Context.Application[MAPFAMILYID] != null)
            {
                try
                {
                    mapFamilyId = new Guid(this.Context.Application[MAPFAMILYID].ToString());
                }
                catch (FormatException)
                { }
                catch (OverflowException)
                { }
            }

            if (this.lbMapFamilies != null && this.lbMapFamilies.SelectedItem != null)
            {
                Guid mapFamilyID = Guid.Empty;
                try
                {
                    mapFamilyID = new Guid(lbMapFamilies.SelectedValue);
                }
                catch (FormatException)
                { }
                catch (OverflowException)
                { }

                // An unparsable selection stores Guid.Empty.
                this.Context.Application[MAPFAMILYID] = mapFamilyID;
                bindSequenceKeys();
            }
        }

        /// <summary>
        /// Binds the sequence keys.
        /// </summary>
        private void bindSequenceKeys()
        {
            // Only one item is selected after loading, the first, because a DropDownList always
            // selects one item when it has items.
            if (this.lbMapFamilies != null && this.lbMapFamilies.SelectedItem != null)
            {
                Guid mapFamilyID = Guid.Empty;
                try
                {
                    mapFamilyID = new Guid(lbMapFamilies.SelectedValue);
                }
                catch (FormatException)
                { }
                catch (OverflowException)
                { }

                // Only mapFamilies[0] is used, so GetMapFamilies must return at least one
                // ReplicationMapFamily for this id; otherwise the indexing or the cast fails.
                List<IReplicationMapFamily> mapFamilies =
                        this.PublishServer.GetMapFamilies(mapFamilyID);

                dgOutboundSequenceKeys.DataSource =
                        (mapFamilies[0] as Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily).OutboundSequenceKeys;
                dgOutboundSequenceKeys.DataBind();

                dgInboundSequenceKeys.DataSource =
                        (mapFamilies[0] as Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily).InboundSequenceKeys;
                dgInboundSequenceKeys.DataBind();
            }
        }

        /// <summary>
        /// Configures the resources.
        /// </summary>
        protected void configureResources()
        {
            dgOutboundSequenceKeys.Columns[0].HeaderText = ResourceText.GetString("FRIENDLY_NAME");
            dgOutboundSequenceKeys.Columns[1].HeaderText = ResourceText.GetString("SEQUENCE_KEY");
            dgOutboundSequenceKeys.Columns[2].HeaderText = ResourceText.GetString("LAST_PROCESSED_SEQUENCE_NUMBER");
            dgOutboundSequenceKeys.Columns[3].HeaderText = ResourceText.GetString("HIGHEST_KNOWN_SEQUENCE_NUMBER");
            dgOutboundSequenceKeys.Columns[4].HeaderText = ResourceText.GetString("OLDEST_ACTIVE_PACKAGE_DATE");

            dgInboundSequenceKeys.Columns[0].HeaderText = ResourceText.GetString("FRIENDLY_NAME");
            dgInboundSequenceKeys.Columns[1].HeaderText = ResourceText.GetString("SEQUENCE_KEY");
            dgInboundSequenceKeys.Columns[2].HeaderText = ResourceText.GetString("LAST_PROCESSED_SEQUENCE_NUMBER");
            dgInboundSequenceKeys.Columns[3].HeaderText = ResourceText.GetString("HIGHEST_KNOWN_SEQUENCE_NUMBER");
            dgInboundSequenceKeys.Columns[4].HeaderText = ResourceText.GetString("OLDEST_ACTIVE_PACKAGE_DATE");
        }

        /// <summary>
        /// Handles the ItemDataBound event of the dgOutboundSequenceKeys control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Web.UI.WebControls.DataGridItemEventArgs"/> instance containing the event data.</param>
        protected void dgOutboundSequenceKeys_ItemDataBound(object sender, DataGridItemEventArgs e)
        {
            updateOldestPackageDate(e);
        }
        
        /// <summary>
        /// Handles the ItemDataBound event of the dgInboundSequenceKeys control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Web.UI.WebControls.DataGridItemEventArgs"/> instance containing the event data.</param>
        protected void dgInboundSequenceKeys_ItemDataBound(object sender, DataGridItemEventArgs e)
        {
            updateOldestPackageDate(e);
        }

        /// <summary>
        /// Updates the oldest package date.
        /// </summary>
        /// <param name="e">The <see cref="System.Web.UI.WebControls.DataGridItemEventArgs"/> instance containing the event data.</param>
        private void updateOldestPackageDate(DataGridItemEventArgs e)
        {
            if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                // The date column is 4, matching the OLDEST_ACTIVE_PACKAGE_DATE header set in
                // configureResources; SqlDateTime.MinValue means there is no active package.
                if (Convert.ToDateTime(DataBinder.Eval(e.Item.DataItem, "OldestActivePackageDate").ToString())
                    == System.Data.SqlTypes.SqlDateTime.MinValue)
                {
                    e.Item.Cells[4].Text = ResourceText.GetString("NO_ACTIVE_PACKAGES");
                }
            }
        }

    }
}
