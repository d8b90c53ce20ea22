/*
 * Reads and writes SharePoint role assignments for a list item, list or web, mapping each
 * assignment to a permission entity with a member and a set of role definition names. FindEntity
 * and FillEntity build entities from existing assignments. CreateEntity, UpdateEntity and
 * DeleteEntity apply changes to the securable object, and share getContext (parent site, securable
 * object, member principal) and setPermissionNames (binding diff). lockEntity locks the permission
 * events of the member on the web through the OperationHost inherited from OperationBase.
 * CascadeEntity unlocks the host, re-locks the member and then queues the event, in that order.
 */
namespace Brabefen.EntityOperations.SOM
{
	using Brabefen;
	using Brabefen.Connections;
	using Brabefen.Entities;
	using Brabefen.EntityOperations.SOM.Utilities;
	using Brabefen.Replicator;
	using Brabefen.Replicator.Entities;
	using Microsoft.SharePoint;
	using Lorvevex.Replicator;
	using Lorvevex.Replicator.Utilities;
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Methods cast the entities they receive straight to IPermissionEntity or the Replicator
	/// entity classes, so passing another entity type raises InvalidCastException rather than a
	/// ReplicatorException.
	/// </summary>
	public class PermissionOperations : OperationBase
	{
		/// <summary>
		/// Same value that setPermissionNames compares with SPException.ErrorCode (as a literal) to
		/// skip a requested role definition name that the web cannot resolve instead of failing.
		/// </summary>
		private const int PERMISSION_LEVEL_CANNOT_BE_FOUND = -2146232832;

		public PermissionOperations()
		{
		}

		public PermissionOperations(IEntityOperationHost OperationHost) : base(OperationHost)
		{
		}

		/// <summary>
		/// Returns null when no assignment is found. An entity that already carries its
		/// SPRoleAssignment is rebuilt and refilled. Otherwise the member principal is resolved
		/// through getContext and looked up on the parent object.
		/// </summary>
		public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
		{
			// Either entity is enough, because the old one is only needed to name the assignment.
			if (OldEntity == null && NewEntity == null)
			{
				throw new ArgumentException();
			}
			// Without an old entity the new one names the assignment to find.
			IPermissionEntity oldEntity = (IPermissionEntity)(OldEntity ?? NewEntity);
			IPermissionEntity replicatorPermissionEntity = null;
			if (oldEntity.PlatformEntity != null)
			{
				replicatorPermissionEntity = new ReplicatorPermissionEntity();
				replicatorPermissionEntity.ParentEntity = ParentEntity;
				replicatorPermissionEntity.PlatformEntity = oldEntity.PlatformEntity;
				// ParentEntity must be set before this call, because FillEntity derives the web
				// and site from it; the Contents level also fills PermissionNames.
				this.FillEntity(replicatorPermissionEntity, EntityFillLevel.Contents, ContentEntityFillLevel.Full, string.Empty);
			}
			else
			{
				ReplicatorSiteEntity replicatorSiteEntity = null;
				ISecurableObject parentEntity = null;
				IEntity roleMember = null;
				SPPrincipal sPPrincipal = null;
				this.getContext(ParentEntity, oldEntity, out replicatorSiteEntity, out parentEntity, out roleMember, out sPPrincipal);
				// sPPrincipal stays null when the member is missing or cannot be found on the
				// site, and then the result stays null.
				if (sPPrincipal != null)
				{
					try
					{
						// An ArgumentException from this lookup is swallowed below, so the method
						// then returns null instead of failing.
						SPRoleAssignment assignmentByPrincipal = parentEntity.RoleAssignments.GetAssignmentByPrincipal(sPPrincipal);
						replicatorPermissionEntity = new ReplicatorPermissionEntity()
						{
							ParentEntity = ParentEntity,
							PlatformEntity = assignmentByPrincipal,
							Member = roleMember
						};
					}
					catch (ArgumentException argumentException)
					{
					}
				}
			}
			return replicatorPermissionEntity;
		}

