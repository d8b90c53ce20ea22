/*
 * Replicates SharePoint webs through a host connection. FindEntity locates the target web.
 * FillEntity reads a live SPWeb into a ReplicatorWebEntity. CreateEntity provisions a new child
 * web from such an entity, and UpdateEntity writes its settings onto an existing web. The lock
 * methods register a web's own event and its look-and-feel events with the host so that changes
 * made here are not replayed as new events. CreateEntity and CascadeEntity call Unlock before they
 * lock, and CreateEntity serialises web creation on a named mutex. Host settings read through
 * TestSetting switch parts on or off, such as the property bag, navigation merging, associated
 * groups and features.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM.LookAndFeel;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.STPHelpers;
using Lorvevex.PresentationPublisher;
using Brabefen.Replicator.Entities.LookAndFeel;
using Microsoft.SharePoint.Utilities;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    /// Web-level operations for the SharePoint object model. Nearly every step goes through
    /// OperationHost for settings, status messages and entity locks.
    /// </summary>
    public class WebOperations : OperationBase
    {
        /// <summary>
        /// Leaves the host unset. Most members read OperationHost, so one must be supplied before
        /// they are called.
        /// </summary>
        public WebOperations()
        {
        }

        /// <summary>
        /// Binds the operations to a host, which supplies the connection, root URL, settings and
        /// the locking used throughout this class.
        /// </summary>
        public WebOperations(IEntityOperationHost OperationHost)
            : base(OperationHost)
        {
            
        }

        /// <summary>
        /// The member names, turned into strings with ToString, are the setting keys read from the
        /// WebAddEvent handler settings.
        /// </summary>
        public enum WebEventSettings
        {
            /// <summary>
            /// Read by UpdateEntity; the property bag is written to the target only when this
            /// setting is true (default false).
            /// </summary>
            IncludePropertyBag,
            /// <summary>
            /// Read by FillEntity. Its value is the prefix passed to LoadPropertyBag, and "rep_" is
            /// used when reading the setting throws.
            /// </summary>
            UsePrefixForPropertyBagItems,
            /// <summary>
            /// Read by FillEntity. Its value is a comma-separated list of property bag keys, and
            /// each entry is trimmed of spaces.
            /// </summary>
            UseWhitelistForPropertyBagItems    
        };

        /// <summary>
        /// Created lazily by WebCreationMutex and kept for the life of this instance.
        /// </summary>
        private Mutex _webCreationMutex;

        /// <summary>
        /// A named, initially unowned mutex. Because it is named, every WebOperations instance and
        /// every other process in the same namespace that opens this name share the same lock.
        /// CreateEntity waits on it before adding a web and releases it in a finally block, which
        /// must run on the thread that acquired it.
        /// </summary>
        protected Mutex WebCreationMutex
        {
            get
            {
                // The handle is opened on first use only, so an instance that never creates a web
                // never touches the named mutex.
                if(_webCreationMutex == null)
                    _webCreationMutex = new Mutex(false, "LorvevexReplicator_WebCreationMutex");
                return _webCreationMutex;
            }
        }
        /// <summary>
        /// Web property that SharePoint uses to store a web's associated group IDs as a
        /// semicolon-separated list, read by getAssociateGroups and written by setAssociateGroups.
        /// </summary>
        private const string VTI_ASSOCIATE_GROUPS_PROP = "vti_associateGroups";

        /// <summary>
        /// Finds a copy of the given web entity in this OperationHost's connection, if one exists.
        /// </summary>
        /// <param name="ParentEntity">The parent of the web.</param>
        /// <param name="OldEntity">The web to find a match for.</param>
        /// <param name="NewEntity">The new version of the web, if known.</param>
        /// <returns>A web entity for the given web entity, or null if one wasn't found.</returns>
        public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
        {
            // OldEntity is the web as known from the other side. If it already wraps a live SPWeb
            // on this connection, it is returned unchanged.
            ReplicatorWebEntity siteToFind = OldEntity as ReplicatorWebEntity;
            ReplicatorWebEntity newWebEntity = NewEntity as ReplicatorWebEntity;

            ReplicatorWebEntity foundWeb = null, singleWebToFind = null, singleNewWebEntity = null;
            // Only a web whose SPWeb is already resolved counts as found; otherwise the search
            // falls back to the parent.
            if (siteToFind != null && siteToFind.GetSPWeb() != null)
            {
                foundWeb = siteToFind;
            }
            if (foundWeb == null)
            {
                // A site collection parent is replaced by a wrapper around its root web, so the
                // search below always starts from a web.
                if (ParentEntity is ReplicatorSiteEntity)
                {
                    ReplicatorSiteEntity parentSite = ParentEntity as ReplicatorSiteEntity;
                    singleWebToFind = new ReplicatorWebEntity();
                    singleWebToFind.SetSPWeb(parentSite, parentSite.GetSPSite().RootWeb);
                }
                else
                {
                    singleWebToFind = ParentEntity as ReplicatorWebEntity;
                }

                // The && clauses bind before ||. The parent web itself is the answer when the new
                // entity's server-relative URL equals the parent's, or when the old web has no
                // parent-relative URL (it is the root of its parent). In every other case the
                // child web at ParentRelativeUrl is looked up.
                try
                {
                    //unless this web is moved copied to a new location, we'll just look for it here
                    if (newWebEntity != null
                        && !string.IsNullOrEmpty(newWebEntity.ServerRelativeUrl) 
                        && newWebEntity.ServerRelativeUrl.Equals(singleWebToFind.ServerRelativeUrl)
                        || String.IsNullOrEmpty(siteToFind.ParentRelativeUrl))
                        singleNewWebEntity = singleWebToFind;
                    else                        
                        singleNewWebEntity = singleWebToFind.GetChildWebByURL(siteToFind.ParentRelativeUrl);
                }
                catch (FileNotFoundException)
                {
                    //no big deal, this just means the web was moved to a location that has not yet been versioned to the server
                }
                // A FileNotFoundException leaves singleNewWebEntity null, so the method returns
                // null and the caller treats the web as missing.
                if (singleNewWebEntity != null)
                    foundWeb = singleNewWebEntity;
            }
            // Null means no match was found, which the caller can take as a cue to create the web.
            return foundWeb;
        }

        /// <summary>
        /// parses a compound repositoryId to just the webid
        /// </summary>
        private System.Guid getWebId(string RepositoryId)
        {
            // For "x;{guid}", the second segment is parsed. A single segment or an unparseable
            // second segment both give Guid.Empty.
            System.Guid webId = System.Guid.Empty;
            // Only the segment at index 1 is used; any further segments are ignored.
            string[] ids = RepositoryId.Split(';');
            if (ids.Length > 1)
            {
                try { webId = new System.Guid(ids[1]); }
                catch { }
            }
            return webId;
        }

        /// <summary>
        /// Fills a web
        /// </summary>
        /// <param name="Entity">The web to fill</param>
        /// <param name="FillLevel">Determines whether to fill subwebs and lists</param>
        /// <param name="EntityCustomFillLevelFlag">Determines whether to fill everything else</param>
        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            // The requested levels are stored on the entity so later readers know how much of it
            // was filled.
            Entity.FillLevel = FillLevel;
            Entity.ContentFillLevel = EntityCustomFillLevelFlag;
            // The cast assumes a ReplicatorWebEntity and throws for any other entity type.
            ReplicatorWebEntity web = (ReplicatorWebEntity)Entity;
            // Binds the entity to its live SPWeb. Under a site collection it becomes the root web;
            // under a web it is looked up in AllWebs by EntityId, so EntityId must already hold
            // the web's ID.
            if (Entity.ParentEntity is ReplicatorSiteEntity)
            {
                ReplicatorSiteEntity parentSite = Entity.ParentEntity as ReplicatorSiteEntity;
                web.SetSPWeb(parentSite, parentSite.GetSPSite().RootWeb);
            }
            else
            {
                ReplicatorWebEntity parentWeb = Entity.ParentEntity as ReplicatorWebEntity;
                web.SetSPWeb(parentWeb, parentWeb.ParentSite.GetSPSite().AllWebs[web.EntityId]);
            }
            SPWeb spWeb = web.GetSPWeb();
            web.Title = spWeb.Title;
            string parentRelativeURL = string.Empty;
            // The ternary on the next line overwrites this assignment, so the root web, which has
            // no parent, ends up with an empty relative URL either way.
            if (spWeb.ParentWeb == null) parentRelativeURL = "";
            // For a web whose Url ends in /sites/a/b under a parent ending in /sites/a, the
            // substring is "/b", and the leading slash is then trimmed to "b".
            parentRelativeURL = spWeb.ParentWeb != null ? spWeb.Url.Substring(spWeb.ParentWeb.Url.Length) : "";
            if (parentRelativeURL.StartsWith("/")) parentRelativeURL = parentRelativeURL.Substring(1);
            // RootRelativeUrl is set only when the host has a root URL; otherwise it stays as it
            // was and ParentRelativeUrl keeps the value computed above.
            if (this.OperationHost != null && this.OperationHost.RootUrl != null)
            {
                string rootRelativeUrl = string.Empty;
                //If HostHeaderIsSiteName then GetRootRelativeURL() will return only the "/..". 
                //This would cause the wrong filter to be created in ListOperations and items returned from other site collections. 
                //Therefore we must set RootRelativeUrl on the web to be checked against its host site's root url. 
                //If we are working with a host header site then we set the RootRelativeUrl = WebURL. 
                //If  we are working with a managed path site then we set the RootRelativeUrl = ServerRelativeUrl (trim root url)
                if (spWeb.Site.HostHeaderIsSiteName)
                {
                    rootRelativeUrl = spWeb.Url;
                }
                else
                {
                    rootRelativeUrl = spWeb.ServerRelativeUrl;
                }

                // The prefix test is case-insensitive. For RootUrl "/sites/a" and web
                // "/sites/a/b", the result is "/b". A root URL of "/" strips nothing.
                if (!this.OperationHost.RootUrl.Equals("/") && rootRelativeUrl.ToLower().StartsWith(this.OperationHost.RootUrl.ToLower()))
                    rootRelativeUrl = rootRelativeUrl.Substring(this.OperationHost.RootUrl.Length);

                web.RootRelativeUrl = rootRelativeUrl;

                //if the root url is the current web url, there is no parentRelativeUrl
                if (string.IsNullOrEmpty(web.RootRelativeUrl))
                    parentRelativeURL = string.Empty;
            }
            web.ParentRelativeUrl = parentRelativeURL;
            // Everything up to the child-container step runs only when contents are to be filled.
            // Each section is then gated by its own custom fill flag.
            if (TestFillContents(FillLevel))
            {

                //General Tab
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebEntityFillLevel.Description)) web.Description = spWeb.Description;
                //Permissions Tab
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebEntityFillLevel.Permissions))
                {
                    web.HasUniquePermissions = spWeb.HasUniqueRoleAssignments;
                    web.HasUniguePermissionLevels = spWeb.HasUniqueRoleDefinitions;
                }

                // web Templates Tab
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebEntityFillLevel.Template))
                {
                    // Stored as "template#configuration", for example "STS#0". CreateEntity hands
                    // this to determineWebTemplateFromBaseTemplates when no custom template file
                    // is found.
                    web.Template = string.Format("{0}#{1}", spWeb.WebTemplate, spWeb.Configuration);
                    STPHelper helper = STPHelper.CreateHelper();
                    // FindCustomTemplate returns the locale of the custom template through this
                    // ref parameter. It is saved only when a file name comes back.
                    uint lcid = 0;
                    String siteTemplateFileName = helper.FindCustomTemplate(this.OperationHost, web, ref lcid);

                    if (!string.IsNullOrEmpty(siteTemplateFileName))
                    {
                        web.SiteTemplateFileName = siteTemplateFileName;
                        web.SiteTemplateFileNameLCID = lcid;
                    }
                }

                // Runs whatever the fill flags are. The flag only decides whether missing
                // associated groups may be added later, and host settings can override it.
                getAssociateGroups(web, TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebEntityFillLevel.AddMissingAssociatedGroups) );

                // Other
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebEntityFillLevel.Other))
                {
                    web.Theme = spWeb.Theme;
                    // LCID comes from the web's locale, while Language is the web's UI language.
                    // UpdateEntity sets the target locale from LCID, and CreateEntity uses
                    // Language for provisioning.
                    web.LCID = (uint)spWeb.Locale.LCID;
                    web.Language = spWeb.Language;

                    ReplicatorSiteEntity parentSite = web.ParentSite;
                    // A failure to resolve the web's author is ignored, leaving ContentAuthor as
                    // an empty user entity.
                    try
                    {
                        web.ContentAuthor = new ReplicatorUserEntity();
                        ((ReplicatorUserEntity)web.ContentAuthor).SetSPUser(parentSite, web.GetSPWeb().Author);
                    }
                    catch { }

                    web.ModifiedTime = web.GetSPWeb().LastItemModifiedDate;

                    // Blog webs also carry the Modified date and Editor of the first item in the
                    // posts list. The list is found by its localized title for the web's locale,
                    // and UpdateEntity copies these values onto a new blog's posts.
                    if (web.GetSPWeb().WebTemplate.Equals("BLOG"))
                    {
                        string postsListName = SPUtility.GetLocalizedString("$Resources:posts_schema_blg_title","core",(uint)spWeb.Locale.LCID);
                        web.ContentModifiedTime = (DateTime)web.GetSPWeb().Lists[postsListName].Items[0]["Modified"];
                        web.ContentEditor = new ReplicatorUserEntity();
                        ((ReplicatorUserEntity)web.ContentEditor).SetSPUser(parentSite, web.GetSPWeb().Lists[postsListName].Items[0]["Editor"].ToString());
                    }
                    
                    // Navigation inheritance is copied only when the web exposes a navigation
                    // object.
                    if( web.GetSPWeb().Navigation != null )
                        web.InheritNavigation = web.GetSPWeb().Navigation.UseShared;
                    // Get a version tab only when the platform version is above WSS30
                    if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
                    {
                        web.UIVersion = WSSVersionHelper.GetPropertyValue<int>(spWeb, "UIVersion");
                        web.UIVersionConfigurationEnabled = WSSVersionHelper.GetPropertyValue<bool>(spWeb, "UIVersionConfigurationEnabled");
                    }
                }

                // Feature Tab
                if (!OperationHost.TestSetting(false, "Lorvevex.Replicator.EventHandlers.SiteAddEvent", Constants.SiteEventSettings.ExcludeFeatures.ToString())
                    && TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebEntityFillLevel.Features))
                {
                    List<Guid> featureGUIDs = new List<Guid>();
                    // Only features with a definition that is not hidden are recorded, by
                    // definition ID.
                    foreach (SPFeature feature in spWeb.Features)
                        if (feature.Definition != null && !feature.Definition.Hidden)
                            featureGUIDs.Add(feature.DefinitionId);
                    // With no qualifying features, web.Features is left untouched rather than set
                    // to an empty array.
                    if (featureGUIDs.Count > 0)
                        web.Features = featureGUIDs.ToArray();
                }

                // Site Logo & Description
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebEntityFillLevel.Logo))
                {
                    web.SiteLogoDescription = web.GetSPWeb().SiteLogoDescription;
                    // The logo URL is wrapped in a URL entity parented to the web, so it can be
                    // resolved relative to it on the other side.
                    SPUrlEntity logo = new SPUrlEntity();
                    logo.ParentEntity = web;
                    logo.SetUrl(web.GetSPWeb().SiteLogoUrl);
                    web.SiteLogoUrl = logo;
                }

                // Default Page
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebEntityFillLevel.WelcomePage))
                {
                    // Publishing webs keep their welcome page in publishing settings, while other
                    // webs use the root folder's WelcomePage.
                    if (PublishingHelper.IsPublishingWebNavigation(web.GetSPWeb()))
                    {
                        web.DefaultPageUrl = PublishingHelper.GetPublishingWelcomePage(web.GetSPWeb());
                    }
                    else
                    {
                        SPFolder rootFolder = web.GetSPWeb().RootFolder;
                        web.DefaultPageUrl = rootFolder.WelcomePage;
                    }
                }
                //
                // LookAndFeel
                //
                // Note: the FillEntity method is also being called by other Operations (LTH Services) that do not have the LookAndFeel dll loaded.
                // FillLevel WebEntityFillLevel.SiteNavigation is the sole indicator whether or not the LookAndFeel dll is loaded.  When WebEntityFillLevel.SiteNavigation is off,
                //          don't reference anything in the LookAndFeel classes
                //
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebEntityFillLevel.SiteNavigation))
                {
                    // The rethrowing catch passes every exception through unchanged.
                    try
                    {
                        //The call to EnsureChildControls to recursively add the control to the control tree is expensive! 
                        //Therefore we want to avoid calling it multiple times during the same fill, so we are going to make
                        //sure that the SPWeb is refreshed before we call EnsureChildControls.
                        web.Refresh();
                        // Replaces web.SiteNavigation only when ProcessNavigationEvent accepts
                        // this web's URL. When it refuses, a moved-web warning is marked and the
                        // existing navigation data is kept.
                        SiteNavigationEntity siteNavigationEntity = new SiteNavigationEntity();
                        if (web.SiteNavigation != null)
                        {
                            if (web.SiteNavigation.ProcessNavigationEvent(web.ServerRelativeUrl))
                            {
                                object val = null;
                                bool mergeSettings = true;
                                // MergeLists is true only when the setting is present and its
                                // value is "TRUE" in any case. If reading the setting throws, for
                                // example because the value is null, the default of true is kept.
                                try
                                {
                                    if (OperationHost.TestSetting(true, "Lorvevex.PresentationPublisher.EventHandlers.SiteNavigationUpdateEvent", Constants.SiteSettingsUpdateEventSettings.MergeListsInNavigation.ToString(), out val) && ((string)val).ToUpper() == "TRUE")
                                        mergeSettings = true;
                                    else
                                        mergeSettings = false;
                                }
                                catch { }
                                siteNavigationEntity.MergeLists = mergeSettings;


                                // The same pattern repeats for ValidateListURLs: an explicit
                                // setting decides, and an exception leaves it true.
                                val = null;
                                mergeSettings = true;
                                try
                                {
                                    if (OperationHost.TestSetting(true, "Lorvevex.PresentationPublisher.EventHandlers.SiteNavigationUpdateEvent", Constants.SiteSettingsUpdateEventSettings.ValidateListURLs.ToString(), out val) && ((string)val).ToUpper() == "TRUE")
                                        mergeSettings = true;
                                    else
                                        mergeSettings = false;
                                }
                                catch { }
                                siteNavigationEntity.validateListURLs = mergeSettings;

            
                                //get the source navigation data
                                siteNavigationEntity.LoadSiteNavigationEntity(web.SiteNavigation, web, OperationHost);

                                //default on override (a config setting is required to override this default)
                                //it is convenient to have the site we're copying the nav from to be overriden
                                try
                                {
                                    // The default for adding missing groups is whether the host
                                    // has event 500 in the site event group. A failure leaves the
                                    // entity's own default.
                                    siteNavigationEntity.AddGroupIfMissing = OperationHost.ContainsEvent(EventGroupIds.SiteEvents, 500);
                                }
                                catch { }

                                //We are experimenting with allowing the source and target to override the validateListURL and IncludeMissingGroups values.
                                //We may opt back out of this in the future.
                                try
                                {                                    
                                    object includeGroupsValue = null;
                                    // An IncludeGroups value of "TRUE" or "FALSE" overrides that
                                    // default; any other value, or a missing setting, leaves it
                                    // alone.
                                    bool settingValue = OperationHost.TestSetting(false, "Lorvevex.PresentationPublisher.EventHandlers.SiteNavigationUpdateEvent", Constants.SiteSettingsUpdateEventSettings.IncludeGroups.ToString(), out includeGroupsValue);
                                    if (settingValue && ((string)includeGroupsValue).ToUpper() == "TRUE")
                                        siteNavigationEntity.AddGroupIfMissing = true;
                                    if (settingValue && ((string)includeGroupsValue).ToUpper() == "FALSE")
                                        siteNavigationEntity.AddGroupIfMissing = false;


                                    
                                }
                                catch { }

                                // The navigation entity replaces the web's navigation only once it
                                // is fully loaded and configured.
                                web.SiteNavigation = siteNavigationEntity;
                            }
                            else
                                OperationHost.MarkStatus(Status.Warning, ResourceText.GetString("WARNING_WEB_MOVED"));
                        }
                    }
                    catch
                    {
                        throw;
                    }

                }
                // LookAndFeel
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebEntityFillLevel.MasterPage))
                {
                    // Records the web's master page, custom master page and alternate CSS, and for
                    // each whether it points into the current, parent or root web. The URLs are
                    // then rewritten relative to the web.
                    SiteMasterPageEntity siteMasterPage = new SiteMasterPageEntity();
                    siteMasterPage.ParentEntity = web;
                    SiteMasterPageOperations smpo = new SiteMasterPageOperations(OperationHost);

                    try
                    {
                        siteMasterPage.SiteUrl = web.GetSPWeb().ServerRelativeUrl;
                        try
                        {
                            // The inheritance flags come from the web's property bag. Any
                            // conversion or lookup failure skips all three, leaving them at their
                            // defaults.
                            siteMasterPage.InheritsMasterUrl = Convert.ToBoolean(web.GetSPWeb().AllProperties["__InheritsMasterUrl"]);
                            siteMasterPage.InheritsCustomMasterUrl = Convert.ToBoolean(web.GetSPWeb().AllProperties["__InheritsCustomMasterUrl"]);
                            siteMasterPage.InheritsAlternateCssUrl = Convert.ToBoolean(web.GetSPWeb().AllProperties["__InheritsAlternateCssUrl"]);    
                        }
                        catch { }                                             
                        // Lets actually work out the path to the URL and handle appropriately.
                        // This will rebase the path to _catalogs as this is relative to all sites.
                        try
                        {
                            // The gallery is looked up by its display title. If it is not found,
                            // MasterPageUrl is left unset.
                            SPList masterPageGallery = web.GetSPWeb().Lists["Master Page Gallery"];
                            siteMasterPage.MasterPageUrl = masterPageGallery.RootFolder.Url;
                        }
                        catch{}
                        siteMasterPage.CustomMasterUrl = web.GetSPWeb().CustomMasterUrl;
                        siteMasterPage.MasterUrl = web.GetSPWeb().MasterUrl;
                        siteMasterPage.AlternateCssUrl = web.GetSPWeb().AlternateCssUrl;

                        // This calculates where this file is relative to the current web (if any)
                        try
                        {
                            // For web "/sites/a", catalogPath becomes "/sites/a/_catalogs". For
                            // the root "/", no slash is added, giving "/_catalogs".
                            string catalogPath = web.GetSPWeb().ServerRelativeUrl;
                            string alternateCSSCatalogPath = web.GetSPWeb().ServerRelativeUrl;
                            if (catalogPath[catalogPath.Length - 1] != '/')
                            {
                                catalogPath += "/";
                            }
                            catalogPath += "_catalogs";

                            // checkURLPosition returns three flags, in order: the URL is under the
                            // current web, the parent web, or the root web.
                            bool[] results = smpo.checkURLPosition(web, siteMasterPage.MasterUrl, catalogPath, false);
                            siteMasterPage.UsesCurrentWeb = results[0];
                            siteMasterPage.UsesParentWeb = results[1];
                            siteMasterPage.UsesRootWeb = results[2];

                            results  = smpo.checkURLPosition(web, siteMasterPage.CustomMasterUrl, catalogPath, false);
                            siteMasterPage.CustomUsesCurrentWeb = results[0];
                            siteMasterPage.CustomUsesParentWeb = results[1];
                            siteMasterPage.CustomUsesRootWeb = results[2];

                            // The alternate CSS check uses the web's own URL with a trailing
                            // slash, not its _catalogs folder, and passes true as the last
                            // argument.
                            if (alternateCSSCatalogPath[alternateCSSCatalogPath.Length - 1] != '/')
                            {
                                alternateCSSCatalogPath += "/";
                            }
                            results = smpo.checkURLPosition(web, siteMasterPage.AlternateCssUrl, alternateCSSCatalogPath, true);
                            siteMasterPage.AlternateCssUrlUsesCurrentWeb = results[0];
                            siteMasterPage.AlternateCssUrlUsesParentWeb = results[1];
                            siteMasterPage.AlternateCssUrlUsesRootWeb = results[2];
                        }
                        catch { }

                        // This calculates where this file is relative to the site (if any)
                        siteMasterPage.CustomMasterUrl = smpo.cleanURL(siteMasterPage.SiteUrl, siteMasterPage.CustomMasterUrl,false);
                        siteMasterPage.MasterUrl = smpo.cleanURL(siteMasterPage.SiteUrl, siteMasterPage.MasterUrl,false);
                        siteMasterPage.AlternateCssUrl = smpo.cleanURL(siteMasterPage.SiteUrl, siteMasterPage.AlternateCssUrl,true);
                    }
                    catch
                    {
                        throw;
                    }

                    // Attached even when some of the inner steps failed silently, so partially
                    // filled values can be carried over.
                    web.SiteMasterPage = siteMasterPage;
                }

                // Navigation
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebEntityFillLevel.SiteNavigation))
                {
                    // Tree view and quick launch ride on the SiteNavigation flag rather than a
                    // flag of their own.
                    web.TreeViewEnabled = web.GetSPWeb().TreeViewEnabled;
                    web.QuickLaunchEnabled = web.GetSPWeb().QuickLaunchEnabled;
                }

                // Lists
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebEntityFillLevel.Lists))
                {
                    // Each list is filled to Contents level through a ListOperations instance that
                    // shares this host, so list fills use the same root URL and settings.
                    List<IListEntity> lists = new List<IListEntity>();
                    ListOperations listOps = new ListOperations();
                    listOps.OperationHost = this.OperationHost;
                    foreach (SPList obj in web.GetSPWeb().Lists)
                    {
                        ReplicatorListEntity list = new ReplicatorListEntity();
                        list.SetSPList(web, obj);
                        listOps.FillEntity(list, EntityFillLevel.Contents);
                        lists.Add(list);
                    }

                    // As with features, no lists means web.Lists is left unchanged.
                    if (lists.Count > 0)
                        web.Lists = lists.ToArray();
                    

                }

                // Property Bag
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebEntityFillLevel.PropertyBag))
                {
                    // A fresh property bag entity is created on every fill. The settings below
                    // decide the key prefix and whitelist handed to LoadPropertyBag.
                    web.PropertyBag = new ReplicatorPropertyBagEntity();
                    bool includePropertyBag = true;
                    bool whitelistOnly = false;
                    object prefix = null;
                    object whitelistOnlyStr = null;
                    try
                    {
                        // includePropertyBag is the result of the prefix setting, with true as the
                        // default. That result then serves as the default for the whitelist
                        // setting.
                        includePropertyBag = OperationHost.TestSetting(includePropertyBag, "Lorvevex.Replicator.EventHandlers.WebAddEvent", WebEventSettings.UsePrefixForPropertyBagItems.ToString(), out prefix);
                        whitelistOnly = OperationHost.TestSetting(includePropertyBag, "Lorvevex.Replicator.EventHandlers.WebAddEvent", WebEventSettings.UseWhitelistForPropertyBagItems.ToString(), out whitelistOnlyStr);
                    }
                    catch
                    {
                        // When reading the settings throws and no prefix was returned, the prefix
                        // "rep_" is used.
                        if (includePropertyBag && prefix == null) prefix = "rep_";
                    }
                    string prefixStr = string.Empty;
                    List<string> whitelist = null;
                    if (includePropertyBag && prefix != null) prefixStr = prefix.ToString();
                    // For the value "a, b ,c", the whitelist becomes ["a","b","c"]. A null
                    // whitelist means no whitelist filtering is applied.
                    if (whitelistOnly && whitelistOnlyStr != null)
                    {
                        whitelist = whitelistOnlyStr.ToString().Split(',').ToList();
                        for (int i = 0; i < whitelist.Count; i++)
                        {
                            whitelist[i] = whitelist[i].Trim(' ');
                        }
                    }
                    web.PropertyBag.LoadPropertyBag(web, prefixStr, whitelist);
                }
            }

            //Get the lists (calendars, lists, libraries, challenges)
            if (TestFill(EntityFillLevel.Contents, FillLevel))
            {
                // Lists come first, sorted by title, then subwebs, sorted by title. Children are
                // only bound to their platform objects here; they are not filled.
                List<IEntity> childContainers = new List<IEntity>();

                foreach (SPList list in web.GetSPWeb().Lists.Cast<SPList>().OrderBy(list => list.Title))
                {
                    ReplicatorListEntity replList = new ReplicatorListEntity();
                    replList.SetSPList(web, list);
                    childContainers.Add(replList);
                }

                foreach (SPWeb childWeb in web.GetSPWeb().Webs.Cast<SPWeb>().OrderBy(subWeb => subWeb.Title))
                {
                    ReplicatorWebEntity replWeb = new ReplicatorWebEntity();
                    replWeb.SetSPWeb(web, childWeb);
                    childContainers.Add(replWeb);
                }
                

                Entity.ChildContainers = childContainers.ToArray();
            }

            // The display name is always set, whatever the fill level, for example "Team -
            // /sites/a/team".
            web.EntityName = string.Format("{0} - {1}", web.Title, web.ServerRelativeUrl);
        }

        /// <summary>
        /// Webs never report a conflict, so callers always proceed with the operation.
        /// </summary>
        public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
        {
            return false;
        }

        public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
            // The EventId passed in is replaced by -1, so the public override never takes the
            // 700–702 branches in lockEntity.
            this.lockEntity(-1, ParentEntity, OldEntity, NewEntity, TargetEntity, IgnoreEvent, ForceAdded);
        }

        public void lockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
            // When the target is not a web, only the parent is locked, with event -1 and the
            // parent's repository ID.
            IWebEntity newWeb = TargetEntity as IWebEntity;

            if( newWeb == null )
            {
                OperationHost.LockEntity(ParentEntity.EntityId, -1, Guid.Empty, string.Empty, true, false, ParentEntity.RepositoryId);
            }
            else
            {
                Guid entityId = Guid.Empty;
                string webTitle = string.Empty;
                // Events 700 lock the parent with the new title, and 701 or 702 lock the web
                // itself. Any other ID, including -1, locks with an empty GUID and title.
                switch (EventId)
                {
                    case 700: entityId = ParentEntity.EntityId; webTitle = newWeb.Title; break;
                    case 701:
                    case 702: entityId = newWeb.EntityId; break;
                }
                OperationHost.LockEntity(EventId, entityId, webTitle, IgnoreEvent, ForceAdded);

                IWebEntity attachedWeb = null;
                // newWeb is known to be non-null here, so the look-and-feel locks below always run
                // in this branch.
                if (newWeb != null) attachedWeb = newWeb;
                if (attachedWeb != null)
                {
                    this.LockLookAndFeelEvents(attachedWeb);
                    // A web that is not the root also gets its parent's look-and-feel events
                    // locked, because changes to a child can raise events on the parent.
                    if (attachedWeb.GetSPWeb() != null && !attachedWeb.GetSPWeb().IsRootWeb)
                    {
                        ReplicatorSiteEntity parentsite = ((ReplicatorWebEntity)attachedWeb).ParentSite;
                        ReplicatorWebEntity parentWeb = new ReplicatorWebEntity();
                        parentWeb.SetSPWeb(parentsite, attachedWeb.GetSPWeb().ParentWeb);
                        this.LockLookAndFeelEvents(parentWeb);
                    }
                }
            }
        }



        //
        // LookAndFeel locks
        //
        public void LockLookAndFeelEvents(IWebEntity Web)
        {
            // Locks the navigation event and then five look-and-feel update events for this web. A
            // null web locks nothing.
            if (Web != null)
            {
                SiteNavigationOperations.SiteNavigationLock(OperationHost, Web, true, false);

                ppSiteTitleLock(Web);
                ppSiteThemeLock(Web);
                ppSiteTreeViewLock(Web);
                ppSiteWelcomePageLock(Web);
                ppSiteMasterPageLock(Web);
            }
        }

        /// <summary>
        /// Each of the pp…Lock methods locks the same event twice for the web: once with an empty
        /// name and once with the web's title. Errors are swallowed, and nothing happens without a
        /// host.
        /// </summary>
        internal void ppSiteTitleLock(IWebEntity Web)
        {
            if (OperationHost != null)
            {
                try
                {
                    OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteTitleUpdate, Web.EntityId, string.Empty, true, false);
                    OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteTitleUpdate, Web.EntityId, Web.GetSPWeb().Title, true, false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Locks the tree view update event, both without a name and under the web's title.
        /// </summary>
        internal void ppSiteTreeViewLock(IWebEntity Web)
        {
            if (OperationHost != null)
            {
                try
                {
                    OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteTreeViewUpdate, Web.EntityId, string.Empty, true, false);
                    OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteTreeViewUpdate, Web.EntityId, Web.GetSPWeb().Title, true, false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Locks the theme update event, both without a name and under the web's title.
        /// </summary>
        internal void ppSiteThemeLock(IWebEntity Web)
        {
            if (OperationHost != null)
            {
                try
                {
                    OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteThemeUpdate, Web.EntityId, string.Empty, true, false);
                    OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteThemeUpdate, Web.EntityId, Web.GetSPWeb().Title, true, false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Locks the welcome page update event, both without a name and under the web's title.
        /// </summary>
        internal void ppSiteWelcomePageLock(IWebEntity Web)
        {
            if (OperationHost != null)
            {
                try
                {
                    OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteWelcomePageUpdate, Web.EntityId, string.Empty, true, false);
                    OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteWelcomePageUpdate, Web.EntityId, Web.GetSPWeb().Title, true, false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Locks the master page update event, both without a name and under the web's title.
        /// </summary>
        internal void ppSiteMasterPageLock(IWebEntity Web)
        {
            if (OperationHost != null)
            {
                try
                {
                    OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteMasterPageUpdate, Web.EntityId, string.Empty, true, false);
                    OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteMasterPageUpdate, Web.EntityId, Web.GetSPWeb().Title, true, false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Provisions a new web under ParentEntity from NewEntity. A custom template file is
        /// preferred; otherwise a base template is resolved by name and locale. The new web is then
        /// wrapped, locked and waited on until provisioned before it is returned.
        /// </summary>
        public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
        {
            ReplicatorWebEntity newWeb = (ReplicatorWebEntity)NewEntity;
            ReplicatorWebEntity resultEntity = null;

            IEntity parent = null;
            ReplicatorWebEntity parentWeb = null;
            ReplicatorSiteEntity parentSite = null;
            SPWeb result = null;
            // Under a site collection, the parent web is the root web and the entity parent stays
            // the site. Under a web, the site is taken from that web.
            if (ParentEntity is ReplicatorSiteEntity)
            {
                parentSite = ParentEntity as ReplicatorSiteEntity;
                parent = parentSite;
                parentWeb = new ReplicatorWebEntity();
                parentWeb.SetSPWeb(parentSite, parentSite.GetSPSite().RootWeb);
            }
            else
            {
                parentWeb = (ReplicatorWebEntity)ParentEntity;
                parent = parentWeb;
                parentSite = parentWeb.ParentSite;
            }
            try
            {
                // The named mutex is held until the finally block, so only one web is created at a
                // time by any holder of this mutex name.
                WebCreationMutex.WaitOne();
                SPWebTemplate webTemplate = null;
                // A custom template is looked up by the file name and locale recorded by
                // FillEntity. If it is not found, an error status is marked and creation falls
                // back to the base template path below.
                if (!string.IsNullOrEmpty(newWeb.SiteTemplateFileName))
                {
                    webTemplate = STPHelper.CreateHelper().GetCustomWebTemplate(parentWeb, newWeb.SiteTemplateFileNameLCID, newWeb.SiteTemplateFileName);

                    if (webTemplate == null)
                    {
                        string message = string.Format(ResourceText.GetString("TEMPLATE_NOT_FOUND"), newWeb.SiteTemplateFileName);
                        OperationHost.MarkStatus(Status.Error, message);
                    }
                }



                if (!string.IsNullOrEmpty(newWeb.SiteTemplateFileName) && webTemplate != null)
                {
                    try
                    {
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("WebOperations::CreateEntity", "Adding new Site using webTemplate=" + webTemplate.Name);

                        // Language.Value throws when Language is null, so NewEntity must carry a
                        // language. HasUniquePermissions null is treated as false.
                        result = AddChildWeb(
                                parentSite.GetSPSite().Url,
                                parentWeb.SiteRelativeUrl, newWeb.ParentRelativeUrl,
                                newWeb.Title, newWeb.Description,
                                newWeb.Language.Value, webTemplate,
                                newWeb.HasUniquePermissions != null ? newWeb.HasUniquePermissions.GetValueOrDefault() : false);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                else
                {
                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("WebOperations::CreateEntity", "determineWebTemplate - WebTemplateName=" + newWeb.Template + " _lcid=" + newWeb.LCID.ToString());

                    ReplicatorWebEntity rootWeb = new ReplicatorWebEntity();
                    rootWeb.SetSPWeb(parentSite, parentSite.GetSPSite().RootWeb);
                    // Resolves a usable template name by trying several locales, with the site
                    // collection's root web as the search base. LCID and Language must both have
                    // values.
                    string newWebTemplate = determineWebTemplateFromBaseTemplates(rootWeb, newWeb.Template, newWeb.LCID.Value, newWeb.Language.Value, false);

                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("WebOperations::CreateEntity", "Adding new Site using templateName=" + newWebTemplate);
                    result = AddChildWeb(
                                parentSite.GetSPSite().Url,
                                parentWeb.SiteRelativeUrl, newWeb.ParentRelativeUrl,
                                newWeb.Title, newWeb.Description,
                                newWeb.Language.Value, newWebTemplate,
                                newWeb.HasUniquePermissions != null ? newWeb.HasUniquePermissions.GetValueOrDefault() : false);
                }

                // The new web is wrapped under the entity parent: the site for a root-level child,
                // or the parent web otherwise.
                resultEntity = new ReplicatorWebEntity();
                resultEntity.SetSPWeb(parent, result);
                
                //Unlock the AllowUnsafeUpdates flag before other events fire AllowUnsafeUpdates =True, Causes the item to remain read-only & all updates have to go through special methods;
                OperationHost.Unlock();
                //Lock so other events don't screw with us
                this.lockEntity(-1, parent, OldEntity, NewEntity, resultEntity, true, false);
                //Need to wait until it's provisioned or we will get lock conflicts in post events
                resultEntity.WaitForProvisioned(parentSite);
                // The look-and-feel locks are repeated after provisioning, for the new web and for
                // its parent unless it is the root.
                this.LockLookAndFeelEvents(resultEntity);
                if (!resultEntity.GetSPWeb().IsRootWeb)
                {
                    ReplicatorWebEntity parentWebEntity = new ReplicatorWebEntity();
                    parentWebEntity.SetSPWeb(parentSite, resultEntity.GetSPWeb().ParentWeb);
                    this.LockLookAndFeelEvents(parentWebEntity);
                }
                return resultEntity;
            }
            finally
            {
                // Runs on success and on every exception, including those from AddChildWeb, so the
                // mutex is never left held by this call.
                WebCreationMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Adds a web from a custom template object. The site-relative parent URL and the new web's
        /// relative URL are joined with "/", and one leading slash is removed. For "/sites/a" and
        /// "team", the result is "sites/a/team". The SPWeb and the site collection are both closed
        /// before the web is returned.
        /// </summary>
        internal SPWeb AddChildWeb(string SiteURL, string SiteRelativeURL, string ParentRelativeURL, string Title, string Description, uint LCID, SPWebTemplate WebTemplate, bool HasUniquePermissions)
        {
            SPWeb result = null;
            Guid webId = Guid.Empty;

            // A new SPSite is opened from the URL so the web is added through its own site
            // collection object, which is closed below.
            SPSite site = new SPSite(SiteURL);
            // Only one leading slash is removed, so a trailing slash or an empty ParentRelativeURL
            // is passed to Webs.Add as it is.
            string newUrlToAddChildTo = SiteRelativeURL + "/" + ParentRelativeURL;
            if (newUrlToAddChildTo.StartsWith("/")) newUrlToAddChildTo = newUrlToAddChildTo.Substring(1);

            result = site.RootWeb.Webs.Add(newUrlToAddChildTo, Title, Description, LCID, WebTemplate, HasUniquePermissions, false);
            if (result != null)
            {
                webId = result.ID;
                // The returned object has been closed. Callers only pass it to SetSPWeb.
                result.Close();
            }
            //Site Collection object should be disposed
            if (site != null) 
                site.Close();

            return result;
        }

        /// <summary>
        /// Same as the overload above, but the template is given by name. Slashes are trimmed from
        /// both ends, so "/" + "/" + "team/" becomes "team".
        /// </summary>
        internal SPWeb AddChildWeb(string SiteURL, string SiteRelativeURL, string ParentRelativeURL, string Title, string Description, uint LCID, string WebTemplate, bool HasUniquePermissions)
        {
            SPWeb result = null;
            Guid webId = Guid.Empty;

            SPSite site = new SPSite(SiteURL);
            string newUrlToAddChildTo = SiteRelativeURL + "/" + ParentRelativeURL;
            // Trim removes every leading and trailing slash, unlike the single leading slash
            // removed in the other overload.
            newUrlToAddChildTo = newUrlToAddChildTo.Trim(new char[] { '/' });

            result = site.RootWeb.Webs.Add(newUrlToAddChildTo, Title, Description, LCID, WebTemplate, HasUniquePermissions, false);
            if (result != null)
            {
                webId = result.ID;
                result.Close();
            }
            //Site Collection object should be disposed
            if (site != null)
                site.Close();

            return result;
        }


        /// <summary>
        /// Applies NewEntity's settings to the live target web in this order: permissions, theme,
        /// UI version, associated groups, locale, authorship, modified time, property bag, then the
        /// URL move. One Update persists these, and features are added afterwards.
        /// </summary>
        public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
        {
            ReplicatorWebEntity newWeb = (ReplicatorWebEntity)NewEntity;
            ReplicatorWebEntity targetWeb = (ReplicatorWebEntity)TargetEntity;



            // rootSite is the site collection used to resolve users and to lock feature events.
            // For a web parent, it is taken from that web.
            ReplicatorSiteEntity rootSite = null;
            if (TargetEntity.ParentEntity is ReplicatorSiteEntity)
            {
                rootSite = TargetEntity.ParentEntity as ReplicatorSiteEntity;
                new ReplicatorWebEntity().SetSPWeb(rootSite, rootSite.GetSPSite().RootWeb);
            }
            else rootSite = ((ReplicatorWebEntity)TargetEntity.ParentEntity).ParentSite;

            //If not targeting a  root web set HasUniquePermissions
            if (!targetWeb.GetSPWeb().IsRootWeb)
            {
                // Only non-root webs are touched. True breaks inheritance, copying the current
                // role assignments, if it is not already unique. False resets inheritance if it is
                // unique. Null leaves permissions as they are.
                if (newWeb.HasUniquePermissions != null && newWeb.HasUniquePermissions.Value)
                {
                    if (!targetWeb.GetSPWeb().HasUniqueRoleAssignments)
                        targetWeb.GetSPWeb().BreakRoleInheritance(true);
                }
                else if (newWeb.HasUniquePermissions != null && targetWeb.GetSPWeb().HasUniqueRoleAssignments) targetWeb.GetSPWeb().ResetRoleInheritance();
            }

            //Apply Theme (only applies if needed)
            if (newWeb.Theme != null && targetWeb.GetSPWeb().Theme != null && !targetWeb.GetSPWeb().Theme.Equals(newWeb.Theme))
                targetWeb.GetSPWeb().ApplyTheme(newWeb.Theme);

            //Valid values are 2 or 3. Scenarios for which this property is valid is post 2007 sites. Furthermore, you can update only property values greater than the current value, 
            // because updating to a lesser version value is dangerous and can cause the site to be inoperable.
            if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
            {
                // UIVersion is changed only when it differs from the target and does not exceed
                // the connection's MaxUIVersion. The connection type and property are found by
                // reflection, and the step is skipped if either is missing.
                int targetUIVersion = WSSVersionHelper.GetPropertyValue<int>(targetWeb.GetSPWeb(), "UIVersion");
                if (newWeb.UIVersion.HasValue && targetUIVersion != newWeb.UIVersion)
                {
                    Type connType = Assembly.Load("Lorvevex.Replicator").GetType("Brabefen.Connections.SOM.Connection");
                    if (connType != null)
                    {
                        PropertyInfo maxVerProp = connType.GetProperty("MaxUIVersion");
                        if (maxVerProp != null)
                        {
                            int maxVer = (int)maxVerProp.GetValue(OperationHost.Connection, null);
                            if (newWeb.UIVersion <= maxVer)
                            {

                                // A value the platform rejects as out of range, such as one lower
                                // than the current version, is ignored and the target keeps its
                                // version.
                                try { WSSVersionHelper.SetPropertyValue<int>(targetWeb.GetSPWeb(), "UIVersion", newWeb.UIVersion.Value); }
                                catch (ArgumentOutOfRangeException)
                                {
                                    //means the value passed is lower than the current target value which is not supported
                                }
                            }
                        }
                    }
                }
                if (newWeb.UIVersionConfigurationEnabled != null)
                {
                    WSSVersionHelper.SetPropertyValue<bool>(targetWeb.GetSPWeb(), "UIVersionConfigurationEnabled", newWeb.UIVersionConfigurationEnabled.Value);
                }
            }

            // Rewrites the target's associated-group property from the new entity's groups,
            // resolved on the target site.
            setAssociateGroups(targetWeb, newWeb);

            if (newWeb.LCID.HasValue)
            {
                // Sets the target's locale from the entity's LCID only when one is present.
                targetWeb.GetSPWeb().Locale = new System.Globalization.CultureInfo((int)newWeb.LCID.Value);
            }

            if (newWeb.ContentAuthor != null || newWeb.ContentEditor != null)
            {
                ReplicatorUserEntity srcAuthor = null;
                ReplicatorUserEntity srcEditor = null;

                UserOperations userOps = new UserOperations(OperationHost);
                // Source users are matched on the target site and must resolve through EnsureUser
                // before they are used. For example, a user that cannot be found leaves
                // foundauthor false.
                if (newWeb.ContentAuthor != null)
                    srcAuthor = (ReplicatorUserEntity)userOps.FindEntity(rootSite, newWeb.ContentAuthor, null);

                bool foundauthor = srcAuthor != null && targetWeb.GetSPWeb().EnsureUser(srcAuthor.EntityName) != null ? true : false;
                if (newWeb.ContentEditor != null)
                    srcEditor = (ReplicatorUserEntity)userOps.FindEntity(rootSite, newWeb.ContentEditor, null);


                bool foundeditor = srcEditor != null && targetWeb.GetSPWeb().EnsureUser(srcEditor.EntityName) != null ? true : false;

                // Only for a newly created blog with a resolved editor: every item in the
                // localized posts list is locked for add and update events. Its author, editor and
                // modified date are then overwritten with SystemUpdate(false), which does not add
                // a new version.
                if (IsNew && foundeditor && targetWeb.GetSPWeb().WebTemplate.Equals("BLOG"))
                {
                    string postsListName = SPUtility.GetLocalizedString("$Resources:posts_schema_blg_title", "core", targetWeb.GetSPWeb().Language);
                    ReplicatorListEntity bList = new ReplicatorListEntity();
                    bList.SetSPList(targetWeb, targetWeb.GetSPWeb().Lists[postsListName]);
                    foreach (SPListItem item in bList.GetAllItems())
                    {
                        ReplicatorUserEntity editor = new ReplicatorUserEntity();
                        editor.SetSPUser(rootSite, (string)item["Editor"]);
                        OperationHost.LockEntity((int)EventIds.ListItemEvents.ListItemAdd, bList.EntityId, editor.Id, true, false);
                        OperationHost.LockEntity((int)EventIds.ListItemEvents.ListItemUpdate, bList.EntityId, item.ID.ToString(), true, false);
                        if (foundauthor)
                            item["Author"] = srcAuthor.MemberString;

                        if (foundeditor)
                            item["Modified By"] = srcEditor.MemberString;

                        // DateTime.MinValue means the source had no content date, so the item's
                        // own Modified value is kept.
                        if (newWeb.ContentModifiedTime != DateTime.MinValue)
                            item["Modified"] = newWeb.ContentModifiedTime;

                        // The moderation status is reassigned to itself so that it is included in
                        // the SystemUpdate of this item.
                        if (item.ModerationInformation != null)
                            item.ModerationInformation.Status = item.ModerationInformation.Status;

                        item.SystemUpdate(false);
                    }
                }

                // The web's author is set only when the source author resolved on the target.
                if (foundauthor)
                    targetWeb.GetSPWeb().Author = targetWeb.GetSPWeb().EnsureUser(srcAuthor.EntityName);
            }

            // Modified Time
            if (newWeb.ModifiedTime != DateTime.MinValue)
                targetWeb.GetSPWeb().LastItemModifiedDate = newWeb.ModifiedTime;

            bool includePropertyBag = false;
            object includePropertyBagVal = null;
            // The property bag is written only when the IncludePropertyBag setting is true
            // (default false) and the source carried one. It is re-parented to the target before
            // Update.
            includePropertyBag = OperationHost.TestSetting(includePropertyBag, "Lorvevex.Replicator.EventHandlers.WebAddEvent", WebEventSettings.IncludePropertyBag.ToString(), out includePropertyBagVal);
            if (includePropertyBag && newWeb.PropertyBag != null)
            {
                newWeb.PropertyBag.ParentEntity = targetWeb;
                newWeb.PropertyBag.Update(true);
            }

            //dont change the home page for versioning
            //exp a new server relative url has been defined in a versioning situaiton, we should utilize it (THE CORRECT WAY TO HANDLE THIS)
            if (!IsNew && !string.IsNullOrEmpty(OperationHost.RootUrl) && !string.IsNullOrEmpty(newWeb.RootRelativeUrl))
            {
                string urlToMoveTo = newWeb.RootRelativeUrl.TrimStart(new char[] { '/' });
                // An empty relative URL means the web is the host root itself, so "/" is combined
                // with the root URL.
                if (string.IsNullOrEmpty(urlToMoveTo))
                    urlToMoveTo = "/";

                urlToMoveTo = StringHelpers.Combine(OperationHost.RootUrl, urlToMoveTo);
                Uri urlUri = new Uri(urlToMoveTo, UriKind.RelativeOrAbsolute);
                if (urlUri.IsAbsoluteUri)
                    urlToMoveTo = urlUri.PathAndQuery.Replace("%20", " ");
                if (!urlToMoveTo.StartsWith(@"/")) urlToMoveTo = "/" + urlToMoveTo;

                // Assigning a different ServerRelativeUrl moves the web when Update runs below.
                if (targetWeb.GetSPWeb().ServerRelativeUrl != urlToMoveTo)
                {
                    targetWeb.GetSPWeb().ServerRelativeUrl = urlToMoveTo;
                }
            }

            // Persists permissions, theme, UI version, locale, author, modified date and URL
            // changes made above in one call.
            targetWeb.GetSPWeb().Update();


            //Process Features
            //  For each feature compare source and destination and find one which is missing.  If found, add it.
            if (newWeb.Features != null)
            {
                // Only features missing on the target and not blacklisted are added. Each is
                // locked as a feature update event first, and the web is refreshed before the add.
                foreach (Guid newFeature in newWeb.Features)
                {
                    try
                    {
                        if (targetWeb.GetSPWeb().Features[newFeature] == null && isValidFeatureToAdd(newFeature))
                        {
                            OperationHost.LockEntity((int)EventIds.FeatureUpdateEvents.FeatureUpdate, rootSite.EntityId, targetWeb.EntityId.ToString(), true, false);
                            targetWeb.Refresh();
                            // The true argument forces activation. An InvalidOperationException is
                            // treated as the feature already being present and skipped.
                            targetWeb.GetSPWeb().Features.Add(newFeature, true);
                        }
                    }
                    catch (System.InvalidOperationException)
                    {
                        // Do nothing, feature is already marked as installed to web
                    }
                }
            }

            // The same target entity is returned, now bound to the updated web.
            return targetWeb;
        }

        /// <summary>
        /// Feature in 2010 causing issues with version.  This list of features has been provided to overcome
        /// this problem.
        /// </summary>
        public List<Guid> BlackListedFeatureIDs
        {
            // Built once per instance on first access. isValidFeatureToAdd consults it so that
            // listed features are never activated by UpdateEntity.
            get
            {
                if (_blacklistedFeatureIDsSP14 == null)
                    _blacklistedFeatureIDsSP14 = new List<Guid>(
                        new Guid[] { new Guid("29D85C25-170C-4DF9-A641-12DB0B9D4130") });// Obsolete feature.
                return _blacklistedFeatureIDsSP14;
            }
        }

        /// <summary>
        /// Marked NonSerialized so the cached list is not carried with the object and is rebuilt on
        /// first access.
        /// </summary>
        [NonSerialized]
        private List<Guid> _blacklistedFeatureIDsSP14 = null;

        /// <summary>
        /// Is the given Feature ID considered a valid, post 2007 feature.  Valid in that bug
        /// filters are not applied and it is okay to remove and add it to the Web.
        /// </summary>
        /// <param name="FeatureID"></param>
        /// <returns></returns>
        private bool isValidFeatureToAdd(Guid FeatureID)
        {
            // True for any feature ID that is not in the blacklist.
            return !BlackListedFeatureIDs.Contains(FeatureID);
        }

        /// <summary>
        /// Load the associated groups of the web
        /// </summary>
        protected void getAssociateGroups(ReplicatorWebEntity WebEntity, bool AllowGroupAdds)
        {
            // The fill flag is the default, and the WebEvent setting AddMissingAssociatedGroups,
            // when it can be read, replaces it.
            WebEntity.AllowAddOfMissingAssociatedGroups = AllowGroupAdds;
            try
            {
                WebEntity.AllowAddOfMissingAssociatedGroups = OperationHost.TestSetting(WebEntity.AllowAddOfMissingAssociatedGroups.GetValueOrDefault(), "Lorvevex.Replicator.EventHandlers.WebEvent", Constants.WebEventSettings.AddMissingAssociatedGroups.ToString());
            }
            catch
            { }

            //determine whether or not we're supposed to load them
            //this is fast, it can be disabled when not needed
            bool includeGroups = true;
            // Loading is on unless the IncludeAssociatedGroups setting is explicitly false. A
            // failure to read the setting leaves it on.
            try
            {
                if (!OperationHost.TestSetting(true, "Lorvevex.Replicator.EventHandlers.WebEvent", Constants.WebEventSettings.IncludeAssociatedGroups.ToString()))
                    includeGroups = false;
            }
            catch
            {}

            //fetch the string holding the associated groups
            string associatedGroupProperty = WebEntity.GetSPWeb().Properties[VTI_ASSOCIATE_GROUPS_PROP];

            //scan for them if it exists
            if (!string.IsNullOrEmpty(associatedGroupProperty) && includeGroups)
            {
                List<IGroupEntity> associatedGroups = new List<IGroupEntity>();
                // For "3;5;7", each ID is looked up among the site groups. Non-numeric or unknown
                // IDs throw inside the try and are skipped, so only resolvable groups are kept.
                foreach (string groupIdStr in (associatedGroupProperty.Split(';')))
                {
                    SPGroup matchingGroup = null;
                    try
                    {
                        matchingGroup = WebEntity.GetSPWeb().SiteGroups.GetByID(Convert.ToInt32(groupIdStr));
                        if (matchingGroup != null)
                        {
                            ReplicatorSiteEntity parentsite = WebEntity.ParentSite;
                            ReplicatorGroupEntity repgroup = new ReplicatorGroupEntity();
                            repgroup.SetSPGroup(parentsite, matchingGroup);
                            associatedGroups.Add(repgroup);
                        }
                    }
                    catch { }

                }
                // AssociatedGroups is left untouched when no group resolved.
                if (associatedGroups.Count > 0)
                {
                    WebEntity.AssociatedGroups = associatedGroups.ToArray();
                }
            }
        }

        /// <summary>
        /// Save the associated groups to the target web
        /// </summary>
        protected void setAssociateGroups(ReplicatorWebEntity TargetWebEntity, ReplicatorWebEntity NewWebEntity)
        {
            // Nothing changes when the new entity has no associated groups. Otherwise the target's
            // property is rebuilt as semicolon-separated IDs of the matching target groups.
            string newGroupValue = string.Empty;
            //set the groups
            if (NewWebEntity.AssociatedGroups != null)
            {
                ReplicatorSiteEntity parentSiteEntity = TargetWebEntity.ParentSite;
                //look for the groups, save their Ids to a string
                //used by sharepoint
                foreach (ReplicatorGroupEntity group in NewWebEntity.AssociatedGroups)
                {
                    // Each group is re-parented to the target site before the search, so FindGroup
                    // looks on the target. Missing groups may be created only when
                    // AllowAddOfMissingAssociatedGroups is true.
                    group.ParentEntity = parentSiteEntity;
                    // Use group.FindGroup instead of engine findgroup to avoid use of more expensive SPGroup methods.
                    //  Groups with long names can cause an issue because the SPGroup methods returns error.
                    ReplicatorGroupEntity foundGroup = group.FindGroup(OperationHost, parentSiteEntity, NewWebEntity.AllowAddOfMissingAssociatedGroups == true, false);                    
                    if (!String.IsNullOrEmpty(newGroupValue)) newGroupValue += ";";
                    SPGroup matchingGroup = null;
                    // A group that FindGroup could not resolve adds no ID, since GetSPGroup
                    // failures are caught.
                    try { matchingGroup = foundGroup.GetSPGroup(); }
                    catch (Exception) { }
                    if (matchingGroup != null) newGroupValue += matchingGroup.ID.ToString();
                }

                //does the value in the property bag not match the one provided?
                if (TargetWebEntity.GetSPWeb().Properties[VTI_ASSOCIATE_GROUPS_PROP] != newGroupValue)
                {
                    //update property bag and persist it to the database
                    TargetWebEntity.GetSPWeb().Properties[VTI_ASSOCIATE_GROUPS_PROP] = newGroupValue;
                    // The property bag is written and persisted only when the new value differs,
                    // which avoids an update when nothing changed.
                    TargetWebEntity.GetSPWeb().Properties.Update();
                }
            }
        }


        public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
        {
            ReplicatorWebEntity webToDelete = (ReplicatorWebEntity)TargetEntity;
            // Deletes the live web, then clears the entity's platform object so it no longer
            // refers to the deleted web.
            webToDelete.GetSPWeb().Delete();
            webToDelete.PlatformEntity = null;
        }

        public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
        {
            ReplicatorWebEntity targetWeb = (ReplicatorWebEntity)TargetEntity;
            // Unlocks the host, then locks the target with the real event ID and IgnoreEvent
            // false, and finally queues the event for the target in the web application event
            // group.
            this.OperationHost.Unlock();
            this.lockEntity(EventId, targetWeb.ParentEntity, OldEntity, NewEntity, TargetEntity, false, ForceAdd);
            OperationHost.AddEvent(OldEntity, TargetEntity, EventGroupIds.WebApplicationEvents, EventId, string.Empty, ForceAdd, QueueSetName, ClassificationId);
        }

        //This exist to map values passed by the UI to actual values that can be used to create web provision objects
        //It will always returna  value and thus addwithtopat least has a chance to succeed
        private string determineWebTemplateFromBaseTemplates(ReplicatorWebEntity Web, string WebTemplate, uint LocaleID, uint Language, bool SearchCustom)
        {
            // Returns a template name, never null. It tries the given locale, the given language,
            // the site collection root web's language, then every installed language, and finally
            // the MissingWebTemplateDefault setting. Each lookup's exceptions are ignored.
            ReplicatorSiteEntity parentSite = Web.ParentSite;
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("WebOperations::determineWebTemplateFromBaseTemplates", "Start - WebAddEvent.determineWebTemplateFromBaseTemplates", string.Empty, string.Empty, string.Empty);
                GeneralSettings.TraceExecution("WebOperations::determineWebTemplateFromBaseTemplates", "WebAddEvent.determineWebTemplate", string.Format("LocaleID={0}", LocaleID), string.Empty, string.Empty);
                GeneralSettings.TraceExecution("WebOperations::determineWebTemplateFromBaseTemplates", "WebAddEvent.determineWebTemplate", string.Format("SearchCustom={0}", SearchCustom), string.Empty, string.Empty);
            }

            // The name itself is returned unchanged when any lookup succeeds. A found template
            // only decides whether the configured default replaces it. For example, "STS#0" found
            // under any locale returns "STS#0".
            string newWebTemplateName = WebTemplate;
            SPWebTemplate newWebTemplate = null;

            STPHelper helper = STPHelper.CreateHelper();

            //First, try and find the template using the locale given
            try
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("WebOperations::determineWebTemplateFromBaseTemplates", "WebAddEvent.determineWebTemplateFromBaseTemplates", "Find using LocaleID=" + LocaleID, string.Empty, string.Empty);

                newWebTemplate = helper.FindWebTemplateByLCID(Web, newWebTemplateName, LocaleID, SearchCustom);
            }
            catch
            { }


            if (newWebTemplate == null)
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("WebOperation::determineWebTemplateFromBaseTemplatess", "WebAddEvent.determineWebTemplateFromBaseTemplates", "Find using Language=" + Language, string.Empty, string.Empty);

                //If we didn't find it using the LCID, try it with the language
                try
                {
                    newWebTemplate = helper.FindWebTemplateByLCID(Web, newWebTemplateName, Language, SearchCustom);
                }
                catch
                { }
            }

            if (newWebTemplate == null)
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("WebOperations::determineWebTemplateFromBaseTemplates", "WebAddEvent.determineWebTemplateFromBaseTemplates", "Find using Site Collection Language=" + parentSite.GetSPSite().RootWeb.Language, string.Empty, string.Empty);

                //If the language doesn't work, try the size collection locale id
                try
                {
                    newWebTemplate = helper.FindWebTemplateByLCID(Web, newWebTemplateName, parentSite.GetSPSite().RootWeb.Language, SearchCustom);
                }
                catch
                { }
            }


            if (newWebTemplate == null)
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("WebOperations::determineWebTemplateFromBaseTemplates", "WebAddEvent.determineWebTemplateFromBaseTemplates", "Find using All Languages.", string.Empty, string.Empty);

                //The language doesn't exist in the site collection.  Search for the template using installed languages
                try
                {
                    //using a list of installed languages on the site collection, find the template in one of them
                    //It's the only way we are going to work this out
                    foreach (SPLanguage lang in parentSite.GetSPSite().RootWeb.RegionalSettings.InstalledLanguages)
                    {
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("WebOperations::determineWebTemplateFromBaseTemplates", "WebAddEvent.determineWebTemplateFromBaseTemplates", "Find using lang.LCID=" + lang.LCID, string.Empty, string.Empty);

                        newWebTemplate = helper.FindWebTemplateByLCID((ReplicatorWebEntity)parentSite.RootWeb, newWebTemplateName, (uint)lang.LCID, SearchCustom);
                        if (newWebTemplate != null) break;
                    }
                }
                catch { }
            }

            // Only when every search failed is the configured default used. If that setting is
            // missing or null, the original name is returned anyway.
            if (newWebTemplate == null)
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("WebOperations::determineWebTemplateFromBaseTemplates", "WebAddEvent.determineWebTemplateFromBaseTemplates", "No Template found, reading config file for default.", string.Empty, string.Empty);
                object missingWebTemplate = null;
                if (OperationHost.TestSetting(true, "Lorvevex.Replicator.EventHandlers.WebAddEvent", Constants.WebEventSettings.MissingWebTemplateDefault.ToString(),out missingWebTemplate) && missingWebTemplate != null)
                    newWebTemplateName = (string)missingWebTemplate;
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("WebOperations::determineWebTemplateFromBaseTemplates", "WebAddEvent.determineWebTemplateFromBaseTemplates", "newWebTemplateName=" + newWebTemplateName, string.Empty, string.Empty);
                GeneralSettings.TraceExecution("WebOperations::determineWebTemplateFromBaseTemplates", "WebAddEvent.determineWebTemplateFromBaseTemplates", "End");
            }

            // The returned name feeds the string-template AddChildWeb in CreateEntity.
            return newWebTemplateName;
        }

    }
}
