/*
 * Lists the replication packages of the current SharePoint web in a DataGrid and lets the user
 * filter, sort, delete and clear them. Filter choices live in private fields that are refilled
 * from the request by readRequestHeader, applied to the shared PublishServer.ReplicationPackages
 * collection by getFilteredPackages, and written back into a query string by RefreshPage, which
 * redirects. Every state change ends in that redirect, so the next GET rebuilds the page from the
 * URL alone. On that first load, loadPage fills the filter lists and binds the grid; a sorted view
 * is rebound from a DataTable built out of the grid's own rows. Resetting all packages needs a
 * confirmation box whose answer comes back as posted form fields handled in Page_Load. The file
 * also defines a small struct holding the identifiers, date and text of one queue item.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using Brabefen;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Entities;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.RuleUserControls;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.WebUICommon;
using Lorvevex.Replicator.CentralAdmin;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages.Communication;
using Microsoft.SharePoint.Diagnostics;
using Diag = Microsoft.SharePoint.Diagnostics;

namespace Lorvevex.Replicator.SiteAdmin
{
    public class MonitorPackages : Lorvevex.Replicator.WebUICommon.ReplicatorPage
    {
        #region Private member variables

        /// <summary>
        /// Each name is assigned as a grid column's SortExpression in configureResources, and the
        /// same names are used as column names of the DataTable built in GetDataSourceAsDataTable.
        /// </summary>
        private enum SortExpressions
        {
            Direction,
            Name,
            GroupName,
            Classification,
            LocalStatus,
            LocalModifiedTime,
            RollupStatus,
            QueueSetName,
            LocalCreatedDate
        }

        /// <summary>
        /// Each filter field starts at a "no filter" value: Both, empty string, -1, Guid.Empty,
        /// Invalid or Unknown. RefreshPage leaves a parameter out of the URL when its field still
        /// holds that value.
        /// </summary>
        private Brabefen.Replicator.Interfaces.ReplicationDirection _selectedDirection = ReplicationDirection.Both;
        private string _selectedClassification = string.Empty;
        private int _selectedQueueID = -1;
        private Guid _selectedGroup = Guid.Empty;
        private int _selectedServer = -1;
        private Guid _selectedFamily = Guid.Empty;
        private Brabefen.Replicator.Interfaces.PackageState _selectedState = PackageState.Invalid;
        private Brabefen.Replicator.Interfaces.PackageStatus _selectedLocalStatus = PackageStatus.Unknown;
        private Brabefen.Replicator.Interfaces.PackageStatus _selectedRemoteStatus = PackageStatus.Unknown;
        private Guid _selectedLocalFamilyId = Guid.Empty;
        private string _selectedQueueSetName = string.Empty;
        private string _selectedReplicationMapName = string.Empty;
        /// <summary>
        /// Query-string keys that RefreshPage writes and readRequestHeader reads back; both sides
        /// must use the same constant for a filter to survive the redirect.
        /// </summary>
        private const string SELECTEDDIRECTION = "SELECTEDDIRECTION";
        private const string SELECTEDCLASSIFICATION = "SELECTEDCLASSIFICATION";
        private const string SELECTEDQUEUEID = "SELECTEDQUEUEID";
        private const string SELECTEDSTATE = "SELECTEDSTATE";
        private const string SELECTEDLOCALSTATUS = "SELECTEDLOCALSTATUS";
        private const string SELECTEDREMOTESTATUS = "SELECTEDREMOTESTATUS";
        private const string SELECTEDGROUP = "SELECTEDGROUP";
        private const string SELECTEDSERVER = "SELECTEDSERVER";
        private const string SELECTEDFAMILY = "SELECTEDFAMILY";
        private const string SELECTEDMAP = "SELECTEDMAP";
        private const string SELECTEDMAPNAME = "SELECTEDMAPNAME";
        private const string SELECTEDLOCALFAMILY = "SELECTEDLOCALFAMILY";
        private const string SELECTEDQUEUESETNAME = "SELECTEDQUEUESETNAME";
        private const string SORTEXPRESSION = "SORTEXPRESSION";
        private const string SORTDIRECTION = "SORTDIRECTION";
        private const string SORT = "SORT";

        #endregion Private member variables

        #region Private controls

        #region Filters

        protected System.Web.UI.WebControls.Button btnApplyFilters;
        protected System.Web.UI.WebControls.Button btnClearFilters;
        protected System.Web.UI.WebControls.DropDownList lbServerDirection;
        protected System.Web.UI.WebControls.DropDownList lbServerLocalStatus;
        protected System.Web.UI.WebControls.DropDownList lbServerRemoteStatus;
        protected System.Web.UI.WebControls.DropDownList lbReplicationGroups;
        protected System.Web.UI.WebControls.DropDownList lbConnections;
        protected System.Web.UI.WebControls.DropDownList lbMapFamilies;
        protected System.Web.UI.WebControls.TextBox txtName;
        protected System.Web.UI.WebControls.TextBox txtQueueSetName;
        protected System.Web.UI.WebControls.DropDownList lbClassifications;

        #endregion

        #region Actions
        protected System.Web.UI.WebControls.LinkButton btnClearCompleted;
        protected System.Web.UI.WebControls.LinkButton btnClearAll;
        protected System.Web.UI.WebControls.LinkButton btnReset;
        #endregion

        #region Results
        protected DataGrid dgReplicatedPackages;
        #endregion

        #region Messageboxes
        /// <summary>
        /// Confirmation box used by btnReset_Click; the user's answer is read in Page_Load on the
        /// following postback.
        /// </summary>
        protected msgBox mbConfirm;
        #endregion

        #endregion //Private controls

        #region Page load / init

        /// <summary>
        /// Only the apply and clear filter buttons get their Click handlers attached here.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.btnApplyFilters.Click += new System.EventHandler(this.btnApplyFilters_Click);
            this.btnClearFilters.Click += new System.EventHandler(this.btnClearFilters_Click);
        }

        /// <summary>
        /// The name of the value is posted back in the MessageBoxType form field, and Page_Load
        /// parses it back into this enum.
        /// </summary>
        private enum MessageBoxes
        {
            Invalid = -1,
            ConfirmReset
        }

        /// <summary>
        /// On a postback, runs the package reset only when the posted form says the ConfirmReset
        /// box was answered OK. A missing field makes Enum.Parse throw, and the empty catch then
        /// keeps Invalid and Cancel, so an ordinary postback does nothing here. If only the second
        /// parse fails, the result stays Cancel and the reset is skipped.
        /// </summary>
        protected override void Page_Load(object sender, EventArgs e)
        {
            base.Page_Load(sender, e);

            if (this.Page.IsPostBack)
            {
                //Check for a MessageBox prompted postback, and handle it
                MessageBoxes msgBoxType = MessageBoxes.Invalid;
                msgBox.Results msgBoxResult = msgBox.Results.Cancel;

                try
                {
                    msgBoxType = (MessageBoxes)Enum.Parse(typeof(MessageBoxes), base.Request.Form["MessageBoxType"]);
                    msgBoxResult = (msgBox.Results)Enum.Parse(typeof(msgBox.Results), base.Request.Form["MsgBoxConfirmation"]);
                }
                catch
                { }

                if (msgBoxResult == msgBox.Results.OK)
                {
                    switch (msgBoxType)
                    {
                        case MessageBoxes.ConfirmReset:
                            resetAllPackages();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets header text and sort keys by fixed column index 2 to 10, so the grid's column order
        /// must match these indices. Columns 0 and 1 get no header or sort key here.
        /// </summary>
        protected override void configureResources()
        {
            base.configureResources();
            dgReplicatedPackages.Columns[2].HeaderText = ResourceText.GetString("DIRECTION");
            dgReplicatedPackages.Columns[2].SortExpression = SortExpressions.Direction.ToString();
            dgReplicatedPackages.Columns[3].HeaderText = ResourceText.GetString("MAP_NAME");
            dgReplicatedPackages.Columns[3].SortExpression = SortExpressions.Name.ToString();
            dgReplicatedPackages.Columns[4].HeaderText = ResourceText.GetString("REPLICATION_GROUP_NAME");
            dgReplicatedPackages.Columns[4].SortExpression = SortExpressions.GroupName.ToString();
            dgReplicatedPackages.Columns[5].HeaderText = ResourceText.GetString("CLASSIFICATION");
            dgReplicatedPackages.Columns[5].SortExpression = SortExpressions.Classification.ToString();
            dgReplicatedPackages.Columns[6].HeaderText = ResourceText.GetString("LOCAL_STATUS");
            dgReplicatedPackages.Columns[6].SortExpression = SortExpressions.LocalStatus.ToString();
            dgReplicatedPackages.Columns[7].HeaderText = ResourceText.GetString("STATUS_DATE");
            dgReplicatedPackages.Columns[7].SortExpression = SortExpressions.LocalModifiedTime.ToString();
            dgReplicatedPackages.Columns[8].HeaderText = ResourceText.GetString("GLOBAL_STATUS");
            dgReplicatedPackages.Columns[8].SortExpression = SortExpressions.RollupStatus.ToString();
            dgReplicatedPackages.Columns[9].HeaderText = ResourceText.GetString("QUEUESET_NAME");
            dgReplicatedPackages.Columns[9].SortExpression = SortExpressions.QueueSetName.ToString();
            dgReplicatedPackages.Columns[10].HeaderText = ResourceText.GetString("CREATED_DATE");

            // With no sort chosen, column 10 (created date) shows the sort-up image so the user
            // can see the default order.
            if (String.IsNullOrEmpty(this.SortExpression))
            {
                dgReplicatedPackages.Columns[10].HeaderText += "<img src=\"/_layouts/images/sortup.gif\" alt=\"Desc\" BORDER=0 />";
            }

            dgReplicatedPackages.Columns[10].SortExpression = SortExpressions.LocalCreatedDate.ToString();

            btnApplyFilters.Text = base.GetString("APPLY_FILTER");
            btnClearFilters.Text = base.GetString("RESET_FILTER");
        }

        /// <summary>
        /// Does its work only on the first GET, including the GET that follows each RefreshPage
        /// redirect. Fields must be read from the request before loadFilters runs, because
        /// loadFilters selects list entries from those fields.
        /// </summary>
        protected override void loadPage()
        {
           
            if (!Page.IsPostBack)
            {

                base.loadPage();

                readRequestHeader();
                loadFilters();
                // The "(ALL)" entries go in at index 0 after the lists are filled. Their values,
                // such as Guid.Empty, -1 and the empty string, equal the field defaults, so
                // choosing one removes that filter.
                lbReplicationGroups.Items.Insert(0, new ListItem(ResourceText.GetString("(ALL)"), Guid.Empty.ToString()));
                lbConnections.Items.Insert(0, new ListItem(ResourceText.GetString("(ALL)"), "-1"));
                lbMapFamilies.Items.Insert(0, new ListItem(ResourceText.GetString("(ALL)"), Guid.Empty.ToString()));
                lbServerLocalStatus.Items.Insert(0, new ListItem(ResourceText.GetString("(ALL)"), "-4"));
                lbServerRemoteStatus.Items.Insert(0, new ListItem(ResourceText.GetString("(ALL)"), "-4"));
                lbClassifications.Items.Insert(0, new ListItem(ResourceText.GetString("(ALL)"), string.Empty));
                bindPackages();
            }

            
        }

        /// <summary>
        /// Copies each filter out of the request into its field. HttpRequest's indexer searches the
        /// query string, the form, cookies and server variables. Each value has its own try block,
        /// so a missing or malformed value, such as SELECTEDSERVER=abc, leaves only that field at
        /// its current value. Classification, map name and queue set name are assigned directly, so
        /// an absent key gives null rather than empty.
        /// </summary>
        private void readRequestHeader()
        {
            // Read request variables
            try
            {
                // Enum.Parse accepts either a member name or a numeric string; RefreshPage writes
                // the name.
                _selectedDirection = (ReplicationDirection)ReplicationDirection.Parse(typeof(ReplicationDirection), base.Request[SELECTEDDIRECTION]);
            }
            catch { }

            try
            {
                _selectedClassification = base.Request[SELECTEDCLASSIFICATION];
            }
            catch { }

            try
            {
                _selectedQueueID = Int32.Parse(base.Request[SELECTEDQUEUEID]);
            }
            catch { }

            try
            {
                _selectedState = (PackageState)Enum.Parse(typeof(PackageState), base.Request[SELECTEDSTATE]);
            }
            catch { }

            try
            {
                _selectedLocalStatus = (Brabefen.Replicator.Interfaces.PackageStatus)Enum.Parse(typeof(PackageStatus), base.Request[SELECTEDLOCALSTATUS]);
            }
            catch { }

            try
            {
                _selectedRemoteStatus = (Brabefen.Replicator.Interfaces.PackageStatus)Enum.Parse(typeof(PackageStatus), base.Request[SELECTEDREMOTESTATUS]);
            }
            catch { }

            try
            {
                _selectedGroup = new Guid(base.Request[SELECTEDGROUP]);
            }
            catch { }

            try
            {
                if (base.Request[SELECTEDSERVER] != null)
                {
                    _selectedServer = Convert.ToInt32(base.Request[SELECTEDSERVER]);
                }
            }
            catch { }
           
            try
            {
                _selectedFamily = new Guid(base.Request[SELECTEDFAMILY]);
            }
            catch { }

            try
            {
                _selectedLocalFamilyId = new Guid(base.Request[SELECTEDLOCALFAMILY]);
            }
            catch { }


            try
            {
                _selectedReplicationMapName = base.Request[SELECTEDMAPNAME];
            }
            catch { }


            try
            {
                _selectedQueueSetName = base.Request[SELECTEDQUEUESETNAME];
            }
            catch { }
                        
            // Sort key and direction are taken from the URL only on a first load. The SORT flag
            // below is read on every call.
            if (!Page.IsPostBack)
            {
                try
                {
                    base.SortExpression = base.Request[SORTEXPRESSION];
                }
                catch { }

                try
                {
                    base.SortDirection = base.Request[SORTDIRECTION];
                }
                catch { }
            }

            try
            {
                toggleDirection = Boolean.Parse(base.Request[SORT]);
            }
            catch { }
        }

        /// <summary>
        /// Binds the filtered collection first so the grid has Items to copy. When a sort key is
        /// set, it then rebinds from a DataTable built out of those rows and passes the negation of
        /// toggleDirection to SortDataTable.
        /// </summary>
        private void bindPackages()
        {
            ReplicationPackageCollection packages = getFilteredPackages();

            dgReplicatedPackages.DataSource = packages;
            dgReplicatedPackages.DataBind();
            if (!string.IsNullOrEmpty(this.SortExpression))
            {
                DataTable dataTable = this.GetDataSourceAsDataTable();
                dgReplicatedPackages.DataSource = this.SortDataTable(dataTable, !toggleDirection);
                dgReplicatedPackages.DataBind();
            }
        }

        /// <summary>
        /// Restores the plain header text of columns 2 to 10, dropping any sort image markup such
        /// as the one configureResources appends to column 10.
        /// </summary>
        protected override void ResetColumnSortIndicators()
        {
            dgReplicatedPackages.Columns[2].HeaderText = ResourceText.GetString("DIRECTION");
            dgReplicatedPackages.Columns[3].HeaderText = ResourceText.GetString("MAP_NAME");
            dgReplicatedPackages.Columns[4].HeaderText = ResourceText.GetString("REPLICATION_GROUP_NAME");
            dgReplicatedPackages.Columns[5].HeaderText = ResourceText.GetString("CLASSIFICATION");
            dgReplicatedPackages.Columns[6].HeaderText = ResourceText.GetString("LOCAL_STATUS");
            dgReplicatedPackages.Columns[7].HeaderText = ResourceText.GetString("STATUS_DATE");
            dgReplicatedPackages.Columns[8].HeaderText = ResourceText.GetString("GLOBAL_STATUS");
            dgReplicatedPackages.Columns[9].HeaderText = ResourceText.GetString("QUEUESET_NAME");
            dgReplicatedPackages.Columns[10].HeaderText = ResourceText.GetString("CREATED_DATE");
        }

        /// <summary>
        /// Sets the filter properties on the shared PublishServer.ReplicationPackages object and
        /// returns that same object, so binding or clearing the result acts only on packages
        /// matching the filters and the current web (WebID).
        /// </summary>
        private ReplicationPackageCollection getFilteredPackages()
        {
            this.PublishServer.ReplicationPackages.Direction = (int?)_selectedDirection;
            // Classification is looked up by name. If the lookup throws, the collection keeps
            // whatever Classification value it already held.
            try
            {
                this.PublishServer.ReplicationPackages.Classification = this.PublishServer.Classifications[_selectedClassification].InternalId;
            }
            catch
            {
            }
            this.PublishServer.ReplicationPackages.ClassificationQueueID = _selectedQueueID;
            this.PublishServer.ReplicationPackages.LocalStatus = (int?)_selectedLocalStatus;
            this.PublishServer.ReplicationPackages.RemoteStatus = (int?)_selectedRemoteStatus;
            this.PublishServer.ReplicationPackages.ReplicationGroup = _selectedGroup;
            this.PublishServer.ReplicationPackages.Server = _selectedServer;
            this.PublishServer.ReplicationPackages.ReplicationMapFamily = _selectedFamily;
            this.PublishServer.ReplicationPackages.QueueSetName = _selectedQueueSetName;
            this.PublishServer.ReplicationPackages.ReplicationMapName = _selectedReplicationMapName;
            this.PublishServer.ReplicationPackages.WebID = base.SPWeb.ID;
            return this.PublishServer.ReplicationPackages;
        }

        /// <summary>
        /// Fills each filter list from the server's data and selects the entry matching the field
        /// read from the request. Direction items use the enum member name as both text and value.
        /// </summary>
        private void loadFilters()
        {
            //Selected direction
            foreach (Brabefen.Replicator.Interfaces.ReplicationDirection dir in Enum.GetValues(typeof(Brabefen.Replicator.Interfaces.ReplicationDirection)))
            {
                System.Web.UI.WebControls.ListItem item = new System.Web.UI.WebControls.ListItem(dir.ToString(), dir.ToString());
                lbServerDirection.Items.Add(item);
            }
            lbServerDirection.SelectedValue = _selectedDirection.ToString();

            //Classifications
            foreach (Classification classification in this.PublishServer.Classifications)
            {
                System.Web.UI.WebControls.ListItem item = new System.Web.UI.WebControls.ListItem(classification.Name, classification.Name);
                lbClassifications.Items.Add(item);
            }
            lbClassifications.SelectedValue = _selectedClassification;

            foreach (Classification classification in this.PublishServer.Classifications)
            {
                System.Web.UI.WebControls.ListItem item = new System.Web.UI.WebControls.ListItem(classification.QueueNumber.ToString(), classification.QueueNumber.ToString());
            }
          

            //Replication Groups
            foreach (ReplicationGroup group in this.PublishServer.ReplicationGroups)
            {
                System.Web.UI.WebControls.ListItem item = new System.Web.UI.WebControls.ListItem(group.Name, group.Id.ToString());
                lbReplicationGroups.Items.Add(item);
            }
            lbReplicationGroups.SelectedValue = _selectedGroup.ToString();

            //Connections
            foreach (Server server in this.PublishServer.Servers)
            {
                // Servers whose ServerID is 0 are not offered as connections.
                if (server.ServerID != 0)
                {
                    System.Web.UI.WebControls.ListItem item = new System.Web.UI.WebControls.ListItem(server.Name, server.ServerID.ToString());
                    lbConnections.Items.Add(item);
                }
            }
            lbConnections.SelectedValue = _selectedServer.ToString();

            //Map families
            foreach (Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily mapFamily in this.PublishServer.AllReplicationMapFamilies)
            {
                // Map families are keyed by LocalFamilyId, and the selection is matched against
                // _selectedFamily.
                System.Web.UI.WebControls.ListItem item = new System.Web.UI.WebControls.ListItem(mapFamily.Name, mapFamily.LocalFamilyId.ToString());
                lbMapFamilies.Items.Add(item);
            }
            lbMapFamilies.SelectedValue = _selectedFamily.ToString();

            //Status
            foreach (int status in Enum.GetValues(typeof(PackageStatus)))
            {
                if (status >= -3)
                {
                    System.Web.UI.WebControls.ListItem item = new System.Web.UI.WebControls.ListItem(GetString(string.Format("ENUM_STATUS_{0}", Enum.GetName(typeof(PackageStatus), status).ToUpper())), status.ToString());
                    lbServerLocalStatus.Items.Add(item);
                }
            }
            // The status is cast to short and turned into a numeric string so it matches the
            // numeric item values added above.
            lbServerLocalStatus.SelectedValue = ((short)_selectedLocalStatus).ToString();

            foreach (int status in Enum.GetValues(typeof(PackageStatus)))
            {
                if (status >= -3)
                {
                    System.Web.UI.WebControls.ListItem item = new System.Web.UI.WebControls.ListItem(GetString(string.Format("ENUM_STATUS_{0}", Enum.GetName(typeof(PackageStatus), status).ToUpper())), status.ToString());
                    lbServerRemoteStatus.Items.Add(item);
                }
            }
            lbServerRemoteStatus.SelectedValue = ((short)_selectedRemoteStatus).ToString();

            //package name
            txtName.Text = _selectedReplicationMapName;

            txtQueueSetName.Text = _selectedQueueSetName;

        }

        #endregion

        /// <summary>
        /// Rebuilds the current URL without its old query string and redirects to it with the
        /// present filter and sort state. The query always starts with WebApplicationId and always
        /// ends with SORT. Enum fields are written by name, and free-text values are URL-encoded.
        /// For example, server 3 and no other filters give
        /// "?WebApplicationId=&lt;id&gt;&amp;SELECTEDSERVER=3&amp;SORT=True".
        /// </summary>
        private void RefreshPage()
        {
            string url = base.Request.RawUrl;

            // Cuts at the first '?', so any existing parameters are replaced rather than repeated.
            int fragUrlIndex = url.Contains("?") ? url.IndexOf('?') : url.Length;
            url = url.Substring(0, fragUrlIndex);

            string tmp = string.Format("WebApplicationId={0}", this.PublishServer.ID);

            //Add directionality to the URL
            if (_selectedDirection != ReplicationDirection.Both)
            {
                if (tmp.Length > 0)
                    tmp += "&";
                tmp += string.Format("{0}={1}", SELECTEDDIRECTION, _selectedDirection);
            }

            //classification
            if (!string.IsNullOrEmpty(_selectedClassification))
            {
                if (tmp.Length > 0)
                    tmp += "&";
                tmp += string.Format("{0}={1}", SELECTEDCLASSIFICATION, HttpUtility.UrlEncode(_selectedClassification));
            }

            //classification queue number
            if (_selectedQueueID != -1)
            {
                if (tmp.Length > 0)
                    tmp += "&";
                tmp += string.Format("{0}={1}", SELECTEDQUEUEID, _selectedQueueID);
            }

            //Add package state to the URL
            if (_selectedState != PackageState.Invalid)
            {
                if (tmp.Length > 0)
                    tmp += "&";
                tmp += string.Format("{0}={1}", SELECTEDSTATE, _selectedState);
            }

            //Add local status to the URL
            if (_selectedLocalStatus != PackageStatus.Unknown)
            {
                if (tmp.Length > 0)
                    tmp += "&";
                tmp += string.Format("{0}={1}", SELECTEDLOCALSTATUS, _selectedLocalStatus);
            }

            //Add remote status to the URL
            if (_selectedRemoteStatus != PackageStatus.Unknown)
            {
                if (tmp.Length > 0)
                    tmp += "&";
                tmp += string.Format("{0}={1}", SELECTEDREMOTESTATUS, _selectedRemoteStatus);
            }

            //Add replication group to the URL
            if (_selectedGroup != Guid.Empty)
            {
                if (tmp.Length > 0)
                    tmp += "&";
                tmp += string.Format("{0}={1}", SELECTEDGROUP, _selectedGroup.ToString());
            }

            //Add connection to the URL
            if (_selectedServer > -1)
            {
                if (tmp.Length > 0)
                    tmp += "&";
                tmp += string.Format("{0}={1}", SELECTEDSERVER, _selectedServer);
            }

            //Add map family to the URL
            if (_selectedFamily != Guid.Empty)
            {
                if (tmp.Length > 0)
                    tmp += "&";
                tmp += string.Format("{0}={1}", SELECTEDFAMILY, _selectedFamily);
            }

            //Add map name to the URL
            if (! string.IsNullOrEmpty(_selectedReplicationMapName))
            {
                if (tmp.Length > 0)
                    tmp += "&";
                tmp += string.Format("{0}={1}", SELECTEDMAPNAME, HttpUtility.UrlEncode(_selectedReplicationMapName));
            }

            if (_selectedLocalFamilyId != Guid.Empty)
            {
                if (tmp.Length > 0)
                    tmp += "&";
                tmp += string.Format("{0}={1}", SELECTEDLOCALFAMILY, _selectedLocalFamilyId);
            }

            if (!string.IsNullOrEmpty(_selectedQueueSetName))
            {
                if (tmp.Length > 0)
                    tmp += "&";
                tmp += string.Format("{0}={1}", SELECTEDQUEUESETNAME, HttpUtility.UrlEncode(_selectedQueueSetName));
            }

            if (!string.IsNullOrEmpty(base.SortExpression))
            {
                if (tmp.Length > 0)
                    tmp += "&";

                tmp += string.Format("{0}={1}", SORTEXPRESSION, SortExpression);
            }

            // Sort key and direction are written unencoded; they come from enum names and the base
            // page's direction value.
            if (!string.IsNullOrEmpty(base.SortDirection))
            {
                if (tmp.Length > 0)
                    tmp += "&";
                tmp += string.Format("{0}={1}", SORTDIRECTION, SortDirection);
            }

            if (tmp.Length > 0)
                tmp += "&";

            // The toggle flag is always written, so the next load's readRequestHeader sees the
            // state that the current command chose.
            tmp += string.Format("{0}={1}", SORT, toggleDirection.ToString());

            if (tmp.Length > 0)
                url += string.Format("?{0}", tmp);

            SPUtility.Redirect(url, SPRedirectFlags.RelativeToLayoutsPage, HttpContext.Current);
        }

        /// <summary>
        /// The fields start at their defaults on each request, so the filters are first restored
        /// from the request. The clear then applies only to packages matching them, and the
        /// redirect reloads the list.
        /// </summary>
        protected void btnClearCompleted_Click(object sender, EventArgs e)
        {
            readRequestHeader();
            ReplicationPackageCollection packages = getFilteredPackages();

            packages.ClearCompletedPackages(false);

            RefreshPage();
        }

        /// <summary>
        /// Restores the filters, then calls ClearErrorPackages on the filtered collection with
        /// Both, DateTime.MinValue and false before redirecting.
        /// </summary>
        protected void btnClearAll_Click(object sender, EventArgs e)
        {
            readRequestHeader();
            ReplicationPackageCollection packages = getFilteredPackages();

            packages.ClearErrorPackages(ReplicationDirection.Both, DateTime.MinValue, false);

            RefreshPage();
        }

        /// <summary>
        /// Changes no data itself; it shows the confirmation box tagged ConfirmReset. The reset
        /// runs on the next postback, from Page_Load, and only if the user answers OK.
        /// </summary>
        protected void btnReset_Click(object sender, EventArgs e)
        {
            mbConfirm.confirm(ResourceText.GetString("CONFIRM_QUEUES_RESET"),
                MessageBoxes.ConfirmReset.ToString()
            );
        }

        /// <summary>
        /// Runs from Page_Load after a confirmed reset. It restores the filters from the request,
        /// so Clear removes only packages matching them, and then redirects.
        /// </summary>
        private void resetAllPackages()
        {
            readRequestHeader();
            ReplicationPackageCollection packages = getFilteredPackages();
            packages.Clear();

            RefreshPage();
        }

        /// <summary>
        /// Cell 0 of each grid row holds the package id as text. Delete looks that package up in
        /// the collection; a failed parse-free lookup or delete is swallowed, and the page
        /// refreshes either way with SORT=False. Sort stores the header link's CommandArgument as
        /// the sort key and sets the flag to true before redirecting.
        /// </summary>
        protected void dgReplicatedPackages_ItemCommand(object source, DataGridCommandEventArgs e)
        {
            if (e.CommandName == "Delete")
            {
                Guid packageId = new Guid(e.Item.Cells[0].Text);

                try
                {
                    ((ReplicationPackage)((ReplicationPackageCollection)this.PublishServer.ReplicationPackages)[packageId]).Delete();
                }
                catch { }

                toggleDirection = false;

                RefreshPage();
            }
            else if (e.CommandName == "Sort")
            {
                SortExpression = ((LinkButton)e.CommandSource).CommandArgument;
                
                toggleDirection = true;
                RefreshPage();
            }
        }

        /// <summary>
        /// Builds one DataTable row per grid row so the base page can sort the rows. The twelve
        /// columns follow grid cell positions 0 to 11, so a grid row with more than twelve cells
        /// would overflow dr[count]. Column 11 is named after grid column 11's header text.
        /// </summary>
        protected override DataTable GetDataSourceAsDataTable()
        { 
            DataTable dt = new DataTable();
            if (dgReplicatedPackages.Columns != null)
            {
                dt.Columns.Add("PackageId");
                dt.Columns.Add("SequenceNumber");
                dt.Columns.Add("Direction");
                dt.Columns.Add("Name");
                dt.Columns.Add("GroupName");
                dt.Columns.Add("Classification");
                dt.Columns.Add("LocalStatus");
                dt.Columns.Add("LocalModifiedTime");
                dt.Columns.Add("RollupStatus");
                dt.Columns.Add("QueueSetName");
                dt.Columns.Add("LocalCreatedDate");
                dt.Columns.Add(dgReplicatedPackages.Columns[11].HeaderText);

                // Columns 7 and 10 are typed DateTime so they sort by time and not as text, where
                // "10..." would come before "9...".
                dt.Columns[7].DataType = typeof(DateTime);

                dt.Columns[10].DataType = typeof(DateTime);
                
            }           

            foreach (DataGridItem item in dgReplicatedPackages.Items)
            {
                DataRow dr = dt.NewRow();
                for (int count = 0; count < item.Cells.Count; count++)
                {
                    dr[count] = item.Cells[count].Text;
                }
                // Name, classification and both dates are replaced with the package's own values,
                // because cell Text can be empty when a cell shows its content through child
                // controls. This also gives the DateTime columns real dates.
                Guid packageId = new Guid(item.Cells[0].Text);
                dr[3] = ((ReplicationPackageCollection)this.PublishServer.ReplicationPackages)[packageId].Name;
                dr[5] = ((ReplicationPackageCollection)this.PublishServer.ReplicationPackages)[packageId].Classification.Name;
                dr[7] = ((ReplicationPackageCollection)this.PublishServer.ReplicationPackages)[packageId].LocalModifiedTime;
                dr[10] = ((ReplicationPackageCollection)this.PublishServer.ReplicationPackages)[packageId].LocalCreatedDate;
                                
                dt.Rows.Add(dr);
            }
            return (dt);
        }

        /// <summary>
        /// Returns the first grid column whose SortExpression equals the current sort key, or null
        /// when no column matches.
        /// </summary>
        protected override DataGridColumn GetSortedColumnAsDataGrid()
        {
            foreach (DataGridColumn cells in dgReplicatedPackages.Columns)
            {
                if (cells.SortExpression.Equals(SortExpression))
                {
                    return cells;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the selections from the filter controls into the fields and redirects so the
        /// filters land in the URL. Enum.Parse reads the numeric status values, including the
        /// "(ALL)" value "-4". Queue id, state and local family have no control here, so they keep
        /// their initial values for this request.
        /// </summary>
        private void btnApplyFilters_Click(object sender, System.EventArgs e)
        {
            _selectedDirection = (ReplicationDirection)Enum.Parse(typeof(ReplicationDirection), lbServerDirection.SelectedValue);
            try
            {
                _selectedClassification = lbClassifications.SelectedValue;
            }
            catch { }

            _selectedLocalStatus = (PackageStatus)Enum.Parse(typeof(PackageStatus), lbServerLocalStatus.SelectedValue);
            _selectedRemoteStatus = (PackageStatus)Enum.Parse(typeof(PackageStatus), lbServerRemoteStatus.SelectedValue);

            _selectedGroup = new Guid(lbReplicationGroups.SelectedValue);
            _selectedServer = Int32.Parse(lbConnections.SelectedValue);
            _selectedFamily = new Guid(lbMapFamilies.SelectedValue);
            _selectedReplicationMapName = txtName.Text;
            _selectedQueueSetName = txtQueueSetName.Text;
            
            RefreshPage();
        }

        /// <summary>
        /// Sets every filter field back to its initial value, so RefreshPage writes none of them
        /// into the URL. The sort parameters are handled separately, as in any other redirect.
        /// </summary>
        private void btnClearFilters_Click(object sender, System.EventArgs e)
        {
            _selectedDirection = ReplicationDirection.Both;
            _selectedClassification = string.Empty;
            _selectedQueueID = -1;
            _selectedGroup = Guid.Empty;
            _selectedServer = -1;
            _selectedState = PackageState.Invalid;
            _selectedLocalStatus = PackageStatus.Unknown;
            _selectedRemoteStatus = PackageStatus.Unknown;
            _selectedLocalFamilyId = Guid.Empty;
            _selectedQueueSetName = string.Empty;
            _selectedFamily = Guid.Empty;
            _selectedReplicationMapName = string.Empty;
            
            RefreshPage();
        }

        /// <summary>
        /// Starts as true and travels through the SORT parameter. A Sort command sets it to true
        /// and a Delete sets it to false; bindPackages passes its negation to SortDataTable.
        /// </summary>
        private bool toggleDirection = true;
    }

    /// <summary>
    /// Value type that pairs a queue item's id with its event id, a status date, the event's title
    /// and description, and a status message. A default instance holds Guid.Empty,
    /// DateTime.MinValue and null strings.
    /// </summary>
    internal struct ReplicationQueueConflictItem
    {
        private Guid _queueItemID;
        public Guid QueueItemID
        {
            get { return _queueItemID; }
            set { _queueItemID = value; }
        }

        private Guid _eventID;
        public Guid EventID
        {
            get { return _eventID; }
            set { _eventID = value; }
        }

        private DateTime _statusDate;
        public DateTime StatusDate
        {
            get { return _statusDate; }
            set { _statusDate = value; }
        }

        private string _eventTitle;
        public string EventTitle
        {
            get { return _eventTitle; }
            set { _eventTitle = value; }
        }

        private string _eventDescription;
        public string EventDescription
        {
            get { return _eventDescription; }
            set { _eventDescription = value; }
        }

        private string _statusMessage;
        public string StatusMessage
        {
            get { return _statusMessage; }
            set { _statusMessage = value; }
        }
    }
}
