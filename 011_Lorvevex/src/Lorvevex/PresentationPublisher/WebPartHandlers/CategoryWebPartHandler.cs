/*
 * Implements the web part handler contract for CategoryWebPart. Nothing is added to the custom
 * property bag, nothing is changed on apply, and no post-save work is done.
 */
using Microsoft.SharePoint.Portal.WebControls;
using Brabefen.Connections;
using System.Collections;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Replicator.Entities;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    /// <summary>
    /// Registers the category web part with no properties carried. Both methods only cast the
    /// part.
    /// </summary>
    internal class CategoryWebPartHandler : IWebPartHandler
    {
        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            // The cast throws InvalidCastException if the handler receives a part of another type,
            // so the part's type is still checked even though nothing is persisted.
            CategoryWebPart categoryWebPart = (CategoryWebPart)WebPart;
            {
            }
        }

        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            CategoryWebPart categoryWebPart = (CategoryWebPart)WebPart;
            {
            }
        }

        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            // Returns false, with no post-save work.
            return false;
        }

        private const string SITE_COL = "~sitecollection";
    }
}
