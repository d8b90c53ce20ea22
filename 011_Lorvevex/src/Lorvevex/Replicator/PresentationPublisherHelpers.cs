/*
 * Resolves a SharePoint web from a full URL and queues look-and-feel events on a publish server.
 * GetWebByFullUrl cuts the URL at any _layouts segment, finds the site collection through
 * getSiteByURL, turns the remainder into a path relative to that site, and passes it to
 * getChildWebByURL, which opens that subweb under the root web. QueuePPSiteEvent checks a license
 * feature, picks the first replication map that selects the event, lists the package servers that
 * are also in that map, chooses an event group, and adds the event. Any failure while queuing is
 * swallowed so the caller goes on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;
using static Lorvevex.Replicator.SharePointEvents.PPEvent;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Settings;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Events.Interfaces.ReplicationMaps;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.Utilities.Databases;
using Brabefen.Events.Interfaces;
using Brabefen.Entities;
using IReplicationMap = Brabefen.Events.Interfaces.IReplicationMap;

namespace Lorvevex.Replicator
{
    public class PresentationPublisherHelpers
    {

        public const string PP_ASSEMBLY_NAME = "Lorvevex.PresentationPub.dll";
        //Gets the web based on the URL
        public static ReplicatorWebEntity GetWebByFullUrl(ReplicatorWebEntity CurrentWeb, string OrigURL)
        {
            string SiteURL = OrigURL;
            ReplicatorWebEntity webEntity = null;

            // A null or empty URL skips all lookups and returns null.
            if (!String.IsNullOrEmpty(SiteURL))
            {

                // The test is on a lowercased copy, but IndexOf below is case-sensitive, so the
                // cut happens only when "_layouts" is found in that exact case past the first
                // character; a URL ending in /sites/a/_layouts/x.aspx is cut back to end in
                // /sites/a/.
                if (SiteURL.ToLower().Contains("_layouts"))
                {
                    int nLayoutsPos = -1;
                    nLayoutsPos = SiteURL.IndexOf("_layouts");

                    if (nLayoutsPos > 0)
                    {
                        SiteURL = SiteURL.Substring(0, nLayoutsPos);
                    }
                }

                // getSiteByURL either returns a site entity or throws ReplicatorException, and
                // that exception reaches the caller of this method.
                ReplicatorSiteEntity site = getSiteByURL(CurrentWeb, SiteURL,false);

                if (site != null)
                {
                    string WebURL = SiteURL;
                    // Both strings are lowercased before the site URL is removed, so the result is
                    // lowercase; with a site URL ending in /sites/a and a SiteURL ending in
                    // /sites/a/team/, the remainder is "/team/", the leading slash is removed to
                    // give "team/", and getChildWebByURL drops the trailing slash to look up
                    // "team".
                    WebURL = WebURL.ToLower().Replace(site.Url.ToLower(), "");

                    if (WebURL.StartsWith("/"))
                    {
                        WebURL = WebURL.Substring(1, WebURL.Length - 1);
                    }

                    // The relative path is resolved under the site collection's root web, not
                    // under CurrentWeb.
                    webEntity = getChildWebByURL(site, site.GetSPSite().RootWeb, WebURL);
                }

            }
            return webEntity;
        }
        //Gets the site collection based on the URL
        static ReplicatorSiteEntity getSiteByURL(ReplicatorWebEntity Web, string SiteURL, bool MatchUrlExactlyToSC)
        {

            // Tracing runs only when TraceInfo is on, so the string building is skipped otherwise.
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Inbound Work Item", "Start GetSiteByURL - SiteURL=" + SiteURL + " MatchUrlExactlyToSC=" + MatchUrlExactlyToSC.ToString());
            }

            ReplicatorSiteEntity Site = null;
            SPSite thisSite = null;

                string BaseURL = SiteURL;

                // Only the first 128 characters of the URL are used to look up the site
                // collection.
                if (BaseURL.Length > 128)
                {
                    BaseURL = BaseURL.Substring(0, 128);
                }


                // The lookup goes through the web application of the passed web, so the URL must
                // name a site collection in that same web application.
                thisSite = Web.GetSPWeb().Site.WebApplication.Sites[BaseURL];
                if (thisSite == null)
                {
                    throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("CANT_FIND_DESTINATION_SITE_COLLECTION", SiteURL), false, false);
                }
                // The SPSite is disposed when this block ends, which is after it has been handed
                // to SetSPSite below.
                using (thisSite)
                {
                    Guid SiteID = Guid.Empty;
                    string SiteUrlUpper = SiteURL.ToUpper();
                    // If SiteURL is not an absolute URI the Uri constructor throws and the catch
                    // keeps the uppercased full string. Otherwise only the uppercased path is
                    // kept, for example "/SITES/A/TEAM/".
                    try
                    {
                        System.Uri uSiteURL = new Uri(SiteURL);

                        SiteUrlUpper = uSiteURL.AbsolutePath.ToUpper();
                    }
                    catch
                    {
                    }
                    // A leading slash is added and "%20" is turned into a space so the path is in
                    // the same form as SPSite.ServerRelativeUrl for the comparison below.
                    if (!SiteUrlUpper.StartsWith("/"))
                        SiteUrlUpper = "/" + SiteUrlUpper;
                    if (SiteUrlUpper.Contains("%20"))
                        SiteUrlUpper = SiteUrlUpper.Replace("%20", " ");


                    String siteUrl = String.Empty;
                    if (thisSite != null)
                    {
                        siteUrl = thisSite.ServerRelativeUrl.ToUpper();
                    }
                    // With exact matching, the server-relative URL must equal the path. Otherwise
                    // the path need only start with it, so "/SITES/A/TEAM/" matches a site at
                    // "/SITES/A".
                    if (MatchUrlExactlyToSC)
                    {
                        //Check if SC URL and passed URL match exactly         
                        if (siteUrl.ToUpper() == SiteUrlUpper)
                        {
                            SiteID = thisSite.ID;
                        }
                    }
                    else
                    {
                        if (SiteUrlUpper.StartsWith(siteUrl))
                        {
                            SiteID = thisSite.ID;
                        }
                    }

                    // The site entity is built from the found SPSite whichever match branch ran,
                    // and it is parented to the passed web's site's parent entity.
                    Site = new ReplicatorSiteEntity();
                    Site.SetSPSite(Web.ParentSite.ParentEntity, thisSite);

                   
                }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Inbound Work Item", "End GetSiteByURL");
            }

            return Site;
        }
        // Gets the web based on the URL
        static ReplicatorWebEntity getChildWebByURL(ReplicatorSiteEntity ParentSite, SPWeb RootWeb, string WebURL)
        {

            // The root web is wrapped first so that the subweb entity built below has it as its
            // parent.
            ReplicatorWebEntity PublishingSite = new ReplicatorWebEntity();
            PublishingSite.SetSPWeb(ParentSite, RootWeb);

            SPWeb SubWeb = null;
            Guid WebID = Guid.Empty;
            try
            {
                // A trailing slash is dropped so "team/" is looked up as "team".
                if (WebURL.EndsWith("/"))
                {
                    WebURL = WebURL.Substring(0, WebURL.Length - 1);
                }

                // Reading Title right after the lookup touches the web inside the try, so a
                // failure there goes through the catch below.
                SubWeb = RootWeb.Webs[WebURL];

                string sTest = SubWeb.Title;
            }
            catch
            {
                // If the lookup fails, SubWeb is closed and the error is passed on to the caller.
                if (SubWeb != null)
                {
                    SubWeb.Close();
                    SubWeb = null;
                }
                throw;
            }
            ReplicatorWebEntity _web = null;
            // The catch always rethrows, so reaching here means the lookup succeeded and a web
            // entity is returned.
            if (SubWeb != null)
            {
                _web = new ReplicatorWebEntity();
                _web.SetSPWeb(PublishingSite, SubWeb);

            }

            return _web;
        }

        /// <summary>
        /// Queues a Site Event.
        /// </summary>
        /// <param name="web"></param>
        /// <param name="Connection"></param>
        /// <param name="PPEvent"></param>
        /// <param name="EventSettings"></param>
        /// <param name="Classification"></param>
        public static void QueuePPSiteEvent(Web web, PackageConnection Connection, SharePointEvents.PPEvent.LookAndFeelEvents PPEvent, EventSettings EventSettings, IClassification Classification)
        {

            
            // The outer try also covers the license check itself, so an exception there is
            // swallowed as well.
            try
            {
                // Check that the License feature is enabled
                if (web.Replicator.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.SharepointLookAndFeelSupport))
                {
                    // Any exception in here, including a null Connection, package or
                    // Classification, is caught, and the event is then not queued.
                    try
                    {
                        // For the Lorvevex.PresentationPub module to be installed a Site must have an EventMap. 
                        ReplicationMap thisRepMap = null;

                        // Every map for the web's entity is fetched; the loop takes the first one
                        // whose selected events include this event, found by the enum value cast
                        // to int.
                        ICollection<IReplicationMap> repMaps = web.PublishServer.Connection.FetchMapsByEntityContainer(web.Entity);
                        // Check if any give replication map has an event which references the required PPEvent. 
                        // Any will do.
                        foreach (ReplicationMap repMap in repMaps)
                        {
                            IReplicationMapEvent repMapEvent = null;
                            // A map that does not select the event gives null and the loop moves
                            // on; if no map selects it, nothing is queued.
                            repMapEvent = repMap.SelectedEvents.GetEventByID((int)PPEvent);

                            if (repMapEvent != null)
                            {
                                thisRepMap = repMap;
                                break;
                            }
                        }


                        // If we have an EVentMap we can proceed...
                        if (thisRepMap != null)
                        {
                            // Gets the EventType
                            int _EventType = (int)PPEvent;

                            // Build the Server Ids from the Package
                            string BlankServers = string.Empty;
                            // The server list is comma-terminated: package servers with IDs 3 and
                            // 7 that are both in the chosen map give "3,7,". Errors for one server
                            // are ignored so the remaining servers are still checked.
                            foreach (Server PublicationServer in Connection.Package.SpecificServers)
                            {
                                try
                                {
                                    if (PublicationServer != null)
                                    {
                                        try
                                        {
                                            // Only servers that belong to the chosen map are
                                            // listed, so package servers outside that map get no
                                            // entry.
                                            if (thisRepMap.Servers.Contains(PublicationServer))
                                            {
                                                BlankServers += PublicationServer.ServerID.ToString();
                                                BlankServers += ",";
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }

                            // Determine the correct Event Group Id
                            Guid eventGroupId = EventGroupIds.WebEvents;

                            // Web events is the default group. The three list events use the list
                            // group, listItemUpdated uses the list item group, and any other value
                            // stays in the web group.
                            switch (_EventType)
                            {
                                case ((int)SharePointEvents.PPEvent.LookAndFeelEvents.listCreated):
                                case ((int)SharePointEvents.PPEvent.LookAndFeelEvents.listUpdated):
                                case ((int)SharePointEvents.PPEvent.LookAndFeelEvents.listDeleted):
                                    eventGroupId = EventGroupIds.ListEvents;
                                    break;
                                case ((int)SharePointEvents.PPEvent.LookAndFeelEvents.listItemUpdated):
                                    eventGroupId = EventGroupIds.ListItemEvents;
                                    break;
                            }

                            // Queues the Event.
                            web.PublishServer.AddEvent
                                (null,
                                null,
                                BlankServers,
                                web.SPWeb.Site.ID,
                                web.Site,
                                web,
                                null,
                                -1,
                                web.SPWeb.ID,
                                web.SPWeb.Title,
                                web.SPWeb.ID,
                                web.SPWeb.Title,
                                web.SPWeb.Title,
                                eventGroupId,
                                _EventType,
                                web.SPWeb.Title,
                                true,
                                false,
                                false,
                                Connection.Package.QueueSetName,
                                string.Empty,
                                EventSettings,
                                Classification.InternalId,
                                null
                                );
                        }   //if(thisRepMap != null)
                    }
                    catch
                    {
                        // Do nothing, we will allow the replicator to continue with the other Site collections.
                    }
                }   //if (web.Replicator.License.IsEnabledFeature(Lorvevex.Common.LicenseFeatureType.SharepointLookAndFeelSupport))
            }
            catch
            {
                // Do nothing, we will allow the replicator to continue with the other Site collections.
            }

        }
    }
}
