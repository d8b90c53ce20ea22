/*
 * Shows replication history for the monitoring page: valid publish servers, their connections,
 * local-farm disk usage and per-server memory and temp-space KPIs, filtered by a time-interval
 * drop-down. The interval travels in the query string under PackageCountThreshold. On the first
 * GET, Page_Load reads it (default 24), selects it in the drop-down and writes it into each
 * publish server's PackageProcessingStats.PackageThreshold. Changing the drop-down calls
 * RefreshPage, which redirects with the new value so that first-GET path applies it. The grids are
 * rebound on every request, postbacks included. Each KPI query opens its own Replicator inside a
 * using block, and a ReplicatorException from the KPI section is swallowed so the other grids
 * still bind.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;
using Lorvevex.Replicator.WebUICommon;
using System.Collections.Specialized;
using Brabefen.Replicator.KPI;
using Brabefen.Diagnostics;
using Brabefen.Replicator.Interfaces;
using Brabefen.KPI.Resultant;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.CentralAdmin
{
    public class MonitorReplicator_History_UC : ReplicatorUserControl
    {
        public MonitorReplicator_History_UC()
            : base()
        { }
        //Server Statistics Entry (for NoSQL performance storage)
        public struct ServerStatisticsEntry
        {
            /// <summary>
            /// Holds one row of dgServerStatistics; getServerStatistics fills it from a single KPI
            /// set, and the internal setters keep callers outside the assembly from changing it.
            /// </summary>
            private Guid _KPISetID;
            private string _EngineName;

            //Results can be a Flood Bar or this extended Flood Bar
            //allowing for things like remaining disk space to add up to
            //100 %
            private KPIResultantFloodBarType1 _MemoryKPIResults;
            /// <summary>
            /// getServerStatistics takes the disk bar from index 0 of the result set and the memory
            /// bar from index 1; the as casts leave either one null when the type differs.
            /// </summary>
            private KPIResultantFloodBarType1 _DiskKPIResults;

            public Guid KPISetID { get { return _KPISetID; } internal set { _KPISetID = value; } }
            public string EngineName { get { return _EngineName; } internal set { _EngineName = value; } }
            public KPIResultantFloodBarType1 MemoryKPIResults { get { return _MemoryKPIResults; } internal set { _MemoryKPIResults = value; } }
            public KPIResultantFloodBarType1 DiskKPIResults { get { return _DiskKPIResults; } internal set { _DiskKPIResults = value; } }
        }

        #region <Protected Members>

        protected DropDownList cbTimeInterval;
        protected DataGrid dgPublishServers;
        protected DataGrid dgConnections;
        protected DataGrid dgLocalStatistics;
        protected DataGrid dgServerStatistics;
        protected Label lblLastUpdatedDiskStats;
        protected Label lblLastUpdatedMemStats;
        protected Label lblConnectionsTotalsSince;
        #endregion

        #region <Private Members>

        /// <summary>
        /// Each value is both the drop-down item value and the query-string value, paired with the
        /// label of the same span in loadTimeIntervalFilter; for example, the six-hour item carries
        /// the value "6".
        /// </summary>
        private const int PACKAGE_COUNT_THRESHOLD_LAST_HOUR = 1;
        private const int PACKAGE_COUNT_THRESHOLD_LAST_SIX_HOURS = 6;
        private const int PACKAGE_COUNT_THRESHOLD_LAST_TWELVE_HOURS = 12;
        private const int PACKAGE_COUNT_THRESHOLD_LAST_DAY = 24;
        private const int PACKAGE_COUNT_THRESHOLD_LAST_THREE_DAYS = 72;
        /// <summary>
        /// Paired with the REPLICATOR_STATUS_HISTORY_LAST_ALL label.
        /// </summary>
        private const int PACKAGE_COUNT_THRESHOLD_ALL = -1;
        /// <summary>
        /// This is the query-string key that RefreshPage writes and Page_Load reads back.
        /// </summary>
        private const string SELECTED_PACKAGE_COUNT_THRESHOLD = "PackageCountThreshold";

        #endregion

        #region CODE - EVENT HANDLERS
        protected override void Page_Load(object sender, EventArgs e)
        {
            // Nothing is loaded or bound unless LoadTabData returns true for the History tab.
            if (MonitorReplicator.LoadTabData(MonitorReplicator.SelectedTabs.History))
            {
                base.Page_Load(sender, e);

                if (!IsPostBack)
                {
                    ReplicatorTelemetry.MonitorReplicator_History();

                    // Build resources 
                    configureResources();
                    // The default is 24 when the key is absent. If the key is present but not a
                    // number, int.TryParse sets the value to 0 rather than keeping the default.
                    int packageCountThreshold = PACKAGE_COUNT_THRESHOLD_LAST_DAY;
                    if (Request[SELECTED_PACKAGE_COUNT_THRESHOLD] != null)
                    {
                        int.TryParse(Request[SELECTED_PACKAGE_COUNT_THRESHOLD], out packageCountThreshold);
                    }
                    // configureResources, just above, fills the drop-down through
                    // loadTimeIntervalFilter, so the items exist before their value is selected
                    // here; reversing these calls would leave nothing to select.
                    cbTimeInterval.SelectedValue = packageCountThreshold.ToString();

                    foreach (PublishServer publishServer in Replicator.PublishServers)
                    {
                        // The threshold is pushed into each server's stats only on the first GET,
                        // before the publish-server grid is bound below.
                        publishServer.PackageProcessingStats.PackageThreshold = packageCountThreshold;
                    }
                }
                DateTime lifetimeStatsSince;

                // Bind the buckets
                dgPublishServers.DataSource = getPublishServers();
                dgConnections.DataSource = getServers();
                // The earliest counter creation time is in UTC, so it is converted to local time
                // before it is formatted for the label.
                lifetimeStatsSince = getLifetimeStatsStartTime().ToLocalTime();
                lblConnectionsTotalsSince.Text = GetString("REPLICATOR_STATUS_TOTALS_SINCE", lifetimeStatsSince.ToString("MM-dd-yyyy h:mm tt"));


                // If a ReplicatorException is thrown, the assignments after the throwing call are
                // skipped and their labels keep their markup text. DataBind still runs, so a
                // failure in getServerStatistics still leaves the local statistics grid bound.
                try
                {
                    dgLocalStatistics.DataSource = getLocalStatistics();
                    string dgLocalStatisticsLabel = "N/A";
                    // DateTime.MinValue means no local KPI set was found, and the label then shows
                    // "N/A".
                    if (getLocalStatisticsLastEvaluated() != DateTime.MinValue)
                        dgLocalStatisticsLabel = getLocalStatisticsLastEvaluated().ToLocalTime().ToString("MM-dd-yyyy h:mm tt");
                    lblLastUpdatedDiskStats.Text = GetString("REPLICATOR_STATUS_LAST_UPDATED", dgLocalStatisticsLabel);

                    dgServerStatistics.DataSource = getServerStatistics();
                    string getServerStatisticsLabel = "N/A";
                    if (getServerStatisticsLastEvaluated() != DateTime.MinValue)
                        getServerStatisticsLabel = getServerStatisticsLastEvaluated().ToLocalTime().ToString("MM-dd-yyyy h:mm tt");
                    lblLastUpdatedMemStats.Text = GetString("REPLICATOR_STATUS_LAST_UPDATED", getServerStatisticsLabel);
                }
                catch (Brabefen.Replicator.ReplicatorException) { }
                // Binds all four grids and raises their ItemDataBound handlers.
                this.DataBind();
            }
        }
        #endregion

        #region Methods (private members and properties)
        /// <summary>
        /// Rebuilds the current path with the existing query string, drops the old threshold and
        /// appends the selected one, then redirects. For example,
        /// ?WebApplicationId=X&amp;PackageCountThreshold=24 with 6 selected becomes
        /// ?WebApplicationId=X&amp;PackageCountThreshold=6. The following GET then takes the
        /// first-load path in Page_Load, which applies the new threshold.
        /// </summary>
        private void RefreshPage()
        {
            string url = Request.Url.AbsolutePath;
            NameValueCollection existingParameters = System.Web.HttpUtility.ParseQueryString(System.Web.HttpContext.Current.Request.QueryString.ToString());
            existingParameters.Remove(SELECTED_PACKAGE_COUNT_THRESHOLD);
            string parameters = existingParameters.ToString();
            if (parameters.Length > 0)
            {
                parameters += "&";
            }
            parameters += string.Format("{0}={1}", SELECTED_PACKAGE_COUNT_THRESHOLD, cbTimeInterval.SelectedValue);
            if (parameters.Length > 0)
            {
                url += string.Format("?{0}", parameters);
            }
            SPUtility.Redirect(url, SPRedirectFlags.DoNotEncodeUrl, this.Context);
        }

        /// <summary>
        /// Builds one entry per KPI set owned by the history KPI ID across all farms (AllKPISets).
        /// The result set is looked up by a localized resource string, so that string must equal
        /// the stored result name. A name that does not match yields no result set to index.
        /// </summary>
        private ServerStatisticsEntry[] getServerStatistics()
        {
            ServerStatisticsEntry[] results;
            List<ServerStatisticsEntry> lResults = new List<ServerStatisticsEntry>();

            // A new Replicator is created for this query and disposed by the using block; each KPI
            // helper on this control does the same.
            Lorvevex.Replicator.Replicator repl = new Lorvevex.Replicator.Replicator();
            using (repl)
            {
                foreach (ReplicatorKPISet kpiSet in repl.AllKPISets.GetKPISetByOwnerID(KPIConstants.KPI_SET_REPLICATOR_HISTORY_ID.ToString()))
                {
                    //Get the collection of result sets (one result each for Disk Bar, Memory Bar)
                    KPIResultantSet mainResultSet = (KPIResultantSet)kpiSet.KPIResults[GetString("REPLICATOR_KPI_SET_HISTORY_SERVER_STATS_NAME")];

                    ServerStatisticsEntry ssee;   //Server Statistics Entry (NoSQL Store)
                    ssee = new ServerStatisticsEntry();

                    ssee.KPISetID = kpiSet.KPISetId;
                    ssee.EngineName = kpiSet.EngineName;
                    ssee.DiskKPIResults = mainResultSet[0] as KPIResultantFloodBarType1;
                    ssee.MemoryKPIResults = mainResultSet[1] as KPIResultantFloodBarType1;
                    lResults.Add(ssee);
                }
            }

            results = new ServerStatisticsEntry[lResults.Count];
            lResults.CopyTo(results);

            return results;
        }

        /// <summary>
        /// Gets the disk usage statistics of the local farm.
        /// </summary>
        /// <returns>List of disk usage results</returns>
        public List<KPIResultantFloodBarType2> getLocalStatistics()
        {
            // Uses only the first local-farm KPI set owned by the history ID. It descends from the
            // main result, found by a localized name, to its "Disk Statistics" sub-set. If any
            // level is missing or not a KPIResultantSet, the list comes back empty. The foreach
            // casts each member to KPIResultantFloodBarType2.
            List<KPIResultantFloodBarType2> lResults = new List<KPIResultantFloodBarType2>();
            Lorvevex.Replicator.Replicator repl = new Lorvevex.Replicator.Replicator();
            using (repl)
            {
                if (repl.LocalFarmKPISets.GetKPISetByOwnerID(KPIConstants.KPI_SET_REPLICATOR_HISTORY_ID.ToString()).Length > 0)
                {
                    ReplicatorKPISet kpiSet = repl.LocalFarmKPISets.GetKPISetByOwnerID(KPIConstants.KPI_SET_REPLICATOR_HISTORY_ID.ToString())[0];
                    if (kpiSet != null && kpiSet.KPIResults != null)
                    {
                        IKPIResultant mainResult;
                        mainResult = kpiSet.KPIResults[GetString("REPLICATOR_KPI_SET_HISTORY_LOCAL_STATS_NAME")];
                        if (mainResult != null && mainResult is KPIResultantSet)
                        {
                            IKPIResultant rsMainResultSet = ((KPIResultantSet)mainResult)["Disk Statistics"];
                            //Get the collection of result sets (one result each )
                            if (rsMainResultSet != null && rsMainResultSet is KPIResultantSet)
                            {
                                foreach (KPIResultantFloodBarType2 kpiRes in (KPIResultantSet)rsMainResultSet)
                                {
                                    lResults.Add(kpiRes);
                                }

                            }
                        }
                    }
                }
            }
            return lResults;
        }

        /// <summary>
        /// Get the last time this module was processed.
        /// Used for Server Statistics.  Memory and temp space would have been processed at the same time.
        /// </summary>
        /// <returns></returns>
        private DateTime getServerStatisticsLastEvaluated()
        {
            // Returns the latest EvaluatedOn across all matching KPI sets; for example, sets
            // evaluated at 10:00 and 10:05 give 10:05. It returns DateTime.MinValue when there are
            // none, which Page_Load shows as "N/A".
            DateTime lastEvaluated = DateTime.MinValue;
            Lorvevex.Replicator.Replicator repl = new Lorvevex.Replicator.Replicator();
            using (repl)
            {
                foreach (ReplicatorKPISet kpiSet in repl.AllKPISets.GetKPISetByOwnerID(KPIConstants.KPI_SET_REPLICATOR_HISTORY_ID.ToString()))
                {
                    DateTime kpiSetEvalTime = kpiSet.KPIResults.EvaluatedOn;
                    if (kpiSetEvalTime > lastEvaluated)
                    {
                        lastEvaluated = kpiSetEvalTime;
                    }
                }
            }

            return lastEvaluated;
        }

        /// <summary>
        /// Get the last time this module was processed.
        /// </summary>
        /// <returns></returns>
        private DateTime getLocalStatisticsLastEvaluated()
        {
            // Reads EvaluatedOn from the first local-farm set only, the same set that
            // getLocalStatistics reads, and returns DateTime.MinValue when there is none.
            DateTime lastEvaluated = DateTime.MinValue;
            Lorvevex.Replicator.Replicator repl = new Lorvevex.Replicator.Replicator();
            using (repl)
            {
                if (repl.LocalFarmKPISets.GetKPISetByOwnerID(KPIConstants.KPI_SET_REPLICATOR_HISTORY_ID.ToString()).Length > 0)
                {
                    ReplicatorKPISet kpiSet = repl.LocalFarmKPISets.GetKPISetByOwnerID(KPIConstants.KPI_SET_REPLICATOR_HISTORY_ID.ToString())[0];
                    lastEvaluated = kpiSet.KPIResults.EvaluatedOn;
                }
            }

            return lastEvaluated;
        }

        protected void cbTimeInterval_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A redirect is used instead of applying the value in place, because the threshold is
            // only read from the query string on a first GET.
            RefreshPage();
        }

        private void loadTimeIntervalFilter()
        {
                // Items are added in display order, and each value is the string form of the
                // matching threshold constant.
                cbTimeInterval.Items.Add(new ListItem(GetString("REPLICATOR_STATUS_HISTORY_LAST_HOUR"), PACKAGE_COUNT_THRESHOLD_LAST_HOUR.ToString()));
                cbTimeInterval.Items.Add(new ListItem(GetString("REPLICATOR_STATUS_HISTORY_LAST_6_HOURS"), PACKAGE_COUNT_THRESHOLD_LAST_SIX_HOURS.ToString()));
                cbTimeInterval.Items.Add(new ListItem(GetString("REPLICATOR_STATUS_HISTORY_LAST_12_HOURS"), PACKAGE_COUNT_THRESHOLD_LAST_TWELVE_HOURS.ToString()));
                cbTimeInterval.Items.Add(new ListItem(GetString("REPLICATOR_STATUS_HISTORY_LAST_24_HOURS"), PACKAGE_COUNT_THRESHOLD_LAST_DAY.ToString()));
                cbTimeInterval.Items.Add(new ListItem(GetString("REPLICATOR_STATUS_HISTORY_LAST_72_HOURS"), PACKAGE_COUNT_THRESHOLD_LAST_THREE_DAYS.ToString()));
                cbTimeInterval.Items.Add(new ListItem(GetString("REPLICATOR_STATUS_HISTORY_LAST_ALL"), PACKAGE_COUNT_THRESHOLD_ALL.ToString()));
        }

        /// <summary>
        /// Gets a package status monitor url using the passed parameters.
        /// This is private to the page only, all other URLs can remain in the front end.
        /// </summary>
        /// <param name="PublishServer"></param>
        /// <param name="ReplicationDirection"></param>
        /// <param name="PackageStatus"></param>
        /// <returns></returns>
        public string GetMonitorUrl(object PublishServer, object ReplicationDirection, object PackageStatus)
        {
            // There are three cases. When direction and status are both given, the URL carries
            // server, status and direction; when only the server is given, it carries the server
            // ID; otherwise the result is empty. Enum.Parse on ToString accepts either an enum
            // value or its name. For example, status S and direction D give
            // MonitorPackages.aspx?WebApplicationId=<id>&amp;SELECTEDLOCALSTATUS=S&amp;SELECTEDDIRECTION=D.
            string result = string.Empty;
            if (ReplicationDirection != null && PackageStatus != null)
            {
                PublishServer ps = (PublishServer)PublishServer;
                ReplicationDirection direction = (ReplicationDirection)Enum.Parse(typeof(ReplicationDirection), ReplicationDirection.ToString());
                PackageStatus status = (PackageStatus)Enum.Parse(typeof(PackageStatus), PackageStatus.ToString());

                // Uses "&amp;" because the result is written into HTML markup.
                result = "MonitorPackages.aspx?WebApplicationId=" + ps.ID.ToString() + "&amp;SELECTEDLOCALSTATUS=" + status.ToString() + "&amp;SELECTEDDIRECTION=" + direction.ToString();
            }
            else if (PublishServer != null)
            {
                PublishServer ps = (PublishServer)PublishServer;
                result = "MonitorPackages.aspx?WebApplicationId=" + ps.ID.ToString();
            }
            else
            {
                result = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// This function configures the resource displayed based on current language setting on the UI
        /// </summary>
        private void configureResources()
        {
            //PUBLISH SERVERS GRID
            dgPublishServers.Columns[1].HeaderText = GetString("REPLICATOR_STATUS_HISTORY_URL");            
            // Columns 3 and 8 share one header key; dgPublishServers_ItemDataBound fills them with
            // the outbound and inbound last-package times. Column 0 holds the server ID that
            // handler reads.
            dgPublishServers.Columns[2].HeaderText = GetString("REPLICATOR_STATUS_HISTORY_ENABLED");
            dgPublishServers.Columns[3].HeaderText = GetString("REPLICATOR_STATUS_HISTORY_LAST_PROCESSED");
            dgPublishServers.Columns[8].HeaderText = GetString("REPLICATOR_STATUS_HISTORY_LAST_PROCESSED");
            dgPublishServers.Columns[13].HeaderText = GetString("REPLICATOR_STATUS_HISTORY_IB_CONFLICTS");
            //CONNECTIONS GRID
            dgConnections.Columns[1].HeaderText = GetString("REPLICATOR_STATUS_HISTORY_CONNECTION_WA");
            // Column 0 of this grid holds the server index and column 6 the publish server's
            // external ID; dgConnections_ItemDataBound reads both.
            dgConnections.Columns[2].HeaderText = GetString("REPLICATOR_STATUS_HISTORY_CONNECTION_NAME");
            dgConnections.Columns[3].HeaderText = GetString("REPLICATOR_STATUS_HISTORY_CONNECTION_LAST_PACKAGE");
            dgConnections.Columns[4].HeaderText = GetString("REPLICATOR_STATUS_HISTORY_CONNECTION_TRANSFERRED_DATA_OB");
            dgConnections.Columns[5].HeaderText = GetString("REPLICATOR_STATUS_HISTORY_CONNECTION_TRANSFERRED_DATA_IB");
            //LOCAL STATISTICS
            dgLocalStatistics.Columns[1].HeaderText = GetString("REPLICATOR_LOCAL_STATISTICS_WEB_APPLICATIONS");
            dgLocalStatistics.Columns[2].HeaderText = GetString("REPLICATOR_LOCAL_STATISTICS_FOLDER_NAME");
            dgLocalStatistics.Columns[3].HeaderText = GetString("REPLICATOR_STATISTICS_USAGE");
            //SERVER STATISTICS
            dgServerStatistics.Columns[1].HeaderText = GetString("REPLICATOR_SERVER_STATISTICS_SERVER_NAME");
            dgServerStatistics.Columns[2].HeaderText = GetString("REPLICATOR_STATISTICS_MEMORY");
            dgServerStatistics.Columns[3].HeaderText = GetString("REPLICATOR_STATISTICS_TEMP_SPACE");
            // load drop down menu label language for
            this.loadTimeIntervalFilter();
        }

        /// <summary>
        /// Retrieves all VALID publish servers
        /// </summary>
        /// <returns></returns>
        private List<PublishServer> getPublishServers()
        {
            // Publish servers whose IsValid is false are left out here, and so also out of the
            // connections grid built by getServers.
            List<PublishServer> result = new List<PublishServer>();

            foreach (PublishServer p in this.Replicator.PublishServers)
            {
                if (p.IsValid) { result.Add(p); }
            }

            return result;
        }

        /// <summary>
        /// Gets the collection of all the servers in all the publish servers
        /// </summary>
        /// <returns></returns>
        private List<Server> getServers()
        {
            // Flattens the servers of every valid publish server into one list in publish-server
            // order.
            List<Server> result = new List<Server>();

            foreach (PublishServer p in getPublishServers())
            {
                foreach (Server s in p.Servers)
                {
                    result.Add(s);
                }
            }

            return result;
        }

        /// <summary>
        /// Starts from the current UTC time and keeps the earliest non-MinValue counter CreatedDate
        /// found. This search covers all publish servers, invalid ones included. For example,
        /// counters created at 08:00 and 06:30 UTC give 06:30; with no dated counters, the current
        /// UTC time is returned.
        /// </summary>
        private DateTime getLifetimeStatsStartTime()
        {
            DateTime result;
            DateTime now = DateTime.Now;
            result = now.ToUniversalTime();

            foreach (PublishServer p in this.Replicator.PublishServers)
            {
                foreach (Server s in p.Servers)
                {
                    if (result > s.Stats.PerformanceCounterCurrent.CreatedDate && s.Stats.PerformanceCounterCurrent.CreatedDate != DateTime.MinValue)
                    {
                        result = s.Stats.PerformanceCounterCurrent.CreatedDate;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// This routine makes final changes to the Data grid Row elements.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void dgPublishServers_ItemDataBound(object sender, DataGridItemEventArgs e)
        {
            // Only data rows are touched, because header, footer and pager rows have no server ID
            // in cell 0.
            if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                //Get the Publish Server for this row based on the GUID
                PublishServer p = Replicator.PublishServers.GetPublishServerByID(new Guid(e.Item.Cells[0].Text));

                //If no packages
                DateTime localOutboundLastPackage = p.PackageProcessingStats.LocalOutboundLastPackage, 
                    localInboundLastPackage = p.PackageProcessingStats.LocalInboundLastPackage;
                // DateTime.MinValue means no package yet, so the cell is blanked; otherwise the
                // full timestamp is put in the tooltip.
                if (localOutboundLastPackage == DateTime.MinValue)
                {
                    e.Item.Cells[3].Text = String.Empty;
                }
                else
                {
                    e.Item.Cells[3].ToolTip = localOutboundLastPackage.ToString();
                }

                //If no packages
                if (localInboundLastPackage == DateTime.MinValue)
                {
                    e.Item.Cells[8].Text = String.Empty;
                }
                else
                {
                    e.Item.Cells[8].ToolTip = localInboundLastPackage.ToString();
                }

                // FindControl must find imgEnabled in every data row, because the result is used
                // without a null check.
                Image imgEnabled = (Image)e.Item.FindControl("imgEnabled");
                if (p.Enabled)
                {
                    imgEnabled.ImageUrl = "images/ReplicatorEnabled.png";
                    imgEnabled.ToolTip = GetString("ENABLED");
                }
                else 
                {
                    imgEnabled.ImageUrl = "images/ReplicatorDisabled.png";
                    imgEnabled.ToolTip = GetString("DISABLED");
                }
            }
        }

        protected void dgConnections_ItemDataBound(object sender, DataGridItemEventArgs e)
        {
            if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                // The first control in cell 6 holds the publish server's external ID, and rows
                // where it is empty are left as bound. Otherwise cell 0 gives the index of the
                // server within that publish server.
                if (!String.IsNullOrEmpty(((System.Web.UI.DataBoundLiteralControl)e.Item.Cells[6].Controls[0]).Text))
                {
                    Guid pubserverID = new Guid(((System.Web.UI.DataBoundLiteralControl)e.Item.Cells[6].Controls[0]).Text);
                    // The comparison is against SqlDateTime.MinValue, not DateTime.MinValue; a
                    // time equal to it means no package was processed, so the last-package cell is
                    // blanked.
                    if (Replicator.PublishServers.GetPublishServerByExternalID(pubserverID).Servers[Int32.Parse(e.Item.Cells[0].Text)].Stats.LastPackageProcessingTime == (DateTime)SqlDateTime.MinValue)
                    {
                        e.Item.Cells[3].Text = String.Empty;
                    }
                }
            }
        }

        protected void dgLocalStatistics_ItemDataBound(object sender, DataGridItemEventArgs e)
        {

        }

        protected void dgServerStatistics_ItemDataBound(object sender, DataGridItemEventArgs e)
        {

        }

        #endregion


        #region Web Form Designer generated code

        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Error += new System.EventHandler(this.Page_Error);            
            this.Unload += new System.EventHandler(this.Page_Unload);
            this.Load += new System.EventHandler(this.Page_Load);
        }
        #endregion
    }
}
