/*
 * Queues full-replication events for a web's look-and-feel settings, its site navigation and the
 * web part pages in its root folder. The public overloads store their arguments in fields. Only
 * when the license feature is enabled do they pass on to QueueFullReplicationWeb, which tests the
 * requested event ids one at a time. Site-level entities are queued through their own AddEvent
 * after SetContext. Web part pages and navigation nodes go straight to the publish server's
 * AddEvent through QueueFullWebParts and QueueSiteNavigation. The private methods read the fields
 * set by QueueFullReplication, so they work only after it, and they swallow every exception so one
 * failed step does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Data.Sql;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Interfaces;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities.Settings;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.SharePointEntities;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM;

namespace Lorvevex.PresentationPublisher.EventHandlers
{
    /// <summary>
    /// All per-call input lives in instance fields, so two calls running at once on one instance
    /// would overwrite each other's state.
    /// </summary>
    public class QueueFullPPEvents : IReplicationQueueFull2, IReplicationQueueFull
    {
        #region Private Variables

        /// <summary>
        /// Event ids requested for this run. Each step tests it with Contains on a boxed int, so
        /// only Int32 entries match: a long 9015 in the list would not count as 9015.
        /// </summary>
        System.Collections.IList _EventsToProcess;
        WebReplicationMap _RepObject;

        /// <summary>
        /// Null or empty means a whole-web run. Any title narrows the run and turns off the
        /// site-level and web part steps.
        /// </summary>
        string _ListTitle = string.Empty;
        /// <summary>
        /// A negative value, such as the -1 the short overload passes, lets site navigation be
        /// queued; a non-negative item id skips it.
        /// </summary>
        int _ListItemID = -1;

        /// <summary>
        /// Both flags are overwritten from _ListTitle at the start of QueueFullReplicationWeb, so
        /// their initial values never take effect.
        /// </summary>
        bool _ProcessAllEvents = true;
        bool _ProcessAllLists = true;
        /// <summary>
        /// Set from whether event id 9030 is in the requested list.
        /// </summary>
        bool _ProcessWebParts;
        WebReplicationMap _RepMap;
        Web _RepWeb;
        SPPublishServer _RepPub;
        ReplicationMapListCollection _repMapLists;
        bool _ClearPage;

        #endregion Private Variables

        #region Constructor

        public QueueFullPPEvents()
        {
        }
        #endregion Constructor

        #region IPublishEvents members

        /// <summary>
        /// Whole-web overload: it passes an empty list title, item id -1 and false for both clear
        /// flags to the full overload.
        /// </summary>
        public void QueueFullReplication(List<Server> SpecificServers, Web Web, ReplicationMap RepObject, System.Collections.IList EventsToProcess, string QueueSetName, EventSettings EventSettings, System.Guid ClassificationId)
        {
            QueueFullReplication(SpecificServers, Web, RepObject, EventsToProcess, "", -1, false, false, QueueSetName, EventSettings, ClassificationId);
        }

        public void QueueFullReplication(List<Server> SpecificServers,  Web Web, ReplicationMap RepObject, System.Collections.IList EventsToProcess, string ListTitle, int ListItemID, bool ClearList, bool ClearPage, string QueueSetName, EventSettings EventSettings, System.Guid ClassificationId)
        {
            _ClearPage = ClearPage;
            // Both casts throw InvalidCastException if the map or the publish server is of another
            // type, and nothing in this method catches that.
            _RepObject = (WebReplicationMap)RepObject;
            _EventsToProcess = EventsToProcess;
            _ListTitle = ListTitle;
            _ListItemID = ListItemID;
            _RepWeb = Web;
            _RepPub = (SPPublishServer)Web.PublishServer;

            // Without the license feature the call returns with its fields updated but nothing
            // queued.
            if (Web.Replicator.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.SharepointLookAndFeelSupport))
            {
                // The server list is assigned only inside this branch; every AddEvent and every
                // ConvertServerListToString call in the private methods uses it.
                _RepServers = SpecificServers;
                QueueFullReplicationWeb(Web.SPWeb, QueueSetName, EventSettings, ClassificationId);
            }

        }

        #endregion IPublishEvents members

        #region Private Methods

        /// <summary>
        /// Runs the site-level steps in the order written, each tied to one event id, then web
        /// parts, then navigation. Each step has its own try/catch, so a failure only skips that
        /// step. The outer catch covers anything thrown between the steps.
        /// </summary>
        private void QueueFullReplicationWeb(
            Microsoft.SharePoint.SPWeb spWeb,
            string QueueSetName,
            EventSettings EventSettings,
            System.Guid ClassificationId)
        {
            string Title = string.Empty;
            string Description = string.Empty;
            string FullName = string.Empty;
            string SubFolder = string.Empty;
            string Path = string.Empty;
            System.Guid WebId = Guid.Empty;

            _RepMap = _RepObject;
            try
            {
                #region Site Settings

                // A null or empty title sets both flags true. Any title sets both false, which
                // leaves only the navigation step able to queue.
                if (_ListTitle == null || _ListTitle.Length == 0)
                {
                    _ProcessAllLists = true;

                    _ProcessAllEvents = true;
                }
                else
                {
                    _ProcessAllEvents = false;

                    _ProcessAllLists = false;
                }

                #region Master Page
                if (_ProcessAllEvents)
                {
                    try
                    {
                        // The same pattern repeats for every site-level entity: test the id, build
                        // the entity for _RepWeb, give it the publish server, web and map through
                        // SetContext, then queue it under the web event group. The id passed to
                        // AddEvent must match the id tested.
                        bool blnEventExists = _EventsToProcess.Contains(9015);

                        if (blnEventExists)
                        {
                            ppSiteMasterPage cnt = new ppSiteMasterPage(_RepWeb);

                            cnt.SetContext(_RepPub, _RepWeb, _RepObject);

                            cnt.AddEvent(_RepPub,
                                _RepObject,
                                _RepServers,
                                EventGroupIds.WebEvents,
                                9015,
                                false,
                                true,
                                QueueSetName,
                                EventSettings,
                                ClassificationId);
                        }
                    }
                    catch
                    {
                    }
                }

                #endregion

                #region Site Title
                if (_ProcessAllEvents)
                {
                    try
                    {
                        bool blnEventExists = _EventsToProcess.Contains(9016);

                        if (blnEventExists)
                        {
                            ppSiteTitle cnt = new ppSiteTitle(_RepWeb);

                            cnt.SetContext(_RepPub, _RepWeb, _RepObject);

                            cnt.AddEvent(_RepPub,
                                _RepObject,
                                _RepServers,
                                EventGroupIds.WebEvents,
                                9016,
                                false,
                                true,
                                QueueSetName,
                                EventSettings,
                                ClassificationId);
                        }
                    }
                    catch
                    {
                    }
                }

                #endregion

                #region Site Logo
                if (_ProcessAllEvents)
                {
                    try
                    {
                        // 9020 is handled before 9017 and 9018, so this entity's event is queued
                        // ahead of the two that follow.
                        bool blnEventExists = _EventsToProcess.Contains(9020);

                        if (blnEventExists)
                        {
                            ppSiteLogo cnt = new ppSiteLogo(_RepWeb);

                            cnt.SetContext(_RepPub, _RepWeb, _RepObject);

                            cnt.AddEvent(_RepPub,
                                _RepObject,
                                _RepServers,
                                EventGroupIds.WebEvents,
                                9020,
                                false,
                                true,
                                QueueSetName,
                                EventSettings,
                                ClassificationId);
                        }
                    }
                    catch
                    {
                    }
                }

                #endregion

                #region Welcome Page
                if (_ProcessAllEvents)
                {
                    try
                    {
                        bool blnEventExists = _EventsToProcess.Contains(9017);

                        if (blnEventExists)
                        {
                            ppSiteWelcomePage cnt = new ppSiteWelcomePage(_RepWeb);

                            cnt.SetContext(_RepPub, _RepWeb, _RepObject);

                            cnt.AddEvent(_RepPub,
                                _RepObject,
                                _RepServers,
                                EventGroupIds.WebEvents,
                                9017,
                                false,
                                true,
                                QueueSetName,
                                EventSettings,
                                ClassificationId);
                        }
                    }
                    catch
                    {
                    }
                }

                #endregion

                #region Tree View
                if (_ProcessAllEvents)
                {
                    try
                    {
                        bool blnEventExists = _EventsToProcess.Contains(9018);

                        if (blnEventExists)
                        {
                            ppSiteTreeView cnt = new ppSiteTreeView(_RepWeb);

                            cnt.SetContext(_RepPub, _RepWeb, _RepObject);

                            cnt.AddEvent(_RepPub,
                                _RepObject,
                                _RepServers,
                                EventGroupIds.WebEvents,
                                9018,
                                false,
                                true,
                                QueueSetName,
                                EventSettings,
                                ClassificationId);
                        }
                    }
                    catch
                    {
                    }
                }

                #endregion

                #region Site Theme
                if (_ProcessAllEvents)
                {
                    try
                    {
                        bool blnEventExists = _EventsToProcess.Contains(9019);

                        if (blnEventExists)
                        {
                            ppSiteTheme cnt = new ppSiteTheme(_RepWeb);

                            cnt.SetContext(_RepPub, _RepWeb, _RepObject);

                            cnt.AddEvent(_RepPub,
                                _RepObject,
                                _RepServers,
                                EventGroupIds.WebEvents,
                                9019,
                                false,
                                true,
                                QueueSetName,
                                EventSettings,
                                ClassificationId);
                        }
                    }
                    catch
                    {
                    }
                }

                #endregion

                #endregion
                #region Web Parts
                // Web part pages are queued only when 9030 is requested and the run covers the
                // whole web (_ProcessAllLists).
                _ProcessWebParts = _EventsToProcess.Contains(9030);
                try
                {
                    if (_ProcessWebParts)
                    {
                        Microsoft.SharePoint.SPFile spFile = null;

                        if (_ProcessAllLists)
                        {
                            // SPWeb.Files holds the files in the web's root folder, so pages
                            // inside libraries or subfolders are not visited by this loop.
                            for (int iFile = 0; iFile < spWeb.Files.Count; iFile++)
                            {
                                // The per-file try means a page that fails is skipped and the loop
                                // goes on with the next index.
                                try
                                {
                                    spFile = spWeb.Files[iFile];
                                    QueueFullWebParts(spFile, _RepWeb, QueueSetName, EventSettings, ClassificationId);
                                }
                                catch
                                {
                                }
                                finally
                                {
                                    spFile = null;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

                #endregion

                #region Site Navigation
                if (_ProcessAllEvents || _ListTitle != null || _ListTitle.Length > 0)
                {
                    try
                    {
                        // Navigation is queued only when no specific item id was given.
                        if (_ListItemID < 0)
                        {
                            bool blnEventExists = _EventsToProcess.Contains(9010);

                            if (blnEventExists)
                            {
                                QueueSiteNavigation(
                                    _RepWeb, // Web object
                                    _RepPub,
                                    _RepObject,
                                    _RepServers,
                                    Lorvevex.Replicator.EventGroupIds.WebEvents,
                                    9010,
                                    false,
                                    true,
                                    QueueSetName,
                                    EventSettings,
                                    ClassificationId);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                #endregion
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when the list uses the home page library template, or when PagesList is
        /// given and has the same title as the list. A null PagesList leaves only the template
        /// test. Example: a list titled "Pages" checked against a PagesList titled "Pages" gives
        /// true.
        /// </summary>
        private bool supportedWPListType(Brabefen.Replicator.Entities.ReplicatorListEntity List, Microsoft.SharePoint.SPList PagesList)
        {
            bool isSupportedList = false;
            if (List.GetSPList().BaseTemplate == Microsoft.SharePoint.SPListTemplateType.HomePageLibrary
                || (PagesList != null && PagesList.Title == List.Title))
            {
                isSupportedList = true;
            }
            return isSupportedList;
        }        
        
        /// <summary>
        /// Queues one list-item event, id 9030, for a single web part page. The file's
        /// server-relative URL becomes the event path. Its name becomes both the sub folder and,
        /// after a leading colon, the full name. The containing list is resolved from the file's
        /// item when possible, but the event is queued even if that fails.
        /// </summary>
        private void QueueFullWebParts(
            Microsoft.SharePoint.SPFile WebPartPageFile,
            Web RepWeb,
            string QueueSetName,
            EventSettings EventSettings,
            System.Guid ClassificationId)
        {
            try
            {
                Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity wppe = new Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity();
                wppe.SetWebPartPageFile(RepWeb, WebPartPageFile, 1);

                Microsoft.SharePoint.SPListItem spItem = null;
                Brabefen.Replicator.Entities.ReplicatorListEntity Map_List = null;              
                string ConvertServerList = string.Empty;
                string Path = wppe.GetWebPartPageFile().ServerRelativeUrl;

                if (_RepObject != null)
                {
                    try
                    {
                        // If there is no map or the conversion throws, the server list stays an
                        // empty string.
                        ConvertServerList = ReplicationMapServerCollection.ConvertServerListToString(_RepServers, _RepObject);
                    }
                    catch
                    {
                    }
                }

                string Title = string.Empty;
                string Description = string.Empty;
                // Title is still empty here, so a file named "default.aspx" gives the FullName
                // ":default.aspx".
                string FullName = Title + ":" + wppe.GetWebPartPageFile().Name;
                string SubFolder = wppe.GetWebPartPageFile().Name;

                // No item id is passed; the event carries -1 and relies on the web id, name and
                // path.
                int iFileID = -1;
                System.Guid WebId = RepWeb.SPWeb.ID;
                #region List

                // If reading the item throws, Map_List stays null. If SetSPList throws, the entity
                // exists but holds no list. In both cases the event below is still queued.
                try
                {
                    spItem = wppe.GetWebPartPageFile().Item;
                    Map_List = new Brabefen.Replicator.Entities.ReplicatorListEntity();
                    Map_List.SetSPList(RepWeb, spItem.ParentList);
                }
                catch
                {
                }

                #endregion
                // The web id fills both id positions and SubFolder fills both name positions.
                _RepPub.AddEvent(
                    null,
                    _RepObject,
                    ConvertServerList,
                    RepWeb.SPWeb.Site.ID,
                    RepWeb.Site,
                    RepWeb,
                    Map_List,
                    iFileID,
                    WebId,
                    SubFolder,
                    WebId,
                    SubFolder,
                    FullName,
                    EventGroupIds.ListItemEvents,
                    9030,
                    Path,
                    true,
                    true,
                    QueueSetName,
                    EventSettings,
                    ClassificationId,
                    null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Queues up to three navigation events with the same event id and group. The first is for
        /// the web itself: id -1, the web's GUID and the web's title. The other two are for the
        /// quick launch's parent node and the top navigation bar's parent node: node id, empty GUID
        /// and node title. Each has its own try, so one failing still lets the next be tried. All
        /// three share the server list computed once at the start.
        /// </summary>
        private void QueueSiteNavigation(
            Web Web,
            PublishServer PublishServer,
            ReplicationMap Map,
            List<Server> Servers,
            System.Guid EventGroupId,
            int EventId,
            bool AddIfExists,
            bool ForceAdd,
            string QueueSetName,
            EventSettings EventSettings,
            System.Guid ClassificationId)
        {
            string Title = string.Empty;
            string Description = string.Empty;
            string FullName = string.Empty;
            string SubFolder = string.Empty;
            string ServerList = string.Empty;
            string Oid = string.Empty;
            int iNavID = -1;
            System.Guid oGuid = System.Guid.Empty;

            try
            {
                if (Map != null)
                {
                    try
                    {
                        ServerList = ReplicationMapServerCollection.ConvertServerListToString(Servers, Map);
                    }
                    catch
                    {

                    }
                }

                // Title, description and full name all take the web title. These locals are
                // overwritten for each node below.
                Title = Web.SPWeb.Title;
                Description = Web.SPWeb.Title;
                FullName = Web.SPWeb.Title;
                iNavID = -1;
                oGuid = Web.SPWeb.ID;

                // Passes false in the add-if-exists position; only the quick launch event below
                // passes the caller's AddIfExists.
                _RepPub.AddEvent(
                    null,
                    Map,
                    ServerList,
                    Web.SPWeb.Site.ID,
                    Web.Site,
                    Web,
                    null,
                    iNavID,
                    oGuid,
                    FullName,
                    oGuid,
                    FullName,
                    Description,
                    EventGroupId,
                    EventId,
                    Title,
                    false,
                    ForceAdd,
                    QueueSetName,
                    EventSettings,
                    ClassificationId,
                    null); // Dont use IsQueueExists in QueueFullReplication
            }
            catch
            {
            }

            Microsoft.SharePoint.Navigation.SPNavigationNode spParentNode = null;
            try
            {
                // If the quick launch has no parent node, reading Title throws and only this event
                // is skipped.
                spParentNode = Web.SPWeb.Navigation.QuickLaunch.Parent;
                Title = spParentNode.Title;
                Description = spParentNode.Title;
                FullName = spParentNode.Title;
                iNavID = spParentNode.Id;
                oGuid = System.Guid.Empty;

                _RepPub.AddEvent(
                    null,
                    Map,
                    ServerList,
                    Web.SPWeb.Site.ID,
                    Web.Site,
                    Web,
                    null,
                    iNavID,
                    oGuid,
                    FullName,
                    oGuid,
                    FullName,
                    Description,
                    EventGroupId,
                    EventId,
                    Title,
                    AddIfExists,
                    ForceAdd,
                    QueueSetName,
                    EventSettings,
                    ClassificationId,
                    null); // Dont use IsQueueExists in QueueFullReplication
            }
            catch
            {
            }
            finally
            {
                spParentNode = null;
            }

            Microsoft.SharePoint.Navigation.SPNavigationNode spParentTopNode = null;
            try
            {
                // Same steps for the top navigation bar. It also passes false rather than
                // AddIfExists.
                spParentTopNode = Web.SPWeb.Navigation.TopNavigationBar.Parent;
                Title = spParentTopNode.Title;
                Description = spParentTopNode.Title;
                FullName = spParentTopNode.Title;
                iNavID = spParentTopNode.Id;
                oGuid = System.Guid.Empty;

                _RepPub.AddEvent(
                    null,
                    Map,
                    ServerList,
                    Web.SPWeb.Site.ID,
                    Web.Site,
                    Web,
                    null,
                    iNavID,
                    oGuid,
                    FullName,
                    oGuid,
                    FullName,
                    Description,
                    EventGroupId,
                    EventId,
                    Title,
                    false,
                    ForceAdd,
                    QueueSetName,
                    EventSettings,
                    ClassificationId,
                    null); // Dont use IsQueueExists in QueueFullReplication
            }
            catch
            {
            }
            finally
            {
                spParentTopNode = null;
            }
        }

        #endregion Private Methods

        #region Variables

        /// <summary>
        /// Target servers. Null until QueueFullReplication runs with the license feature enabled.
        /// </summary>
        private List<Server> _RepServers;

        #endregion
    }
}
