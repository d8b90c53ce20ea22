using System.Collections;
using System.Reflection;
using OSIsoft.PresentationServices.Properties;
using OSIsoft.RtWebParts.RtTrend;
using Xunit;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Lorvevex.PresentationPublisher.OSIsoft.Tests
{
    public class TrendHandlerTests
    {
        /// <summary>
        /// As the supported web parts table names it: the handler class, created from its assembly.
        /// </summary>
        private static IWebPartHandler handler(string ClassName)
        {
            // Created by name, so a renamed class or assembly gives a null handler here and the
            // first call on it throws.
            return (IWebPartHandler)Assembly.Load("Lorvevex.PresentationPublisher.OSIsoft").CreateInstance(ClassName);
        }

        [Fact]
        public void DataQueriesAreCarriedToTheTargetPart()
        {
            RtWPDataQuery query = new RtWPDataQuery();
            query.RequestedColumns.Add("Value");
            query.RequestedColumns.Add("Timestamp");
            Trend source = new Trend { RtWPDataQueries = new RtWPDataQuery[] { query } };

            IWebPartHandler trendHandler = handler("Lorvevex.PresentationPublisher.WebPartHandlers.OSIsoftRtTrendWebPartHandler");
            Hashtable custom = new Hashtable();
            // The handler writes the source's settings into custom, and that same table is what
            // the target part is given below.
            trendHandler.PersistPartProperties(null, null, null, null, new Hashtable(), ref custom, source);

            // The target part's own query is replaced by the source's.
            RtWPDataQuery own = new RtWPDataQuery();
            own.RequestedColumns.Add("Annotation");
            WebPart target = new Trend { RtWPDataQueries = new RtWPDataQuery[] { own } };
            trendHandler.ApplyWebPartProperties(null, null, null, null, new Hashtable(), custom, ref target);
            RtWPDataQuery[] queries = ((Trend)target).RtWPDataQueries;
            // One query: the source's replaces the target's rather than being added to it.
            Assert.Single(queries);
            Assert.Equal(new[] { "Value", "Timestamp" }, queries[0].RequestedColumns.ToArray());
        }
    }
}
