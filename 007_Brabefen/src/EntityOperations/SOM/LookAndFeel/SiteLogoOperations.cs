using Brabefen.Entities;
using Brabefen.Replicator.Entities;

namespace Brabefen.EntityOperations.SOM.LookAndFeel
{
	/// <summary>
	/// Copies the web's logo and its description; the logo URL is mapped to the target first.
	/// </summary>
	public class SiteLogoOperations : SiteSettingsOperations
	{
		public SiteLogoOperations() { }

		public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
		{
			IEntity entity = ParentEntity;

			if (ParentEntity is ISiteEntity)
				entity = ((ISiteEntity)ParentEntity).RootWeb;

			return entity;
		}

		public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, System.Enum EntityCustomFillLevelFlag, string AdditionalData)
		{
			new WebOperations(OperationHost).FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
		}

		/// <summary>
		/// A source without a logo clears the target's logo.
		/// </summary>
		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			ReplicatorWebEntity source = (ReplicatorWebEntity)NewEntity;
			ReplicatorWebEntity target = (ReplicatorWebEntity)TargetEntity;

			target.Refresh();
			string logoUrl = string.Empty;
			if (source.SiteLogoUrl != null)
			{
				source.SiteLogoUrl.ParentEntity = target;
				source.SiteLogoUrl.UpdateUrl();
				logoUrl = source.SiteLogoUrl.ContextUrl;
			}
			target.GetSPWeb().SiteLogoUrl = logoUrl;
			target.GetSPWeb().SiteLogoDescription = source.SiteLogoDescription;
			target.GetSPWeb().Update();

			return target;
		}
	}
}
