/*
 * Code-behind for a master page that declares fields for its controls and has no logic of its own.
 * ASP.NET assigns each protected field whose name matches a control ID in the master's markup.
 * This gives code access to the title, images, navigation, SharePoint controls and the
 * ContentPlaceHolder regions that content pages fill. The page shares no state and needs no call
 * order, since Page_Load is empty.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Lorvevex.Replicator.SiteAdmin._layouts
{
    public class Site1 : System.Web.UI.MasterPage
    {
        protected HtmlTitle onetidTitle;
        /// <summary>
        /// Each ContentPlaceHolder marks a region that a content page using this master can replace
        /// with its own content; regions it does not replace show the master's default markup.
        /// </summary>
        protected ContentPlaceHolder PlaceHolderPageTitle;
        protected ContentPlaceHolder PlaceHolderAdditionalPageHead;
        protected ContentPlaceHolder PlaceHolderGlobalNavigation;
        protected HtmlImage Img1;
        protected HtmlImage IMG2;
        protected EncodedLiteral EncodedLiteral1;
        protected SiteMapPath GlobalNavigationSiteMap;
        protected Welcome wc;
        protected DelegateControl DelegateControl1;
        protected DelegateControl DelegateControl2;
        protected HtmlAnchor A1;
        protected HtmlImage Img3;
        protected SiteLogoImage onetidHeadbnnr0;
        protected ContentPlaceHolder PlaceHolderSiteName;
        protected ProjectProperty onetidProjectPropertyTitle;
        protected ContentPlaceHolder PlaceHolderSearchArea;
        protected ContentPlaceHolder PlaceHolderTopNavBar;
        protected ContentPlaceHolder WSSDesignConsole;
        protected UserControl DesignModeConsole1;
        protected ContentPlaceHolder SPNavigation;
        protected ContentPlaceHolder PlaceHolderPageImage;
        protected ContentPlaceHolder PlaceHolderTitleLeftBorder;
        protected ContentPlaceHolder PlaceHolderTitleBreadcrumb;
        protected SiteMapPath ContentMap;
        protected ContentPlaceHolder PlaceHolderPageTitleInTitleArea;
        protected ContentPlaceHolder PlaceHolderMiniConsole;
        protected ContentPlaceHolder PlaceHolderTitleRightMargin;
        protected ContentPlaceHolder PlaceHolderTitleAreaSeparator;
        protected ContentPlaceHolder PlaceHolderLeftNavBarDataSource;
        protected ContentPlaceHolder PlaceHolderCalendarNavigator;
        protected ContentPlaceHolder PlaceHolderLeftNavBarTop;
        protected ContentPlaceHolder PlaceHolderLeftNavBar;
        protected ContentPlaceHolder PlaceHolderLeftActions;
        protected ContentPlaceHolder PlaceHolderNavSpacer;
        protected ContentPlaceHolder PlaceHolderLeftNavBarBorder;
        protected ContentPlaceHolder PlaceHolderBodyLeftBorder;
        protected ContentPlaceHolder PlaceHolderPageDescriptionRowAttr;
        protected ContentPlaceHolder PlaceHolderPageDescription;
        protected ContentPlaceHolder PlaceHolderPageDescriptionRowAttr2;
        protected ContentPlaceHolder PlaceHolderMain;
        protected ContentPlaceHolder PlaceHolderBodyRightMargin;
        protected ContentPlaceHolder PlaceHolderFormDigest;
        /// <summary>
        /// SharePoint's FormDigest control emits the form digest that SharePoint checks on
        /// postbacks that change data.
        /// </summary>
        protected FormDigest FormDigest1;
        protected ContentPlaceHolder PlaceHolderUtilityContent;

        /// <summary>
        /// Empty, so the master adds no behavior beyond rendering its controls.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
