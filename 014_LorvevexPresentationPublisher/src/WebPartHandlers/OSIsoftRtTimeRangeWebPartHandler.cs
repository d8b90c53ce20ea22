/*
 * Replication handler for TimeRangeWP web parts. It runs the base capture and restore, then also
 * snapshots and restores the part's webPartProperties through an RTWPPropertiesHelper stored under
 * "RTWPPropertiesHelper" in CustomWebPartPropertyBag. Persist must fill the bag before apply reads
 * it, and apply writes the saved values onto the existing webPartProperties object after the base
 * has run.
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
using OSIsoft.RtWebParts.RtTimeRange;
using OSIsoft.RtWebParts.Common;
using Lorvevex.PresentationPublisher.OSIsoftHelpers;
#endregion
namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class OSIsoftRtTimeRangeWebPartHandler : OSIsoftRtBaseWebPartHandler, IWebPartHandler
    {
        public override void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                // Throws InvalidCastException for a non-TimeRangeWP part, and the catch rethrows
                // it.
                TimeRangeWP WP = (TimeRangeWP)WebPart;
                if (WebPart is RtWebPart)
                    base.PersistPartProperties(SharePointEvent, Web, OperationHost, spContainerFile, WebPartPropertyBag, ref CustomWebPartPropertyBag, WebPart);
                // This runs whether or not the part is an RtWebPart, so the properties are
                // captured for every TimeRangeWP.
                if (WP.webPartProperties != null)
                {
                    RTWPPropertiesHelper _RTWPPropertiesHelper = new RTWPPropertiesHelper();
                    _RTWPPropertiesHelper.PersistQueryProperties(WP.webPartProperties);
                    // Hashtable.Add throws on a duplicate key, and the base stores this same key
                    // for TableBaseWP parts, so this succeeds only when the base did not.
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

                TimeRangeWP WP = (TimeRangeWP)WebPart;
                // The base restores the data queries first, before the extra properties below are
                // applied.
                if (WebPart is RtWebPart)
                    base.ApplyWebPartProperties(RepEvent, Web, OperationHost, spContainerFile, WebPartPropertyBag, CustomWebPartPropertyBag, ref WebPart);

                // A bag without this key means nothing was captured on persist, so the properties
                // are left unchanged.
                if (CustomWebPartPropertyBag.ContainsKey("RTWPPropertiesHelper") && CustomWebPartPropertyBag["RTWPPropertiesHelper"] != null)
                {
                    RTWPPropertiesHelper _RTWPPropertiesHelper = (RTWPPropertiesHelper)CustomWebPartPropertyBag["RTWPPropertiesHelper"];
                    // The values are written in place onto the current webPartProperties object;
                    // if that object is null, the helper throws and the catch rethrows.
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
