/*
 * Handles navigation term store events. It takes the site container as its parent and builds a
 * fresh navigation term set entity by type name instead of looking one up. FindParent has to run
 * first, because FindTargetEntity copies ParentEntity onto the new entity.
 */
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator;
using Microsoft.SharePoint;
using Brabefen.Replicator.Utilities;

namespace Brabefen.Replicator.EventControllers
{
	public class NavigationTermStoreController: ReplicatorEventController
	{
		#region Class Overrides

		public override void FindParent()
		{
			var parentListEntity = ((ReplicatorSiteEntity)this.ParentContainer);
			this.ParentEntity = parentListEntity;
		}

		/// <summary>
		/// ThrowExceptionIfMissing has no effect, since no lookup takes place.
		/// </summary>
		public override void FindTargetEntity(bool ThrowExceptionIfMissing)
		{
			// create a dummy entity, we don't need to retrieve anything from the Databse
			ControllerEvent.TargetEntity = (IEntity)WSSVersionHelper.CreateInstance("Brabefen.Replicator.MSF15.SharePointEntities.MMNavigationTypes.NavigationTermSetEntity", WSSVersionHelper.BRABEFEN_REPLICATOR_MSF15_ASSEMBLY_NAME, new object[0]);
			ControllerEvent.TargetEntity.ParentEntity = this.ParentEntity;
		}

		#endregion
	}
}
