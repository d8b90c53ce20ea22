/*
 * Maps a URL, or a bracketed token taken from a web part's settings, to the web entity the part
 * should work against. GetWebFromUrl opens the site and sub-web named by any value containing a
 * slash. It moves to a root web for the tokens [SITE COLLECTION] and [SERVER], passing [SERVER] to
 * getWebForServerUrl. A null or empty value, or one without a slash that matches neither token,
 * returns the input Web unchanged.
 */
using System;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Brabefen.EntityOperations.SOM;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    internal class KwizComHelper
    {
        public static ReplicatorWebEntity GetWebFromUrl(ReplicatorWebEntity Web, string WebUrl)
        {
            ReplicatorWebEntity tempRepWeb = Web;
            if (WebUrl != null && WebUrl.Length > 0)
            {
                // Only values containing a slash are treated as URLs. Neither token contains one,
                // so tokens skip this block.
                if (WebUrl.Contains("/"))
                {
                    SPUrlEntity url = new SPUrlEntity();
                    url.SetContext(Web, WebUrl);
                    string targetWeb = url.Url;
                    // A value starting with a slash is server-relative. The site is therefore
                    // opened from the current web's URL, and RelativeUrl picks the sub-web within
                    // it.
                    if (WebUrl.IndexOf("/") == 0)
                    {
                        targetWeb = Web.GetSPWeb().Url;
                    }
                    SPSite spSite = new SPSite(targetWeb);
                    {

                        using (SPWeb spWeb = spSite.OpenWeb(url.RelativeUrl))
                        {
                            ReplicatorSiteEntity res = new ReplicatorSiteEntity();
                            res.SetSPSite(Web.ParentSite.ParentEntity, spSite);


                            tempRepWeb = new ReplicatorWebEntity();
                            // The web is fetched again from AllWebs by the id of the opened web,
                            // because spWeb itself is disposed when the using block ends.
                            tempRepWeb.SetSPWeb(res, spSite.AllWebs[spWeb.ID]);
                        }
                    }
                }
                // Upper-casing makes the token match case-insensitive: "[site collection]" becomes
                // "[SITE COLLECTION]" and takes the first case.
                string upperCaseWebUrl = WebUrl.ToUpper();
                switch (upperCaseWebUrl)
                {
                    case "[SITE COLLECTION]":
                        ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
                        siteEntity.SetSPSite(Web.ParentSite.ParentEntity, tempRepWeb.GetSPWeb().Site);
                        SPWeb rootWeb = tempRepWeb.GetSPWeb().Site.RootWeb;

                        tempRepWeb = new ReplicatorWebEntity();
                        tempRepWeb.SetSPWeb(siteEntity, rootWeb);
                        break;
                    case "[SERVER]":
                        tempRepWeb = getWebForServerUrl(Web);
                        break;
                }
            }

            return tempRepWeb;
        }

        /// <summary>
        /// A URL containing ':', such as one with a scheme, is opened as a new site, and that
        /// site's root web is used. Otherwise the root web of the current web's own site is used.
        /// </summary>
        private static ReplicatorWebEntity getWebForServerUrl(ReplicatorWebEntity Web)
        {
            ReplicatorWebEntity targetRepWeb = Web;
            string sourceWebUrl = Web.GetSPWeb().Url;
            if (sourceWebUrl.Contains(":"))
            {
                SPUrlEntity webUrl = new SPUrlEntity();
                webUrl.SetContext(targetRepWeb, sourceWebUrl);
                SPSite spSite = new SPSite(webUrl.AbsoluteUrl);
                {
                    ReplicatorSiteEntity res = new ReplicatorSiteEntity();
                    res.SetSPSite(Web.ParentSite.ParentEntity, spSite);
                    targetRepWeb = new ReplicatorWebEntity();
                    targetRepWeb.SetSPWeb(res, spSite.AllWebs[spSite.RootWeb.ID]);
                }
            }
            else
            {
                ReplicatorSiteEntity res = new ReplicatorSiteEntity();
                res.SetSPSite(Web.ParentSite.ParentEntity, Web.GetSPWeb().Site);
                targetRepWeb = new ReplicatorWebEntity();
                targetRepWeb.SetSPWeb(res, Web.GetSPWeb().Site.RootWeb);
            }
            return targetRepWeb;
        }
    }
}
