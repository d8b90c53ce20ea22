/*
 * Base class for operations that change a web's look-and-feel settings. It refuses create and
 * delete and never reports a conflict, so every change goes through a subclass's UpdateEntity.
 * LockEntity first locks the master page gallery of the target web by repository id, and for a
 * subweb also the gallery of the site collection's root web. It then calls lockEntity, which locks
 * the event on the web by id, title and URL, and on its navigation node. lockEntity also calls
 * SiteNavigationOperations.SiteNavigationLock and locks the web add and update events.
 * CascadeEntity clears locks, relocks with IgnoreEvent false and queues the event in the web event
 * group.
 */
using System;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator;
using Microsoft.SharePoint;

namespace Brabefen.EntityOperations.SOM.LookAndFeel
{
	public abstract class SiteSettingsOperations : OperationBase
	{
		public SiteSettingsOperations() { }

		public SiteSettingsOperations(IEntityOperationHost OperationHost) : base(OperationHost)
		{
		}

		/// <summary>
		/// A web's look-and-feel settings are only updated on the web; they are not created or
		/// deleted apart from it.
		/// </summary>
		public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
		{
			throw new NotSupportedException("Site settings are updated on their web, not created.");
		}

		public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
		{
			throw new NotSupportedException("Site settings are updated on their web, not deleted.");
		}

		public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
		{
			return false;
		}

		public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
		{
			// Existing locks are cleared before relocking, and IgnoreEvent is false here, unlike
			// LockEntity, which passes true.
			OperationHost.Unlock();
			lockEntity(EventId, TargetEntity, false, ForceAdd);

			OperationHost.AddEvent(OldEntity, TargetEntity, EventGroupIds.WebEvents, EventId, "", ForceAdd, QueueSetName, ClassificationId);
		}

		/// <summary>
		/// Gallery locks pass a null entity, event id -1 and Guid.Empty, so they are keyed only by
		/// the gallery's repository id.
		/// </summary>
		public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
		{
			if (TargetEntity != null)
			{
				ReplicatorWebEntity target = (ReplicatorWebEntity)TargetEntity;

				if (target != null)
				{
					ReplicatorListEntity masterPageGallery = getMasterPageGallery(target);

					if (masterPageGallery != null)
						OperationHost.LockEntity(null, -1, Guid.Empty, string.Empty, true, ForceAdded, masterPageGallery.RepositoryId);

					// Also lock the master page gallery of the site collection's root web.
					if (!target.GetSPWeb().IsRootWeb)
					{
						// A wrapper for the root web of the target's site collection is built so
						// the same gallery lookup can run against it.
						ReplicatorWebEntity parent = new ReplicatorWebEntity();
						parent.SetSPWeb(target.ParentSite, target.ParentSite.GetSPSite().RootWeb);

						ReplicatorListEntity parentMasterPageGallery = getMasterPageGallery(parent);

						if (parentMasterPageGallery != null)
							OperationHost.LockEntity(null, -1, Guid.Empty, string.Empty, true, ForceAdded, parentMasterPageGallery.RepositoryId);
					}
				}
			}

			lockEntity(EventId, TargetEntity, true, ForceAdded);
		}

		/// <summary>
		/// parentWebId starts as the web's own id, so the first two locks are identical. For a
		/// subweb it is reassigned to the parent web's ID before the last two locks; for a root web
		/// those also use the web's own id.
		/// </summary>
		protected virtual void lockEntity(int EventId, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
		{
			if(TargetEntity != null)
			{
				ReplicatorWebEntity target = (ReplicatorWebEntity)TargetEntity;
				ReplicatorWebEntity repWeb = target;
				Guid parentWebId = repWeb.EntityId;
				string entityName = string.Empty;

				OperationHost.LockEntity(EventId, parentWebId, entityName, IgnoreEvent, ForceAdded);
				OperationHost.LockEntity(EventId, repWeb.EntityId, string.Empty, IgnoreEvent, ForceAdded);
				OperationHost.LockEntity(EventId, repWeb.EntityId, repWeb.GetSPWeb().Title, IgnoreEvent, ForceAdded);
				// Leading slashes are trimmed, e.g. "/sites/a/b" becomes "sites/a/b" and "/"
				// becomes an empty name.
				string url = repWeb.GetSPWeb().ServerRelativeUrl.TrimStart(new char[] { '/' });
				OperationHost.LockEntity(EventId, repWeb.EntityId, url, IgnoreEvent, ForceAdded);

				// lock navigation nodes
				if (target.SiteNavigation != null && target.SiteNavigation.SPNavNode != null)
					OperationHost.LockEntity(EventId, parentWebId, target.SiteNavigation.SPNavNode.Title, IgnoreEvent, ForceAdded);

				SiteNavigationOperations.SiteNavigationLock(OperationHost, repWeb, IgnoreEvent, ForceAdded);

				// roll up web
				OperationHost.LockEntity((int)EventIds.WebEvents.WebUpdate, Guid.Empty, repWeb.GetSPWeb().Title, true, ForceAdded);
				// The web update and add events are also locked by title under Guid.Empty.
				OperationHost.LockEntity((int)EventIds.WebEvents.WebAdd, Guid.Empty, repWeb.GetSPWeb().Title, true, ForceAdded);

				// lock parent web.
				if (repWeb != null && !repWeb.GetSPWeb().IsRootWeb)
					parentWebId = repWeb.GetSPWeb().ParentWeb.ID;

				OperationHost.LockEntity((int)EventIds.WebEvents.WebUpdate, parentWebId, string.Empty, true, ForceAdded);
				OperationHost.LockEntity((int)EventIds.WebEvents.WebAdd, parentWebId, string.Empty, true, ForceAdded);
			}
		}

		/// <summary>
		/// The title lookup is tried first; if the indexer throws, the catch leaves ret null. The
		/// fallback scan then picks the first list whose base template is the master page catalog.
		/// Failures in either step are swallowed, so null means no gallery was found.
		/// </summary>
		private ReplicatorListEntity getMasterPageGallery(ReplicatorWebEntity Web)
		{
			ReplicatorListEntity ret = null;

			if (Web != null)
			{
				try
				{
					ReplicatorListEntity gallery = new ReplicatorListEntity();
					gallery.SetSPList(Web, Web.GetSPWeb().Lists["Master Page Gallery"]);
					ret = gallery;
				}
				catch { }

				try
				{
					if (ret == null)
						foreach (ReplicatorListEntity list in Web.Lists)
							if (list.GetSPList().BaseTemplate == Microsoft.SharePoint.SPListTemplateType.MasterPageCatalog)
							{
								ret = list;
								break;
							}
				}
				catch { }
			}

			return ret;
		}
	}
}