		/// <summary>
		/// Fills Member, EntityName and, at content fill levels, PermissionNames from the
		/// SPRoleAssignment in PlatformEntity. The web is found by walking up from an item (item,
		/// list, web) or a list (list, web), or taken directly from a web parent; any other parent
		/// is rejected.
		/// </summary>
		public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
		{
			if (Entity == null)
			{
				throw new ArgumentException();
			}
			IPermissionEntity entity = (IPermissionEntity)Entity;
			ReplicatorWebEntity replicatorWebEntity = null;
			ReplicatorSiteEntity parentSite = null;
			if (Entity.ParentEntity is ReplicatorListItemEntity)
			{
				replicatorWebEntity = ((ReplicatorListItemEntity)Entity.ParentEntity).ParentList.ParentWeb;
			}
			else if (!(Entity.ParentEntity is ReplicatorListEntity))
			{
				if (!(Entity.ParentEntity is IWebEntity))
				{
					ReplicatorException.ThrowException(ResourceText.GetString("INVALID_PARENT_ENTITY", new object[] { Entity.ParentEntity.GetType().Name, typeof(Brabefen.Replicator.Entities.ReplicatorPermissionEntity).Name }), false);
				}
				else
				{
					replicatorWebEntity = (ReplicatorWebEntity)Entity.ParentEntity;
				}
			}
			else
			{
				replicatorWebEntity = ((ReplicatorListEntity)Entity.ParentEntity).ParentWeb;
			}
			// The parent site is what SetSPGroup and SetSPUser bind the member entity to.
			parentSite = replicatorWebEntity.ParentSite;
			SPRoleAssignment platformEntity = (SPRoleAssignment)entity.PlatformEntity;
			// Any member that is not an SPUser is cast to SPGroup, so only users and groups are
			// handled here.
			if (!(platformEntity.Member is SPUser))
			{
				entity.Member = new ReplicatorGroupEntity();
				((ReplicatorGroupEntity)entity.Member).SetSPGroup(parentSite, (SPGroup)platformEntity.Member);
			}
			else
			{
				entity.Member = new ReplicatorUserEntity();
				((ReplicatorUserEntity)entity.Member).SetSPUser(parentSite, (SPUser)platformEntity.Member);
				// Only user members get their logon name adjusted for the host connection; this
				// reads base.OperationHost, so the host must be set when filling users.
				UserOperations.DenormalizeLogonName((ReplicatorUserEntity)entity.Member, base.OperationHost.Connection);
			}
			entity.EntityName = platformEntity.Member.Name;
			// Names come from the bindings in order; for example, an assignment bound to Read and
			// Contribute yields a two-element array. With no bindings, PermissionNames is left as
			// it was.
			if (OperationBase.TestFillContents(FillLevel))
			{
				List<string> permissionNames = new List<string>();
				foreach (SPRoleDefinition roleDefinitionBinding in platformEntity.RoleDefinitionBindings)
				{
					permissionNames.Add(roleDefinitionBinding.Name);
				}
				if (permissionNames.Count > 0)
				{
					entity.PermissionNames = permissionNames.ToArray();
				}
			}
		}

		/// <summary>
		/// Permission changes never report a conflict.
		/// </summary>
		public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
		{
			return false;
		}

		/// <summary>
		/// The caller's IgnoreEvent and NewEntity are not passed on; this path always locks with
		/// IgnoreEvent set to true.
		/// </summary>
		public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
		{
			this.lockEntity(EventId, ParentEntity, OldEntity, TargetEntity, true, ForceAdded);
		}

