/*
 * Base page for the replicator's administration screens. The constructor records whether the page
 * runs in Central Administration or in a site, and that choice steers publish-server lookup, the
 * checks and the master page. Properties create and cache the Replicator, publish server,
 * connection and SharePoint site and web objects the first time they are read. Page_Load applies
 * the selector's web application, runs the solution and license checks, records where to go after
 * posting, and calls loadPage for site pages. Other members turn errors into an SPException, sort
 * grid data using sort state kept in view state, and hide SharePoint chrome controls by type or
 * ID.
 */
using System;
using System.Text;
using Microsoft.SharePoint.WebControls;
using System.Web.Security;
using System.Web;
using Lorvevex.Common;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Brabefen.Connections.SOM;
using Brabefen.Entities;
using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;
using System.Security.Cryptography.X509Certificates;
using Brabefen;
using Brabefen.Replicator.Utilities;
using Brabefen.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;

namespace Lorvevex.Replicator.WebUICommon
{
    public class ReplicatorPage : Page
    {
        /// <summary>
        /// When true, SetPublishServer adds and saves a publish server for a web application that
        /// has none, instead of leaving it null.
        /// </summary>
        private bool _createPublishServer = false;

        protected string LICENSE_EXPIRED = ResourceText.GetString("REP_LCNSE_HAS_EXPIRED");

        /// <summary>
        /// Set once in the constructor. It decides how PublishServer is looked up, whether the
        /// solution check runs, whether Page_Load calls loadPage, and which master page is used.
        /// </summary>
        protected WebType _webType;

        /// <summary>
        /// When a derived page assigns this, Page_Load and OnContextChange take the publish server
        /// from its current item.
        /// </summary>
        protected WebApplicationSelector Selector;

        private bool _performLicenseCheck = true;

        /// <summary>
        /// With the default constructor, the license check stays on and publish servers are never
        /// created.
        /// </summary>
        public ReplicatorPage()
        {
            Replicator.InitTelemetry();
            SPSecurity.CatchAccessDeniedException = false;
            // A context web application that is the Central Administration application makes this
            // a CentralAdmin page; any other makes it SiteAdmin.
            if (SPControl.GetContextWebApplication(Context) is SPAdministrationWebApplication)
                _webType = WebType.CentralAdmin;
            else
                _webType = WebType.SiteAdmin;
        }

        /// <summary>
        /// Lets a derived page skip the license check, or allow SetPublishServer to create a
        /// missing publish server.
        /// </summary>
        public ReplicatorPage(bool PerformLicenseCheck, bool CreatePublishServer)
        {
            Replicator.InitTelemetry();
            SPSecurity.CatchAccessDeniedException = false;

            _performLicenseCheck = PerformLicenseCheck;
            _createPublishServer = CreatePublishServer;

            if (SPControl.GetContextWebApplication(Context) is SPAdministrationWebApplication)
                _webType = WebType.CentralAdmin;
            else
                _webType = WebType.SiteAdmin;

        }

        private Replicator _replicator;

        /// <summary>
        /// Created on first use; Page_Unload disposes it only if something created it.
        /// </summary>
        public Replicator Replicator
        {   
            get
            {
                if (_replicator == null)
                {
                    _replicator = new Replicator();
                }
                return _replicator;
            }
        }

        /// <summary>
        /// Reading this resolves PublishServer, so it has the same null cases as that property.
        /// </summary>
        public string VirtualServerURL
        {
            get
            {
                return PublishServer.Url;
            }
        }

        private SPPublishServer _publishServer;
        /// <summary>
        /// In Central Administration the lookup goes through the non-throwing SetPublishServer
        /// overload, so the result can stay null unless creation is allowed. Site pages look up the
        /// server for the current SPSite instead. Page_Load may already have set the field from the
        /// selector.
        /// </summary>
        public SPPublishServer PublishServer
        {
            get
            {
                if (_publishServer == null)
                {
                    if (_webType == WebType.CentralAdmin)
                        SetPublishServer(SPControl.GetContextWebApplication(this.Context));
                    else
                        _publishServer = (SPPublishServer)this.Replicator.PublishServers.GetPublishServer(SPSite);
                }
                return _publishServer;
            }
        }

