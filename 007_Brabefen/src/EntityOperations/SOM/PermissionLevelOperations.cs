/*
 * Mirrors SharePoint permission levels (role definitions) from a source web onto a target web for
 * the replicator's operation pipeline. FindEntity and FillEntity locate and describe a level on
 * the target, and CreateEntity, UpdateEntity and DeleteEntity change it. Before each change, they
 * first make the target web's inheritance of role definitions match the source's Inherited flag.
 * Before any change to the target, every affected definition is locked through OperationHost under
 * its add, update and delete events, using the name for add and the Id for update and delete.
 * UpdateEntity also syncs the level's members through PermissionOperations: it adds the listed
 * users and groups and removes bindings for everyone else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    /// Operations for a permission-level entity whose parent must be a ReplicatorWebEntity, and
    /// whose platform object is an SPRoleDefinition on that web.
    /// </summary>
    public class PermissionLevelOperations : OperationBase
    {
        /// <summary>
        /// Matches on a positive Id or on the name, so an Id of zero or less falls back to the name
        /// alone. For example, with old Id 7 and name "Reviewers", a target definition with Id 7 is
        /// returned even if it was renamed; if no Id 7 exists, a definition named "Reviewers" is
        /// returned instead. Returns null when nothing matches or SharePoint throws SPException;
        /// the result is filled only to the Ids level.
        /// </summary>
        public override Entities.IEntity FindEntity(Entities.IEntity ParentEntity, Entities.IEntity OldEntity, Entities.IEntity NewEntity)
        {
            Replicator.Entities.ReplicatorWebEntity web = ParentEntity as Replicator.Entities.ReplicatorWebEntity;
            Entities.IPermissionLevelEntity oldPermission = OldEntity as Entities.IPermissionLevelEntity;
            Entities.IPermissionLevelEntity realEntity = null;

            try
            {
                SPRoleDefinition permLevel = null;

                bool found = false;
                // This first pass only decides whether any match exists, so a missing level never
                // reaches the indexer or GetById below.
                foreach (SPRoleDefinition roleDef in web.GetSPWeb().RoleDefinitions)
                {
                    if ((oldPermission.Id > 0 && roleDef.Id == oldPermission.Id) || roleDef.Name == oldPermission.EntityName)
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    // Once a match exists, a positive Id present on the target is preferred over the
                    // name, so a level renamed on the source is still found on the target by its Id.
                    if (oldPermission.Id > 0 && web.GetSPWeb().RoleDefinitions.Cast<SPRoleDefinition>().Any(r => r.Id == oldPermission.Id))
                    {
                        permLevel = web.GetSPWeb().RoleDefinitions.GetById(oldPermission.Id);
                    }
                    else
                    {
                        permLevel = web.GetSPWeb().RoleDefinitions[oldPermission.EntityName];
                    }

                    // The name is taken from the target definition, not from the old entity, so a
                    // match found by Id carries the target's current name into FillEntity.
                    realEntity = new Replicator.Entities.ReplicatorPermissionLevelEntity();
                    realEntity.ParentEntity = ParentEntity;
                    realEntity.EntityName = permLevel.Name;
                    realEntity.PlatformEntity = permLevel;
                    FillEntity(realEntity, Entities.EntityFillLevel.Ids, Entities.ContentEntityFillLevel.None, string.Empty);
                }
            }
            // EntityName or Id does not exist, so return null
            catch (SPException) { }

            return realEntity;
        }

        /// <summary>
        /// Looks the definition up by name when one is set and by Id otherwise, then writes the
        /// target's canonical name and Id back onto the entity. Inherited reflects the whole web,
        /// not the single level: it is true whenever the web shares its parent's role definitions.
        /// A missing name or Id leaves the entity unchanged, because the SPException is swallowed.
        /// </summary>
        public override void FillEntity(Entities.IEntity Entity, Entities.EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {
            Replicator.Entities.ReplicatorWebEntity web = Entity.ParentEntity as Replicator.Entities.ReplicatorWebEntity;
            Entities.IPermissionLevelEntity permission = Entity as Entities.IPermissionLevelEntity;

            try
            {
                SPRoleDefinition roleDef = null;

                if (!string.IsNullOrEmpty(permission.EntityName))
                {
                    roleDef = web.GetSPWeb().RoleDefinitions[permission.EntityName];
                }
                else
                {
                    roleDef = web.GetSPWeb().RoleDefinitions.GetById(permission.Id);
                }

                permission.EntityName = roleDef.Name;
                permission.Id = roleDef.Id;
                permission.Inherited = !web.GetSPWeb().HasUniqueRoleDefinitions;

                // Description, order and the base-permission mask are read only at content fill
                // levels; at the Ids level the entity carries just name, Id and Inherited.
                if (OperationBase.TestFillContents(FillLevel))
                {
                    permission.Description = roleDef.Description;
                    permission.Order = roleDef.Order;
                    // The SPBasePermissions flags are stored as a raw ulong. CreateEntity and
                    // UpdateEntity cast them back unchanged.
                    permission.Permissions = (ulong)roleDef.BasePermissions;
                }
            }
            // EntityName or Id does not exist, do nothing
            catch (SPException) { }
        }

        /// <summary>
        /// Permission levels never report a conflict, so a change is applied regardless of the
        /// target's state.
        /// </summary>
        public override bool CheckForConflict(int EventId, Entities.IEntity OldEntity, Entities.IEntity NewEntity, Entities.IEntity ParentEntity, Entities.IEntity Entity)
        {
            return false;
        }

        public override void LockEntity(int EventId, Entities.IEntity ParentEntity, Entities.IEntity OldEntity, Entities.IEntity NewEntity, Entities.IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
            this.lockEntity(ParentEntity, OldEntity, TargetEntity, true, ForceAdded);
        }

        /// <summary>
        /// When a target entity is given, its name and Id are used, because they identify the
        /// definition as it exists on the target web. Otherwise the old source entity's values are
        /// used. The add lock is keyed by name because a new definition has no target Id yet.
        /// </summary>
        private void lockEntity(Entities.IEntity ParentEntity, Entities.IEntity OldEntity, Entities.IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
            Replicator.Entities.ReplicatorWebEntity web = ParentEntity as Replicator.Entities.ReplicatorWebEntity;
            Entities.IPermissionLevelEntity permission = OldEntity as Entities.IPermissionLevelEntity;
            Entities.IPermissionLevelEntity targetPermission = TargetEntity as Entities.IPermissionLevelEntity;

            string permissionName = string.Empty;
            string permissionId = string.Empty;

            if (targetPermission == null)
            {
                permissionName = permission.EntityName;
                permissionId = permission.Id.ToString();
            }
            else
            {
                permissionName = targetPermission.EntityName;
                permissionId = targetPermission.Id.ToString();
            }

            OperationHost.LockEntity((int)EventIds.WebEvents.WebPermissionLevelAdd, web.EntityId, permissionName, IgnoreEvent, ForceAdded);
            OperationHost.LockEntity((int)EventIds.WebEvents.WebPermissionLevelUpdate, web.EntityId, permissionId, IgnoreEvent, ForceAdded);
            OperationHost.LockEntity((int)EventIds.WebEvents.WebPermissionLevelDelete, web.EntityId, permissionId, IgnoreEvent, ForceAdded);
        }

        /// <summary>
        /// Three stages, each tried only if the previous one found nothing. First, a non-root
        /// target that has its own definitions is reset to inherit when the source level is
        /// inherited. Second, a target that inherits is made unique by copying its parent's
        /// definitions. Finally, a brand-new definition is added. A FindEntity after each of the
        /// first two stages returns the level if that stage already produced it.
        /// </summary>
        public override Entities.IEntity CreateEntity(Entities.IEntity OldEntity, Entities.IEntity NewEntity, Entities.IEntity ParentEntity)
        {
            Replicator.Entities.ReplicatorWebEntity web = ParentEntity as Replicator.Entities.ReplicatorWebEntity;
            Entities.IPermissionLevelEntity newPermission = NewEntity as Entities.IPermissionLevelEntity;
            Entities.IPermissionLevelEntity realEntity = null;

            // The root web has no parent to inherit from, so the reset is skipped there, and the
            // code falls through to creating the level on the root.
            if (newPermission.Inherited
                && web.GetSPWeb().HasUniqueRoleDefinitions
                && (!web.GetSPWeb().IsRootWeb))
            {
                this.resetRoleInheritance(web);

                realEntity = FindEntity(web, OldEntity, NewEntity) as Entities.IPermissionLevelEntity;
            }

            if (realEntity == null)
            {
                // Breaking inheritance copies the parent's definitions, so the level may already
                // exist afterwards and must not be added twice.
                if (!web.GetSPWeb().HasUniqueRoleDefinitions)
                {
                    breakRoleDefinitionInheritance(web);

                    realEntity = FindEntity(web, OldEntity, NewEntity) as Entities.IPermissionLevelEntity;
                }

                if (realEntity == null)
                {
                    SPRoleDefinition roleDef = new SPRoleDefinition();
                    roleDef.Name = newPermission.EntityName;
                    roleDef.Description = newPermission.Description;
                    roleDef.Order = newPermission.Order;
                    roleDef.BasePermissions = (SPBasePermissions)newPermission.Permissions;

                    web.GetSPWeb().RoleDefinitions.Add(roleDef);
                    // The definition is read back by name after Add so that realEntity gets the Id
                    // SharePoint assigned. The in-memory roleDef built above has none.
                    roleDef = web.GetSPWeb().RoleDefinitions[roleDef.Name];

                    realEntity = new Replicator.Entities.ReplicatorPermissionLevelEntity();
                    realEntity.ParentEntity = web;
                    realEntity.EntityName = newPermission.EntityName;
                    (realEntity as Replicator.Entities.ReplicatorPermissionLevelEntity).Id = roleDef.Id;

                    // The locks for the new definition are registered after it exists, so the
                    // update and delete locks carry the target's real Id rather than the source's.
                    OperationHost.Unlock();

                    lockEntity(ParentEntity, OldEntity, realEntity, true, false);
                }
            }

            return realEntity;
        }

        /// <summary>
        /// Each current definition is locked under its name and Id before the copy, so that
        /// breaking inheritance does not surface the copied definitions as new changes.
        /// BreakInheritance(true, true) copies the parent's role definitions and keeps the existing
        /// role assignments.
        /// </summary>
        private void breakRoleDefinitionInheritance(Replicator.Entities.ReplicatorWebEntity parentWeb)
        {
            foreach (SPRoleDefinition roleDef in parentWeb.GetSPWeb().RoleDefinitions)
            {
                Entities.IPermissionLevelEntity newEntity = new Replicator.Entities.ReplicatorPermissionLevelEntity();
                newEntity.ParentEntity = parentWeb;
                newEntity.EntityName = roleDef.Name;
                (newEntity as Replicator.Entities.ReplicatorPermissionLevelEntity).Id = roleDef.Id;

                lockEntity(parentWeb, null, newEntity, true, false);
            }

            parentWeb.GetSPWeb().RoleDefinitions.BreakInheritance(true, true);
        }

        /// <summary>
        /// Inheritance is reset only on a non-root web. On the root web nothing is locked or
        /// changed.
        /// </summary>
        private void resetRoleInheritance(Replicator.Entities.ReplicatorWebEntity parentWeb)
        {
            if (!parentWeb.GetSPWeb().IsRootWeb)
            {
                foreach (SPRoleDefinition roleDef in parentWeb.GetSPWeb().RoleDefinitions)
                {
                    Entities.IPermissionLevelEntity newEntity = new Replicator.Entities.ReplicatorPermissionLevelEntity();
                    newEntity.ParentEntity = parentWeb;
                    newEntity.EntityName = roleDef.Name;
                    (newEntity as Replicator.Entities.ReplicatorPermissionLevelEntity).Id = roleDef.Id;

                    lockEntity(parentWeb, null, newEntity, true, false);
                }

                // Every definition the web had before the reset was locked in the loop above, so
                // definitions dropped by the reset are covered as well.
                parentWeb.GetSPWeb().ResetRoleInheritance();
            }
        }

        /// <summary>
        /// Returns the target entity after any re-find or create. On the inherited path it can come
        /// back null if the reset removed the level. Membership sync runs only when the new entity
        /// has a non-null Users or Groups array.
        /// </summary>
        public override Entities.IEntity UpdateEntity(Entities.IEntity OldEntity, Entities.IEntity NewEntity, Entities.IEntity TargetEntity, bool IsNew)
        {
            Replicator.Entities.ReplicatorWebEntity web = TargetEntity.ParentEntity as Replicator.Entities.ReplicatorWebEntity;

            Entities.IPermissionLevelEntity permission = NewEntity as Entities.IPermissionLevelEntity;
            Entities.IPermissionLevelEntity targetPermission = TargetEntity as Entities.IPermissionLevelEntity;
          

            SPRoleDefinition roleDef = null;

            if (permission.Inherited)
            {
                // The definition is read by name before the reset, so roleDef refers to the object
                // obtained then. The membership sync below uses that object's name and type.
                roleDef = web.GetSPWeb().RoleDefinitions[targetPermission.EntityName];

                if (web.GetSPWeb().HasUniqueRoleDefinitions)
                {
                    this.resetRoleInheritance(web);
                    targetPermission = FindEntity(web, OldEntity, NewEntity) as Entities.IPermissionLevelEntity;
                }
            }
            else
            {

                // Before the edit, a web that inherits is given its own copy of the definitions,
                // because inherited definitions cannot be edited on the child. The level is then
                // re-found among the copies, or created if the copy lacked it.
                if (!web.GetSPWeb().HasUniqueRoleDefinitions)
                {
                    this.breakRoleDefinitionInheritance(web);

                    targetPermission = FindEntity(web, OldEntity, NewEntity) as Entities.IPermissionLevelEntity;

                    if (targetPermission == null)
                    {
                        targetPermission = CreateEntity(OldEntity, NewEntity, web) as Entities.IPermissionLevelEntity;
                    }
                }

                // The definition is fetched by the target's current name and then renamed to the
                // source name, so a rename on the source carries over. For example, target
                // "Reviewers" becomes "Approvers" here.
                roleDef = web.GetSPWeb().RoleDefinitions[targetPermission.EntityName];
                roleDef.Name = permission.EntityName;
                roleDef.Description = permission.Description;
                roleDef.Order = permission.Order;
                roleDef.BasePermissions = (SPBasePermissions)permission.Permissions;
                roleDef.Update();
            }

            // Guest definitions are skipped for membership sync. So is an inherited level whose
            // name lookup returned null.
            if ((roleDef != null) && (roleDef.Type != SPRoleType.Guest))
            {
                // An empty array still enters this block and contributes no members. For example,
                // Users empty and Groups null removes every principal bound to this level in the
                // removal pass below.
                if ((permission as Replicator.Entities.ReplicatorPermissionLevelEntity).Users != null || (permission as Replicator.Entities.ReplicatorPermissionLevelEntity).Groups != null)
                {
                    PermissionOperations permOps = new PermissionOperations(this.OperationHost);
                    List<string> newMembers = new List<string>();

                    if ((permission as Replicator.Entities.ReplicatorPermissionLevelEntity).Users != null && (permission as Replicator.Entities.ReplicatorPermissionLevelEntity).Users.Length > 0)
                    {
                        foreach (Replicator.Entities.ReplicatorUserEntity user in (permission as Replicator.Entities.ReplicatorPermissionLevelEntity).Users)
                        {
                            Entities.IPermissionEntity newPermission = new Replicator.Entities.ReplicatorPermissionEntity();
                            // Users are resolved on the target web, but groups are resolved at
                            // site-collection level through ParentSite. Principals that cannot be
                            // resolved are only traced and are later treated as non-members.
                            newPermission.Member = ExtensionMethods.FindUser(user, this.OperationHost, web, false, false, false, false);
                            if (newPermission.Member != null)
                            {
                                newPermission.EntityName = user.EntityName;
                                createPermission(web, permission, permOps, newPermission);
                                if (newPermission.Member != null)
                                {
                                    // Keys are prefixed with USER: or GROUP: so that a user and a
                                    // group sharing the same numeric ID are not confused. The
                                    // removal pass builds keys in exactly the same format.
                                    newMembers.Add(string.Format("USER:{0}", (newPermission.Member as Replicator.Entities.ReplicatorUserEntity).Id));
                                }
                            }
                            else if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution(string.Format("PermissionLevelOperations::UpdateEntity"), string.Format("Failed to add user to permission level. User does not exist: {0}", user.EntityName));
                            }
                        }
                    }

                    if ((permission as Replicator.Entities.ReplicatorPermissionLevelEntity).Groups != null && (permission as Replicator.Entities.ReplicatorPermissionLevelEntity).Groups.Length > 0)
                    {
                        foreach (Replicator.Entities.ReplicatorGroupEntity group in (permission as Replicator.Entities.ReplicatorPermissionLevelEntity).Groups)
                        {
                            Entities.IPermissionEntity newPermission = new Replicator.Entities.ReplicatorPermissionEntity();
							
                            newPermission.Member = ExtensionMethods.FindGroup(group, OperationHost, web.ParentSite, false, false);

                            if (newPermission.Member != null)
                            {
                                newPermission.EntityName = group.EntityName;
                                createPermission(web, permission, permOps, newPermission);
                                if (newPermission.Member != null)
                                {
                                    newMembers.Add(string.Format("GROUP:{0}", (newPermission.Member as Replicator.Entities.ReplicatorGroupEntity).Id));
                                }
                            }
                            else if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution(string.Format("PermissionLevelOperations::UpdateEntity"), string.Format("Failed to add group to permission level. Group does not exist: {0}", group.EntityName));
                            }
                        }
                    }

                    List<SPRoleAssignment> removals = new List<SPRoleAssignment>();
                    // Any principal bound to this level whose key is not in newMembers loses the
                    // binding. If that binding is the principal's only one, the whole assignment
                    // is removed. For example, a principal holding Read plus this level keeps Read
                    // and loses only this level. A principal holding only this level is removed
                    // entirely.
                    foreach (SPRoleAssignment assignment in web.GetSPWeb().RoleAssignments)
                    {
                        string principalId = null;
                        if (assignment.Member is SPUser)
                        {
                            principalId = string.Format("USER:{0}", assignment.Member.ID);
                        }
                        else
                        {
                            principalId = string.Format("GROUP:{0}", assignment.Member.ID);
                        }

                        bool remAssignment = false;
                        foreach (SPRoleDefinition assignRoleDef in assignment.RoleDefinitionBindings)
                        {
                            if (assignRoleDef.Name == roleDef.Name)
                            {
                                remAssignment = !newMembers.Contains(principalId);
                                break;
                            }
                        }

                        if (remAssignment)
                        {
                            if (assignment.RoleDefinitionBindings.Count == 1)
                            {
                                // Whole-assignment removals are collected and applied after the
                                // loop, so RoleAssignments is not modified while it is being
                                // enumerated.
                                removals.Add(assignment);
                            }
                            else if (assignment.RoleDefinitionBindings.Count > 1)
                            {
                                assignment.RoleDefinitionBindings.Remove(roleDef);
                                assignment.Update();
                            }
                        }
                    }

                    foreach (SPRoleAssignment ra in removals)
                    {
                        Entities.IPermissionEntity existingPerm = new Replicator.Entities.ReplicatorPermissionEntity();
                        existingPerm.ParentEntity = web;
                        existingPerm.PlatformEntity = ra;
                        // The assignment is filled and locked through PermissionOperations before
                        // removal, with the same event id of -1 that createPermission uses for its
                        // locks.
                        permOps.FillEntity(existingPerm, Entities.EntityFillLevel.Ids);
                        permOps.LockEntity(-1, web, existingPerm, existingPerm, existingPerm, true, false);
                        web.GetSPWeb().RoleAssignments.Remove(ra.Member);
                    }
                }
            }
            return targetPermission;
        }

        /// <summary>
        /// Grants this level to one member on the web. If the member has no assignment yet, one is
        /// created. Otherwise, the level is added to the member's existing level names, which are
        /// kept in their original order. For example, existing ["Read"] plus "Approvers" gives
        /// ["Read", "Approvers"]; if "Approvers" is already present, the list is unchanged.
        /// </summary>
        private static void createPermission(Replicator.Entities.ReplicatorWebEntity parentWeb, Entities.IPermissionLevelEntity newPermssionLevel, PermissionOperations permissionsOps, Entities.IPermissionEntity userPerm)
        {
            userPerm.ParentEntity = parentWeb;
            userPerm.PermissionNames = new string[] { newPermssionLevel.EntityName };

            if (userPerm.Member != null)
            {
                Entities.IPermissionEntity existingPerm = (Entities.IPermissionEntity)permissionsOps.FindEntity(parentWeb, userPerm, userPerm);
                // The lock is taken after the lookup but before any create or update, using the
                // member entity itself as the lock's old entity and no target entity.
                permissionsOps.LockEntity(-1, parentWeb, userPerm, userPerm, null, true, false);

                if (existingPerm == null)
                {
                    existingPerm = (Entities.IPermissionEntity)permissionsOps.CreateEntity(userPerm, userPerm, parentWeb);
                }
                else
                {
                    // The existing assignment is filled to full contents so that its current
                    // PermissionNames are known; without them, the update below would replace them
                    // instead of adding to them.
                    permissionsOps.FillEntity(existingPerm, Entities.EntityFillLevel.Contents, Entities.ContentEntityFillLevel.Full, string.Empty);

                    if (existingPerm.PermissionNames != null)
                    {
                        List<string> permissionNameList = new List<string>(existingPerm.PermissionNames);

                        if (userPerm.PermissionNames != null)
                        {
                            foreach (string name in userPerm.PermissionNames)
                            {
                                if (!permissionNameList.Contains(name))
                                {
                                    permissionNameList.Add(name);
                                }
                            }
                        }

                        // If the existing assignment had an empty name list, the merged list still
                        // holds this level, so userPerm keeps at least that name.
                        if (permissionNameList.Count > 0)
                        {
                            userPerm.PermissionNames = permissionNameList.ToArray();
                        }
                    }
                }

                // This runs after a create as well, so a freshly created assignment also receives
                // an update, with itself as the target.
                if (existingPerm != null)
                {
                    permissionsOps.UpdateEntity(userPerm, userPerm, existingPerm, false);
                }
            }
        }

        /// <summary>
        /// An inherited source level is handled by resetting the non-root target to inherit, not by
        /// deleting anything. A level with its own definition is deleted by the target's name,
        /// after the target web has been given its own copy of the definitions. A missing name is
        /// ignored, because the SPException is swallowed.
        /// </summary>
        public override void DeleteEntity(Entities.IEntity OldEntity, Entities.IEntity TargetEntity)
        {
            Replicator.Entities.ReplicatorWebEntity web = TargetEntity.ParentEntity as Replicator.Entities.ReplicatorWebEntity;

            Entities.IPermissionLevelEntity permission = OldEntity as Entities.IPermissionLevelEntity;
            Entities.IPermissionLevelEntity targetPermission = TargetEntity as Entities.IPermissionLevelEntity;

            if (permission.Inherited)
            {
                if (web.GetSPWeb().HasUniqueRoleDefinitions)
                {
                    this.resetRoleInheritance(web);
                }
            }
            else
            {
                if (!web.GetSPWeb().HasUniqueRoleDefinitions)
                {
                    this.breakRoleDefinitionInheritance(web);
                }

                try
                {
                    web.GetSPWeb().RoleDefinitions.Delete(targetPermission.EntityName);
                }
                catch (SPException) { }
            }
        }

        /// <summary>
        /// Locks the level with IgnoreEvent set to false, unlike the lock paths inside this class.
        /// It then queues the event in the web event group under the old entity's name, along with
        /// the queue set and classification passed in.
        /// </summary>
        public override void CascadeEntity(int EventId, Entities.IEntity OldEntity, Entities.IEntity NewEntity, Entities.IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
        {
            OperationHost.Unlock();

            this.lockEntity(TargetEntity.ParentEntity, OldEntity, TargetEntity, false, ForceAdd);

            OperationHost.AddEvent(
                OldEntity,
                TargetEntity,
                global::Lorvevex.Replicator.EventGroupIds.WebEvents,
                EventId,
                OldEntity.EntityName,
                ForceAdd,
                QueueSetName,
                ClassificationId);
        }
    }
}