		/// <summary>
		/// Finds the member to lock: the target's member when a target exists, or else the old
		/// member looked up again on this web or its site. It then locks the three permission
		/// events for the pair of web and member id. ParentEntity must be a ReplicatorWebEntity,
		/// because it is cast directly.
		/// </summary>
		private void lockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
		{
			if (base.OperationHost == null)
			{
				ReplicatorException.ThrowException(ResourceText.GetString("OPERATION_HOST_NOT_SET", new object[] { base.GetType().Name }), false);
			}
			ReplicatorWebEntity parentEntity = (ReplicatorWebEntity)ParentEntity;
			IPermissionEntity oldEntity = (IPermissionEntity)OldEntity;
			IPermissionEntity targetEntity = (IPermissionEntity)TargetEntity;
			IEntity member = null;
			if (targetEntity == null)
			{
				if (oldEntity.Member != null)
				{
					if (oldEntity.Member is ReplicatorUserEntity)
					{
						// The fourth argument is false only for event 602 and true for every other
						// event.
						member = ((ReplicatorUserEntity)oldEntity.Member).FindUser(base.OperationHost, parentEntity, false, EventId != 602, false, false);
					}
					else
					{
						member = ((ReplicatorGroupEntity)oldEntity.Member).FindGroup(base.OperationHost, parentEntity.ParentSite, true, false);
					}
				}
			}
			else
			{
				member = targetEntity.Member;
			}
			if (member != null)
			{
				string memberId = string.Empty;
				// User and group entities keep their id in different properties, so the type
				// decides which one is read.
				memberId = (!(member is ReplicatorUserEntity) ? ((ReplicatorGroupEntity)member).Id : ((ReplicatorUserEntity)member).Id);
				// All three permission events are locked with the same key and flags, so add,
				// update and delete events for this web and member are all covered.
				base.OperationHost.LockEntity((int)EventIds.WebEvents.WebPermissionAdd, parentEntity.EntityId, memberId, IgnoreEvent, ForceAdded);
				base.OperationHost.LockEntity((int)EventIds.WebEvents.WebPermissionUpdate, parentEntity.EntityId, memberId, IgnoreEvent, ForceAdded);
				base.OperationHost.LockEntity((int)EventIds.WebEvents.WebPermissionDelete, parentEntity.EntityId, memberId, IgnoreEvent, ForceAdded);
				return;
			}
			// When no member can be found, only event 602 raises USER_DNE, at Continue level;
			// other events return without locking.
			if (EventId == 602)
			{
				ReplicatorException.ThrowException(ResourceText.GetString("USER_DNE"), ReplicatorException.Level.Continue);
			}
		}

