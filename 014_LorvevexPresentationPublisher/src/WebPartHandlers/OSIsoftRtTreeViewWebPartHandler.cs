/*
 * Passes a tree-view web part through replication. Both the persist and apply steps delegate to
 * the base handler, which handles the settings common to these web parts. Unlike the gauge
 * handler, it adds nothing of its own to the custom property bag. Only the base handler's bag
 * entries therefore carry this part's state between the two steps.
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
using RT = OSIsoft.RtWebParts.RtTreeView;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class OSIsoftRtTreeViewWebPartHandler : OSIsoftRtBaseWebPartHandler, IWebPartHandler
    {
        public override void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            // Any exception is rethrown unchanged, keeping its original stack trace.
            try
            {
                // The cast throws InvalidCastException for any part that is not a TreeViewWP,
                // which rejects other part types before the base handler runs.
                RT.TreeViewWP RTWebPart = (RT.TreeViewWP)WebPart;

                // The base step runs only when the part derives from RtWebPart; otherwise nothing
                // is persisted for it.
                if (WebPart is OSIsoft.RtWebParts.Common.RtWebPart)
                {
                    base.PersistPartProperties(SharePointEvent, Web, OperationHost, spContainerFile, WebPartPropertyBag, ref CustomWebPartPropertyBag, WebPart);
                }
            }
            catch { throw; }
        }

        public override void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            try
            {
                RT.TreeViewWP RTWebPart = (RT.TreeViewWP)WebPart;

                // The bag from Persist is handed to the base handler as is, so a part whose
                // Persist skipped the base step gets no settings applied.
                if (WebPart is OSIsoft.RtWebParts.Common.RtWebPart)
                {
                    base.ApplyWebPartProperties(RepEvent, Web, OperationHost, spContainerFile, WebPartPropertyBag, CustomWebPartPropertyBag, ref WebPart);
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
