/*
 * Resolves the list that owns a view being deleted. It follows the same steps as the view
 * controller but builds on the delete controller base. The container supplies the web and perhaps
 * a fallback list. A non-empty ParentListTitle is looked up in that web and replaces the fallback.
 * The resulting list becomes ParentEntity.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using Brabefen.Entities;
using Brabefen.Replicator.Entities; using Brabefen.Replicator.Entities.LookAndFeel;
using Brabefen.Replicator;
using Brabefen.EntityOperations.SOM;
using Brabefen.Connections.SOM;

using Lorvevex.Replicator.Utilities;

namespace Brabefen.Replicator.EventControllers.LookAndFeel
{
    class ViewDeleteController : ReplicatorDeleteEventController
    {
        #region Overrides

        public override void FindParent()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ViewDeleteController::FindParent", "Start", this.Event.EventID);

            base.FindParent();

            // The view entity in OldEntity carries the list title, so a missing one is reported
            // before the cast to ViewEntity.
            if (this.ControllerEvent.OldEntity == null)
                ReplicatorException.ThrowException(ResourceText.GetString("MISSING_OLD_ENTITY"));

            ViewEntity v = (ViewEntity)ControllerEvent.OldEntity;
            ReplicatorListEntity l = null;
            ReplicatorWebEntity w = null;

            // A web container leaves l null, so only the title lookup can supply a list. A list
            // container gives both a fallback list and its web.
            if (this.ParentContainer is IWebEntity) //if this is a root view skip list lookup.
                w = (ReplicatorWebEntity)this.ParentContainer;
            else if (this.ParentContainer is ReplicatorListEntity) //container is already a list, no need to search.
            {
                l = (this.ParentContainer as ReplicatorListEntity);
                w = l.ParentWeb;
            }

            if (!string.IsNullOrEmpty(v.ParentListTitle))
            {
                // If the title is not found, the exception is swallowed and l keeps the container
                // list or null. A list container with an unknown title therefore still resolves.
                try
                {
                    ReplicatorListEntity found = new ReplicatorListEntity();
                    found.SetSPList(w, w.GetSPWeb().Lists[v.ParentListTitle]);
                    l = found;
                }
                catch (System.ArgumentException) { }
                catch (System.Collections.Generic.KeyNotFoundException)
                {
                    //var not found, so list is null;
                }
            }

            // Reported at warning level, naming the title and web URL, when no list came from
            // either source.
            if (l == null)
                ReplicatorException.ThrowException(ResourceText.GetString("UNABLE_TO_FIND_LIST", v.ParentListTitle, w.GetSPWeb().Url), ReplicatorException.Level.Warning);

            this.ParentEntity = l;

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ViewDeleteController::FindParent", "End", this.Event.EventID);
        }

        #endregion
    }
}
