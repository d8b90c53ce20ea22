// Stand-in for the CorasWorks file upload web part (CorasWSC.SPFileUpload): the part and the site it uploads to.
using System.Web.UI.WebControls.WebParts;

namespace CorasWSC
{
    /// <summary>
    /// Uploads files to the site at <see cref="SiteURL"/>.
    /// </summary>
    public class SPFileUpload : WebPart
    {
        public string SiteURL { get; set; }
    }
}
