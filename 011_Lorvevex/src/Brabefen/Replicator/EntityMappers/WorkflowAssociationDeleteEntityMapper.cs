/*
 * Binds the workflow association delete event type name to the field mapping inherited unchanged
 * from WorkflowAssociationEntityMapper.
 */
using Lorvevex.Replicator.EventHandlers;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator;

namespace Brabefen.Replicator.EntityMappers
{
    internal class WorkflowAssociationDeleteEntityMapper : WorkflowAssociationEntityMapper
    {
        #region Methods
        #endregion

        #region Properties
        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.WorkflowAssociationDeleteEvent"; }
        }
        #endregion
    }
}
