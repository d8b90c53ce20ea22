/*
 * Extension methods that connect replicator entities to SharePoint server objects for URLs, HTML
 * page links, list views, webs, aggregation calendars and web part page files. URLs are split at
 * the source with buildRelativeUrl, using the web application's alternate access mappings to
 * record a zone and zone index. At the destination they are rewritten with updateRelativeUrl
 * (through fixSiteUrl) and rebuilt by updateAbsoluteUrl from that zone and index. Calendar
 * settings XML is parsed by LoadCalendars into a calendars → calendar → settings entity tree, and
 * UpdateCalendars later rewrites the matching XML nodes. Each calendar method reaches its web by
 * casting up the ParentEntity chain (settings → calendar → calendars → view → list → web), so
 * parents must be set before Load or Update runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using Brabefen;

namespace Brabefen.EntityOperations.SOM
{
    public static partial class ExtensionMethods
    {
        #region Url Extension Methods
        /// <summary>
        /// Fills RelativeUrl, UrlZone and UrlZoneIndex from Url. For absolute URLs that match an
        /// alternate access mapping, the site URL is replaced with the mapping URL plus the site
        /// collection path before the prefix is stripped. An empty or null Url leaves the entity
        /// untouched.
        /// </summary>
        private static void buildRelativeUrl(SPUrlEntity UrlEntity)
        {
            var ParentWeb = UrlEntity.ParentWeb;
            string siteUrl = GetSPWeb(ParentWeb).Site.Url;
            if (!string.IsNullOrEmpty(UrlEntity.Url))
            {
                // Both "http" and "https" URLs match, in any case. A URL without the prefix keeps
                // whatever IsAbsoluteUrl was already set.
                if (UrlEntity.Url.StartsWith("HTTP", StringComparison.OrdinalIgnoreCase))
                    UrlEntity.IsAbsoluteUrl = true;

                string alternateUrlmatch = String.Empty;

                if (UrlEntity.IsAbsoluteUrl)
                {
                    SPUrlZone spUrlZone = SPUrlZone.Default;
                    Int32 UrlZoneIndex = 0;

                    // Starts from SPUrlZone.Default, index 0 and an empty match, which are kept
                    // when no mapping prefixes the URL.
                    checkAlternateUrlMatch(GetSPWeb(ParentWeb).Site.WebApplication, UrlEntity.Url, ref spUrlZone, ref UrlZoneIndex, ref alternateUrlmatch);

                    if (!string.IsNullOrEmpty(alternateUrlmatch))
                    {
                        siteUrl = alternateUrlmatch;
                        UrlEntity.UrlZone = (int)spUrlZone;
                        UrlEntity.UrlZoneIndex = UrlZoneIndex;

                        // A root site collection has server-relative URL "/", of length 1, so
                        // nothing is appended for it.
                        if (GetSPWeb(ParentWeb).Site.ServerRelativeUrl.Length > 1)
                        {
                            string subWebUrl = GetSPWeb(ParentWeb).Site.ServerRelativeUrl;
                            if (GetSPWeb(ParentWeb).Site.ServerRelativeUrl.StartsWith("/") && siteUrl.EndsWith("/"))
                                subWebUrl = subWebUrl.Remove(0, 1);

                            siteUrl += subWebUrl;
                        }
                    }
                }

                // URLs that do not start with siteUrl, such as server-relative
                // "/sites/x/page.aspx" or links to other hosts, are kept whole as the relative
                // URL.
                if ((UrlEntity.Url.IndexOf(siteUrl, StringComparison.OrdinalIgnoreCase)) != 0)
                {
                    UrlEntity.RelativeUrl = UrlEntity.Url;
                }
                else
                {
                    string subWebUrl = GetSPWeb(ParentWeb).Site.RootWeb.ServerRelativeUrl;
                    if (string.Compare(subWebUrl, "/", StringComparison.Ordinal) == 0)
                    {
                        UrlEntity.RelativeUrl = ensureUrlStartsWithSlash(UrlEntity.Url.Substring(siteUrl.Length));
                    }
                    else
                    {
                        int subWebUrlIndex = UrlEntity.Url.IndexOf(subWebUrl, StringComparison.OrdinalIgnoreCase);
                        UrlEntity.RelativeUrl = ensureUrlStartsWithSlash(UrlEntity.Url.Substring(subWebUrlIndex));
                    }
                }

                // A mapping matched but the result is still absolute, meaning the URL lies outside
                // the site collection path on the same host. The mapping URL is removed so that
                // only the path remains.
                if (!string.IsNullOrEmpty(alternateUrlmatch) && UrlEntity.RelativeUrl.ToUpper().StartsWith("HTTP"))
                    UrlEntity.RelativeUrl = UrlEntity.Url.Replace(alternateUrlmatch, "");
            }
        }

        /// <summary>
        /// Returns "/" for null or empty input, and otherwise guarantees a leading slash, for
        /// example "Pages/a.aspx" becomes "/Pages/a.aspx".
        /// </summary>
        internal static string ensureUrlStartsWithSlash(string beforeUrl)
        {
            if (string.IsNullOrEmpty(beforeUrl))
            {
                return "/";
            }

            if (!beforeUrl.StartsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                return "/" + beforeUrl;
            }

            return beforeUrl;
        }

        /// <summary>
        /// Finds the first alternate URL that prefixes Url, case-insensitively, and reports its
        /// zone and the URL as matched. UrlZoneIndex counts how many entries up to and including
        /// the match share that zone. For [Default, Intranet, Intranet] with the third matching,
        /// the index is 2. When the first entry matches, zoneList holds one item and the index
        /// stays 0.
        /// </summary>
        private static void checkAlternateUrlMatch(SPWebApplication SPWebApplication, string Url, ref SPUrlZone spUrlZone, ref Int32 UrlZoneIndex, ref string alternateUrlmatch)
        {
            SPAlternateUrlCollection alternateUrlCollection = SPWebApplication.AlternateUrls;
            // Only the index is reset here. spUrlZone and alternateUrlmatch keep the caller's
            // values when nothing matches.
            UrlZoneIndex = 0;

            bool altUrlFound = false;
            ArrayList zoneList = new ArrayList();

            foreach (SPAlternateUrl alternateUrl in alternateUrlCollection)
            {
                string altUrl = alternateUrl.Uri.ToString();
                // Zones are collected only up to the matching entry because the loop breaks there,
                // so the count reflects position within the zone.
                zoneList.Add(alternateUrl.UrlZone);

                if (Url.EndsWith("/"))
                {
                    if (!altUrl.EndsWith("/"))
                        altUrl += "/";
                }
                else
                {
                    if (altUrl.EndsWith("/"))
                        altUrl = altUrl.Substring(0, altUrl.Length - 1);
                }

                if (Url.IndexOf(altUrl, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    spUrlZone = alternateUrl.UrlZone;
                    alternateUrlmatch = altUrl;
                    altUrlFound = true;
                    break;
                }
            }

            if (altUrlFound && zoneList.Count > 1)
            {
                foreach (SPUrlZone zone in zoneList)
                {
                    if (zone == spUrlZone)
                        UrlZoneIndex = UrlZoneIndex + 1;
                }
            }
        }

        /// <summary>
        /// Snapshots the web application's alternate URLs. The Hashtable keeps only the first URI
        /// per zone, while AlternateUrlListing keeps every zone/URI pair in collection order,
        /// duplicates included.
        /// </summary>
        private static void saveAlternateUrls(SPUrlEntity UrlEntity)
        {
            SPWebApplication spWebApplication = GetSPWeb(UrlEntity.ParentWeb).Site.WebApplication;
            UrlEntity.AlternateUrls = new Hashtable();
            UrlEntity.AlternateUrlListing = new List<KeyValuePair<SPUrlZone, string>>();
            foreach (SPAlternateUrl alternateUrl in spWebApplication.AlternateUrls)
            {
                SPUrlZone urlZone = alternateUrl.UrlZone;
                string uri = alternateUrl.Uri.ToString();
                if (!UrlEntity.AlternateUrls.ContainsKey(urlZone))
                    UrlEntity.AlternateUrls.Add(urlZone, uri);

                UrlEntity.AlternateUrlListing.Add(new KeyValuePair<SPUrlZone, string>(urlZone, uri));
            }
        }

        /// <summary>
        /// Rewrites RelativeUrl for the destination web through fixSiteUrl, using the recorded
        /// source site-relative URL and source root web URL. It also records the destination root
        /// web URL when a parent web exists.
        /// </summary>
        private static void updateRelativeUrl(SPUrlEntity UrlEntity)
        {
            string UpdatedUrl = UrlEntity.RelativeUrl;
            UpdatedUrl = fixSiteUrl(UrlEntity.ParentWeb, UpdatedUrl, UrlEntity.SourceServerSiteRelativeUrl, UrlEntity.SourceRootWebUrl);

            if (UrlEntity.ParentWeb != null)
            {
                UrlEntity.RootWebUrl = GetSPWeb(UrlEntity.ParentWeb).Site.RootWeb.Url;
            }

            UrlEntity.RelativeUrl = UpdatedUrl;
        }

        /// <summary>
        /// Builds AbsoluteUrl from RelativeUrl. A value that already parses as an absolute Uri is
        /// kept in Uri.ToString form. A null RelativeUrl yields a null AbsoluteUrl.
        /// </summary>
        private static void updateAbsoluteUrl(SPUrlEntity UrlEntity)
        {
            var ParentWeb = UrlEntity.ParentWeb;
            string current = UrlEntity.RelativeUrl;
            if (current != null)
            {
                Uri uri = null;
                bool isUri = true;
                try
                {
                    uri = new Uri(current);
                }
                catch (UriFormatException)
                {
                    isUri = false;
                }

                if (!isUri)
                {
                    // Host-header site collections use their own site URL as the base instead of
                    // the web application's mappings.
                    if (UrlEntity.ParentWeb.ParentSite.HostHeaderUrl)
                    {
                        uri = new Uri(new Uri(UrlEntity.ParentWeb.ParentSite.Url, UriKind.Absolute), current);
                    }
                    else
                    {
                        // The Default zone response URL is the base unless a non-default zone was
                        // recorded and the web application has more than one alternate URL.
                        string altUrl = GetSPWeb(ParentWeb).Site.WebApplication.AlternateUrls.GetResponseUrl(SPUrlZone.Default).Uri.ToString();
                        if (UrlEntity.UrlZone != (Int32)SPUrlZone.Default && GetSPWeb(ParentWeb).Site.WebApplication.AlternateUrls.Count > 1)
                        {
                            SPAlternateUrlCollection alternateUrlCollection = GetSPWeb(ParentWeb).Site.WebApplication.AlternateUrls;
                            int zoneMatches = 0;
                            foreach (SPAlternateUrl alternateUrl in alternateUrlCollection)
                            {
                                if ((Int32)alternateUrl.UrlZone == UrlEntity.UrlZone)
                                {
                                    altUrl = alternateUrl.Uri.ToString();
                                    // Index 0 or 1 selects the first URL of the zone. Index n
                                    // above 1 selects the nth URL of the zone. For zone Intranet
                                    // and index 2 over [Default a, Intranet b, Intranet c], b
                                    // counts 1 and c counts 2, so c is used. With fewer than n
                                    // entries, the last URL of the zone remains.
                                    if (UrlEntity.UrlZoneIndex <= 1)
                                        break;
                                    else
                                    {
                                        zoneMatches++;
                                        if (UrlEntity.UrlZoneIndex == zoneMatches)
                                            break;
                                    }
                                }
                            }
                        }

                        uri = new Uri(new Uri(altUrl), current);
                    }
                }
                current = uri.ToString();
            }
            UrlEntity.AbsoluteUrl = current;
        }

        /// <summary>
        /// Resolves the entity's SPWeb and delegates to the SPWeb overload.
        /// </summary>
        public static string fixSiteUrl(this ReplicatorWebEntity Web, string CurrentUrl, string sourceWebRelativeUrl, string sourceWebRootUrl)
        {
            return fixSiteUrl(GetSPWeb(Web), CurrentUrl, sourceWebRelativeUrl, sourceWebRootUrl);
        }

        /// <summary>
        /// Rewrites a relative URL that starts with the source web path so that it starts with the
        /// destination web path instead. URLs containing "HTTP" anywhere, case-insensitively, are
        /// not rewritten by path. When the two web paths are equal ignoring case, the URL passes
        /// through unchanged.
        /// </summary>
        internal static string fixSiteUrl(SPWeb spWeb, string CurrentUrl, string sourceWebRelativeUrl, string sourceWebRootUrl)
        {
            //Update Home URLs when web is moved to top level of migration - if it differs

            string strReturnValue = CurrentUrl;
            string FixedURL = CurrentUrl;
            string DestinationWebRelativeURL = spWeb.ServerRelativeUrl;

            // Absolute URLs skip the path rewrite but can still get the root URL replacement
            // below.
            if (!CurrentUrl.ToUpper().Contains("HTTP"))
            {
                if (sourceWebRelativeUrl.ToUpper() != DestinationWebRelativeURL.ToUpper())
                {
                    //fix URL
                    string subWebUrl = string.Empty;
                    if (sourceWebRelativeUrl != null && sourceWebRelativeUrl.Length > 0 && sourceWebRelativeUrl.ToUpper() != DestinationWebRelativeURL.ToUpper())
                    {
                        subWebUrl = DestinationWebRelativeURL;
                        if (CurrentUrl != null && CurrentUrl.Length > 0)
                        {
                            // A leading slash is added so the prefix test compares like with like.
                            if (!CurrentUrl.StartsWith("/"))
                                CurrentUrl = "/" + CurrentUrl;

                            // The source path must end at a segment boundary. "/sites/a" matches
                            // "/sites/a" and "/sites/a/page" but not "/sites/ab/page".
                            if (CurrentUrl.StartsWith(sourceWebRelativeUrl) &&
                                (sourceWebRelativeUrl.EndsWith("/") || CurrentUrl.Length == sourceWebRelativeUrl.Length || CurrentUrl[sourceWebRelativeUrl.Length] == '/'))
                            {
                                // A source path of "/" strips nothing, so the whole URL is
                                // appended under the destination path.
                                if (sourceWebRelativeUrl.Length > 1)
                                {
                                    int sourceWebUrlIndex = CurrentUrl.IndexOf(sourceWebRelativeUrl);
                                    // The slash is appended so that stripping also removes the
                                    // separator, and the lengths below count it.
                                    if (!sourceWebRelativeUrl.EndsWith("/"))
                                        sourceWebRelativeUrl += "/";

                                    if (sourceWebUrlIndex > -1)
                                    {
                                        // Example: source "/sites/old" and current
                                        // "/sites/old/Lists/Tasks" leave "Lists/Tasks". When
                                        // current equals the source without its trailing slash
                                        // (length one less), or with it (equal length), the
                                        // remainder is empty.
                                        if (CurrentUrl.Length - sourceWebRelativeUrl.Length > 0)
                                            CurrentUrl = CurrentUrl.Substring(sourceWebRelativeUrl.Length, CurrentUrl.Length - sourceWebRelativeUrl.Length);
                                        else if (CurrentUrl.Length - sourceWebRelativeUrl.Length + 1 == 0)
                                            CurrentUrl = string.Empty;
                                        else
                                            CurrentUrl = CurrentUrl.Substring(sourceWebRelativeUrl.Length, CurrentUrl.Length - sourceWebRelativeUrl.Length);
                                    }

                                    if (!CurrentUrl.StartsWith("/"))
                                        CurrentUrl = "/" + CurrentUrl;
                                }

                                // Continuing the example, destination "/sites/new" gives
                                // "/sites/new/Lists/Tasks". The trailing slash is then made to
                                // match the original input.
                                FixedURL = subWebUrl + CurrentUrl;

                                if (strReturnValue.EndsWith("/"))
                                {
                                    if (!FixedURL.EndsWith("/"))
                                        FixedURL += "/";
                                }
                                else
                                {
                                    if (FixedURL.EndsWith("/"))
                                        FixedURL = FixedURL.Substring(0, FixedURL.Length - 1);

                                }
                            }

                            // Collapses doubled slashes, for example destination "/" plus "/Lists"
                            // gives "//Lists", which becomes "/Lists".
                            FixedURL = FixedURL.Replace("//", "/");
                        }
                    }
                }
            }

            // For URLs with a query string, every occurrence of the source root web URL, including
            // inside parameters, is replaced by the destination root web URL. The replacement is
            // case-sensitive.
            if (!string.IsNullOrEmpty(FixedURL) &&
                !string.IsNullOrEmpty(sourceWebRootUrl) &&
                FixedURL.Contains("?"))
                FixedURL = FixedURL.Replace(sourceWebRootUrl, spWeb.Site.RootWeb.Url);

            return FixedURL;
        }
        #endregion

        #region PageUrlFieldsEntity Extension Methods

        /// <summary>
        /// The HTML is stored before parsing because loadPageUrlsFromHtml reads it back from the
        /// entity.
        /// </summary>
        public static void SetHtmlString(this Brabefen.Replicator.Entities.LookAndFeel.PageUrlFieldsEntity PageUrlFieldsEntity, string HtmlString)
        {
            PageUrlFieldsEntity.HtmlString = HtmlString;
            //load page urls from the html string
            loadPageUrlsFromHtml(PageUrlFieldsEntity);
        }

        /// <summary>
        /// Rebuilds PageUrls from scratch on each call. Every URL string found by HtmlParser
        /// becomes an SPUrlEntity parented to the page's web and is passed to SetUrl.
        /// </summary>
        private static void loadPageUrlsFromHtml(Brabefen.Replicator.Entities.LookAndFeel.PageUrlFieldsEntity PageUrlFieldsEntity)
        {
            Lorvevex.Replicator.Utilities.Html.HtmlParser htmlParser = new Lorvevex.Replicator.Utilities.Html.HtmlParser(PageUrlFieldsEntity.HtmlString);
            ArrayList urls = htmlParser.GetPageUrls();

            PageUrlFieldsEntity.PageUrls = new List<SPUrlEntity>();
            foreach (string url in urls)
            {
                // A URL that throws during SetUrl is skipped silently, so one bad link does not
                // stop the rest from loading.
                try
                {
                    SPUrlEntity suEntity = new SPUrlEntity();
                    suEntity.ParentEntity = PageUrlFieldsEntity.ParentWeb;
                    SetUrl(suEntity, url);
                    if (suEntity != null)
                        PageUrlFieldsEntity.PageUrls.Add(suEntity);
                }
                catch { }
            }
        }

        /// <summary>
        /// Re-parents each stored URL to the current web, runs UpdateUrl, and replaces every
        /// occurrence of the original URL in HtmlString with its ContextUrl. Replacements run in
        /// list order on the progressively edited string. When PageUrls is null the HTML is
        /// returned unchanged.
        /// </summary>
        public static void UpdateUrls(this Brabefen.Replicator.Entities.LookAndFeel.PageUrlFieldsEntity PageUrlFieldsEntity, ref string HtmlString)
        {
            if (PageUrlFieldsEntity.PageUrls != null)
            {
                foreach (SPUrlEntity suEntity in PageUrlFieldsEntity.PageUrls)
                {
                    suEntity.ParentEntity = PageUrlFieldsEntity.ParentWeb;
                    UpdateUrl(suEntity);
                    if (!suEntity.Url.Equals(suEntity.ContextUrl))
                        HtmlString = HtmlString.Replace(suEntity.Url, suEntity.ContextUrl);
                }
            }
        }
        #endregion

        #region ViewEntity Extension Methods

        /// <summary>
        /// Returns null when no platform object is attached, and throws InvalidCastException when
        /// the attached object is not an SPView.
        /// </summary>
        public static SPView GetSPView(this Brabefen.Replicator.Entities.LookAndFeel.ViewEntity ViewEntity)
        {
            SPView spView = null;
            if (ViewEntity.PlatformEntity != null)
            {
                if (ViewEntity.PlatformEntity is SPView)
                    spView = (SPView)ViewEntity.PlatformEntity;
                else
                    throw new InvalidCastException();
            }
            return spView;
        }

        /// <summary>
        /// PlatformEntity is always assigned, even to null. Parent and list details are filled only
        /// for a real view. List title and ID come from ParentList when supplied, and otherwise
        /// from the view's own SharePoint list.
        /// </summary>
        public static void SetSPView(this Brabefen.Replicator.Entities.LookAndFeel.ViewEntity ViewEntity, ReplicatorListEntity ParentList, SPView SPView)
        {
            ViewEntity.PlatformEntity = SPView;
            if (SPView != null)
            {
                ViewEntity.ParentEntity = ParentList;
                if (ParentList != null)
                {
                    ViewEntity.ParentListTitle = ParentList.Title;
                    ViewEntity.ParentListId = ParentList.EntityId;
                }
                else
                {
                    ViewEntity.ParentListTitle = SPView.ParentList.Title;
                    ViewEntity.ParentListId = SPView.ParentList.ID;
                }
                loadSPView(ViewEntity, SPView);
            }
        }

        /// <summary>
        /// Copies title, ID and server-relative URL from the SharePoint view into the entity.
        /// </summary>
        private static void loadSPView(Brabefen.Replicator.Entities.LookAndFeel.ViewEntity ViewEntity, SPView SPView)
        {
            ViewEntity.EntityName = SPView.Title;
            ViewEntity.Id = SPView.ID;
            ViewEntity.ServerRelativeUrl = SPView.ServerRelativeUrl;
        }

        /// <summary>
        /// Saves the view and then reloads the entity fields so they reflect the saved view. It
        /// does nothing when no SPView is attached.
        /// </summary>
        public static void Update(this Brabefen.Replicator.Entities.LookAndFeel.ViewEntity ViewEntity)
        {
            if (ViewEntity.PlatformEntity is SPView)
            {
                (ViewEntity.PlatformEntity as SPView).Update();
                loadSPView(ViewEntity, ViewEntity.PlatformEntity as SPView);
            }
        }

        /// <summary>
        /// Fetches a fresh copy of the view from its list by ID and reattaches it with SetSPView. A
        /// view whose ID is Guid.Empty is left as is.
        /// </summary>
        public static void Refresh(this Brabefen.Replicator.Entities.LookAndFeel.ViewEntity ViewEntity)
        {
            if (ViewEntity.PlatformEntity is SPView)
            {
                SPView spView = ViewEntity.PlatformEntity as SPView;

                if (spView.ID != Guid.Empty)
                {
                    spView = spView.ParentList.Views[spView.ID];
                    SetSPView(ViewEntity, ViewEntity.ParentList, spView);
                }
            }
        }

        #endregion

        #region WebEntity Extension Methods

        /// <summary>
        /// Closes the attached SPWeb and reopens it by EntityId from the same site collection
        /// inside an elevated-privileges block. The reopened web, captured by the delegate, is what
        /// loadWeb receives.
        /// </summary>
        public static void Refresh(this ReplicatorWebEntity WebEntity)
        {
            if (WebEntity.PlatformEntity is SPWeb)
            {
                SPWeb web = (SPWeb)WebEntity.PlatformEntity;
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    if (web != null)
                        web.Close();
                    web = web.Site.OpenWeb(WebEntity.EntityId);
                    try
                    {
                        web.AllowUnsafeUpdates = true;
                    }
                    catch
                    {
                        //we can't get escalated privileges on the source
                    }
                });
                loadWeb(WebEntity, web);
            }
        }

        public static void Refresh(this ReplicatorWebEntity WebEntity, ReplicatorUserEntity User)
        {
            // The site ID is read first because the SPSite may be closed and reopened by that ID
            // inside the delegate.
            Guid existingSiteId = WebEntity.ParentSite.EntityId;
            SPSite spSite = GetSPSite(WebEntity.ParentSite);
            // An SPSite built inside this block without a user token carries the elevated identity
            // and is used after the block as well.
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                if (spSite != null && spSite.RootWeb != null && spSite.SystemAccount != null)
                {
                    // When the root web has no current user, or that user's login differs from
                    // User.EntityName, the site is reopened with User's token. If that fails, it
                    // falls back to opening by ID alone.
                    if (spSite.RootWeb.CurrentUser == null || (User != null && spSite.RootWeb.CurrentUser.LoginName != User.EntityName))
                    {
                        if (spSite != null)
                        {
                            spSite.Close();
                            spSite = null;
                        }
                        try
                        {
                            var user = GetSPUser(User);
                            spSite = new SPSite(existingSiteId, user.UserToken);
                        }
                        catch
                        {
                            if (spSite != null) { }
                            else
                                spSite = new SPSite(existingSiteId);
                        }

                        // This return leaves only the delegate, so the web is still opened below.
                        return;
                    }
                }
                // When the current user already matches, the site is still reopened with User's
                // token. A failure leaves spSite as it was.
                try
                {
                    var user = GetSPUser(User);
                    spSite = new SPSite(existingSiteId, user.UserToken);
                }
                catch
                {
                }
            });
            // PlatformEntity and loadWeb each receive their own SPWeb from separate OpenWeb calls.
            WebEntity.PlatformEntity = spSite.OpenWeb(WebEntity.EntityId);
            loadWeb(WebEntity, spSite.OpenWeb(WebEntity.EntityId));
        }
        #endregion

        #region ViewEntity Delete Extension Methods

        /// <summary>
        /// Deletes the view by ID through the parent list's view collection and then clears
        /// PlatformEntity. Later Update, Refresh or Delete calls become no-ops.
        /// </summary>
        public static void Delete(this Brabefen.Replicator.Entities.LookAndFeel.ViewEntity ViewEntity)
        {
            if (ViewEntity.PlatformEntity is SPView)
            {
                GetViews(ViewEntity.ParentList).Delete((ViewEntity.PlatformEntity as SPView).ID);
                ViewEntity.PlatformEntity = null;
            }
        }
        #endregion

        #region AggregationCalendarsEntity Extension Methods
        /// <summary>
        /// The settings string is stored on the entity so that UpdateCalendars can reparse the same
        /// XML later. Calendars is replaced only when the string is non-empty. Malformed XML throws
        /// from LoadXml.
        /// </summary>
        public static void LoadCalendars(this Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarsEntity AggregationCalendarsEntity, string CalendarSettings)
        {
            // The cast requires this entity's parent to be a ViewEntity, which the calendar
            // methods also rely on to reach the web.
            var webView = (Brabefen.Replicator.Entities.LookAndFeel.ViewEntity)AggregationCalendarsEntity.ParentEntity;
            AggregationCalendarsEntity.CalendarSettings = CalendarSettings;
            if (!string.IsNullOrEmpty(AggregationCalendarsEntity.CalendarSettings))
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(AggregationCalendarsEntity.CalendarSettings);
                XmlNodeList calendarNodeList = xDoc.SelectNodes("/AggregationCalendars/AggregationCalendar");
                AggregationCalendarsEntity.Calendars = new ArrayList();
                foreach (XmlNode calendarNode in calendarNodeList)
                {
                    Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarEntity aggregationCalendarEntity = new Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarEntity();
                    // The parent must be set before LoadCalendar, which walks the ParentEntity
                    // chain up to the list's web.
                    aggregationCalendarEntity.ParentEntity = AggregationCalendarsEntity;
                    LoadCalendar(aggregationCalendarEntity, calendarNode);
                    AggregationCalendarsEntity.Calendars.Add(aggregationCalendarEntity);
                }
            }
        }

        /// <summary>
        /// Reparses the XML stored by LoadCalendars, not the incoming ref value. It locates each
        /// SharePoint calendar's node by its Id attribute and rewrites that node. The whole
        /// document is written to CalendarSettings after each match. If nothing matches, the ref
        /// argument keeps its original value.
        /// </summary>
        public static void UpdateCalendars(this Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarsEntity AggregationCalendarsEntity, ref string CalendarSettings)
        {
            var webView = (Brabefen.Replicator.Entities.LookAndFeel.ViewEntity)AggregationCalendarsEntity.ParentEntity;

            if (!string.IsNullOrEmpty(AggregationCalendarsEntity.CalendarSettings))
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(AggregationCalendarsEntity.CalendarSettings);
                XmlNodeList calendarNodeList = xDoc.SelectNodes("/AggregationCalendars/AggregationCalendar");
                foreach (Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarEntity aggregationCalendarEntity in AggregationCalendarsEntity.Calendars)
                {
                    if (aggregationCalendarEntity.IsSharePoint)
                    {
                        string calendarToFind = "/AggregationCalendars/AggregationCalendar[@Id='" + aggregationCalendarEntity.Id + "']";
                        XmlNodeList nodeList = xDoc.SelectNodes(calendarToFind);
                        // Only the first node with a matching Id is updated.
                        if (nodeList.Count > 0)
                        {
                            XmlNode calendarNode = nodeList[0];
                            if (aggregationCalendarEntity.ParentEntity == null)
                                aggregationCalendarEntity.ParentEntity = AggregationCalendarsEntity;
                            UpdateCalendar(aggregationCalendarEntity, calendarNode);
                            CalendarSettings = xDoc.OuterXml;
                        }
                    }
                }
            }
        }
        #endregion

        #region AggregationCalendarEntity Extension Methods
        /// <summary>
        /// Reads the calendar's attributes and URL from its XML node and builds its settings
        /// entity. The parent chain is cast before the null check, so an incomplete chain throws
        /// even for a null node. A missing attribute among those read causes a
        /// NullReferenceException.
        /// </summary>
        public static void LoadCalendar(this Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarEntity AggregationCalendarEntity, XmlNode CalendarNode)
        {
            var ParentWeb = ((Brabefen.Replicator.Entities.LookAndFeel.ViewEntity)((Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarsEntity)AggregationCalendarEntity.ParentEntity).ParentEntity).ParentList.ParentWeb;
            if (CalendarNode != null)
            {
                AggregationCalendarEntity.Id = CalendarNode.Attributes["Id"].Value.ToString();
                AggregationCalendarEntity.Type = CalendarNode.Attributes["Type"].Value.ToString();
                AggregationCalendarEntity.EntityName = CalendarNode.Attributes["Name"].Value.ToString();
                AggregationCalendarEntity.Description = CalendarNode.Attributes["Description"].Value.ToString();
                AggregationCalendarEntity.Color = CalendarNode.Attributes["Color"].Value.ToString();
                AggregationCalendarEntity.AlwaysShow = CalendarNode.Attributes["AlwaysShow"].Value.ToString();

                string calendarUrl = CalendarNode.Attributes["CalendarUrl"].Value.ToString();
                SPUrlEntity spUrlEntity = new SPUrlEntity();
                spUrlEntity.ParentEntity = ParentWeb;
                SetUrl(spUrlEntity, calendarUrl);
                AggregationCalendarEntity.Url = spUrlEntity;

                // Compared case-insensitively through ToUpper. Any other type leaves IsSharePoint
                // unchanged.
                if (AggregationCalendarEntity.Type.ToUpper() == "SHAREPOINT")
                    AggregationCalendarEntity.IsSharePoint = true;

                //load the settings information
                XmlElement calendarSettingsElement = CalendarNode.SelectSingleNode("./Settings") as XmlElement;
                // A settings entity is always created. When no Settings child exists,
                // LoadCalendarSettings receives null and loads nothing.
                Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarSettingsEntity aggregationSettingEntity = new Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarSettingsEntity();
                aggregationSettingEntity.ParentEntity = AggregationCalendarEntity;

                // IsSharePoint and the parent link are set first because LoadCalendarSettings
                // reads IsSharePoint through this parent.
                LoadCalendarSettings(aggregationSettingEntity, calendarSettingsElement);
                AggregationCalendarEntity.Settings = aggregationSettingEntity;
            }
        }

        /// <summary>
        /// Moves the calendar URL to the destination web: it is re-parented and updated, and its
        /// ContextUrl is written back to the CalendarUrl attribute. The settings element is then
        /// updated in turn.
        /// </summary>
        public static void UpdateCalendar(this Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarEntity AggregationCalendarEntity, XmlNode CalendarNode)
        {
            var ParentWeb = ((Brabefen.Replicator.Entities.LookAndFeel.ViewEntity)((Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarsEntity)AggregationCalendarEntity.ParentEntity).ParentEntity).ParentList.ParentWeb;
            if (CalendarNode != null)
            {
                //set the calendar url
                AggregationCalendarEntity.Url.ParentEntity = ParentWeb;
                UpdateUrl(AggregationCalendarEntity.Url);
                CalendarNode.Attributes["CalendarUrl"].Value = AggregationCalendarEntity.Url.ContextUrl;

                //update the settings information
                XmlElement calendarSettingsElement = CalendarNode.SelectSingleNode("./Settings") as XmlElement;
                // Restores the parent link that UpdateCalendarSettings needs to reach IsSharePoint
                // and the web.
                if (AggregationCalendarEntity.Settings.ParentEntity == null)
                    AggregationCalendarEntity.Settings.ParentEntity = AggregationCalendarEntity;
                UpdateCalendarSettings(AggregationCalendarEntity.Settings, calendarSettingsElement);
            }
        }
        #endregion

        #region AggregationCalendarSettingsEntity Extension Methods
        /// <summary>
        /// For SharePoint calendars only, resolves the referenced web, list and view on the live
        /// farm. It records the list title and the view's title and URL; the list and view IDs are
        /// not stored. UpdateCalendarSettings later finds the list and view by title and URL and
        /// writes new IDs for them.
        /// </summary>
        public static void LoadCalendarSettings(this Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarSettingsEntity AggregationCalendarSettingsEntity, XmlNode CalendarSettingsElement)
        {
            Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarEntity aggregationCalendarEntity = (Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarEntity)AggregationCalendarSettingsEntity.ParentEntity;
            var ParentWeb = ((Brabefen.Replicator.Entities.LookAndFeel.ViewEntity)((Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarsEntity)aggregationCalendarEntity.ParentEntity).ParentEntity).ParentList.ParentWeb;
            if (aggregationCalendarEntity.IsSharePoint && CalendarSettingsElement != null)
            {
                //retrieve the first part of the Url to fix the url when we add to a new site collection
                string webUrl = CalendarSettingsElement.Attributes["WebUrl"].Value.ToString();
                using (SPSite calendarSite = new SPSite(webUrl))
                {
                    string subUrl = webUrl;
                    subUrl = subUrl.Replace(calendarSite.Url, "");
                    if (subUrl.StartsWith("/"))
                        subUrl = subUrl.Substring(1, subUrl.Length - 1);

                    using (SPWeb calendarWeb = calendarSite.OpenWeb(subUrl))
                    {
                        if (!calendarWeb.Exists)
                        {
                            // A web that does not exist stops loading with a resource message
                            // naming the URL.
                            ReplicatorException.ThrowException(Utilities.ResourceText.GetString("CANT_FIND_WEB_SITE", webUrl), false);
                        }

                        SPUrlEntity spUrlEntity = new SPUrlEntity();
                        spUrlEntity.ParentEntity = ParentWeb;
                        SetUrl(spUrlEntity, webUrl);
                        AggregationCalendarSettingsEntity.WebUrl = spUrlEntity;

                        string ListId = CalendarSettingsElement.Attributes["ListId"].Value.ToString();
                        // The ListId and ViewId attributes must parse as GUIDs, or the Guid
                        // constructor throws.
                        SPList spList = calendarWeb.Lists[new Guid(ListId)];
                        AggregationCalendarSettingsEntity.ListTitle = spList.Title;
                        AggregationCalendarSettingsEntity.ListFormUrl = CalendarSettingsElement.Attributes["ListFormUrl"].Value.ToString();

                        string viewId = CalendarSettingsElement.Attributes["ViewId"].Value.ToString();
                        SPView spView = spList.Views[new Guid(viewId)];
                        AggregationCalendarSettingsEntity.ViewTitle = spView.Title;
                        AggregationCalendarSettingsEntity.ViewUrl = spView.Url;
                    }
                }
            }
        }

        /// <summary>
        /// Updates the settings for the destination. It runs UpdateUrl on the stored web URL, opens
        /// that web, finds the list by its stored title and the view by its stored URL, and writes
        /// the new web URL, IDs and display form URL into the element. An indexer lookup by list
        /// title throws when no list has that title.
        /// </summary>
        public static void UpdateCalendarSettings(this Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarSettingsEntity AggregationCalendarSettingsEntity, XmlElement CalendarSettingsElement)
        {
            Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarEntity aggregationCalendarEntity = (Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarEntity)AggregationCalendarSettingsEntity.ParentEntity;
            var ParentWeb = ((Brabefen.Replicator.Entities.LookAndFeel.ViewEntity)((Brabefen.Replicator.Entities.LookAndFeel.AggregationCalendarsEntity)aggregationCalendarEntity.ParentEntity).ParentEntity).ParentList.ParentWeb;
            if (aggregationCalendarEntity.IsSharePoint && CalendarSettingsElement != null)
            {
                AggregationCalendarSettingsEntity.WebUrl.ParentEntity = ParentWeb;
                UpdateUrl(AggregationCalendarSettingsEntity.WebUrl);
                string webUrl = AggregationCalendarSettingsEntity.WebUrl.ContextUrl;
                using (SPSite calendarSite = new SPSite(webUrl))
                {
                    string subUrl = webUrl;
                    subUrl = subUrl.Replace(calendarSite.Url, "");
                    if (subUrl.StartsWith("/"))
                        subUrl = subUrl.Substring(1, subUrl.Length - 1);

                    using (SPWeb calendarWeb = calendarSite.OpenWeb(subUrl))
                    {
                        //this is important for later
                        CalendarSettingsElement.SetAttribute("WebUrl", calendarWeb.Url);

                        //get the list and view so the settings can be updated
                        SPList spList = calendarWeb.Lists[AggregationCalendarSettingsEntity.ListTitle];
                        // A temporary list entity wraps the destination list under ParentWeb so
                        // that FindExistingView can search its views.
                        ReplicatorListEntity rlEntity = new ReplicatorListEntity();
                        SetSPList(rlEntity, ParentWeb, spList);

                        SPView spView = FindExistingView(rlEntity, AggregationCalendarSettingsEntity.ViewUrl);

                        //update the calendar settings
                        CalendarSettingsElement.SetAttribute("WebUrl", spList.ParentWeb.Site.MakeFullUrl(spList.ParentWebUrl));
                        // The "B" format writes the GUID in braces with hyphens, using the
                        // invariant culture.
                        CalendarSettingsElement.SetAttribute("ListId", spList.ID.ToString("B", CultureInfo.InvariantCulture));
                        CalendarSettingsElement.SetAttribute("ViewId", spView.ID.ToString("B", CultureInfo.InvariantCulture));
                        CalendarSettingsElement.SetAttribute("ListFormUrl", spList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl);
                    }
                }
            }
        }
        #endregion

        #region WebPartPageEntity Extension Methods

        /// <summary>
        /// Returns null when no platform object is attached, and throws InvalidCastException for
        /// anything that is not an SPFile.
        /// </summary>
        public static SPFile GetWebPartPageFile(this Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity WebPartPageEntity)
        {
            SPFile file = null;
            if (WebPartPageEntity.PlatformEntity != null)
            {
                if (WebPartPageEntity.PlatformEntity is SPFile)
                    file = (SPFile)WebPartPageEntity.PlatformEntity;
                else
                    throw new InvalidCastException();
            }
            return file;
        }

        /// <summary>
        /// PlatformEntity and WebPartScope are always assigned. Name and URLs are filled only for a
        /// real file, and then ParentWeb must be non-null because its server-relative URL is read.
        /// </summary>
        public static void SetWebPartPageFile(this Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity WebPartPageEntity, ReplicatorWebEntity ParentWeb, SPFile SPFile, Int32 WebPartScope)
        {
            WebPartPageEntity.PlatformEntity = SPFile;
            WebPartPageEntity.WebPartScope = WebPartScope;
            if (SPFile != null)
            {
                WebPartPageEntity.ParentEntity = ParentWeb;
                WebPartPageEntity.FileName = SPFile.Name;
                WebPartPageEntity.WebRelativeUrl = ParentWeb.ServerRelativeUrl;
                WebPartPageEntity.Url = SPFile.ServerRelativeUrl;
            }
        }

        /// <summary>
        /// Saves the attached file's properties. Unlike the view Update, no entity fields are
        /// reloaded afterward.
        /// </summary>
        public static void Update(this Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity WebPartPageEntity)
        {
            if (WebPartPageEntity.PlatformEntity is SPFile)
                (WebPartPageEntity.PlatformEntity as SPFile).Update();
        }

        /// <summary>
        /// Replaces the cached SPFile with a fresh one fetched by UniqueId from the entity's parent
        /// web. FileName and the URLs are left as they were.
        /// </summary>
        public static void Refresh(this Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity WebPartPageEntity)
        {
            if (WebPartPageEntity.PlatformEntity is SPFile)
            {
                SPFile file = WebPartPageEntity.PlatformEntity as SPFile;
                WebPartPageEntity.PlatformEntity = GetSPWeb(WebPartPageEntity.ParentWeb).GetFile(file.UniqueId);
            }
        }
        #endregion
    }
}
