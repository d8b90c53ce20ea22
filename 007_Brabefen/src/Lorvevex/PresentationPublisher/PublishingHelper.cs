/*
 * Reads and writes SharePoint publishing navigation for replicated sites. It covers which webs and
 * pages appear in global (top bar) and current (quick launch) navigation, how navigation is
 * ordered, and which page is a web's welcome page. GetHelper picks the instance by SharePoint
 * major version, creating a version-specific subclass by type name for some versions so the
 * virtual methods can be overridden there. Most methods open a PublishingWeb over the given SPWeb
 * and close it in a finally block, and the per-item setters call Update only when a flag actually
 * changed. The hiding routines chain together: HideAllChildNodesInNavigation clears a node
 * collection, then hides every Pages library item, then the known root subsites, and finally the
 * portal site map nodes, swallowing errors at each step so one bad node does not stop the rest.
 */
using System;
using System.Collections;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.Fields;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Brabefen.Replicator.Utilities;
using Brabefen.EntityOperations.SOM.Utilities;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Publishing.Navigation;
using System.Web;
using System.Web.Configuration;
using Brabefen.EntityOperations.SOM;
using Microsoft.SharePoint.Publishing.Internal.WebControls;
using System.IO;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;

namespace Lorvevex.PresentationPublisher
{
    /// <summary>
    /// The constructor is protected, so code outside the class hierarchy gets instances from
    /// GetHelper rather than through new. Subclasses loaded by GetHelper override the virtual
    /// members.
    /// </summary>
    public class PublishingHelper
    {
        //make the ctor do nothing
       protected  PublishingHelper()
        {
        }
        /// <summary>
        /// Picks the helper by the major version reported by WSSVersionHelper. MSF40 creates a
        /// subclass from the assembly returned by GetAssembly, MSF15 and MSF16 share one subclass
        /// from GetMSF15Assembly, and any other version falls back to this base class. The subclass
        /// is found by its full type name string at run time, so renaming that type breaks the
        /// lookup. Assembly.CreateInstance returns null for an unknown name, and that null is
        /// returned as is.
        /// </summary>
        public static PublishingHelper GetHelper()
        {
            PublishingHelper helper=null;
            //call utility class to get assembly
            WSSVersionHelper.SharePointVersion wssVersion=WSSVersionHelper.GetMajorVersion;
            if (wssVersion == WSSVersionHelper.SharePointVersion.MSF40)
                helper = (PublishingHelper)WSSVersionHelper.GetAssembly().CreateInstance("Brabefen.Replicator.WSS40.EventHandlers.PresentationPublisher.PublishingHelper");
            else if ((wssVersion==WSSVersionHelper.SharePointVersion.MSF15 || wssVersion==WSSVersionHelper.SharePointVersion.MSF16))
                helper = (PublishingHelper)Brabefen.Replicator.Utilities.WSSVersionHelper.GetMSF15Assembly().CreateInstance("Brabefen.Replicator.MSF15.EventHandlers.PresentationPublisher.PublishingHelper");
            else 
                helper = new PublishingHelper();
            return helper;
        }

        /// <summary>
        /// Copies the web's publishing navigation settings into the entity, turning the ordering
        /// and automatic sorting enums into ints; SetPublishingProperties casts them back.
        /// GetPublishingWeb is not null-checked here, so any failure throws to the caller after the
        /// finally block has closed whatever was opened.
        /// </summary>
        public virtual void GetPublishingProperties(ReplicatorWebEntity Web, SiteNavigationEntity SiteNavigationEntity)
        {
            PublishingWeb spPubWeb = null;
            try
            {
                spPubWeb = PublishingWeb.GetPublishingWeb(Web.GetSPWeb());
                SiteNavigationEntity.IncludeSubSitesInNavigation = spPubWeb.IncludeSubSitesInNavigation;
                SiteNavigationEntity.IncludePagesInNavigation = spPubWeb.IncludePagesInNavigation;

                SiteNavigationEntity.OrderingMethod = (int)spPubWeb.NavigationOrderingMethod;
                SiteNavigationEntity.AutomaticSortingMethod = (int)spPubWeb.NavigationAutomaticSortingMethod;
                SiteNavigationEntity.SortAscending = spPubWeb.NavigationSortAscending;
                SiteNavigationEntity.InheritCurrent = spPubWeb.InheritCurrentNavigation;
                SiteNavigationEntity.InheritGlobal = spPubWeb.InheritGlobalNavigation;
                SiteNavigationEntity.ShowSiblings = spPubWeb.NavigationShowSiblings;
            }
            finally
            {
                //make sure spPubWeb is closed 
                if (spPubWeb != null)
                    spPubWeb.Close();
            }
        }

