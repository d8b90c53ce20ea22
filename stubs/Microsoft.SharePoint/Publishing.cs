// Stands in for Microsoft.SharePoint.Publishing (+ .Fields, .Navigation, .WebControls): publishing webs and pages, their navigation settings and field values, over the in-memory webs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Publishing.Navigation;

namespace Microsoft.SharePoint.Publishing
{
    public enum OrderingMethod { Automatic = 0, ManualWithAutomaticPageSorting = 1, Manual = 2 }

    public enum AutomaticSortingMethod { Title = 0, CreatedDate = 1, LastModifiedDate = 2 }

    [Flags]
    public enum NodeTypes { None = 0, Area = 1, Page = 2, List = 4, ListItem = 8, PageLayout = 16, Heading = 32, AuthoredLinkToPage = 64, AuthoredLinkToWeb = 128, AuthoredLinkPlain = 256, CustomNode = 512, Error = 1024, AuthoredLink = 448, Default = 3, All = 65535 }

    public class InvalidPublishingWebException : Exception
    {
        public InvalidPublishingWebException(string message) : base(message) { }
    }

    /// <summary>A web with the publishing feature: its pages library and navigation settings, kept in the web's property bag.</summary>
    public class PublishingWeb
    {
        private static readonly Guid PublishingWebFeature = new Guid("94c94ca6-b32f-4da9-a9e3-1f3d343d7ecb");
        private static readonly Guid PublishingSiteFeature = new Guid("f6924d36-2fa8-4f0b-b16d-06b7250180fa");

        private PublishingWeb(SPWeb web) { Web = web; }

        public SPWeb Web { get; private set; }
        public string Title { get { return Web.Title; } set { Web.Title = value; } }
        public string Url { get { return Web.Url; } }

        /// <summary>Whether the web is a publishing web (the publishing feature is active, or a publishing template).</summary>
        public static bool IsPublishingWeb(SPWeb web)
        {
            return web.Features[PublishingWebFeature] != null || web.WebTemplate == "CMSPUBLISHING" || web.WebTemplate == "BLANKINTERNET" || web.AllProperties.ContainsKey("__PublishingFeatureActivated");
        }

        public static PublishingWeb GetPublishingWeb(SPWeb web)
        {
            if (web == null) throw new ArgumentNullException("web");
            if (!IsPublishingWeb(web)) throw new InvalidPublishingWebException("The web " + web.Url + " is not a publishing web.");
            return new PublishingWeb(web);
        }

        private string Prop(string key) { return Web.AllProperties[key] as string; }
        private void Prop(string key, object value) { Web.AllProperties[key] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); }
        private bool Flag(string key, bool fallback) { string v = Prop(key); return v == null ? fallback : string.Equals(v, "True", StringComparison.OrdinalIgnoreCase); }

        /// <summary>The pages library (made on first use).</summary>
        public SPList PagesList
        {
            // Reading this property makes a Pages document library if the web has none. The real
            // property does not create the list, because activating the publishing feature sets it
            // up.
            get { return Web.Lists.TryGetList("Pages") ?? Web.Lists[Web.Lists.Add("Pages", "", "Pages", "", (int)SPListTemplateType.DocumentLibrary, "101")]; }
        }


        /// <summary>The welcome page.</summary>
        public SPFile DefaultPage
        {
            get { string url = Prop("__DefaultPage"); SPFile f = url == null ? null : Web.GetFile(url); return f != null && f.Exists ? f : null; }
            set { Prop("__DefaultPage", value == null ? null : value.ServerRelativeUrl); if (value != null) Web.RootFolder.WelcomePage = value.Url; }
        }

