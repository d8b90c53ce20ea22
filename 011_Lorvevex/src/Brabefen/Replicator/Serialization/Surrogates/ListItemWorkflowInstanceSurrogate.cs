/*
 * Adds the list title to the base workflow instance data and renames the written type to the
 * legacy list item workflow instance.
 */
using System.Text;
using System.Runtime.Serialization;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	class ListItemWorkflowInstanceSurrogate : WorkflowInstanceSurrogate
	{
		const string LISTTITLE = "_listTitle";

		public override void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			// The base call comes first, so the type names assigned after it are the ones
			// recorded, whatever the base set.
			base.GetObjectData(obj, info, context);
			info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.ListItemWorkFlowInstance";
			info.AssemblyName = "Lorvevex.Replicator";
			Entities.ListItemWorkflowInstanceEntity ent = (Entities.ListItemWorkflowInstanceEntity)obj;
			info.AddValue(LISTTITLE, ent.ListTitle);
		}

		public override object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			// The cast to the list item entity requires the base call to return that type; the
			// list title is then filled in on the same object.
			Entities.WorkflowInstanceEntity baseEnt = (Entities.WorkflowInstanceEntity)base.SetObjectData(obj, info, context, selector);
			Entities.ListItemWorkflowInstanceEntity ent = (Entities.ListItemWorkflowInstanceEntity)baseEnt;
			ent.ListTitle = info.GetString(LISTTITLE);

			return ent;
		}
	}
}
