/*
 * Serializes a workflow association event as a single old/new pair object under one key. It picks
 * a pair subclass from the old entity's runtime type. On reading, it unpacks the pair into the
 * event and copies the new association's user list into a typed array. It then sets the event's
 * sub type from the exact runtime type of the new association, and for the SPD kind also from the
 * old entity's list title and the event type.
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
    /// <summary>
    /// Holds the old and new association together so both travel under one field key. The derived
    /// pair classes add no members; only their runtime type differs.
    /// </summary>
    internal class WorkflowAssociationEntityPair {
        public WorkflowAssociationEntity OldWorkflowAssociationEntity;
        public WorkflowAssociationEntity NewWorkflowAssociationEntity;
    }

    internal class ListWorkflowAssociationEntityPair : WorkflowAssociationEntityPair {

    }

    internal class ContentTypeWorkflowAssociationEntityPair : WorkflowAssociationEntityPair {

    }

    internal class SPDWorkflowAssociationEntityPair : WorkflowAssociationEntityPair {

    }

    internal class SPDWebWorkflowAssociationEntityPair : WorkflowAssociationEntityPair {

    }

    internal class WorkflowAssociationEntityMapper : EntityMapperBase {
        const string WORKFLOWASSOCIATION = "WorkFlowAssociationEvent+_workflowAssociation";

        public override string EventTypeName {
            get { return "Lorvevex.Replicator.EventHandlers.WorkflowAssociationAddEvent"; }
        }

        public override void Serialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields) {

            WorkflowAssociationEntityPair workflowPair = null;
            // The tests run in order and the first match wins. A null OldEntity matches none of
            // them.
            if (Event.OldEntity is ContentTypeWorkflowAssociationEntity) {
                workflowPair = new ContentTypeWorkflowAssociationEntityPair();
            }
            else if (Event.OldEntity is SPDWorkflowAssociationEntity) {
                workflowPair = new SPDWorkflowAssociationEntityPair();
            }
            else if (Event.OldEntity is ListWorkflowAssociationEntity) {
                workflowPair = new ListWorkflowAssociationEntityPair();
            }
            else if (Event.OldEntity is SPDWebWorkflowAssociationEntityPair) {
                workflowPair = new SPDWebWorkflowAssociationEntityPair();
            }
            else if (Event.OldEntity is WorkflowAssociationEntity) {
                workflowPair = new WorkflowAssociationEntityPair();
            }
            // If no test matched, workflowPair is still null here and this line throws
            // NullReferenceException.
            workflowPair.OldWorkflowAssociationEntity = Event.OldEntity as WorkflowAssociationEntity;
            workflowPair.NewWorkflowAssociationEntity = Event.NewEntity as WorkflowAssociationEntity;

            Fields[WORKFLOWASSOCIATION] = workflowPair;
        }

        public override void Deserialize(Lorvevex.Replicator.EventHandlers.ControllerEvent Event, System.Collections.Hashtable Fields, System.Type DeserializedEntityType) {
            // If no pair is found under the key, the event is left exactly as it came in.
            WorkflowAssociationEntityPair workflowPair = getField<WorkflowAssociationEntityPair>(Fields, WORKFLOWASSOCIATION);
            if (workflowPair != null) {
                Event.OldEntity = workflowPair.OldWorkflowAssociationEntity;
                Event.NewEntity = workflowPair.NewWorkflowAssociationEntity;
                WorkflowAssociationEntity newWorkflow = Event.NewEntity as WorkflowAssociationEntity;
                if (newWorkflow != null) {
                    // A null or empty UsersArrayList leaves Users unchanged. Otherwise each
                    // element is cast to IEntity, which throws InvalidCastException for any other
                    // type.
                    if (newWorkflow.UsersArrayList != null && newWorkflow.UsersArrayList.Count > 0)
                    {
                        newWorkflow.Users = new IEntity[newWorkflow.UsersArrayList.Count];
                        for (int index = 0; index < newWorkflow.UsersArrayList.Count; index++)
                            newWorkflow.Users[index] = (IEntity)newWorkflow.UsersArrayList[index];
                    }
                    // The comparison uses the exact type (GetType() ==), not is, so a subclass of
                    // any of these types falls through to ADD_SITE.
                    if (newWorkflow.GetType() == typeof(ListWorkflowAssociationEntity))
                        Event.SubEventType = (int)WorkflowEvents.ADD_TASK_LIST;
                    else if (newWorkflow.GetType() == typeof(ContentTypeWorkflowAssociationEntity))
                        Event.SubEventType = (int)WorkflowEvents.ADD_CT;
                    else if (newWorkflow.GetType() == typeof(SPDWorkflowAssociationEntity)) {
                        // The old entity is read as an SPD association. If it is a different type,
                        // the as-cast yields null and reading ListTitle throws. Example: ListTitle
                        // "Tasks" gives ADD_SITE_LIST whatever the event type is. An empty title
                        // with ADD_DECLARATIVE_WORKFLOW gives the declarative sub type, and
                        // anything else gives ADD_SITE_CT.
                        if(!string.IsNullOrEmpty((Event.OldEntity as SPDWorkflowAssociationEntity).ListTitle))
                            Event.SubEventType = (int)WorkflowEvents.ADD_SITE_LIST;
                        else if (Event.EventType == (int)ControllerEventType.ADD_DECLARATIVE_WORKFLOW)
                            Event.SubEventType = (int)WorkflowEvents.ADD_DECLARATIVE_WORKFLOW_ASSOCIATION;
                        else
                            Event.SubEventType = (int)WorkflowEvents.ADD_SITE_CT;
                    }
                    else
                        Event.SubEventType = (int)WorkflowEvents.ADD_SITE;
                }
            }  
        }
    }
}
