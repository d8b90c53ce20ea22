/*
 * Contract for web part pages. LoadState captures state from a SharePoint entity and event into a
 * replication event. ApplyEvent replays such an event onto a page file, with flags for unsupported
 * parts, checkout and clearing.
 */
using System;
using Microsoft.SharePoint;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Lorvevex.Replicator.Interfaces
{
    internal interface IWebPartPage
    {
        void LoadState(object SharePointEntity, SharePointEvents.Event SharePointEvent, ReplicationPackageEvent RepEvent);
        void ApplyEvent(Web RepWeb, SPFile WebPartPageFile, ReplicatorListEntity ViewParentList, ReplicationPackageEvent RepEvent, bool processUnSupportedWebParts, bool treatUnSupportedAsErrors, bool CheckOutPage, bool ClearPage, bool PageIsView, Guid ViewGuid);
    }
}
