/*
 * Extends the list item mapping for workflow task events. After the base class has written or read
 * the common list item fields, it adds task-specific ones such as the assignee, task change table,
 * workflow item, association name, initiator, new user and declarative flag. On reading, it splits
 * them: most go onto the old entity, while the task change and new user go onto the new entity.
 * The assignee and declarative flag are then copied from old to new.
 */
using System;
using System.Collections;
using System.Xml.Serialization;


using Brabefen;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EntityMappers;
using Brabefen.Replicator.EntityMappers.Events;
using Brabefen.Utilities;
using Brabefen.Entities;
using Brabefen.Events;

using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers {
    internal class WorkflowTaskEntityMapper : ListItemEntityMapper {
        const string ASSIGNEDTOASMEMBER = "_assignedToAsMember";
        const string TASKCHANGE = "_taskChange";
        const string WORKFLOWPARENTLIST = "_wfParentList";
        const string WORKFLOWITEM = "_workflowItem";
        const string ASSOCIATIONNAME = "_associationName";
        const string TASKINITIATOR = "_taskInitiator";
        const string NEWUSER = "_newUser";
        const string ISDECLARATIVE = "_isDeclarative";

        public override string EventTypeName {
            get { return "Lorvevex.Replicator.EventHandlers.WorkflowTaskItemEvent"; }
        }

        public override void Serialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields) {
            // The base fields go in first, and the task fields below are added only when the old
            // entity is a WorkflowTaskEntity.
            base.Serialize(Event, Fields);

            WorkflowTaskEntity workflowTask = Event.OldEntity as WorkflowTaskEntity;
            if (workflowTask != null) {
                Fields[ASSIGNEDTOASMEMBER] = workflowTask.AssignedToAsMember;
                Fields[TASKCHANGE] = workflowTask.TaskChange;
                // This reads WorkflowItem.ParentList, so a task with a null WorkflowItem throws
                // NullReferenceException here.
                Fields[WORKFLOWPARENTLIST] = workflowTask.WorkflowItem.ParentList;
                Fields[WORKFLOWITEM] = workflowTask.WorkflowItem;
                Fields[ASSOCIATIONNAME] = workflowTask.AssociationName;
                Fields[TASKINITIATOR] = workflowTask.TaskInitiator;
                Fields[NEWUSER] = workflowTask.NewUser;
                Fields[ISDECLARATIVE] = workflowTask.IsDeclarative;
            }
        }

        public override void Deserialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields, System.Type DeserializedEntityType) {

            // The base call must leave WorkflowTaskEntity objects in both slots. Otherwise olditem
            // or newtitem is null and the assignments below throw NullReferenceException.
            base.Deserialize(Event, Fields, DeserializedEntityType);

            WorkflowTaskEntity olditem = Event.OldEntity as WorkflowTaskEntity;
            WorkflowTaskEntity newtitem = Event.NewEntity as WorkflowTaskEntity;

            olditem.AssignedToAsMember = getField<IEntity>(Fields, ASSIGNEDTOASMEMBER);

            ReplicatorListEntity wfParentList = getField<ReplicatorListEntity>(Fields, WORKFLOWPARENTLIST);
            // Only the list's EntityName is kept, not the whole list entity. When the key yields
            // null, WFParentList is left unchanged.
            if (wfParentList != null)
                olditem.WFParentList = wfParentList.EntityName;

            olditem.WorkflowItem = getField<ReplicatorListItemEntity>(Fields, WORKFLOWITEM);
            olditem.AssociationName = getField<string>(Fields, ASSOCIATIONNAME);
            olditem.TaskInitiator = getField<ReplicatorUserEntity>(Fields, TASKINITIATOR);
            olditem.IsDeclarative = getField<bool>(Fields, ISDECLARATIVE);

            // The new entity's id is taken from the event id, not from the stored fields.
            newtitem.EntityId = Event.EventID;
            newtitem.TaskChange = getField<Hashtable>(Fields, TASKCHANGE);
            newtitem.NewUser = getField<ReplicatorUserEntity>(Fields, NEWUSER);
            // These two values are copied from the old entity, so both sides agree even though
            // they were stored only once.
            newtitem.AssignedToAsMember = olditem.AssignedToAsMember;
            newtitem.IsDeclarative = olditem.IsDeclarative;

            Event.OldEntity = olditem;
            Event.NewEntity = newtitem;
        }
    }
}
