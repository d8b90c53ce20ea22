/*
 * Replicates workflow associations attached to SharePoint content types, at site level or inside a
 * list, by mapping a ContentTypeWorkflowAssociationEntity onto the SPWorkflowAssociation it holds
 * as PlatformEntity. FindEntity locates the target association, first through the old entity's
 * live object and then by name. CreateEntity and UpdateEntity apply changes through the content
 * type, and each ends by calling FillEntity, which copies the content type id, name and parent
 * list title back into the entity. Adds, updates and removes go through WorkFlowHelper unless the
 * major version is WSS30, where the content type methods are called directly. LockEntity and
 * CascadeEntity register workflow events with OperationHost, keyed by the parent web's id and the
 * association name.
 */
using Brabefen;
using Brabefen.Entities;
using Brabefen.EntityOperations;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Brabefen.Utilities;
using Brabefen.EntityOperations.SOM;
using Brabefen.EntityOperations.SOM.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using System;
using System.Globalization;
using System.Security.Principal;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;

namespace Brabefen.EntityOperations.SOM
{
	/// <summary>
	/// Each override casts its IEntity arguments to ContentTypeWorkflowAssociationEntity and the
	/// parent to ReplicatorWebEntity, so any other entity type raises InvalidCastException.
	/// </summary>
	public class ContentTypeWorkflowAssociationOperations : WorkflowAssociationOperations
	{
		public ContentTypeWorkflowAssociationOperations()
		{
		}

		/// <summary>
		/// Applies the new entity's settings to the association already held by TargetEntity, which
		/// must carry an SPWorkflowAssociation and a ReplicatorWebEntity parent; OldEntity and
		/// IsNew are not read. Returns TargetEntity refilled with contents and child containers.
		/// </summary>
		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			ContentTypeWorkflowAssociationEntity newEntity = (ContentTypeWorkflowAssociationEntity)NewEntity;
			ContentTypeWorkflowAssociationEntity contentTypeWorkflowAssociationEntity = (ContentTypeWorkflowAssociationEntity)TargetEntity;
			SPWorkflowAssociation association = null;
			ReplicatorWebEntity parentEntity = (ReplicatorWebEntity)TargetEntity.ParentEntity;
			association = (SPWorkflowAssociation)contentTypeWorkflowAssociationEntity.PlatformEntity;
			// Work happens only when the title changed. The list is looked up by title in the
			// association's parent web, and a failed lookup leaves it null, so a Tasks list with
			// that title is created before being set.
			if (!association.TaskListTitle.Equals(newEntity.TaskListTitle))
			{
				SPList taskList = null;
				try
				{
					taskList = association.ParentWeb.Lists[newEntity.TaskListTitle];
				}
				catch
				{
				}
				if (taskList == null)
				{
					taskList = this.AddList(association.ParentWeb, newEntity.TaskListTitle, "Task list for workflow.", SPListTemplateType.Tasks);
				}
				association.SetTaskList(taskList);
			}
			if (!association.HistoryListTitle.Equals(newEntity.HistoryListTitle))
			{
				SPList historyList = null;
				// Unlike the task list branch, a null ParentWeb skips both lookup and creation, so
				// SetHistoryList then receives null.
				if (association.ParentWeb != null)
				{
					try
					{
						historyList = association.ParentWeb.Lists[newEntity.HistoryListTitle];
					}
					catch
					{
					}
					if (historyList == null)
					{
						historyList = this.AddList(association.ParentWeb, newEntity.HistoryListTitle, "History list for workflow.", SPListTemplateType.WorkflowHistory);
					}
				}
				association.SetHistoryList(historyList);
			}
			association.Name = newEntity.EntityName;
			association.AllowManual = newEntity.AllowManual;
			if (newEntity.AutoStartCreate)
			{
				association.AutoStartCreate = false;
			}
			if (newEntity.AutoStartChange)
			{
				association.AutoStartChange = false;
			}
			// Non-empty association data is passed through GetAssociationDataWithRemapedUser
			// together with the target web; null or empty data is copied unchanged.
			if (!string.IsNullOrEmpty(newEntity.AssociationData))
			{
				association.AssociationData = this.GetAssociationDataWithRemapedUser(newEntity, parentEntity);
			}
			else
			{
				association.AssociationData = newEntity.AssociationData;
			}
			// A failure to set Enabled is swallowed, so the association is still saved with the
			// other changes.
			try
			{
				association.Enabled = newEntity.Enabled;
			}
			catch
			{
			}
			// Saves through WorkFlowHelper on any version other than WSS30, and directly on the
			// parent content type on WSS30; CreateEntity and DeleteEntity branch the same way.
			if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
			{
				WorkFlowHelper.GetHelper().UpdateWorkflowAssociation(association.ParentContentType, association);
			}
			else
			{
				association.ParentContentType.UpdateWorkflowAssociation(association);
			}
			// Refills the target from the saved association, so the returned entity reflects the
			// values SharePoint now holds.
			this.FillEntity(contentTypeWorkflowAssociationEntity, (EntityFillLevel.Contents | EntityFillLevel.ChildContainers), (EntityFillLevel.Contents | EntityFillLevel.ChildContainers), string.Empty);
			return contentTypeWorkflowAssociationEntity;
		}

