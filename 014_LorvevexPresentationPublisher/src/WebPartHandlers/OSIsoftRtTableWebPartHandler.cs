/*
 * Replication handler for TableWP web parts. It casts the part, then calls
 * OSIsoftRtBaseWebPartHandler when the part is a TableBaseWP rather than when it is an RtWebPart.
 * Persist stores helpers in CustomWebPartPropertyBag, and apply restores from that bag.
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
using OSIsoft.RtWebParts.RtTable;
using Lorvevex.PresentationPublisher.OSIsoftHelpers;
#endregion
namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class OSIsoftRtTableWebPartHandler : OSIsoftRtBaseWebPartHandler, IWebPartHandler
    {
        public override void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                // Throws InvalidCastException for a part that is not a TableWP, and the catch
                // rethrows it.
                TableWP WP = (TableWP)WebPart;
                // The as-cast yields null for parts that are not a TableBaseWP, and "is Object" is
                // false for null, so this is a plain TableBaseWP test; the base still checks
                // RtWebPart separately for queries.
                if (WebPart as OSIsoft.RtWebParts.TableCommon.TableBaseWP is Object)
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
                TableWP WP = (TableWP)WebPart;
                // The same TableBaseWP test guards restore, so the base reads the properties
                // helper back by key.
                if (WebPart as OSIsoft.RtWebParts.TableCommon.TableBaseWP is Object)
                    base.ApplyWebPartProperties(RepEvent, Web, OperationHost, spContainerFile, WebPartPropertyBag, CustomWebPartPropertyBag, ref WebPart);

            }
            catch (Exception ex)
            {
                throw;
            }
        }
        public override bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            // No post-save step; the result is always false.
            return false;
        }
    }
}
