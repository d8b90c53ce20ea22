/*
 * Reuses the base workflow instance surrogate and only renames the written type to the legacy web
 * workflow instance. Reading returns the base result cast to WorkflowInstanceEntity.
 */
using System.Runtime.Serialization;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	class WebWorkflowInstanceSurrogate : WorkflowInstanceSurrogate
	{
		public override void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			// The names are assigned after the base call, so they replace any names the base set.
			base.GetObjectData(obj, info, context);
			info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.WebWorkFlowInstance";
			info.AssemblyName = "Lorvevex.Replicator";
		}

		public override object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			return (Entities.WorkflowInstanceEntity)base.SetObjectData(obj, info, context, selector);
		}
	}
}
