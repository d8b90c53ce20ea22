/*
 * Handles term store events. FindParent opens an SPSite at the URL of the web application's
 * SharePoint publish server and wraps it as the parent site entity. FindTargetEntity then creates
 * an empty term store entity by type name and attaches that parent, so the two must be called in
 * that order.
 */
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator;
using Brabefen.Entities.SOM;
using Brabefen.EntityOperations.SOM;
using Microsoft.SharePoint;
using Brabefen.Replicator.Utilities;

namespace Brabefen.Replicator.EventControllers
{
	public class TermStoreController: ReplicatorEventController
	{
		#region Class Overrides

		public override void FindParent()
		{
			// Both as casts yield null on a type mismatch, so a container that is not a web
			// application entity backed by an SPPublishServer ends here in a
			// NullReferenceException.
			string parentUrl = ((this.ParentContainer as ReplicatorWebApplicationEntity).PlatformEntity as SPPublishServer).Url;
			ReplicatorSiteEntity parentSiteEntity = new ReplicatorSiteEntity();
			parentSiteEntity.SetSPSite(parentSiteEntity, new SPSite(parentUrl));
			this.ParentEntity = parentSiteEntity;
		}

		public override void FindTargetEntity(bool ThrowExceptionIfMissing)
		{
			// create a dummy entity, we don't need to retrieve anything from the Databse
			ControllerEvent.TargetEntity = (IEntity)WSSVersionHelper.CreateInstance("Brabefen.Replicator.WSS40.Entities.TermStoreEntity");
			ControllerEvent.TargetEntity.ParentEntity = this.ParentEntity;
		}

		#endregion
	}
}
