/*
 * Extension methods that link the replicator's platform-neutral entities for sites, webs, users,
 * groups, alerts, content types and recycled webs to SharePoint server objects, and copy those
 * objects' properties into entity fields. Most types follow one pattern: a getter reads the
 * PlatformEntity back as the SharePoint type, a setter stores the object and the parent link, and
 * a private load method fills the fields. Loading a site also builds its root web entity through
 * SetSPWeb, and every web entity takes its ParentSite from a site or parent web, so a site entity
 * must be set before any web below it. Refresh reopens a site's SPSite handle, optionally under a
 * user's token, and reloads it. FindUser and FindGroup wrap UserOperations and GroupOperations
 * lookups, with optional creation, substitution and error reporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;

using Brabefen.Replicator;
using Brabefen;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.Replicator.Utilities;
using Microsoft.SharePoint.Utilities;
using Brabefen.Connections;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;
namespace Brabefen.EntityOperations.SOM
{
	public static partial class ExtensionMethods
	{
		#region String Constants
		const string REPLICATIONOBJECTIDFIELDNAME = "ParentReplicationObjectID";
		const string LISTITEMIDFIELDNAME = "ParentListItemID";
		#endregion

		#region SPWeb
		/// <summary>
		/// Returns null when PlatformEntity holds something other than an SPWeb, such as a
		/// recycle-bin item stored by SetSPRecycleBinItem, so callers can use a null result to tell
		/// that no live web is attached.
		/// </summary>
		public static SPWeb GetSPWeb(this IWebEntity RepWebEntity)
		{
			if (RepWebEntity.PlatformEntity is SPWeb)
			{
				return (SPWeb)RepWebEntity.PlatformEntity;
			}
			return null;
		}

		/// <summary>
		/// Opens a new SPSite for the user through GetSPSiteForUser and picks the web from AllWebs
		/// by this entity's ID, so the returned web belongs to that user-scoped site object; the
		/// result is null when this entity holds no live SPWeb.
		/// </summary>
		public static SPWeb GetSPWebAsUser(this ReplicatorWebEntity RepWebEntity, ReplicatorSiteEntity SiteEntity, SPUser User)
		{
			SPWeb oWeb = null;

			if (RepWebEntity.GetSPWeb() != null)
			{
				oWeb = SiteEntity.GetSPSiteForUser(User).AllWebs[RepWebEntity.EntityId];
			}
			return oWeb;
		}

		/// <summary>
		/// The parent check comes first and throws even when SPWeb is null; a null SPWeb only
		/// clears PlatformEntity and leaves the parent links and loaded fields as they were.
		/// </summary>
		public static void SetSPWeb(this ReplicatorWebEntity RepWebEntity, IEntity Parent, SPWeb SPWeb)
		{
			if (Parent == null)
			{
				throw new ArgumentException("Parent must be set.");
			}

			RepWebEntity.PlatformEntity = SPWeb;
			if (SPWeb != null)
			{
				RepWebEntity.ParentEntity = Parent;
				RepWebEntity.ParentRepositoryId = Parent.RepositoryId;
				// For a sub site the parent is cast to ReplicatorWebEntity, so any other IEntity
				// parent throws InvalidCastException, and that parent's ParentSite must already be
				// set.
				if (Parent is ReplicatorSiteEntity)
				{
					// this is the root site
					RepWebEntity.ParentSite = (ReplicatorSiteEntity)Parent;
				}
				else
				{
					// this is a sub site
					RepWebEntity.ParentSite = ((ReplicatorWebEntity)Parent).ParentSite;
				}
				// Runs after the parent links are in place, although loadWeb itself reads only the
				// SPWeb.
				loadWeb(RepWebEntity, SPWeb);
			}
		}

		private static void loadWeb(ReplicatorWebEntity RepWebEntity, SPWeb SPWeb)
		{
			RepWebEntity.FillLevel   = EntityFillLevel.Contents;
			RepWebEntity.EntityId    = SPWeb.ID;
			RepWebEntity.Title       = SPWeb.Title;
			RepWebEntity.Url         = SPWeb.ServerRelativeUrl;
			RepWebEntity.ServerRelativeUrl = SPWeb.ServerRelativeUrl;
			// A web's repository ID is "siteGuid;webGuid", while loadSite uses the bare site GUID,
			// so web and site IDs can be told apart by the separator.
			RepWebEntity.RepositoryId = string.Format("{0};{1}", SPWeb.Site.ID, SPWeb.ID);
			RepWebEntity.UILocale = (int)SPWeb.Language;

			string sTemp = SPWeb.Url.Substring(SPWeb.Site.Url.Length);
			if (sTemp.StartsWith("/")) { sTemp = sTemp.Substring(1); }
			RepWebEntity.SiteRelativeUrl = sTemp;

			// Keep the host header intact if it's needed (Mostly for T4S); general migration uses 
			// ServerRelativeURL
			if (SPWeb.Site.HostHeaderIsSiteName)
			{
				// Replaces the server-relative Url assigned above with the absolute URL, while
				// ServerRelativeUrl keeps the path.
				RepWebEntity.Url = SPWeb.Url;
			}
			string sParentRelativeUrl = string.Empty;
			if (SPWeb.ParentWeb == null)
			{
				sParentRelativeUrl = "";
			}
			// Trims the parent web's URL the same way; a web at .../team/x under .../team gives
			// "x", and a web with no parent web gives "".
			sParentRelativeUrl = SPWeb.ParentWeb != null ? SPWeb.Url.Substring(SPWeb.ParentWeb.Url.Length) : "";
			if (sParentRelativeUrl.StartsWith("/")) { sParentRelativeUrl = sParentRelativeUrl.Substring(1); }
			RepWebEntity.ParentRelativeUrl = sParentRelativeUrl;
		}
		#endregion

		#region SPRecycleBinItem
		/// <summary>
		/// Type-checked like GetSPWeb, so a live SPWeb stored in the same property yields null
		/// here.
		/// </summary>
		public static SPRecycleBinItem GetSPRecycleBinItem(this ReplicatorWebEntity RepWebEntity)
		{
			if (RepWebEntity.PlatformEntity is SPRecycleBinItem)
			{
				return (SPRecycleBinItem)RepWebEntity.PlatformEntity;
			}
			return null;
		}

		/// <summary>
		/// Unlike SetSPWeb, there is no parent check and no fields are loaded; only the recycled
		/// item and, when it is non-null, the parent link are stored.
		/// </summary>
		public static void SetSPRecycleBinItem(this ReplicatorWebEntity RepWebEntity, IEntity Parent, SPRecycleBinItem RecycledWeb)
		{
			RepWebEntity.PlatformEntity = RecycledWeb;
			if (RecycledWeb != null)
			{
				RepWebEntity.ParentEntity = Parent;
			}
		}
		#endregion

		#region Web Time zone helpers
		/// <summary>
		/// Starts from the web's own time zone and replaces it with the current user's when that
		/// user has personal regional settings; each read goes through GetSPWeb, so a null result
		/// there throws NullReferenceException.
		/// </summary>
		public static SPTimeZone GetEffectiveTimeZone(this ReplicatorWebEntity RepWebEntity)
		{
			SPTimeZone timeZone = RepWebEntity.GetSPWeb().RegionalSettings.TimeZone;
			if (RepWebEntity.GetSPWeb().CurrentUser.RegionalSettings != null)
			{
				timeZone = RepWebEntity.GetSPWeb().CurrentUser.RegionalSettings.TimeZone;
			}
			return timeZone;
		}
		#endregion

		#region Sub-Web helpers

		/// <summary>
		/// This method waits for a asynch created web to finish
		/// </summary>
		public static bool WaitForProvisioned(this ReplicatorWebEntity RepWebEntity, ReplicatorSiteEntity SiteEntity)
		{
			bool fRet = false;

			// 120,000 ms is a two-minute limit; with the two-second sleep below that allows
			// roughly sixty polls before giving up.
			TimeSpan oTimeOut = new TimeSpan(0, 0, 0, 0, 120 * 1000);
			DateTime oStart = DateTime.Now;

			SPWeb oWeb = null;

			// A failure to refresh the site or find the web is swallowed, leaving oWeb null, so
			// the loop is skipped and the method returns false at once.
			try
			{
				SiteEntity.Refresh();

				oWeb = SiteEntity.GetSPSite().AllWebs[RepWebEntity.EntityId];
			}
			catch { }

			// Each pass closes the previous SPWeb and opens a fresh one from the site instead of
			// rereading the same object's Provisioned value.
			while (oWeb != null && oWeb.Provisioned == false)
			{
				Thread.Sleep(2 * 1000);

				oWeb.Close();

				oWeb = SiteEntity.GetSPSite().AllWebs[RepWebEntity.EntityId];

				// The time limit is checked after reopening, so the web read last is still the one
				// whose Provisioned value is returned.
				if (DateTime.Now - oStart > oTimeOut)
				{
					break;
				}
			}

			if (oWeb != null)
			{
				fRet = oWeb.Provisioned;

				oWeb.Close();
			}

			return fRet;
		}

		public static ReplicatorWebEntity GetChildWebByURL(this ReplicatorWebEntity RepWebEntity, string WebURL)
		{
			// Only one trailing slash is removed; "a/b/" becomes "a/b", split into "a" and "b",
			// and each segment is resolved under the web found for the previous one.
			if (WebURL.EndsWith("/"))
			{
				WebURL = WebURL.Substring(0, WebURL.Length - 1);
			}
			string[] parts = WebURL.Split(new char[] { '/' });
			ReplicatorWebEntity parent = RepWebEntity;
			foreach (string part in parts)
			{
				parent = parent.GetChildWebByURLSection(part);
			}
			return parent;
		}

		/// <summary>
		/// Opens the subweb by URL only to read its ID, closes it in the finally block, and then
		/// builds the entity through GetChildWebByID so both lookups yield the same kind of entity;
		/// if the ID stays empty, GetChildWebByID throws.
		/// </summary>
		private static ReplicatorWebEntity GetChildWebByURLSection(this ReplicatorWebEntity RepWebEntity, string WebURL)
		{
			SPWeb oWeb = null;

			Guid WebID = Guid.Empty;

			try
			{
				oWeb = RepWebEntity.GetSPWeb().Webs[WebURL];

				string webTitle = oWeb.Title;

				WebID = oWeb.ID;
			}
			finally
			{
				if (oWeb != null)
				{
					oWeb.Close();
					oWeb = null;
				}
			}

			return RepWebEntity.GetChildWebByID(WebID);
		}

		public static ReplicatorWebEntity GetChildWebByID(this ReplicatorWebEntity RepWebEntity, Guid WebID)
		{
			ReplicatorWebEntity oWebEntity = null;

			// An empty ID, which GetChildWebByURLSection passes when it reads none, is rejected
			// before any site is opened.
			if (WebID == Guid.Empty)
			{
				throw new ReplicatorException(ResourceText.GetString("INVALID_WEB_ID"));
			}

			SPWeb childWeb = null;

			try
			{
				// The first attempt opens a new SPSite by the parent site's ID under elevated
				// privileges; if OpenWeb fails, that site is disposed and the exception is
				// rethrown out of the delegate.
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					// The site stays open because the returned web depends on it.
					SPSite elevatedSite = new SPSite(RepWebEntity.ParentSite.EntityId);
					try
					{
						childWeb = elevatedSite.OpenWeb(WebID);
					}
					catch
					{
						elevatedSite.Dispose();
						throw;
					}
				});

				// Makes the web's list collection load each list's root folder along with the
				// list.
				childWeb.Lists.IncludeRootFolder = true;
			}
			catch (FileNotFoundException)
			{
				// If the web was created asynchronously, access to it may fail the first time.
			}

			// The retry refreshes ParentSite and opens the web from its own SPSite handle, without
			// elevation; a FileNotFoundException there becomes KeyNotFoundException, and any other
			// exception from either attempt propagates.
			if (childWeb == null) // First failure -- try again.
			{
				RepWebEntity.ParentSite.Refresh();

				try
				{
					childWeb = RepWebEntity.ParentSite.GetSPSite().OpenWeb(WebID);

					childWeb.Lists.IncludeRootFolder = true;
				}
				catch (FileNotFoundException fnfEx)
				{
					throw new KeyNotFoundException(fnfEx.Message);
				}
			}

			if (childWeb != null)
			{
				// The new entity takes this web as its parent, so SetSPWeb copies this web's
				// ParentSite onto it.
				oWebEntity = new ReplicatorWebEntity();

				oWebEntity.SetSPWeb(RepWebEntity, childWeb);
			}

			return oWebEntity;
		}
		#endregion

		#region Group Helpers

		//Retreives a list of all Site Collection administrators
		public static List<ReplicatorUserEntity> GetSiteAdmins(this ReplicatorWebEntity RepWebEntity)
		{
			List<ReplicatorUserEntity> result = new List<ReplicatorUserEntity>();

			ReplicatorUserEntity user;
			// Reads the members of the web's special Administrator role; each is wrapped with this
			// web's ParentSite as its parent, and a web entity without a live SPWeb throws here.
			foreach (SPUser spUser in (RepWebEntity.GetSPWeb().Roles.GetSpecialRole(SPRoleType.Administrator)).Users)
			{
				user = new ReplicatorUserEntity();
				user.SetSPUser(RepWebEntity.ParentSite, spUser);
				result.Add(user);
			}

			return result;
		}
		#endregion

		#region SPSite
		public static SPSite GetSPSite(this ReplicatorSiteEntity RepSiteEntity)
		{
			if (RepSiteEntity.PlatformEntity is SPSite)
			{
				return (SPSite)RepSiteEntity.PlatformEntity;
			}
			return null;
		}

		/// <summary>
		/// Creates a new SPSite by the entity's ID under the user's token on every call; the result
		/// is null when no live SPSite is attached.
		/// </summary>
		public static SPSite GetSPSiteForUser(this ReplicatorSiteEntity RepSiteEntity, SPUser User)
		{
			SPSite retSite = null;

			if (RepSiteEntity.GetSPSite() != null)
			{
				retSite = new SPSite(RepSiteEntity.EntityId, User.UserToken);
			}
			return retSite;
		}

		/// <summary>
		/// Same pattern as SetSPWeb: the parent is required, and a null SPSite only clears
		/// PlatformEntity.
		/// </summary>
		public static void SetSPSite(this ReplicatorSiteEntity RepSiteEntity, IEntity Parent, SPSite SPSite)
		{
			if (Parent == null)
			{
				throw new ArgumentException("Parent must be set.");
			}
			RepSiteEntity.PlatformEntity = SPSite;
			if (SPSite != null)
			{
				RepSiteEntity.ParentEntity = Parent;
				RepSiteEntity.ParentRepositoryId = Parent.RepositoryId;
				loadSite(RepSiteEntity, SPSite);
			}
		}

		private static void loadSite(ReplicatorSiteEntity RepSiteEntity, SPSite SPSite)
		{
			RepSiteEntity.FillLevel = EntityFillLevel.Contents;
			RepSiteEntity.EntityId = SPSite.ID;
			// The bare site GUID, which loadWeb uses as the first part of every web's repository
			// ID.
			RepSiteEntity.RepositoryId = SPSite.ID.ToString();
			RepSiteEntity.UILocale = (int)SPSite.RootWeb.Language;

			// A host-named site keeps its absolute URL and sets HostHeaderUrl; otherwise the
			// server-relative path is used and HostHeaderUrl is left unchanged.
			if (SPSite.HostHeaderIsSiteName)
			{
				RepSiteEntity.Url = SPSite.Url;
				RepSiteEntity.HostHeaderUrl = true;
			}
			else
			{
				RepSiteEntity.Url = SPSite.ServerRelativeUrl;
			}

			// The root web entity is built under elevated privileges with this site entity as its
			// parent, so its ParentSite is this entity; RootWeb is replaced on every load,
			// including each Refresh.
			ReplicatorWebEntity rootWebEntity = new ReplicatorWebEntity();
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				rootWebEntity.SetSPWeb(RepSiteEntity, SPSite.RootWeb);
			});

			RepSiteEntity.RootWeb = rootWebEntity;
		}
		#endregion

		#region SPUser

		/// <summary>
		/// Casts any non-null PlatformEntity without a type check, so an object of another type
		/// throws InvalidCastException.
		/// </summary>
		public static SPUser GetSPUser(this ReplicatorUserEntity RepUserEntity)
		{
			if (RepUserEntity.PlatformEntity != null)
			{
				return (SPUser)RepUserEntity.PlatformEntity;
			}
			return null;
		}

		/// <summary>
		/// Updates the SPT object with latest SPSite object.
		/// </summary>
		public static void Refresh(this ReplicatorSiteEntity RepSiteEntity)
		{
			// With no user, the handle is reopened on every call, either in the first branch of
			// the overload below or in its final else branch.
			RepSiteEntity.Refresh(null);
		}

		/// <summary>
		/// Updates the SPT object with latest SPSite object.  Uses the specified user token instead of the SystemAccount.Token.
		/// </summary>
		public static void Refresh(this ReplicatorSiteEntity RepSiteEntity, ReplicatorUserEntity User)
		{
			// Capture the ID from the existing entity.
			Guid existingSiteId = RepSiteEntity.EntityId;

			// May be null; the first branch then does not apply, and the other branches open a new
			// site by the saved ID.
			SPSite spSite = RepSiteEntity.GetSPSite();

			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				// This branch runs only when the handle's current user is not the wanted one: no
				// current user, a user other than the system account when none is given, or a
				// login name that differs from the given user's EntityName. The handle is then
				// reopened with the user's token, falling back to a plain SPSite, which under
				// elevation runs as the system account.
				if ( ( spSite != null && spSite.RootWeb != null && spSite.SystemAccount != null ) &&
					( spSite.RootWeb.CurrentUser == null || ( User == null && spSite.RootWeb.CurrentUser.ID != spSite.SystemAccount.ID ) || 
						( User != null && spSite.RootWeb.CurrentUser.LoginName != User.EntityName ) ) )
				{
					if (spSite != null)
					{
						spSite.Close();
						spSite = null;
					}

					if (User != null)
					{
						try
						{
							SPUser spUser = User.GetSPUser();
							spSite = new SPSite(existingSiteId, spUser.UserToken);
						}
						catch { }
					}

					if (spSite == null)
					{
						spSite = new SPSite(existingSiteId);
					}
				}
				else if (User != null)
				{
					// The handle already runs as the right user, or could not be checked. If
					// reopening with the user token throws, the previous handle is kept; else it
					// is closed.
					try
					{
						SPUser spUser = User.GetSPUser();
						SPSite userSite = new SPSite(existingSiteId, spUser.UserToken);
						if (spSite != null)
						{
							spSite.Close();
						}
						spSite = userSite;
					}
					catch { }
				}
				else
				{
					if (spSite != null)
					{
						spSite.Close();
					}
					spSite = new SPSite(existingSiteId);
				}
			});

			// Runs after the elevated block and reloads the fields and RootWeb; if no handle could
			// be opened, spSite is null and loadSite throws.
			loadSite(RepSiteEntity, spSite);
		}
		#endregion

		#region User Helpers

		public static ReplicatorUserEntity FindUser(this ReplicatorUserEntity RepUserEntity,
			IEntityOperationHost OperationHost, IEntity ParentEntity, bool AddIfMissing, bool ThrowExceptionIfMissing, bool ThrowWarningOnMissingUser, bool AllowSubstitution)
		{
			// An existing ParentEntity is never overwritten; a web parent contributes its
			// ParentSite, and any other parent type leaves it null, so the private overload throws
			// ArgumentException.
			if (RepUserEntity.ParentEntity == null)
			{
				if (ParentEntity is ReplicatorSiteEntity)
				{
					RepUserEntity.ParentEntity = ParentEntity;
				}
				else if (ParentEntity is IWebEntity)
				{
					RepUserEntity.ParentEntity = ((ReplicatorWebEntity)ParentEntity).ParentSite;
				}
			}
			return FindUser(RepUserEntity, OperationHost, AddIfMissing, ThrowExceptionIfMissing, ThrowWarningOnMissingUser, AllowSubstitution);
		}


		private static ReplicatorUserEntity FindUser(ReplicatorUserEntity RepUserEntity,
			IEntityOperationHost OperationHost, bool AddIfMissing, bool ThrowExceptionIfMissing, bool ThrowWarningOnMissingUser, bool AllowSubstitution)
		{
			if (RepUserEntity.ParentEntity == null)
			{
				throw new ArgumentException(ResourceText.GetString("PARENT_ENTITY_MUST_BE_SET", RepUserEntity.GetType().Name));
			}
			ReplicatorSiteEntity RepSiteEntity = null;
			if (RepUserEntity.ParentEntity is ReplicatorSiteEntity)
			{
				RepSiteEntity = (ReplicatorSiteEntity)RepUserEntity.ParentEntity;
			}
			else if (RepUserEntity.ParentEntity is ReplicatorWebEntity)
			{
				RepSiteEntity = ((ReplicatorWebEntity)RepUserEntity.ParentEntity).ParentSite;
			}
			else
			{
				// Any parent that is neither a site nor a web entity is reported through
				// ReplicatorException.ThrowException.
				ReplicatorException.ThrowException(ResourceText.GetString("INVALID_PARENT_ENTITY", RepUserEntity.ParentEntity.GetType().Name, RepUserEntity.GetType().Name), false);
			}
			ReplicatorUserEntity retUserEntity = null;
			UserOperations rgOps = new UserOperations(OperationHost);
			rgOps.OperationHost = OperationHost;
			// Lookup order: a direct find; a second find after RemapLoginName when the connection
			// enables ReMapUserLookup; creation after locking when AddIfMissing; the site owner
			// when substitution is enabled; and finally the missing-user exception.
			retUserEntity = (ReplicatorUserEntity)rgOps.FindEntity(RepUserEntity.ParentEntity, RepUserEntity, null);

			if (retUserEntity == null && OperationHost.Connection != null && OperationHost.Connection.ReMapUserLookup)
			{
				UserOperations.RemapLoginName(RepUserEntity, OperationHost.Connection);
				retUserEntity = (ReplicatorUserEntity)rgOps.FindEntity(RepUserEntity.ParentEntity, RepUserEntity, null);
			}

			if ((retUserEntity == null) && AddIfMissing)
			{
				rgOps.LockEntity(-1, RepSiteEntity, null, RepUserEntity, RepUserEntity, true, false);
				retUserEntity = (ReplicatorUserEntity)rgOps.CreateEntity(RepUserEntity, RepUserEntity, RepUserEntity.ParentEntity);
			}

			if ((retUserEntity == null) && OperationHost.Connection.ReMapUserToContainerOwner && AllowSubstitution)
			{
				try
				{
					retUserEntity = new ReplicatorUserEntity();
					retUserEntity.SetSPUser(RepSiteEntity, RepSiteEntity.GetSPSite().Owner);
				}
				catch
				{
				}
			}

			if ((retUserEntity == null) && ThrowExceptionIfMissing)
			{
				ReplicatorException.Level eLevel = ReplicatorException.Level.Error;

				// The missing-user error is raised at Warning rather than Error level when
				// ThrowWarningOnMissingUser is set.
				if (ThrowWarningOnMissingUser)
				{
					eLevel = ReplicatorException.Level.Warning;
				}

				throw new ReplicatorException(ResourceText.GetString("CANT_FIND_SP_USR", RepUserEntity.EntityName), eLevel);
			}
			return retUserEntity;


		}

		/// <summary>
		/// ParentEntity is set even when User is null; the fields are loaded only for a non-null
		/// user.
		/// </summary>
		public static void SetSPUser(this ReplicatorUserEntity RepUserEntity, ReplicatorSiteEntity Parent, SPUser User)
		{
			if (Parent == null)
			{
				throw new ArgumentException(ResourceText.GetString("PARENT_ENTITY_MUST_BE_SET", RepUserEntity.GetType().Name));
			}

			RepUserEntity.PlatformEntity = User;
			RepUserEntity.ParentEntity = Parent;
			if (User != null)
			{
				loadUser(RepUserEntity, User);
			}
		}

		/// <summary>
		/// Member is parsed as an SPFieldUserValue in the root web, as in "7;#name"; a resolved
		/// user supplies login, display name, email, notes and ID, an unresolved one supplies only
		/// lookup ID and value, and a parse failure stores Member itself as EntityName.
		/// PlatformEntity is not changed.
		/// </summary>
		public static void SetSPUser(this ReplicatorUserEntity RepUserEntity, ReplicatorSiteEntity Parent, string Member)
		{
			if (Parent == null)
			{
				throw new ArgumentException(ResourceText.GetString("PARENT_ENTITY_MUST_BE_SET", RepUserEntity.GetType().Name));
			}

			RepUserEntity.ParentEntity = Parent;
			SPWeb rootWeb = ((ReplicatorSiteEntity)RepUserEntity.ParentEntity).GetSPSite().RootWeb;
			try
			{
				SPFieldUserValue spValue = new SPFieldUserValue(rootWeb, Member);
				if (spValue.User != null)
				{
					RepUserEntity.EntityName = spValue.User.LoginName;
					RepUserEntity.DisplayName = spValue.User.Name;
					RepUserEntity.EmailAddress = spValue.User.Email;
					RepUserEntity.Notes = spValue.User.Notes;
					RepUserEntity.Id = spValue.User.ID.ToString();
				}
				else
				{
					RepUserEntity.Id = spValue.LookupId.ToString();
					RepUserEntity.DisplayName = spValue.LookupValue;
					RepUserEntity.EntityName = spValue.LookupValue;
				}
			}
			catch
			{
				RepUserEntity.EntityName = Member;
			}

		}

		private static void loadUser(ReplicatorUserEntity RepUserEntity, SPUser User)
		{
			RepUserEntity.EntityName = User.LoginName;
			RepUserEntity.EmailAddress = User.Email;
			RepUserEntity.Id = User.ID.ToString();
			RepUserEntity.DisplayName = User.Name;
		}

		public static string NoClaimsLoginName(this ReplicatorUserEntity RepUserEntity)
		{
			string returnName = RepUserEntity.UpdatedLoginName;

			string[] parts = RepUserEntity.UpdatedLoginName.Split(new char[] { '|' });

			if (parts.Length > 1)
			{
				returnName = parts[1];
			}

			return returnName;
		}

				

		#endregion
					
		#region SPGroup
		/// <summary>
		/// Unchecked cast like GetSPUser, so a PlatformEntity that is not an SPGroup throws.
		/// </summary>
		public static SPGroup GetSPGroup(this ReplicatorGroupEntity RepGroupEntity)
		{
			if (RepGroupEntity.PlatformEntity != null)
			{
				return (SPGroup)RepGroupEntity.PlatformEntity;
			}
			return null;
		}

		public static ReplicatorGroupEntity FindGroup(this ReplicatorGroupEntity RepGroupEntity,
			IEntityOperationHost OperationHost, ReplicatorSiteEntity ParentEntity, bool AddIfMissing, bool ThrowExceptionIfMissing)
		{
			// A non-null ParentEntity argument replaces the group's parent; otherwise the existing
			// parent is required and must be a site entity, or the cast below throws.
			if (ParentEntity == null)
			{
				if (RepGroupEntity.ParentEntity == null)
				{
					throw new ArgumentException(ResourceText.GetString("PARENT_ENTITY_MUST_BE_SET", RepGroupEntity.GetType().Name));
				}
			}
			if (ParentEntity != null)
			{
				RepGroupEntity.ParentEntity = ParentEntity;
			}
			ReplicatorSiteEntity RepSiteEntity = (ReplicatorSiteEntity)RepGroupEntity.ParentEntity;
			ReplicatorGroupEntity retGroupEntity = null;
			GroupOperations rgOps = new GroupOperations(OperationHost);
			// Find and create failures are swallowed, so they show only as a null result or as the
			// missing-group exception.
			try
			{
				retGroupEntity = (ReplicatorGroupEntity)rgOps.FindEntity(RepSiteEntity, RepGroupEntity, null);
			}
			catch
			{
			}

			if ((retGroupEntity == null) && AddIfMissing)
			{
				try
				{
					retGroupEntity = (ReplicatorGroupEntity)rgOps.CreateEntity(RepGroupEntity, RepGroupEntity, RepSiteEntity);
				}
				catch
				{
				}
			}

			if ((retGroupEntity == null) && ThrowExceptionIfMissing)
			{
				throw new ReplicatorException(ResourceText.GetString("CANT_FIND_CROSS_SITE_GROUP_NAME", RepGroupEntity.EntityName));
			}
			return retGroupEntity;
		}

		public static void SetSPGroup(this ReplicatorGroupEntity RepGroupEntity, ReplicatorSiteEntity Parent, SPGroup Group)
		{
			if (Parent == null)
			{
				throw new ArgumentException(ResourceText.GetString("PARENT_ENTITY_MUST_BE_SET", RepGroupEntity.GetType().Name));
			}

			RepGroupEntity.PlatformEntity = Group;
			RepGroupEntity.ParentEntity = Parent;
			if (Group != null)
			{
				loadGroup(RepGroupEntity, Group);
			}
		}

		/// <summary>
		/// Reads the integer before the first ';', so "12;#Owners" finds group 12 in the root web's
		/// SiteGroups; a missing ';', a non-numeric ID or an unknown group leaves MemberString
		/// itself as EntityName.
		/// </summary>
		public static void SetSPGroup(this ReplicatorGroupEntity RepGroupEntity, ReplicatorSiteEntity Parent, string MemberString)
		{
			if (Parent == null)
			{
				throw new ArgumentException(ResourceText.GetString("PARENT_ENTITY_MUST_BE_SET"));
			}

			RepGroupEntity.ParentEntity = Parent;
			try
			{
				int n = MemberString.IndexOf(';');
				int id = int.Parse(MemberString.Substring(0, n));
				SPGroup spGroup = ((ReplicatorSiteEntity)RepGroupEntity.ParentEntity).GetSPSite().RootWeb.SiteGroups.GetByID(id);
			    // WSS 3.0 takes the group's Name; later versions read its LoginName property by
			    // name through WSSVersionHelper.
			    if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
			    {
			        RepGroupEntity.EntityName = spGroup.Name;
			    }
                else
                {
                    RepGroupEntity.EntityName = WSSVersionHelper.GetPropertyValue<string>(spGroup, "LoginName");
                }
			}
			catch
			{
				RepGroupEntity.EntityName = MemberString; ;
				RepGroupEntity.EntityName = MemberString;
			}

		}

		private static void loadGroup(ReplicatorGroupEntity RepGroupEntity, SPGroup Group)
		{
			if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
			{
				RepGroupEntity.EntityName = Group.Name;
			}
			else
			{
				RepGroupEntity.EntityName = WSSVersionHelper.GetPropertyValue<string>(Group, "LoginName");
			}

			RepGroupEntity.EmailAddress = Group.RequestToJoinLeaveEmailSetting;
			RepGroupEntity.Description = Group.Description;
			RepGroupEntity.Id = Group.ID.ToString();

			try
			{
				// Copies the Notes field of the site user information list item that has the
				// group's ID into AboutMe, or an empty string when the value is not a string; an
				// exception here also skips the four membership flags below.
				if (Group.ParentWeb.SiteUserInfoList != null)
				{
					SPFieldMultiLineText field = (SPFieldMultiLineText)Group.ParentWeb.SiteUserInfoList.Fields[SPBuiltInFieldId.Notes];
					SPListItem sii = Group.ParentWeb.SiteUserInfoList.GetItemById(Group.ID);
					if (field != null && sii != null)
					{
						object temp = sii[field.InternalName];
						RepGroupEntity.AboutMe = sii[field.InternalName] as string ?? string.Empty;
					}
				}
				RepGroupEntity.MembersOnlyView = Group.OnlyAllowMembersViewMembership;
				RepGroupEntity.MembersEdit = Group.AllowMembersEditMembership;
				RepGroupEntity.AllowRequests = Group.AllowRequestToJoinLeave;
				RepGroupEntity.AutoAccept = Group.AutoAcceptRequestToJoinLeave;
			}
			catch
			{
				//there seems to be an error when accessing group properties in MOSS 2007, this allows for API and CSOM jobs to still perform
			}


		}
		#endregion

		#region SPAlert
		public static SPAlert GetSPAlert(this AlertEntity AlertEntity)
		{
			if (AlertEntity.PlatformEntity != null)
			{
				return (SPAlert)AlertEntity.PlatformEntity;
			}
			return null;
		}

		/// <summary>
		/// The parent link and the fields are set only for a non-null alert.
		/// </summary>
		public static void SetSPAlert(this AlertEntity AlertEntity, IEntity Parent, SPAlert Alert)
		{
			AlertEntity.PlatformEntity = Alert;
			if (Alert != null)
			{
				AlertEntity.ParentEntity = Parent;
				loadAlert(AlertEntity, Alert);
			}
		}

		private static void loadAlert(AlertEntity AlertEntity, SPAlert Alert)
		{
			AlertEntity.AlertGuid = Alert.ID;
			AlertEntity.EntityName = Alert.Title;
			AlertEntity.EntityName = Alert.Title;
		}

		public static void Delete(this AlertEntity AlertEntity)
		{
			// Deletes by AlertGuid from the parent web's alerts, so the parent must be a
			// ReplicatorWebEntity with a live SPWeb; the entity is then detached from the deleted
			// alert.
			if (AlertEntity.PlatformEntity is SPAlert)
			{
				((ReplicatorWebEntity)AlertEntity.ParentEntity).GetSPWeb().Alerts.Delete(AlertEntity.AlertGuid);
				AlertEntity.PlatformEntity = null;
			}
		}
		#endregion

		#region SPContentType
		public static SPContentType GetSPContentType(this IContentTypeEntity ContentTypeEntity)
		{
			SPContentType cType = null;

			if (ContentTypeEntity.PlatformEntity != null && ContentTypeEntity.PlatformEntity is SPContentType)
			{
				cType = (SPContentType)ContentTypeEntity.PlatformEntity;
			}
			return cType;
		}

		public static void SetSPContentType(this IContentTypeEntity ContentTypeEntity, IEntity Parent, SPContentType ContentType)
		{
			// Unlike the other setters, ParentEntity is assigned even when ContentType is null,
			// and ParentName is read from the content type's Parent.
			ContentTypeEntity.PlatformEntity = ContentType;
			if (ContentType != null)
			{
				ContentTypeEntity.ContentTypeId = ContentType.Id.ToString();
				ContentTypeEntity.ParentName = ContentType.Parent.Name;
				ContentTypeEntity.EntityName = ContentType.Name;
			}
			ContentTypeEntity.ParentEntity = Parent;
		}
		#endregion
	}
}