        public bool IncludeInGlobalNavigation { get { return Flag("__IncludeInGlobalNavigation", true); } set { Prop("__IncludeInGlobalNavigation", value); } }
        public bool IncludeInCurrentNavigation { get { return Flag("__IncludeInCurrentNavigation", true); } set { Prop("__IncludeInCurrentNavigation", value); } }
        public bool IncludeSubSitesInNavigation { get { return Flag("__IncludeSubSitesInNavigation", true); } set { Prop("__IncludeSubSitesInNavigation", value); } }
        public bool IncludePagesInNavigation { get { return Flag("__IncludePagesInNavigation", false); } set { Prop("__IncludePagesInNavigation", value); } }
        public bool InheritCurrentNavigation { get { return Flag("__InheritCurrentNavigation", !Web.IsRootWeb); } set { Prop("__InheritCurrentNavigation", value); } }
        public bool InheritGlobalNavigation { get { return Flag("__InheritGlobalNavigation", !Web.IsRootWeb); } set { Prop("__InheritGlobalNavigation", value); } }
        public bool NavigationShowSiblings { get { return Flag("__NavigationShowSiblings", false); } set { Prop("__NavigationShowSiblings", value); } }
        public bool NavigationSortAscending { get { return Flag("__NavigationSortAscending", true); } set { Prop("__NavigationSortAscending", value); } }

        public OrderingMethod NavigationOrderingMethod
        {
            get { string v = Prop("__NavigationOrderingMethod"); return v == null ? OrderingMethod.ManualWithAutomaticPageSorting : (OrderingMethod)int.Parse(v); }
            set { Prop("__NavigationOrderingMethod", (int)value); }
        }

        public AutomaticSortingMethod NavigationAutomaticSortingMethod
        {
            get { string v = Prop("__NavigationAutomaticSortingMethod"); return v == null ? AutomaticSortingMethod.Title : (AutomaticSortingMethod)int.Parse(v); }
            set { Prop("__NavigationAutomaticSortingMethod", (int)value); }
        }

        public SPNavigationNodeCollection CurrentNavigationNodes { get { return Web.Navigation.QuickLaunch; } }
        public SPNavigationNodeCollection GlobalNavigationNodes { get { return Web.Navigation.TopNavigationBar; } }

        /// <summary>Hides (or shows) a sub web or page in this web's navigation.</summary>
        public void ExcludeFromNavigation(bool useGlobal, Guid item)
        {
            string key = useGlobal ? "__GlobalNavigationExcludes" : "__CurrentNavigationExcludes";
            List<string> ids = (Prop(key) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!ids.Contains(item.ToString())) ids.Add(item.ToString());
            Prop(key, string.Join(";", ids));
        }

        public void IncludeInNavigation(bool useGlobal, Guid item)
        {
            string key = useGlobal ? "__GlobalNavigationExcludes" : "__CurrentNavigationExcludes";
            Prop(key, string.Join(";", (Prop(key) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Where(s => s != item.ToString())));
        }

        internal bool IsExcluded(bool useGlobal, Guid item)
        {
            return (Prop(useGlobal ? "__GlobalNavigationExcludes" : "__CurrentNavigationExcludes") ?? "").Contains(item.ToString());
        }

        public void Update() { Web.Update(); }
        /// <summary>
        /// Close does nothing in this stub, so the wrapped web stays open. The real Close releases
        /// the web that the object wraps.
        /// </summary>
        public void Close() { }
    }

    /// <summary>A page of a publishing web's pages library.</summary>
    public class PublishingPage
    {
        internal PublishingPage(PublishingWeb web, SPListItem item) { PublishingWeb = web; ListItem = item; }

        public PublishingWeb PublishingWeb { get; private set; }
        public SPListItem ListItem { get; private set; }
        public string Url { get { return ListItem.Url; } }
        public string Name { get { return ListItem.Name; } }
        public string Title { get { return ListItem.Title; } set { ListItem["Title"] = value; } }


        public static PublishingPage GetPublishingPage(SPListItem item)
        {
            if (!PublishingWeb.IsPublishingWeb(item.Web)) throw new ArgumentException("The item is not in a publishing web.");
            return new PublishingPage(PublishingWeb.GetPublishingWeb(item.Web), item);
        }

        public bool IncludeInGlobalNavigation
        {
            get { return !PublishingWeb.IsExcluded(true, ListItem.UniqueId); }
            set { if (value) PublishingWeb.IncludeInNavigation(true, ListItem.UniqueId); else PublishingWeb.ExcludeFromNavigation(true, ListItem.UniqueId); }
        }

        public bool IncludeInCurrentNavigation
        {
            get { return !PublishingWeb.IsExcluded(false, ListItem.UniqueId); }
            set { if (value) PublishingWeb.IncludeInNavigation(false, ListItem.UniqueId); else PublishingWeb.ExcludeFromNavigation(false, ListItem.UniqueId); }
        }

