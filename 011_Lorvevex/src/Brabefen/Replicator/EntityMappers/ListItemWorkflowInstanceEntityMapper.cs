/*
 * Turns list item workflow instance events into a Hashtable of named values and rebuilds them.
 * Serialize sends task details, a trimmed copy of the workflow instance and, when the parent is a
 * replicated list item, that item's ids, column-matching settings and metadata. Deserialize always
 * builds a new entity of the requested type and gives it a fresh parent item carrying only those
 * ids and match settings, then stores it as the event's old entity. The event's new entity is not
 * read or set in either direction.
 */
using System;
using System.Collections;
using System.Linq;
using Lorvevex.Replicator.EventHandlers;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Lorvevex.Replicator.Utilities;
using System.Collections.Generic;

namespace Brabefen.Replicator.EntityMappers
{
    internal class ListItemWorkflowInstanceEntityMapper : EntityMapperBase
    {
        #region Constants
        private const String LISTTITLE = "_listName";

        private const String CHANGES = "_changes";
        private const String SERIALTASK = "_serialTask";
        private const String CREATEDDATE = "_historyDate";
        private const String TASKINITIATOR = "_taskInitiator";
        private const String MODIFIEDUSERS = "WorkflowInstanceEvent+_modifiedUsers";

        /// <summary>
        /// These keys repeat the list item mapper's ListItemEvent+ strings, so the parent item's
        /// data is carried under the same names.
        /// </summary>
        private const String UNIQUE_ID = "ListItemEvent+_uniqueId";
        private const String REPLICATOR_ID = "ListItemEvent+_lorvevexReplicatorId";
        private const String ONLY_CONTAINS_KEYS = "ListItemEvent+_onlyReplicatorKeys";

        private const String USE_COLUMN_MATCHING = "ListItemEvent+_columnMatching";
        private const String MATCH_CREATED_DATE = "ListItemEvent+_matchCreatedTime";
        private const String MATCH1_FIELD_TITLE = "ListItemEvent+_match1Field";
        private const String MATCH1_FIELD_VALUE = "ListItemEvent+_match1";
        private const String MATCH2_FIELD_TITLE = "ListItemEvent+_match2Field";
        private const String MATCH2_FIELD_VALUE = "ListItemEvent+_match2";
        private const String FIELD_COLLECTION = "ListItemEvent+_fieldCollection";

        private const String MODIFIEDDUEDATE = "_dueDateModification";

        private const String LISTITEMMODIFIED = "ListItemEvent+_modifiedDate";
        private const String WORKFLOW = "_workFlow";
        #endregion

        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.ListItemWorkflowInstanceAdd"; }
        }

        #region Public Methods

        /// <summary>
        /// Empty, so no base-class pre-serialization runs for these events.
        /// </summary>
        public override void PreSerialize(ControllerEvent Event)
        {
        }

