/*
 * Shows replicator monitoring as eight tabs, each a user control, with only the tab named by the
 * Section query value visible and its button given the selected background. Page_Load parses
 * Section into _selectedSection, which is KPI when Section is absent, and setSummary hides every
 * control and then shows the chosen one. A tab button sets _selectedSection, and RefreshPage
 * redirects back to this page with Section, isPageL=1 and pnlPackagesFilter=false, so the choice
 * is kept in the URL. The static LoadTabData answers from the query string whether a given tab is
 * the requested one, with KPI as the default. Without a licence feature the Summary and Event
 * Tracking buttons are hidden and the public column widths change.
 */
using System;
using System.Xml.Xsl;
using System.Web;
using System.Xml.Serialization;

using Lorvevex.Replicator.WebUICommon;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Utilities;

namespace Lorvevex.Replicator.CentralAdmin
{
	public class MonitorReplicator : ReplicatorPage
    {
        public MonitorReplicator()
            : base(false, false)
        {
        }
        /// <summary>
        /// A new page object serves each request, so this is true on every one; the isPageL check
        /// is what keeps requests from RefreshPage's redirect from sending telemetry.
        /// </summary>
        bool _firstTime = true;

        /// <summary>
        /// hideUserControls and setSummary swap these by exact text with Replace, so a button's
        /// style attribute in markup must contain one of them for its highlight to change.
        /// </summary>
        private const string BUTTON_UNSELECTED_STYLE = "background-color:transparent;";
        private const string BUTTON_SELECTED_STYLE = "background-color:#003366;";

        /// <summary>
        /// The query string name for the selected item in the Manage Mapping page.
        /// </summary>
        private const string SELECTED_SECTION = "Section";


        /// <summary>
        /// Member names are the text of the Section query value: Enum.Parse in Page_Load and the
        /// ToString comparison in LoadTabData rely on them, so Section=Working picks the work-items
        /// tab. KPI, the first member, is also the default of _selectedSection.
        /// </summary>
        public enum SelectedTabs
        {
            KPI,

            Working,

            Transfers,

            Packages,

            History,

            Conflicts,

            Summary,

            EventTracking

        }

        public static bool LoadTabData(SelectedTabs TabName)
        {
            bool LoadData = false;
            // The value comparison below is exact, so Section=history matches no tab.
            System.Collections.Specialized.NameValueCollection qsvals = HttpUtility.ParseQueryString(System.Web.HttpContext.Current.Request.QueryString.ToString());

            // Example: no query string, or one without Section, loads only KPI; Section=Packages
            // loads only Packages.
            if (qsvals.Count > 0)
            {
                if (qsvals[SELECTED_SECTION] != null)
                {
                    if (qsvals[SELECTED_SECTION].ToString() == TabName.ToString())
                    {
                        LoadData = true;
                    }
                }
                else
                {
                    if (TabName == SelectedTabs.KPI)
                    {
                        LoadData = true;
                    }
                }

            }
            else
            {
                if (TabName == SelectedTabs.KPI)
                {
                    LoadData = true;
                }
            }

            return LoadData;

        }

        protected System.Web.UI.HtmlControls.HtmlTable tblToolbar;

        protected System.Web.UI.WebControls.LinkButton btnKPI;
        protected System.Web.UI.WebControls.LinkButton btnWorkItems;
        protected System.Web.UI.WebControls.LinkButton btnTransfers;
        protected System.Web.UI.WebControls.LinkButton btnPackages;
        protected System.Web.UI.WebControls.LinkButton btnHistory;
        protected System.Web.UI.WebControls.LinkButton btnConflicts;
        protected System.Web.UI.WebControls.LinkButton btnSummary;
        protected System.Web.UI.WebControls.LinkButton btnEventTracking;