        private Connection _caConnection;
        /// <summary>
        /// Builds an entity for the local Central Administration web application from its Id and
        /// its default-zone response URL, then creates the connection from it. The assignment goes
        /// through the public setter, which a caller can also use to supply its own connection.
        /// </summary>
        public Connection CAConnection
        {
            get
            {
                if (_caConnection == null)
                {
                    IRepositoryEntity CAatt = new Brabefen.Entities.SOM.ReplicatorWebApplicationEntity();
                    CAatt.EntityId = SPAdministrationWebApplication.Local.Id;
                    CAatt.Url = SPAdministrationWebApplication.Local.AlternateUrls.GetResponseUrl(SPUrlZone.Default).Uri.ToString();
                    CAConnection = (Connection)Connection.CreateConnection(CAatt, null);
                }

                return _caConnection;
            }
            set
            {
                _caConnection = value;
            }
        }

        private Site _site;
        /// <summary>
        /// Indexed by the current SPSite ID, so it needs PublishServer to be non-null.
        /// </summary>
        public Site RepSite
        {
            get
            {
                if (_site == null)
                {
                    _site = this.PublishServer.Sites[SPSite.ID];
                }
                return _site;
            }
        }

        private Web _web;
        /// <summary>
        /// Found in RepSite by the current SPWeb ID; BreadCrumbUrl returns this web's URL.
        /// </summary>
        public Web RepWeb
        {
            get
            {
                if (_web == null)
                {
                    _web = RepSite.AllWebs.GetWebByID(SPWeb.ID);
                }
                return _web;
            }
        }


        private SPSite _spSite;
        /// <summary>
        /// Taken from the request context and cached; it is not disposed here.
        /// </summary>
        public SPSite SPSite
        {
            get
            {
                if (_spSite == null)
                {
                    _spSite = SPControl.GetContextSite(this.Context);
                }
                return _spSite;
            }
        }

        private SPWeb _spWeb;
        public SPWeb SPWeb
        {
            get
            {
                if (_spWeb == null)
                {
                    _spWeb = SPControl.GetContextWeb(this.Context);
                }
                return _spWeb;
            }
        }

        protected void licenseCheck()
        {
            if (Replicator.License.IsLicensed == false)
            {
                throw new ReplicatorException(LICENSE_EXPIRED, false, false);
            }
        }

        /// <summary>
        /// Any error from the farm solution lookup is swallowed, so a missing solution and an
        /// undeployed solution raise the same error.
        /// </summary>
        protected void solutionCheck() {
            string solutionId = SolutionIds.caSolution;
            SPSolution deployedSolution = null;
            try
            {
                deployedSolution = SPFarm.Local.Solutions[solutionId];
            }
            catch { }
            if ((deployedSolution == null) || (deployedSolution.Deployed == false))
            {
                throw new ReplicatorException(GetString("ERR_WSSCA_SOLUTION_MISSING_NOTDEPLOYED"), false, false);
            }
        }

        protected string PageExecutionContext
        {
            get
            {
                return this.LayoutsURL + "/Lorvevex/Replicator/";
            }
        }