		/// <summary>
		/// Both entities are required. NewEntity supplies the member and permission names, and
		/// OldEntity is only used for its name in the missing-member error. Returns null when none
		/// of the requested names can be bound.
		/// </summary>
		public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
		{
			if (OldEntity == null || NewEntity == null)
			{
				throw new ArgumentException();
			}
			IPermissionEntity oldEntity = (IPermissionEntity)OldEntity;
			IPermissionEntity permissionEntity = (IPermissionEntity)NewEntity;
			IPermissionEntity replicatorPermissionEntity = null;
			ReplicatorWebEntity parentEntity = null;
			// The web is resolved here because role definitions are looked up on the web, even
			// when the assignment goes on an item or list.
			if (ParentEntity is ReplicatorListItemEntity)
			{
				parentEntity = ((ReplicatorListItemEntity)ParentEntity).ParentList.ParentWeb;
			}
			else if (!(ParentEntity is ReplicatorListEntity))
			{
				if (!(ParentEntity is IWebEntity))
				{
					string name = string.Empty;
					if (ParentEntity != null)
					{
						name = ParentEntity.GetType().Name;
					}
					ReplicatorException.ThrowException(ResourceText.GetString("INVALID_PARENT_ENTITY", new object[] { name, typeof(Brabefen.Replicator.Entities.ReplicatorPermissionEntity).Name }), false);
				}
				else
				{
					parentEntity = (ReplicatorWebEntity)ParentEntity;
				}
			}
			else
			{
				parentEntity = ((ReplicatorListEntity)ParentEntity).ParentWeb;
			}
			if (replicatorPermissionEntity == null)
			{
				ReplicatorSiteEntity replicatorSiteEntity = null;
				ISecurableObject entity = null;
				IEntity member = null;
				SPPrincipal sPPrincipal = null;
				this.getContext(ParentEntity, permissionEntity, out replicatorSiteEntity, out entity, out member, out sPPrincipal);
				// The member must resolve on the parent site; otherwise PERMISSION_MEMBER_MISSING
				// is raised.
				if (member != null)
				{
					if (base.OperationHost != null)
					{
						if (!(permissionEntity.Member is IUserEntity))
						{
							ReplicatorGroupEntity replicatorGroupEntity = (ReplicatorGroupEntity)member;
							// Group events are locked by group name against the site, with
							// IgnoreEvent true and ForceAdded false.
							base.OperationHost.LockEntity((int)EventIds.WebEvents.GroupAdd, replicatorSiteEntity.EntityId, replicatorGroupEntity.EntityName, true, false);
							base.OperationHost.LockEntity((int)EventIds.WebEvents.GroupUpdate, replicatorSiteEntity.EntityId, replicatorGroupEntity.EntityName, true, false);
							base.OperationHost.LockEntity((int)EventIds.WebEvents.GroupDelete, replicatorSiteEntity.EntityId, replicatorGroupEntity.EntityName, true, false);
						}
						else
						{
							ReplicatorUserEntity replicatorUserEntity = (ReplicatorUserEntity)member;
							// User add is locked by name only, while update and delete are each
							// locked twice, once by Id and once by EntityName, so either key
							// matches.
							base.OperationHost.LockEntity((int)EventIds.WebEvents.WebUserAdd, replicatorSiteEntity.EntityId, replicatorUserEntity.EntityName, true, false);
							base.OperationHost.LockEntity((int)EventIds.WebEvents.WebUserUpdate, replicatorSiteEntity.EntityId, replicatorUserEntity.Id.ToString(), true, false);
							base.OperationHost.LockEntity((int)EventIds.WebEvents.WebUserUpdate, replicatorSiteEntity.EntityId, replicatorUserEntity.EntityName.ToString(), true, false);
							base.OperationHost.LockEntity((int)EventIds.WebEvents.WebUserDelete, replicatorSiteEntity.EntityId, replicatorUserEntity.Id.ToString(), true, false);
							base.OperationHost.LockEntity((int)EventIds.WebEvents.WebUserDelete, replicatorSiteEntity.EntityId, replicatorUserEntity.EntityName.ToString(), true, false);
						}
					}
					// The new assignment's bindings are filled by setPermissionNames before it is
					// attached. If every name is unknown or of Guest type, nothing is added.
					SPRoleAssignment sPRoleAssignment = new SPRoleAssignment(sPPrincipal);
					PermissionOperations.setPermissionNames(permissionEntity, parentEntity, sPRoleAssignment);
					if (sPRoleAssignment.RoleDefinitionBindings.Count > 0)
					{
						// Inheritance is broken with existing assignments copied, because the
						// object must hold its own assignments before one can be added.
						if (!entity.HasUniqueRoleAssignments)
						{
							entity.BreakRoleInheritance(true);
						}
						entity.RoleAssignments.Add(sPRoleAssignment);
						// The assignment is read back from the object after Add, so the returned
						// entity wraps the stored assignment rather than the local instance.
						replicatorPermissionEntity = new ReplicatorPermissionEntity()
						{
							PlatformEntity = entity.RoleAssignments.GetAssignmentByPrincipal(sPPrincipal)
						};
						replicatorPermissionEntity.ParentEntity = ParentEntity;
						replicatorPermissionEntity.Member = member;
					}
				}
				else
				{
					// The error names the new member when there is one, and the old entity
					// otherwise.
					ReplicatorException.ThrowException(ResourceText.GetString("PERMISSION_MEMBER_MISSING", new object[] { (permissionEntity.Member != null ? permissionEntity.Member.EntityName : oldEntity.EntityName) }), false);
				}
			}
			return replicatorPermissionEntity;
		}