        /// <summary>
        /// Writes the entity's navigation settings onto the web and saves them with a single Update
        /// call. The int fields must hold values defined by OrderingMethod and
        /// AutomaticSortingMethod, because the casts accept any number. Exceptions reach the
        /// caller, but the PublishingWeb is still closed first.
        /// </summary>
        public virtual void SetPublishingProperties(ReplicatorWebEntity Web, SiteNavigationEntity SiteNavigationEntity)
        {
            PublishingWeb spPubWeb = null;
            try
            {
                spPubWeb = PublishingWeb.GetPublishingWeb(Web.GetSPWeb());
                spPubWeb.IncludeSubSitesInNavigation = SiteNavigationEntity.IncludeSubSitesInNavigation;
                spPubWeb.IncludePagesInNavigation = SiteNavigationEntity.IncludePagesInNavigation;
                spPubWeb.InheritCurrentNavigation = SiteNavigationEntity.InheritCurrentNavigation;
                spPubWeb.InheritGlobalNavigation = SiteNavigationEntity.InheritGlobalNavigation;

                spPubWeb.NavigationOrderingMethod = (OrderingMethod)SiteNavigationEntity.OrderingMethod;
                spPubWeb.NavigationAutomaticSortingMethod = (AutomaticSortingMethod)SiteNavigationEntity.AutomaticSortingMethod;
                spPubWeb.NavigationSortAscending = SiteNavigationEntity.SortAscending;
                spPubWeb.NavigationShowSiblings = SiteNavigationEntity.ShowSiblings;
                spPubWeb.Update();
            }
            finally
            {
                //make sure spPubWeb is closed 
                if (spPubWeb != null)
                    spPubWeb.Close();
            }
        }

