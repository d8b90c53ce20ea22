using System;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM.Utilities;
using Microsoft.SharePoint;

namespace Brabefen.EntityOperations.SOM
{
	/// <summary>
	/// Reads and writes the users of a site collection through its root web, and turns login
	/// names into a form that another farm can match.
	/// </summary>
	public class UserOperations : OperationBase
	{
		#region Constructors

		public UserOperations()
		{ }

		public UserOperations(IEntityOperationHost OperationHost)
			: base(OperationHost)
		{ }

		#endregion

		#region Login names

		/// <summary>
		/// Maps the login name through the connection's user mappings, once per entity.
		/// </summary>
		public static void RemapLoginName(ReplicatorUserEntity UserEntity, IConnection Connection)
		{
			if (UserEntity == null || Connection == null || !UserEntity.RequiresRemap)
				return;

			Connection.RemapUser(UserEntity);
			UserEntity.RequiresRemap = false;
		}

		/// <summary>
		/// Makes a login name read on this farm server-neutral: a claims prefix such as "i:0#.w|"
		/// is moved out of the name into ClaimsToken, so "i:0#.w|DOM\jdoe" travels as "DOM\jdoe".
		/// </summary>
		public static void DenormalizeLogonName(ReplicatorUserEntity UserEntity, IConnection Connection)
		{
			if (UserEntity == null || string.IsNullOrEmpty(UserEntity.EntityName))
				return;

			int claimsEnd = UserEntity.EntityName.IndexOf('|');
			if (claimsEnd > -1)
			{
				UserEntity.ClaimsToken = UserEntity.EntityName.Substring(0, claimsEnd + 1);
				UserEntity.EntityName = UserEntity.EntityName.Substring(claimsEnd + 1);
			}
		}

		/// <summary>
		/// Prepares an incoming login name for this farm, once per entity: a claims prefix is
		/// taken into ClaimsToken, and domain and user name are split from the rest unless a
		/// user mapping has already set them, so that UpdatedLoginName gives the full login.
		/// </summary>
		public static void NormalizeLogonName(ReplicatorUserEntity UserEntity, IConnection Connection)
		{
			if (UserEntity == null || !UserEntity.EventRequiresUserNameNormalized || string.IsNullOrEmpty(UserEntity.EntityName))
				return;

			string account = UserEntity.EntityName;
			int claimsEnd = account.IndexOf('|');
			if (claimsEnd > -1)
			{
				UserEntity.ClaimsToken = account.Substring(0, claimsEnd + 1);
				account = account.Substring(claimsEnd + 1);
			}

			if (UserEntity.RequiresRemap)
			{
				int domainEnd = account.IndexOf('\\');
				UserEntity.Domain = domainEnd > -1 ? account.Substring(0, domainEnd) : string.Empty;
				UserEntity.UserName = domainEnd > -1 ? account.Substring(domainEnd + 1) : account;
			}

			UserEntity.EventRequiresUserNameNormalized = false;
		}

		#endregion

		#region IEntityOperation Members

		/// <summary>
		/// The old entity's live SPUser is taken first; otherwise the user is looked up in the
		/// site's users by its full login name, its stored name and its login name without claims.
		/// Returns null when none matches.
		/// </summary>
		public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
		{
			ReplicatorSiteEntity site = getSite(ParentEntity);
			ReplicatorUserEntity oldUser = (ReplicatorUserEntity)OldEntity;
			ReplicatorUserEntity newUser = NewEntity as ReplicatorUserEntity;

			SPUser user = oldUser.GetSPUser();
			if (user == null)
				user = findUser(site, oldUser);
			if (user == null && newUser != null)
				user = findUser(site, newUser);
			if (user == null)
				return null;

			ReplicatorUserEntity foundUser = new ReplicatorUserEntity();
			foundUser.SetSPUser(site, user);
			return foundUser;
		}

		public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
		{
			Entity.FillLevel = FillLevel;
			Entity.ContentFillLevel = EntityCustomFillLevelFlag;

			ReplicatorUserEntity userEntity = (ReplicatorUserEntity)Entity;
			ReplicatorSiteEntity site = getSite(Entity.ParentEntity);

			SPUser user = userEntity.GetSPUser();
			if (user == null)
				user = findUser(site, userEntity);
			if (user == null)
				throw new ReplicatorException(ResourceText.GetString("CANT_FIND_SP_USR", userEntity.EntityName), ReplicatorException.Level.Warning);

			userEntity.SetSPUser(site, user);
			if (TestFillContents(FillLevel))
			{
				userEntity.Notes = user.Notes;
				userEntity.IsAdmin = user.IsSiteAdmin;
			}
			DenormalizeLogonName(userEntity, OperationHost == null ? null : OperationHost.Connection);
		}

		public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
		{
			return false;
		}

