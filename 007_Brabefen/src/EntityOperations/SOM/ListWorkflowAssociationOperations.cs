/*
 * Replicates SharePoint list workflow associations. It applies a replicated entity's settings to
 * an existing association, creates new associations from a base template, locates a target
 * association by id or by name, and records lock and cascade events. Each method finds the owning
 * list by ListTitle on the parent web and wraps it in a ReplicatorListEntity. UpdateEntity saves
 * through UpdateWorkflowAssociation and refills the target at Contents level, while CreateEntity
 * fills only to Ids. Locking and cascading go through the inherited OperationHost, keyed on the
 * list's EntityId and the association name.
 */
using System;
using System.Globalization;
using System.Web.Services.Protocols;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.EntityOperations.Interfaces;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Lorvevex.Replicator;

namespace Brabefen.EntityOperations.SOM;

/// <summary>
/// A target's ParentEntity must be a ReplicatorWebEntity, because every method casts to it before
/// it touches a list.
/// </summary>
public class ListWorkflowAssociationOperations : WorkflowAssociationOperations
{
    /// <summary>
    /// Changes the live SPWorkflowAssociation held by TargetEntity and returns that same target
    /// object, refilled. OldEntity and IsNew are not read.
    /// </summary>
    public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
    {
        ListWorkflowAssociationEntity newEntity = (ListWorkflowAssociationEntity)NewEntity;
        ListWorkflowAssociationEntity targetEntity = (ListWorkflowAssociationEntity)TargetEntity;
        SPWorkflowAssociation sPWorkflowAssociation = null;
        ReplicatorWebEntity replicatorWebEntity = (ReplicatorWebEntity)TargetEntity.ParentEntity;
        sPWorkflowAssociation = (SPWorkflowAssociation)targetEntity.PlatformEntity;
        // The task list is reassigned only when its title differs. If the indexer throws for an
        // unknown title, the error is swallowed and the list is created instead. For example, a
        // target on "Tasks" with a new title of "Approval Tasks" that is absent from the web gets
        // a new Tasks-template list with that title.
        if (!sPWorkflowAssociation.TaskListTitle.Equals(newEntity.TaskListTitle))
        {
            SPList taskList = null;
            try
            {
                taskList = sPWorkflowAssociation.ParentWeb.Lists[newEntity.TaskListTitle];
            }
            catch
            {
            }
            if (taskList == null)
            {
                taskList = AddList(sPWorkflowAssociation.ParentWeb, newEntity.TaskListTitle, "Task list for workflow.", SPListTemplateType.Tasks);
            }
            sPWorkflowAssociation.SetTaskList(taskList);
        }
        // Follows the same find-or-create pattern as the task list, except that the lookup and the
        // creation run only when ParentWeb is set.
        if (!sPWorkflowAssociation.HistoryListTitle.Equals(newEntity.HistoryListTitle))
        {
            SPList historyList = null;
            if (sPWorkflowAssociation.ParentWeb != null)
            {
                try
                {
                    historyList = sPWorkflowAssociation.ParentWeb.Lists[newEntity.HistoryListTitle];
                }
                catch
                {
                }
                if (historyList == null)
                {
                    historyList = AddList(sPWorkflowAssociation.ParentWeb, newEntity.HistoryListTitle, "History list for workflow.", SPListTemplateType.WorkflowHistory);
                }
            }
            sPWorkflowAssociation.SetHistoryList(historyList);
        }
        sPWorkflowAssociation.Name = newEntity.EntityName;
        sPWorkflowAssociation.AllowManual = newEntity.AllowManual;
        if (newEntity.AutoStartCreate)
        {
            sPWorkflowAssociation.AutoStartCreate = false;
        }
        if (newEntity.AutoStartChange)
        {
            sPWorkflowAssociation.AutoStartChange = false;
        }
        // Non-empty association data is passed through user remapping against the target web. Null
        // or empty data is copied as it is.
        if (!string.IsNullOrEmpty(newEntity.AssociationData))
        {
            sPWorkflowAssociation.AssociationData = GetAssociationDataWithRemapedUser(newEntity, replicatorWebEntity);
        }
        else
        {
            sPWorkflowAssociation.AssociationData = newEntity.AssociationData;
        }
        // When AlertFlag is set, the value assigned just above is replaced by
        // ClearReplicatorAlertFlag, which is computed from newEntity.
        if (newEntity.AlertFlag)
        {
            sPWorkflowAssociation.AssociationData = ClearReplicatorAlertFlag(newEntity);
        }
        // A failure while setting Enabled is ignored, so the other changes are still saved by the
        // call below.
        try
        {
            sPWorkflowAssociation.Enabled = newEntity.Enabled;
        }
        catch
        {
        }
        // None of the assignments above are saved until the parent list receives this call.
        // FillEntity then reads the saved association back into the target.
        sPWorkflowAssociation.ParentList.UpdateWorkflowAssociation(sPWorkflowAssociation);
        FillEntity(targetEntity, EntityFillLevel.Contents, EntityFillLevel.Contents, string.Empty);
        return targetEntity;
    }