		/// <summary>
		/// Builds a new association from a workflow template found by BaseTemplateName in the
		/// parent web, attaches it to the named content type, and returns a fresh entity filled
		/// with ids only. A null BaseTemplateName stops creation at once.
		/// </summary>
		public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
		{
			SPWorkflowAssociation sPWorkflowAssociation;
			ContentTypeWorkflowAssociationEntity newEntity = (ContentTypeWorkflowAssociationEntity)NewEntity;
			if (newEntity.BaseTemplateName == null)
			{
				throw new ReplicatorException(ResourceText.GetString("WORKFLOW_ASSOCIATION_BASE_TEMPLATE_NOT_FOUND"));
			}
			ContentTypeWorkflowAssociationEntity contentTypeWorkflowAssociationEntity = new ContentTypeWorkflowAssociationEntity();
			ReplicatorWebEntity parentWeb = (ReplicatorWebEntity)ParentEntity;
			SPContentType sPContentType;
			// An empty ContentTypeParentList means a site content type: the association is made
			// from list titles, and the content type comes from the web's ContentTypes. Otherwise
			// the template must exist, the task and history lists come from GetList with their
			// templates and descriptions, and the content type is read from the named list.
			if (string.IsNullOrEmpty(newEntity.ContentTypeParentList))
			{
				sPWorkflowAssociation = SPWorkflowAssociation.CreateSiteContentTypeAssociation(parentWeb.GetSPWeb().WorkflowTemplates.GetTemplateByName(newEntity.BaseTemplateName, CultureInfo.CurrentCulture), newEntity.EntityName, newEntity.TaskListTitle, newEntity.HistoryListTitle);
				sPContentType = parentWeb.GetSPWeb().ContentTypes[newEntity.ContentTypeName];
			}
			else
			{
				SPWorkflowTemplate templateByName = parentWeb.GetSPWeb().WorkflowTemplates.GetTemplateByName(newEntity.BaseTemplateName, CultureInfo.CurrentCulture);
				if (templateByName == null)
				{
					throw new ReplicatorException(ResourceText.GetString("WORKFLOW_ASSOCIATION_BASE_TEMPLATE_NOT_FOUND"));
				}
				sPWorkflowAssociation = SPWorkflowAssociation.CreateListContentTypeAssociation(templateByName, newEntity.EntityName, this.GetList(parentWeb, newEntity.TaskListTitle, SPListTemplateType.Tasks, "Task list for workflow."), this.GetList(parentWeb, newEntity.HistoryListTitle, SPListTemplateType.WorkflowHistory, "History list for workflow."));
				ReplicatorListEntity replicatorListEntity = new ReplicatorListEntity();
				replicatorListEntity.SetSPList(parentWeb, parentWeb.GetSPWeb().Lists[newEntity.ContentTypeParentList]);
				sPContentType = replicatorListEntity.GetSPList().ContentTypes[newEntity.ContentTypeName];
			}
			// Either branch can yield no content type, which stops creation with a message naming
			// ContentTypeName before the association is added.
			if (sPContentType == null)
			{
				throw new ReplicatorException(string.Format(ResourceText.GetString("CANT_FIND_TARGET_CONTENT_TYPE"), newEntity.ContentTypeName));
			}
			if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
			{
				WorkFlowHelper.GetHelper().AddWorkflowAssociation(sPContentType, sPWorkflowAssociation);
			}
			else
			{
				sPContentType.AddWorkflowAssociation(sPWorkflowAssociation);
			}
			// The returned entity wraps the new association under the given parent, so FillEntity
			// can reach its content type.
			contentTypeWorkflowAssociationEntity.PlatformEntity = sPWorkflowAssociation;
			contentTypeWorkflowAssociationEntity.ParentEntity = ParentEntity;
			this.FillEntity(contentTypeWorkflowAssociationEntity, EntityFillLevel.Ids, ContentEntityFillLevel.None, string.Empty);
			return contentTypeWorkflowAssociationEntity;
		}

