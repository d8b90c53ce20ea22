/*
 * Represents the views of one list for replication. SetContext must run before AddEvent: it takes
 * the context as the parent list and resolves the site and web from the publish server. AddEvent
 * needs that web to build each event. The public AddEvent walks the list's views and hands each to
 * a per-view overload, which builds the view's titles, path and server list and queues one event
 * through the map's publish server. The static LockViews and LockForm helpers lock each list form
 * on the web under number 9030 and also take a site navigation lock.
 */
using System;
using System.Collections.Generic;
using Brabefen.Replicator.Entities;

using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities.Settings;

using Lorvevex.Replicator.Utilities.Databases;
using Brabefen.Entities;
using Brabefen.Connections;
using System.Data.SqlClient;
using Brabefen.EntityOperations.SOM.LookAndFeel;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using Brabefen.EntityOperations.SOM;
using System.ServiceProcess;
using System.Xml.Serialization;

namespace Lorvevex.Replicator.SharePointEntities
{
    [Serializable()]
    public partial class ppViews : SharePointEntity
    {
        /// <summary>
        /// None of these fields are serialized. _List comes only from the constructor and the rest
        /// only from SetContext, so all are null on a deserialized object.
        /// </summary>
        [NonSerialized()]
        private Brabefen.Replicator.Entities.ReplicatorListEntity _List;
        [NonSerialized()]
        private Lorvevex.Replicator.Site _site;
        [NonSerialized()]
        private Lorvevex.Replicator.Web _web;
        [NonSerialized()]
        private Brabefen.Replicator.Entities.ReplicatorListEntity _parentList;
        public ppViews(Brabefen.Replicator.Entities.ReplicatorListEntity List)
            : base(List)
        {
            _List = List;
        }
        public Brabefen.Replicator.Entities.ReplicatorListEntity List
        {
            get { return _List; }
        }
        /// <summary>
        /// Looks the list up by title on the parent web and only continues when both the list and
        /// its underlying SharePoint list exist; any failure is swallowed.
        /// </summary>
        internal static void LockViews(IEntityOperationHost OperationHost, Web ParentWeb, string ListTitle, bool LockFileEvents, bool IgnoreEvents, bool ForceAdded)
        {
            try
            {
                ReplicatorListEntity List = null;

                List = ParentWeb.Lists[ListTitle];

                if (null != List && (null != List.GetSPList()))
                {
                    LockViews(OperationHost, ParentWeb, List, LockFileEvents, IgnoreEvents, ForceAdded);
                }
            }
            catch { }
        }
        /// <summary>
        /// Walks the list's forms one at a time. LockForm catches its own lock errors, but an
        /// exception from its navigation lock ends this loop through the catch, leaving later forms
        /// unlocked.
        /// </summary>
        internal static void LockViews(IEntityOperationHost OperationHost, Web ParentWeb, ReplicatorListEntity List, bool LockFileEvents, bool IgnoreEvents, bool ForceAdded)
        {
            try
            {
                foreach (SPForm View in List.GetSPList().Forms)
                {
                    LockForm(OperationHost, ParentWeb, View);
                }
            }
            catch { }
        }
        internal static void LockForm(IEntityOperationHost OperationHost, Web DestinationWeb, SPForm SPForm)
        {
            try
            {
                try
                {
                    // The lock name is the form's last URL segment, e.g.
                    // "/sites/hr/Lists/Tasks/DispForm.aspx" gives "DispForm.aspx". It is keyed by
                    // the web ID with IgnoreEvent true and ForceAdded false whatever the caller
                    // passed.
                    string ViewURL = SPForm.ServerRelativeUrl;
                    string[] Parts = ViewURL.Split(new Char[] { '/' });
                    if (Parts.Length > 0)
                    {
                        ViewURL = Parts[Parts.Length - 1];
                    }

                    OperationHost.LockEntity(9030, DestinationWeb.SPWeb.ID, ViewURL, true, false);
                }
                catch { }

            }
            catch { }

            // Runs even when the form lock failed, and it sits outside every catch, so an error
            // here reaches the caller.
            SiteNavigationOperations.SiteNavigationLock(OperationHost, DestinationWeb.Entity as IWebEntity, true, false);
        }
        public override void AddEvent(SPPublishServer PublishServer, ReplicationMap Map, List<Server> Servers, Guid EventGroupId, int EventId, bool AddIfExists, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            try
            {
                // Views are re-read from the list on each pass. The inner try has no catch, so an
                // exception while reading a view ends the whole loop through the outer catch, and
                // later views get no event.
                for (int i = 0; i < this.List.GetSPList().Views.Count; i++)
                {
                    SPView CurrentView = null;
                    try
                    {
                        CurrentView = this.List.GetSPList().Views[i];
                        // The cast needs PublishServer to be a Lorvevex.Replicator.PublishServer;
                        // anything else throws and is swallowed by the outer catch.
                        AddEvent(CurrentView, PublishServer,
                            Map, Servers, EventGroupId, 9000, AddIfExists, ForceAdd, QueueSetName, EventSettings, ClassificationId);
                    }
                    finally
                    { CurrentView = null; }
                }
            }
            catch { }
        }
        /// <summary>
        /// Queues one event for a titled view. A view that is null, has a null BaseViewID or has an
        /// empty title is skipped, and every error is swallowed, so a failure just means no event.
        /// </summary>
        protected void AddEvent(Microsoft.SharePoint.SPView View, Lorvevex.Replicator.PublishServer PublishServer, ReplicationMap Map, List<Server> Servers, Guid EventGroupId, int EventId, bool AddIfExists, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {

            string LookAndFeelObjectURL = string.Empty, LookAndFeelObjectFileTitle = string.Empty;
            try
            {
                if (View != null)
                {
                    if (null != View.BaseViewID)
                    {
                        if (null != View.Title)
                        {
                            if (View.Title.Length > 0)
                            {
                                string ViewId = string.Empty;
                                ViewId = View.ServerRelativeUrl;
                                // The long title is the server-relative URL with the view title in
                                // brackets, e.g. "/sites/hr/Shared Documents/Forms/AllItems.aspx
                                // (All Documents)". The short title is the view title alone, and
                                // View.ID serves as both artifact ids.
                                string SourceArtifactTitle = ViewId + " (" + View.Title + ")";
                                string SourceArtifactShortTitle = View.Title;
                                int SourceArtifactType = -1;
                                Guid SourceArtifactId = View.ID;
                                int i = 0;
                                i = ViewId.LastIndexOf("/");

                                // Worked example: with that URL and a web at "/sites/hr", the file
                                // title is "AllItems.aspx". The folder "/sites/hr/Shared
                                // Documents/Forms" loses the web URL and then its leading slash,
                                // giving "Shared Documents/Forms". A root web URL of "/" has
                                // length 1 and is not removed.
                                if (i > 0)                 //if the LookAndFeelObject is a file, then it has a file title
                                {
                                    LookAndFeelObjectFileTitle = ViewId.Substring(i + 1, ViewId.Length - i - 1);
                                    LookAndFeelObjectURL = ViewId.Substring(0, i);        //if the LookAndFeelObject is a file, then it has a URL relative to the host web/subweb
                                    string WebURL = View.ParentList.ParentWeb.ServerRelativeUrl;
                                    if (WebURL.Length > 1)
                                    {
                                        LookAndFeelObjectURL = LookAndFeelObjectURL.Replace(WebURL, "");
                                    }
                                    if (LookAndFeelObjectURL[0] == '/') { LookAndFeelObjectURL = LookAndFeelObjectURL.Substring(1, LookAndFeelObjectURL.Length - 1); }
                                }
                                // Folder and file are joined by a colon, e.g. "Shared
                                // Documents/Forms:AllItems.aspx". When no slash appears past the
                                // first character, both parts stay empty and the path is just ":".
                                string SourceArtifactPath = LookAndFeelObjectURL + ":" + LookAndFeelObjectFileTitle;

                                string ServerIDs = string.Empty;
                                // Server IDs are built only when a map is given; a conversion
                                // error leaves them empty rather than stopping the event.
                                if (Map != null)
                                {
                                    try
                                    {
                                        ServerIDs = ReplicationMapServerCollection.ConvertServerListToString(Servers,
                                            Map);
                                    }
                                    catch { }
                                }

                                if (SourceArtifactShortTitle != null)
                                {
                                    if (SourceArtifactShortTitle.Length > 0)
                                    {
                                        // A new list entity wraps the view's SharePoint list
                                        // together with the web resolved in SetContext, so _web
                                        // must already be set.
                                        ReplicatorListEntity ParentList = new ReplicatorListEntity();
                                        ParentList.SetSPList(this._web, View.ParentList);
                                        Map.PublishServer.AddEvent(null, Map, ServerIDs, _web.SPWeb.Site.ID,
                                            _web.Site, _web, ParentList, SourceArtifactType, SourceArtifactId, SourceArtifactShortTitle,
                                            SourceArtifactId, SourceArtifactShortTitle, SourceArtifactPath, EventGroupId, EventId,
                                            SourceArtifactTitle, AddIfExists, ForceAdd, QueueSetName, EventSettings, ClassificationId, null);
                                    }
                                }

                            }
                        }
                    }

                }
            }
            catch { }
        }
        public override void LoadState(object SharePointEntity, Lorvevex.Replicator.SharePointEvents.Event SharePointEvent,
    Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent)
        {
        }
        public Lorvevex.Replicator.Site Site
        {
            get {
                return _site;
            }
        }
        public Lorvevex.Replicator.Web Web
        {
            get {
                return _web;
            }
        }
        public Brabefen.Replicator.Entities.ReplicatorListEntity ParentList
        {
            get
            {
                return _parentList;
            }
        }
        /// <summary>
        /// Context must be a ReplicatorListEntity, or the cast throws. The base call comes first so
        /// the map, publish server and replicator are set. The site is found by the parent web's
        /// site collection ID, and the web by the parent web's entity ID within that site.
        /// </summary>
        public override void SetContext(SPPublishServer PublishServer, object Context, ReplicationMap ReplicationMap)
        {
            base.SetContext(PublishServer, Context, ReplicationMap);
            _parentList = (Brabefen.Replicator.Entities.ReplicatorListEntity)Context;
            Lorvevex.Replicator.Site S = PublishServer.Sites[_parentList.ParentWeb.GetSPWeb().Site.ID];
            _web = S.AllWebs[_parentList.ParentWeb.EntityId];
            _site = S;
        }
    }
}
