/*
 * Provides a serializable SPUrlEntity subtype that copies another entity's URL state, plus
 * FixSiteUrl, which rebases a server-relative URL from a source web onto a destination web.
 * FixSiteUrl does not rebase URLs containing "http" in any case, or URLs outside the source web's
 * path. Otherwise it swaps the source prefix for the destination's ServerRelativeUrl and keeps or
 * drops a trailing slash to match the input. When a source root URL is given, any URL with a query
 * string has that root replaced by the destination root web's URL. Verbose tracing reports each
 * step.
 */
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM;
using Lorvevex.Replicator.Utilities;
using Microsoft.SharePoint;

namespace Lorvevex.PresentationPublisher
{
    [System.Serializable]
    public class ppUrlField : SPUrlEntity
    {
        /// <summary>
        /// Assigns eleven URL properties from Entity; ParentEntity is not among them, so a caller
        /// sets it separately.
        /// </summary>
        internal ppUrlField(SPUrlEntity Entity)
        {
            this.Url = Entity.Url;
            this.AlternateUrls = Entity.AlternateUrls;
            this.AlternateUrlListing = Entity.AlternateUrlListing;
            this.IsAbsoluteUrl = Entity.IsAbsoluteUrl;
            this.SourceServerSiteRelativeUrl = Entity.SourceServerSiteRelativeUrl;
            this.RootWebUrl = Entity.RootWebUrl;
            this.SourceRootWebUrl = Entity.SourceRootWebUrl;
            this.AbsoluteUrl = Entity.AbsoluteUrl;
            this.RelativeUrl = Entity.RelativeUrl;
            this.UrlZone = Entity.UrlZone;
            this.UrlZoneIndex = Entity.UrlZoneIndex;
        }

        /// <summary>
        /// Resolves the ReplicatorWebEntity to its SPWeb and delegates to the overload below.
        /// </summary>
        public static string FixSiteUrl(ReplicatorWebEntity Web, string CurrentUrl, string sourceWebRelativeUrl, string sourceWebRootUrl)
        {
#pragma warning disable 618
            SPWeb spWeb = Web.GetSPWeb();
#pragma warning restore 618
            return FixSiteUrl(spWeb, CurrentUrl, sourceWebRelativeUrl, sourceWebRootUrl);
        }

