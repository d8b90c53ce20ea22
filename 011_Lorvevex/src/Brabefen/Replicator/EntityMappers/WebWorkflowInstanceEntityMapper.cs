/*
 * Maps the workflow instance add event by storing the event's old entity under one key. On
 * reading, it puts the recovered workflow instance in both the old and new slots. A second mapper
 * takes all its behaviour from ListItemWorkflowInstanceEntityMapper and changes only the event
 * type name it reports.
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
    internal class WebWorkflowInstanceEntityMapper : EntityMapperBase {
        const string WORKFLOWINSTANCE = "_workFlow";

        public override string EventTypeName {
            get { return "Lorvevex.Replicator.EventHandlers.WebWorkflowInstanceAdd"; }
        }

        /// <summary>
        /// This empty override replaces the inherited PreSerialize, so nothing runs for this event
        /// before Serialize.
        /// </summary>
        public override void PreSerialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event) {
        }

        public override void Serialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields) {
            // The old entity, not the new one, is what gets stored, and Deserialize restores it to
            // both slots.
            Fields[WORKFLOWINSTANCE] = Event.OldEntity;
        }


        public override void Deserialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields, System.Type DeserializedEntityType) {
            Event.OldEntity = getField<WorkflowInstanceEntity>(Fields, WORKFLOWINSTANCE);
            Event.NewEntity = Event.OldEntity;
        }

    }

    /// <summary>
    /// Only the event type name is overridden, so serialization follows
    /// ListItemWorkflowInstanceEntityMapper.
    /// </summary>
    internal class ListItemWorkflowInstanceModifyEntityMapper : ListItemWorkflowInstanceEntityMapper {
        public override string EventTypeName {
            get {
                return "Lorvevex.Replicator.EventHandlers.WorkflowInstanceModifyEvent";
            }
        }
    }
}