        protected string LayoutsURL
        {
            get
            {
                return this.SPWeb.Url + "/_layouts/" + this.SPWeb.Language;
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

        /// <summary>
        /// Line breaks are removed and single quotes become double quotes so the text fits inside
        /// the single-quoted JavaScript string. For example, "It's\r\nlate" becomes
        /// alert('It"slate'). The block is registered under the key "alert" only once, so later
        /// calls in the same request show nothing.
        /// </summary>
        protected void generateAlert(string ErrorMessage)
        {
            string FormattedMessage = ErrorMessage.Replace("\r\n", "");
            FormattedMessage = FormattedMessage.Replace("'", "\"");

            string script = "<script language=JavaScript>";
            script += "alert('" + FormattedMessage + "');";
            script += "</script>";

            if (!Page.ClientScript.IsClientScriptBlockRegistered("alert"))
            {
                Page.ClientScript.RegisterClientScriptBlock(GetType(), "alert", script);
            }
        }

        /// <summary>
        /// True only when a publish server exists and the given value equals its PasswordMask, so a
        /// field still showing the mask can be told apart from a newly typed password.
        /// </summary>
        protected bool IsPasswordMask(string Password)
        {
            bool result = false;
            if ((this.PublishServer != null) && (Password == this.PublishServer.PasswordMask)) { result = true; }
            return result;
        }

        /// <summary>
        /// With the default true, Page_Load applies the selector even when it is hidden; setting
        /// false applies it only while it is visible.
        /// </summary>
        private bool _processSelectorNotVisible = true;

        protected bool ProcessSelectorNotVisible
        {
            set
            {
                _processSelectorNotVisible = value;
            }
        }

        /// <summary>
        /// Read only by Page_Load; OnContextChange and the PublishServer getter always use the
        /// non-throwing overload.
        /// </summary>
        private bool _throwExceptionOnSetPublishServer = true;

        protected bool ThrowExceptionOnSetPublishServer
        {
            get
            {
                return _throwExceptionOnSetPublishServer;
            }
            set
            {
                _throwExceptionOnSetPublishServer = value;
            }
        }

        /// <summary>
        /// Compared without regard to case against each control's full type name.
        /// </summary>
        private string[] _omitSharePointControlsToHideByType = new string[] {"Microsoft.Office.Server.WebControls.MyLinksRibbon",
                                                                   "Microsoft.Office.Server.WebControls.MyLinksRibbon",
                                                                   "Microsoft.SharePoint.Portal.WebControls.ProfilePagesControl",
                                                                   "Microsoft.SharePoint.WebControls.SPShortcutIcon",
                                                                   "Microsoft.SharePoint.WebControls.SPPageManager",
                                                                   "System.Web.UI.LiteralControl",
                                                                   "Microsoft.SharePoint.WebControls.SPRibbon",
                                                                   "Microsoft.SharePoint.WebControls.SPRibbonPeripheralContent",
                                                                   "Microsoft.SharePoint.WebControls.SiteActions",
                                                                   "Microsoft.SharePoint.WebControls.FeatureMenuTemplate",
                                                                   "Microsoft.SharePoint.Portal.WebControls.SocialNotificationControl",
                                                                   "Microsoft.SharePoint.WebControls.DeveloperDashboard",
                                                                   "Microsoft.SharePoint.WebControls.ClusteredDirectionalSeparatorArrow",
                                                                   "Microsoft.SharePoint.WebControls.EncodedLiteral",
                                                                   "System.Web.UI.ResourceBasedLiteralControl",
                                                                   "Microsoft.SharePoint.Publishing.WebControls.SpellCheckV4Action",
                                                                   "System.Web.UI.HtmlControls.HtmlAnchor",
                                                                   "Microsoft.SharePoint.WebControls.WarnOnUnsupportedBrowsers",
                                                                   "Microsoft.SharePoint.WebControls.SPLinkButton",
                                                                   "Microsoft.SharePoint.WebControls.VisualUpgradePreviewStatus",
                                                                   "System.Web.UI.HtmlControls.HtmlMeta",
                                                                   "Microsoft.SharePoint.WebControls.SPPinnedSiteTile",
                                                                   "Microsoft.SharePoint.WebControls.RobotsMetaTag",
                                                                   "Microsoft.SharePoint.WebControls.ImageLink",
                                                                   "Microsoft.SharePoint.WebControls.SuiteBarBrandingElement",
                                                                   "Microsoft.SharePoint.WebControls.SiteLogoImage"};

        /// <summary>
        /// Compared without regard to case against each control's ID.
        /// </summary>
        private string[] _omitSharePointControlsById = new string[] { "SPNavigation",
                                                                          "PlaceHolderSearchArea",
                                                                          "PlaceHolderSiteName",
                                                                          "PlaceHolderPageTitleInTitleArea",
                                                                          "PlaceHolderPageDescription",
                                                                          "PlaceHolderTopNavBar",
                                                                          "PlaceHolderLeftNavBarDataSource",
                                                                          "PlaceHolderCalendarNavigator",
                                                                          "PlaceHolderLeftActions",
                                                                          "PlaceHolderLeftNavBarTop",
                                                                          "PlaceHolderLeftNavBar",
                                                                          "PlaceHolderTitleAreaClass",
                                                                          "PlaceHolderBodyAreaClass",
                                                                          "PlaceHolderUtilityContent",
                                                                          "PlaceHolderAdditionalPageHead",
                                                                          "DeltaPlaceHolderAdditionalPageHead",
                                                                          "DeltaSPWebPartManager",
                                                                          "DeltaSPRibbon",
                                                                          "DeltaSPNavigation",
                                                                          "DeltaWebPartAdderUpdatePanelContainer",
                                                                          "WebPartAdderUpdatePanel",
                                                                          "DeltaSiteLogo",
                                                                          "DeltaBreadcrumbDropdown",
                                                                          "DeltaTopNavigation",
                                                                          "topNavigationDelegate",
                                                                          "DeltaPlaceHolderPageTitleInTitleArea",
                                                                          "DeltaPlaceHolderPageDescription",
                                                                          "DeltaPlaceHolderLeftNavBar",
                                                                          "DeltaPageStatusBar",
                                                                          "ID_SuiteBarBrandingDelegate",
                                                                          "DeltaSuiteLinks",
                                                                          "DeltaSuiteBarRight",
                                                                          "DeltaPlaceHolderSearchArea",
                                                                          "PlaceHolderPageImage",
                                                                          "PlaceHolderTitleLeftBorder",
                                                                          "PlaceHolderTitleBreadcrumb",
                                                                          "PlaceHolderMiniConsole",
                                                                          "PlaceHolderTitleAreaSeparator",
                                                                          "PlaceHolderNavSpacer",
                                                                          "PlaceHolderLeftNavBarBorder",
                                                                          "PlaceHolderBodyLeftBorder",
                                                                          "PlaceHolderPageDescriptionRowAttr",
                                                                          "PlaceHolderPageDescriptionRowAttr2",
                                                                          "PlaceHolderBodyRightMargin",
                                                                          "PlaceHolderGlobalNavigation"
                                                                      };

        /// <summary>
        /// Order matters here: the publish server comes from the selector before the checks and
        /// loadPage read it. A failing check throws before any post destination is recorded.
        /// </summary>
        protected virtual void Page_Load(object sender, EventArgs e)
        {
            Page.MaintainScrollPositionOnPostBack = true;

            if ((Selector != null) && (_processSelectorNotVisible || Selector.Visible) && (Selector.CurrentItem != null))
            {
                SetPublishServer(Selector.CurrentItem, ThrowExceptionOnSetPublishServer);
            }

            // ScriptTimeout is measured in seconds.
            Server.ScriptTimeout = 300000;


            // Only Central Administration pages require the solution to be deployed, and this
            // check runs before the license check.
            if (_webType == WebType.CentralAdmin)
                solutionCheck();

            if (_performLicenseCheck)                
                licenseCheck();



            // The post destination is worked out only on the first load; postbacks keep what view
            // state already holds.
            if (!Page.IsPostBack)
            {
                PostDestinationType postDestinationType = PostDestinationType.ReferringUrl;
                // A missing or unknown PDT value makes Enum.Parse throw, and the type falls back
                // to ReferringUrl.
                try { postDestinationType = (PostDestinationType)(Enum.Parse(typeof(PostDestinationType), Request["PDT"])); } catch { }

                ViewState["PDT"] = postDestinationType.ToString();
                switch (postDestinationType)
                {
                    case PostDestinationType.ReferringUrl:
                        try
                        {
                            // With no referrer, UrlReferrer is null and the exception is
                            // swallowed, leaving PDU unset. A referrer that fails IsFarmUrl is
                            // also dropped.
                            string referrer = Request.UrlReferrer.ToString();
                            if (IsFarmUrl(referrer)) ViewState["PDU"] = referrer;
                        }
                        catch { }
                        break;
                    case PostDestinationType.CloseDialog:
                        // A relative page name, so it resolves against the current page's folder.
                        ViewState["PDU"] = "Close.aspx";
                        break;
                    case PostDestinationType.SpecificPage:
                        // A PDU that fails IsFarmUrl is ignored, so PostDestinationUrl returns
                        // null for this request.
                        if (IsFarmUrl(Request["PDU"])) ViewState["PDU"] = Request["PDU"];
                        break;

                }
                configureResources();
            }


            // Central Administration pages are not loaded here; OnContextChange calls loadPage for
            // them.
            if (_webType == WebType.SiteAdmin)
                loadPage();
                
        }

        /// <summary>
        /// Rejects empty values and values starting with a backslash, "//" or "/\". A relative URL
        /// passes when it has no colon, or when its first colon comes after its first '/', '?' or
        /// '#'. For example, "list.aspx?t=1:2" passes because '?' comes before ':'. An absolute URL
        /// must be http or https and must map to an alternate access URL in the farm, and errors
        /// from that lookup count as no match.
        /// </summary>
        private static bool IsFarmUrl(string url)
        {
            if (String.IsNullOrEmpty(url)) return false;
            string value = url.Trim();
            if (value.Length == 0 || value.StartsWith("\\") || value.StartsWith("//") || value.StartsWith("/\\")) return false;
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out uri)) return false;
            if (!uri.IsAbsoluteUri) return value.IndexOf(':') < 0 || value.IndexOf(':') > value.IndexOfAny(new char[] { '/', '?', '#' }) && value.IndexOfAny(new char[] { '/', '?', '#' }) >= 0;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
            try { return SPAlternateUrl.Lookup(uri) != null; }
            catch { return false; }
        }

