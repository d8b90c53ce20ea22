/*
 * Copies the quick launch and tree view switches from the source entity onto the target web.
 * Unlike the sibling operations, it can be built with an operation host. Filling is delegated to
 * WebOperations.
 */
using System;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;

namespace Brabefen.EntityOperations.SOM.LookAndFeel
{
	public class SiteTreeViewOperations : SiteSettingsOperations
	{
		public SiteTreeViewOperations() { }
		public SiteTreeViewOperations(IEntityOperationHost OperationHost) : base(OperationHost) { }

		public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
		{
			IEntity entity = ParentEntity;

			if(ParentEntity is ISiteEntity)
				entity = ((ISiteEntity)ParentEntity).RootWeb;

			return entity;
		}

		public override void FillEntity(IEntity NewEntity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
		{
			new WebOperations(OperationHost).FillEntity(NewEntity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
		}

		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			ReplicatorWebEntity source = (ReplicatorWebEntity)NewEntity;
			ReplicatorWebEntity target = (ReplicatorWebEntity)TargetEntity;
			// The SPWeb is written directly without refreshing first; the refresh happens after
			// saving.
			Microsoft.SharePoint.SPWeb web = target.GetSPWeb();

			web.QuickLaunchEnabled = source.QuickLaunchEnabled;
			web.TreeViewEnabled = source.TreeViewEnabled;
			web.Update();

			// Refreshing after Update makes the returned entity reflect the saved settings.
			target.Refresh();
			return target;
		}
	}
}