		/// <summary>
		/// Locks the user's login name in its site collection; event -1 stands for the user add
		/// that creating the user raises.
		/// </summary>
		public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
		{
			if (OperationHost == null)
			{
				ReplicatorException.ThrowException(ResourceText.GetString("OPERATION_HOST_NOT_SET", typeof(UserOperations).Name), false);
			}

			ReplicatorSiteEntity site = getSite(ParentEntity);
			if (EventId == -1)
				EventId = (int)EventIds.WebEvents.WebUserAdd;

			ReplicatorUserEntity user = (ReplicatorUserEntity)(TargetEntity ?? NewEntity ?? OldEntity);
			OperationHost.LockEntity(EventId, site.EntityId, user.EntityName, IgnoreEvent, ForceAdded);
			if (!string.IsNullOrEmpty(user.UpdatedLoginName) && user.UpdatedLoginName != user.EntityName)
				OperationHost.LockEntity(EventId, site.EntityId, user.UpdatedLoginName, IgnoreEvent, ForceAdded);
		}

		/// <summary>
		/// Adds the user to the site collection under its full login name, with the display name,
		/// e-mail and notes of the new entity.
		/// </summary>
		public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
		{
			ReplicatorSiteEntity site = getSite(ParentEntity);
			ReplicatorUserEntity newUser = (ReplicatorUserEntity)NewEntity;

			NormalizeLogonName(newUser, OperationHost == null ? null : OperationHost.Connection);
			SPWeb rootWeb = site.GetSPSite().RootWeb;
			SPUser user = rootWeb.EnsureUser(newUser.UpdatedLoginName);

			ReplicatorUserEntity createdUser = new ReplicatorUserEntity();
			createdUser.SetSPUser(site, user);
			return UpdateEntity(OldEntity, NewEntity, createdUser, true);
		}

		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			ReplicatorUserEntity newUser = (ReplicatorUserEntity)NewEntity;
			ReplicatorUserEntity targetUser = (ReplicatorUserEntity)TargetEntity;
			SPUser user = targetUser.GetSPUser();

			// Empty values on the new entity leave the target's own as they are.
			if (!string.IsNullOrEmpty(newUser.DisplayName))
				user.Name = newUser.DisplayName;
			if (!string.IsNullOrEmpty(newUser.EmailAddress))
				user.Email = newUser.EmailAddress;
			if (newUser.Notes != null)
				user.Notes = newUser.Notes;
			user.Update();

			targetUser.SetSPUser((ReplicatorSiteEntity)targetUser.ParentEntity, user);
			return targetUser;
		}

		public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
		{
			ReplicatorUserEntity targetUser = (ReplicatorUserEntity)TargetEntity;
			ReplicatorSiteEntity site = getSite(targetUser.ParentEntity);

			try
			{
				site.GetSPSite().RootWeb.SiteUsers.Remove(targetUser.EntityName);
				targetUser.SetSPUser(site, (SPUser)null);
			}
			catch (Exception exc)
			{
				throw new ReplicatorException(exc.Message, ReplicatorException.Level.Exception);
			}
		}

		/// <summary>
		/// Earlier locks are released, the user is locked with IgnoreEvent false, and the user
		/// event is queued with the login name as its data.
		/// </summary>
		public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
		{
			if (OperationHost == null)
			{
				ReplicatorException.ThrowException(ResourceText.GetString("OPERATION_HOST_NOT_SET", typeof(UserOperations).Name), false);
			}

			OperationHost.Unlock();
			LockEntity(EventId, TargetEntity.ParentEntity, OldEntity, NewEntity, TargetEntity, false, ForceAdd);

			ReplicatorUserEntity user = (ReplicatorUserEntity)(OldEntity ?? TargetEntity);
			OperationHost.AddEvent(OldEntity, TargetEntity, Lorvevex.Replicator.EventGroupIds.WebEvents, EventId, user.EntityName, ForceAdd, QueueSetName, ClassificationId);
		}

		#endregion

		#region Private methods

		private ReplicatorSiteEntity getSite(IEntity ParentEntity)
		{
			// A web parent resolves to its site collection; any other parent type throws.
			if (ParentEntity is ReplicatorSiteEntity)
				return (ReplicatorSiteEntity)ParentEntity;
			else if (ParentEntity is IWebEntity)
				return ((ReplicatorWebEntity)ParentEntity).ParentSite;

			ReplicatorException.ThrowException(ResourceText.GetString("PARENT_ENTITY_MUST_BE_SET", typeof(ReplicatorUserEntity).Name), false);
			return null;
		}

		private SPUser findUser(ReplicatorSiteEntity Site, ReplicatorUserEntity User)
		{
			if (User == null)
				return null;

			SPUserCollection users = Site.GetSPSite().RootWeb.AllUsers;
			foreach (string loginName in new string[] { User.UpdatedLoginName, User.EntityName, User.NoClaimsLoginName() })
			{
				if (string.IsNullOrEmpty(loginName))
					continue;
				try
				{
					SPUser user = users[loginName];
					if (user != null)
						return user;
				}
				catch (SPException)
				{
					// The user indexer throws when no user has this login name.
				}
			}
			return null;
		}

		#endregion
	}
}