        /// <summary>
        /// Writes nothing when the old entity is null. The modified date sent is the current UTC
        /// time at serialization, not a value taken from the entity.
        /// </summary>
        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            ListItemWorkflowInstanceEntity WFIEntity = (ListItemWorkflowInstanceEntity)Event.OldEntity;
            if (WFIEntity != null)
            {
                Fields[LISTTITLE] = WFIEntity.ListTitle;

                Fields[CHANGES] = WFIEntity.Changes;
                Fields[SERIALTASK] = WFIEntity.SerialTask;
                Fields[CREATEDDATE] = WFIEntity.CreatedDate;
                Fields[TASKINITIATOR] = WFIEntity.TaskInitiator;
                Fields[MODIFIEDUSERS] = WFIEntity.ModifiedUsers;
                Fields[MODIFIEDDUEDATE] = WFIEntity.DueDateModification;

                Fields[LISTITEMMODIFIED] = DateTime.UtcNow;

                //strip out unwanted properties
                ListItemWorkflowInstanceEntity wfi = new ListItemWorkflowInstanceEntity();
                wfi.BaseTemplateName = WFIEntity.BaseTemplateName;
                wfi.WorkflowAssociationName = WFIEntity.WorkflowAssociationName;
                wfi.WorkflowModification = WFIEntity.WorkflowModification;
                wfi.WorkflowCreated = WFIEntity.WorkflowCreated;
                wfi.WorkflowInitiator = WFIEntity.WorkflowInitiator;

                wfi.IsDeclarative = WFIEntity.IsDeclarative;
                wfi.BaseId = WFIEntity.BaseId;
                // Users are copied one by one into a new list, so the same user objects are
                // shared. A null or empty list leaves wfi.Users at its default.
                if (WFIEntity.Users != null && WFIEntity.Users.Count > 0)
                {
                    wfi.Users = new List<IEntity>();
                    for (int i = 0; i < WFIEntity.Users.Count; i++)
                    {
                        wfi.Users.Add(WFIEntity.Users[i]);
                    }
                }
                wfi.ListTitle = WFIEntity.ListTitle;
                Fields[WORKFLOW] = wfi;

                // The is test also excludes a null parent. Any other parent type sends no item ids
                // or match data, and the receiving side finds none of those keys.
                if (WFIEntity.ParentEntity != null && WFIEntity.ParentEntity is ReplicatorListItemEntity)
                {
                    ReplicatorListItemEntity item = (ReplicatorListItemEntity)WFIEntity.ParentEntity;
                    Fields[UNIQUE_ID] = item.EntityId;
                    Fields[REPLICATOR_ID] = item.ReplicatorId;
                    Fields[ONLY_CONTAINS_KEYS] = item.OnlyContainsKeys;

                    Fields[USE_COLUMN_MATCHING] = item.UseColumnMatching;
                    Fields[MATCH_CREATED_DATE] = item.MatchCreatedTime;

                    // Match fields and the field collection are written only when MatchFields is
                    // non-null. The field collection is written only when Metadata is also
                    // non-null, and no empty collection is sent otherwise.
                    if (item.MatchFields != null)
                    {
                        if (item.MatchFields.Length > 0)
                        {
                            Fields[MATCH1_FIELD_TITLE] = item.MatchFields[0].InternalName;
                            Fields[MATCH1_FIELD_VALUE] = item.MatchFields[0].Value;

                            if (item.MatchFields.Length > 1)
                            {
                                Fields[MATCH2_FIELD_TITLE] = item.MatchFields[1].InternalName;
                                Fields[MATCH2_FIELD_VALUE] = item.MatchFields[1].Value;
                            }
                        }

                        ContextCollection fields = new ContextCollection();
                        if (item.Metadata != null)
                        {
                            foreach (Field f in item.Metadata)
                            {
                                fields.Add(f);
                            }

                            Fields[FIELD_COLLECTION] = fields;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// DeserializedEntityType must be ListItemWorkflowInstanceEntity or derive from it, or the
        /// cast throws. It also needs a public parameterless constructor for
        /// Activator.CreateInstance to succeed.
        /// </summary>
        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            IEntity oldentity = (IEntity)Activator.CreateInstance(DeserializedEntityType);
            ListItemWorkflowInstanceEntity WFIEntity = (ListItemWorkflowInstanceEntity)oldentity;

            if (WFIEntity != null)
            {
                // The event id is used as the entity id for the instance; the parent item reads
                // back the UNIQUE_ID key that was sent.
                WFIEntity.EntityId = Event.EventID;

                // The trimmed workflow copy is read back as WorkflowInstanceEntity, and only seven
                // of its properties are copied; its user list is not restored. A null result
                // leaves those properties at the new instance's defaults.
                WorkflowInstanceEntity wfi = getField<WorkflowInstanceEntity>(Fields, WORKFLOW);
                if (wfi != null)
                {
                    WFIEntity.BaseTemplateName = wfi.BaseTemplateName;
                    WFIEntity.WorkflowAssociationName = wfi.WorkflowAssociationName;
                    WFIEntity.WorkflowModification = wfi.WorkflowModification;
                    WFIEntity.WorkflowCreated = wfi.WorkflowCreated;
                    WFIEntity.WorkflowInitiator = wfi.WorkflowInitiator;
                    WFIEntity.IsDeclarative = wfi.IsDeclarative;
                    WFIEntity.BaseId = wfi.BaseId;
                }
                WFIEntity.ListTitle = getField<String>(Fields, LISTTITLE);

                WFIEntity.Changes = getField<String>(Fields, CHANGES);
                WFIEntity.SerialTask = getField<Boolean>(Fields, SERIALTASK);
                WFIEntity.CreatedDate = getField<DateTime>(Fields, CREATEDDATE);
                WFIEntity.TaskInitiator = getField<ReplicatorUserEntity>(Fields, TASKINITIATOR);
                WFIEntity.ModifiedUsers = getField<ArrayList>(Fields, MODIFIEDUSERS);
                WFIEntity.DueDateModification = getField<String>(Fields, MODIFIEDDUEDATE);

                // The parent is always a fresh item carrying only ids, the keys-only flag and
                // matching settings, even when the sender had no list item parent.
                ReplicatorListItemEntity item = new ReplicatorListItemEntity();
                item.EntityId = getField<Guid>(Fields, UNIQUE_ID);
                item.ReplicatorId = getField<Guid>(Fields, REPLICATOR_ID);
                item.OnlyContainsKeys = getField<Boolean>(Fields, ONLY_CONTAINS_KEYS);

                item.UseColumnMatching = getField<Boolean>(Fields, USE_COLUMN_MATCHING);
                item.MatchCreatedTime = getField<Boolean>(Fields, MATCH_CREATED_DATE);
                String matchField1 = getField<String>(Fields, MATCH1_FIELD_TITLE);
                String matchField2 = getField<String>(Fields, MATCH2_FIELD_TITLE);

                ContextCollection fields = getField<ContextCollection>(Fields, FIELD_COLLECTION);

                if (fields != null && fields.Count > 0)
                {
                    List<IMetadataEntity> mdEntities = new List<IMetadataEntity>();
                    Dictionary<String, IMetadataEntity> matchFields = new Dictionary<string, IMetadataEntity>();

                    // Unlike the list item mapper, matching fields are stored as the received
                    // Field objects themselves rather than new MetadataEntity copies. One entry is
                    // kept per name, and with a null or empty collection MatchFields stays unset.
                    foreach (Field f in fields)
                    {
                        if (!String.IsNullOrEmpty(matchField1) && f.Name == matchField1 && !matchFields.ContainsKey(f.Name))
                            matchFields[f.Name] = f;

                        if (!String.IsNullOrEmpty(matchField2) && f.Name == matchField2 && !matchFields.ContainsKey(f.Name))
                            matchFields[f.Name] = f;

                        if (f.Value is String)
                            ((IMetadataEntity)f).Value = f.Value.ToString();

                        mdEntities.Add(f);
                    }

                    item.MatchFields = matchFields.Values.ToArray();
                }
                WFIEntity.ParentEntity = item;
            }
            Event.OldEntity = WFIEntity;
        }
        #endregion
    }
}