        public static string FixSiteUrl(SPWeb spWeb, string CurrentUrl, string sourceWebRelativeUrl, string sourceWebRootUrl)
        {
            string originalUrl = CurrentUrl;
            string newUrl = CurrentUrl;
            // The destination is identified by the given web's server-relative URL, such as
            // "/sites/b".
            string destinationWebRelativeUrl = spWeb.ServerRelativeUrl;

            if (GeneralSettings.TraceVerbose)
                GeneralSettings.TraceExecution("ppUrlField::FixSiteUrl", "Start");

            if (GeneralSettings.TraceVerbose)
                GeneralSettings.TraceExecution("ppUrlField::FixSiteUrl", "Urls", string.Format("{0},{1},{2},{3}", CurrentUrl, destinationWebRelativeUrl, sourceWebRelativeUrl, sourceWebRootUrl));

            if (!string.IsNullOrEmpty(CurrentUrl) && !CurrentUrl.ToUpper().Contains("HTTP"))
            {
                // The comparison ignores case, and equal webs need no rebasing. A null
                // sourceWebRelativeUrl throws NullReferenceException at this line.
                if (sourceWebRelativeUrl.ToUpper() != destinationWebRelativeUrl.ToUpper())
                {
                    if (GeneralSettings.TraceVerbose)
                        GeneralSettings.TraceExecution("ppUrlField::FixSiteUrl", "Urls don't match");

                    if ((sourceWebRelativeUrl != null && sourceWebRelativeUrl.Length > 0) && (CurrentUrl != null && CurrentUrl.Length > 0))
                    {
                        if (!CurrentUrl.StartsWith("/"))
                            CurrentUrl = "/" + CurrentUrl;

                        // The prefix must end at a path boundary: with source "/sites/a", both
                        // "/sites/a/page" and "/sites/a" match, but "/sites/ab" does not.
                        if (CurrentUrl.StartsWith(sourceWebRelativeUrl) &&
                            (sourceWebRelativeUrl.EndsWith("/") || CurrentUrl.Length == sourceWebRelativeUrl.Length || CurrentUrl[sourceWebRelativeUrl.Length] == '/'))
                        {
                            if (GeneralSettings.TraceVerbose)
                                GeneralSettings.TraceExecution("ppUrlField::FixSiteUrl", "Current starts with SourceWebRelative");

                            // A source of "/" is not stripped, so the whole URL is appended:
                            // "/page" on destination "/sites/b" gives "/sites/b/page".
                            if (sourceWebRelativeUrl.Length > 1)
                            {
                                if (GeneralSettings.TraceVerbose)
                                    GeneralSettings.TraceExecution("ppUrlField::FixSiteUrl", "SourceWebRelative > 1");

                                int l_Pos = -1;
                                l_Pos = CurrentUrl.IndexOf(sourceWebRelativeUrl);

                                // The slash is added after l_Pos is taken so the substring below
                                // also drops the separator.
                                if (!sourceWebRelativeUrl.EndsWith("/"))
                                    sourceWebRelativeUrl = sourceWebRelativeUrl + "/";

                                if (GeneralSettings.TraceVerbose)
                                    GeneralSettings.TraceExecution("ppUrlField::FixSiteUrl", "Current start pos SourceWebRelative", l_Pos);

                                if (l_Pos > -1)
                                {
                                    if (GeneralSettings.TraceVerbose)
                                        GeneralSettings.TraceExecution("ppUrlField::FixSiteUrl", "Length Diff", CurrentUrl.Length - sourceWebRelativeUrl.Length);

                                    // Example: "/sites/a/page" against "/sites/a/" leaves "page".
                                    // Input "/sites/a" is one character shorter than the source
                                    // and becomes empty, and an exact match gives an empty string
                                    // too.
                                    if (CurrentUrl.Length - sourceWebRelativeUrl.Length > 0)
                                        CurrentUrl = CurrentUrl.Substring(sourceWebRelativeUrl.Length, CurrentUrl.Length - sourceWebRelativeUrl.Length);
                                    else if (CurrentUrl.Length - sourceWebRelativeUrl.Length + 1 == 0)
                                        CurrentUrl = string.Empty;
                                    else
                                        CurrentUrl = CurrentUrl.Substring(sourceWebRelativeUrl.Length, CurrentUrl.Length - sourceWebRelativeUrl.Length);
                                }

                                if (GeneralSettings.TraceVerbose)
                                    GeneralSettings.TraceExecution("ppUrlField::FixSiteUrl", "CurrentUrl", CurrentUrl);

                                if (!CurrentUrl.StartsWith("/"))
                                    CurrentUrl = "/" + CurrentUrl;
                            }

                            // Example: "/sites/a/page" from source "/sites/a" onto destination
                            // "/sites/b" gives "/page" after stripping, then "/sites/b/page".
                            newUrl = destinationWebRelativeUrl + CurrentUrl;

                            // The trailing slash follows the input: "/sites/a/" maps to
                            // "/sites/b/", while "/sites/a" yields "/sites/b/" here and is trimmed
                            // to "/sites/b".
                            if (originalUrl.EndsWith("/"))
                            {
                                if (!newUrl.EndsWith("/"))
                                    newUrl = newUrl + "/";
                            }
                            else
                            {
                                if (newUrl.EndsWith("/"))
                                {
                                    newUrl = newUrl.Substring(0, newUrl.Length - 1);
                                }
                            }
                        }

                        // Collapses the double slash produced when the destination is the root
                        // web, as "/" plus "/page" gives "/page". Any other "//" in the path is
                        // collapsed too.
                        newUrl = newUrl.Replace("//", "/");
                    }
                }
            }

            //If a query string include the sourceWeb URL then replace it with root of destination sites url
            if (!string.IsNullOrEmpty(newUrl) && !string.IsNullOrEmpty(sourceWebRootUrl))
            {
                // Only a URL with a query string has the source root replaced, anywhere in the
                // string, by the destination root web's absolute URL.
                if (newUrl.Contains("?"))
                {
                    if (GeneralSettings.TraceVerbose)
                        GeneralSettings.TraceExecution("ppUrlField::FixSiteUrl", "Strip QS", string.Format("{0},{1},{2}", newUrl, sourceWebRootUrl, spWeb.Site.RootWeb.Url));

                    newUrl = newUrl.Replace(sourceWebRootUrl, spWeb.Site.RootWeb.Url);
                }
            }

            if (GeneralSettings.TraceVerbose)
            {
                GeneralSettings.TraceExecution("ppUrlField::FixSiteUrl", "NewUrl", newUrl);
                GeneralSettings.TraceExecution("ppUrlField::FixSiteUrl", "End");
            }
            return newUrl;
        }
    }
}
