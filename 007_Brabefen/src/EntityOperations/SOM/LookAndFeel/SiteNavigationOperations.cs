/*
 * Replicates a web's navigation settings onto a target web. The locking helpers are shared with
 * the other look-and-feel operations. UpdateEntity marks lists the source reports as missing so
 * they show on the target's quick launch, then rebuilds navigation and re-checks it, retrying a
 * bounded number of times. It leaves the last navigation node on the target entity so that
 * lockEntity in SiteSettingsOperations can lock that node's title. The static SiteNavigationLock,
 * which that lockEntity calls, locks the navigation update event for the web and, for subwebs, its
 * parent. GetTopLevelNodeByTitle resolves a quick launch or top bar root node by title or by event
 * id.
 */
using System;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Lorvevex.Replicator;

namespace Brabefen.EntityOperations.SOM.LookAndFeel
{
	public class SiteNavigationOperations : SiteSettingsOperations
	{
		public SiteNavigationOperations() { }

		/// <summary>
		/// Settings belong to a web, so a site parent resolves to its root web; any other parent is
		/// returned as is.
		/// </summary>
		public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
		{
			IEntity entity = ParentEntity;

			if(ParentEntity is ISiteEntity)
				entity = ((ISiteEntity)ParentEntity).RootWeb;

			return entity;
		}

		public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
		{
			new WebOperations(OperationHost).FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
		}

		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			ReplicatorWebEntity source = (ReplicatorWebEntity)NewEntity;
			ReplicatorWebEntity target = (ReplicatorWebEntity)TargetEntity;
			ReplicatorWebEntity repWeb = target;
			repWeb.Refresh();
			Microsoft.SharePoint.Navigation.SPNavigationNode spNavNode = null;

			try
			{
				// The target gets a fresh navigation entity carrying only AddGroupIfMissing from
				// the source; CheckNavigationNodes below runs against this fresh entity.
				target.SiteNavigation = new SiteNavigationEntity();
				target.SiteNavigation.AddGroupIfMissing = source.SiteNavigation.AddGroupIfMissing;
				source.SiteNavigation.GetMissingLists(repWeb, OperationHost);

				if (source.SiteNavigation.MissingLists != null)
				{

					foreach (ReplicatorListEntity missingList in source.SiteNavigation.MissingLists)
					{
						// Each list is locked for its add event (web id and list title) and its
						// update event (list id) before OnQuickLaunch is changed and saved, both
						// with IgnoreEvent true.
						OperationHost.LockEntity((int)EventIds.ListEvents.ListAdd, repWeb.EntityId, missingList.Title, true, false);
						OperationHost.LockEntity((int)EventIds.ListEvents.ListUpdate, missingList.GetSPList().ID, string.Empty, true, false);
						missingList.GetSPList().OnQuickLaunch = true;
						missingList.GetSPList().Update();
					}
				}

				spNavNode = source.SiteNavigation.UpdateNavigation(OperationHost.Connection, repWeb);

				// Up to five checks follow the first UpdateNavigation, so navigation is rebuilt at
				// most six times; the loop stops as soon as CheckNavigationNodes returns false,
				// and each pass refreshes the web before checking and before rebuilding.
				for (int i = 0; i < 5; i++)
				{
					repWeb.Refresh();

					bool check = target.SiteNavigation.CheckNavigationNodes(repWeb, spNavNode);

					if (!check)
						break;

					repWeb.Refresh();
					spNavNode = source.SiteNavigation.UpdateNavigation(OperationHost.Connection, repWeb);
				}
			}
			catch
			{
				// The last node is stored even on failure so later locking can still use its
				// title; the original exception is then rethrown.
				target.SiteNavigation.SPNavNode = spNavNode;
				throw;
			}

			target.SiteNavigation.SPNavNode = spNavNode;

			return target;
		}

		/// <summary>
		/// Opens its own SPWeb by id, disposed by the using block. A title match on the quick
		/// launch root is tried before one on the top bar root. Failing both, Eid 1025 picks the
		/// quick launch root and 1002 the top bar root; any other Eid returns null.
		/// </summary>
		public static Microsoft.SharePoint.Navigation.SPNavigationNode GetTopLevelNodeByTitle(ReplicatorWebEntity Web, string Title, int Eid)
		{
			Microsoft.SharePoint.Navigation.SPNavigationNode ret = null;

			using (Microsoft.SharePoint.SPWeb spWeb = Web.GetSPWeb().Site.OpenWeb(Web.GetSPWeb().ID))
			{
				if (spWeb.Navigation != null)
				{
					if (spWeb.Navigation.QuickLaunch != null && spWeb.Navigation.QuickLaunch.Parent != null && Title == spWeb.Navigation.QuickLaunch.Parent.Title)
					{
						ret = spWeb.Navigation.QuickLaunch.Parent;
					}
					else if (spWeb.Navigation.TopNavigationBar != null && spWeb.Navigation.TopNavigationBar.Parent != null && Title == spWeb.Navigation.TopNavigationBar.Parent.Title)
					{
						ret = spWeb.Navigation.TopNavigationBar.Parent;
					}

					if (ret == null)
					{
						if (Eid == 1025)
						{
							ret = spWeb.Navigation.QuickLaunch.Parent;
						}
						else if (Eid == 1002)
						{
							ret = spWeb.Navigation.TopNavigationBar.Parent;
						}
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Does nothing when OperationHost is null. Each title-based lock has its own empty catch,
		/// so a missing navigation or title skips only that lock. The lock with an empty name is
		/// unguarded, so its failure propagates.
		/// </summary>
		public static void SiteNavigationLock
		(
			IEntityOperationHost OperationHost,
			IWebEntity Web,
			bool IgnoreEvent,
			bool ForceAdded
		)
		{
			if (OperationHost != null)
			{
				// lock web
				try { OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteNavigationUpdate, Web.EntityId, Web.GetSPWeb().Title, IgnoreEvent, ForceAdded); }
				catch { }

				// lock quick launch node
				try { OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteNavigationUpdate, Web.EntityId, Web.GetSPWeb().Navigation.QuickLaunch.Parent.Title, IgnoreEvent, ForceAdded); }
				catch { }

				// lock top navigation node
				try { OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteNavigationUpdate, Web.EntityId, Web.GetSPWeb().Navigation.TopNavigationBar.Parent.Title, IgnoreEvent, ForceAdded); }
				catch { }

				OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteNavigationUpdate, Web.EntityId, string.Empty, IgnoreEvent, ForceAdded);

				// The same four locks are repeated against the parent web, keyed by its ID, only
				// for webs that are not the root web.
				if (Web.GetSPWeb() != null && !Web.GetSPWeb().IsRootWeb)
				{
					Microsoft.SharePoint.SPWeb parentWeb = Web.GetSPWeb().ParentWeb;

					// lock web
					try { OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteNavigationUpdate, parentWeb.ID, parentWeb.Title, IgnoreEvent, ForceAdded); }
					catch { }

					// lock quick launch node
					try { OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteNavigationUpdate, parentWeb.ID, parentWeb.Navigation.QuickLaunch.Parent.Title, IgnoreEvent, ForceAdded); }
					catch { }

					// lock top navigation node
					try { OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteNavigationUpdate, parentWeb.ID, parentWeb.Navigation.TopNavigationBar.Parent.Title, IgnoreEvent, ForceAdded); }
					catch { }

					OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.SiteNavigationUpdate, parentWeb.ID, string.Empty, IgnoreEvent, ForceAdded);
				}
			}
		}
	}
}