        /// <summary>
        /// Starts a newly replicated web from a clean state: every Pages library item and the known
        /// root subsites are hidden first. Each PageList entry then sets its own navigation flags
        /// as recorded at the source. Every PageList value must be a SiteNavigationDataEntity. A
        /// failure on one entry is swallowed and the loop moves on. Hashtable order is not defined,
        /// so no entry may depend on another being processed first.
        /// </summary>
        public static void ShowRequiredNodes(Hashtable PageList, SPWeb spPubWeb, string SourceServerSiteRelativeUrl)
        {
            //Set Required Nodes - needed for new webs [replication requirement]
            try
            {
                // Errors while hiding are ignored, so the page list below is still applied.
                try
                {
                    PublishingWeb myPublishingWeb = null;

                    try
                    {
                        myPublishingWeb = PublishingWeb.GetPublishingWeb(spPubWeb);
                        HideAllPagesInNavigation(myPublishingWeb);
                        HideKnownSitesInNavigation(myPublishingWeb);
                    }
                    finally
                    {
                        //make sure spPubWeb is closed 
                        if (myPublishingWeb != null)
                            myPublishingWeb.Close();
                    }
                }
                catch
                {
                }
                //Process the Node List
                if (PageList != null)
                {
                    foreach (DictionaryEntry de in PageList)
                    {
                        SiteNavigationDataEntity SND = (SiteNavigationDataEntity)de.Value;
                        // File entries are pages. The recorded URL is rewritten from the source
                        // site path to this web, and the page's list item gets the recorded flags.
                        if (SND.IsFile)
                        {
                            try
                            {
                                // Reopens the same web by ID so the using block disposes only this
                                // copy and never the caller's spPubWeb.
                                using (SPWeb myPubWeb = spPubWeb.Site.OpenWeb(spPubWeb.ID))
                                {
                                    string TheURL = SND.URL;
                                    TheURL = Brabefen.EntityOperations.SOM.ExtensionMethods.fixSiteUrl(myPubWeb , TheURL, SourceServerSiteRelativeUrl, string.Empty);

                                    SPFile myFile = myPubWeb.GetFile(TheURL);
                                    if (myFile != null)
                                    {
                                        SetPublishingPageNavSettings(myFile.Item, SND.TopBarNavigationVisible, SND.QuickLaunchVisible);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            // Non-file entries are subwebs. The rewritten URL is opened as a web
                            // of the same site collection and its publishing visibility flags are
                            // set.
                            try
                            {
                                string TheURL = SND.URL;
                                //Replace the path if needed
                                TheURL = Brabefen.EntityOperations.SOM.ExtensionMethods.fixSiteUrl(spPubWeb, TheURL, SourceServerSiteRelativeUrl, string.Empty);
                                using (SPWeb myPubWeb = spPubWeb.Site.OpenWeb(TheURL))
                                {
                                    SetPublishingWebNavSettings(myPubWeb, SND.TopBarNavigationVisible, SND.QuickLaunchVisible);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //handled within
            }
        }

        public static bool IsPublishingAvailable()
        {
            bool val = false;
            PublishingWeb spPub = null;
            try
            {
                string publishingTitle = spPub.Title;
                val = true;
            }
            catch
            {
                //error calling - fails
            }
            finally
            {
                //make sure spPub is closed 
                if (spPub != null)
                    spPub.Close();
            }
            return val;
        }

        /// <summary>
        /// Determines whether the specified SP web has publishing properties defined directly or indirectly.
        /// </summary>
        /// <param name="spWeb">The SP web.</param>
        /// <returns>
        /// 	<c>true</c> if the web has publishing web properties; otherwise, <c>false</c>.
        /// </returns>
        private static bool isPublishingWeb(SPWeb spWeb)
        {
            bool isPublishingNavigation = false;

            try
            {
                isPublishingNavigation = PublishingWeb.IsPublishingWeb(spWeb);

                // Falls back to the site collection check, so a plain web inside a publishing site
                // collection also counts. Any exception from either check gives false.
                if (!isPublishingNavigation)
                {
                    isPublishingNavigation = PublishingSite.IsPublishingSite(spWeb.Site);
                }
            }
            catch
            {
                isPublishingNavigation = false;
            }

            return isPublishingNavigation;
        }

        /// <summary>
        /// Determines whether the specified SP web has publishing information defined directly or indirectly.
        /// </summary>
        /// <param name="spWeb">The SP web.</param>
        /// <returns>
        /// 	<c>true</c> if the specified SP web has publishing information; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsPublishingWebNavigation(SPWeb spWeb)
        {
            bool isPublishingNavigation = false;
            
            try
            {
                 isPublishingNavigation = isPublishingWeb(spWeb);

                 if (!isPublishingNavigation)
                 {
                     isPublishingNavigation = isPublishingWeb(spWeb);
                 }
            }
            catch
            {
                isPublishingNavigation = false;
            }

            return isPublishingNavigation;
        }

        /// <summary>
        /// Acts only on the root web. It tries to open the subsites Reports, SearchCenter, Docs,
        /// News and SiteDirectory of the site collection and hides each one in both navigations.
        /// Each name has its own try block, so a missing subsite does not stop the others. Non-root
        /// webs are left untouched.
        /// </summary>
        private static void HideKnownSitesInNavigation(PublishingWeb myPublishingWeb)
        {
            //Hide Root Level Nodes that should be hidden by default
            try
            {
                if (myPublishingWeb.Web.IsRootWeb)
                {
                    //Reports
                    try
                    {
                        using (SPWeb spPubWeb = myPublishingWeb.Web.Site.OpenWeb("Reports"))
                        {
                            if (spPubWeb != null)
                                SetPublishingWebNavSettings(spPubWeb, false, false);
                        }
                    }
                    catch
                    {
                    }
                    //SearchCenter
                    try
                    {
                        using (SPWeb spPubWeb = myPublishingWeb.Web.Site.OpenWeb("SearchCenter"))
                        {
                            if (spPubWeb != null)
                                SetPublishingWebNavSettings(spPubWeb, false, false);
                        }
                    }
                    catch
                    {
                    }
                    //Docs
                    try
                    {
                        using (SPWeb spPubWeb = myPublishingWeb.Web.Site.OpenWeb("Docs"))
                        {
                            if (spPubWeb != null)
                                SetPublishingWebNavSettings(spPubWeb, false, false);
                        }
                    }
                    catch
                    {
                    }
                    //News
                    try
                    {
                        using (SPWeb spPubWeb = myPublishingWeb.Web.Site.OpenWeb("News"))
                        {
                            if (spPubWeb != null)
                                SetPublishingWebNavSettings(spPubWeb, false, false);
                        }
                    }
                    catch
                    {
                    }
                    //SiteDirectory
                    try
                    {
                        using (SPWeb spPubWeb = myPublishingWeb.Web.Site.OpenWeb("SiteDirectory"))
                        {
                            if (spPubWeb != null)
                                SetPublishingWebNavSettings(spPubWeb, false, false);
                        }
                    }
                    catch
                    {
                    }
                }

            }
            catch
            {
                //Ignore - error occurred doing what we are trying

            }
        }

        /// <summary>
        /// When no request context exists, builds a minimal one for this web's URL and puts the web
        /// in the HttpHandlerSPWeb item. This gives the portal site map provider used by
        /// HideAllPublishingNavigationNodes a request to resolve its current node from.
        /// firstHTTPCtx records whether the context was created here, so the finally block clears
        /// only a context made by this method and leaves a caller's real request context in place.
        /// </summary>
        private void hideAllPublishingNodes(PublishingWeb myPublishingWeb, Microsoft.SharePoint.Publishing.Navigation.PortalNavigationType NavType)
        {
            //Hide all nodes - Update Publishing Web Level
            bool firstHTTPCtx=false;
            try
            {
                try
                {
                    // Unsafe updates are enabled because the navigation changes below are saved
                    // outside a validated form post.
                    myPublishingWeb.Web.AllowUnsafeUpdates = true;
                    if (HttpContext.Current == null)
                    {
                        firstHTTPCtx = true;
                        var request = new HttpRequest(String.Empty, myPublishingWeb.Web.Url, String.Empty);
                        using (var sw = new StringWriter())
                        {
                            HttpContext.Current = new HttpContext(request, new HttpResponse(sw));
                            HttpContext.Current.Items["HttpHandlerSPWeb"] = myPublishingWeb.Web;
                        }
                    }
                }
                catch { }


                HideAllPublishingNavigationNodes(myPublishingWeb, NavType);
            }
            catch { }
            finally
            {
                try
                {
                    if (HttpContext.Current != null & firstHTTPCtx == true)
                    {
                        HttpContext.Current = null;
                    }
                }
                catch { }
            }

        }

        /// <summary>
        /// Runs two passes over the children of the portal site map's current node for the given
        /// navigation type. The first pass lists subsites always and pages per web. For each listed
        /// web that is not the root, its parent publishing web excludes it, with the first
        /// ExcludeFromNavigation argument choosing global (true) or current (false) navigation to
        /// match NavType. The second pass flips the options so pages are always listed, and hides
        /// each listed page in both navigations through its list item.
        /// </summary>
        public virtual void HideAllPublishingNavigationNodes(PublishingWeb myPublishingWeb, PortalNavigationType NavType)
        {

            //Node Provider
            try
            {
                PortalSiteMapProvider PortalSiteMapProv = new PortalSiteMapProvider();
                PortalSiteMapProv.NavigationType = NavType;
                PortalSiteMapProv.IncludeAuthoredLinks = false;
                PortalSiteMapProv.IncludeHeadings = false;

                //Webs
                PortalSiteMapProv.IncludePages = PortalSiteMapProvider.IncludeOption.PerWeb;
                PortalSiteMapProv.IncludeSubSites = PortalSiteMapProvider.IncludeOption.Always;
                System.Web.SiteMapNodeCollection snc = PortalSiteMapProv.CurrentNode.ChildNodes;

                for (int i = 0; i < snc.Count; i++)
                {
                    try
                    {
                        System.Web.SiteMapNode sni = snc[i];


                        // The site map node key is opened as a web URL. Keys that are not webs
                        // fail and are skipped by the outer catch.
                        using (SPWeb spPubWeb = myPublishingWeb.Web.Site.OpenWeb(sni.Key))
                        {
                            spPubWeb.AllowUnsafeUpdates = true;

                            PublishingWeb SubPubWeb = null;
                            PublishingWeb parentPubWeb = null;
                            try
                            {
                                // The root web has no parent to exclude it from, so it is left as
                                // is.
                                if (!spPubWeb.IsRootWeb)
                                {
                                    //Get Parent PubWeb
                                    using (SPWeb parentWeb = spPubWeb.ParentWeb)
                                    {
                                      
                                        spPubWeb.AllowUnsafeUpdates = true;
                                        parentWeb.AllowUnsafeUpdates = true;

                                        SubPubWeb = PublishingWeb.GetPublishingWeb(spPubWeb);
                                        parentPubWeb = PublishingWeb.GetPublishingWeb(parentWeb);
                                        //Process: Show's the web as a header, but does not show any of it's child nodes
                                        if (parentPubWeb != null)
                                        {
                                            if (NavType == PortalNavigationType.Current)
                                                parentPubWeb.ExcludeFromNavigation(false, SubPubWeb.Web.ID);
                                            else
                                                parentPubWeb.ExcludeFromNavigation(true, SubPubWeb.Web.ID);
                                            // The exclusion is recorded on the parent publishing
                                            // web, so it is the parent that is saved.
                                            parentPubWeb.Update();
                                        }

                                    }
                                }
                            }
                            catch
                            {
                                //Run up the chain of sites - if we are looking at our rootweb, we 
                                //will not exclude it.
                            }
                            finally
                            {
                                //make sure pubWeb is closed 
                                if (SubPubWeb != null)
                                    SubPubWeb.Close();

                                if (parentPubWeb != null)
                                    parentPubWeb.Close();
                            }
                        }


                    }
                    catch
                    {
                    }
                }

                //reset
                PortalSiteMapProv.IncludePages = PortalSiteMapProvider.IncludeOption.Always;
                PortalSiteMapProv.IncludeSubSites = PortalSiteMapProvider.IncludeOption.PerWeb;
                // CurrentNode is read again after the include options change, so this child list
                // reflects pages rather than subsites.
                System.Web.SiteMapNodeCollection snc1 = PortalSiteMapProv.CurrentNode.ChildNodes;
                //Pages
                for (int i = 0; i < snc1.Count; i++)
                {
                    try
                    {
                        // The node key is used as a file URL in this web, and that file's list
                        // item is hidden in both navigations.
                        System.Web.SiteMapNode sni = snc1[i];
                        //Need to get from Pages List [do it this way to ensure a proper update - side affects when updating Global - the current node sets not included]
                        SetPublishingPageNavSettings(myPublishingWeb.Web.GetFile(sni.Key).Item, false, false);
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

        /// <summary>
        /// Hides every item of the web's Pages library in both navigations. A null list from
        /// GetPagesList ends in the outer catch, and a failing item is skipped without stopping the
        /// loop.
        /// </summary>
        private static void HideAllPagesInNavigation(PublishingWeb myPublishingWeb)
        {
            //Get Pages List
            try
            {
                SPList pagesLibrary = GetPagesList(myPublishingWeb.Web);
                foreach (SPListItem li in pagesLibrary.Items)
                {
                    try
                    {
                        SetPublishingPageNavSettings(li, false, false);
                    }
                    catch
                    {
                        //Ignore - error occurred doing what we are trying
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks the collection from the last index down, because deleting a node shifts the
        /// indices of the nodes after it. A node whose NodeType property is Area is treated as a
        /// subweb URL and that web is hidden. A Page node is hidden through its list item. Any
        /// other node is deleted outright. Afterwards it hides all Pages library items, the known
        /// root subsites and the portal site map nodes for NavType, each in its own try block so
        /// one failure does not stop the next.
        /// </summary>
        public void HideAllChildNodesInNavigation(PublishingWeb myPublishingWeb, SPNavigationNodeCollection SPNavigationNodeCollection, Microsoft.SharePoint.Publishing.Navigation.PortalNavigationType NavType)
        {
            try
            {
                //recurse the tree backwards since we are deleting nodes along the way
                for (int i = SPNavigationNodeCollection.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        Microsoft.SharePoint.Navigation.SPNavigationNode node = SPNavigationNodeCollection[i];

                        // A node without a NodeType property throws at ToString and is skipped by
                        // the catch rather than deleted.
                        if (node.Properties["NodeType"].ToString() == "Area")
                        {
                            string AreaURL = node.Url;
                            using (SPWeb spWeb = myPublishingWeb.Web.Site.OpenWeb(AreaURL))
                            {
                                SetPublishingWebNavSettings(spWeb, false, false);
                            }
                        }
                        else if (node.Properties["NodeType"].ToString() == "Page")
                        {
                            string PageURL = node.Url;
                            SetPublishingPageNavSettings(myPublishingWeb.Web.GetFile(PageURL).Item, false, false);
                        }
                        else
                        {
                            node.Delete();
                        }
                    }
                    catch (Exception ex)
                    {
                        //NOTE: Error, most likely the node is dependant on its parent node
                    }
                }
                //Process Pages and Sites
                try
                {
                    HideAllPagesInNavigation(myPublishingWeb);
                }
                catch { }


                //Handle special nodes when publishing tools are turned on
                try
                {
                    HideKnownSitesInNavigation(myPublishingWeb);
                }
                catch { }

                try
                {
                    hideAllPublishingNodes(myPublishingWeb, NavType);
                }
                catch
                {

                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks the node collection from the flag: true uses the current (quick launch) nodes with
        /// PortalNavigationType.Current, and false uses the global nodes with Global. Exceptions
        /// from GetPublishingWeb reach the caller after the finally block.
        /// </summary>
        public virtual void HideAllChildNodesInNavigation(SPWeb spWeb, bool QuickLaunch)
        {
            PublishingWeb myPublishingWeb = null;

            
            try
            {
                myPublishingWeb = PublishingWeb.GetPublishingWeb(spWeb);
                SPNavigationNodeCollection SPNavigationNodeCollection;
                if (QuickLaunch)
                {
                    SPNavigationNodeCollection = myPublishingWeb.CurrentNavigationNodes;
                    HideAllChildNodesInNavigation(myPublishingWeb, SPNavigationNodeCollection, PortalNavigationType.Current);
                }
                else
                {
                    SPNavigationNodeCollection SPGlobalNavigationNodeCollection = myPublishingWeb.GlobalNavigationNodes;
                    HideAllChildNodesInNavigation(myPublishingWeb, SPGlobalNavigationNodeCollection, PortalNavigationType.Global);
                }

            }
            finally
            {
                //make sure myPublishingWeb is closed    
                if (myPublishingWeb != null)
                    myPublishingWeb.Close();
            }
        }

        /// <summary>
        /// Returns the Url of the publishing default page file, or an empty string when the web has
        /// none. Exceptions are not caught here.
        /// </summary>
        public static string GetPublishingWelcomePage(SPWeb spWeb)
        {
            string s = string.Empty;
            PublishingWeb myPublishingWeb = null;
            try 
            {
                myPublishingWeb = PublishingWeb.GetPublishingWeb(spWeb);
                if (myPublishingWeb!=null)
                {
                    if(myPublishingWeb.DefaultPage!=null)
                        s = myPublishingWeb.DefaultPage.Url;
                    myPublishingWeb.Close();
                }
            }
            finally
            { 
              //make sure myPublishingWeb is closed    
               if (myPublishingWeb != null)
                 myPublishingWeb.Close(); 
            }
            
            return s;
        }

        /// <summary>
        /// Returns the web's publishing Pages list, or null when the web cannot be opened as a
        /// publishing web or any error occurs, so callers must check for null.
        /// </summary>
        public static SPList GetPagesList(SPWeb spWeb)
        {
            SPList pagesList = null;

            PublishingWeb myPublishingWeb = null;
            try
            {
                //NOTE: This is not a WSS API but will return the Pages List

                myPublishingWeb = PublishingWeb.GetPublishingWeb(spWeb);
                if (myPublishingWeb != null)
                {
                    pagesList = myPublishingWeb.PagesList;
                }

            }
            catch
            {
                pagesList = null;
            }
            finally
            {
                //make sure myPublishingWeb is closed    
                if (myPublishingWeb != null)
                    myPublishingWeb.Close();
            }

            return pagesList;
        }

        /// <summary>
        /// Sets the publishing default page to a file of this web. A null or empty URL leaves the
        /// current default page unchanged. InvalidPublishingWebException is rethrown unchanged. Any
        /// other failure becomes a ReplicatorException whose message joins the
        /// ERR_WEB_FILE_NOT_FOUND text, the requested URL, " - ", the web's server-relative URL, a
        /// new line, ERROR: and the original message.
        /// </summary>
        public void SetPublishingWelcomePage(SPWeb spWeb, string DefaultPageUrl)
        {
            PublishingWeb myPublishingWeb = null;
            try
            {
                myPublishingWeb = PublishingWeb.GetPublishingWeb(spWeb);
                SPFile theDefaultPage = null;
                if (!string.IsNullOrEmpty(DefaultPageUrl))
                {
                    theDefaultPage = spWeb.GetFile(DefaultPageUrl);
                }

                if (theDefaultPage != null)
                {
                    myPublishingWeb.DefaultPage = theDefaultPage; ;
                    myPublishingWeb.Update();
                }
            }
            catch (InvalidPublishingWebException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                //NOTE: This is a case where the actual file does not exist, and we need to catch it as we can recover by resetting to the original URL
                throw new ReplicatorException(ResourceText.GetString("ERR_WEB_FILE_NOT_FOUND") + DefaultPageUrl + " - " + spWeb.ServerRelativeUrl + System.Environment.NewLine + "ERROR:" + ex.Message);
            }
            finally
            {
                //make sure myPublishingWeb is closed    
                if (myPublishingWeb != null)
                    myPublishingWeb.Close();
            }
        }

        /// <summary>
        /// Creates a node of the given NodeTypes value under the children of spNavigationNodeRoot.
        /// Any failure, including a null root, gives null instead of an exception. The int
        /// navNodeType is cast to NodeTypes, which matches the ints returned by
        /// GetAuthoredLinkPlainValue and GetHeadingValue.
        /// </summary>
        public SPNavigationNode CreateNewNavNode(string navNodeTitle, string navNodeUrl, int navNodeType, SPNavigationNode spNavigationNodeRoot)
        {
         
            SPNavigationNode theNode = null;

            try
            {
                theNode = SPNavigationSiteMapNode.CreateSPNavigationNode(navNodeTitle, navNodeUrl, (NodeTypes)navNodeType, spNavigationNodeRoot.Children);
            }
            catch
            {
                theNode = null;
            }
            return theNode;
        }

        /// <summary>
        /// Exposes NodeTypes.AuthoredLinkPlain as an int for CreateNewNavNode. It returns 0 if
        /// reading the value fails.
        /// </summary>
        public int GetAuthoredLinkPlainValue()
        {
            int retValue = 0;
            try
            {
                retValue = (int)NodeTypes.AuthoredLinkPlain;
            }
            catch
            {
            }
            return retValue;
        }

        /// <summary>
        /// For a publishing page item, sets IsPubSite and IsFile to true, URL to the page Url, and
        /// the two flags from the page's global and current navigation settings. If
        /// GetPublishingPage throws or returns null, every ref value keeps what the caller passed
        /// in.
        /// </summary>
        public static void GetPublishingPageNavSettings(SPListItem pageItem, ref bool IsPubSite, ref string URL, ref bool TopBarNavigationVisible, ref bool QuickLaunchVisible, ref bool IsFile)
        {
            //Get Settings for the Page
            try
            {
                PublishingPage thePage = null;
                thePage = PublishingPage.GetPublishingPage(pageItem);
                if (thePage != null)
                {
                    IsPubSite = true;
                    URL = thePage.Url;
                    TopBarNavigationVisible = thePage.IncludeInGlobalNavigation;
                    QuickLaunchVisible = thePage.IncludeInCurrentNavigation;
                    IsFile = true;
                }
            }
            catch
            {
                //Not the File
            }
        }

        /// <summary>
        /// Only assigns values that differ, and saves the page's web, which holds them, when a value changed.
        /// </summary>
        public static void SetPublishingPageNavSettings(SPListItem pageItem, bool TopBarNavigationVisible, bool QuickLaunchVisible)
        {
            //Get Settings for the Page
            try
            {
                PublishingPage thePage = null;
                // Errors are swallowed, including those for items that are not publishing pages,
                // so callers get no signal that a page was left unchanged.
                thePage = PublishingPage.GetPublishingPage(pageItem);
                if (thePage != null)
                {
                    bool Updated = false;
                    if (thePage.IncludeInGlobalNavigation != TopBarNavigationVisible)
                    {
                        thePage.IncludeInGlobalNavigation = TopBarNavigationVisible;
                        Updated = true;
                    }
                    if (thePage.IncludeInCurrentNavigation != QuickLaunchVisible)
                    {
                        thePage.IncludeInCurrentNavigation = QuickLaunchVisible;
                        Updated = true;
                    }
                    if (Updated)
                        thePage.PublishingWeb.Update();
                }
            }
            catch
            {
                //Not the File 
            }
        }

        /// <summary>
        /// IsFile is set to false before anything else, so it is false even when the web is not a
        /// publishing web. The other ref values change only on success, with URL set to the web's
        /// server-relative URL and Title to the web title. The PublishingWeb is closed in the
        /// finally block.
        /// </summary>
        public static void GetPublishingWebNavSettings(SPWeb spWeb, ref bool IsPubSite, ref string URL, ref string Title, ref bool TopBarNavigationVisible, ref bool QuickLaunchVisible, ref bool IsFile)
        {
            //Get Settings for the Page
            PublishingWeb pubWeb = null;
            try
            {
                IsFile = false;

                pubWeb = PublishingWeb.GetPublishingWeb(spWeb);
                if (pubWeb != null)
                {
                    IsPubSite = true;
                    URL = (spWeb.ServerRelativeUrl);
                    TopBarNavigationVisible = pubWeb.IncludeInGlobalNavigation;
                    QuickLaunchVisible = pubWeb.IncludeInCurrentNavigation;
                    Title = spWeb.Title;
                }
            }
            catch
            {
                //Not the File
            }
            finally
            {
                //make sure pubWeb is closed 
                if (pubWeb != null)
                    pubWeb.Close();
            }
        }

        /// <summary>
        /// Reopens the web by ID through its site collection so the using block disposes only this
        /// copy. It then enables unsafe updates and passes the copy's PublishingWeb to the overload
        /// below. All exceptions are swallowed.
        /// </summary>
        public static void SetPublishingWebNavSettings(SPWeb spWeb, bool TopBarNavigationVisible, bool QuickLaunchVisible)
        {
            PublishingWeb pubWeb = null;
            //Get Settings for the Page
            try
            {
                // Uses spWeb.Site without disposing it, since the caller owns it.
                {
                    using (SPWeb publishingWeb = spWeb.Site.OpenWeb(spWeb.ID))
                    {
                        publishingWeb.AllowUnsafeUpdates = true;

                        pubWeb = PublishingWeb.GetPublishingWeb(publishingWeb);
                        pubWeb.Web.AllowUnsafeUpdates = true;
                        //Do the Process
                        if (pubWeb != null)
                            SetPublishingWebNavSettings(pubWeb, TopBarNavigationVisible, QuickLaunchVisible);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                //make sure pubWeb is closed 
                if (pubWeb != null)
                    pubWeb.Close();
            }
        }

        /// <summary>
        /// Writes each visibility flag only where it differs from the wanted value, and calls
        /// Update once if either changed. For example, asking for false/false on a web showing
        /// global true and current false changes only global navigation and saves once. A null web
        /// does nothing, and any exception is swallowed.
        /// </summary>
        public static void SetPublishingWebNavSettings(PublishingWeb myPublishingWeb, bool TopBarNavigationVisible, bool QuickLaunchVisible)
        {
            try
            {
                if (myPublishingWeb != null)
                {
                    bool Updated = false;
                    if (myPublishingWeb.IncludeInGlobalNavigation != TopBarNavigationVisible)
                    {
                        myPublishingWeb.IncludeInGlobalNavigation = TopBarNavigationVisible;
                        Updated = true;
                    }
                    if (myPublishingWeb.IncludeInCurrentNavigation != QuickLaunchVisible)
                    {
                        myPublishingWeb.IncludeInCurrentNavigation = QuickLaunchVisible;
                        Updated = true;
                    }
                    if (Updated)
                        myPublishingWeb.Update();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Exposes NodeTypes.Heading as an int for CreateNewNavNode. It returns 0 if reading the
        /// value fails.
        /// </summary>
        public int GetHeadingValue()
        {
            int retValue = 0;
            try
            {
                retValue = (int)NodeTypes.Heading;
            }
            catch
            {
            }
            return retValue;
        }
    }
}