        /// <summary>
        /// Reads back the value Page_Load stored; a missing or unparsable entry gives ReferringUrl.
        /// </summary>
        public PostDestinationType PostDestinationType
        {
            get
            {
                PostDestinationType postDestinationType = PostDestinationType.ReferringUrl;
                try { postDestinationType = (PostDestinationType)(Enum.Parse(typeof(PostDestinationType), (string)ViewState["PDT"])); } catch { }
                return postDestinationType;
            }
        }
        /// <summary>
        /// The getter is null when nothing was recorded. The setter also switches the type to
        /// SpecificPage so the two entries stay consistent.
        /// </summary>
        public string PostDestinationUrl
        {
            get
            {
                return (string)ViewState["PDU"];
            }
            set
            {
                ViewState["PDU"] = value;
                ViewState["PDT"] = PostDestinationType.SpecificPage.ToString();
            }
        }

        protected virtual void Page_Unload(object sender, EventArgs e)
        {
            if (_replicator != null) _replicator.Dispose();
        }

        protected virtual void Page_Error(object sender, EventArgs e)
        {
            processError();
        }

        /// <summary>
        /// dumpStack stays true unless the error is a ReplicatorException, because the cast throws
        /// for other types and the exception is swallowed. The message starts with the error text
        /// and a blank line, then the stack trace if dumpStack is set. Any inner exception's
        /// message follows, with its own trace if dumpStack is set. The error is cleared, then the
        /// text is raised again as an SPException.
        /// </summary>
        protected void processError()
        {
            Exception lastError = this.Server.GetLastError();

            string clientMessage;
            
            bool dumpStack = true;
            try
            {
                dumpStack = ((ReplicatorException)lastError).DumpStack;
            }
            catch { };

            clientMessage = lastError.Message;
            
            clientMessage += Environment.NewLine + Environment.NewLine;
            if (dumpStack)
            {
                clientMessage += ResourceText.GetString("STACK_TRACE_TWO", Environment.NewLine, lastError.StackTrace); 
                clientMessage += Environment.NewLine + Environment.NewLine;
            }
            if (lastError.InnerException != null)
            {
                clientMessage += lastError.InnerException.Message;

                if (dumpStack)
                {
                    clientMessage += Environment.NewLine + Environment.NewLine;
                    clientMessage += ResourceText.GetString("STACK_TRACE_TWO", Environment.NewLine, lastError.InnerException.StackTrace);
                    clientMessage += Environment.NewLine + Environment.NewLine;
                }
            }
            this.Server.ClearError();
            throw new SPException(clientMessage);
        }


       
        /// <summary>
        /// Hook for derived pages. Page_Load calls it for site pages and OnContextChange calls it
        /// on every context change.
        /// </summary>
        protected virtual void loadPage()
        {

        }

