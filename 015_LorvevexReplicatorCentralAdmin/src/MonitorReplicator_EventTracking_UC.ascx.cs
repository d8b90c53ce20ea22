using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Lorvevex.Common;
using Lorvevex.Replicator;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.WebUICommon;
using Brabefen.Replicator.Interfaces;

namespace Lorvevex.Replicator.CentralAdmin {
    /// <summary>
    /// Represents the Event tab in the Monitor Replicator page of the CentralAdmin web application
    /// </summary>
    public class MonitorReplicator_EventTracking_UC : ReplicatorUserControl
    {
        /// <summary>
        /// new WebAppliction Id to allow this page to record the last viewed web application id
        /// </summary>
        const string WEBAPPLICATIONID = "EventTrackingWebAppId";

        /// <summary>
        /// Number of Rows to display in the database query for the Event Tab
        /// </summary>
        private const int EVENTS_GRID_ROW_LIMIT = 30;

        /// <summary>
        /// Default Page loaded in the EVent Tab
        /// </summary>
        private const int DEFAULT_PAGE = 1;

        protected DropDownList lbEventTrackingPublishServers;
        protected DataGrid dgEvents;
        protected TextBox txtSearchDescription;
        protected Button btnSearch;
        protected Repeater rptPager;

        /// <summary>
        /// Filled by loadEventTypes and read in dgEvents_ItemDataBound; an event code with no entry
        /// here leaves the Event cell blank.
        /// </summary>
        private Dictionary<int, string> eventTypes = new Dictionary<int, string>(); //Key=TypeId, Value=EventType's Name

        /// <summary>
        /// public Constructor for the page
        /// </summary>
        public MonitorReplicator_EventTracking_UC() : base(WebType.CentralAdmin)
        {}

        /// <summary>
        /// OnLoad event for the Page
        /// </summary>
        /// <param name="sender">The object that sent this event</param>
        /// <param name="e">Event Data</param>
        protected override void Page_Load(object sender, EventArgs e)
        {
            // Controls keep their items and selection in view state, so the list and first grid
            // page are only built on the first request; a postback goes to the event handlers
            // instead.
            if (!IsPostBack)
            {
                this.configureResources();
                this.loadPublishServers();
            }
        }
       
        /// <summary>
        /// Event handler for changing the list of publish server in the ui
        /// </summary>
        /// <param name="sender">The object that sent this event</param>
        /// <param name="e">Event Data</param>
        protected void lbEventTrackingPublishServers_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Parsed from application state but never read afterwards; the selection below decides
            // which server is shown.
            Guid webAppId = Guid.Empty;
            if (Context.Application[WEBAPPLICATIONID] != null)
            {
                try
                {
                    // Application state is shared by every user of the web application, so the
                    // last server chosen by anyone becomes the fallback for this tab.
                    webAppId = new Guid(Context.Application[WEBAPPLICATIONID].ToString());
                }
                catch (FormatException)
                { }
                catch (OverflowException)
                { }
            }

            if (this.lbEventTrackingPublishServers != null && this.lbEventTrackingPublishServers.SelectedItem != null)
            {
                Guid pubServerId = Guid.Empty;
                try
                {
                    // A value that is not a GUID leaves pubServerId empty, and the current server
                    // is kept instead of being replaced.
                    pubServerId = new Guid(lbEventTrackingPublishServers.SelectedValue);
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
                    // Stored as a Guid here but as a string in loadPublishServers; readers call
                    // ToString before parsing, so both forms work.
                    this.Context.Application[WEBAPPLICATIONID] = this.PublishServer.ID;
                }
            }
            // A server change always restarts at page 1, because the old page index may not exist
            // for the new server.
            this.bindEvents(DEFAULT_PAGE);
        }