        public void Update() { ListItem.Update(); }
    }

    /// <summary>A site collection with the publishing infrastructure.</summary>
    public class PublishingSite
    {
        private static readonly Guid PublishingSiteFeature = new Guid("f6924d36-2fa8-4f0b-b16d-06b7250180fa");

        public PublishingSite(SPSite site) { Site = site; }
        public SPSite Site { get; private set; }

        public static bool IsPublishingSite(SPSite site) { return site.Features[PublishingSiteFeature] != null || PublishingWeb.IsPublishingWeb(site.RootWeb); }
    }

    /// <summary>A document whose publishing can be scheduled: the start and end its file was scheduled with.</summary>
    public class ScheduledItem
    {
        private ScheduledItem(SPListItem item) { ListItem = item; }

        public SPListItem ListItem { get; private set; }
        public DateTime StartDate { get { return ListItem.File.ScheduledStart; } }
        public DateTime EndDate { get { return ListItem.File.ScheduledEnd; } }

        /// <summary>Only items with a file (documents, pages) can be scheduled.</summary>
        public static bool IsScheduledItem(SPListItem item) { return item != null && item.File != null; }

        public static ScheduledItem GetScheduledItem(SPListItem item)
        {
            if (!IsScheduledItem(item)) throw new ArgumentException("The item cannot be scheduled.");
            return new ScheduledItem(item);
        }
    }
}

namespace Microsoft.SharePoint.Publishing
{
    /// <summary>A link of a summary links field.</summary>
    public class SummaryLink
    {
        public SummaryLink(string title) { Title = title; }
        public string Title { get; set; }
        public string LinkUrl { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public string Style { get; set; }
        public bool IsPeopleLink { get { return !string.IsNullOrEmpty(LoginName); } }
        public string LoginName { get; set; }
    }

    public class SummaryLinkCollection : List<SummaryLink> { }
}

namespace Microsoft.SharePoint.Publishing.Navigation
{
    public enum PortalNavigationType { Global = 0, Current = 1, Combined = 2 }

    /// <summary>Makes navigation nodes of publishing types.</summary>
    public static class SPNavigationSiteMapNode
    {
        public static SPNavigationNode CreateSPNavigationNode(string title, string url, NodeTypes type, SPNavigationNodeCollection parentCollection)
        {
            SPNavigationNode node = new SPNavigationNode(title, url, type == NodeTypes.AuthoredLinkPlain);
            parentCollection.AddAsLast(node);
            node.Properties["NodeType"] = type.ToString();
            node.Update();
            return node;
        }
    }

    /// <summary>The site map of the current web and its sub webs.</summary>
    public class PortalSiteMapProvider : SiteMapProvider
    {
        public enum IncludeOption { Always = 0, Never = 1, PerWeb = 2 }

        public PortalNavigationType NavigationType { get; set; }
        public IncludeOption IncludePages { get; set; } = IncludeOption.PerWeb;
        public IncludeOption IncludeSubSites { get; set; } = IncludeOption.PerWeb;
        public bool IncludeAuthoredLinks { get; set; } = true;
        public bool IncludeHeadings { get; set; } = true;

        /// <summary>
        /// This site map holds only webs. It never reads NavigationType, IncludePages,
        /// IncludeAuthoredLinks or IncludeHeadings, and it treats IncludeSubSites as off only when
        /// it is Never, so PerWeb acts like Always. The real provider also builds nodes for pages,
        /// headings and authored links according to those settings.
        /// </summary>
        private SPWeb CurrentWeb { get { SPContext c = SPContext.Current; return c == null ? null : c.Web; } }

        private SiteMapNode NodeFor(SPWeb web) { return new SiteMapNode(this, web.ServerRelativeUrl, web.ServerRelativeUrl, web.Title); }

        public override SiteMapNode CurrentNode
        {
            get { SPWeb web = CurrentWeb; return web == null ? null : NodeFor(web); }
        }

        public override SiteMapNode FindSiteMapNode(string rawUrl)
        {
            SPWeb web = CurrentWeb;
            if (web == null) return null;
            SPWeb found = web.S.Site.AllWebs.FirstOrDefault(w => SPUrl.Same(w.ServerRelativeUrl, rawUrl));
            return found == null ? null : NodeFor(found);
        }

