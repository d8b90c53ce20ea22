// Stand-in for the CorasWorks Workplace web part base (CorasWorks.Workplace.Common.CWWebPart): the part and its serialized view configurations.
using System.Web.UI.WebControls.WebParts;

namespace CorasWorks.Workplace.Common
{
    /// <summary>
    /// A Workplace part (the calendar among them); its views are kept serialized in
    /// <see cref="strViews"/> (see <c>CWSerializableBase</c>).
    /// </summary>
    public class CWWebPart : WebPart
    {
        public string strViews { get; set; }
    }
}
