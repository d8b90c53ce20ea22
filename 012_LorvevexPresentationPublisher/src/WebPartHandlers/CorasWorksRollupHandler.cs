/*
 * Carries a rollup part's list references to the destination through CorasWorksListNames.
 * PersistPartProperties parses the part's ListNames XML into that object and stores it under
 * "CorasWorksListNames". ApplyWebPartProperties takes it back and rewrites the destination part's
 * ListNames and SiteURL against the destination web.
 */
using CorasWSC.Two.Level.Navigation;
using Lorvevex.PresentationPublisher.CorasWorkHelpers;
using Lorvevex.Replicator;
using Lorvevex.Replicator.SharePointEvents;

using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebParts;

using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen;
using Brabefen.Entities;
using Brabefen.EntityOperations;
using Lorvevex.Replicator.EventHandlers;
using Brabefen.EntityOperations.SOM;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class CorasWorksRollupHandler : IWebPartHandler
    {
        /// <summary>
        /// Unlike the other handlers, this has no try block, so malformed ListNames XML or a key
        /// already in the bag throws to the caller.
        /// </summary>
        public void PersistPartProperties(Event SharePointEvent
                                    , Brabefen.Replicator.Entities.ReplicatorWebEntity Web
                                    , IEntityOperationHost OperationHost
                                    , Microsoft.SharePoint.SPFile spContainerFile
                                    , Hashtable WebPartPropertyBag
                                    , ref Hashtable CustomWebPartPropertyBag
                                    , System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            // The source web is used to make each captured address containing "HTTP" relative to
            // the source root.
            CorasWorksListNames listNames = new CorasWorksListNames(Web.GetSPWeb(), WebPart);
            CustomWebPartPropertyBag.Add("CorasWorksListNames", listNames);

        }

        /// <summary>
        /// Needs the stored entry: a missing key gives null and the call throws
        /// NullReferenceException. A failed site or list lookup in SetContext also propagates to
        /// the caller.
        /// </summary>
        public void ApplyWebPartProperties(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent
                                               , Brabefen.Replicator.Entities.ReplicatorWebEntity Web
                                               , IEntityOperationHost OperationHost
                                               , Microsoft.SharePoint.SPFile spContainerFile
                                               , Hashtable WebPartPropertyBag
                                               , Hashtable CustomWebPartPropertyBag
                                               , ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            ((CorasWorksListNames)CustomWebPartPropertyBag["CorasWorksListNames"]).UpdatedWebPartListNamesField(Web.GetSPWeb(), WebPart);
        }

        /// <summary>
        /// Returns false and does nothing else.
        /// </summary>
        public bool PostSaveWebPart(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent
                                                , Brabefen.Replicator.Entities.ReplicatorWebEntity Web
                                                , IEntityOperationHost OperationHost
                                                , Microsoft.SharePoint.SPFile spContainerFile
                                                , Hashtable WebPartPropertyBag
                                                , Hashtable CustomWebPartPropertyBag
                                                , ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            return false;
        }
    }
}