    /// <summary>
    /// The list is found from OldEntity.ListTitle and the base template by name from NewEntity. A
    /// missing template name and a template that does not resolve both raise the same not-found
    /// error. The returned entity is new, holds the association and the given parent, and is filled
    /// only to Ids.
    /// </summary>
    public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
    {
        ListWorkflowAssociationEntity oldEntity = (ListWorkflowAssociationEntity)OldEntity;
        ListWorkflowAssociationEntity newEntity = (ListWorkflowAssociationEntity)NewEntity;
        if (newEntity.BaseTemplateName == null)
        {
            throw new ReplicatorException(ResourceText.GetString("WORKFLOW_ASSOCIATION_BASE_TEMPLATE_NOT_FOUND"));
        }
        ListWorkflowAssociationEntity createdEntity = new ListWorkflowAssociationEntity();
        ReplicatorWebEntity replicatorWebEntity = ParentEntity as ReplicatorWebEntity;
        ReplicatorListEntity replicatorListEntity = new ReplicatorListEntity();
        // The title indexer needs OldEntity to be non-null and its ListTitle to name a list on the
        // parent web.
        replicatorListEntity.SetSPList(replicatorWebEntity, replicatorWebEntity.GetSPWeb().Lists[oldEntity.ListTitle]);
        SPWorkflowTemplate baseTemplate = GetBaseTemplate(replicatorListEntity, newEntity.BaseTemplateName);
        if (baseTemplate == null)
        {
            throw new ReplicatorException(ResourceText.GetString("WORKFLOW_ASSOCIATION_BASE_TEMPLATE_NOT_FOUND"));
        }
        SPWorkflowAssociation sPWorkflowAssociation = SPWorkflowAssociation.CreateListAssociation(baseTemplate, newEntity.EntityName, GetList(replicatorListEntity.ParentWeb, newEntity.TaskListTitle, SPListTemplateType.Tasks, "Task list for workflow."), GetList(replicatorListEntity.ParentWeb, newEntity.HistoryListTitle, SPListTemplateType.WorkflowHistory, "History list for workflow."));
        // The association is attached to the list before the entity that wraps it is filled.
        replicatorListEntity.GetSPList().AddWorkflowAssociation(sPWorkflowAssociation);
        createdEntity.PlatformEntity = sPWorkflowAssociation;
        createdEntity.ParentEntity = ParentEntity;
        FillEntity(createdEntity, EntityFillLevel.Ids, EntityFillLevel.Ids, string.Empty);
        return createdEntity;
    }

