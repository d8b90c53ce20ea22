/*
 * Extension methods that move SharePoint content between a web and a replicated entity model:
 * repacking an InfoPath form template, binding a stored web part type name to the local SharePoint
 * version, and reading and rebuilding navigation trees. On the reading side,
 * LoadNavigationNodeEntity walks an SPNavigationNode recursively into NavigationNodeEntity objects
 * and renames list URLs through the host's remapping. On the writing side, CloneNodeTree finds the
 * matching top-level node in the target web, hides and deletes its existing children, then calls
 * AddNodes, which recurses through the entity tree and calls AddNode for the entities below the
 * root. The RemapURL helpers and getListNameFromUrl translate list names inside URLs in both
 * directions. Most steps swallow exceptions, so one failing node or property does not stop the
 * rest of the tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Services.Protocols;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.InfoPath;
using Brabefen.Replicator.Entities.LookAndFeel;
using Brabefen.EntityOperations;
using Brabefen.EntityOperations.SOM.LookAndFeel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Publishing;
using Lorvevex.PresentationPublisher;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.EntityOperations.SOM 
{
    public static partial class ExtensionMethods
    {

        /// <summary>
        /// Unpacks the template's cab into a directory and lets UpdateFormDefinitionFile adjust the
        /// form definition for the target list and content type. It then serializes the definition
        /// back over manifest.xsf, packs the directory into new bytes and deletes the directory.
        /// Any exception is logged and traced rather than rethrown.
        /// </summary>
        public static byte[] SaveTemplate(this InfoPathTemplate InfoPathTemplate, IConnection Connection, ReplicatorListEntity List, ContentTypeHelper ContentType, string AbsoluleTemplateFilePath)
        {
            if (GeneralSettings.TraceInfo) Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("InfoPathTemplate::SaveTemplate", "Start");
            // Stays null if anything before Pack fails, so a null return is how callers see a
            // failed save.
            byte[] data = null;
            try
            {   
                //Save FormTemplate to back to Disk    
                string DirName = Brabefen.Replicator.Utilities.InfoPath.CABHelper.Unpack(InfoPathTemplate.FileBytes);
                // The unpacked manifest.xsf is read for UpdateFormDefinitionFile and is later
                // overwritten with the serialized definition.
                string DirFullFileName = Path.Combine(DirName, "manifest.xsf");
                string FileContents = System.IO.File.ReadAllText(DirFullFileName);

                // When the template carries no parsed form definition, the update step is skipped.
                if (InfoPathTemplate.FormDefinitionFile != null)
                    UpdateFormDefinitionFile(
                        InfoPathTemplate.FormDefinitionFile,
                        Connection,
                        List,
                        ContentType,
                        FileContents,
                        AbsoluleTemplateFilePath
                        );

                //** update the template with the updated metadata
                FileContents = ToXml(InfoPathTemplate.FormDefinitionFile, false);
                // The new manifest has to be on disk before Pack, because Pack builds the cab from
                // the directory contents.
                System.IO.File.WriteAllText(DirFullFileName, FileContents);

                //** create the cab
                data = Brabefen.Replicator.Utilities.InfoPath.CABHelper.Pack(DirName);

                // The temporary directory is removed only after packing has produced the bytes.
                Brabefen.Replicator.Utilities.InfoPath.CABHelper.TryDeleteDirectory(DirName);

                if (GeneralSettings.TraceInfo) Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("InfoPathTemplate::SaveTemplate", "End");
            }
            catch (Exception ex)
            {
                // The exception is logged but not rethrown, so the caller sees only the null
                // result.
                Brabefen.Replicator.ReplicatorException.LogException(ex, "InfoPathTemplate::SaveTemplate" + Environment.NewLine + " ERROR=" + ex.Message);
                if (GeneralSettings.TraceInfo) Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("InfoPathTemplate::SaveTemplate", "ERROR=" + ex.Message);
            }
            return data;
        }

        public static Type GetWebPartType(this WebPartEntity WebPartEntity)
        {
            if (WebPartEntity.WebPartTypeString.Contains("Version=12.0.0.0"))
            {
                if (WebPartEntity.WebPartTypeString.Contains(".SharePoint") || WebPartEntity.WebPartTypeString.Contains("Microsoft.Office"))
                { 
                    WebPartEntity.WebPartTypeString =  WebPartEntity.WebPartTypeString.Replace("Version=12.0.0.0", "Version=" + Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersionNumber.Major + ".0.0.0");
                }                    
            }
            // The three checks run in sequence on the already rewritten string. A later check
            // matches only if the local number is itself 14 or 15, and then it replaces that
            // number with itself.
            if (WebPartEntity.WebPartTypeString.Contains("Version=14.0.0.0"))
            {
                if (WebPartEntity.WebPartTypeString.Contains(".SharePoint") || WebPartEntity.WebPartTypeString.Contains("Microsoft.Office"))
                {
                    WebPartEntity.WebPartTypeString = WebPartEntity.WebPartTypeString.Replace("Version=14.0.0.0", "Version=" + Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersionNumber.Major + ".0.0.0");
                }
            }
            if (WebPartEntity.WebPartTypeString.Contains("Version=15.0.0.0"))
            {
                if (WebPartEntity.WebPartTypeString.Contains(".SharePoint") || WebPartEntity.WebPartTypeString.Contains("Microsoft.Office"))
                {
                    WebPartEntity.WebPartTypeString = WebPartEntity.WebPartTypeString.Replace("Version=15.0.0.0", "Version=" + Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersionNumber.Major + ".0.0.0");
                }
            }
            
            // With throwOnError set to true, an assembly or type that cannot be resolved raises an
            // exception to the caller instead of producing a null Type.
            return Type.GetType(WebPartEntity.WebPartTypeString, true);
        }

        /// <summary>
        /// Copies one navigation node and, recursively, its children into the entity: id,
        /// visibility, properties, audience, title and URL (with list renaming), node type flags
        /// and top-level status. Each child entity is built by calling this method again and is
        /// then filtered, so some Home links and all page-not-found links are left out. A null node
        /// leaves the entity untouched apart from AddAsFirst.
        /// </summary>
        public static void LoadNavigationNodeEntity(this NavigationNodeEntity NavigationNodeEntity, ReplicatorWebEntity Web, SPNavigationNode spNavigationNode, IEntityOperationHost OperationsHost)
        {
            if (spNavigationNode != null)
            {
                try
                {
                    // If the publishing check fails, IsPublishingSite keeps whatever value it had.
                    NavigationNodeEntity.IsPublishingSite = PublishingHelper.IsPublishingWebNavigation(spNavigationNode.Navigation.Web);
                }
                catch
                { 
                }
                
                NavigationNodeEntity.Eid = spNavigationNode.Id;
                NavigationNodeEntity.IsExternal = spNavigationNode.IsExternal; 

                try
                {
                    NavigationNodeEntity.IsVisible = spNavigationNode.IsVisible;

                    try
                    {
                        // For nodes whose NodeType is "Area", visibility comes from the area web's
                        // navigation settings rather than from the node's own IsVisible. A missing
                        // NodeType throws here, and the empty catch keeps the IsVisible value
                        // already set.
                        if (spNavigationNode.Properties["NodeType"].ToString() == "Area")
                        {
                            //Check for publishing web settings
                            using (SPWeb AreaWeb = spNavigationNode.Navigation.Web.Site.OpenWeb(spNavigationNode.Url))
                            {
                                if (AreaWeb != null)
                                {
                                    //Update global and current nav settings
                                    Boolean NavInherit = false;
                                    String CurrNavFilePath = String.Empty;
                                    String CurrNavPageUrl = String.Empty;
                                    Boolean CurrNavExternal = false;
                                    Boolean CurrNavLinkInCurrentWeb = false;
                                    Boolean CurrNavShowSubsite = false;
                                    // Fills the locals through ref parameters. Only
                                    // CurrNavLinkInCurrentWeb and CurrNavExternal are used below,
                                    // for the Quick Launch and top bar cases respectively.
                                    PublishingHelper.GetPublishingWebNavSettings(AreaWeb, ref NavInherit, ref CurrNavFilePath, ref CurrNavPageUrl, ref CurrNavExternal, ref CurrNavLinkInCurrentWeb, ref CurrNavShowSubsite);

                                    //Overwrite visibility setting for Top and Left navigaiton areas
                                    if (spNavigationNode.Parent.Title == AreaWeb.Navigation.QuickLaunch.Parent.Title || NavigationNodeEntity.Eid == 1025)
                                    {
                                        NavigationNodeEntity.IsVisible = CurrNavLinkInCurrentWeb;
                                    }
                                    else if (spNavigationNode.Parent.Title == AreaWeb.Navigation.TopNavigationBar.Parent.Title || NavigationNodeEntity.Eid == 1002)
                                    {
                                        NavigationNodeEntity.IsVisible = CurrNavExternal;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
                catch
                {
                }
                NavigationNodeEntity.LastModified = spNavigationNode.LastModified;
                NavigationNodeEntity.ParentId = spNavigationNode.ParentId;
                NavigationNodeEntity.Properties = spNavigationNode.Properties;

                // The two date keys are removed from the entity's Properties because AddNode later
                // writes every entry of Properties onto the target node.
                if (NavigationNodeEntity.Properties.ContainsKey("CreatedDate"))
                {
                    NavigationNodeEntity.Properties.Remove("CreatedDate");
                }
                
                if (NavigationNodeEntity.Properties.ContainsKey("LastModifiedDate"))
                {
                    NavigationNodeEntity.Properties.Remove("LastModifiedDate");
                }

                try
                {
                    try
                    {
                        // Only a non-empty Audience property becomes an audience field. AddNode
                        // resolves it against the target site later.
                        if (spNavigationNode.Properties.Contains("Audience") && !String.IsNullOrEmpty(spNavigationNode.Properties["Audience"].ToString()))
                        {
                            object AudienceField = Brabefen.EntityOperations.SOM.FieldTypes.FieldFactory.createTargetToField(OperationsHost.Connection, Web, spNavigationNode.Properties["Audience"].ToString());
                            NavigationNodeEntity.AudienceField = AudienceField;
                        }
                    }
                    catch { }
                }
                catch
                {
                }

                String NodeName = spNavigationNode.Title;
                String NodeUrl = spNavigationNode.Url;
                
                NavigationNodeEntity.EntityName = NodeName;
                NavigationNodeEntity.Url = NodeUrl;

                //Quicklaunch remapping of lists - This replaces everything at source, hence only remapping case of Lists and not all the list URLs
                if (NodeUrl.Contains("Lists/") || NodeUrl.Contains("Forms/"))
                {
                    try
                    {
                        // When the host maps the node title to a different name (case ignored),
                        // both the title and the list part of the URL are replaced. For example,
                        // with "Tasks" mapped to "Team Tasks", "/Lists/Tasks/AllItems.aspx"
                        // becomes "/Lists/Team Tasks/AllItems.aspx". Any failure keeps the
                        // original title and URL.
                        String RemappedEntityName = OperationsHost.GetRemappedEntityName(NodeName);
                        String newurl = NodeUrl;
                        if (RemappedEntityName.ToUpper() != NodeName.ToUpper())
                        {
                            newurl = RemapURLForListRemappingOutbound(OperationsHost, NodeUrl);
                            NavigationNodeEntity.EntityName = RemappedEntityName;
                            NavigationNodeEntity.Url = newurl;
                        }
                    }
                    catch { }
                }

                // A new URL field, parented to the source web, wraps the final URL. AddNode later
                // reparents it to the target web and reads AbsoluteUrl from it.
                NavigationNodeEntity.UrlField = new SPUrlEntity();
                NavigationNodeEntity.UrlField.ParentEntity = Web;
                SetUrl(NavigationNodeEntity.UrlField, NavigationNodeEntity.Url);

                try
                {
                    PublishingHelper publishingHelper = PublishingHelper.GetHelper();
                    // The default node type is a plain authored link; the heading checks below may
                    // replace it.
                    NavigationNodeEntity.NodeType = publishingHelper.GetAuthoredLinkPlainValue();
                }
                catch { }

                // The entity is marked top level only when its Eid is 1025 or 1002 and the web has
                // the matching Quick Launch or top navigation bar parent. AddNodes reuses the
                // existing target root for such entities instead of adding a node.
                if (spNavigationNode.Navigation.Web.Navigation.QuickLaunch != null && spNavigationNode.Navigation.Web.Navigation.QuickLaunch.Parent != null && NavigationNodeEntity.Eid == 1025)
                {
                    NavigationNodeEntity.IsTopLevel = true;
                }
                else if (spNavigationNode.Navigation.Web.Navigation.TopNavigationBar != null && spNavigationNode.Navigation.Web.Navigation.TopNavigationBar.Parent != null && NavigationNodeEntity.Eid == 1002)
                {
                    NavigationNodeEntity.IsTopLevel = true;
                }
                else
                {
                    NavigationNodeEntity.IsTopLevel = false;
                }

                try
                {
                    // If vti_navsequence parses as true, the node is marked as a heading. A
                    // missing key, or a value that Convert.ToBoolean cannot parse, throws; the
                    // catch then resets the type to a plain link and IsHeading to false.
                    if (Convert.ToBoolean(spNavigationNode.Properties["vti_navsequence"].ToString()))
                    {
                        try
                        {
                            PublishingHelper publishingHelper = PublishingHelper.GetHelper();
                            NavigationNodeEntity.NodeType = publishingHelper.GetHeadingValue();
                        }
                        catch { }
                        NavigationNodeEntity.IsHeading = true;
                    }
                }
                catch
                {
                    try
                    {
                        PublishingHelper publishingHelper = PublishingHelper.GetHelper();
                        NavigationNodeEntity.NodeType = publishingHelper.GetAuthoredLinkPlainValue();
                    }
                    catch { }
                    NavigationNodeEntity.IsHeading = false;
                }

                try
                {
                    // Nodes not yet marked as headings are checked by NodeType: both "Heading" and
                    // "Area" get the heading type, and "Area" also sets IsArea. A missing NodeType
                    // throws and is swallowed, so the earlier values stay.
                    if (NavigationNodeEntity.IsHeading == false)
                    {
                        String NodeType = spNavigationNode.Properties["NodeType"].ToString();                        
                        if (NodeType == "Heading")
                        {
                            try
                            {
                                PublishingHelper publishingHelper = PublishingHelper.GetHelper();
                                NavigationNodeEntity.NodeType = publishingHelper.GetHeadingValue();
                            }
                            catch { }
                            NavigationNodeEntity.IsHeading = true;
                        }
                        
                        if (NodeType == "Area")
                        {
                            try
                            {
                                PublishingHelper publishingHelper = PublishingHelper.GetHelper();
                                NavigationNodeEntity.NodeType = publishingHelper.GetHeadingValue();
                            }
                            catch { }
                            NavigationNodeEntity.IsHeading = true;
                            NavigationNodeEntity.IsArea = true;
                        }
                    }
                }
                catch
                { }

                if (spNavigationNode.Children != null && spNavigationNode.Children.Count > 0)
                {
                    // Children are read from last to first, so the entity's Children list holds
                    // them in reverse. For example, source children A, B, C are stored as C, B, A.
                    // AddNodes adds them in that stored order with AddAsFirst true, moving each to
                    // the front, which leaves A, B, C on the target.
                    for (int i = spNavigationNode.Children.Count - 1; i >= 0; i--)
                    {
                        SPNavigationNode node = spNavigationNode.Children[i];
                        NavigationNodeEntity NavigationNode = new NavigationNodeEntity();
                        // The child is fully loaded, including its own subtree, before the checks
                        // below decide whether to keep it.
                        LoadNavigationNodeEntity(NavigationNode, Web, node, OperationsHost);

                        Boolean NavInherit = false;
                        try { NavInherit = PublishingHelper.IsPublishingWebNavigation(node.Navigation.Web); }
                        catch { }

                        //Continue to add node, check the condition if we are in publishing web and home page url is not web relative url
                        if (node.Title.ToUpper() == "HOME")
                        {
                            // Builds the uppercase default page URL to compare against the Home
                            // link. For example, a web at "/sites/hr" gives
                            // "/SITES/HR/DEFAULT.ASPX", and a root web with ServerRelativeUrl "/"
                            // gives "/DEFAULT.ASPX".
                            String TopWebDefaultUrlName = "/default.aspx";
                            if (node.Navigation.Web.ServerRelativeUrl.Length > 1)
                            {
                                TopWebDefaultUrlName = node.Navigation.Web.ServerRelativeUrl + "/default.aspx";
                            }
                            TopWebDefaultUrlName = TopWebDefaultUrlName.ToUpper();

                            //Dont add "Home" node for top navigation bar of the publishing site
                            if ((NavigationNodeEntity.IsPublishingSite == true && node.Url.ToUpper() != TopWebDefaultUrlName) || NavInherit == false)
                            {
                                // A Home child is considered only when NavInherit is false, or
                                // when the site is a publishing site and the link is not the
                                // default page. Under the top navigation bar it is kept if its URL
                                // differs from the web's server-relative URL or NavInherit is
                                // false; under any other parent it is kept.
                                Boolean AddHome = false;
                                if (node.Parent.Title == node.Navigation.TopNavigationBar.Parent.Title)
                                {
                                    //Dont add Home for TNB of a publishing web else add Home for TNB of a non-publishing site web
                                    if (node.Navigation.Web.ServerRelativeUrl.ToUpper() != node.Url.ToUpper() || NavInherit == false)
                                        AddHome = true;
                                }
                                else
                                {
                                    AddHome = true;
                                }

                                if (AddHome == true)
                                {
                                    NavigationNodeEntity.Children.Add(NavigationNode);
                                }
                            }
                        }
                        else
                        {
                            // Links to the publishing page-not-found page are dropped from the
                            // model.
                            if (NavigationNode.Url.Contains("Pages/PageNotFoundError.aspx"))
                                continue;
                            
                            NavigationNodeEntity.Children.Add(NavigationNode);
                        }
                    }
                }
            }

            // Set even for a null node. CloneNodeTree passes the root's flag down, so every node
            // added on the target goes to the front of its parent.
            NavigationNodeEntity.AddAsFirst = true;
        }

        /// <summary>
        /// Rebuilds the entity's tree under the matching top-level navigation node of the target
        /// web and returns that node, or null when the web or the node is not found. The steps run
        /// in order: existing children are hidden through the publishing helper, the web is
        /// refreshed and the node fetched again, and the existing child subtrees are deleted. Then
        /// a Home entry may be dropped from the model, AddNodes recreates the children, and a Home
        /// node may be put first on the top bar.
        /// </summary>
        public static SPNavigationNode CloneNodeTree(this NavigationNodeEntity NavigationNodeEntity, IConnection Connection, ReplicatorWebEntity Web, string SourceServerSiteRelativeUrl, string SourceServerSiteUrl, bool ValidateListURLs)
        {
            SPNavigationNode spNavigationNodeCloned = null;

            try
            {
                // These values are stored on the root entity; ValidateListURLs is then read back
                // from it and passed to AddNodes.
                NavigationNodeEntity.SourceServerSiteRelativeUrl = SourceServerSiteRelativeUrl;
                NavigationNodeEntity.SourceServerSiteUrl = SourceServerSiteUrl;
                NavigationNodeEntity.ValidateListURLs = ValidateListURLs;

                SPWeb TargetWeb = GetSPWeb(Web);

                if (TargetWeb != null)
                {
                    // The node is looked up by title and Eid in the target web. When nothing
                    // matches, the method makes no changes and returns null.
                    spNavigationNodeCloned = SiteNavigationOperations.GetTopLevelNodeByTitle(Web, NavigationNodeEntity.EntityName, NavigationNodeEntity.Eid);
                    if (spNavigationNodeCloned != null)
                    {
                        //Remove all the child
                        try
                        {
                            PublishingHelper publishingHelper = PublishingHelper.GetHelper();
                            // An Eid of 1025 or 1002 selects the Quick Launch or top bar branch
                            // even when the titles differ. The boolean passed is true for the
                            // Quick Launch branch and false for the top bar branch.
                            if ((TargetWeb.Navigation.QuickLaunch != null && TargetWeb.Navigation.QuickLaunch.Parent != null && spNavigationNodeCloned.Title == TargetWeb.Navigation.QuickLaunch.Parent.Title) || NavigationNodeEntity.Eid == 1025)
                            {
                                publishingHelper.HideAllChildNodesInNavigation(TargetWeb, true);
                            }
                            else if (TargetWeb.Navigation.TopNavigationBar != null && TargetWeb.Navigation.TopNavigationBar.Parent != null && spNavigationNodeCloned.Title == TargetWeb.Navigation.TopNavigationBar.Parent.Title || NavigationNodeEntity.Eid == 1002)
                            {
                                publishingHelper.HideAllChildNodesInNavigation(TargetWeb, false);
                            }
                        }
                        catch{ }

                        try
                        {
                            // The web is refreshed and the node fetched again, so the deletions
                            // below act on the state left after hiding.
                            Refresh(Web);
                            spNavigationNodeCloned = SiteNavigationOperations.GetTopLevelNodeByTitle(Web, NavigationNodeEntity.EntityName, NavigationNodeEntity.Eid);
                            if (spNavigationNodeCloned != null && spNavigationNodeCloned.Children != null)
                            {
                                // Deleting from the last index down keeps the remaining indexes
                                // valid while the collection shrinks. A child whose deletion fails
                                // is skipped.
                                for (int i = spNavigationNodeCloned.Children.Count - 1; i >= 0; i--)
                                {
                                    try
                                    {
                                        SPNavigationNode childNode = spNavigationNodeCloned.Children[i];
                                        deleteAllChildNodes(NavigationNodeEntity, Web, childNode);
                                    }
                                    catch
                                    {
                                    }

                                }
                            }
                        }
                        catch
                        {
                            throw;
                        }

                        Boolean NavInherit = false;
                        try { NavInherit = PublishingHelper.IsPublishingWebNavigation(TargetWeb); }
                        catch { }

                        // On a non-publishing site where NavInherit is true, a model child that
                        // points at the target web's default page is removed before adding. For
                        // example, for web "/sites/hr" the child URL "/sites/hr/default.aspx"
                        // matches in any case, and for the root web "/default.aspx" matches. Only
                        // the first match is removed, and the break stops enumeration of the
                        // changed list.
                        if (TargetWeb.Navigation != null && TargetWeb.Navigation.TopNavigationBar != null && TargetWeb.Navigation.TopNavigationBar.Parent != null && spNavigationNodeCloned.Title == TargetWeb.Navigation.TopNavigationBar.Parent.Title && NavigationNodeEntity.IsPublishingSite == false && NavInherit == true)
                        {
                            //Check for the child node in the child nodes of TNB - if home is present remove the node from the nav model
                            foreach(NavigationNodeEntity child in NavigationNodeEntity.Children)
                            { 
                                try
                                {
                                    String WebRelativeUrl = TargetWeb.ServerRelativeUrl.ToUpper();
                                    if (WebRelativeUrl.Length == 1)
                                        WebRelativeUrl = WebRelativeUrl + "DEFAULT.ASPX";
                                    else
                                        WebRelativeUrl = WebRelativeUrl + "/DEFAULT.ASPX";

                                    if (child.Url.ToUpper() == WebRelativeUrl)
                                    {
                                        NavigationNodeEntity.Children.Remove(child);
                                        break;
                                    }
                            }
                                catch
                                {
                            }
                        }
                        }

                        // The root entity's Eid and AddAsFirst are passed to every level, so the
                        // whole tree uses one ordering flag.
                        AddNodes(spNavigationNodeCloned, NavigationNodeEntity, Connection, Web, NavigationNodeEntity.Eid, NavigationNodeEntity.AddAsFirst, NavigationNodeEntity.ValidateListURLs);
                        
                        if (TargetWeb.Navigation != null && TargetWeb.Navigation.TopNavigationBar != null && TargetWeb.Navigation.TopNavigationBar.Parent != null && spNavigationNodeCloned.Title == TargetWeb.Navigation.TopNavigationBar.Parent.Title && NavigationNodeEntity.IsPublishingSite == true && NavInherit == false)
                        {
                            //Add Home if required
                            String WebTitle = TargetWeb.Title;
                            // The Home URL is the web's server-relative URL plus its welcome page,
                            // or "default.aspx" when none is set. For example, "/sites/hr" with
                            // "Pages/default.aspx" gives "/sites/hr/Pages/default.aspx". For the
                            // root web "/", no second slash is added.
                            String WebUrl = TargetWeb.ServerRelativeUrl;
                            String WebUrlWithoutWelcomePage = String.Empty;

                            if (!WebUrl.EndsWith("/"))
                                WebUrl += "/";

                            // This copy has no page name; it is compared with the first existing
                            // child below.
                            WebUrlWithoutWelcomePage = WebUrl;

                            if (TargetWeb.RootFolder.Properties.Contains("vti_welcomepage"))
                            {
                                WebUrl += TargetWeb.RootFolder.Properties["vti_welcomepage"].ToString();
                            }
                            else
                            {
                                WebUrl += "default.aspx";
                            }

                            // A URL starting with "//" has both slashes removed.
                            if (WebUrl.StartsWith("//"))
                            {
                                WebUrl = WebUrl.Substring(2, WebUrl.Length - 2);
                            }

                            SPNavigationNode HomeSPNode = new SPNavigationNode(WebTitle, WebUrl, false);

                            // Home is added unless the checks below find that the first existing
                            // child already plays that role.
                            Boolean HomeAdded = true;
                            if (spNavigationNodeCloned.Children != null && spNavigationNodeCloned.Children.Count > 0)
                            {
                                String TopNodeUrl = spNavigationNodeCloned.Children[0].Url;
                                // Trailing slashes are aligned: when one URL ends with "/" and the
                                // other ends with neither ".aspx" nor "/", a slash is appended to
                                // the other. For example, a first child "/sites/hr" compared with
                                // "/sites/hr/" becomes "/sites/hr/".
                                if (TopNodeUrl.EndsWith("/",StringComparison.InvariantCulture) && !WebUrlWithoutWelcomePage.EndsWith(".aspx",StringComparison.InvariantCultureIgnoreCase) && !WebUrlWithoutWelcomePage.EndsWith("/"))
                                {
                                    WebUrlWithoutWelcomePage += "/";
                                }
                                if (WebUrlWithoutWelcomePage.EndsWith("/",StringComparison.InvariantCulture) && !TopNodeUrl.EndsWith(".aspx", StringComparison.InvariantCultureIgnoreCase) && !TopNodeUrl.EndsWith("/"))
                                {
                                    TopNodeUrl += "/";
                                }
                                    
                                // A first child whose URL contains the web URL counts as an
                                // existing Home in two cases. If it equals the web URL exactly
                                // (case ignored) and has a NodeType other than Heading, it is
                                // retitled to the web title when that differs, and no new Home is
                                // added. Otherwise no Home is added only when its title already
                                // equals the web title.
                                if (TopNodeUrl.Contains(WebUrlWithoutWelcomePage))
                                {
                                    SPNavigationNode TopNode = spNavigationNodeCloned.Children[0];

                                    //When we clone the TNB we add an extra node - below is to Handle the 'Site settings' nested node dropdown
                                    if (((TopNodeUrl.Equals(WebUrlWithoutWelcomePage, StringComparison.InvariantCultureIgnoreCase) && (TopNode.Properties.ContainsKey("NodeType") && !TopNode.Properties["NodeType"].ToString().Equals("Heading", System.StringComparison.InvariantCultureIgnoreCase)))))
                                    {
                                        if (WebTitle != spNavigationNodeCloned.Children[0].Title)
                                        {
                                            //Duplicate node issue fix - Update Home title
                                            TopNode.Title = WebTitle;
                                            TopNode.Update();
                                            HomeAdded = false;
                                        }
                                        HomeAdded = false;
                                    }
                                    else if (WebTitle == spNavigationNodeCloned.Children[0].Title)
                                    {
                                        HomeAdded = false;
                                    }
                                }
                            }
                            
                            if (HomeAdded)
                            {
                                // The new node goes to the front, so Home is the first top bar
                                // entry.
                                spNavigationNodeCloned.Children.AddAsFirst(HomeSPNode);
                            }
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            return spNavigationNodeCloned;
        }

        /// <summary>
        /// Raises the ref date to the latest LastModified found among the root, its children and,
        /// through recursion, deeper nodes. The caller supplies the starting value, which is only
        /// ever increased. Exceptions are rethrown unchanged.
        /// </summary>
        public static void FindMostRecentNodeChangeDate(SPNavigationNode spNavigationNodeRoot, ref DateTime MostRecentNodeChangedDate)
        {
            try
            {
                foreach (SPNavigationNode node in spNavigationNodeRoot.Children)
                {
                    try
                    {
                        if (node.Children != null && node.Children.Count > 0)
                        {
                            for (int i = spNavigationNodeRoot.Children.Count - 1; i >= 0; i--)
                            {
                                FindMostRecentNodeChangeDate(spNavigationNodeRoot.Children[i], ref MostRecentNodeChangedDate);
                            }
                        }
                    }
                    catch
                    {
                        throw;
                    }
                    if (node.LastModified > MostRecentNodeChangedDate)
                        MostRecentNodeChangedDate = node.LastModified;
                }

                if (spNavigationNodeRoot.LastModified > MostRecentNodeChangedDate)
                    MostRecentNodeChangedDate = spNavigationNodeRoot.LastModified;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Recreates one entity and its subtree under SPNavigationNodeRoot. A top-level entity
        /// reuses the root node itself; any other entity is added through AddNode, and its children
        /// then go under the node that call returned. A failed add is logged as a warning, and the
        /// children are still attempted.
        /// </summary>
        private static void AddNodes(SPNavigationNode SPNavigationNodeRoot, NavigationNodeEntity NavNodeParent, IConnection Connection, ReplicatorWebEntity Web, int Eid, bool AddAsFirst, bool ValidateListURLs)
        {
            SPNavigationNode SPNavigationNodeCurrent = null;
            String QuickLaunchRootName = String.Empty;
            String NavigationTitle = String.Empty;
            
            if (NavNodeParent.IsTopLevel)
            {
                SPNavigationNodeCurrent = SPNavigationNodeRoot;
            }
            else
            {
                try
                {
                    SPNavigationNodeCurrent = AddNode(SPNavigationNodeRoot, NavNodeParent, Connection, Web, AddAsFirst, ValidateListURLs);
                }
                catch (Exception ex)
                {
                    Brabefen.Replicator.ReplicatorException.LogException(Utilities.ResourceText.GetString("UNABLE_TO_ADD_NODE_FOR_URL") + Environment.NewLine + ex.Message, Brabefen.Replicator.ReplicatorException.Level.Warning, true);
                }
            }

            if (NavNodeParent.Children != null && NavNodeParent.Children.Count > 0)
            {
                foreach (NavigationNodeEntity child in NavNodeParent.Children)
                {
                    AddNodes(SPNavigationNodeCurrent, child, Connection, Web, Eid, AddAsFirst, ValidateListURLs);
                }
            }
            else if (NavNodeParent.IsTopLevel)
            {
                // A top-level entity with no children is added as an ordinary node only when its
                // name matches neither the Quick Launch nor the top bar root title and its Eid is
                // neither 1025 nor 1002.
                try { QuickLaunchRootName = SPNavigationNodeRoot.Navigation.QuickLaunch.Parent.Title; }
                catch { }
                // A failed lookup leaves an empty title, which only an entity with an empty name
                // would match.
                try { NavigationTitle = SPNavigationNodeRoot.Navigation.TopNavigationBar.Parent.Title; }
                catch { NavigationTitle = ""; }

                if (NavNodeParent.EntityName != QuickLaunchRootName && NavNodeParent.EntityName != NavigationTitle && Eid != 1025 && Eid != 1002)
                {                                        
                    try
                    {
                        SPNavigationNodeCurrent = AddNode(SPNavigationNodeRoot, NavNodeParent, Connection, Web, AddAsFirst, ValidateListURLs);
                    }
                    catch (Exception ex)
                    {
                        Brabefen.Replicator.ReplicatorException.LogException(Utilities.ResourceText.GetString("UNABLE_TO_ADD_NODE_FOR_URL") + Environment.NewLine + ex.Message, Brabefen.Replicator.ReplicatorException.Level.Warning, true);
                    }
                }
            }
        }

        /// <summary>
        /// Creates or reuses the target node for one visible entity, positions it, then sets its
        /// title, URL, visibility, properties and audience and saves it. An invisible entity adds
        /// nothing and returns null. When list URL validation rejects the URL, any node created is
        /// deleted and the parent is returned, so AddNodes places the entity's children under that
        /// parent. Exceptions from the main block are rethrown.
        /// </summary>
        private static SPNavigationNode AddNode(SPNavigationNode SPNavigationNodeRoot, NavigationNodeEntity NavNode, IConnection Connection, ReplicatorWebEntity Web, bool AddAsFirst, bool ValidateListURLs)
        {
            bool isValidListURL = true;
            SPNavigationNode spNavigationNodeCurrent= null;
            if (NavNode.IsVisible)
            {
                try
                {
                    String Url = String.Empty;
                    try
                    {
                        // An entity with an Eid below 2000 is matched to an existing node with the
                        // same id in the target navigation.
                        if (NavNode.Eid < 2000)
                        {
                            spNavigationNodeCurrent = SPNavigationNodeRoot.Navigation.GetNodeById(NavNode.Eid);
                            //There is a bug SPNavigation.GetNodeById is not fetching AKA-469
                            if (spNavigationNodeCurrent == null)
                            {
                                // When GetNodeById finds nothing, a temporary node and the Eid are
                                // passed to AddToQuickLaunch, found by reflection (non-public on
                                // WSS 3.0, public otherwise). The temporary node is then deleted
                                // and the lookup is retried on the target web.
                                SPNavigationNode node = new SPNavigationNode("Test", "http://dummmy.com", true);
                                SPNavigation SPNavigation = GetSPWeb(Web).Navigation;
                                Type type = SPNavigation.GetType();
                                MethodInfo MethodName = null;

                                if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
                                {
                                    MethodName = type.GetMethod("AddToQuickLaunch", BindingFlags.NonPublic | BindingFlags.Instance);
                                }
                                else
                                {
                                    MethodName = type.GetMethod("AddToQuickLaunch", BindingFlags.Public | BindingFlags.Instance);
                                }
                                MethodName.Invoke(SPNavigation, new object[] { node, NavNode.Eid });
                                node.Delete();
                            }
                            spNavigationNodeCurrent = GetSPWeb(Web).Navigation.GetNodeById(NavNode.Eid);
                        }
                    }
                    catch { }

                    bool UseRelativeURL = false;

                    // The URL field is reparented to the target web and recomputed, so Url becomes
                    // its AbsoluteUrl. With no field or a null AbsoluteUrl, Url stays empty.
                    if (NavNode.UrlField != null)
                    {
                        NavNode.UrlField.ParentEntity = Web;
                        UpdateUrl(NavNode.UrlField);
                        if (NavNode.UrlField.AbsoluteUrl != null)
                        {
                            Url = NavNode.UrlField.AbsoluteUrl;
                        }
                    }

                    if (Url != null && Url.Length > 0 && Url.Contains("Lists/") || Url.Contains("Forms/"))
                    {
                        try
                        {
                            // The list name in the URL is replaced by the target list's root
                            // folder name; any failure keeps the URL unchanged.
                            String RemappedURL = RemapURLForListRemappingInbound(Web, Url);

                            if (RemappedURL.ToUpper() != Url.ToUpper())
                            {
                                Url = RemappedURL;
                            }

                        }
                        catch { }
                    }
                    // A new node is created through the publishing helper only when no existing
                    // node was found, and only for a URL that validateListURL accepts.
                    if (spNavigationNodeCurrent == null)
                    {
                        try
                        {
                            PublishingHelper publishingHelper = PublishingHelper.GetHelper();
                             isValidListURL = validateListURL(Web, Url, ValidateListURLs);
                             if (isValidListURL)
                            {
						        spNavigationNodeCurrent = publishingHelper.CreateNewNavNode(NavNode.EntityName, Url, NavNode.NodeType, SPNavigationNodeRoot);
					        }
                        }
                        catch { }
                    }

                    // Reused and newly created nodes are both moved to the front when AddAsFirst
                    // is set.
                    if (spNavigationNodeCurrent != null && AddAsFirst == true)
                    {
                        spNavigationNodeCurrent.MoveToFirst(SPNavigationNodeRoot.Children);
                    }
                    // A context URL containing "HTTP" in any case marks the link as external, so
                    // the fallback node below is created with isExternal true.
                    if (NavNode.UrlField != null && NavNode.UrlField.ContextUrl != null)
                    {
                        if (NavNode.UrlField.ContextUrl.ToUpper().Contains("HTTP"))
                        {
                            //This is an external link, do not append the server name
                            UseRelativeURL = true;
                        }
                    }
                    if (!isValidListURL)
                    {
                        if (spNavigationNodeCurrent != null)
                        {
                            spNavigationNodeCurrent.Delete();
                        }
                        return SPNavigationNodeRoot;
                    }
                    // If the publishing helper produced nothing, a plain node is added first or
                    // last. If adding fails for a non-external node, it is recreated as external
                    // and added again.
                    if (spNavigationNodeCurrent == null)
                    {
                        spNavigationNodeCurrent = new SPNavigationNode(NavNode.EntityName,
                                                                            Url,
                                                                            UseRelativeURL);
                        try
                        {
                            if (AddAsFirst == true)
                                SPNavigationNodeRoot.Children.AddAsFirst(spNavigationNodeCurrent);
                            else
                                SPNavigationNodeRoot.Children.AddAsLast(spNavigationNodeCurrent);
                        }
                        catch
                        {
                            if (UseRelativeURL == false)
                            {
                            //Error occured try setting the Url with the new Relative setting
                            spNavigationNodeCurrent = new SPNavigationNode(NavNode.EntityName,
                                                                            Url,
                                                                                true);
                        //ReCreate the node add it back to the nav
                        if (AddAsFirst == true)
                            SPNavigationNodeRoot.Children.AddAsFirst(spNavigationNodeCurrent);
                        else
                            SPNavigationNodeRoot.Children.AddAsLast(spNavigationNodeCurrent);
                    }
                        }
                    }

                    // After a refresh, the node is fetched again by id, so the changes below are
                    // made on a fresh object from the target web's navigation.
                    Refresh(Web);
                    spNavigationNodeCurrent = GetSPWeb(Web).Navigation.GetNodeById(spNavigationNodeCurrent.Id);
                    if (spNavigationNodeCurrent != null)
                    {
                        // Work around bug in Update. It does not update the DisplayName & URL
                        spNavigationNodeCurrent.Title = NavNode.EntityName;
                        spNavigationNodeCurrent.Url = Url;
                        if (Url != null && Url.Length > 0)
                        {
                            if (Url.Contains("?"))
                            { 
                                // DisplayName is not set when there is a ? in the Url and IsExternal Is False.
                                // But, its is set after the node has been updated below with a URL including
                                // a ?. Doing this resolves the Display issue.
                                spNavigationNodeCurrent.Properties["UrlQueryString"] = "";
                            }
                        }

                        // Only visible entities reach this point, so this always sets IsVisible to
                        // true.
                        spNavigationNodeCurrent.IsVisible = NavNode.IsVisible;

                        // The target's properties are cleared and replaced entry by entry from the
                        // entity. A key that cannot be set is skipped.
                        spNavigationNodeCurrent.Properties.Clear();
                        foreach (DictionaryEntry entry in NavNode.Properties)
                        {
                            try
                            {
                                //There is a bug in the WSS SPNavigation object. It won't add certain properties. I am catching them here. (AKA-474)
                                if (spNavigationNodeCurrent.Properties.Contains(entry.Key))
                                {
                                    spNavigationNodeCurrent.Properties[entry.Key] = entry.Value;
                                }
                            else
                                {
                                    spNavigationNodeCurrent.Properties.Add(entry.Key, entry.Value);
                                }
                            }
                            catch
                            { }  
                        }

                        try
                        {
                            // The audience captured at load time is resolved against the target
                            // site. It overwrites Audience only when the result is non-empty;
                            // otherwise the Audience entry copied above stays.
                            if (NavNode.AudienceField != null && NavNode.AudienceField.GetType().ToString().Contains("TargetToField"))
                            {
                                Brabefen.EntityOperations.SOM.FieldTypes.TargetToField AudienceField = (Brabefen.EntityOperations.SOM.FieldTypes.TargetToField)NavNode.AudienceField;
                                AudienceField.SetContext(Connection, Web, null);
                                String ResolvedAudienceField = AudienceField.GetResolvedAudienceField(GetSPWeb(Web).Site);
                                if (!string.IsNullOrEmpty(ResolvedAudienceField))
                                {
                                    spNavigationNodeCurrent.Properties["Audience"] = ResolvedAudienceField;
                                }
                            }
                        }
                        catch { }

                        // A single Update saves the title, URL, visibility, properties and
                        // audience together.
                        spNavigationNodeCurrent.Update();
                    }
                }
                catch
                {
                    throw;
                }

            }

            return spNavigationNodeCurrent;
        }
        
		#region RemappedLists
        /// <summary>
        /// Replaces the list name in a source URL with the host's remapped name. The URL is
        /// returned as is when no name is found, when the mapping returns the same name ignoring
        /// case, or when anything throws. "Lists" URLs replace every "/name"; "Forms" URLs replace
        /// every "name/". For example, with "Shared Documents" mapped to "Docs", "/Shared
        /// Documents/Forms/AllItems.aspx" becomes "/Docs/Forms/AllItems.aspx".
        /// </summary>
        public static String RemapURLForListRemappingOutbound(IEntityOperationHost OperationsHost, String DirName)
        {
            String RemappedURL = DirName;

            String ListName = String.Empty;
            try
            {
                // The "Lists" check comes first, so a URL containing both words is handled as a
                // list URL.
                if (DirName.IndexOf("Lists") > -1)
                {
                    ListName = getListNameFromUrl(DirName);
                    if (ListName != null && ListName.Length > 0)
                    {
                        String NewListName = OperationsHost.GetRemappedEntityName(ListName);
                        if (NewListName.ToUpper() != ListName.ToUpper())
                        {
                            RemappedURL = DirName.Replace("/" + ListName, "/" + NewListName);
                        }
                    }
                }
                else if (DirName.IndexOf("Forms") > -1)
                {
                    ListName = getListNameFromUrl(DirName);
                    if (ListName != null && ListName.Length > 0)
                    {
                        String NewListName = OperationsHost.GetRemappedEntityName(ListName);
                        if (NewListName.ToUpper() != ListName.ToUpper())
                        {
                            RemappedURL = DirName.Replace(ListName + "/", NewListName + "/");
                        }
                    }
                }
            }
            catch
            {
            }
            return RemappedURL;
        }

        /// <summary>
        /// Maps a list name in a URL to the second "/"-separated part of that list's RootFolder
        /// string in the target web. For example, a RootFolder string "Lists/TeamTasks" for list
        /// "Team Tasks" turns "/Lists/Team Tasks/AllItems.aspx" into
        /// "/Lists/TeamTasks/AllItems.aspx". The input comes back unchanged when no name is found
        /// or any step throws, including the list lookup.
        /// </summary>
        public static String RemapURLForListRemappingInbound(this ReplicatorWebEntity Web, String URL)
		{
            String RemappedURL = URL;

            String ListName = String.Empty;
            try
            {
                if (URL.IndexOf("Lists") > -1)
                {
                    ListName = getListNameFromUrl(URL);

                    if (ListName != null && ListName.Length > 0)
                    {
                        String[] rootfolder = GetSPWeb(Web).Lists[ListName].RootFolder.ToString().Split(new char[] { '/' });
                        if (rootfolder.Length > 1)
                        {
                            String ListURLName = rootfolder[1];
                            if (ListURLName.ToUpper() != ListName.ToUpper())
                            { 
                                RemappedURL = URL.Replace(ListName + "/", ListURLName + "/");
                            }
                        }
                    }
                }
                else if (URL.IndexOf("Forms") > -1)
                {
                    ListName = getListNameFromUrl(URL);
                    if (ListName != null && ListName.Length > 0)
                    {
                        // For "Forms" URLs, a RootFolder string without a slash is used whole, and
                        // the replacement runs even when the names already match.
                        String rootfolder = GetSPWeb(Web).Lists[ListName].RootFolder.ToString();
                        String[] s = rootfolder.Split(new char[] { '/' });
                        String ListURLName = String.Empty;

                        if (s.Length > 1)
                            ListURLName = s[1];
                        else
                            ListURLName = rootfolder;

                        RemappedURL = URL.Replace(ListName + "/", ListURLName + "/");
                    }
                }
            }
            catch
            {
            }
            return RemappedURL;
		}
        /// <summary>
        /// Returns the list name found inside a URL, or an empty string when none is found or
        /// parsing throws. The remapping callers treat an empty name as nothing to remap.
        /// </summary>
        private static String getListNameFromUrl(String DirName)
        {
            String ListName = String.Empty;

            try
            {
                int index = -1;

                if (DirName.IndexOf("Lists") > -1)
                {
                    String searchString = "Lists/";
                    // Leading slashes are trimmed before searching, so every index below refers to
                    // the trimmed string.
                    String strDirName = DirName.TrimStart(new char[] { '/' });
                    index = strDirName.IndexOf(searchString);
                    if (index >= 0)
                    {
                        int prefixindex = 0;
                        int listNameLength = 0;
                        int substringindex = 0;
                        prefixindex = strDirName.IndexOf("/", (index + searchString.Length));
                        if (prefixindex >= 0)
                        {
                            // The name is read from just after the first "Lists/" in the input.
                            // Example: "/Lists/Tasks/AllItems.aspx" gives prefixindex 11 and the
                            // name "Tasks". "Lists/Tasks", with no further slash, gives the same
                            // name.
                            substringindex = index + searchString.Length;
                            // listNameLength is one more than the name's length; the "- 1" in the
                            // Substring call below cancels it out.
                            listNameLength = prefixindex - substringindex + 1;
                        }
                        else
                        {
                            substringindex = index + searchString.Length;
                            listNameLength = strDirName.Length - substringindex + 1;
                        }
                        ListName = strDirName.Substring(substringindex, listNameLength - 1);
                    }
                }
                else if (DirName.IndexOf("Forms") > -1)
                {
                    String searchString = "/Forms";
                    index = DirName.IndexOf(searchString);
                    if (index >= 0)
                    {
                        // The last path segment before the first "/Forms" is the name.
                        // Example: "/sites/hr/Shared Documents/Forms/AllItems.aspx" gives
                        // "Shared Documents".
                        ListName = DirName.Substring(0, index);
                        ListName = ListName.Substring(ListName.LastIndexOf("/") + 1);
                        if (ListName.IndexOf("/") == 0)
                        {
                            ListName = ListName.Substring(1, ListName.Length - 1);
                        }
                    }
                }
            }
            catch
            {
            }

            return ListName;
        }
		#endregion RemappedLists
    }
}
