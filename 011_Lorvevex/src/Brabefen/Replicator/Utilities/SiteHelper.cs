/*
 * Checks whether a cached Site still points at the same site collection, by calling SharePoint's
 * internal SPSite lookups through reflection. It also picks the helper class that matches the
 * SharePoint version. getSiteHelper loads a subclass by type name from a version-specific assembly
 * for anything other than WSS 3.0, and otherwise uses this base class, whose QueueSocialSiteEvents
 * does nothing.
 */
using System;
using System.Collections.Generic;
using Lorvevex.Replicator;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Reflection;
using Microsoft.SharePoint.Administration;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities;


namespace Brabefen.Replicator.Utilities
{
    public class SiteHelper
    {
        internal static SiteHelper getSiteHelper()
        {
            SiteHelper psh = null;
            if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
            {
                Assembly wss40 = WSSVersionHelper.GetAssembly();
                // Assembly.CreateInstance returns null when the type name is not found, so the
                // caller can receive null.
                psh = (SiteHelper)wss40.CreateInstance("Brabefen.Replicator.WSS40.Utilities.SiteHelper");
            }
            else
                psh = new SiteHelper();

            return psh;
        }

        /// <summary>
        /// Returns false only when the lookup finds no site, or finds a different site ID at the
        /// same URL; in both cases the cache entry is cleared first. Any exception leaves the
        /// result true, so the site is treated as valid.
        /// </summary>
        public virtual bool IsSPSiteStillValid(SPWebApplication WebApplication, Site Site, bool ClearCache)
        {
            bool retVal = true;
            try
            {
                //Use reflection to see if the site can still be found and so is still valid
                Guid siteGuidInLifetimeMgr = Site.ID;
                Guid siteGuidInDB = Guid.Empty;
                string strURL = Site.Url;

                string strAssemblyName = string.Empty;

                strAssemblyName = "Microsoft.SharePoint.SPSite";

                System.Type tSPSite = typeof(SPSite).Assembly.GetType(strAssemblyName);
                

                object[] aResult = null;
                object[] aParams = null;
                object aTargetResult = null;

                // Host-header sites are looked up from the owner URL across the local farm. Other
                // sites are looked up by server-relative URL in the web application's content
                // database.
                if (Site.SPSite.HostHeaderIsSiteName)
                {
                    aParams = new object[] { new Uri(Site.MapOwnerUrl), SPFarm.Local };
                    MethodInfo HostLookupMethod = tSPSite.GetMethod("LookupHostHeaderSite", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); 
                    aTargetResult = HostLookupMethod.Invoke(null, aParams); 
                }
                else
                {
                    aParams = new object[] { WebApplication, Site.ServerRelativeUrl, aResult };
                    MethodInfo DBlookupMethod = tSPSite.GetMethod("LookupInDatabase", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    object obj = DBlookupMethod.Invoke(null, aParams);
                    // Invoke writes by-reference results back into the argument array, so the site
                    // found is read from the third slot rather than from the return value.
                    aTargetResult = aParams[2];
                }

                bool bSiteInvalid = false;

                //Did the site exist or did it error
                if (aTargetResult == null)
                {
                    bSiteInvalid = true;    //Couldn't find it
                }
                else
                {   //Found it, find the site ID
                    System.Type piSPSite = aTargetResult.GetType();
                    FieldInfo[] fieldInfo = piSPSite.GetFields();

                    // Reads the public SiteId field of the returned object. An ID that differs
                    // from the cached one means another site now sits at the same URL.
                    siteGuidInDB = (Guid)piSPSite.GetField(@"SiteId").GetValue(aTargetResult);
                    if (siteGuidInDB != siteGuidInLifetimeMgr)
                    {
                        bSiteInvalid = true;    //Site was replaced by another one at the same URL
                    }
                }

                if (bSiteInvalid)
                {   //Site doesn't exist so it's invalid. 
                    // Clears SharePoint's cached entry for this URL and the old site ID, so later
                    // opens resolve the site again.
                    bool invalidated = SPSite.InvalidateCacheEntry(new Uri(strURL), siteGuidInLifetimeMgr);
                    retVal = false;
                }

            }
            catch       //Ignore unexpected errors.
            {
            }
            return retVal;
        }

        /// <summary>
        /// Signatures for 2010 Model Objects
        /// </summary>
        /// <param name="PublishServer"></param>
        /// <param name="Map"></param>
        /// <param name="Site"></param>
        /// <param name="Servers"></param>
        /// <param name="QueueSetName"></param>
        /// <param name="EventSettings"></param>
        /// <param name="Classification"></param>
        public virtual void QueueSocialSiteEvents(
            PublishServer PublishServer, ReplicationMap Map, Site Site, List<Server> Servers, string QueueSetName, Lorvevex.Replicator.Utilities.Settings.EventSettings EventSettings, IClassification Classification)
            {
            }
    }
}
