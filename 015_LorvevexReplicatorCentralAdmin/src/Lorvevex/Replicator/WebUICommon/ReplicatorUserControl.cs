/*
 * Base user control for the replicator admin pages: it lazily resolves and caches the Replicator,
 * the publish server, the context SharePoint site and web, and their replicated Site and Web
 * counterparts, and it adds shared helpers for errors, dates, resource strings and grid sorting.
 * The publish server comes from the context web application in central admin or from the context
 * site otherwise, or Page_Load and OnContextChange set it from the Selector's current item through
 * the SetPublishServer overloads. Those overloads can create a server when _createPublishServer is
 * true. Page_Unload disposes the cached Replicator. Sort state lives in view state, and subclasses
 * supply the sorted column and the header reset through virtual hooks.
 */
using System;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using Lorvevex.Replicator;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using Microsoft.SharePoint;
using Brabefen.Replicator;
using System.Data;

namespace Lorvevex.Replicator.WebUICommon
{
    public class ReplicatorUserControl : UserControl
    {
        private Replicator _replicator = null;
        /// <summary>
        /// When true, a failed lookup in SetPublishServer adds and updates a new publish server
        /// instead of leaving the field null or throwing; only the two-argument constructor sets
        /// it.
        /// </summary>
        private bool _createPublishServer;
        protected PublishServer _publishServer;
        private Site _site;
        private Web _web;
        private SPSite _spSite;
        private SPWeb _spWeb;
        private ReplicationMap _map;
        /// <summary>
        /// When true, every read of Replicator builds a new instance that replaces the cached one,
        /// and only the instance held at unload is disposed.
        /// </summary>
        public bool forceNew = false;
        /// <summary>
        /// Decides how PublishServer resolves: CentralAdmin uses the context web application, and
        /// any other value uses the context site.
        /// </summary>
        private WebType _webType;
        protected WebApplicationSelector Selector;

        /// <summary>
        /// The default mode is SiteAdmin, with publish-server creation off.
        /// </summary>
        public ReplicatorUserControl()
            : this(WebType.SiteAdmin)
        {
            Replicator.InitTelemetry();
        }

        public ReplicatorUserControl(bool CreatePublishServer, WebType WebType)
            : this(WebType)
        {
            Replicator.InitTelemetry();
            this._createPublishServer = CreatePublishServer;
        }

        /// <summary>
        /// The default true lets Page_Load use the selector's item even while the selector is
        /// hidden; setting it to false through ProcessSelectorNotVisible requires the selector to
        /// be visible.
        /// </summary>
        private bool _processSelectorNotVisible = true;
        /// <summary>
        /// Passed as the ThrowException flag when Page_Load applies the selector's item.
        /// </summary>
        private bool _throwExceptionOnSetPublishServer = true;

        public ReplicatorUserControl(WebType WebType)
        {
            Replicator.InitTelemetry();
            this._webType = WebType;
        }

        public Replicator Replicator
        {
            get {
                if (this._replicator == null || forceNew)
                {
                   this._replicator = new Replicator();
                }
                return this._replicator;
            }
        }

        public string ImagePath
        {
            get {
                return "/_layouts/images"; }
        }

        public string VirtualServerURL
        {
            get {
                return this.PublishServer.Url; }
        }

        public virtual PublishServer PublishServer
        {
            get
            {
                // Resolved once and then cached; if the result is null, later reads try the lookup
                // again. The central admin path calls SetPublishServer without throwing, so it can
                // create a server when _createPublishServer is set.
                if (this._publishServer == null)
                {
                    if (this._webType == WebType.CentralAdmin)
                        this.SetPublishServer(Microsoft.SharePoint.WebControls.SPControl.GetContextWebApplication(this.Context));
                    else
                        this._publishServer = Replicator.PublishServers.GetPublishServer(this.SPSite);
                }
                return this._publishServer;
            }
        }

        public void SetPublishServer(SPWebApplication VirtualServerWebApp)
        {
            this.SetPublishServer(VirtualServerWebApp, false);
        }