		/// <summary>
		/// Removes the association from the content type returned by the entity's GetContentType;
		/// when there is no PlatformEntity, nothing happens.
		/// </summary>
		public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
		{
			ContentTypeWorkflowAssociationEntity targetEntity = (ContentTypeWorkflowAssociationEntity)TargetEntity;
			SPWorkflowAssociation platformEntity = (SPWorkflowAssociation)targetEntity.PlatformEntity;
			if (platformEntity != null)
			{
				if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
				{
					WorkFlowHelper.GetHelper().RemoveWorkflowAssociation(targetEntity.GetContentType(), platformEntity);
					return;
				}
				targetEntity.GetContentType().RemoveWorkflowAssociation(platformEntity);
			}
		}

		/// <summary>
		/// Records both fill levels on the entity and lets the base class fill the shared
		/// association fields. It then adds the content type id as RepositoryId, the content type
		/// name and, for list content types, the parent list title. AdditionalData is ignored, and
		/// the base receives an empty string.
		/// </summary>
		public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, System.Enum EntityCustomFillLevelFlag, string AdditionalData)
		{
			Entity.FillLevel = FillLevel;
			Entity.ContentFillLevel = EntityCustomFillLevelFlag;
			ContentTypeWorkflowAssociationEntity associationEntity = (ContentTypeWorkflowAssociationEntity)Entity;
			base.FillEntity(associationEntity, FillLevel, EntityCustomFillLevelFlag, string.Empty);
			SPWorkflowAssociation platformEntity = (SPWorkflowAssociation)associationEntity.PlatformEntity;
			if (platformEntity != null)
			{
				associationEntity.RepositoryId = platformEntity.ParentContentType.Id.ToString();
				associationEntity.ContentTypeName = platformEntity.ParentContentType.Name;
				// A site content type has no ParentList, so ContentTypeParentList keeps whatever
				// value it already held.
				if (platformEntity.ParentContentType.ParentList != null)
				{
					associationEntity.ContentTypeParentList = platformEntity.ParentContentType.ParentList.Title;
				}
			}
		}

		/// <summary>
		/// Returns a new entity wrapping the old entity's association when it has one. Otherwise it
		/// searches by name and returns null when nothing is found.
		/// </summary>
		public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
		{
			ContentTypeWorkflowAssociationEntity oldEntity = (ContentTypeWorkflowAssociationEntity)OldEntity;
			ContentTypeWorkflowAssociationEntity newEntity = (ContentTypeWorkflowAssociationEntity)NewEntity;
			ContentTypeWorkflowAssociationEntity contentTypeWorkflowAssociationEntity = null;
			ReplicatorWebEntity parentEntity = (ReplicatorWebEntity)ParentEntity;
			if (oldEntity.PlatformEntity != null)
			{
				contentTypeWorkflowAssociationEntity = new ContentTypeWorkflowAssociationEntity()
				{
					PlatformEntity = oldEntity.PlatformEntity
				};
			}
			if (contentTypeWorkflowAssociationEntity == null)
			{
				SPWorkflowAssociation associationByName = null;
				// The first attempt uses the old content type and association names, in the old
				// parent list when one is named or in the web's available content types otherwise.
				// Any failure along the chain, such as a missing list or content type, counts as
				// not found.
				try
				{
					if (!string.IsNullOrEmpty(oldEntity.ContentTypeParentList))
					{
						ReplicatorListEntity replicatorListEntity = new ReplicatorListEntity();
						replicatorListEntity.SetSPList(parentEntity, parentEntity.GetSPWeb().Lists[oldEntity.ContentTypeParentList]);
						associationByName = replicatorListEntity.GetSPList().ContentTypes[oldEntity.ContentTypeName].WorkflowAssociations.GetAssociationByName(oldEntity.EntityName, CultureInfo.CurrentCulture);
					}
					else
					{
						associationByName = parentEntity.GetSPWeb().AvailableContentTypes[oldEntity.ContentTypeName].WorkflowAssociations.GetAssociationByName(oldEntity.EntityName, CultureInfo.CurrentCulture);
					}
				}
				catch
				{
				}
				// The second attempt keeps the old parent list title but uses the new content type
				// and association names, so an association that already carries the new names is
				// also found.
				if (associationByName == null)
				{
					try
					{
						if (!string.IsNullOrEmpty(oldEntity.ContentTypeParentList))
						{
							ReplicatorListEntity replicatorListEntity = new ReplicatorListEntity();
							replicatorListEntity.SetSPList(parentEntity, parentEntity.GetSPWeb().Lists[oldEntity.ContentTypeParentList]);
							associationByName = replicatorListEntity.GetSPList().ContentTypes[newEntity.ContentTypeName].WorkflowAssociations.GetAssociationByName(newEntity.EntityName, CultureInfo.CurrentCulture);
						}
						else
						{
							associationByName = parentEntity.GetSPWeb().AvailableContentTypes[newEntity.ContentTypeName].WorkflowAssociations.GetAssociationByName(newEntity.EntityName, CultureInfo.CurrentCulture);
						}
					}
					catch
					{
					}
				}
				if (associationByName != null)
				{
					// Only this branch sets ParentEntity; the entity built from the old
					// PlatformEntity has none.
					contentTypeWorkflowAssociationEntity = new ContentTypeWorkflowAssociationEntity()
					{
						PlatformEntity = associationByName,
						ParentEntity = ParentEntity
					};
				}
			}
			return contentTypeWorkflowAssociationEntity;
		}

		/// <summary>
		/// After the base lock, locks the add, update and delete association events on the parent
		/// web for the old name. When a new entity exists and its name differs, the same three are
		/// locked for the new name, so a rename is covered under both. NewEntity may be null;
		/// OldEntity may not.
		/// </summary>
		public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
		{
			base.LockEntity(EventId, ParentEntity, OldEntity, NewEntity, TargetEntity, IgnoreEvent, ForceAdded);
			ContentTypeWorkflowAssociationEntity oldEntity = (ContentTypeWorkflowAssociationEntity)OldEntity;
			ContentTypeWorkflowAssociationEntity newEntity = (ContentTypeWorkflowAssociationEntity)NewEntity;
			ReplicatorWebEntity parentEntity = (ReplicatorWebEntity)ParentEntity;
			this.OperationHost.LockEntity((int)EventIds.WorkflowEvents.WorkflowAssociationAdd, parentEntity.EntityId, oldEntity.EntityName, true, ForceAdded);
			this.OperationHost.LockEntity((int)EventIds.WorkflowEvents.WorkflowAssociationUpdate, parentEntity.EntityId, oldEntity.EntityName, true, ForceAdded);
			this.OperationHost.LockEntity((int)EventIds.WorkflowEvents.WorkflowAssociationDelete, parentEntity.EntityId, oldEntity.EntityName, true, ForceAdded);
			if (newEntity != null && oldEntity.EntityName != newEntity.EntityName)
			{
				this.OperationHost.LockEntity((int)EventIds.WorkflowEvents.WorkflowAssociationAdd, parentEntity.EntityId, newEntity.EntityName, true, ForceAdded);
				this.OperationHost.LockEntity((int)EventIds.WorkflowEvents.WorkflowAssociationUpdate, parentEntity.EntityId, newEntity.EntityName, true, ForceAdded);
				this.OperationHost.LockEntity((int)EventIds.WorkflowEvents.WorkflowAssociationDelete, parentEntity.EntityId, newEntity.EntityName, true, ForceAdded);
			}
		}

		public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
		{
			ContentTypeWorkflowAssociationEntity targetEntity = (ContentTypeWorkflowAssociationEntity)TargetEntity;
			ContentTypeWorkflowAssociationEntity oldEntity = (ContentTypeWorkflowAssociationEntity)OldEntity;
			ReplicatorWebEntity parentWeb = (ReplicatorWebEntity)targetEntity.ParentEntity;
			SPWorkflowAssociation platformEntity = (SPWorkflowAssociation)targetEntity.PlatformEntity;
			// Event data joins the association's BaseId and its parent content type id with a
			// comma.
			string eventData = string.Concat(platformEntity.BaseId.ToString(), ",", platformEntity.ParentContentType.Id.ToString());
			// Calls Unlock on OperationHost before taking a single lock for this event and
			// association name, with the flag false, then queues the event in the workflow event
			// group.
			this.OperationHost.Unlock();
			this.OperationHost.LockEntity(EventId, parentWeb.EntityId, targetEntity.EntityName, false, ForceAdd);
			this.OperationHost.AddEvent(OldEntity, TargetEntity, Lorvevex.Replicator.EventGroupIds.WorkFlowEvents, EventId, eventData, ForceAdd, QueueSetName, ClassificationId);
		}
	}
}