		/// <summary>
		/// Resolves the web from the target's parent in the same way as CreateEntity. Null or empty
		/// PermissionNames removes the member's whole assignment; otherwise the bindings are diffed
		/// and saved only if something changed. The target is returned in both cases.
		/// </summary>
		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			IPermissionEntity oldEntity = (IPermissionEntity)OldEntity;
			IPermissionEntity newEntity = (IPermissionEntity)NewEntity;
			IPermissionEntity targetEntity = (IPermissionEntity)TargetEntity;
			ReplicatorWebEntity replicatorWebEntity = null;
			if (TargetEntity.ParentEntity is ReplicatorListItemEntity)
			{
				replicatorWebEntity = ((ReplicatorListItemEntity)TargetEntity.ParentEntity).ParentList.ParentWeb;
			}
			else if (!(TargetEntity.ParentEntity is ReplicatorListEntity))
			{
				if (!(TargetEntity.ParentEntity is IWebEntity))
				{
					string name = string.Empty;
					if (TargetEntity.ParentEntity != null)
					{
						name = TargetEntity.ParentEntity.GetType().Name;
					}
					ReplicatorException.ThrowException(ResourceText.GetString("INVALID_PARENT_ENTITY", new object[] { name, typeof(Brabefen.Replicator.Entities.ReplicatorPermissionEntity).Name }), false);
				}
				else
				{
					replicatorWebEntity = (ReplicatorWebEntity)TargetEntity.ParentEntity;
				}
			}
			else
			{
				replicatorWebEntity = ((ReplicatorListEntity)TargetEntity.ParentEntity).ParentWeb;
			}
			SPRoleAssignment platformEntity = (SPRoleAssignment)targetEntity.PlatformEntity;
			if (newEntity.PermissionNames == null || newEntity.PermissionNames.Length == 0)
			{
				// Removal goes through the assignment's Parent, so it affects the same item, list
				// or web that holds the assignment.
				platformEntity.Parent.RoleAssignments.Remove(platformEntity.Member);
			}
			else if (PermissionOperations.setPermissionNames(newEntity, replicatorWebEntity, platformEntity))
			{
				// Update is called only when setPermissionNames reports a change, which avoids a
				// save when the bindings already match.
				platformEntity.Update();
			}
			return targetEntity;
		}

		/// <summary>
		/// Starts with every current binding marked for removal. Each requested name that resolves
		/// on the web is unmarked if it is already bound, or queued for adding if it is not. For
		/// example, current {Read, Contribute} and requested {Read, Design} removes Contribute,
		/// adds Design and returns true. Identical sets return false. Bindings change only in
		/// memory; the caller saves them or adds the assignment.
		/// </summary>
		private static bool setPermissionNames(IPermissionEntity newPermission, ReplicatorWebEntity parentWeb, SPRoleAssignment roleAssignment)
		{
			bool bindingsChanged = false;
			if (newPermission.PermissionNames.Length == 0)
			{
				ReplicatorException.ThrowException("PERMISSION_MISSING_PERMISSION_NAMES", ReplicatorException.Level.Normal);
			}
			List<SPRoleDefinition> definitionsToAdd = new List<SPRoleDefinition>();
			Dictionary<string, SPRoleDefinition> bindingsToRemove = new Dictionary<string, SPRoleDefinition>();
			foreach (SPRoleDefinition roleDefinitionBinding in roleAssignment.RoleDefinitionBindings)
			{
				bindingsToRemove.Add(roleDefinitionBinding.Name, roleDefinitionBinding);
			}
			for (int i = 0; i < newPermission.PermissionNames.Length; i++)
			{
				SPRoleDefinition roleDefinition = null;
				try
				{
					// Names are resolved against the parent web's role definitions, not against
					// the securable object.
					roleDefinition = parentWeb.GetSPWeb().RoleDefinitions[newPermission.PermissionNames[i]];
				}
				catch (SPException sPException)
				{
					// Only this error code is tolerated, and the name is skipped; any other
					// SPException is rethrown.
					if (sPException.ErrorCode != -2146232832)
					{
						throw;
					}
					else if (GeneralSettings.TraceInfo)
					{
						GeneralSettings.TraceExecution("PermissionOperations::UpdateEntity", "Unable to find matching Role Def", newPermission.PermissionNames[i]);
					}
				}
				if (roleDefinition != null)
				{
					bool alreadyBound = false;
					// Binding matches are made by name.
					foreach (SPRoleDefinition boundDefinition in roleAssignment.RoleDefinitionBindings)
					{
						if (boundDefinition.Name != roleDefinition.Name)
						{
							continue;
						}
						if (GeneralSettings.TraceInfo)
						{
							GeneralSettings.TraceExecution("PermissionOperations::UpdateEntity", "Role Def already exists", roleDefinition.Name);
						}
						alreadyBound = true;
						break;
					}
					if (!alreadyBound)
					{
						// Guest-type definitions are never added, even when requested.
						if (roleDefinition.Type != SPRoleType.Guest)
						{
							definitionsToAdd.Add(roleDefinition);
						}
					}
					else
					{
						// An already-bound definition that is requested again is kept by taking it
						// off the removal set.
						bindingsToRemove.Remove(roleDefinition.Name);
					}
				}
			}
			if (bindingsToRemove.Count > 0 || definitionsToAdd.Count > 0)
			{
				// A parent that still inherits is given its own assignments (existing ones copied)
				// before its bindings are edited.
				if (roleAssignment.Parent != null && !roleAssignment.Parent.HasUniqueRoleAssignments)
				{
					roleAssignment.Parent.BreakRoleInheritance(true);
				}
				// Removals are applied before additions.
				foreach (KeyValuePair<string, SPRoleDefinition> binding in bindingsToRemove)
				{
					roleAssignment.RoleDefinitionBindings.Remove(binding.Value);
					if (GeneralSettings.TraceInfo)
					{
						GeneralSettings.TraceExecution("PermissionOperations::UpdateEntity", "Existing Role Definition Removed", binding.Value.Name);
					}
				}
				foreach (SPRoleDefinition sPRoleDefinition in definitionsToAdd)
				{
					roleAssignment.RoleDefinitionBindings.Add(sPRoleDefinition);
					if (!GeneralSettings.TraceInfo)
					{
						continue;
					}
					GeneralSettings.TraceExecution("PermissionOperations::UpdateEntity", "Role Definition Added", sPRoleDefinition.Name);
				}
				bindingsChanged = true;
			}
			return bindingsChanged;
		}

