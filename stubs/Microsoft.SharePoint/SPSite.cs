// Stands in for Microsoft.SharePoint.SPSite and Microsoft.SharePoint.Administration.SPSiteCollection: site collections held by the in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    /// <summary>What a site collection holds; every <see cref="SPSite"/> opened on it shares it.</summary>
    internal sealed class SPSiteStore
    {
        internal Guid Id = Guid.NewGuid();
        internal SPWebApplication WebApplication;
        internal string ServerRelativeUrl;
        internal SPWeb RootWeb;
        internal readonly List<SPWeb> AllWebs = new List<SPWeb>();
        internal readonly List<SPPrincipal> Principals = new List<SPPrincipal>();
        internal int NextPrincipalId = 1;
        internal SPFeatureCollection Features;
        internal SPRecycleBinItemCollection RecycleBin;
        internal SPUser Owner;
        internal SPUser SecondaryContact;
        internal string PortalName;
        internal string PortalUrl;
        internal SPSite Canonical;
        internal readonly List<SPWebTemplate> CustomWebTemplates = new List<SPWebTemplate>();

        internal string Url { get { return SPUrl.Combine(WebApplication.RootUrl, ServerRelativeUrl); } }

        internal SPUser EnsureUser(string loginName, string name, string email)
        {
            SPUser user = Principals.OfType<SPUser>().FirstOrDefault(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                user = new SPUser(this, NextPrincipalId++, loginName, string.IsNullOrEmpty(name) ? loginName : name, email ?? "");
                Principals.Add(user);
                SPFarmStore.Changed();
            }
            return user;
        }
    }

    /// <summary>A site collection, opened by URL or id on what the farm holds.</summary>
    public class SPSite : IDisposable
    {
        internal readonly SPSiteStore Store;
        private readonly string _requestUrl;

        internal SPSite(SPSiteStore store, string requestUrl, SPUserToken token)
        {
            Store = store; _requestUrl = requestUrl; UserToken = token;
        }

        /// <summary>Opens the site collection that holds the URL.</summary>
        public SPSite(string requestUrl) : this(requestUrl, (SPUserToken)null) { }

        public SPSite(string requestUrl, SPUserToken userToken)
        {
            Store = SPSiteCollection.Find(requestUrl);
            if (Store == null)
                throw new System.IO.FileNotFoundException("The site " + requestUrl + " could not be found in the Web application.");
            _requestUrl = requestUrl;
            UserToken = userToken;
        }

        public SPSite(Guid id) : this(id, (SPUserToken)null) { }

        public SPSite(Guid id, SPUserToken userToken)
        {
            Store = SPSiteCollection.Find(id);
            if (Store == null)
                throw new System.IO.FileNotFoundException("The site with the id " + id + " could not be found.");
            _requestUrl = Store.Url;
            UserToken = userToken;
        }

        /// <summary>
        /// The zone argument is ignored in this stub, which opens the site at its default URL;
        /// SharePoint opens the site with the URL of the given zone.
        /// </summary>
        public SPSite(Guid id, SPUrlZone zone) : this(id) { }

        public SPUserToken UserToken { get; private set; }
        public Guid ID { get { return Store.Id; } }
        public string Url { get { return Store.Url; } }
        public string ServerRelativeUrl { get { return Store.ServerRelativeUrl; } }
        public SPWebApplication WebApplication { get { return Store.WebApplication; } }
        /// <summary>
        /// Gives the web application's first content database in this stub, whereas SharePoint
        /// gives the database that actually holds this site collection.
        /// </summary>
        public SPContentDatabase ContentDatabase { get { return Store.WebApplication.ContentDatabases.Cast<SPContentDatabase>().First(); } }
        public SPWeb RootWeb { get { return Store.RootWeb; } }
        public SPWebCollection AllWebs { get { return new SPWebCollection(Store.AllWebs, null, Store); } }
        public SPFeatureCollection Features { get { return Store.Features; } }
        public SPRecycleBinItemCollection RecycleBin { get { return Store.RecycleBin; } }
        public SPUser Owner { get { return Store.Owner; } set { Store.Owner = value; } }
        public SPUser SecondaryContact { get { return Store.SecondaryContact; } set { Store.SecondaryContact = value; } }
        public SPUser SystemAccount { get { return Store.EnsureUser("SHAREPOINT\\system", "System Account", ""); } }
        public string PortalName { get { return Store.PortalName; } set { Store.PortalName = value; } }
        public string PortalUrl { get { return Store.PortalUrl; } set { Store.PortalUrl = value; } }
        public bool AllowUnsafeUpdates { get; set; }
        public bool CatchAccessDeniedException { get; set; }

        private Uri BaseUri { get { return new Uri(Store.WebApplication.RootUrl); } }
        public string Protocol { get { return BaseUri.Scheme + ":"; } }
        public int Port { get { return BaseUri.Port; } }
        public string HostName { get { return BaseUri.Host; } }
        /// <summary>
        /// Always false in this stub, unlike SharePoint, which gives true for a host-named site
        /// collection.
        /// </summary>
        public bool HostHeaderIsSiteName { get { return false; } }
        public SPWorkflowManager WorkflowManager { get { return SPWorkflowManager.Instance; } }

        /// <summary>The user the site was opened for (the system account when none).</summary>
        internal SPUser CurrentUser
        {
            get { return UserToken == null ? SystemAccount : Store.EnsureUser(UserToken.LoginName, null, null); }
        }

        /// <summary>Opens the deepest web that holds the URL the site was opened with.</summary>
        public SPWeb OpenWeb()
        {
            string path = SPUrl.ServerRelative(_requestUrl);
            SPWeb best = Store.RootWeb;
            foreach (SPWeb web in Store.AllWebs)
                if (SPUrl.IsUnder(path, web.ServerRelativeUrl) && web.ServerRelativeUrl.Length > best.ServerRelativeUrl.Length)
                    best = web;
            return best.For(this);
        }

        public SPWeb OpenWeb(string strUrl)
        {
            string path = strUrl.StartsWith("/") ? strUrl : SPUrl.Combine(Store.ServerRelativeUrl, strUrl);
            if (strUrl.Contains("://")) path = SPUrl.ServerRelative(strUrl);
            SPWeb web = Store.AllWebs.FirstOrDefault(w => SPUrl.Same(w.ServerRelativeUrl, path));
            return web == null ? SPWeb.Missing(Store, path, Guid.Empty) : web.For(this);
        }

        /// <summary>
        /// requireExactUrl is ignored in this stub; in SharePoint, true makes the call throw when
        /// the URL is not the exact URL of a web.
        /// </summary>
        public SPWeb OpenWeb(string strUrl, bool requireExactUrl) { return OpenWeb(strUrl); }

        public SPWeb OpenWeb(Guid gWebId)
        {
            SPWeb web = Store.AllWebs.FirstOrDefault(w => w.ID == gWebId);
            return web == null ? SPWeb.Missing(Store, Store.ServerRelativeUrl, gWebId) : web.For(this);
        }

        public string MakeFullUrl(string strUrl)
        {
            if (strUrl.Contains("://")) return strUrl;
            return Store.WebApplication.RootUrl + (strUrl.StartsWith("/") ? strUrl : "/" + strUrl);
        }

        public SPList GetCatalog(SPListTemplateType typeCatalog)
        {
            return Store.RootWeb.Lists.Cast<SPList>().FirstOrDefault(l => l.BaseTemplate == typeCatalog)
                ?? Store.RootWeb.Lists[Store.RootWeb.Lists.Add(typeCatalog.ToString(), "", "_catalogs/" + typeCatalog.ToString().ToLowerInvariant(), "", (int)typeCatalog, "")];
        }

        /// <summary>
        /// Both template methods ignore the LCID in this stub, so every language gets the same
        /// templates; SharePoint returns the templates for the given locale.
        /// </summary>
        public SPWebTemplateCollection GetCustomWebTemplates(uint LCID) { return new SPWebTemplateCollection(Store.CustomWebTemplates); }

        public SPWebTemplateCollection GetWebTemplates(uint LCID) { return new SPWebTemplateCollection(SPWebTemplate.BuiltIn.Concat(Store.CustomWebTemplates)); }

        /// <summary>Removes the site collection from its web application.</summary>
        public void Delete()
        {
            Store.WebApplication.Sites.Items.Remove(Store.Canonical);
            SPFarmStore.Changed();
        }

        /// <summary>The changes of this site collection in the change log.</summary>
        public SPChangeCollection GetChanges(SPChangeQuery query) { Guid id = ID; return SPChangeLog.Read(query, c => c.SiteId == id); }
        public SPChangeCollection GetChanges(SPChangeToken changeToken) { return GetChanges(new SPChangeQuery(true, true) { ChangeTokenStart = changeToken }); }

        /// <summary>Drops a cached site lookup; the stand-in keeps no cache, so nothing is dropped.</summary>
        public static bool InvalidateCacheEntry(Uri uri, Guid siteId) { return false; }

        /// <summary>
        /// Close and Dispose do nothing in this stub, unlike SharePoint, where they release the
        /// unmanaged resources the site holds.
        /// </summary>
        public void Close() { }
        public void Dispose() { }
    }
}

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The site collections of a web application.</summary>
    public class SPSiteCollection : SPStubCollection<SPSite>
    {
        private readonly SPWebApplication _app;

        internal SPSiteCollection(SPWebApplication app) { _app = app; }

        public SPWebApplication WebApplication { get { return _app; } }

        public SPSite this[string strSiteName]
        {
            get
            {
                string path = SPUrl.ServerRelative(strSiteName);
                // The site collection that holds the URL, as new SPSite(url) finds it.
                SPSite site = Items.Where(s => SPUrl.IsUnder(path, s.ServerRelativeUrl)).OrderByDescending(s => s.ServerRelativeUrl.Length).FirstOrDefault();
                if (site == null) throw new ArgumentException("The site " + strSiteName + " does not exist.");
                return new SPSite(site.Store, site.Url, null);
            }
        }

        public SPSite this[Guid id] { get { SPSite s = Items.FirstOrDefault(x => x.ID == id); return s == null ? null : new SPSite(s.Store, s.Url, null); } }

        public override SPSite this[int index] { get { SPSite s = Items[index]; return new SPSite(s.Store, s.Url, null); } }

        public string[] Names { get { return Items.Select(s => s.ServerRelativeUrl.TrimStart('/')).ToArray(); } }

        public SPSite Add(string siteUrl, string ownerLogin, string ownerEmail)
        {
            return Add(siteUrl, null, null, 1033, null, ownerLogin, null, ownerEmail);
        }

        public SPSite Add(string siteUrl, string title, string description, uint nLCID, string webTemplate, string ownerLogin, string ownerName, string ownerEmail)
        {
            return Add(siteUrl, title, description, nLCID, webTemplate, ownerLogin, ownerName, ownerEmail, null, null, null);
        }

        public SPSite Add(string siteUrl, string title, string description, uint nLCID, string webTemplate, string ownerLogin, string ownerName, string ownerEmail,
            string secondaryContactLogin, string secondaryContactName, string secondaryContactEmail, bool useHostHeaderAsSiteName)
        {
            return Add(siteUrl, title, description, nLCID, webTemplate, ownerLogin, ownerName, ownerEmail, secondaryContactLogin, secondaryContactName, secondaryContactEmail);
        }

        public SPSite Add(string siteUrl, string title, string description, uint nLCID, string webTemplate, string ownerLogin, string ownerName, string ownerEmail,
            string secondaryContactLogin, string secondaryContactName, string secondaryContactEmail)
        {
            string path = SPUrl.ServerRelative(siteUrl);
            if (Items.Any(s => SPUrl.Same(s.ServerRelativeUrl, path)))
                throw new SPException("Another site already exists at " + siteUrl + ".");
            SPSiteStore store = new SPSiteStore { WebApplication = _app, ServerRelativeUrl = path };
            store.Canonical = new SPSite(store, store.Url, null);
            store.Features = new SPFeatureCollection(SPFeatureScope.Site);
            store.RecycleBin = new SPRecycleBinItemCollection(store);
            store.Owner = store.EnsureUser(ownerLogin ?? "SHAREPOINT\\system", ownerName, ownerEmail);
            store.Owner.IsSiteAdmin = true;
            if (!string.IsNullOrEmpty(secondaryContactLogin))
                store.SecondaryContact = store.EnsureUser(secondaryContactLogin, secondaryContactName, secondaryContactEmail);
            SPWeb root = new SPWeb(store, null, path, title ?? "", description ?? "", nLCID, webTemplate);
            store.RootWeb = root;
            store.AllWebs.Add(root);
            Items.Add(store.Canonical);
            SPFarmStore.Changed();
            return new SPSite(store, store.Url, null);
        }

        /// <summary>Writes the site collection (its webs, lists, items and files) to a file.</summary>
        public void Backup(string strSiteUrl, string strFilename, bool bOverwrite)
        {
            string path = SPUrl.ServerRelative(strSiteUrl);
            SPSite site = Items.FirstOrDefault(s => SPUrl.Same(s.ServerRelativeUrl, path));
            if (site == null) throw new System.IO.FileNotFoundException("The site " + strSiteUrl + " could not be found in the Web application.");
            if (System.IO.File.Exists(strFilename) && !bOverwrite) throw new SPException("The file " + strFilename + " already exists.");
            SPFarmStore.SaveSiteTo(site.Store, strFilename);
        }

        /// <summary>Makes a site collection at the URL from a backup file (replacing one that is there when allowed).</summary>
        public void Restore(string strSiteUrl, string strFilename, bool bOverwrite) { Restore(strSiteUrl, strFilename, bOverwrite, false); }

        /// <summary>
        /// hostHeaderAsSiteName is ignored in this stub; SharePoint restores the backup as a
        /// host-named site collection when it is true.
        /// </summary>
        public void Restore(string strSiteUrl, string strFilename, bool bOverwrite, bool hostHeaderAsSiteName)
        {
            string path = SPUrl.ServerRelative(strSiteUrl);
            if (Items.Any(s => SPUrl.Same(s.ServerRelativeUrl, path)))
            {
                if (!bOverwrite) throw new SPException("Another site already exists at " + strSiteUrl + ".");
                Delete(strSiteUrl);
            }
            SPFarmStore.RestoreSiteFrom(_app, path, strFilename);
        }

        public void Delete(string strSiteUrl)
        {
            string path = SPUrl.ServerRelative(strSiteUrl);
            Items.RemoveAll(s => SPUrl.Same(s.ServerRelativeUrl, path));
            SPFarmStore.Changed();
        }

        /// <summary>The site collection of the farm that holds the URL (longest match), or null.</summary>
        internal static SPSiteStore Find(string url)
        {
            SPFarmStore.Refresh();
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return null;
            SPWebApplication app = SPWebApplication.Lookup(uri);
            if (app == null) return null;
            string path = SPUrl.ServerRelative(url);
            return app.Sites.Items.Where(s => SPUrl.IsUnder(path, s.ServerRelativeUrl))
                .OrderByDescending(s => s.ServerRelativeUrl.Length).Select(s => s.Store).FirstOrDefault();
        }

        internal static SPSiteStore Find(Guid id)
        {
            SPFarmStore.Refresh();
            foreach (SPWebService service in SPFarm.Local.Services.OfType<SPWebService>())
                foreach (SPWebApplication app in service.WebApplications)
                    foreach (SPSite site in app.Sites.Items)
                        if (site.ID == id) return site.Store;
            return null;
        }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>URL helpers of the stand-in.</summary>
    internal static class SPUrl
    {
        internal static string ServerRelative(string url)
        {
            if (url == null) return "/";
            if (url.Contains("://"))
            {
                Uri uri = new Uri(url);
                url = Uri.UnescapeDataString(uri.AbsolutePath);
            }
            url = url.Replace('\\', '/');
            if (!url.StartsWith("/")) url = "/" + url;
            if (url.Length > 1) url = url.TrimEnd('/');
            return url.Length == 0 ? "/" : url;
        }

        internal static string Combine(string a, string b)
        {
            if (string.IsNullOrEmpty(b) || b == "/") return a == "" ? "/" : a;
            if (string.IsNullOrEmpty(a)) return b.StartsWith("/") ? b : "/" + b;
            return a.TrimEnd('/') + "/" + b.TrimStart('/');
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(ServerRelative(a), ServerRelative(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether the path lies at or below the root path.</summary>
        internal static bool IsUnder(string path, string root)
        {
            path = ServerRelative(path); root = ServerRelative(root);
            if (root == "/") return true;
            return string.Equals(path, root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
        }

        internal static string Leaf(string url)
        {
            url = (url ?? "").TrimEnd('/');
            int i = url.LastIndexOf('/');
            return i < 0 ? url : url.Substring(i + 1);
        }

        internal static string Parent(string url)
        {
            url = (url ?? "").TrimEnd('/');
            int i = url.LastIndexOf('/');
            return i <= 0 ? (url.StartsWith("/") ? "/" : "") : url.Substring(0, i);
        }
    }
}