    /// <summary>
    /// Sets both fill levels before the base fill. AdditionalData is not forwarded; string.Empty is
    /// passed instead.
    /// </summary>
    public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
    {
        Entity.FillLevel = FillLevel;
        Entity.ContentFillLevel = EntityCustomFillLevelFlag;
        ListWorkflowAssociationEntity listWorkflowAssociationEntity = (ListWorkflowAssociationEntity)Entity;
        base.FillEntity(listWorkflowAssociationEntity, FillLevel, EntityCustomFillLevelFlag, string.Empty);
        SPWorkflowAssociation sPWorkflowAssociation = (SPWorkflowAssociation)listWorkflowAssociationEntity.PlatformEntity;
        // ListTitle is filled from the parent list only when it is empty, so a title the entity
        // already carries is kept.
        if (sPWorkflowAssociation != null && string.IsNullOrEmpty(listWorkflowAssociationEntity.ListTitle))
        {
            listWorkflowAssociationEntity.ListTitle = sPWorkflowAssociation.ParentList.Title;
        }
    }

    /// <summary>
    /// Tries matches in this order: the old entity's platform object, then the old EntityId, then
    /// the old name, then the new name. For example, if an association was renamed on the target
    /// from "Approve" to "Approval" and the id is unknown, the old-name lookup fails and "Approval"
    /// matches. Returns null when nothing matches.
    /// </summary>
    public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
    {
        ListWorkflowAssociationEntity oldEntity = (ListWorkflowAssociationEntity)OldEntity;
        _ = (ListWorkflowAssociationEntity)NewEntity;
        ListWorkflowAssociationEntity foundEntity = null;
        ReplicatorWebEntity replicatorWebEntity = (ReplicatorWebEntity)ParentEntity;
        // Reusing the old platform object yields a wrapper with only PlatformEntity set; no id,
        // name, parent or list title is filled.
        if (oldEntity.PlatformEntity != null)
        {
            foundEntity = new ListWorkflowAssociationEntity();
            foundEntity.PlatformEntity = oldEntity.PlatformEntity;
        }
        if (foundEntity == null)
        {
            SPWorkflowAssociation sPWorkflowAssociation = null;
            ReplicatorListEntity replicatorListEntity = new ReplicatorListEntity();
            replicatorListEntity.SetSPList(replicatorWebEntity, replicatorWebEntity.GetSPWeb().Lists[oldEntity.ListTitle]);
            SPList sPList = replicatorListEntity.GetSPList();
            Guid id = Guid.Empty;
            // If reading EntityId throws, the id stays Guid.Empty and the id lookup is skipped.
            try
            {
                id = oldEntity.EntityId;
            }
            catch
            {
            }
            if (id != Guid.Empty)
            {
                sPWorkflowAssociation = sPList.WorkflowAssociations[id];
            }
            if (sPWorkflowAssociation == null)
            {
                sPWorkflowAssociation = sPList.WorkflowAssociations.GetAssociationByName(oldEntity.EntityName, CultureInfo.CurrentCulture);
                if (string.IsNullOrEmpty(oldEntity.ListTitle))
                {
                    ReplicatorException.ThrowException(ResourceText.GetString("CANT_FIND_TARGET_LIST", oldEntity.ListTitle));
                }
                if (sPWorkflowAssociation == null)
                {
                    sPWorkflowAssociation = replicatorListEntity.GetSPList().WorkflowAssociations.GetAssociationByName(oldEntity.EntityName, CultureInfo.CurrentCulture);
                }
                // When NewEntity is null, only the old name is tried.
                if (sPWorkflowAssociation == null && NewEntity != null)
                {
                    sPWorkflowAssociation = replicatorListEntity.GetSPList().WorkflowAssociations.GetAssociationByName(NewEntity.EntityName, CultureInfo.CurrentCulture);
                }
                // A match records id and name from the association itself, plus the parent and the
                // list title.
                if (sPWorkflowAssociation != null)
                {
                    foundEntity = new ListWorkflowAssociationEntity();
                    foundEntity.EntityId = sPWorkflowAssociation.Id;
                    foundEntity.EntityName = sPWorkflowAssociation.Name;
                    foundEntity.PlatformEntity = sPWorkflowAssociation;
                    foundEntity.ParentEntity = ParentEntity;
                    foundEntity.ListTitle = replicatorListEntity.Title;
                }
            }
        }
        return foundEntity;
    }

