// Stand-in for the OSIsoft RtWebParts web parts (OSIsoft.RtWebParts.*): the parts, their data queries and their properties objects.
using System.Web.UI.WebControls.WebParts;
using OSIsoft.PresentationServices.Properties;

namespace OSIsoft.RtWebParts.Common
{
    /// <summary>
    /// An RtWebParts part: the data queries it shows.
    /// </summary>
    public class RtWebPart : WebPart
    {
        public RtWPDataQuery[] RtWPDataQueries { get; set; }
    }
}

namespace OSIsoft.RtWebParts.TableCommon
{
    /// <summary>
    /// A table part, with its properties object.
    /// </summary>
    public class TableBaseWP : OSIsoft.RtWebParts.Common.RtWebPart
    {
        public object webPartProperties { get; set; }
    }
}

namespace OSIsoft.RtWebParts.RtTable
{
    public class TableWP : OSIsoft.RtWebParts.TableCommon.TableBaseWP
    {
    }
}

namespace OSIsoft.RtWebParts.RtBatchTable
{
    public class RtBatchTable : OSIsoft.RtWebParts.Common.RtWebPart
    {
    }
}

namespace OSIsoft.RtWebParts.RtActiveView
{
    public class ActiveView : OSIsoft.RtWebParts.Common.RtWebPart
    {
    }
}

namespace OSIsoft.RtWebParts.RtGraphic
{
    public class PIGraphicWP : OSIsoft.RtWebParts.Common.RtWebPart
    {
    }
}

namespace OSIsoft.RtWebParts.RtMessenger
{
    public class MessengerWP : OSIsoft.RtWebParts.Common.RtWebPart
    {
    }
}

namespace OSIsoft.RtWebParts.RtXYPlot
{
    public class RtXYPlotWP : OSIsoft.RtWebParts.Common.RtWebPart
    {
    }
}

namespace OSIsoft.RtWebParts.RtTreeView
{
    public class TreeViewWP : OSIsoft.RtWebParts.Common.RtWebPart
    {
    }
}

namespace OSIsoft.RtWebParts.RtTimeRange
{
    /// <summary>
    /// A time range part, with its properties object.
    /// </summary>
    public class TimeRangeWP : OSIsoft.RtWebParts.Common.RtWebPart
    {
        public object webPartProperties { get; set; }
    }
}

namespace OSIsoft.RtWebParts.RtTrend
{
    /// <summary>
    /// A trend part, with its properties object.
    /// </summary>
    public class Trend : OSIsoft.RtWebParts.Common.RtWebPart
    {
        public object webPartProperties { get; set; }
    }
}

namespace OSIsoft.RtWebParts.RtGauge
{
    /// <summary>
    /// A gauge part, with its properties object.
    /// </summary>
    public class Gauge : OSIsoft.RtWebParts.Common.RtWebPart
    {
        public object webPartProperties { get; set; }
    }
}
