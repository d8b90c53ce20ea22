/*
 * Base class for the replicator's SharePoint user controls, which lazily resolves and caches the
 * replication context a page needs. The publish server comes either from the context web
 * application, through SetPublishServer, or from the context site collection. RepSite and RepWeb
 * then look themselves up from that server by the context site and web IDs. The Replicator
 * instance behind these lookups is disposed on page unload. Subclasses override Page_Load, and
 * OnContextChange re-resolves the publish server from the selector before calling Page_Load again.
 * Page errors are rethrown as one exception whose message gathers the outer and inner messages
 * and, unless the exception opts out, their stack traces.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Web;
using System.Web.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Brabefen.Replicator;
using Microsoft.SharePoint.Administration;
using Lorvevex.Replicator.WebUICommon;

namespace Lorvevex.Replicator.RuleUserControls
{
    public class ReplicatorUserControl : UserControl
    {
        /// <summary>
        /// Defaults to WebType.SiteAdmin, so PublishServer takes the site-collection lookup path.
        /// </summary>
        public ReplicatorUserControl()
            : this(WebType.SiteAdmin)
        {
        }

        /// <summary>
        /// Only this constructor sets _createPublishServer; when it is true, SetPublishServer adds
        /// and saves a missing publish server instead of throwing.
        /// </summary>
        public ReplicatorUserControl(bool CreatePublishServer, WebType WebType)
            : this(WebType)
        {
            _createPublishServer = CreatePublishServer;
        }
        public ReplicatorUserControl(WebType WebType)
        {
            _webType = WebType;
        }

        private bool _createPublishServer = false;
        private WebType _webType;
        /// <summary>
        /// When true, every read of Replicator builds a new instance instead of reusing the cached
        /// one.
        /// </summary>
        public bool forceNew = false;

        private bool _processSelectorNotVisible = true;
        private bool _throwExceptionOnSetPublishServer = true;
        /// <summary>
        /// Created on first read of the Replicator property and disposed in Page_Unload.
        /// </summary>
        private Replicator _replicator = null;

        private Lorvevex.Replicator.SPPublishServer _publishServer = null;
        private Lorvevex.Replicator.Site _site = null;
        private Lorvevex.Replicator.Web _web = null;
        private SPSite _spSite = null;
        private SPWeb _spWeb = null;
        private Lorvevex.Replicator.ReplicationMaps.ReplicationMap _map = null;

        /// <summary>
        /// When it is visible and has a current item, OnContextChange uses it to pick the publish
        /// server.
        /// </summary>
        protected WebApplicationSelector Selector;
        #region public properties

        /// <summary>
        /// PublishServer, SetPublishServer and the retrieval helpers below all reach the publish
        /// server collection through this property.
        /// </summary>
        public Replicator Replicator
        {
            get
            {
                if (_replicator == null || forceNew)
                {
                    _replicator = new Replicator();
                }
                return _replicator;
            }
        }

        public string ImagePath
        {
            get { return @"/_layouts/images"; }
        }

        /// <summary>
        /// Reading this resolves PublishServer first, so it can throw on CentralAdmin pages or fail
        /// on a null server elsewhere.
        /// </summary>
        public string VirtualServerURL
        {
            get { return PublishServer.Url; }
        }

        /// <summary>
        /// CentralAdmin pages resolve the server from the context web application through
        /// SetPublishServer, so a missing server either throws or is created there. Other pages
        /// look it up from the context site collection and may get null.
        /// </summary>
        public virtual SPPublishServer PublishServer
        {
            get
            {
                if (_publishServer == null)
                {
                    if (_webType == WebType.CentralAdmin)
                    {
                        // SetPublishServer assigns _publishServer itself, or throws if the server
                        // is missing and creation is off.
                        SetPublishServer(SPControl.GetContextWebApplication(Context));
                    }
                    else
                    {
                        // A null result is not cached, so the lookup runs again on the next read.
                        _publishServer = (SPPublishServer)Replicator.PublishServers.GetPublishServer(SPSite);
                    }
                }
                return _publishServer;
            }
        }

        /// <summary>
        /// Looks up the publish server by the web application's ID, treating a ReplicatorException
        /// from the lookup as not found. If the lookup throws, _publishServer keeps any value it
        /// already held, so the create-or-throw branch runs only when nothing was cached. A missing
        /// server is then added from the web application and saved with Update, or reported as a
        /// localized ReplicatorException.
        /// </summary>
        public void SetPublishServer(SPWebApplication VirtualServerWebApp)
        {
            PublishServerCollection pubServers = Replicator.PublishServers;
            try
            {
                _publishServer = (SPPublishServer)pubServers.GetPublishServerByID(VirtualServerWebApp.Id);
            }
            catch (Brabefen.Replicator.ReplicatorException)
            {
                //Publish server probably does not exist yet
            }
            if (_publishServer == null)
            {
                if (_createPublishServer)
                {
                    _publishServer = (SPPublishServer)Replicator.PublishServers.Add(VirtualServerWebApp);
                    _publishServer.Update();
                }
                else
                {
                    throw new Brabefen.Replicator.ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST"), false, false);
                }
                
            }
        }

        /// <summary>
        /// Same create-or-throw flow as the web application overload, keyed by the server URL
        /// string instead of the ID.
        /// </summary>
        public void SetPublishServer(string stringVirtualServer)
        {
            try
            {
                _publishServer = (SPPublishServer)Replicator.PublishServers.GetPublishServerByURL(stringVirtualServer);
            }
            catch (Brabefen.Replicator.ReplicatorException)
            {
                //Publish server probably does not exist yet
            }
            if (_publishServer == null)
            {
                if (_createPublishServer)
                {
                    _publishServer = (SPPublishServer)Replicator.PublishServers.Add(stringVirtualServer);
                    _publishServer.Update();
                }
                else
                {
                    throw new Brabefen.Replicator.ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST"), false, false);
                }
            }
        }

        /// <summary>
        /// Cached site entry from the publish server, keyed by the context site collection's ID;
        /// PublishServer must be non-null here.
        /// </summary>
        public Lorvevex.Replicator.Site RepSite
        {
            get
            {
                if (_site == null)
                {
                    _site = PublishServer.Sites[SPSite.ID];
                }
                return _site;
            }
        }

        /// <summary>
        /// Resolves through RepSite, so PublishServer and RepSite must both succeed first; the web
        /// is found by the context web's ID.
        /// </summary>
        public Lorvevex.Replicator.Web RepWeb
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

        /// <summary>
        /// Cached from the SharePoint context on first read; nothing in this class disposes it.
        /// </summary>
        public SPSite SPSite
        {
            get
            {
                if (_spSite == null)
                {
                    _spSite = SPControl.GetContextSite(Context);
                }
                return _spSite;
            }
        }

        public SPWeb SPWeb
        {
            get
            {
                if (_spWeb == null)
                {
                    _spWeb = SPControl.GetContextWeb(Context);
                }
                return _spWeb;
            }
        }

        /// <summary>
        /// Works only when the control sits on a MapPage; any other host page makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public Lorvevex.Replicator.ReplicationMaps.ReplicationMap Map
        {
            get
            {
                if (_map == null)
                {
                    _map = ((MapPage)Page).Map;
                }
                return _map;
            }
        }

        /// <summary>
        /// Builds on LayoutsURL, e.g. a web whose Language is 1033 gives its URL followed by
        /// /_layouts/1033/Lorvevex/Replicator/.
        /// </summary>
        protected string PageExecutionContext
        {
            get { return LayoutsURL + @"/Lorvevex/Replicator/"; }
        }

        protected string LayoutsURL
        {
            get { return SPWeb.Url + "/_layouts/" + SPWeb.Language; }
        }

        /// <summary>
        /// Chooses the application-management page by SharePoint major version: the _admin path for
        /// WSS 3.0 and the root path otherwise.
        /// </summary>
        public string ApplicationManagementUrl
        {
            get
            {
                if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
                {
                    return @"/_admin/applications.aspx";
                }
                return @"/applications.aspx";
            }
        }

        #endregion
        protected string GetString(string Key, params object[] args)
        {
            return Lorvevex.Replicator.Utilities.ResourceText.GetString(Key, args);
        }

        protected virtual void Page_Load(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Disposes only the instance cached in _replicator; nothing is disposed if Replicator was
        /// never read.
        /// </summary>
        protected virtual void Page_Unload(object sender, System.EventArgs e)
        {
            if (_replicator != null)
            {
                _replicator.Dispose();
            }
        }

        protected virtual void Page_Error(object sender, System.EventArgs e)
        {
            processError();
        }

        /// <summary>
        /// Turns the server's last error into a new Exception whose message gathers the outer
        /// message, optional stack traces and the inner message, then clears the server error and
        /// throws.
        /// </summary>
        protected void processError()
        {
            Exception ex = Server.GetLastError();
            bool dumpstack = true;
            // Any exception other than a ReplicatorException fails the cast, which the empty catch
            // absorbs, so dumpstack stays true and stack traces are included.
            try
            {
                dumpstack = ((Brabefen.Replicator.ReplicatorException)ex).DumpStack;
            }
            catch { }
            string msg = ex.Message;
            msg += Environment.NewLine + Environment.NewLine;
            if (dumpstack)
            {
                msg += Lorvevex.Replicator.Utilities.ResourceText.GetString("STACK_TRACE_TWO", Environment.NewLine, ex.StackTrace);
                msg += Environment.NewLine + Environment.NewLine;
            }
            // Only one level of inner exception is read.
            if (ex.InnerException != null)
            {
                msg += ex.InnerException.Message;
                if (dumpstack)
                {
                    msg += Environment.NewLine + Environment.NewLine;
                    msg += Lorvevex.Replicator.Utilities.ResourceText.GetString("STACK_TRACE_TWO", Environment.NewLine, ex.InnerException.StackTrace);
                    msg += Environment.NewLine + Environment.NewLine;

                }
            }
            // The error is cleared before the throw, and the original exception travels along as
            // the new one's inner exception.
            Server.ClearError();
            throw new Exception(msg, ex);
        }

        /// <summary>
        /// Converts a value to DateTime and shifts it to local time. If conversion or shifting
        /// fails, it retries the plain conversion, and if that fails too it returns
        /// DateTime.MinValue, so no exception escapes.
        /// </summary>
        protected DateTime DisplayDateAsLocal(object objectDateTime)
        {
            DateTime returnDateTime = DateTime.MinValue;
            DateTime dateTime = DateTime.MinValue;

            try
            {
                dateTime = Convert.ToDateTime(objectDateTime);

                returnDateTime = dateTime.ToLocalTime();
            }
            catch
            {
                try
                {
                    returnDateTime = Convert.ToDateTime(objectDateTime);
                }
                catch
                {
                    returnDateTime = DateTime.MinValue;
                }
            }

            return returnDateTime;
        }

        /// <summary>
        /// Returns the narrowest entity named by the query string: the publish server, then the
        /// site given by SiteID, then a web in that site given by WebID. A Guid.Empty value stops
        /// at the broader level, and WebID is ignored without a usable SiteID. A malformed GUID
        /// makes the Guid constructor throw FormatException.
        /// </summary>
        protected Brabefen.Entities.IEntity retrieveMapContainer()
        {
            Brabefen.Entities.IEntity contextEntity = PublishServer.Entity;
            Lorvevex.Replicator.Site site = null;
            if (Request["SiteID"] != null)
            {
                Guid siteId = new Guid(Request["SiteID"]);
                if (siteId != Guid.Empty)
                {
                    site = PublishServer.Sites[siteId];
                    contextEntity = site.Entity;
                    if (Request["WebID"] != null)
                    {
                        Guid webId = new Guid(Request["WebID"]);
                        if (webId != Guid.Empty)
                        {
                            contextEntity = site.AllWebs[webId].Entity;
                        }
                    }
                }
            }
            return contextEntity;
        }
        /// <summary>
        /// The localized name of a rule action.
        /// </summary>
        /// <param name="name">The fallback name of a rule action.</param>
        /// <param name="className">The full class name</param>
        /// <returns>The localized name of a rule action, if available. Otherwise the fallback name.</returns>
        protected string GetRuleActionText(string name, string className)
        {
            string text = string.Empty;
            string[] temp = className.Split('.');
            string key = className;


            // The last dotted segment is the resource key, e.g.
            // Rules.Actions.RuleActionDeleteRemote gives RuleActionDeleteRemote; a name without
            // dots is used whole.
            if (temp.Length > 1)
                key = temp[temp.Length - 1];

            text = Lorvevex.Replicator.Utilities.ResourceText.GetString(key);

            // An empty result, or one containing "[?:", falls back to the supplied name.
            if (string.IsNullOrEmpty(text) || text.Contains("[?:"))
                text = name;
            return text;
        }
        protected bool ProcessSelectorNotVisible
        {
            set { _processSelectorNotVisible = value; }
        }

        protected bool ThrowExceptionOnSetPublishServer
        {
            get { return _throwExceptionOnSetPublishServer; }
            set { _throwExceptionOnSetPublishServer = value; }
        }

        /// <summary>
        /// Re-resolves the publish server from the selector only when it is visible and has a
        /// current item, then reruns Page_Load so the subclass reloads against the new context.
        /// </summary>
        public virtual void OnContextChange(object sender, System.EventArgs e)
        {
            if (Selector != null && Selector.CurrentItem != null && Selector.Visible)
            {
                SetPublishServer(Selector.CurrentItem);
            }
            Page_Load(sender, e);
        }

        protected virtual void loadPage() {}
    }
}
