/*
 * Replication handler for Trend web parts. It runs the base capture and restore, then saves the
 * part's webPartProperties in an RTWPPropertiesHelper under "RTWPPropertiesHelper" in
 * CustomWebPartPropertyBag. On apply, after the base call, it writes those values back onto the
 * part. The bag filled by persist must be the one passed to apply.
 */
#region Using Directives
using System;
using System.Web;
using System.Windows.Forms;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Lorvevex.Replicator;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Replicator.Entities;
using Brabefen.Connections;
using Brabefen.Replicator;
using Brabefen.Connections.SOM;
using OSIsoft.RtWebParts.RtTrend;
using OSIsoft.RtWebParts.Common;
using Lorvevex.PresentationPublisher.OSIsoftHelpers;
#endregion
namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class OSIsoftRtTrendWebPartHandler : OSIsoftRtBaseWebPartHandler, IWebPartHandler
    {
        public override void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {

                // Throws InvalidCastException, which is rethrown, for any part that is not a
                // Trend.
                Trend WP = (Trend)WebPart;
                // The base is called only for RtWebPart instances and adds the query helper under
                // its own key.
                if (WebPart is RtWebPart)
                    base.PersistPartProperties(SharePointEvent, Web, OperationHost, spContainerFile, WebPartPropertyBag, ref CustomWebPartPropertyBag, WebPart);

                // This step does not depend on the RtWebPart check, so every Trend with non-null
                // webPartProperties is captured.
                if (WP.webPartProperties != null)
                {
                    RTWPPropertiesHelper _RTWPPropertiesHelper = new RTWPPropertiesHelper();
                    _RTWPPropertiesHelper.PersistQueryProperties(WP.webPartProperties);
                    // Add throws if the key already exists, which happens when the base has stored
                    // it for a TableBaseWP part.
                    CustomWebPartPropertyBag.Add("RTWPPropertiesHelper", _RTWPPropertiesHelper);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        public override void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {

                Trend WP = (Trend)WebPart;
                // The base restores the queries before the properties below are written.
                if (WebPart is RtWebPart)
                    base.ApplyWebPartProperties(RepEvent, Web, OperationHost, spContainerFile, WebPartPropertyBag, CustomWebPartPropertyBag, ref WebPart);

                // A missing or null entry means no capture was made, so the part keeps its current
                // properties.
                if (CustomWebPartPropertyBag.ContainsKey("RTWPPropertiesHelper") && CustomWebPartPropertyBag["RTWPPropertiesHelper"] != null)
                {
                    RTWPPropertiesHelper _RTWPPropertiesHelper = (RTWPPropertiesHelper)CustomWebPartPropertyBag["RTWPPropertiesHelper"];
                    // The values are set in place on the current webPartProperties object; a null
                    // object makes the helper throw, and the catch rethrows.
                    _RTWPPropertiesHelper.ApplyQueryProperties(WP.webPartProperties);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        public override bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            return false;
        }
    }
}