        /// <summary>
        /// Event for datagrid Items' data is bound to table cells
        /// </summary>
        /// <param name="sender">The object that sent this event</param>
        /// <param name="e"></param>
        protected void dgEvents_ItemDataBound(object sender, DataGridItemEventArgs e)
        {
            // Header, footer and pager rows have no DataItem, so only data rows are filled in.
            if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                try
                {
                    // The raw "Event" number is looked up in eventTypes; a code without an entry
                    // throws KeyNotFoundException, which is swallowed, leaving the cell empty.
                    e.Item.Cells[0].Text = eventTypes[Convert.ToInt32(DataBinder.Eval(e.Item.DataItem, "Event"))];
                }
                catch   //We had a case where the integer from "Event" was not found in eventTypes
                {
                    //Do nothing, leave the Event cell empty
                }
                // Cells are written by position, so they must match the column order set in
                // configureResources: 0 type, 1 direction, 2 date, 3 description, 4 status.
                e.Item.Cells[1].Text = ((ReplicationDirection)Convert.ToInt32(DataBinder.Eval(e.Item.DataItem, "ReplicationDirection"))).ToString();
                // StatusDate is converted to the web server's local time, not the browser's.
                e.Item.Cells[2].Text = Convert.ToDateTime(DataBinder.Eval(e.Item.DataItem, "StatusDate")).ToLocalTime().ToString();
                e.Item.Cells[4].Text = ((EventStatus)Convert.ToInt32(DataBinder.Eval(e.Item.DataItem, "Status"))).ToString();
            }
        }
	    
        /// <summary>
        /// Event handler for the Search Button
        /// </summary>
        /// <param name="sender">The object that sent this event</param>
        /// <param name="e">Event Data</param>
        protected void btnSearh_Click(object sender, EventArgs e)
        {
            // A new search text changes the total row count, so results restart at page 1.
            this.bindEvents(DEFAULT_PAGE);
        }


        /// <summary>
        /// Loads the Publish Servers
        /// </summary>
        private void loadPublishServers()
        {
            // The Tornenor server is skipped here and added separately below, only when the
            // license allows it; invalid servers are never listed.
            IEnumerable<PublishServer> pubServers = this.Replicator.PublishServers.Cast<PublishServer>().Where((pubServ) => pubServ.ID != TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID && pubServ.IsValid).OrderBy((pubServ)=> pubServ.Url);
            foreach (PublishServer server in pubServers)
            {
                ListItem item = new ListItem(string.Format("{0} - {1}", server.Name, server.Url), server.ID.ToString());
                // ListItem equality compares Text and Value, so the same server is not added twice
                // when this runs again.
                if (!this.lbEventTrackingPublishServers.Items.Contains(item))
                {
                    this.lbEventTrackingPublishServers.Items.Add(item);
                }
            }

            if (((LorvevexLicense)base.Replicator.License).IsEnabledFeature(LicenseFeatureType.AllowO365Connection) && ((LorvevexLicense)base.Replicator.License).EnterpriseLicense)
            {
                try
                {
                    // A ReplicatorException from this lookup is ignored, and the list stays as
                    // built above.
                    PublishServer server = base.Replicator.PublishServers.GetPublishServerByID(TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID);
                    if (server != null)
                    {
                        ListItem item = new ListItem(server.Name, server.ID.ToString());
                        if (!this.lbEventTrackingPublishServers.Items.Contains(item))
                        {
                            this.lbEventTrackingPublishServers.Items.Add(item);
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
            if (Request[WEBAPPLICATIONID] != null)
            {
                publishServerId = Request[WEBAPPLICATIONID].ToString();
            }
            else if (lbEventTrackingPublishServers.Items.Count > 0)
            {
                publishServerId = lbEventTrackingPublishServers.Items[0].Value;
            }

            if (!string.IsNullOrEmpty(publishServerId))
            {
                ListItem pubServerItem = lbEventTrackingPublishServers.Items.FindByValue(publishServerId);
                if (pubServerItem != null)
                {
                    // The value came from server.ID.ToString(), so it parses as a GUID.
                    Guid pubServerId = new Guid(pubServerItem.Value);
                    this.SetPublishServer(pubServerId, this.ThrowExceptionOnSetPublishServer);
                    lbEventTrackingPublishServers.SelectedValue = pubServerItem.Value;
                    // Stored in application state so bindEvents can recover the server when
                    // PublishServer is not yet set on a later request.
                    this.Context.Application[WEBAPPLICATIONID] = pubServerId.ToString();
                }
            }
            this.bindEvents(DEFAULT_PAGE);
        }

        /// <summary>
        /// Configures the resources for the Event Table
        /// </summary>
        private void configureResources()
        {
            dgEvents.Columns[0].HeaderText = ResourceText.GetString("EVENT_TYPE_CAPS");
            dgEvents.Columns[1].HeaderText = ResourceText.GetString("REPLICATOR_STATUS_PACKAGES_DIRECTION");
            dgEvents.Columns[2].HeaderText = ResourceText.GetString("REPLICATOR_STATUS_PACKAGES_STATUS_DATE");
            dgEvents.Columns[3].HeaderText = ResourceText.GetString("CONFLICT_PAGE_DESCRIPTION_HDR");
            dgEvents.Columns[4].HeaderText = ResourceText.GetString("STATUS_CAPS");
            btnSearch.Text = this.GetString("MNGMAPS_SEARCH_BTN");

            this.loadEventTypes();
        }

        /// <summary>
        /// Bind the fetched data to the Data Grid
        /// </summary>
        /// <param name="PageIndex">Represents the Page. Clicking on the numbers in the UI can alter this value</param>
        private void bindEvents(int PageIndex)
        {
            int totalRows = 0;
            // The GUID is parsed without a try, so a malformed value in application state throws
            // here. If PublishServer is still null after this block, the grid is bound empty.
            if (PublishServer == null && lbEventTrackingPublishServers != null && !string.IsNullOrEmpty(lbEventTrackingPublishServers.SelectedValue))
            {
                this.SetPublishServer(new Guid(lbEventTrackingPublishServers.SelectedValue), this.ThrowExceptionOnSetPublishServer);
            }
            if (PublishServer == null && Context.Application[WEBAPPLICATIONID] !=null && new Guid(Context.Application[WEBAPPLICATIONID].ToString()) != Guid.Empty)
            {
                this.SetPublishServer(new Guid(Context.Application[WEBAPPLICATIONID].ToString()), this.ThrowExceptionOnSetPublishServer);
            }
            // loadEventTypes runs only when the page is first loaded, so on a postback the
            // dictionary is rebuilt here before rows are bound. It must not run a second time,
            // because Dictionary.Add throws on a duplicate key.
            if (this.eventTypes.Count == 0) { loadEventTypes(); }
            string searchText = string.Empty;
            if (txtSearchDescription != null && !string.IsNullOrEmpty(txtSearchDescription.Text))
            {
                searchText = txtSearchDescription.Text;
            }
            // PageIndex is 1-based. totalRows returns the count of all matching rows, used for the
            // pager.
            dgEvents.DataSource = this.PublishServer != null ? this.PublishServer.RetrieveFilteredPagedReplicatedEvents(PageIndex, EVENTS_GRID_ROW_LIMIT, searchText, out totalRows) : null;
            dgEvents.DataBind();

            updatePagingRepeater(PageIndex, totalRows);
        }

        /// <summary>
        /// Updates the Repeater Control - PageIndex to show highlights the Current Page in the UI
        /// </summary>
        /// <param name="PageIndex">Current Page loaded</param>
        /// <param name="TotalRows">Total Count of rows present in the database</param>
        private void updatePagingRepeater(int PageIndex, int TotalRows)
        {
            // Ceiling division, for example 61 rows at 30 per page gives (61+29)/30 = 3 pages; 0
            // rows gives 0 pages and an empty pager.
            int totalNumOfPages = (TotalRows + EVENTS_GRID_ROW_LIMIT - 1) / EVENTS_GRID_ROW_LIMIT;
            List<ListItem> listItems = new List<ListItem>();

            if (totalNumOfPages > 0)
            {
                // The third ListItem argument is Enabled, so links to the current page are
                // disabled: First on page 1, Last on the last page.
                listItems.Add(new ListItem("First", "1", PageIndex > 1));
                for (int i = 1; i <= totalNumOfPages; i++)
                {
                    listItems.Add(new ListItem(i.ToString(), i.ToString(), i != PageIndex));
                }
                listItems.Add(new ListItem("Last", totalNumOfPages.ToString(), PageIndex < totalNumOfPages));
            }
            rptPager.DataSource = listItems;
            rptPager.DataBind();
        }

        /// <summary>
        /// OnClick event for paging repeater ctrl
        /// </summary>
        /// <param name="sender">The object that sent this event</param>
        /// <param name="e">Event Data</param>
        protected void Page_Changed(object sender, EventArgs e)
        {
            // CommandArgument holds the ListItem value, a page number from 1 to the page count.
            int page = Int32.Parse((sender as LinkButton).CommandArgument);
            bindEvents(page);
        }
        
        /// <summary>
        /// Given the dictionary an internal property of this page, load it with known Event Types and Ids
        /// </summary>
        private void loadEventTypes()
        {
            //Manually populated as we don't have a ReplicatorEventType enum (or equivalent) we can use elsewhere
            eventTypes.Add(0, "List Item Add");
            eventTypes.Add(1, "List Item Update");
            eventTypes.Add(2, "List Item Delete");
            eventTypes.Add(3, "List Item Checkout");
            eventTypes.Add(4, "List Item Checkin");
            eventTypes.Add(5, "Folder Add");
            eventTypes.Add(6, "Folder Update");
            eventTypes.Add(7, "Folder Delete");
            eventTypes.Add(8, "List Item Queue Versions");
            eventTypes.Add(100, "List Add");
            eventTypes.Add(101, "List Update");
            eventTypes.Add(102, "List Delete");
            eventTypes.Add(103, "List Clear");
            eventTypes.Add(300, "User Add");
            eventTypes.Add(301, "User Update");
            eventTypes.Add(302, "User Delete");
            eventTypes.Add(400, "Web Permission Level Add");
            eventTypes.Add(401, "Web Permission Level Update");
            eventTypes.Add(402, "Web Permission Level Delete");
            eventTypes.Add(500, "Group Add");
            eventTypes.Add(501, "Group Update");
            eventTypes.Add(502, "Group Delete");
            eventTypes.Add(600, "Web Permission Add");
            eventTypes.Add(601, "Web Permission Update");
            eventTypes.Add(602, "Web Permission Delete");
            eventTypes.Add(700, "Web Add");
            eventTypes.Add(701, "Web Update");
            eventTypes.Add(702, "Web Delete");
            eventTypes.Add(703, "Web File Add");
            eventTypes.Add(704, "Web File Update");
            eventTypes.Add(705, "Web File Delete");
            eventTypes.Add(800, "Site Collection Add");
            eventTypes.Add(801, "Site Collection Update");
            eventTypes.Add(802, "Site Collection Delete");
            eventTypes.Add(803, "Site Collection Backup");
            eventTypes.Add(900, "Replication Map Add");
            eventTypes.Add(901, "Replication Map Update");
            eventTypes.Add(902, "Replication Map Reset");
            eventTypes.Add(910, "Map Family Add");
            eventTypes.Add(911, "Map Family Update");
            eventTypes.Add(912, "Map Family Delete");
            eventTypes.Add(950, "List Item Delete Rule");
            eventTypes.Add(970, "Administrative Farm Settings Update");
            eventTypes.Add(980, "Replicator KPI Results Update");
            eventTypes.Add(3100, "Content Type Add");
            eventTypes.Add(3101, "Content Type Update");
            eventTypes.Add(3102, "Content Type Delete");
            eventTypes.Add(3200, "Site Column Add");
            eventTypes.Add(3201, "Site Column Update");
            eventTypes.Add(3202, "Site Column Delete");
            eventTypes.Add(3301, "Recycle Bin Restore");
            eventTypes.Add(4000, "Workflow Association Add");
            eventTypes.Add(4001, "Workflow Association Update");
            eventTypes.Add(4002, "Workflow Association Delete");
            eventTypes.Add(4100, "Workflow Instance Cancel");
            eventTypes.Add(4101, "Workflow Instance Modify");
            eventTypes.Add(4102, "Workflow Instance Add");
            eventTypes.Add(4152, "Web Workflow Instance Add");
            eventTypes.Add(4300, "Alert Add");
            eventTypes.Add(4301, "Alert Update");
            eventTypes.Add(4302, "Alert Delete");
            eventTypes.Add(4400, "Feature Update");
            eventTypes.Add(6000, "Managed Metadata Add");
            eventTypes.Add(6010, "Navigation TermStore Add");
            eventTypes.Add(7000, "Social Data Add");
            eventTypes.Add(7001, "Social Data Update");
            eventTypes.Add(7002, "Social Data Delete");
            eventTypes.Add(7010, "Social Data Set Add");
            eventTypes.Add(7011, "Social Data Set Update");
            eventTypes.Add(7012, "Social Data Set Delete");
            eventTypes.Add(7100, "Social Follow Add");
            eventTypes.Add(9000, "View Add");
            eventTypes.Add(9001, "View Delete");
            eventTypes.Add(9002, "View Update");
            eventTypes.Add(9010, "Site Navigation Update");
            eventTypes.Add(9015, "Site Master Page Update");
            eventTypes.Add(9016, "Site Title Update");
            eventTypes.Add(9017, "Site Welcome Page Update");
            eventTypes.Add(9018, "Site Tree View Update");
            eventTypes.Add(9019, "Site Theme Update");
            eventTypes.Add(9020, "Site Logo Update");
            eventTypes.Add(9030, "Web Part Page Update");
        }
    }
}
