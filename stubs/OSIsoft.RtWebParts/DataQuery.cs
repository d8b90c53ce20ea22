// Stand-in for the OSIsoft RtWebParts data query (OSIsoft.PresentationServices.Properties.RtWPDataQuery) and its requested columns (OSIsoft.RtBaseline.DataAccess.RequestedColumns).
using System.Collections.Generic;

namespace OSIsoft.RtBaseline.DataAccess
{
    /// <summary>
    /// The names of the columns a data query asks for.
    /// </summary>
    public class RequestedColumns : List<string>
    {
    }
}

namespace OSIsoft.PresentationServices.Properties
{
    /// <summary>
    /// One data query of a part: the columns it asks for.
    /// </summary>
    public class RtWPDataQuery
    {
        private readonly OSIsoft.RtBaseline.DataAccess.RequestedColumns _requestedColumns = new OSIsoft.RtBaseline.DataAccess.RequestedColumns();

        public OSIsoft.RtBaseline.DataAccess.RequestedColumns RequestedColumns
        {
            get { return this._requestedColumns; }
        }
    }
}
