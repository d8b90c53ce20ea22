/*
 * Maps replicator group entities onto SharePoint site groups held by the root web of a site
 * collection. It finds, fills, creates, updates and deletes those groups, and registers their
 * locks and cascaded events with the OperationHost. FindEntity is the common lookup: it prefers an
 * SPGroup already attached to the old entity, then searches by the old name and then by the new
 * name. CreateEntity and the cascade path both end by calling lockEntity, so the same set of lock
 * keys is registered either way. GetSite accepts either a site entity or a web entity as the
 * parent.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Brabefen.Entities;
using Brabefen.EntityOperations.Interfaces;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;

#pragma warning disable SPConstraint

namespace Brabefen.EntityOperations.SOM
{
	public class GroupOperations : OperationBase
	{

		#region Constructors

		public GroupOperations()
		{ }

		/// <summary>
		/// Passes the host to the base class; lockEntity and CascadeEntity call
		/// ReplicatorException.ThrowException when OperationHost is null, so a host is needed
		/// before either one runs.
		/// </summary>
		public GroupOperations(Brabefen.Connections.IEntityOperationHost OperationHost)
			: base(OperationHost)
		{ }

		#endregion

		#region IEntityOperation Members

		/// <summary>
		/// OldEntity must be non-null, because its GetSPGroup is read first; NewEntity may be null,
		/// and then only the old name is searched. An SPException during the lookup is swallowed
		/// and the method returns null.
		/// </summary>
		public override Brabefen.Entities.IEntity FindEntity(Brabefen.Entities.IEntity ParentEntity, Brabefen.Entities.IEntity OldEntity, Brabefen.Entities.IEntity NewEntity)
		{
			ReplicatorSiteEntity site = GetSite(ParentEntity);
			ReplicatorWebEntity rootWeb = new ReplicatorWebEntity();
			// A fresh root web wrapper is built from SPSite.RootWeb because site groups are
			// resolved through that web's SiteGroups collection.
			rootWeb.SetSPWeb(site, site.GetSPSite().RootWeb);
			ReplicatorGroupEntity old = (ReplicatorGroupEntity)OldEntity;
			ReplicatorGroupEntity newGroupEntity = (ReplicatorGroupEntity)NewEntity;
			ReplicatorGroupEntity foundGroup = null;

			try
			{
				// An SPGroup already bound to the old entity wins outright, with no name lookup.
				if (old.GetSPGroup() != null)
				{

					foundGroup = new ReplicatorGroupEntity();
					foundGroup.SetSPGroup(site, old.GetSPGroup());
				}
				// This covers a rename: a group not found under its old name is searched again
				// under the new name.
				if (foundGroup == null)
				{
					SPGroup group = findGroupByName(rootWeb, old.EntityName);
					//if null, try to look under the new name
					if (group == null && newGroupEntity != null)
						group = findGroupByName(rootWeb, newGroupEntity.EntityName);

					if (group != null)
					{
						foundGroup = new ReplicatorGroupEntity();
						foundGroup.SetSPGroup(site, group);
					}
				}
			}
			catch (SPException)
			{ }


			return foundGroup;
		}

		/// <summary>
		/// The fill levels are stored before any SharePoint access, so they are recorded even when
		/// the SPException catch below leaves the other fields unfilled.
		/// </summary>
		public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
		{
			Entity.FillLevel = FillLevel;
			Entity.ContentFillLevel = EntityCustomFillLevelFlag;

			ReplicatorSiteEntity parent = (ReplicatorSiteEntity)Entity.ParentEntity;
			ReplicatorWebEntity rootWeb = new ReplicatorWebEntity();
			rootWeb.SetSPWeb(parent, parent.GetSPSite().RootWeb);
			ReplicatorGroupEntity group = (ReplicatorGroupEntity)Entity;
			try
			{
				SPGroup newGroup = null;
				// The platform object takes priority; only when none is attached is the group
				// looked up by EntityName in the root web's SiteGroups.
				if (group.PlatformEntity != null)
				{
					newGroup = (SPGroup)group.PlatformEntity;
				}
				if (newGroup == null && !String.IsNullOrEmpty(group.EntityName))
				{
					newGroup = rootWeb.GetSPWeb().SiteGroups[group.EntityName];
				}
				group.EntityName = newGroup.Name;

				// Below this point, data beyond the name is copied only when TestFillContents
				// accepts the requested fill level.
				if (TestFillContents(FillLevel))
				{
					// On WSS30 the group Name is kept; on other versions EntityName becomes the
					// LoginName property, read through WSSVersionHelper.GetPropertyValue.
					if (Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
					{
						group.EntityName = newGroup.Name;
					}
					else
					{
						group.EntityName = Brabefen.Replicator.Utilities.WSSVersionHelper.GetPropertyValue<string>(newGroup, "LoginName");
					}
					group.Description = newGroup.Description;
					group.MembersOnlyView = newGroup.OnlyAllowMembersViewMembership;
					group.MembersEdit = newGroup.AllowMembersEditMembership;
					group.AllowRequests = newGroup.AllowRequestToJoinLeave;
					group.AutoAccept = newGroup.AutoAcceptRequestToJoinLeave;

					// The owner may be a user or another group and is wrapped in the matching
					// entity type; any other owner type leaves group.Owner unchanged.
					if (newGroup.Owner is SPUser)
					{
						group.Owner = new ReplicatorUserEntity();
						((ReplicatorUserEntity)group.Owner).SetSPUser(rootWeb.ParentSite, (SPUser)newGroup.Owner);
					}
					else if (newGroup.Owner is SPGroup)
					{
						group.Owner = new ReplicatorGroupEntity();
						((ReplicatorGroupEntity)group.Owner).SetSPGroup(rootWeb.ParentSite, (SPGroup)newGroup.Owner);
					}

					//Try to fetch the group's 'About Me' field.
					if (newGroup.ParentWeb.SiteUserInfoList != null)
					{
						// The About Me text is read from the Notes field of the site user info
						// list item whose ID equals the group ID; a null value is stored as an
						// empty string.
						SPFieldMultiLineText fld = (SPFieldMultiLineText)newGroup.ParentWeb.SiteUserInfoList.Fields[SPBuiltInFieldId.Notes];
						SPListItem item = newGroup.ParentWeb.SiteUserInfoList.GetItemById(newGroup.ID);
						if (fld != null && item != null)
						{
							object aboutMe = item[fld.InternalName];
							group.AboutMe = (string)(item[fld.InternalName] ?? string.Empty);
						}
					}

					// Each member's logon name is denormalized for the host connection. Users is
					// assigned only when the group has at least one member, so for an empty group
					// it keeps its earlier value.
					List<ReplicatorUserEntity> users = new List<ReplicatorUserEntity>();
					foreach (SPUser user in newGroup.Users)
					{
						ReplicatorUserEntity newUser = new ReplicatorUserEntity();
						newUser.SetSPUser(rootWeb.ParentSite, user);

						UserOperations.DenormalizeLogonName(newUser, OperationHost.Connection);	
				
						users.Add(newUser);
					}
					if (users.Count > 0)
						group.Users = users.ToArray();
				}
			}
			catch (SPException)
			{
			}
		}

		/// <summary>
		/// Groups never report a conflict.
		/// </summary>
		public override bool CheckForConflict(int EventId, Brabefen.Entities.IEntity OldEntity, Brabefen.Entities.IEntity NewEntity, Brabefen.Entities.IEntity ParentEntity, Brabefen.Entities.IEntity Entity)
		{
			return false;
		}

		/// <summary>
		/// IgnoreEvent is always passed on as true here, whatever the caller supplied.
		/// </summary>
		public override void LockEntity(int EventId, Brabefen.Entities.IEntity ParentEntity, Brabefen.Entities.IEntity OldEntity, Brabefen.Entities.IEntity NewEntity, Brabefen.Entities.IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
		{
			lockEntity(ParentEntity, OldEntity, NewEntity, TargetEntity, true, ForceAdded);
		}

		/// <summary>
		/// When TargetEntity is null, only the old entity's name is locked, so OldEntity must be
		/// set in that case. When a target is given, the old and new names are also locked as
		/// SiteGroup events, so that events raised under either name of a rename are covered.
		/// </summary>
		private void lockEntity(Brabefen.Entities.IEntity ParentEntity, Brabefen.Entities.IEntity OldEntity, Brabefen.Entities.IEntity NewEntity, Brabefen.Entities.IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
		{

			if (OperationHost == null)
			{
				Replicator.ReplicatorException.ThrowException(Utilities.ResourceText.GetString("OPERATION_HOST_NOT_SET", typeof(GroupOperations).Name), false);
			}

			ReplicatorSiteEntity siteEntity = GetSite(ParentEntity);
			ReplicatorWebEntity rootWeb = (ReplicatorWebEntity)siteEntity.RootWeb;
			ReplicatorGroupEntity old = (ReplicatorGroupEntity)OldEntity;
			ReplicatorGroupEntity groupEntity = (ReplicatorGroupEntity)TargetEntity;
			string entityName = string.Empty;

			if (groupEntity == null)
			{
				entityName = old.EntityName;
			}
			else
			{
				entityName = groupEntity.EntityName;
				if (OldEntity != null)
					OperationHost.LockEntity((int)SharePointEventTypes.SiteGroup, siteEntity.EntityId, OldEntity.EntityName, IgnoreEvent, ForceAdded);
				if (NewEntity != null)
					OperationHost.LockEntity((int)SharePointEventTypes.SiteGroup, siteEntity.EntityId, NewEntity.EntityName, IgnoreEvent, ForceAdded);
			}

			// All three locks are keyed on the site's EntityId plus the group name.
			OperationHost.LockEntity((int)SharePointConflictDependencies.SiteGroup, siteEntity.EntityId, entityName, IgnoreEvent, ForceAdded);
			OperationHost.LockEntity((int)SharePointEventTypes.SiteGroup, siteEntity.EntityId, entityName, IgnoreEvent, ForceAdded);
			OperationHost.LockEntity((int)SharePointConflictDependencies.GroupUsers, siteEntity.EntityId, entityName, IgnoreEvent, ForceAdded);

			WebOperations webOperations = new WebOperations(OperationHost);
			// The root web is passed as the old, new and target entity, with its own parent as the
			// parent, so the GroupWeb dependency is locked on the web that holds the site groups.
			webOperations.lockEntity((int)SharePointConflictDependencies.GroupWeb, rootWeb.ParentEntity, rootWeb, rootWeb, rootWeb, true, true);

		}

		/// <summary>
		/// The owner is resolved first, because SiteGroups.Add needs one. The group is then added,
		/// associated with the root web and saved, then looked up again through FindEntity and
		/// locked.
		/// </summary>
		public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
		{
			ReplicatorSiteEntity siteEntity = GetSite(ParentEntity);
			ReplicatorWebEntity rootWeb = (ReplicatorWebEntity)siteEntity.RootWeb;

			ReplicatorGroupEntity newGroupEntity = (ReplicatorGroupEntity)NewEntity;
			ReplicatorGroupEntity groupEntity = null;

			groupEntity = new ReplicatorGroupEntity();

			SPWeb web = null;
			web = rootWeb.GetSPWeb().Site.RootWeb;
			SPMember owner = null;
			//Find Owner
			if (newGroupEntity.Owner is ReplicatorUserEntity)
			{
				UserOperations userOP = new UserOperations(OperationHost);
				ReplicatorUserEntity user = (ReplicatorUserEntity)userOP.FindEntity(siteEntity, newGroupEntity.Owner, null);
				if (user != null)
					owner = user.GetSPUser();
			}
			else if (newGroupEntity.Owner is ReplicatorGroupEntity)
			{
				//if this is the "top" group, make the owner the current user.
				if (newGroupEntity.EntityName == ((ReplicatorGroupEntity)newGroupEntity.Owner).EntityName)
				{
					// A group that owns itself does not exist yet and cannot be looked up, so the
					// current user of the root web becomes its owner.
					owner = rootWeb.GetSPWeb().CurrentUser;
				}
				else
				{
					GroupOperations groupOP = new GroupOperations(OperationHost);
					ReplicatorGroupEntity group = (ReplicatorGroupEntity)groupOP.FindEntity(siteEntity, newGroupEntity.Owner, null);

					if (group != null)
						owner = group.GetSPGroup();
				}
			}

			// The owner is null when Owner is null, is of another type, or was not found on this
			// site; all of these cases throw.
			if (owner == null)
			{
				Replicator.ReplicatorException.ThrowException(Utilities.ResourceText.GetString("UNABLE_TO_CREATE_ENTITY", typeof(ReplicatorGroupEntity).Name,
					Utilities.ResourceText.GetString("GROUP_OWNER_MISSING", newGroupEntity.Owner != null ? newGroupEntity.Owner.EntityName : string.Empty)), false);
			}
			
			// The site collection owner is passed as the default user, and a null description is
			// sent as an empty string.
			web.SiteGroups.Add(newGroupEntity.EntityName, owner, siteEntity.GetSPSite().Owner,
				(newGroupEntity.Description == null) ? string.Empty : newGroupEntity.Description);

			// The new group is read back from SiteGroups by name so that it can be associated with
			// the web.
			web.AssociatedGroups.Add(rootWeb.GetSPWeb().SiteGroups[newGroupEntity.EntityName]);

			web.Update();

			// The lookup uses OldEntity only, with a null new entity, so the created group is
			// found through the old entity's bound group or its old name.
			groupEntity = (ReplicatorGroupEntity)FindEntity(ParentEntity, OldEntity, null);

			lockEntity(ParentEntity, OldEntity, NewEntity, groupEntity, true, false);

			return groupEntity;
		}

		/// <summary>
		/// Empty name and description values do not overwrite the existing ones, while the four
		/// membership flags are always copied. The owner changes only when it can be found. Only a
		/// ReplicatorException is swallowed; SharePoint exceptions propagate.
		/// </summary>
		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			ReplicatorSiteEntity siteEntity = GetParentSite(TargetEntity);
			ReplicatorWebEntity rootWeb = (ReplicatorWebEntity)siteEntity.RootWeb;

			ReplicatorGroupEntity newGroupEntity = (ReplicatorGroupEntity)NewEntity;
			ReplicatorGroupEntity target = (ReplicatorGroupEntity)TargetEntity;

			try
			{
				SPGroup group = target.GetSPGroup();
				if (!string.IsNullOrEmpty(newGroupEntity.EntityName))
					group.Name = newGroupEntity.EntityName;

				if (!string.IsNullOrEmpty(newGroupEntity.Description))
					group.Description = newGroupEntity.Description;

				group.OnlyAllowMembersViewMembership = newGroupEntity.MembersOnlyView;
				group.AllowMembersEditMembership = newGroupEntity.MembersEdit;
				group.AllowRequestToJoinLeave = newGroupEntity.AllowRequests;
				group.AutoAcceptRequestToJoinLeave = newGroupEntity.AutoAccept;

				if (newGroupEntity.Owner is ReplicatorUserEntity)
				{
					UserOperations userOP = new UserOperations(OperationHost);
					ReplicatorUserEntity user = (ReplicatorUserEntity)userOP.FindEntity(siteEntity, newGroupEntity.Owner, null);
					if (user != null)
						group.Owner = user.GetSPUser();
				}
				else if (newGroupEntity.Owner is ReplicatorGroupEntity)
				{
					GroupOperations groupOP = new GroupOperations(OperationHost);
					ReplicatorGroupEntity foundGroup = (ReplicatorGroupEntity)groupOP.FindEntity(siteEntity, newGroupEntity.Owner, null);
					if (foundGroup != null)
						group.Owner = foundGroup.GetSPGroup();
				}

				// Membership is synced case-insensitively on upper-cased login names. For example,
				// with current members DOM\a and DOM\b and incoming DOM\A, DOM\A is added (already
				// present) and removed from the list, so only DOM\B is left to be dropped.
				if (newGroupEntity.Users != null)
				{
					List<string> usersToRemove = new List<string>();
					foreach (SPUser user in group.Users)
					{
						usersToRemove.Add(user.LoginName.ToUpper());
					}

					if (newGroupEntity.Users.Length > 0)
					{
						UserOperations userOP = new UserOperations(OperationHost);
						foreach (ReplicatorUserEntity newuser in newGroupEntity.Users)
						{
							if (newuser != null)
							{
								UserOperations.RemapLoginName(newuser, OperationHost.Connection);
							    UserOperations.NormalizeLogonName(newuser,OperationHost.Connection);
							}
                            // A user whose lookup, creation or add fails is skipped; if that user
                            // is already a member, the name stays on the removal list and is
                            // removed below.
                            try
                            {
                                ReplicatorUserEntity user = (ReplicatorUserEntity)userOP.FindEntity(siteEntity, newuser, null);
                                if (user == null)
                                {
                                    user = (ReplicatorUserEntity)userOP.CreateEntity(newuser, newuser, siteEntity);
                                }
                                group.Users.Add(user.EntityName, user.EmailAddress, user.DisplayName, user.Notes);
                                usersToRemove.Remove(user.EntityName.ToUpper());
                            }
                            catch
                            {
                                //if we don't have access to create the user, don't stop the show
                            }
						}
					}

					// Each leftover name is resolved through the root web's AllUsers; a failed
					// lookup or removal is ignored.
					foreach (string name in usersToRemove)
					{
						try
						{
							SPUser user = rootWeb.GetSPWeb().AllUsers[name];
							group.RemoveUser(user);
						}
						catch { }
					}
				}
				else
				{
					// A null Users array means every current member is removed. The members are
					// copied first so that the loop does not remove from the collection it is
					// enumerating.
					List<SPUser> currentUsers = new List<SPUser>();
					foreach (SPUser user in group.Users)
					{
						currentUsers.Add(user);
					}
					foreach (SPUser user in currentUsers)
					{
						group.RemoveUser(user);
					}

				}

				// A null AboutMe leaves the field alone, while an empty string clears it. The item
				// is written only when the stored text differs.
				if (newGroupEntity.AboutMe != null)
				{
					//So, now we try to set the 'AboutMe' field if we can.
					SPFieldMultiLineText fld = (SPFieldMultiLineText)group.ParentWeb.SiteUserInfoList.Fields[SPBuiltInFieldId.Notes];
					SPListItem item =  group.ParentWeb.SiteUserInfoList.GetItemById(group.ID);
					if (fld != null && item != null)
					{
						string value = string.Empty;
						if (item[fld.InternalName] != null)
						{
							value = item[fld.InternalName].ToString();
						}

						if (value != newGroupEntity.AboutMe)
						{
							item[fld.InternalName] = newGroupEntity.AboutMe;
							item.Update();
						}
					}
				}
				// This commits the name, flags and owner changes made above.
				group.Update();

			}
			catch (Replicator.ReplicatorException)
			{
			}

			// The same target entity object is returned, not a re-read copy.
			return target;
		}

		/// <summary>
		/// The group is removed by its EntityName from the root web's SiteGroups and then detached
		/// from the entity. Any failure is rethrown as a ReplicatorException carrying the original
		/// message.
		/// </summary>
		public override void DeleteEntity(Brabefen.Entities.IEntity OldEntity, Brabefen.Entities.IEntity TargetEntity)
		{

			ReplicatorSiteEntity siteEntity = GetParentSite(TargetEntity);
			ReplicatorWebEntity rootWeb = new ReplicatorWebEntity();
			rootWeb.SetSPWeb(siteEntity, siteEntity.GetSPSite().RootWeb);
			ReplicatorGroupEntity groupEntity = (ReplicatorGroupEntity)TargetEntity;

			try
			{
				rootWeb.GetSPWeb().SiteGroups.Remove(groupEntity.EntityName);
				groupEntity.SetSPGroup(siteEntity, (SPGroup)null);
			}
			catch (Exception exc)
			{
				throw new Replicator.ReplicatorException(exc.Message, Replicator.ReplicatorException.Level.Exception);
			}

		}

		public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
		{
			if (OperationHost == null)
			{
				Replicator.ReplicatorException.ThrowException(Utilities.ResourceText.GetString("OPERATION_HOST_NOT_SET", typeof(GroupOperations).Name), false);
			}

			// Existing host locks are released before the group is locked again with the caller's
			// IgnoreEvent and ForceAdd values.
			OperationHost.Unlock();

			lockEntity(TargetEntity.ParentEntity, OldEntity, NewEntity, TargetEntity, false, ForceAdd);

			ReplicatorGroupEntity groupEntity = (ReplicatorGroupEntity)OldEntity;
			// The event is queued under the web events group, keyed on the old entity's name, so
			// OldEntity must be non-null.
			OperationHost.AddEvent(OldEntity, TargetEntity, Lorvevex.Replicator.EventGroupIds.WebEvents, EventId, groupEntity.EntityName, ForceAdd, QueueSetName, ClassificationId);
		}

		private ReplicatorSiteEntity GetParentSite(IEntity ChildEntity)
		{
			return GetSite(ChildEntity.ParentEntity);
		}

		/// <summary>
		/// A web parent is cast to ReplicatorWebEntity to reach its site. Any other parent,
		/// including null, goes to ThrowException.
		/// </summary>
		private ReplicatorSiteEntity GetSite(IEntity ParentEntity)
		{

			if (ParentEntity is ReplicatorSiteEntity)
				return (ReplicatorSiteEntity)ParentEntity;
			else if (ParentEntity is IWebEntity)
				return ((ReplicatorWebEntity)ParentEntity).ParentSite;
			else
			{
				Replicator.ReplicatorException.ThrowException(Utilities.ResourceText.GetString("PARENT_ENTITY_MUST_BE_SET", typeof(ReplicatorGroupEntity).Name), false);
				return null;
			}
		}

		private SPGroup findGroupByName(ReplicatorWebEntity ParentWeb, string GroupName)
		{
			SPGroup newGroup = null;
			try
			{
			    // An empty or null name returns null without querying SharePoint.
			    if (!string.IsNullOrEmpty(GroupName))
			        newGroup = ParentWeb.GetSPWeb().SiteGroups[GroupName];
			}
			catch (SPException)
			{
				//The group indexer throws if the group is not found,
				//so we'll just catch the exception and return null.
			}

			return newGroup;
		}

		#endregion

	}
}