        public override SiteMapNodeCollection GetChildNodes(SiteMapNode node)
        {
            SiteMapNodeCollection children = new SiteMapNodeCollection();
            SPWeb web = CurrentWeb;
            if (web == null || IncludeSubSites == IncludeOption.Never) return children;
            foreach (SPWeb w in web.S.Site.AllWebs.Where(w => w.ParentWeb != null && SPUrl.Same(w.ParentWeb.ServerRelativeUrl, node.Key)))
                children.Add(NodeFor(w));
            return children;
        }

        public override SiteMapNode GetParentNode(SiteMapNode node)
        {
            SiteMapNode self = FindSiteMapNode(node.Key);
            SPWeb web = CurrentWeb;
            SPWeb w = web == null ? null : web.S.Site.AllWebs.FirstOrDefault(x => SPUrl.Same(x.ServerRelativeUrl, node.Key));
            return w == null || w.ParentWeb == null ? null : NodeFor(w.ParentWeb);
        }

        protected override SiteMapNode GetRootNodeCore() { SPWeb web = CurrentWeb; return web == null ? null : NodeFor(web.Site.RootWeb); }
    }
}

namespace Microsoft.SharePoint.Publishing.Fields
{
    /// <summary>The value of an image field: an &lt;img&gt; tag's attributes.</summary>
    public class ImageFieldValue
    {
        public ImageFieldValue() { }
        public ImageFieldValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            // Only src and alt are read from the tag. Other attributes that the real
            // ImageFieldValue keeps, such as width, height and hyperlink, are dropped, and
            // ToString writes a fixed border style instead.
            System.Text.RegularExpressions.Match src = System.Text.RegularExpressions.Regex.Match(fieldValue, "src=\"([^\"]*)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            System.Text.RegularExpressions.Match alt = System.Text.RegularExpressions.Regex.Match(fieldValue, "alt=\"([^\"]*)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            ImageUrl = src.Success ? src.Groups[1].Value : null;
            AlternateText = alt.Success ? alt.Groups[1].Value : null;
        }
        public string ImageUrl { get; set; }
        public string AlternateText { get; set; }
        public override string ToString() { return "<img alt=\"" + AlternateText + "\" src=\"" + ImageUrl + "\" style=\"BORDER: 0px solid; \">"; }
    }

    /// <summary>The value of a summary links field: its links, kept as XML.</summary>
    public class SummaryLinkFieldValue
    {
        public SummaryLinkFieldValue() { SummaryLinks = new SummaryLinkCollection(); }
        public SummaryLinkFieldValue(string fieldValue) : this()
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            System.Xml.Linq.XElement root = System.Xml.Linq.XElement.Parse(fieldValue);
            foreach (System.Xml.Linq.XElement e in root.Descendants().Where(x => x.Name.LocalName == "SummaryLink"))
                SummaryLinks.Add(new SummaryLink((string)e.Attribute("Title")) { LinkUrl = (string)e.Attribute("LinkUrl"), Description = (string)e.Attribute("Description"), ImageUrl = (string)e.Attribute("ImageUrl"), LoginName = (string)e.Attribute("LoginName") });
        }
        public SummaryLinkCollection SummaryLinks { get; private set; }
        /// <summary>
        /// The links are written as a flat SummaryLinks element with one attribute per property,
        /// not in the markup the real field stores. Style is neither read nor written, so it is
        /// lost on a round trip.
        /// </summary>
        public override string ToString()
        {
            return new System.Xml.Linq.XElement("SummaryLinks", SummaryLinks.Select(l => new System.Xml.Linq.XElement("SummaryLink",
                new System.Xml.Linq.XAttribute("Title", l.Title ?? ""), new System.Xml.Linq.XAttribute("LinkUrl", l.LinkUrl ?? ""),
                new System.Xml.Linq.XAttribute("Description", l.Description ?? ""), new System.Xml.Linq.XAttribute("ImageUrl", l.ImageUrl ?? ""),
                new System.Xml.Linq.XAttribute("LoginName", l.LoginName ?? "")))).ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }
    }
}