        protected MonitorReplicator_KPI_UC MonitorReplicator_KPI_UC ;
        protected MonitorReplicator_WorkItems_UC MonitorReplicator_WorkItems_UC;
        protected MonitorReplicator_Transfers_UC MonitorReplicator_Transfers_UC;
        protected MonitorReplicator_Packages_UC MonitorReplicator_Packages_UC;
        protected MonitorReplicator_History_UC MonitorReplicator_History_UC;
        protected MonitorReplicator_Conflicts_UC MonitorReplicator_Conflicts_UC ;
        protected MonitorReplicator_Summary_UC MonitorReplicator_Summary_UC ;
        protected MonitorReplicator_EventTracking_UC MonitorReplicator_EventTracking_UC;
        private SelectedTabs _selectedSection;
        private bool _debugMode = false;

        protected override void Page_Load(object sender, System.EventArgs e)
        {
            try
            {
                base.Page_Load(sender, e);
                try
                {
                    // A missing or non-numeric Debug value makes int.Parse throw and leaves debug
                    // mode off; only Debug=1 turns it on, and RefreshPage then carries it forward.
                    _debugMode = int.Parse(this.Request.QueryString["Debug"]) == 1;
                }
                catch { }

                if (!Page.IsPostBack)
                {
                    // Convert.ToInt32 turns a missing isPageL into 0, so a direct visit records
                    // telemetry, while a redirect from RefreshPage, which adds isPageL=1, does
                    // not.
                    if (Convert.ToInt32(Request["isPageL"]) != 1 && _firstTime)
                    {
                        Brabefen.Diagnostics.ReplicatorTelemetry.AppManagement_MonitorReplicator();
                        _firstTime = false;
                    }
                    // Without the UdaListMonitoring feature two tabs are hidden and the six left
                    // share the width: 6 × 16.7 ≈ 100, as 8 × 12.5 = 100, with the summary column
                    // shrunk to 0.1.
                    if (!((Lorvevex.Common.LorvevexLicense)Replicator.License).IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.UdaListMonitoring))
                    {
                        btnSummary.Visible = false;
                        btnEventTracking.Visible = false;
                        colWidth = 16.7;
                        summaryWidth = 0.1;
                    }

                }

                try
                {
                    if ((this.Request[SELECTED_SECTION] != null))
                    {
                        // Enum.Parse accepts member names and numbers, so Section=3 selects
                        // Packages; an unknown name throws, the empty catch swallows it and
                        // setSummary is skipped, leaving the controls as the markup set them.
                        _selectedSection = (SelectedTabs)Enum.Parse(typeof(SelectedTabs), this.Request[SELECTED_SECTION]);
                    }
                    setSummary(_selectedSection);
                }
                catch
                {
                }
            }
            catch
            {
                // Any other failure during load, including one from the base page, is replaced by
                // a ReplicatorException with a fixed message.
                throw new ReplicatorException("Status unavailable");
            }
        }

        private void RefreshPage()
        {
            string script = this.Request.Url.AbsolutePath;
            string query_string = string.Empty;
            // Example: choosing History with Debug=1 yields the page path followed by
            // ?Section=History&isPageL=1&pnlPackagesFilter=false&Debug=1, plus WebApplicationId
            // when the current request has one.
            query_string += string.Format("{0}={1}", SELECTED_SECTION, _selectedSection.ToString());
            if (query_string.Length > 0)
            {
                script += string.Format("?{0}&isPageL=1&pnlPackagesFilter=false", query_string);
                if (_debugMode) { script += "&Debug=1"; }
                if (this.Request["WebApplicationId"] != null) { script += string.Format("&WebApplicationId={0}", this.Request["WebApplicationId"]); }
            }
            Microsoft.SharePoint.Utilities.SPUtility.Redirect(script, Microsoft.SharePoint.Utilities.SPRedirectFlags.UseSource, this.Context);
        }

