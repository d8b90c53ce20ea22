/*
 * Extends the workflow association pair surrogate for list associations. On write it stores the
 * base pair's values under the legacy list association type name and adds the list title. On read
 * it seeds both sides of the pair with list association entities before the base read, then sets
 * the title on them.
 */
using System.Runtime.Serialization;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    internal class ListWorkflowAssociationSurrogate : WorkflowAssociationPairSurrogate
    {
        #region Private Constants

        private const string LISTTITLE = "_listTitle";

        #endregion

        #region Public Overrides

        public override void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.ListWorkflowAssociation";
            info.AssemblyName = "Lorvevex.Replicator";

            // The list title is taken from the old entity only; the new entity's title is not
            // written.
            base.GetObjectData(obj, info, context);

            EntityMappers.WorkflowAssociationEntityPair workFlowAssoPair = (EntityMappers.WorkflowAssociationEntityPair)obj;
            Entities.ListWorkflowAssociationEntity listWorkFlowAssociation = (Entities.ListWorkflowAssociationEntity)workFlowAssoPair.OldWorkflowAssociationEntity;

            info.AddValue(LISTTITLE, listWorkFlowAssociation.ListTitle);
        }

        public override object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            EntityMappers.WorkflowAssociationEntityPair workFlowAssoPair = (EntityMappers.WorkflowAssociationEntityPair)obj;
            // Both sides are created as list association entities first; the casts below expect
            // the pair returned by the base call to hold this type.
            workFlowAssoPair.OldWorkflowAssociationEntity = new Entities.ListWorkflowAssociationEntity();
            workFlowAssoPair.NewWorkflowAssociationEntity = new Entities.ListWorkflowAssociationEntity();

            workFlowAssoPair = (EntityMappers.WorkflowAssociationEntityPair)base.SetObjectData(obj, info, context, selector);
            Entities.ListWorkflowAssociationEntity listWorkFlowAssociation = (Entities.ListWorkflowAssociationEntity)workFlowAssoPair.OldWorkflowAssociationEntity;
            Entities.ListWorkflowAssociationEntity newListWorkFlowAssociation = (Entities.ListWorkflowAssociationEntity)workFlowAssoPair.NewWorkflowAssociationEntity;

            listWorkFlowAssociation.ListTitle = info.GetString(LISTTITLE);
            // The new side is checked for null after the base read; when it is set, it gets the
            // same stored title as the old side.
            if (newListWorkFlowAssociation != null)
                newListWorkFlowAssociation.ListTitle = info.GetString(LISTTITLE);

            return workFlowAssoPair;
        }

        #endregion
    }
}
