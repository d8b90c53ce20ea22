/*
 * Resolves the parent and target entities for managed metadata events. FindParent builds a site
 * entity from the URL of the publishing server behind the web application container.
 * FindTargetEntity then creates the target entity by type name and links it to that parent, so
 * FindParent has to run first.
 */
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.EventControllers;
using Brabefen.Replicator.SharePointEvents;
using Brabefen.Utilities;
using Microsoft.SharePoint.Administration;
using Brabefen;
using Brabefen.Replicator;
using Brabefen.Entities.SOM;
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.EventControllers
{
    public class ManagedMetadataController : Brabefen.Replicator.EventControllers.ReplicatorEventController
    {

        public override void FindParent()
        {
            // Have to get the Parent Site
            string PublishingPortalName = (((ReplicatorWebApplicationEntity)this.ParentContainer).PlatformEntity as Lorvevex.Replicator.SPPublishServer).Url;

            ReplicatorSiteEntity site = new ReplicatorSiteEntity();

            Brabefen.EntityOperations.SOM.ExtensionMethods.SetSPSite(site, site, new Microsoft.SharePoint.SPSite(PublishingPortalName));
            this.ParentEntity = site;
        }


        public override void FindTargetEntity(bool ThrowExceptionIfMissing)
        {
            // The concrete type is looked up by its name string at run time rather than referenced
            // directly; its parent is copied from ParentEntity, which stays null if FindParent has
            // not run.
            this.ControllerEvent.TargetEntity = (IEntity)Brabefen.Replicator.Utilities.WSSVersionHelper.CreateInstance("Brabefen.Replicator.WSS40.Entities.ManagedMetadataEntity");
            this.ControllerEvent.TargetEntity.ParentEntity = this.ParentEntity;
        }
    }
}
