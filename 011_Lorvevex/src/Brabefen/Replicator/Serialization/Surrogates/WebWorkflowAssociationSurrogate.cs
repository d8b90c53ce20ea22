/*
 * Writes a web workflow association pair under the legacy web workflow association type name and
 * leaves all data to the base surrogate. Reading first seeds both sides of the pair with plain
 * WorkflowAssociationEntity objects, then lets the base surrogate read into the pair.
 */
using System.Runtime.Serialization;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	class WebWorkflowAssociationSurrogate : WorkflowAssociationPairSurrogate
	{
		public override void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.WebWorkflowAssociation";
			info.AssemblyName = "Lorvevex.Replicator";
			base.GetObjectData(obj, info, context);
		}

		public override object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			EntityMappers.WorkflowAssociationEntityPair pair = (EntityMappers.WorkflowAssociationEntityPair)obj;
			pair.OldWorkflowAssociationEntity = new Entities.WorkflowAssociationEntity();
			pair.NewWorkflowAssociationEntity = new Entities.WorkflowAssociationEntity();

			pair = (EntityMappers.WorkflowAssociationEntityPair)base.SetObjectData(obj, info, context, selector);

			return pair;
		}
	}
}
