using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Utilities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// A collection of Sites
    /// </summary>
    public class SiteCollection : BaseCollection
    {
        #region Internal Constructors

        internal SiteCollection(Replicator Replicator, BaseObject ParentObject) : base(Replicator, ParentObject)
        {
            // nothing
        }

        #endregion Internal Constructors

        #region Protected Methods

        protected override ICollection createCollectionContainer()
        {
            return new Dictionary<Guid, Site>();
        }

        #endregion Protected Methods

        #region Protected Properties

        protected Dictionary<Guid, Site> collection
        {
            get { return (Dictionary<Guid, Site>)collectionContainer; }
        }

        #endregion Protected Properties

        #region Public Methods

        public override IEnumerator GetEnumerator()
        {
            base.GetEnumerator();

            return collection.Values.GetEnumerator();
        }

        #endregion Public Methods

        #region Internal Methods

        internal override void loadArray()
        {
            base.loadArray();

            if (PublishServer.SPWebApplication != null)
            {

                // Get the SharePoint version of this SPSite
                foreach (SPSite spSite in PublishServer.SPWebApplication.Sites)
                {
                    // Sites already cached are skipped, so Site objects handed out earlier by the
                    // indexer are not replaced.
                    if (!collection.ContainsKey(spSite.ID))
                        add(spSite);
                }

            }
           
        }

        internal override void addObject(BaseObject Object)
        {
            Site site = (Site)Object;

            // An existing entry with the same ID is overwritten.
            collection[site.ID] = site;
        }

        internal Site add(SPSite SPSite)
        {
            Site site = new Site(this, SPSite, true);
            addObject(site);
            return site;
        }

        #endregion Internal Methods

        internal override void saveState()
        {
            base.saveState();

        }

        public Site this[Guid SiteID]
        {
            get
            {
                Site returnSite = null;
                try
                {
                    // The cache is checked first. On a miss, the site is opened by GUID and
                    // cached.
                    returnSite = this.collection[SiteID];
				}
                catch (KeyNotFoundException)
                {
                    returnSite = null;
                }
                
                if (returnSite == null)
                {
                    // try to get the site from the SP file system
                    SPSite spSite = null; 
                    try
                    {
                        // The SPSite is opened with elevated privileges, so the lookup does not
                        // depend on the caller's rights.
                        SPSecurity.RunWithElevatedPrivileges(delegate()
                        {
                            spSite = new SPSite(SiteID);
                        });

						// A GUID that opens a site in a different web application counts as
						// missing, so this collection only ever holds sites of its own
						// PublishServer.
						if (spSite.WebApplication.Id != this.PublishServer.ID)
						{
							throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_LOAD_DATA_FOR_SITE_APPEARS_MISSING", this.PublishServer.Url, SiteID));
						}
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        // Opening an SPSite for an unknown GUID raises FileNotFoundException. It
                        // is turned into the same KeyNotFoundException as the foreign-application
                        // case, so callers see one exception type for "not here".
                        throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_LOAD_DATA_FOR_SITE_APPEARS_MISSING", this.PublishServer.Url, SiteID));
                    }

                    returnSite = add(spSite);
                }

                // Verify this Site still exists
                validateSite(ref returnSite);

                return returnSite;
            }
        }

        /// <summary>
        /// This method will verify the SPSite that the Site is pointing too still exists.
        /// </summary>
        /// <param name="Site"></param>
        private void validateSite(ref Site Site)
        {
            try
            {
                // make sure we are pointing to a correct SPSite object
                if (Site != null)
                {
                    SPSite spSite = null;
                    Guid siteID = Site.ID;
                    // The URL is read before the Site is disposed and nulled below, because it is
                    // needed to reopen the site afterwards. Reopening by URL can yield a Site with
                    // a different ID from the one requested.
                    string siteURL = Site.SPSite.Url;
                    SiteHelper siteHelper = SiteHelper.getSiteHelper();

                    bool valid = siteHelper.IsSPSiteStillValid(PublishServer.SPWebApplication, Site, true);

                    if (!valid)
                    {
                        // Try and remove it from the colleciton, incase we have a hash value based off URL instead of GUID
                        try
                        {
                            Remove(Site);
                        }
                        catch
                        {
                        }
                        //Remove it from memory
                        if (Site != null)
                        {
                            Site.Dispose();
                            Site = null;
                        }

                        // Get a reference to the new site
                        spSite = new SPSite(siteURL);
                        Site = add(spSite);
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// This method will do a case insentive compare of the URL's.  
        /// </summary>
        /// <param name="SiteURL"></param>
        /// <returns></returns>
        public Site GetSiteByURL(string SiteURL, bool MatchUrlExactlyToSC = false)
        {
            
            if(GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Inbound Work Item", "Start GetSiteByURL - SiteURL=" + SiteURL + " MatchUrlExactlyToSC=" + MatchUrlExactlyToSC.ToString());


            Site site = null;
            SPSite spSite = null;
            string tempSiteUrl = SiteURL;
            
            #region Trim forms stuff

            // Only the first 128 characters of the incoming URL are used to find the site
            // collection. The full SiteURL is still used for the path match below.
            if (tempSiteUrl.Length > 128)
            {
                tempSiteUrl = tempSiteUrl.Substring(0, 128);
            }
            
            // Remove the querystring if there is one.
            Uri uriT = new Uri(tempSiteUrl, UriKind.RelativeOrAbsolute);
            // Only absolute URLs have a query to strip. Relative ones are left unchanged.
            if (uriT.IsAbsoluteUri)
            {
                if (!String.IsNullOrEmpty(uriT.Query))
                {
                    tempSiteUrl = tempSiteUrl.Replace(uriT.Query, String.Empty);
                }
            }



            // Remove /_drt reference
            if (tempSiteUrl.Contains("/_"))
            {
                tempSiteUrl = tempSiteUrl.Substring(0, tempSiteUrl.IndexOf("/_"));
            }
            

            #endregion 



            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                spSite = PublishServer.SPWebApplication.Sites[tempSiteUrl];
                
                
                
            });

            // If we still cannot find the site, bail out.
            if (spSite == null)
                throw new ReplicatorException(ResourceText.GetString("CANT_FIND_DESTINATION_SITE_COLLECTION", SiteURL), false, false);


            // This disposes only the SPSite opened here. The returned Site comes from the indexer,
            // which holds its own SPSite.
            using (spSite)
            {
                Guid siteID = Guid.Empty;
                string targetSiteURL = SiteURL.ToUpper();
                try
                {
                    targetSiteURL = new Uri(SiteURL).AbsolutePath.ToUpper();
                }
                catch { }

                if (!targetSiteURL.StartsWith("/"))
                    targetSiteURL = "/" + targetSiteURL;

                targetSiteURL = targetSiteURL.TrimEnd(new char[] { '/' });
                if (targetSiteURL.Contains("%20"))
                    targetSiteURL = targetSiteURL.Replace("%20", " ");

                // Where there are multiple sites in the web application, the RequestUrl that is being supplied into this method is being used to calculate 
                // the SPSite (it finds the SPSite it belongs too). There is the possibility that the SPSite it finds could be longer than the url that
                // is being passed in by the user e.g.

                // MOSS site collection 1 is http://server:port/sites/test with the sub-space of /de
                // MOSS site collection 2 is http://server:port/sites/testplus
                // The web api will call SPSite with http://server:port/sites/testplus, this returns site collection 1 as this is a valid SPSite


                // The repceator should get back site collection 2 in this case.

                // So the url and the site must match.

                string spUrl = string.Empty;

                if (spSite != null)
                {
                    spUrl = spSite.ServerRelativeUrl.TrimEnd(new char[] { '/' }).ToUpper();      

                    // The exact mode accepts only the site collection's own path. The other mode
                    // accepts that path or any path beneath it.
                    if (MatchUrlExactlyToSC)
                    {
                        // match the incoming url with the SC url exactly
                        if (spUrl.ToUpper() == targetSiteURL)
                            siteID = spSite.ID;

                    }
                    else if(targetSiteURL == spUrl || targetSiteURL.StartsWith(spUrl + "/"))
                        siteID = spSite.ID;
                }
                // When the path does not match, siteID stays Guid.Empty.
                site = PublishServer.Sites[siteID];
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Inbound Work Item", "End GetSiteByURL");
            return site;
        }
        public ISiteEntity GetSiteEntityByURL(string SiteURL, bool MatchUrlExactlyToSC)
        {
            Site site = this.GetSiteByURL(SiteURL, MatchUrlExactlyToSC);
            if (site == null)
                return null;
            else
                return (ISiteEntity)site.Entity;
        }

        public ReplicatorSiteEntity GetSPSiteByID(Guid SiteID)
        {
            // use the index to get the entity
            if (this[SiteID] == null)
                return null;

            // return the Entity
            return (ReplicatorSiteEntity)this[SiteID].Entity;
        }
        #region Public Properties

        public SPPublishServer PublishServer
        {
            get { return (SPPublishServer)_ParentObject; }
        }

        #endregion Public Properties
    }
}