        /// <summary>
        /// Hook for derived pages; nothing in this class calls it.
        /// </summary>
        protected virtual void savePage(Boolean Save)
        {
        }

        /// <summary>
        /// Unlike Page_Load, this applies the selector whether or not it is visible, never throws
        /// when no server exists, and always reloads the page.
        /// </summary>
        public virtual void OnContextChange(object sender, EventArgs e)
        {
            if ((Selector != null) && (Selector.CurrentItem != null))
            {
                SetPublishServer(Selector.CurrentItem); 
            }
            loadPage();
        }

        /// <summary>
        /// Called once, on the first load, after the post destination is recorded.
        /// </summary>
        protected virtual void configureResources()
        {
        }

        /// <summary>
        /// Never throws for a missing server; _publishServer may be left null.
        /// </summary>
        public void SetPublishServer(SPWebApplication VirtualServerWebApp)
        {
            SetPublishServer(VirtualServerWebApp, false);
        }

        /// <summary>
        /// A ReplicatorException from the lookup is treated as "not found". When creation is
        /// allowed, an empty Name is first filled from DisplayName, then the server is added and
        /// saved with Update. Otherwise the call throws only when ThrowException is set.
        /// </summary>
        public void SetPublishServer(SPWebApplication VirtualServerWebApp, bool ThrowException)
        {

            PublishServerCollection pscol = this.Replicator.PublishServers;

            try
            {
                _publishServer = (SPPublishServer)pscol.GetPublishServerByID(VirtualServerWebApp.Id);
            }
            catch (ReplicatorException)
            {
                //Server does not exist
                _publishServer = null;
            }
            if (_publishServer == null)
            {
                if (_createPublishServer)
                {
                    if(String.IsNullOrEmpty(VirtualServerWebApp.Name))
                        VirtualServerWebApp.Name = VirtualServerWebApp.DisplayName;
                    
                    _publishServer = (SPPublishServer)this.Replicator.PublishServers.Add(VirtualServerWebApp);
                    _publishServer.Update();
                }
                else if (ThrowException) { throw new ReplicatorException(ResourceText.GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST"), false, false); }
            }
        }

        /// <summary>
        /// WSS 3.0 keeps application management under /_admin; later versions serve it at the root.
        /// </summary>
        public string ApplicationManagementUrl
        {
            get
            {
                string Url;
                if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
                    Url = "/_admin/applications.aspx";
                else
                    Url = "/applications.aspx";

                return Url;
            }
        }

        public string BreadCrumbUrl
        {
            get
            {
                return RepWeb.Url;
            }
        }

        /// <summary>
        /// The setter ignores the assigned value and picks a master page from the web type and the
        /// farm's major build version. Version 13 and any version not listed leave the master page
        /// unchanged.
        /// </summary>
        public override string MasterPageFile
        {
            get
            {
                return base.MasterPageFile;
            }
            set
            {
                if (_webType == WebType.CentralAdmin)
                    base.MasterPageFile = "~/_admin/Admin.Master";
                else
                {
                    switch (SPFarm.Local.BuildVersion.Major)
                    {
                        case 12: //SP 2007
                            base.MasterPageFile = "~/_layouts/Application.Master";
                            break;
                        case 14: //SP 2010
                            base.MasterPageFile = "~/_layouts/applicationv4.master";
                            break;

                        case 13:
                            break;
                        case 15:
                        case 16:
                            {
                                int compatLevel = 15;
                                
                                // Read by reflection because the property may be absent. When it
                                // is absent, the level stays 15 and the page gets seattle.master;
                                // a site below level 15 gets applicationv4.master.
                                PropertyInfo pinfo = SPSite.GetType().GetProperty("CompatibilityLevel");
                                if (pinfo != null)
                                {
                                    compatLevel = ((int)pinfo.GetValue(SPSite, new object[0]));
                                }

                                base.MasterPageFile = "~/_layouts/15/seattle.master";

                                if(compatLevel < 15)
                                    base.MasterPageFile = "~/_layouts/applicationv4.master";
                                break;
                            }
                    }
                }
            }
        }


        #region Sorting DataView - Moving to replace DataTable
        /// <summary>
        /// "DESC" when nothing is stored, so the first sort toggle gives ascending order.
        /// </summary>
        protected string SortDirection
        {
            get
            {
                if (ViewState["SortDirection"] != null)
                    return ViewState["SortDirection"].ToString();
                else
                    return "DESC";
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
                    return ViewState["SortExpression"].ToString();
                else return String.Empty; 
            }
            set
            {
                ViewState["SortExpression"] = value;
            }
        }
        /// <summary>
        /// A null table gives an empty DataView, and an empty SortExpression gives an unsorted one
        /// with no header indicator. Paging keeps the stored direction, while a sort request
        /// toggles it first. For example, a stored "DESC" on sort by Name gives "Name ASC" and
        /// stores "ASC".
        /// </summary>
        protected System.Data.DataView SortDataTable(System.Data.DataTable dataTable, bool isPageIndexChanging)
        {
            if (dataTable != null)
            {
                System.Data.DataView dataView = new System.Data.DataView(dataTable);
                if(!String.IsNullOrEmpty(SortExpression))
                {

                    if (isPageIndexChanging)
                    {
                        dataView.Sort = string.Format("{0} {1}", SortExpression, SortDirection);
                    }
                    else
                    {
                        dataView.Sort = string.Format("{0} {1}", SortExpression, ToggleSortDirection());
                    }
                    SetColumnSortIndicator();
                }
                return dataView;
            }
            else
                return new System.Data.DataView();
        }

        protected virtual void ResetColumnSortIndicators()
        {

        }

        /// <summary>
        /// The DataGrid column is preferred over a DataControlField. Both getters return null here,
        /// so a derived page must override one for anything to happen. ResetColumnSortIndicators
        /// runs first because the image markup is appended to HeaderText. Directions other than
        /// "ASC" or "DESC" append nothing.
        /// </summary>
        protected void SetColumnSortIndicator()
        {
            if (GetSortedColumnAsDataGrid() != null)
            {

                ResetColumnSortIndicators();

                switch (SortDirection)
                {
                    case "ASC":
                        GetSortedColumnAsDataGrid().HeaderText += "    <img src=\"/_layouts/images/sortup.gif\" alt=\"Desc\" BORDER=0 />";
                        break;
                    case "DESC":
                        GetSortedColumnAsDataGrid().HeaderText += "    <img src=\"/_layouts/images/sortdown.gif\" alt=\"Asc\" BORDER=0 />";
                        break;
                }
            }
            else if (GetSortedColumnAsDataControlField() != null)
            {
                ResetColumnSortIndicators();

                switch (SortDirection)
                {
                    case "ASC":
                        GetSortedColumnAsDataControlField().HeaderText += "<img src=\"/_layouts/images/sortup.gif\" BORDER=0 />";
                        break;
                    case "DESC":
                        GetSortedColumnAsDataControlField().HeaderText += "<img src=\"/_layouts/images/sortdown.gif\" BORDER=0 />";
                        break;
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

        /// <summary>
        /// Flips between "ASC" and "DESC" and stores the result in view state. Any other stored
        /// value is returned unchanged.
        /// </summary>
        protected string ToggleSortDirection()
        {
            switch (SortDirection)
            {
                case "ASC":
                    SortDirection = "DESC";
                    break;
                case "DESC":
                    SortDirection = "ASC";
                    break;
            }
            return SortDirection;
        }

        #endregion

        /// <summary>
        /// WSS 3.0 gives "WSS30"; every other version gives "WSS40".
        /// </summary>
        public string WSSName
        {
            get
            {
                string wssName = null;
                if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
                    wssName = "WSS30";
                else
                    wssName = "WSS40";
                    return wssName; 
            }
        }


        protected virtual System.Data.DataTable GetDataSourceAsDataTable()
        {
            return null;
        }

        /// <summary>
        /// Compares by upper-casing both sides and stops at the first match.
        /// </summary>
        private bool CheckSharePointControlOmitList(string TypeCheck, string[] StringArray)
        {
            bool Found = false;

            foreach (string pCheck in StringArray)
            {
                if (pCheck.ToUpper() == TypeCheck.ToUpper())
                {
                    Found = true;
                    break;
                }   
            }
            return Found;
        }

        /// <summary>
        /// Walks the control tree from the given collection. Visible controls whose type or ID is
        /// in an omit list are hidden, and errors from setting Visible are swallowed. Children are
        /// visited whether or not the control was hidden. PlaceHolderMain is still checked against
        /// the lists, but its children are never visited.
        /// </summary>
        protected void HideSharePointContentControlsOnPage(ControlCollection controls, int Level)
        {

            for (int i = 0; i < controls.Count; i++)
            {
                Control c = controls[i];
                // Check if current control is the content palcholder of the page
                bool Process = false;
                bool Continue = true;
                if (c.ID != null)
                    if (c.ID == "PlaceHolderMain")
                    {
                        // Skip this control because it's the replicator page
                        Continue = false;
                    }

                // Hide control if it is part of one of the omit lists
                if (c.Visible)
                {
                    if (CheckSharePointControlOmitList(c.GetType().ToString(), _omitSharePointControlsToHideByType))
                    {
                        Process = true;
                    }
                    else if (c.ID != null && CheckSharePointControlOmitList(c.ID, _omitSharePointControlsById))
                    {                             
                        Process = true;
                    }

                    try
                    {
                        if (Process && c.Visible)
                        {
                            c.Visible = false;
                        }
                    }
                    catch { }
                }

                // Recursive calling of method but limit depth modifier to 4
                if (Continue && Level < 4)
                {
                    // Recursion happens only while Level is below 4, so a call at level 0 reaches
                    // five levels of the tree (0 to 4).
                    HideSharePointContentControlsOnPage(c.Controls, Level + 1);
                }
            }
        }     
    }
}
