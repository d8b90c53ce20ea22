/*
 * Handler for the XSLT list form web part that does no extra work. Persist adds no custom
 * properties, Apply reads none back, and PostSave reports no update.
 */
using Brabefen.Connections;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using System.Web.UI.WebControls.WebParts;
using Lorvevex.Replicator.SharePointEntities;
using System.Collections;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class XsltListFormWebPartHandler : IWebPartHandler
    {
        #region IWebPartHandler Members

        /// <summary>
        /// Leaves the custom bag untouched, so Apply receives nothing from this handler for the
        /// part.
        /// </summary>
        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
        }

        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
        }

        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            // Always false: nothing is changed after saving.
            bool IsWebUpdated = false;

            return IsWebUpdated;
        }

        #endregion
    }
}
