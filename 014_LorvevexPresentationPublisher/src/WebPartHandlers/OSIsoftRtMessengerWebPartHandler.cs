/*
 * Replication handler for MessengerWP web parts. Its only logic is a type cast; capture and
 * restore are left to OSIsoftRtBaseWebPartHandler. Persist adds helpers to
 * CustomWebPartPropertyBag, and apply reads the same bag back onto the part.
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
using OSIsoft.RtWebParts.Common;
using OSIsoft.RtWebParts.RtMessenger;
using Lorvevex.PresentationPublisher.OSIsoftHelpers;
#endregion
namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class OSIsoftRtMessengerWebPartHandler : OSIsoftRtBaseWebPartHandler, IWebPartHandler
    {
        public override void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {

                // The cast throws InvalidCastException for a non-MessengerWP part, and the catch
                // rethrows it, so only messenger parts may be passed here.
                MessengerWP mWebPart = (MessengerWP)WebPart;
                // The base is reached only for RtWebPart instances and stores its helpers under
                // fixed keys in the bag.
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

                // Same cast on restore; a wrong type stops the call before any value is applied.
                MessengerWP mWebPart = (MessengerWP)WebPart;
                // The base looks up the stored helpers and reassigns the part's queries and, for
                // table parts, its webPartProperties.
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
            // Nothing to do after save; the result is always false.
            return false;
        }
    }
}