		/// <summary>
		/// Works out the securable object from the target's parent kind and removes the target
		/// member's principal from it. The member must be an IPlatformEntity whose PlatformEntity
		/// is an SPPrincipal.
		/// </summary>
		public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
		{
			IPermissionEntity oldEntity = (IPermissionEntity)OldEntity;
			IPermissionEntity targetEntity = (IPermissionEntity)TargetEntity;
			ReplicatorWebEntity replicatorWebEntity = null;
			ISecurableObject securableObject = null;
			if (TargetEntity.ParentEntity is ReplicatorListItemEntity)
			{
				replicatorWebEntity = ((ReplicatorListItemEntity)TargetEntity.ParentEntity).ParentList.ParentWeb;
				securableObject = ((ReplicatorListItemEntity)TargetEntity.ParentEntity).GetSPListItem();
			}
			else if (!(TargetEntity.ParentEntity is ReplicatorListEntity))
			{
				if (!(TargetEntity.ParentEntity is IWebEntity))
				{
					string name = string.Empty;
					if (TargetEntity.ParentEntity != null)
					{
						name = TargetEntity.ParentEntity.GetType().Name;
					}
					ReplicatorException.ThrowException(ResourceText.GetString("INVALID_PARENT_ENTITY", new object[] { name, typeof(Brabefen.Replicator.Entities.ReplicatorPermissionEntity).Name }), false);
				}
				else
				{
					replicatorWebEntity = (ReplicatorWebEntity)TargetEntity.ParentEntity;
					securableObject = replicatorWebEntity.GetSPWeb();
				}
			}
			else
			{
				replicatorWebEntity = ((ReplicatorListEntity)TargetEntity.ParentEntity).ParentWeb;
				securableObject = ((ReplicatorListEntity)TargetEntity.ParentEntity).GetSPList();
			}
			SPPrincipal platformEntity = (SPPrincipal)((IPlatformEntity)targetEntity.Member).PlatformEntity;
			// Removal is done on the item, list or web that holds the assignment, and only when it
			// holds its own; an inheriting object is left unchanged.
			if (securableObject.HasUniqueRoleAssignments)
			{
				securableObject.RoleAssignments.Remove(platformEntity);
			}
		}

