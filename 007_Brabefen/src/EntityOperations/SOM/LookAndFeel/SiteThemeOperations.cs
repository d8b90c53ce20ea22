/*
 * Replicates a web's theme: FillEntity stores the web's current theme name in SiteTheme, and
 * UpdateEntity applies the source theme to the target web when it differs.
 */
using System;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Lorvevex.Replicator;

namespace Brabefen.EntityOperations.SOM.LookAndFeel
{
	public class SiteThemeOperations : SiteSettingsOperations
	{
		public SiteThemeOperations() { }

		public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
		{
			IEntity entity = ParentEntity;

			if(ParentEntity is ISiteEntity)
				entity = ((ISiteEntity)ParentEntity).RootWeb;

			return entity;
		}

		public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
		{
			ReplicatorWebEntity source = (ReplicatorWebEntity)Entity;

			ReplicatorWebEntity repWeb = source;
			SiteThemeEntity replicatorSiteThemeEntity = new SiteThemeEntity();
			replicatorSiteThemeEntity.EntityName = repWeb.GetSPWeb().Theme;
			source.SiteTheme = replicatorSiteThemeEntity;
		}

		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			ReplicatorWebEntity source = (ReplicatorWebEntity)NewEntity;
			ReplicatorWebEntity target = (ReplicatorWebEntity)TargetEntity;

			ReplicatorWebEntity repWeb = target;
			repWeb.Refresh();

			repWeb = target;
			string urlOfSiteTheme = string.Empty;
			string themedCssUrl = string.Empty;
			string fileName = string.Empty;
			string viewName = string.Empty;

			urlOfSiteTheme = repWeb.GetSPWeb().Theme;

			if (source.SiteTheme != null)
			{
				// Only the target's theme is lowercased, so a source name with capitals never
				// matches and is reapplied. A null source theme leaves the target unchanged.
				if (urlOfSiteTheme.ToLower() != source.SiteTheme.EntityName)
				{
					repWeb.GetSPWeb().ApplyTheme(source.SiteTheme.EntityName);
					repWeb.GetSPWeb().Update();
				}
			}

			// Returns the target as passed in; the theme change is saved by Update on the SPWeb.
			return TargetEntity;
		}
	}
}
