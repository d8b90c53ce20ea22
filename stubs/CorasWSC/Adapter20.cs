// Stand-in for the CorasWorks grid display adapter web part (CorasWSC.Grid.Display.Adapter20): the XML source and mapping XSL it shows.
using System.Web.UI.WebControls.WebParts;

namespace CorasWSC.Grid.Display
{
    /// <summary>
    /// Shows the XML at <see cref="XMLURL"/> through <see cref="MappingXSL"/>, inline or as
    /// "[file]=" and an address.
    /// </summary>
    public class Adapter20 : WebPart
    {
        public string XMLURL { get; set; }

        public string MappingXSL { get; set; }
    }
}
