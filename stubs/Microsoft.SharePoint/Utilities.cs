// Stands in for Microsoft.SharePoint.Utilities (SPUtility, SPHttpUtility): plain helpers over the in-memory farm.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPRedirectFlags { Default = 0, CheckUrl = 1, Trusted = 2, RelativeToLayoutsPage = 4, RelativeToLocalizedLayoutsPage = 12, UseSource = 16, UseSourceTarget = 32, DoNotEndResponse = 64, DoNotEncodeUrl = 128, Static = 256, RelativeToVirtualPath = 512 }

    /// <summary>SharePoint's utility calls that the code makes.</summary>
    public static class SPUtility
    {
        /// <summary>Redirects the response (to the request's Source parameter when asked and present).</summary>
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            string target = url;
            if ((flags & SPRedirectFlags.UseSource) != 0 && context != null && !string.IsNullOrEmpty(context.Request.QueryString["Source"]))
                target = context.Request.QueryString["Source"];
            else if ((flags & SPRedirectFlags.RelativeToLayoutsPage) != 0 && !target.StartsWith("/"))
                target = "/_layouts/15/" + target;
            if (context == null) return false;
            context.Response.Redirect(target, (flags & SPRedirectFlags.DoNotEndResponse) == 0);
            return true;
        }

        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context, string queryString)
        {
            return Redirect(string.IsNullOrEmpty(queryString) ? url : url + (url.Contains("?") ? "&" : "?") + queryString, flags, context);
        }

        /// <summary>The date as SharePoint writes it in CAML (yyyy-MM-ddTHH:mm:ssZ).</summary>
        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dtValue)
        {
            return dtValue.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>A "$Resources:file,key" string: the stand-in has no resource files, so the key is given back.</summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            if (string.IsNullOrEmpty(source) || !source.StartsWith("$Resources:", StringComparison.OrdinalIgnoreCase)) return source;
            string rest = source.Substring("$Resources:".Length).TrimEnd(';');
            int comma = rest.IndexOf(',');
            return comma < 0 ? rest : rest.Substring(comma + 1);
        }

        /// <summary>A folder of the SharePoint root (the "SPStub.SetupPath" setting, or a folder under the temp path).</summary>
        public static string GetGenericSetupPath(string strSubdir)
        {
            string root = Administration.SPStubSettings.Get("SetupPath", Path.Combine(Path.GetTempPath(), "spstub", "15"));
            return Path.Combine(root, strSubdir ?? "");
        }

        /// <summary>A new discussion (a folder item) in the discussion list.</summary>
        public static SPListItem CreateNewDiscussion(SPListItemCollection items, string title)
        {
            SPList list = items.List;
            SPFolder folder = list.RootFolder.SubFolders.Add(title);
            SPListItem item = folder.Item;
            item["Title"] = title;
            object discussion = list.ContentTypes.Items.FirstOrDefault(c => c.Id.IsChildOf(SPBuiltInContentTypeId.Discussion));
            if (discussion != null) item.Values["ContentTypeId"] = ((SPContentType)discussion).Id;
            return item;
        }

        public static SPListItem CreateNewDiscussion(SPList list, string title) { return CreateNewDiscussion(list.Items, title); }

        /// <summary>A new reply (saved on Update) in the discussion's folder.</summary>
        public static SPListItem CreateNewDiscussionReply(SPListItem parent)
        {
            SPFolder folder = parent.Folder ?? parent.InFolder;
            SPListItem reply = new SPListItem(parent.ParentList, folder, SPFileSystemObjectType.File);
            reply.Values["ParentItemID"] = parent.ID;
            object message = parent.ParentList.ContentTypes.Items.FirstOrDefault(c => c.Id.IsChildOf(SPBuiltInContentTypeId.Message));
            if (message != null) reply.Values["ContentTypeId"] = ((SPContentType)message).Id;
            return reply;
        }

        /// <summary>Adds the wiki library's default pages.</summary>
        public static void AddDefaultWikiContent(SPList wikiList)
        {
            // The pages are added as empty files in this stub, unlike SharePoint, which fills them
            // with default wiki content; pages that already exist under either name are left as
            // they are.
            foreach (string page in new[] { "Home.aspx", "How To Use This Wiki Library.aspx" })
                if (!wikiList.RootFolder.Files.Items.Any(f => string.Equals(f.Name, page, StringComparison.OrdinalIgnoreCase)))
                    wikiList.RootFolder.Files.Add(page, new byte[0], false);
        }


    }

    /// <summary>URL and HTML encoding as SharePoint does it.</summary>
    public static class SPHttpUtility
    {
        public static string UrlPathEncode(string urlToEncode, bool allowHashParameter)
        {
            if (urlToEncode == null) return null;
            string hash = "";
            int i = urlToEncode.IndexOf('#');
            if (allowHashParameter && i >= 0) { hash = urlToEncode.Substring(i); urlToEncode = urlToEncode.Substring(0, i); }
            return HttpUtility.UrlPathEncode(urlToEncode) + hash;
        }

        /// <summary>
        /// The Unicode flag is ignored in this stub. HttpUtility.UrlPathEncode already
        /// percent-encodes non-ASCII characters as UTF-8, whatever the flag.
        /// </summary>
        public static string UrlPathEncode(string urlToEncode, bool allowHashParameter, bool encodeUnicodeCharacters) { return UrlPathEncode(urlToEncode, allowHashParameter); }

        public static string UrlPathDecode(string urlToDecode, bool allowHashParameter) { return urlToDecode == null ? null : Uri.UnescapeDataString(urlToDecode); }


        public static string HtmlEncode(string stringToEncode) { return HttpUtility.HtmlEncode(stringToEncode); }

        public static string HtmlDecode(string stringToDecode) { return HttpUtility.HtmlDecode(stringToDecode); }
    }
}
