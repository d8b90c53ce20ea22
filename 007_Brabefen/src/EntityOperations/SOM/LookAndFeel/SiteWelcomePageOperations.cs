/*
 * Sets a web's welcome page to the source's default page URL. The page file must already exist on
 * the target. Publishing webs go through PublishingHelper, and other webs get the URL on their
 * root folder. A web that publishing rejects with InvalidPublishingWebException falls back to the
 * root folder.
 */
using System;
using Brabefen.Connections.SOM;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Lorvevex.PresentationPublisher;
using Lorvevex.Replicator;

namespace Brabefen.EntityOperations.SOM.LookAndFeel
{
	public class SiteWelcomePageOperations : SiteSettingsOperations
	{
		public SiteWelcomePageOperations() { }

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

			bool isPublishingWebNavigation = PublishingHelper.IsPublishingWebNavigation(repWeb.GetSPWeb());
			bool invalidWebException = false;

			// Validation runs before any change, so a missing page aborts the update with a
			// ReplicatorException and nothing is written.
			validateTargetDefaultPageFile(repWeb.GetSPWeb(), source.DefaultPageUrl); 

			if (isPublishingWebNavigation)
			{
				try { PublishingHelper.GetHelper().SetPublishingWelcomePage(repWeb.GetSPWeb(), source.DefaultPageUrl); }
				catch (Microsoft.SharePoint.Publishing.InvalidPublishingWebException) { invalidWebException = true; }
			}

			// Reached for non-publishing webs, or when publishing rejected the web as invalid. Any
			// other publishing exception propagates, and the root folder is not touched.
			if (!isPublishingWebNavigation || (isPublishingWebNavigation && invalidWebException))
			{
				Microsoft.SharePoint.SPFolder rootFolder = repWeb.GetSPWeb().RootFolder;
				rootFolder.WelcomePage = source.DefaultPageUrl;
				rootFolder.Update();
			}

			return target;
		}

		/// <summary>
		/// A null or empty URL skips the check; otherwise Web.GetFile must report an existing file,
		/// or a ReplicatorException naming the URL is thrown.
		/// </summary>
		private void validateTargetDefaultPageFile(Microsoft.SharePoint.SPWeb Web, string DefaultPageUrl)
		{
			if (string.IsNullOrEmpty(DefaultPageUrl))
				return;

			if (Web.GetFile(DefaultPageUrl).Exists == false)
				throw new ReplicatorException(Utilities.ResourceText.GetString("ERR_WEB_FILE_DOES_NOT_EXIST_ON_TARGET", DefaultPageUrl));

		}
	}
}
