/*
 * Replication handler for ActiveView web parts. It checks the part's type and passes all property
 * capture and restore to OSIsoftRtBaseWebPartHandler, adding no logic of its own.
 * PersistPartProperties fills CustomWebPartPropertyBag, and ApplyWebPartProperties reads that same
 * bag back onto the part.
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
using OSIsoft.RtWebParts.RtActiveView;
using OSIsoft.RtWebParts.Common;
using Lorvevex.PresentationPublisher.OSIsoftHelpers;
#endregion
namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class OSIsoftRtActiveViewWebPartHandler : OSIsoftRtBaseWebPartHandler, IWebPartHandler
    {
        public override void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                // The cast throws InvalidCastException for any part that is not an ActiveView, and
                // the catch rethrows it, so only ActiveView parts may be passed here.
                ActiveView aw = (ActiveView)WebPart;
                // Only RtWebPart instances reach the base, which captures their data queries and,
                // for table parts, their webPartProperties.
                if (WebPart is RtWebPart)
                    base.PersistPartProperties(SharePointEvent, Web, OperationHost, spContainerFile, WebPartPropertyBag, ref CustomWebPartPropertyBag, WebPart);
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

                // Same type check as on persist; the base finds the saved helpers in the bag by
                // their fixed keys.
                ActiveView aw = (ActiveView)WebPart;
                if (WebPart is RtWebPart)
                    base.ApplyWebPartProperties(RepEvent, Web, OperationHost, spContainerFile, WebPartPropertyBag, CustomWebPartPropertyBag, ref WebPart);
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        public override bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            // No work after saving; the result is always false.
            return false;
        }
    }
}
