/*
 * Resolves the list that owns a replicated view before the view is applied. The parent container
 * supplies the web and possibly a default list. When the view's ParentListTitle is set, a title
 * lookup in that web overrides the default list. The list found becomes ParentEntity.
 */
using System.Text;

using Microsoft.SharePoint;

using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities.LookAndFeel;

using Lorvevex.Replicator.Utilities;

namespace Brabefen.Replicator.EventControllers.LookAndFeel
{
    class ViewController : ReplicatorEventController
    {
        #region Overrides

        public override void FindParent()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ViewController::FindParent", "Start", this.Event.EventID);

            base.FindParent();

            // The view entity carried as OldEntity supplies the list title, so its absence is
            // reported before the cast.
            if (this.ControllerEvent.OldEntity == null)
                ReplicatorException.ThrowException(ResourceText.GetString("MISSING_OLD_ENTITY"));
         
            ViewEntity v = (ViewEntity)ControllerEvent.OldEntity;
            ReplicatorListEntity l = null;
            ReplicatorWebEntity w = null;

            // A web container leaves l null, so the title lookup must succeed. A list container
            // gives both a fallback list and its web.
            if (this.ParentContainer is IWebEntity) //if this is a root view skip list lookup.
                w = (ReplicatorWebEntity)this.ParentContainer;
            else if (this.ParentContainer is ReplicatorListEntity) //container is already a list, no need to search.
            {
                l = (this.ParentContainer as ReplicatorListEntity);
                w = l.ParentWeb;
            }
            
            if (!string.IsNullOrEmpty(v.ParentListTitle))
            {
                // A title that is not found is swallowed, and l keeps the container list or null.
                // For example, a list container with an unknown title still resolves to the
                // container itself.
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

            // Reported at warning level, with the title and the web URL, when neither the
            // container nor the lookup produced a list.
            if(l == null)
                ReplicatorException.ThrowException(ResourceText.GetString("UNABLE_TO_FIND_LIST", v.ParentListTitle, w.GetSPWeb().Url), ReplicatorException.Level.Warning);

            this.ParentEntity = l;

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ViewController::FindParent", "End", this.Event.EventID);
        }

        #endregion
    }
}
