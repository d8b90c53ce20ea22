/*
 * Carries a CategoryResultsWebPart's WebUrl through replication. On persist, the URL is wrapped in
 * an SPUrlEntity parented to the source web and stored in the custom bag under "ppUrlField". On
 * apply, that entity is re-parented to the destination web, its URL is updated, and the resulting
 * ContextUrl is written back to the part. PostSaveWebPart does no work and returns false.
 */
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint.Portal.WebControls;
using Brabefen.Connections;
using System.Collections;
using Lorvevex.Replicator;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.EntityOperations.SOM;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    internal class CategoryResultsWebPartHandler : IWebPartHandler
    {
        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            CategoryResultsWebPart categoryResultsWebPart = (CategoryResultsWebPart)WebPart;
            {
                SPUrlEntity spurlEntity = new SPUrlEntity();
                spurlEntity.ParentEntity = Web;
                spurlEntity.SetUrl(categoryResultsWebPart.WebUrl);
                // Hashtable.Add throws ArgumentException if the bag already holds "ppUrlField", so
                // each part needs its own fresh bag.
                CustomWebPartPropertyBag.Add("ppUrlField", spurlEntity);
            }
        }

        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            CategoryResultsWebPart categoryResultsWebPart = (CategoryResultsWebPart)WebPart;
            {
                // A bag without the key leaves WebUrl as it arrived with the part.
                if (CustomWebPartPropertyBag.Contains("ppUrlField"))
                {
                    SPUrlEntity spurlEntity = (SPUrlEntity)CustomWebPartPropertyBag["ppUrlField"];
                    spurlEntity.ParentEntity = Web;
                    // ContextUrl is read only after UpdateUrl has run with the destination web set
                    // as the parent.
                    spurlEntity.UpdateUrl();
                    categoryResultsWebPart.WebUrl = spurlEntity.ContextUrl;
                }
            }
        }

        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            // Returns false, with no post-save work.
            return false;
        }
    }
}
