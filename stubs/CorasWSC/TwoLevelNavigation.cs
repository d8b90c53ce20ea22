// Stand-in for the CorasWorks two-level navigation web part (CorasWSC.Two.Level.Navigation.CWWebPart): the part and the links to its XML sources.
using System.Web.UI.WebControls.WebParts;

namespace CorasWSC.Two.Level.Navigation
{
    /// <summary>
    /// Builds its tabs and navigation items from the XML sources it links to.
    /// </summary>
    public class CWWebPart : WebPart
    {
        public string NavigationXml { get; set; }

        public string UrlToTabsXml { get; set; }

        public string TabsXml { get; set; }

        public string UrlToNavigationItemsXml { get; set; }

        public string NavXml { get; set; }

        public string PassThroughXML { get; set; }
    }
}