		/// <summary>
		/// Requires OperationHost. The order is: Unlock, then lock this member's permission events
		/// with IgnoreEvent false, then queue the event in the WebEvents group.
		/// </summary>
		public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
		{
			if (base.OperationHost == null)
			{
				ReplicatorException.ThrowException(ResourceText.GetString("OPERATION_HOST_NOT_SET", new object[] { base.GetType().Name }), false);
			}
			base.OperationHost.Unlock();
			// The target's parent is passed as the web and cast to ReplicatorWebEntity in
			// lockEntity, so only web parents reach AddEvent.
			this.lockEntity(EventId, TargetEntity.ParentEntity, OldEntity, TargetEntity, false, ForceAdd);
			base.OperationHost.AddEvent(OldEntity, TargetEntity, EventGroupIds.WebEvents, EventId, string.Empty, ForceAdd, QueueSetName, ClassificationId);
		}

		/// <summary>
		/// All outputs start as null. The parent kind sets ParentSite and SecurityRoot: the
		/// SPListItem, SPList or SPWeb. The member is then looked up on that site through
		/// GroupOperations or UserOperations, with the same entity passed as old and new.
		/// RolePrinciple is set only when that lookup succeeds, so callers test it or RoleMember
		/// before using the principal.
		/// </summary>
		private void getContext(IEntity ParentEntity, IPermissionEntity Permission, out ReplicatorSiteEntity ParentSite, out ISecurableObject SecurityRoot, out IEntity RoleMember, out SPPrincipal RolePrinciple)
		{
			ParentSite = null;
			SecurityRoot = null;
			RoleMember = null;
			RolePrinciple = null;
			if (ParentEntity is ReplicatorListItemEntity)
			{
				ReplicatorListItemEntity parentEntity = (ReplicatorListItemEntity)ParentEntity;
				SPListItem sPListItem = parentEntity.GetSPListItem();
				ParentSite = parentEntity.ParentList.ParentWeb.ParentSite;
				SecurityRoot = sPListItem;
			}
			else if (ParentEntity is ReplicatorListEntity)
			{
				ReplicatorListEntity replicatorListEntity = (ReplicatorListEntity)ParentEntity;
				SPList sPList = replicatorListEntity.GetSPList();
				ParentSite = replicatorListEntity.ParentWeb.ParentSite;
				SecurityRoot = sPList;
			}
			else if (!(ParentEntity is IWebEntity))
			{
				// Web parents are matched by IWebEntity but cast to ReplicatorWebEntity below.
				ReplicatorException.ThrowException(ResourceText.GetString("INVALID_PARENT_ENTITY", new object[] { ParentEntity.GetType().Name, typeof(Brabefen.Replicator.Entities.ReplicatorPermissionEntity).Name }), false);
			}
			else
			{
				ReplicatorWebEntity parentWeb = (ReplicatorWebEntity)ParentEntity;
				ParentSite = parentWeb.ParentSite;
				SecurityRoot = ((ReplicatorWebEntity)ParentEntity).GetSPWeb();
			}
			if (Permission.Member != null)
			{
				if (!(Permission.Member is IUserEntity))
				{
					GroupOperations groupOperation = new GroupOperations(base.OperationHost);
					RoleMember = (ReplicatorGroupEntity)groupOperation.FindEntity(ParentSite, Permission.Member, Permission.Member);
					if (RoleMember != null)
					{
						RolePrinciple = ((ReplicatorGroupEntity)RoleMember).GetSPGroup();
					}
				}
				else
				{
					UserOperations userOperation = new UserOperations(base.OperationHost);
					RoleMember = (ReplicatorUserEntity)userOperation.FindEntity(ParentSite, Permission.Member, Permission.Member);
					if (RoleMember != null)
					{
						RolePrinciple = ((ReplicatorUserEntity)RoleMember).GetSPUser();
					}
				}
			}
		}
	}
}