        public void SetPublishServer(SPWebApplication VirtualServerWebApp, bool ThrowException)
        {
            // The ID lookup runs first without throwing; only when it leaves
            // the server null does this overload try to create one or throw.
            this.SetPublishServer(VirtualServerWebApp.Id, false);

            // Reached only when the ID lookup found nothing; with creation off and ThrowException
            // false, the field stays null.
            if (this._publishServer == null)
            {
                if (this._createPublishServer)
                {
                    // The new server gets Update right after Add, before any caller reads it.
                    this._publishServer = this.Replicator.PublishServers.Add(VirtualServerWebApp);
                    this._publishServer.Update();
                }
                else if(ThrowException)
                {
                    throw new ReplicatorException(ResourceText.GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST"), false, false);
                }
            }      
        }

        public void SetPublishServer(string stringVirtualServer)
        {
            // A server that is already set is kept; this overload never replaces it.
            if (this._publishServer == null)
            {
                try
                {
                    this._publishServer = this.Replicator.PublishServers.GetPublishServerByURL(stringVirtualServer);
                }
                catch (ReplicatorException)
                {
                }

                // Unlike the web-application overload, this one has no flag: a miss without
                // creation always throws.
                if (this._publishServer == null)
                {
                    if (this._createPublishServer)
                    {
                        this._publishServer = this.Replicator.PublishServers.Add(stringVirtualServer);
                        this._publishServer.Update();
                    }
                    else
                    {
                        throw new ReplicatorException(ResourceText.GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST"), false, false);
                    }
                }
            }
        }

        public void SetPublishServer(Guid PublishServerID, bool ThrowException)
        {
            PublishServerCollection publishServers = Replicator.PublishServers;
            try
            {
                // Even a null result is assigned, which clears any earlier server; if the lookup
                // throws ReplicatorException the earlier value stays, so the check below fires
                // only when no server is left.
                this._publishServer = publishServers.GetPublishServerByID(PublishServerID);
            }
            catch (ReplicatorException)
            {
            }

            if (this._publishServer == null)
            {
                if (ThrowException)
                {
                    throw new ReplicatorException(ResourceText.GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST"), false, false);
                }
            }
        }

        public Site RepSite
        {
            get
            {
                // Only an SPPublishServer has Sites, so for any other server type, or no server,
                // RepSite stays null and is looked up again on each read; the site is found by the
                // context SPSite's ID.
                if (this._site == null && this.PublishServer is SPPublishServer)
                    this._site = ((SPPublishServer)this.PublishServer).Sites[this.SPSite.ID];
                return this._site;
            }
        }

        public Web RepWeb
        {
            get
            {
                // Needs RepSite to be non-null; the web is matched by the context SPWeb's ID.
                if (this._web == null)
                    this._web = this.RepSite.AllWebs.GetWebByID(SPWeb.ID);
                return this._web;
            }
        }

        public SPSite SPSite
        {
            get
            {
                if (this._spSite == null)
                    this._spSite = Microsoft.SharePoint.WebControls.SPControl.GetContextSite(this.Context);
                return this._spSite;
            }
        }

        public SPWeb SPWeb
        {
            get
            {
                if (this._spWeb == null)
                    this._spWeb = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(this.Context);
                return this._spWeb;
            }
        }

        public ReplicationMap Map
        {
            get {
                // The hosting page must be a MapPage, or the cast throws.
                if (this._map == null)
                    this._map = ((MapPage)this.Page).Map;
                return this._map;
            }
        }

        protected string PageExecutionContext
        {
            get {
                // Example: a web URL <web> with Language 1033 gives
                // <web>/_layouts/1033/Lorvevex/Replicator/.
                return LayoutsURL + "/Lorvevex/Replicator/";
            }
        }

        protected string LayoutsURL
        {
            get {
                return this.SPWeb.Url + "/_layouts/" + this.SPWeb.Language;
            }
        }

        public string ApplicationManagementUrl
        {
            get
            {
                // WSS 3.0 keeps the page under /_admin; every other version returns the root path.
                if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
                    return "/_admin/applications.aspx";
                else
                    return "/applications.aspx";
            }
        }

        protected string GetString(string Key)
        {
            return ResourceText.GetString(Key);
        }

        protected string GetString(string Key, params object[] args)
        {
            return ResourceText.GetString(Key, args);
        }

        protected virtual void Page_Load(object sender, EventArgs e)
        {
            this.Page.MaintainScrollPositionOnPostBack = true;
            // Taken when the selector exists and has a current item, and either hidden selectors
            // are processed (the default) or the selector is visible; the throw flag comes from
            // ThrowExceptionOnSetPublishServer, which is true by default.
            if ((this._processSelectorNotVisible || (this.Selector != null && this.Selector.Visible)) && this.Selector != null && this.Selector.CurrentItem != null)
            {
                this.SetPublishServer(this.Selector.CurrentItem, ThrowExceptionOnSetPublishServer);
            }
        }

        protected virtual void Page_Unload(object sender, EventArgs e)
        {
            // Only the instance cached at this moment is disposed.
            if (this._replicator != null)
                this._replicator.Dispose();
        }

        protected virtual void Page_Error(object sender, EventArgs e)
        {
            processError();
        }

        protected void processError()
        {
            Exception mainException = this.Server.GetLastError();
            bool dumpStack = true;
            // Any exception that is not a ReplicatorException fails the cast, and that failure is
            // swallowed, so dumpStack stays true and the stack traces are included.
            try { dumpStack = ((ReplicatorException)mainException).DumpStack; }
            catch { }

            string errorMessage;
            errorMessage = mainException.Message;
            // The text is built as the outer message, a blank line, the outer stack trace if
            // dumpStack, then the inner message and its stack trace; only one inner level is read.
            errorMessage = errorMessage + Environment.NewLine + Environment.NewLine;

            if (dumpStack)
            {
                errorMessage = errorMessage + ResourceText.GetString("STACK_TRACE_TWO", Environment.NewLine, mainException.StackTrace);
                errorMessage = errorMessage + Environment.NewLine + Environment.NewLine;
            }


            if (mainException.InnerException != null)
            {
                errorMessage = errorMessage + mainException.InnerException.Message;
                if(dumpStack)
                {
                    errorMessage = errorMessage + Environment.NewLine + Environment.NewLine;
                    errorMessage = errorMessage + ResourceText.GetString("STACK_TRACE_TWO", Environment.NewLine, mainException.InnerException.StackTrace);
                    errorMessage = errorMessage + Environment.NewLine + Environment.NewLine;
                }
            }


            // The pending error is cleared, then a new Exception is thrown with the built text and
            // the original exception as its inner exception.
            this.Server.ClearError();

            throw new Exception(errorMessage, mainException);

        }

        protected DateTime DisplayDateAsLocal(object objectDateTime)
        {
            DateTime dt = DateTime.MinValue;
            DateTime dtShow = DateTime.MinValue;
            // If the conversion fails, the second Convert fails too and MinValue is returned; the
            // fallback returns the unconverted value only when ToLocalTime itself throws.
            try
            {
                dt = Convert.ToDateTime(objectDateTime);
                dtShow = dt.ToLocalTime();
            }
            catch
            {
                try { dtShow = Convert.ToDateTime(objectDateTime); }
                catch { dtShow = DateTime.MinValue; }
                
            }


            return dtShow;
        }

        protected ReplicationMap retrieveMapContainer()
        {
            return this.Map;
        }

        public string WSSName
        {
            get
            {
                if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
                    return "WSS30";
                else
                    return "WSS40";
            }
        }

        protected string FormatAsDateTimeFriendly(object Date, bool IsUtc)
        {
            return FormatAsDateTimeFriendly(Date, IsUtc, false);
        }

        /// <summary>
        /// Builds relative text from the largest useful units. Examples: 3 days 4 hours gives the
        /// days text only; exactly 1 day gives yesterday with ago turned off; 3 h 20 m gives the
        /// hours text, a space, then the minutes text; 6 h 10 m gives the hours text only; 40 s
        /// gives the less-than-a-minute text.
        /// </summary>
        protected string FormatAsDateTimeFriendly(object Date, bool IsUtc, bool AddAgo)
        {
            StringBuilder outputBuilder = new StringBuilder();
            DateTime baseTime = DateTime.MinValue;

            if (Date != null && Date is DateTime)
            {
                baseTime = (DateTime)Date;
                DateTime now = DateTime.Now;
                // IsUtc picks UtcNow so both sides of the subtraction use the same clock.
                if (IsUtc)
                {
                    now = DateTime.UtcNow;
                }

                // A future time skips every unit, so it ends up as the less-than-a-minute text
                // below.
                if (baseTime <= now)
                {
                    TimeSpan diff = now.Subtract(baseTime);
                    bool useMinutes = true;

                    // days
                    if (diff.Days >= 1)
                    {
                        useMinutes = false;
                        //Use the word yesterday instead of 1 day ago
                        if (diff.Days == 1)
                        {
                            outputBuilder.Append(ResourceText.GetString("DATE_FORMAT_FRIENDLY_YESTERDAY"));
                            AddAgo = false;
                        }
                        else
                        {
                            outputBuilder.AppendFormat(ResourceText.GetString("DATE_FORMAT_FRIENDLY_DAYS", diff.Days));
                        }
                    }
               
                    
                    // hours
                    if (useMinutes && diff.Hours >= 1)
                    {
                        if (diff.Hours == 1)
                        {
                            outputBuilder.Append(ResourceText.GetString("DATE_FORMAT_FRIENDLY_HOUR"));
                        }
                        else
                        {
                            outputBuilder.AppendFormat(ResourceText.GetString("DATE_FORMAT_FRIENDLY_HOURS", diff.Hours));
                        }

                        // now, if hours is 5 or more, skip minutes, that's more than precise enough
                        if (diff.Hours >= 5)
                        {
                            useMinutes = false;
                        }
                    }

                    // minutes
                    if (useMinutes && diff.Minutes >= 1)
                    {
                        if (outputBuilder.Length > 0)
                        {
                            outputBuilder.Append(" ");
                        }
                        if (diff.Minutes == 1)
                        {
                            outputBuilder.Append(ResourceText.GetString("DATE_FORMAT_FRIENDLY_MINUTE"));
                        }
                        else
                        {
                            outputBuilder.AppendFormat(ResourceText.GetString("DATE_FORMAT_FRIENDLY_MINUTES", diff.Minutes));
                        }
                    }
                }

                // Inside the DateTime branch this makes the result non-empty, so the raw-date
                // fallback below runs only when Date is null or not a DateTime.
                if (outputBuilder.Length == 0)
                {
                    outputBuilder.Append(ResourceText.GetString("DATE_FORMAT_FRIENDLY_LESS_THEN_MINUTE"));
                }

                // Appended after any unit text, including the less-than-a-minute text.
                if (AddAgo && outputBuilder.Length > 0)
                {
                    outputBuilder.Append(" " + ResourceText.GetString("DATE_FORMAT_FRIENDLY_AGO"));
                }

            }

            // Here baseTime is still MinValue, so the output is MinValue's text, shifted to local
            // time when IsUtc is set.
            if (outputBuilder.Length == 0)
            {
                if (IsUtc)
                {
                    outputBuilder.Append(baseTime.ToLocalTime().ToString());
                }
                else
                {
                    outputBuilder.Append(baseTime.ToString());
                }
            }

            return outputBuilder.ToString();
        }

        protected bool ProcessSelectorNotVisible
        {
            set {
                this._processSelectorNotVisible = value; }
        }

        protected bool ThrowExceptionOnSetPublishServer
        {
            get {
                return this._throwExceptionOnSetPublishServer;
            }
            set {
                this._throwExceptionOnSetPublishServer = value;
            }
        }

        public virtual void OnContextChange(object sender, EventArgs e)
        {
            // Applies the selector only when it is visible, using the one-argument overload, then
            // reruns Page_Load, which may apply it again with the throw flag.
            if (this.Selector != null && this.Selector.CurrentItem != null && this.Selector.Visible)
            {
                this.SetPublishServer(this.Selector.CurrentItem);
            }
            this.Page_Load(sender, e);
        }

        public virtual void loadPage()
        {
            // On every version other than WSS 3.0, the session flag pnlPackagesFilter is reset to
            // false; WSS 3.0 leaves it untouched.
            if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion != Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
                Session["pnlPackagesFilter"] = false;
        }

        protected string SortDirection
        {
            get
            {
                // Missing view state means ascending.
                if (ViewState["SortDirection"] != null)
                {
                    return ViewState["SortDirection"].ToString();
                }
                else
                {
                    return "ASC";
                }
            }

            set
            {
                ViewState["SortDirection"] = value;
            }
        }

        protected string SortExpression
        {
            get
            {
                if (ViewState["SortExpression"] != null)
                {
                    return ViewState["SortExpression"].ToString();
                }
                else
                {
                    return string.Empty;
                }
            }

            set
            {
                ViewState["SortExpression"] = value;
            }
        }

        /// <summary>
        /// A sort click (isPageIndexChanging false) flips the stored direction first: with
        /// SortExpression Name and stored ASC, the view sorts by Name DESC and DESC is saved.
        /// Paging reuses the stored direction. An empty expression leaves the view unsorted and
        /// adds no indicator, and a null table yields an empty DataView.
        /// </summary>
        protected DataView SortDataTable(DataTable dataTable, bool isPageIndexChanging)
        {
            if (dataTable != null)
            {
                DataView dataView = new DataView(dataTable);
                if (!string.IsNullOrEmpty(this.SortExpression))
                {
                    if (isPageIndexChanging)
                    {
                        dataView.Sort = string.Format("{0} {1}", this.SortExpression, this.SortDirection);
                    }
                    else
                    {
                        dataView.Sort = string.Format("{0} {1}", this.SortExpression, this.ToggleSortDirection());
                    }

                    this.SetColumnSortIndicator();
                }

                return dataView;
            }

            return new DataView();
        }

        protected virtual void ResetColumnSortIndicators()
        {
        }

        protected void SetColumnSortIndicator()
        {
            // The DataGrid column wins, and the DataControlField is checked only when it is null;
            // both getters return null here, so a subclass must override one before any indicator
            // appears.
            DataGridColumn sortedDataGridColumn = this.GetSortedColumnAsDataGrid();
            if (sortedDataGridColumn != null)
            {
                // HeaderText is appended to, so without a ResetColumnSortIndicators override the
                // images pile up over repeated sorts.
                this.ResetColumnSortIndicators();
                // Any direction other than ASC or DESC adds no image.
                switch (this.SortDirection)
                {
                    case "ASC":
                        sortedDataGridColumn.HeaderText += "    <img src=\"images/ReplicatorSortUp.png\" alt=\"Desc\" BORDER=0 />";
                        break;
                    case "DESC":
                        sortedDataGridColumn.HeaderText += "    <img src=\"images/ReplicatorSortDown.png\" alt=\"Asc\" BORDER=0 />";
                        break;
                }
            }
            else
            {
                DataControlField sortedDataControlField = this.GetSortedColumnAsDataControlField();
                if (sortedDataControlField != null)
                {
                    this.ResetColumnSortIndicators();
                    switch (this.SortDirection)
                    {
                        case "ASC":
                            sortedDataControlField.HeaderText += "<img src=\"images/ReplicatorSortUp.png\" alt=\"Desc\" BORDER=0 />";
                            break;
                        case "DESC":
                            sortedDataControlField.HeaderText += "<img src=\"images/ReplicatorSortDown.png\" alt=\"Asc\" BORDER=0 />";
                            break;
                    }
                }
            }
        }

        protected virtual DataControlField GetSortedColumnAsDataControlField()
        {
            return null;
        }

        protected virtual DataGridColumn GetSortedColumnAsDataGrid()
        {
            return null;
        }

        protected string ToggleSortDirection()
        {
            // Values other than ASC and DESC are returned unchanged.
            switch (this.SortDirection)
            {
                case "ASC":
                    this.SortDirection = "DESC";
                    break;
                case "DESC":
                    this.SortDirection = "ASC";
                    break;
            }

            return this.SortDirection;
        }

        /// <summary>
        /// Returns null unless a subclass overrides it.
        /// </summary>
        protected virtual DataTable GetDataSourceAsDataTable()
        {
            return null;
        }
    }
}