        #region Web Form Designer generated code

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(Page_Load);


        }
        #endregion

        protected override void configureResources()
        {
            base.configureResources();
            // Tab captions come from localized resource strings, set after the base class
            // configures its own resources.
            this.btnKPI.Text = GetString("REPLICATOR_STATUS_KPI_PAGE_TITLE");
            this.btnWorkItems.Text = GetString("REPLICATOR_STATUS_WORK_ITEMS_PAGE_TITLE");
            this.btnTransfers.Text = GetString("REPLICATOR_STATUS_TRANSFERS_TITLE");
            this.btnPackages.Text = GetString("REPLICATOR_STATUS_PACKAGES_TITLE");
            this.btnHistory.Text = GetString("REPLICATOR_STATUS_HISTORY_TITLE");
            this.btnConflicts.Text = GetString("REPLICATOR_STATUS_CONFLICTS_TITLE");
            this.btnSummary.Text = GetString("REPLICATOR_STATUS_SUMMARY_PAGE_TITLE");
            this.btnEventTracking.Text = GetString("REPLICATOR_STATUS_EVENTTRACKING_PAGE_TITLE");
        }


        //Hide All User Controls, will make on visible by the Tab Selected
        private void hideUserControls()
        {
            // Every button loses its selected background and every tab control is hidden, so
            // setSummary can then mark exactly one.
            btnKPI.Attributes["style"] = btnKPI.Attributes["style"].Replace(BUTTON_SELECTED_STYLE, BUTTON_UNSELECTED_STYLE);
            btnSummary.Attributes["style"] = btnSummary.Attributes["style"].Replace(BUTTON_SELECTED_STYLE, BUTTON_UNSELECTED_STYLE);
            btnWorkItems.Attributes["style"] = btnWorkItems.Attributes["style"].Replace(BUTTON_SELECTED_STYLE, BUTTON_UNSELECTED_STYLE);
            btnTransfers.Attributes["style"] = btnTransfers.Attributes["style"].Replace(BUTTON_SELECTED_STYLE, BUTTON_UNSELECTED_STYLE);
            btnPackages.Attributes["style"] = btnPackages.Attributes["style"].Replace(BUTTON_SELECTED_STYLE, BUTTON_UNSELECTED_STYLE);
            btnHistory.Attributes["style"] = btnHistory.Attributes["style"].Replace(BUTTON_SELECTED_STYLE, BUTTON_UNSELECTED_STYLE);
            btnConflicts.Attributes["style"] = btnConflicts.Attributes["style"].Replace(BUTTON_SELECTED_STYLE, BUTTON_UNSELECTED_STYLE);
            btnEventTracking.Attributes["style"] = btnEventTracking.Attributes["style"].Replace(BUTTON_SELECTED_STYLE, BUTTON_UNSELECTED_STYLE);

            MonitorReplicator_KPI_UC.Visible = false;
            MonitorReplicator_Summary_UC.Visible = false;
            MonitorReplicator_WorkItems_UC.Visible = false;
            MonitorReplicator_Transfers_UC.Visible = false;
            MonitorReplicator_Packages_UC.Visible = false;
            MonitorReplicator_History_UC.Visible = false;
            MonitorReplicator_Conflicts_UC.Visible = false;
            MonitorReplicator_EventTracking_UC.Visible = false;
        }

        protected void setSummary(SelectedTabs SelectedTabs)
        {
            hideUserControls();
            // Values outside the enum, reachable through a numeric Section, hit the default case
            // and leave all tabs hidden and unselected.
            switch (SelectedTabs)
            {
                case SelectedTabs.KPI:
                    MonitorReplicator_KPI_UC.Visible = true;
                    btnKPI.Attributes["style"] = btnKPI.Attributes["style"].Replace(BUTTON_UNSELECTED_STYLE, BUTTON_SELECTED_STYLE);
                    break;

                case SelectedTabs.Working:
                    MonitorReplicator_WorkItems_UC.Visible = true;
                    btnWorkItems.Attributes["style"] = btnWorkItems.Attributes["style"].Replace(BUTTON_UNSELECTED_STYLE, BUTTON_SELECTED_STYLE);
                    break;

                case SelectedTabs.Transfers:
                    MonitorReplicator_Transfers_UC.Visible = true;
                    btnTransfers.Attributes["style"] = btnTransfers.Attributes["style"].Replace(BUTTON_UNSELECTED_STYLE, BUTTON_SELECTED_STYLE);
                    break;

                case SelectedTabs.Packages:
                    MonitorReplicator_Packages_UC.Visible = true;
                    btnPackages.Attributes["style"] = btnPackages.Attributes["style"].Replace(BUTTON_UNSELECTED_STYLE, BUTTON_SELECTED_STYLE);
                    break;

                case SelectedTabs.History:
                    MonitorReplicator_History_UC.Visible = true;
                    btnHistory.Attributes["style"] = btnHistory.Attributes["style"].Replace(BUTTON_UNSELECTED_STYLE, BUTTON_SELECTED_STYLE);
                    break;

                case SelectedTabs.Conflicts:
                    MonitorReplicator_Conflicts_UC.Visible = true;
                    btnConflicts.Attributes["style"] = btnConflicts.Attributes["style"].Replace(BUTTON_UNSELECTED_STYLE, BUTTON_SELECTED_STYLE);
                    break;
                case SelectedTabs.Summary:
                    MonitorReplicator_Summary_UC.Visible = true;
                    btnSummary.Attributes["style"] = btnSummary.Attributes["style"].Replace(BUTTON_UNSELECTED_STYLE, BUTTON_SELECTED_STYLE);
                    break;
                case SelectedTabs.EventTracking:
                    MonitorReplicator_EventTracking_UC.Visible = true;
                    btnEventTracking.Attributes["style"] = btnEventTracking.Attributes["style"].Replace(BUTTON_UNSELECTED_STYLE, BUTTON_SELECTED_STYLE);
                    break;
                default:
                    Console.WriteLine("Default case");
                    break;
            }

        }

        protected void btnKPI_Click(object sender, System.EventArgs e)
        {
            // Each tab handler runs on a postback after Page_Load has already drawn the old tab,
            // so it only records the new section and redirects; the redirected request shows it.
            _selectedSection = SelectedTabs.KPI;
            RefreshPage();
        }

        protected void btnSummary_Click(object sender, System.EventArgs e)
        {
            _selectedSection = SelectedTabs.Summary;
            RefreshPage();

        }
        protected void btnWorkItems_Click(object sender, System.EventArgs e)
        {
            _selectedSection = SelectedTabs.Working;
            RefreshPage();
        }

        protected void btnTransfers_Click(object sender, System.EventArgs e)
        {
            _selectedSection = SelectedTabs.Transfers;
            RefreshPage();
        }

        protected void btnPackages_Click(object sender, System.EventArgs e)
        {
            _selectedSection = SelectedTabs.Packages;
            // The packages filter flag in session is reset unless the SharePoint major version is
            // WSS30, then the page reloads on the Packages tab.
            if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion != Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
            {
                Session["pnlPackagesFilter"] = false;
            }
            RefreshPage();
        }


        protected void btnHistory_Click(object sender, System.EventArgs e)
        {

            _selectedSection = SelectedTabs.History;
            RefreshPage();
        }

        protected void btnConflicts_Click(object sender, System.EventArgs e)
        {
            _selectedSection = SelectedTabs.Conflicts;
            RefreshPage();


        }

        protected void btnEventTracking_Click(object sender, System.EventArgs e)
        {
            _selectedSection = SelectedTabs.EventTracking;
            RefreshPage();
        }
        public double colWidth = 12.5;//Might need to change if a tab gets added or removed. Value here is hardcoded when Event Tracking Tab is hidden.
        /// <summary>
        /// Set to 0.1 when the licence lacks UdaListMonitoring; otherwise it equals colWidth's
        /// default.
        /// </summary>
        public double summaryWidth = 12.5;
    }
}
