using System;
using System.Data;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;
using Lorvevex.Replicator.SharePointEvents;

namespace Brabefen.Replicator.SharePointEvents
{
    /// <summary>
    /// A workflow association of a list, or of a content type, was added or changed. ListID names
    /// the list; a comma in SourceData marks a content type association. Web associations (no list
    /// and no comma) are handled by the SharePoint 2010 class that EventFactory loads by name.
    /// </summary>
    public class WorkflowAssociationEvent : ListEvent
    {
        /// <summary>
        /// The values are the stored event codes that EventFactory routes to WorkflowAssociationEvent.
        /// </summary>
        public new enum Events
        {
            WorkflowAssociationAdd = 4000,
            WorkflowAssociationUpdate = 4001,
            WorkflowAssociationDelete = 4002
        }

        /// <summary>
        /// Setting names read by their string form, so renaming one changes which stored setting is
        /// read.
        /// </summary>
        public enum WorkflowEventSettings
        {
            /// <summary>
            /// Boolean: default (false) - Renames the association on the destination to the source's
            /// name when both refer to the same workflow template.
            /// </summary>
            RemapName
        }

        public WorkflowAssociationEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        /// <summary>
        /// The association as recorded, under the list that holds it.
        /// </summary>
        protected internal override IEntity RetrieveOldEntity(IReplicatorEventController EventController, out bool EntityFilled)
        {
            EntityFilled = true;
            WorkflowAssociationEntity association;
            if (!string.IsNullOrEmpty(this.SourceData) && this.SourceData.Contains(","))
                association = new ContentTypeWorkflowAssociationEntity();
            else
                association = new ListWorkflowAssociationEntity();
            association.ParentEntity = this.SourceList;
            association.EntityName = string.IsNullOrEmpty(this.PreviousName) ? this.ItemName : this.PreviousName;
            if (this.ItemGuid != Guid.Empty)
                association.EntityId = this.ItemGuid;
            return association;
        }

        /// <summary>
        /// The association as it is now; a deleted one has none.
        /// </summary>
        protected internal override IEntity RetrieveNewEntity(IReplicatorEventController EventController, IEntity OldEntity, out bool EntityFilled)
        {
            EntityFilled = false;
            if (this.EventTypeId == (int)Events.WorkflowAssociationDelete || this.SourceList == null)
                return null;
            try
            {
                return EventController.EntityOperations.FindEntity(this.SourceList, OldEntity, null);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
