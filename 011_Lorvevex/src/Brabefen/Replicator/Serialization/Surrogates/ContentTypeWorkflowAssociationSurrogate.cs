/*
 * Extends the workflow association pair surrogate with the content type name and, when one is set,
 * the list that owns the content type, all written under the legacy content type workflow
 * association type name. On writing, the owning list is looked up by title through the parent web
 * and stored as a list entity. On reading, only that list's title is taken back into both sides of
 * the pair.
 */
using System.Text;
using System.Runtime.Serialization;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	class ContentTypeWorkflowAssociationSurrogate : WorkflowAssociationPairSurrogate
	{
		const string CONTENTTYPEPARENTLIST = "_contentTypeParentList";
		const string CONTENTTYPENAME = "_contentTypeName";

		public override void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.ContentTypeWorkflowAssociation";
			info.AssemblyName = "Lorvevex.Replicator";
			base.GetObjectData(obj, info, context);
			EntityMappers.WorkflowAssociationEntityPair pair = (EntityMappers.WorkflowAssociationEntityPair)obj;
			ContentTypeWorkflowAssociationEntity oldSPEnt = (ContentTypeWorkflowAssociationEntity)pair.OldWorkflowAssociationEntity;
			// When the association has no parent list, the key is not added at all, which is why
			// reading has to cope with a missing key.
			if (!string.IsNullOrEmpty(oldSPEnt.ContentTypeParentList))
			{
				ReplicatorWebEntity web = oldSPEnt.ParentEntity as ReplicatorWebEntity;
				ReplicatorListEntity list = new ReplicatorListEntity();
				list.SetSPList(web, web.GetSPWeb().Lists[oldSPEnt.ContentTypeParentList]);
				info.AddValue(CONTENTTYPEPARENTLIST, list);
			}
			info.AddValue(CONTENTTYPENAME, oldSPEnt.ContentTypeName);
		}

		public override object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			EntityMappers.WorkflowAssociationEntityPair pair = (EntityMappers.WorkflowAssociationEntityPair)obj;
			// Both sides of the pair are set to content type association entities before the base
			// call, and the casts after it expect these types.
			pair.OldWorkflowAssociationEntity = new ContentTypeWorkflowAssociationEntity();
			pair.NewWorkflowAssociationEntity = new ContentTypeWorkflowAssociationEntity();

			pair = (EntityMappers.WorkflowAssociationEntityPair)base.SetObjectData(obj, info, context, selector);

			ContentTypeWorkflowAssociationEntity oldSPEnt = (ContentTypeWorkflowAssociationEntity)pair.OldWorkflowAssociationEntity;
			ContentTypeWorkflowAssociationEntity newSPEnt = (ContentTypeWorkflowAssociationEntity)pair.NewWorkflowAssociationEntity;

			ReplicatorListEntity list;
			try
			{
				// GetValue throws SerializationException for a name that was never added, which is
				// the case for an association without a parent list; that case is treated as no
				// list.
				list = (ReplicatorListEntity)info.GetValue(CONTENTTYPEPARENTLIST, typeof(ReplicatorListEntity));
			}
			catch (SerializationException)
			{
				list = null;
			}
			if (list != null)
			{
				oldSPEnt.ContentTypeParentList = list.Title;
				if (newSPEnt != null)
				{
					newSPEnt.ContentTypeParentList = list.Title;
				}
			}
			oldSPEnt.ContentTypeName = info.GetString(CONTENTTYPENAME);
			if (newSPEnt != null)
			{
				newSPEnt.ContentTypeName = info.GetString(CONTENTTYPENAME);
			}
			return pair;
		}
	}
}
