/*
 * Copies a web's title and description from the source entity onto the target web and saves them
 * with one Update; filling is delegated to WebOperations.
 */
using Brabefen.Connections.SOM;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator;

namespace Brabefen.EntityOperations.SOM.LookAndFeel
{
	public class SiteTitleOperations : SiteSettingsOperations
	{
		public SiteTitleOperations() { }

		public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
		{
			IEntity entity = ParentEntity;

			if(ParentEntity is ISiteEntity)
				entity = ((ISiteEntity)ParentEntity).RootWeb;

			return entity;
		}

		public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, System.Enum EntityCustomFillLevelFlag, string AdditionalData)
		{
			new WebOperations(OperationHost).FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
		}

		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			ReplicatorWebEntity source = (ReplicatorWebEntity)NewEntity;
			ReplicatorWebEntity target = (ReplicatorWebEntity)TargetEntity;

			ReplicatorWebEntity repWeb = target;
			// The target is refreshed before writing, so the update is applied to the web's
			// current state.
			repWeb.Refresh();
			repWeb.GetSPWeb().Title = source.Title;
			repWeb.GetSPWeb().Description = source.Description;
			// One Update commits both the title and the description.
			repWeb.GetSPWeb().Update();

			return target;
		}
	}
}
