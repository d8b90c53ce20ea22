/*
 * Copies a gauge web part's settings through replication. On the persist side, the base handler
 * records the shared settings, and then the gauge's query properties are captured in an
 * RTWPPropertiesHelper kept in the custom property bag. On the apply side, both steps are reversed
 * on the target web part. The helper travels only under the "RTWPPropertiesHelper" key, so the bag
 * filled by Persist must reach Apply for the query properties to be restored.
 */
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Lorvevex.PresentationPublisher.OSIsoftHelpers;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Connections;
using System.Collections;
using System.Web.UI.WebControls.WebParts;
using SP = OSIsoft.PresentationServices.Properties;
using Gauge = OSIsoft.RtWebParts.RtGauge;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class OSIsoftRtGaugeWebPartHandler : OSIsoftRtBaseWebPartHandler, IWebPartHandler
    {
        public override void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            // Any exception is rethrown unchanged, keeping its original stack trace.
            try
            {
                // The cast throws InvalidCastException for any part that is not a Gauge, so only
                // gauges get past this line.
                Gauge.Gauge RTWebPart = (Gauge.Gauge)WebPart;

                if (WebPart is OSIsoft.RtWebParts.Common.RtWebPart)
                {
                    base.PersistPartProperties(SharePointEvent, Web, OperationHost, spContainerFile, WebPartPropertyBag, ref CustomWebPartPropertyBag, WebPart);
                }

                // When the gauge has no properties, nothing is stored, and Apply later finds no
                // key and leaves the target's query properties untouched.
                if (RTWebPart.webPartProperties != null)
                {
                    RTWPPropertiesHelper rtWPPropertiesHelper = new RTWPPropertiesHelper();
                    rtWPPropertiesHelper.PersistQueryProperties(RTWebPart.webPartProperties);
                    // Hashtable.Add throws if the key already exists, so the bag must not already
                    // hold a helper when this runs.
                    CustomWebPartPropertyBag.Add("RTWPPropertiesHelper", rtWPPropertiesHelper);
                }
            }
            catch { throw; }
        }

        public override void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            try
            {
                Gauge.Gauge RTWebPart = (Gauge.Gauge)WebPart;

                if (WebPart is OSIsoft.RtWebParts.Common.RtWebPart)
                {
                    base.ApplyWebPartProperties(RepEvent, Web, OperationHost, spContainerFile, WebPartPropertyBag, CustomWebPartPropertyBag, ref WebPart);
                }

                // A missing key and a stored null both skip the restore.
                if (CustomWebPartPropertyBag.ContainsKey("RTWPPropertiesHelper") && CustomWebPartPropertyBag["RTWPPropertiesHelper"] != null)
                {
                    RTWPPropertiesHelper rtWPPropertiesHelper = (RTWPPropertiesHelper)CustomWebPartPropertyBag["RTWPPropertiesHelper"];
                    rtWPPropertiesHelper.ApplyQueryProperties(RTWebPart.webPartProperties);
                }
            }
            catch { throw; }
        }

        public override bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            // Returns false and does no work after the save.
            return false;
        }
    }
}
