// Stand-in for the KWizCom Quick Poll web part (KWizCom.SharePoint.WebParts.QuickPoll): the part and the list it polls.
using System.Web.UI.WebControls.WebParts;

namespace KWizCom.SharePoint.WebParts.QuickPoll
{
    /// <summary>
    /// The poll part; its settings are kept in <see cref="PWPProperties"/>.
    /// </summary>
    public class QuickPoll : WebPart
    {
        private readonly QuickPollProperties _properties = new QuickPollProperties();

        public QuickPollProperties PWPProperties
        {
            get { return this._properties; }
        }
    }

    /// <summary>
    /// The list that holds the poll's answers, by name and by URL.
    /// </summary>
    public class QuickPollProperties
    {
        public string ListName { get; set; }

        public string ListUrl { get; set; }
    }
}
