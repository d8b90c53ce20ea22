// Stand-in for the KWizCom Combo List Filter web part (KWizCom.SharePoint.WebParts.ComboListFilter): the site and lists it filters and its field XML.
using System.Web.UI.WebControls.WebParts;

namespace KWizCom.SharePoint.WebParts.ComboListFilter
{
    /// <summary>
    /// The filter part: the site and list its values come from, the list it filters (by ID) and
    /// the XML of its filter fields.
    /// </summary>
    public class ComboListFilter : WebPart
    {
        public string SiteURL { get; set; }

        public string SiteList { get; set; }

        public string TargetList { get; set; }

        public string FieldXML { get; set; }
    }
}
