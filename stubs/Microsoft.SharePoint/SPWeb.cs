// Stands in for Microsoft.SharePoint.SPWeb and SPWebCollection: webs of the in-memory farm with their lists, fields, content types, users, groups, roles, features, alerts, navigation and property bags.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    /// <summary>A web. What it holds lives in a state shared by every SPWeb opened on it.</summary>
    public class SPWeb : IDisposable, ISecurableObject
    {
        /// <summary>The web's shared state.</summary>
        internal sealed class WebState
        {
            internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
            internal SPSiteStore Site;
            internal SPWeb Canonical;
            internal SPWeb ParentWeb;
            internal SPListCollection Lists;
            internal SPWebCollection Webs;
            internal SPFieldCollection Fields;
            internal SPContentTypeCollection ContentTypes;
            internal SPFeatureCollection Features;
            internal SPAlertCollection Alerts;
            internal SPNavigation Navigation;
            internal Hashtable AllProperties = new Hashtable();
            internal SPPropertyBag Properties;
            internal SPFolder RootFolder;
            internal SPRoleDefinitionCollection RoleDefinitions;
            internal SPRoleAssignmentCollection RoleAssignments;
            internal SPRegionalSettings RegionalSettings;
            internal List<SPGroup> AssociatedGroups = new List<SPGroup>();
            internal List<SPUser> WebUsers = new List<SPUser>();
            internal SPUser Author;
        }

        internal WebState S;
        private SPSite _openedBy;

        internal SPWeb(SPSiteStore site, SPWeb parent, string serverRelativeUrl, string title, string description, uint lcid, string template)
        {
            S = new WebState { Site = site, ParentWeb = parent };
            S.Canonical = this;
            S.Values["ID"] = Guid.NewGuid();
            S.Values["ServerRelativeUrl"] = serverRelativeUrl;
            Title = title; Description = description;
            Language = lcid == 0 ? 1033 : lcid;
            WebTemplate = string.IsNullOrEmpty(template) ? "STS" : template.Split('#')[0];
            int config = 0;
            if (!string.IsNullOrEmpty(template) && template.Contains("#")) int.TryParse(template.Split('#')[1], out config);
            Configuration = (short)config;
            WebTemplateId = SPWebTemplate.IdOf(WebTemplate);
            S.Values["Created"] = DateTime.UtcNow;
            LastItemModifiedDate = DateTime.UtcNow;
            Provisioned = true;
            UIVersion = 15;
            QuickLaunchEnabled = true;
            S.Author = site.Owner;
            S.Lists = new SPListCollection(this);
            S.Webs = new SPWebCollection(null, this);
            S.Fields = new SPFieldCollection(this, null);
            S.ContentTypes = new SPContentTypeCollection(this, (SPList)null);
            S.Features = new SPFeatureCollection(SPFeatureScope.Web);
            S.Alerts = new SPAlertCollection(this);
            S.Navigation = new SPNavigation(this);
            S.Properties = new SPPropertyBag();
            S.RootFolder = new SPFolder(this, null, serverRelativeUrl, "");
            S.RegionalSettings = new SPRegionalSettings(Language);
            if (parent == null)
            {
                S.RoleDefinitions = SPRoleDefinitionCollection.Defaults(this);
                S.RoleAssignments = new SPRoleAssignmentCollection(this);
                HasUniqueRoleAssignments = true;
                HasUniqueRoleDefinitions = true;
                SPFieldCollection.AddSiteColumns(S.Fields);
                SPContentTypeCollection.AddBuiltIn(S.ContentTypes);
            }
            S.RootFolder.Files.Add("default.aspx", new byte[0], true);
            WelcomePage = "default.aspx";
        }

        /// <summary>A web that does not exist (what SharePoint hands back for an unknown URL or id): Exists is false.</summary>
        private SPWeb(SPSiteStore site, string serverRelativeUrl, Guid id)
        {
            S = new WebState { Site = site };
            S.Canonical = this;
            S.Values["ID"] = id;
            S.Values["ServerRelativeUrl"] = SPUrl.ServerRelative(serverRelativeUrl);
        }

        internal static SPWeb Missing(SPSiteStore site, string serverRelativeUrl, Guid id) { return new SPWeb(site, serverRelativeUrl, id); }

        /// <summary>This web as seen through a site opened for a user.</summary>
        internal SPWeb For(SPSite openedBy)
        {
            if (openedBy == null || openedBy.UserToken == null) return S.Canonical;
            SPWeb view = (SPWeb)MemberwiseClone();
            view._openedBy = openedBy;
            return view;
        }

        private T Get<T>([CallerMemberName] string name = null)
        {
            object value;
            return S.Values.TryGetValue(name, out value) && value is T ? (T)value : default(T);
        }

        private void Set(object value, [CallerMemberName] string name = null) { S.Values[name] = value; }

        public Guid ID { get { return Get<Guid>(); } }
        public string Title { get { return Get<string>(); } set { Set(value); } }
        public string Name { get { return SPUrl.Leaf(ServerRelativeUrl); } }
        public string Description { get { return Get<string>(); } set { Set(value); } }
        public string ServerRelativeUrl { get { return Get<string>(); } set { MoveTo(value); } }
        public string Url { get { return SPUrl.Combine(S.Site.WebApplication.RootUrl, ServerRelativeUrl); } }
        public SPSite Site { get { return _openedBy ?? S.Site.Canonical; } }
        public SPWeb ParentWeb { get { return S.ParentWeb; } }
        public bool IsRootWeb { get { return S.ParentWeb == null; } }
        public bool Exists { get { return S.Site.AllWebs.Contains(S.Canonical); } }
        public bool Provisioned { get { return Get<bool>(); } set { Set(value); } }
        public uint Language { get { return Get<uint>(); } set { Set(value); } }
        public CultureInfo Locale { get { return Get<CultureInfo>() ?? new CultureInfo((int)Language); } set { Set(value); } }
        public string WebTemplate { get { return Get<string>(); } private set { Set(value); } }
        public int WebTemplateId { get { return Get<int>(); } private set { Set(value); } }
        public short Configuration { get { return Get<short>(); } private set { Set(value); } }
        public DateTime Created { get { return Get<DateTime>(); } }
        public DateTime LastItemModifiedDate { get { return Get<DateTime>(); } set { Set(value); } }
        public bool AllowUnsafeUpdates { get { return Get<bool>(); } set { Set(value); } }
        public bool TreeViewEnabled { get { return Get<bool>(); } set { Set(value); } }
        public bool QuickLaunchEnabled { get { return Get<bool>(); } set { Set(value); } }
        public string Theme { get { return Get<string>() ?? ""; } }
        public string SiteLogoUrl { get { return Get<string>(); } set { Set(value); } }
        public string SiteLogoDescription { get { return Get<string>(); } set { Set(value); } }
        public string MasterUrl { get { return Get<string>() ?? SPUrl.Combine(S.Site.ServerRelativeUrl, "_catalogs/masterpage/seattle.master"); } set { Set(value); } }
        public string CustomMasterUrl { get { return Get<string>() ?? MasterUrl; } set { Set(value); } }
        public string AlternateCssUrl { get { return Get<string>() ?? ""; } set { Set(value); } }
        public int UIVersion { get { return Get<int>(); } set { Set(value); } }
        public bool UIVersionConfigurationEnabled { get { return Get<bool>(); } set { Set(value); } }
        public bool HasUniqueRoleAssignments { get { return IsRootWeb || Get<bool>(); } private set { Set(value); } }
        public bool HasUniqueRoleDefinitions { get { return IsRootWeb || Get<bool>(); } private set { Set(value); } }
        internal string WelcomePage { get { return Get<string>(); } set { Set(value); } }

        public SPListCollection Lists { get { return S.Lists; } }
        public SPWebCollection Webs { get { return S.Webs; } }
        public SPFieldCollection Fields { get { return S.Fields; } }
        public SPFieldCollection AvailableFields { get { return new SPFieldCollection(this, null, WebChain().SelectMany(w => w.S.Fields.Items)); } }
        public SPContentTypeCollection ContentTypes { get { return S.ContentTypes; } }
        public SPContentTypeCollection AvailableContentTypes { get { return new SPContentTypeCollection(this, WebChain().SelectMany(w => w.S.ContentTypes.Items)); } }
        public SPFeatureCollection Features { get { return S.Features; } }
        public SPAlertCollection Alerts { get { return S.Alerts; } }
        public SPNavigation Navigation { get { return S.Navigation; } }
        public Hashtable AllProperties { get { return S.AllProperties; } }
        public SPPropertyBag Properties { get { return S.Properties; } }
        public SPFolder RootFolder { get { return S.RootFolder; } }
        public SPRegionalSettings RegionalSettings { get { return S.RegionalSettings; } set { S.RegionalSettings = value; } }
        public SPRecycleBinItemCollection RecycleBin { get { return S.Site.RecycleBin; } }
        public SPWorkflowTemplateCollection WorkflowTemplates { get { return SPWorkflowTemplateCollection.Instance; } }
        public SPListTemplateCollection ListTemplates { get { return SPListTemplateCollection.BuiltIn(); } }
        public SPViewStyleCollection ViewStyles { get { return SPViewStyleCollection.Instance; } }
        public SPUser Author { get { return S.Author; } set { S.Author = value; } }
        public SPFileCollection Files { get { return RootFolder.Files; } }
        public bool PortalMember { get { return !string.IsNullOrEmpty(S.Site.PortalUrl); } }

        /// <summary>The changes of this web in the change log.</summary>
        public SPChangeCollection GetChanges(SPChangeQuery query) { Guid id = ID; return SPChangeLog.Read(query, c => SPChangeLog.WebOf(c) == id); }
        public SPChangeCollection GetChanges(SPChangeToken changeToken) { SPChangeQuery q = new SPChangeQuery(true, true) { ChangeTokenStart = changeToken }; return GetChanges(q); }
        public SPChangeCollection GetChanges() { return GetChanges(new SPChangeQuery(true, true)); }

        /// <summary>The webs from this one up to the root.</summary>
        internal IEnumerable<SPWeb> WebChain()
        {
            for (SPWeb w = S.Canonical; w != null; w = w.S.ParentWeb) yield return w;
        }

        internal SPWeb FirstUnique(Func<SPWeb, bool> unique)
        {
            return WebChain().First(w => w.IsRootWeb || unique(w));
        }

        public SPRoleDefinitionCollection RoleDefinitions { get { return FirstUnique(w => w.Get<bool>("HasUniqueRoleDefinitions")).S.RoleDefinitions; } }
        public SPRoleAssignmentCollection RoleAssignments { get { return FirstUnique(w => w.Get<bool>("HasUniqueRoleAssignments")).S.RoleAssignments; } }
        public SPRoleCollection Roles { get { return new SPRoleCollection(RoleDefinitions); } }

        public SPUser CurrentUser { get { return _openedBy != null ? _openedBy.CurrentUser : S.Site.Canonical.SystemAccount; } }
        public SPUserCollection SiteUsers { get { return new SPUserCollection(this, S.Site.Principals.OfType<SPUser>()); } }
        public SPUserCollection AllUsers { get { return SiteUsers; } }
        public SPUserCollection Users { get { return new SPUserCollection(this, S.WebUsers); } }
        public SPUserCollection SiteAdministrators { get { return new SPUserCollection(this, S.Site.Principals.OfType<SPUser>().Where(u => u.IsSiteAdmin)); } }
        public SPGroupCollection SiteGroups { get { return new SPGroupCollection(this, S.Site.Principals.OfType<SPGroup>()); } }
        public SPGroupCollection Groups
        {
            get { return new SPGroupCollection(this, RoleAssignments.Cast<SPRoleAssignment>().Select(a => a.Member).OfType<SPGroup>()); }
        }
        public IList<SPGroup> AssociatedGroups { get { return S.AssociatedGroups; } }

        /// <summary>The site's user information list: an item (with its "About Me" notes) for each user and group.</summary>
        public SPList SiteUserInfoList
        {
            get
            {
                SPWeb root = S.Site.RootWeb;
                SPList list = root.Lists.Cast<SPList>().FirstOrDefault(l => l.BaseTemplate == SPListTemplateType.UserInformation);
                if (list == null)
                {
                    list = root.Lists[root.Lists.Add("User Information List", "", "_catalogs/users", "", (int)SPListTemplateType.UserInformation, "")];
                    list.Fields.AddBuiltIn("Notes", "About Me", SPFieldType.Note, SPBuiltInFieldId.Notes, false, false);
                }
                foreach (SPPrincipal principal in S.Site.Principals.OfType<SPPrincipal>())
                    if (list.Items.Cast<SPListItem>().All(i => i.ID != principal.ID))
                    {
                        SPListItem item = list.AddItemWithId(principal.ID);
                        item["Title"] = principal.Name;
                        SPUser user = principal as SPUser;
                        if (user != null)
                        {
                            item["Name"] = user.LoginName;
                            item["EMail"] = user.Email;
                            item["Notes"] = user.Notes;
                        }
                        item.Update();
                    }
                return list;
            }
        }

        /// <summary>Finds the user by login name, adding it to the site when not yet there.</summary>
        public SPUser EnsureUser(string logonName)
        {
            if (string.IsNullOrEmpty(logonName)) throw new ArgumentException("logonName");
            return S.Site.EnsureUser(logonName, null, null);
        }

        /// <summary>
        /// Always returns true in this stub, whatever the mask or user, unlike SharePoint, which
        /// checks the current user's effective permissions on the web.
        /// </summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask) { return true; }
        /// <summary>
        /// Also always true, unlike SharePoint, which checks the named user's permissions.
        /// </summary>
        public bool DoesUserHavePermissions(string login, SPBasePermissions permissionMask) { return true; }

        public SPFile GetFile(string strUrl) { return SPFolder.ResolveFile(this, strUrl); }
        public SPFile GetFile(Guid uniqueId) { return AllFolders().SelectMany(f => f.Files.Items).FirstOrDefault(f => f.UniqueId == uniqueId); }
        public SPFolder GetFolder(string strUrl) { return SPFolder.ResolveFolder(this, strUrl); }
        public SPFolder GetFolder(Guid uniqueId) { return AllFolders().FirstOrDefault(f => f.UniqueId == uniqueId); }

        internal IEnumerable<SPFolder> AllFolders()
        {
            Stack<SPFolder> stack = new Stack<SPFolder>();
            stack.Push(RootFolder);
            while (stack.Count > 0)
            {
                SPFolder f = stack.Pop();
                yield return f;
                foreach (SPFolder sub in f.SubFolders.Items) stack.Push(sub);
            }
        }

        /// <summary>The list whose root folder holds the URL.</summary>
        public SPList GetList(string strUrl)
        {
            SPList list = GetListFromUrlOrNull(strUrl);
            if (list == null) throw new System.IO.FileNotFoundException("The list " + strUrl + " does not exist.");
            return list;
        }

        public SPList GetListFromUrl(string pageUrl) { return GetList(pageUrl); }

        internal SPList GetListFromUrlOrNull(string url)
        {
            string path = url != null && (url.StartsWith("/") || url.Contains("://")) ? SPUrl.ServerRelative(url) : SPUrl.Combine(ServerRelativeUrl, url);
            return Lists.Items.Where(l => SPUrl.IsUnder(path, l.RootFolder.ServerRelativeUrl))
                .OrderByDescending(l => l.RootFolder.ServerRelativeUrl.Length).FirstOrDefault();
        }

        public SPListItem GetListItem(string strUrl)
        {
            SPFile file = GetFile(strUrl);
            if (file.Exists) return file.Item;
            SPFolder folder = GetFolder(strUrl);
            return folder.Exists ? folder.Item : null;
        }

        public SPLimitedWebPartManager GetLimitedWebPartManager(string fullOrRelativeUrl, System.Web.UI.WebControls.WebParts.PersonalizationScope scope)
        {
            return GetFile(fullOrRelativeUrl).GetLimitedWebPartManager(scope);
        }


        public SPTimeZone EffectiveTimeZone { get { return RegionalSettings.TimeZone; } }

        /// <summary>Gives this web its own role assignments, copied from its parent's when asked.</summary>
        public void BreakRoleInheritance(bool copyRoleAssignments)
        {
            if (HasUniqueRoleAssignments) return;
            SPRoleAssignmentCollection inherited = RoleAssignments;
            S.RoleAssignments = new SPRoleAssignmentCollection(this);
            if (copyRoleAssignments) S.RoleAssignments.CopyFrom(inherited);
            HasUniqueRoleAssignments = true;
        }

        /// <summary>
        /// clearSubscopes is ignored in this stub, unlike SharePoint, where true also removes the
        /// unique permissions of the lists, items and sub webs below.
        /// </summary>
        public void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes) { BreakRoleInheritance(copyRoleAssignments); }

        public void ResetRoleInheritance()
        {
            if (IsRootWeb) return;
            HasUniqueRoleAssignments = false;
            S.RoleAssignments = null;
        }

        /// <summary>Gives this web its own role definitions, copied from its parent's when asked.</summary>
        public void RoleDefinitionsBreakInheritance(bool copyRoleDefinitions, bool keepRoleAssignments)
        {
            if (HasUniqueRoleDefinitions) return;
            SPRoleDefinitionCollection inherited = RoleDefinitions;
            S.RoleDefinitions = new SPRoleDefinitionCollection(this);
            if (copyRoleDefinitions) S.RoleDefinitions.CopyFrom(inherited);
            HasUniqueRoleDefinitions = true;
            BreakRoleInheritance(keepRoleAssignments);
        }

        internal void SetUniqueRoleDefinitions(bool unique)
        {
            if (unique) RoleDefinitionsBreakInheritance(true, true);
            else if (!IsRootWeb) { HasUniqueRoleDefinitions = false; S.RoleDefinitions = null; }
        }

        public void ApplyTheme(string strNewTheme) { Set(strNewTheme ?? "", "Theme"); }

        private void MoveTo(string newServerRelativeUrl)
        {
            string old = ServerRelativeUrl;
            string nu = SPUrl.ServerRelative(newServerRelativeUrl);
            foreach (SPWeb w in S.Site.AllWebs)
                if (SPUrl.IsUnder(w.ServerRelativeUrl, old))
                    w.S.Values["ServerRelativeUrl"] = nu + w.ServerRelativeUrl.Substring(old.Length);
            RootFolder.Rebase(old, nu);
        }

        /// <summary>
        /// Property setters here already write into the state shared by every SPWeb on this web, so
        /// Update only stamps LastItemModifiedDate; in SharePoint, changes are saved only by
        /// Update, and other SPWeb objects don't see them before that.
        /// </summary>
        public void Update() { LastItemModifiedDate = DateTime.UtcNow; SPFarmStore.Changed(); }

        /// <summary>Removes the web from its site; a web that still holds webs can't be removed.</summary>
        public void Delete()
        {
            if (S.Webs.Count > 0) throw new SPException("Error deleting Web site \"" + ServerRelativeUrl + "\". You can't delete a site that has subsites.");
            if (IsRootWeb) throw new SPException("The root web of a site collection can't be deleted.");
            S.Site.AllWebs.Remove(S.Canonical);
            S.ParentWeb.S.Webs.Items.Remove(S.Canonical);
            SPFarmStore.Changed();
        }

        /// <summary>
        /// Deletes the web outright in this stub, unlike SharePoint, which moves it to the site
        /// collection recycle bin, from where it can be restored.
        /// </summary>
        public void Recycle() { Delete(); }

        /// <summary>
        /// Does nothing in this stub, unlike SharePoint, where Close releases the web's resources.
        /// </summary>
        public void Close() { }
        /// <summary>
        /// Empty in this stub, unlike SharePoint, where Dispose frees the unmanaged resources the
        /// SPWeb holds.
        /// </summary>
        public void Dispose() { }

        public override string ToString() { return Title; }
    }

    /// <summary>The sub webs of a web (or all webs of a site).</summary>
    public class SPWebCollection : SPStubCollection<SPWeb>
    {
        private readonly SPWeb _parent;
        private readonly SPSiteStore _site;

        internal SPWebCollection(IEnumerable<SPWeb> webs, SPWeb parent) : this(webs, parent, parent == null ? null : parent.S.Site) { }

        internal SPWebCollection(IEnumerable<SPWeb> webs, SPWeb parent, SPSiteStore site)
        {
            _parent = parent;
            _site = site;
            if (webs != null) Items.AddRange(webs);
        }

        private SPSiteStore Site { get { return _site; } }

        public SPWeb this[string name]
        {
            get
            {
                SPWeb web = Items.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)
                    || SPUrl.Same(w.ServerRelativeUrl, name)
                    || (_parent == null && SPUrl.Same(w.ServerRelativeUrl.Substring(w.S.Site.ServerRelativeUrl.Length), name)));
                return web ?? SPWeb.Missing(Site, name.StartsWith("/") ? name : SPUrl.Combine(_parent == null ? Site.ServerRelativeUrl : _parent.ServerRelativeUrl, name), Guid.Empty);
            }
        }

        public SPWeb this[Guid id]
        {
            get
            {
                SPWeb web = Items.FirstOrDefault(w => w.ID == id);
                return web ?? SPWeb.Missing(Site, Site.ServerRelativeUrl, id);
            }
        }

        public string[] Names { get { return Items.Select(w => w.Name).ToArray(); } }

        public SPWeb Add(string strWebUrl) { return Add(strWebUrl, "", "", _parent.Language, (string)null, false, false); }

        /// <summary>
        /// bConvertIfThere is ignored in this stub, unlike SharePoint, which converts an existing
        /// folder at that URL into the new web; here any web already at that URL throws.
        /// </summary>
        public SPWeb Add(string strWebUrl, string strTitle, string strDescription, uint nLCID, string strWebTemplate, bool useUniquePermissions, bool bConvertIfThere)
        {
            if (_parent == null) throw new InvalidOperationException("Webs are added under a parent web.");
            string url = strWebUrl.StartsWith("/") ? strWebUrl : SPUrl.Combine(_parent.ServerRelativeUrl, strWebUrl);
            SPSiteStore site = _parent.S.Site;
            if (site.AllWebs.Any(w => SPUrl.Same(w.ServerRelativeUrl, url)))
                throw new SPException("The Web site address \"" + url + "\" is already in use.");
            SPWeb web = new SPWeb(site, _parent.S.Canonical, SPUrl.ServerRelative(url), strTitle, strDescription, nLCID, strWebTemplate);
            site.AllWebs.Add(web);
            Items.Add(web);
            _parent.RootFolder.SubFolders.Items.Add(web.RootFolder);
            if (useUniquePermissions) web.BreakRoleInheritance(false);
            SPFarmStore.Changed();
            return web;
        }

        public SPWeb Add(string strWebUrl, string strTitle, string strDescription, uint nLCID, SPWebTemplate WebTemplate, bool useUniquePermissions, bool bConvertIfThere)
        {
            return Add(strWebUrl, strTitle, strDescription, nLCID, WebTemplate == null ? null : WebTemplate.Name, useUniquePermissions, bConvertIfThere);
        }

        public void Delete(string strWebUrl) { this[strWebUrl].Delete(); }
    }

    /// <summary>A string property bag that keeps what is set.</summary>
    public class SPPropertyBag : StringDictionary
    {
        /// <summary>
        /// Does nothing in this stub, unlike SharePoint, where Update saves the bag's values; here
        /// set values are kept in memory at once.
        /// </summary>
        public void Update() { }
    }

    /// <summary>The regional settings of a web or user.</summary>
    public class SPRegionalSettings
    {
        public SPRegionalSettings(SPWeb web) : this(web.Language) { }
        internal SPRegionalSettings(uint lcid) { LocaleId = lcid; TimeZone = new SPTimeZone(); }
        public uint LocaleId { get; set; }
        public SPTimeZone TimeZone { get; set; }
        public string DecimalSeparator { get { return new CultureInfo((int)LocaleId).NumberFormat.NumberDecimalSeparator; } }
        /// <summary>
        /// Always reports only English (1033) in this stub, unlike SharePoint, which lists the
        /// language packs installed on the farm.
        /// </summary>
        public SPLanguageCollection InstalledLanguages { get { return new SPLanguageCollection(new[] { new SPLanguage(1033) }); } }
        public static SPLanguageCollection GlobalInstalledLanguages { get { return new SPLanguageCollection(new[] { new SPLanguage(1033) }); } }
    }

    /// <summary>A time zone; the stand-in keeps the machine's own.</summary>
    public class SPTimeZone
    {
        /// <summary>
        /// Always the machine's local zone in this stub, unlike SharePoint, whose zone follows the
        /// ID.
        /// </summary>
        private readonly TimeZoneInfo _zone = TimeZoneInfo.Local;
        /// <summary>
        /// Setting ID changes nothing about conversions here, since _zone is fixed to the local
        /// zone.
        /// </summary>
        public ushort ID { get; set; }
        public string Description { get { return _zone.DisplayName; } }
        public DateTime UTCToLocalTime(DateTime date) { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), _zone); }
        public DateTime LocalTimeToUTC(DateTime date) { return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), _zone); }
    }

    public class SPLanguage
    {
        internal SPLanguage(int lcid) { LCID = lcid; }
        public int LCID { get; private set; }
        public string DisplayName { get { return new CultureInfo(LCID).DisplayName; } }
    }

    public class SPLanguageCollection : SPStubCollection<SPLanguage>
    {
        internal SPLanguageCollection(IEnumerable<SPLanguage> languages) { Items.AddRange(languages); }
    }

    /// <summary>A site template.</summary>
    public class SPWebTemplate
    {
        /// <summary>
        /// Lcid is always 1033 here, unlike SharePoint, where a template carries the language it
        /// was installed for.
        /// </summary>
        internal SPWebTemplate(string name, string title, int id) { Name = name; Title = title; ID = id; Lcid = 1033; }
        public string Name { get; private set; }
        public string Title { get; private set; }
        public int ID { get; private set; }
        public uint Lcid { get; private set; }
        public string Description { get { return Title; } }

        internal static readonly SPWebTemplate[] BuiltIn =
        {
            new SPWebTemplate("STS#0", "Team Site", 1), new SPWebTemplate("STS#1", "Blank Site", 1),
            new SPWebTemplate("MPS#0", "Basic Meeting Workspace", 2), new SPWebTemplate("CENTRALADMIN#0", "Central Admin Site", 3),
            new SPWebTemplate("WIKI#0", "Wiki Site", 4), new SPWebTemplate("BLOG#0", "Blog", 9),
            new SPWebTemplate("CMSPUBLISHING#0", "Publishing Site", 39), new SPWebTemplate("BLANKINTERNET#0", "Publishing Site", 53)
        };

        internal static int IdOf(string name)
        {
            SPWebTemplate t = BuiltIn.FirstOrDefault(b => b.Name.Split('#')[0] == name);
            return t == null ? 1 : t.ID;
        }
    }

    public class SPWebTemplateCollection : SPStubCollection<SPWebTemplate>
    {
        internal SPWebTemplateCollection(IEnumerable<SPWebTemplate> templates) { Items.AddRange(templates); }
        public SPWebTemplate this[string name] { get { return Items.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)); } }
    }

    /// <summary>A list template of the farm.</summary>
    public class SPListTemplate
    {
        internal SPListTemplate(SPListTemplateType type) { Type = type; Name = type.ToString(); }
        public SPListTemplateType Type { get; private set; }
        public string Name { get; private set; }
        public Guid FeatureId { get; internal set; }
        public SPBaseType BaseType { get { return SPList.BaseTypeOf((int)Type); } }

        /// <summary>Whether a new list shows on the quick launch.</summary>
        public enum QuickLaunchOptions { Off = 0, On = 1, Default = 2 }
    }

    public class SPListTemplateCollection : SPStubCollection<SPListTemplate>
    {
        internal static SPListTemplateCollection BuiltIn()
        {
            SPListTemplateCollection c = new SPListTemplateCollection();
            foreach (SPListTemplateType t in Enum.GetValues(typeof(SPListTemplateType)))
                if ((int)t > 0) c.Items.Add(new SPListTemplate(t));
            return c;
        }
        public SPListTemplate this[string name] { get { return Items.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)); } }
    }

    public class SPViewStyle
    {
        internal SPViewStyle(int id, string title) { ID = id; Title = title; }
        public int ID { get; private set; }
        public string Title { get; private set; }
    }

    public class SPViewStyleCollection : SPStubCollection<SPViewStyle>
    {
        internal static readonly SPViewStyleCollection Instance = Create();
        private static SPViewStyleCollection Create()
        {
            SPViewStyleCollection c = new SPViewStyleCollection();
            // Only two view styles exist in this stub, unlike SharePoint, which offers several
            // more, so StyleByID gives null for the other ids.
            c.Items.Add(new SPViewStyle(0, "Basic Table"));
            c.Items.Add(new SPViewStyle(17, "Shaded"));
            return c;
        }
        public SPViewStyle StyleByID(int id) { return Items.FirstOrDefault(s => s.ID == id); }
    }
}