    /// <summary>
    /// The base lock runs first. OldEntity or NewEntity may be null, but not both, since the list
    /// title is read from one of them.
    /// </summary>
    public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
    {
        base.LockEntity(EventId, ParentEntity, OldEntity, NewEntity, TargetEntity, IgnoreEvent, ForceAdded);
        ListWorkflowAssociationEntity oldEntity = (ListWorkflowAssociationEntity)OldEntity;
        ListWorkflowAssociationEntity newEntity = (ListWorkflowAssociationEntity)NewEntity;
        ReplicatorWebEntity replicatorWebEntity = (ReplicatorWebEntity)ParentEntity;
        ReplicatorListEntity replicatorListEntity = new ReplicatorListEntity();
        // The list is resolved from OldEntity, or from NewEntity when OldEntity is null.
        replicatorListEntity.SetSPList(replicatorWebEntity, replicatorWebEntity.GetSPWeb().Lists[(oldEntity ?? newEntity).ListTitle]);
        // Add, update and delete events are locked under the old name only when the old entity
        // carries a list title.
        if (oldEntity != null && !string.IsNullOrEmpty(oldEntity.ListTitle))
        {
            base.OperationHost.LockEntity((int)EventIds.WorkflowEvents.WorkflowAssociationAdd, replicatorListEntity.EntityId, oldEntity.EntityName, true, false);
            base.OperationHost.LockEntity((int)EventIds.WorkflowEvents.WorkflowAssociationUpdate, replicatorListEntity.EntityId, oldEntity.EntityName, true, false);
            base.OperationHost.LockEntity((int)EventIds.WorkflowEvents.WorkflowAssociationDelete, replicatorListEntity.EntityId, oldEntity.EntityName, true, false);
        }
        // The new name is locked only when there is no old entity or the name changed, so an
        // unchanged name is not locked twice. After a rename from "A" to "B", both names hold all
        // three locks.
        if (newEntity != null && (oldEntity == null || oldEntity.EntityName != newEntity.EntityName))
        {
            base.OperationHost.LockEntity((int)EventIds.WorkflowEvents.WorkflowAssociationAdd, replicatorListEntity.EntityId, newEntity.EntityName, true, false);
            base.OperationHost.LockEntity((int)EventIds.WorkflowEvents.WorkflowAssociationUpdate, replicatorListEntity.EntityId, newEntity.EntityName, true, false);
            base.OperationHost.LockEntity((int)EventIds.WorkflowEvents.WorkflowAssociationDelete, replicatorListEntity.EntityId, newEntity.EntityName, true, false);
        }
    }

    /// <summary>
    /// The list is resolved from OldEntity.ListTitle on the target's parent web, so OldEntity must
    /// be non-null.
    /// </summary>
    public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
    {
        ListWorkflowAssociationEntity targetEntity = (ListWorkflowAssociationEntity)TargetEntity;
        ListWorkflowAssociationEntity oldEntity = (ListWorkflowAssociationEntity)OldEntity;
        ReplicatorWebEntity replicatorWebEntity = (ReplicatorWebEntity)targetEntity.ParentEntity;
        ReplicatorListEntity replicatorListEntity = new ReplicatorListEntity();
        replicatorListEntity.SetSPList(replicatorWebEntity, replicatorWebEntity.GetSPWeb().Lists[oldEntity.ListTitle]);
        // The host's existing locks are cleared before this single event is locked for the
        // target's name on the list and then queued in the workflow event group.
        base.OperationHost.Unlock();
        base.OperationHost.LockEntity(EventId, replicatorListEntity.EntityId, targetEntity.EntityName, false, ForceAdd);
        base.OperationHost.AddEvent(OldEntity, TargetEntity, EventGroupIds.WorkFlowEvents, EventId, string.Empty, ForceAdd, QueueSetName, ClassificationId);
    }
}
