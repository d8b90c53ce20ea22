/*
 * Code-behind for a SharePoint-style master page. It declares typed fields for the server controls
 * of its markup, grouped as page head, global navigation, title area, left navigation and body
 * placeholders, so code can reach them by ID. Content pages fill the ContentPlaceHolder members,
 * and the load handler has no logic of its own.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Services;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebPartPages;

namespace Lorvevex.Replicator.CentralAdmin._admin
{
    public class Site1 : System.Web.UI.MasterPage
    {
        /// <summary>
        /// Page head controls. Each field's name must match its control ID in the markup, because
        /// ASP.NET binds controls to fields by that name. Renaming only one side leaves the field
        /// null.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlHead HEAD1;
        protected System.Web.UI.HtmlControls.HtmlTitle onetidTitle;
        /// <summary>
        /// Content pages fill each ContentPlaceHolder by its ID, so renaming one breaks every page
        /// that targets the old ID.
        /// </summary>
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderPageTitle;
        protected Microsoft.SharePoint.WebControls.CssLink CssLink1;
        protected Microsoft.SharePoint.WebControls.Theme Theme1;
        protected Microsoft.SharePoint.WebControls.ScriptLink ScriptLink1;
        protected Microsoft.SharePoint.WebControls.CustomJSUrl CustomJSUrl1;
        protected Microsoft.SharePoint.WebControls.SoapDiscoveryLink SoapDiscoveryLink1;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderAdditionalPageHead;
        protected System.Web.UI.HtmlControls.HtmlForm Form2;
        /// <summary>
        /// Global navigation band, made up of a breadcrumb SiteMapPath, the Welcome control and
        /// DelegateControls. SharePoint chooses the content of each DelegateControl at run time.
        /// </summary>
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderGlobalNavigation;
        protected System.Web.UI.HtmlControls.HtmlImage IMG2;
        protected Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral1;
        protected System.Web.UI.WebControls.SiteMapPath GlobalNavigationSiteMap;
        protected Microsoft.SharePoint.WebControls.Welcome wc;
        protected Microsoft.SharePoint.WebControls.DelegateControl DelegateControl1;
        protected Microsoft.SharePoint.WebControls.DelegateControl DelegateControl2;
        protected System.Web.UI.HtmlControls.HtmlAnchor A1;
        protected System.Web.UI.HtmlControls.HtmlImage Img3;
        protected Microsoft.SharePoint.WebControls.SiteLogoImage onetidHeadbnnr0;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderSiteName;
        protected Microsoft.SharePoint.WebControls.ProjectProperty onetidProjectPropertyTitle;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderSearchArea;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderTopNavBar;
        /// <summary>
        /// Typed only as UserControl, so using members of the concrete top navigation or design
        /// console control needs a cast.
        /// </summary>
        protected System.Web.UI.UserControl TopNavBar1;
        protected System.Web.UI.WebControls.ContentPlaceHolder WSSDesignConsole;
        protected System.Web.UI.UserControl DesignModeConsole1;
        protected System.Web.UI.WebControls.ContentPlaceHolder SPNavigation;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderPageImage;
        /// <summary>
        /// Title area placeholders. ContentMap is a second SiteMapPath, separate from the global
        /// breadcrumb.
        /// </summary>
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderTitleLeftBorder;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderTitleAreaClass;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderTitleBreadcrumb;
        protected System.Web.UI.WebControls.SiteMapPath ContentMap;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderPageTitleInTitleArea;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderMiniConsole;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderTitleRightMargin;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderTitleAreaSeparator;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderLeftNavBarDataSource;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderCalendarNavigator;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderLeftNavBarTop;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderLeftNavBar;
        /// <summary>
        /// Quick Launch block, made up of a navigation manager, a site map data source and an
        /// AspMenu. SPSecurityTrimmedControl renders its contents only for users who hold the
        /// permission its markup sets.
        /// </summary>
        protected Microsoft.SharePoint.WebControls.SPSecurityTrimmedControl SPSecurityTrimmedControl1;
        protected Microsoft.SharePoint.WebControls.SPLinkButton idNavLinkViewAll;
        protected Microsoft.SharePoint.WebControls.SPNavigationManager QuickLaunchNavigationManager;
        protected Microsoft.SharePoint.WebControls.DelegateControl DelegateControl3;
        protected System.Web.UI.WebControls.SiteMapDataSource QuickLaunchSiteMap;
        protected Microsoft.SharePoint.WebControls.AspMenu QuickLaunchMenu;
        /// <summary>
        /// Tree view block. SPHierarchyDataSourceControl supplies site hierarchy data, SPTreeView
        /// renders a tree, and SPRememberScroll keeps a region's scroll position across postbacks.
        /// </summary>
        protected Microsoft.SharePoint.WebControls.SPNavigationManager TreeViewNavigationManager;
        protected Microsoft.SharePoint.WebControls.SPLinkButton idNavLinkSiteHierarchy;
        protected Microsoft.SharePoint.WebControls.SPHierarchyDataSourceControl TreeViewDataSource;
        protected Microsoft.SharePoint.WebControls.SPRememberScroll TreeViewRememberScroll;
        protected Microsoft.SharePoint.WebControls.SPTreeView WebTreeView;
        protected Microsoft.SharePoint.WebControls.SPLinkButton idNavLinkRecycleBin;
        /// <summary>
        /// Left action and body layout placeholders that content pages may override.
        /// </summary>
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderLeftActions;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderNavSpacer;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderLeftNavBarBorder;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderBodyLeftBorder;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderBodyAreaClass;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderPageDescriptionRowAttr;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderPageDescription;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderPageDescriptionRowAttr2;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderMain;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderBodyRightMargin;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderFormDigest;
        /// <summary>
        /// FormDigest emits the security validation digest that SharePoint checks on postbacks that
        /// change data.
        /// </summary>
        protected Microsoft.SharePoint.WebControls.FormDigest FormDigest1;
        protected System.Web.UI.WebControls.ContentPlaceHolder PlaceHolderUtilityContent;

        /// <summary>
        /// Left empty, so loading the master runs no code of its own. All behavior comes from the
        /// declared controls and from the content page.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {

        }        
    }
}
