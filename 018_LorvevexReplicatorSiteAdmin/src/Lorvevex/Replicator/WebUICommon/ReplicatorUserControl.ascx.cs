/*
 * Serves as a base user control that gives pages lazily cached SharePoint and replicator objects
 * for the current request. The publish server is looked up by the context web application's ID,
 * the replicator site by the context site's ID within that server, and the replicator web by the
 * context web's ID within that site, so each of these properties relies on the one before it. URL
 * helpers build paths under the current web's layouts folder. Map and WebMap read straight from
 * the hosting page, which must be a MapPage. On unload the replicator is disposed if it was
 * created, and errors are turned into an SPException that carries the message text.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator;

using Brabefen.Replicator;

using Brabefen.Connections;

namespace Lorvevex.Replicator.WebUICommon
{
	public class ReplicatorUserControl : System.Web.UI.UserControl
	{
        private WebType _webType;
        /// <summary>
        /// Without an argument the control acts as a site admin control; the type is consulted only
        /// when the publish server is first looked up.
        /// </summary>
        public ReplicatorUserControl()
		{
            _webType = WebType.SiteAdmin;
        }
        public ReplicatorUserControl(WebType WebType)
        {
            _webType = WebType;
        }

        protected bool _calledFromCentralAdmin = false;
        /// <summary>
        /// Reads the CA request value; Convert.ToBoolean accepts True or False in any letter case,
        /// and a missing or unparsable value gives false.
        /// </summary>
        public bool CalledFromCentralAdmin
        {
            get 
            {
                string sValue = this.Request["CA"];
                bool bReturn = false;

			if (( sValue != null))
			{
				try
				{
					bReturn = Convert.ToBoolean(sValue);
				}
				catch{}
			}
                return bReturn;
            }
        }

        private Lorvevex.Replicator.Replicator _replicator;
        /// <summary>
        /// A server-relative path that is the same for every web.
        /// </summary>
        public string ImagePath
        {
            get
            {
                return ("/_layouts/images");
            }
        }
        public string MapSettingsURL(ReplicationMaps.ReplicationMap Map)
        {
            // Builds a link like
            // {web}/_layouts/Lorvevex/Replicator/WSS40/ReplicationSettings.aspx?ReplicationMapID=...,
            // adding &CA=True only when the page was opened from central admin.
            string url = PageExecutionContext;
            url += "ReplicationSettings.aspx?ReplicationMapID=" + Map.ResolvedMapID;
            if (this.CalledFromCentralAdmin)
                url += "&CA=" + this.CalledFromCentralAdmin.ToString();
            return url;
        }

        /// <summary>
        /// Created on first use and disposed in Page_Unload, so callers must not keep it past the
        /// request.
        /// </summary>
        public Lorvevex.Replicator.Replicator Replicator
        {
            get
            {
                if ((_replicator == null))
                {
                    _replicator = new Lorvevex.Replicator.Replicator();
                }
                return _replicator;
            }
        }
        public string VirtualServerURL
        {
            get
            {
                return this.PublishServer.Url;
            }
        }

        private SPPublishServer _publishServer;
        /// <summary>
        /// Cached after the first lookup; the cast assumes that the publish server found for the
        /// web application is an SPPublishServer.
        /// </summary>
        public SPPublishServer PublishServer
        {
            get
            {
                if ((this._publishServer == null))
                {
                    if ((_webType == WebType.CentralAdmin))
                    {
                        Guid WebApplicationGUID = SPControl.GetContextWebApplication(this.Context).Id;
                        _publishServer =
                        ((SPPublishServer)(this.Replicator.PublishServers.GetPublishServerByID(WebApplicationGUID)));
                    }
                    else
                    {
                        Guid WebApplicationGUID = SPControl.GetContextWebApplication(this.Context).Id;
                        _publishServer =
                        ((SPPublishServer)(this.Replicator.PublishServers.GetPublishServerByID(WebApplicationGUID)));
                    }
                }
                return _publishServer;
            }
        }
        private Site _site;
        /// <summary>
        /// Indexes the publish server's sites by the context SPSite's ID, so the first use also
        /// triggers both the publish server and SPSite lookups.
        /// </summary>
        public Site RepSite
        {
            get
            {
                if ((_site == null))
                {
                    _site = PublishServer.Sites[SPSite.ID];
                }
                return _site;
            }
        }
        private Web _web;
        public Web RepWeb
        {
            get
            {
                if ((_web == null))
                {
                    _web = RepSite.AllWebs.GetWebByID(SPWeb.ID);
                }
                return _web;
            }
        }
        /// <summary>
        /// Casting this.Page to MapPage throws InvalidCastException when the control sits on any
        /// other page.
        /// </summary>
        public ReplicationMaps.ReplicationMap Map
        {
            get
            {
                return ((MapPage)(this.Page)).Map;
            }

        }

        public ReplicationMaps.WebReplicationMap WebMap
        {
            get
            {
                return ((MapPage)(this.Page)).WebMap;
            }
        }

        private SPSite _spSite;
        /// <summary>
        /// Taken from the request context and cached; this control does not dispose it.
        /// </summary>
        public SPSite SPSite
        {
            get
            {
                if (_spSite == null)
                {
                    _spSite = Microsoft.SharePoint.WebControls.SPControl.GetContextSite(this.Context);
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
                    _spWeb = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(this.Context);
                }
                return _spWeb;
            }
        }
		protected string PageExecutionContext
		{
			get
			{
                // Chooses the product folder by SharePoint version: WSS30 gives
                // {web}/_layouts/Lorvevex/Replicator/WSS30/ and any other major version gives
                // WSS40/. The trailing slash lets a page name follow directly.
                string version = Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30  ?  "WSS30/" : "WSS40/"; 
                return LayoutsURL + "/Lorvevex/Replicator/" + version;
			}
		}
		protected string LayoutsURL
		{
			get
			{
				return (SPWeb.Url + "/_layouts");
			}
		}
        protected string GetString(string Key)
        {
            return ResourceText.GetString(Key);
        }
        #region Page Time Functions
        protected virtual void Page_Load(object sender, System.EventArgs e)
		{
            
		}
        /// <summary>
        /// Disposes only a replicator that this control created through the Replicator property.
        /// </summary>
        protected virtual void Page_Unload(object sender, System.EventArgs e)
        {
            if ((_replicator != null))
            {
                _replicator.Dispose();
            }
        }
        protected virtual void Page_Error(object sender, System.EventArgs e)
        {
            processError();
        }
       #endregion
        #region Utility Functions
        /// <summary>
        /// Needs a pending server error. If that error is not a ReplicatorException, the cast
        /// fails, the catch keeps the default, and stack traces are included. The message joins the
        /// exception message, the formatted stack trace and the inner exception's message with
        /// blank lines. The error is cleared before the SPException is thrown, so this method never
        /// returns normally.
        /// </summary>
        protected void processError()
        {
            Exception ex = Server.GetLastError();

            String message;
            bool bDumpStack = true;

            try
            {
                bDumpStack = ((ReplicatorException)(ex)).DumpStack;
            }
            catch { }


            message = ex.Message;
            message += System.Environment.NewLine + System.Environment.NewLine;

            if (bDumpStack)
            {
                message += ResourceText.GetString("STACK_TRACE_TWO", System.Environment.NewLine, ex.StackTrace);
                message += System.Environment.NewLine + System.Environment.NewLine;
            }
            if (ex.InnerException != null)
            {
                message += ex.InnerException.Message;
                if (bDumpStack)
                {
                    message += System.Environment.NewLine + System.Environment.NewLine;
                    message += ResourceText.GetString("STACK_TRACE_TWO", System.Environment.NewLine, ex.StackTrace);
                    message += System.Environment.NewLine + System.Environment.NewLine;
                }
            }
            Server.ClearError();
            throw new SPException(message);
        }
        #endregion
    }
}
