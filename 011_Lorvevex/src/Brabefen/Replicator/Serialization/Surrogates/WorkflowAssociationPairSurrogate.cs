/*
 * Base surrogate for a pair of workflow associations. The new association's settings are written
 * under WorkflowAssociation+ keys, together with the old association's name as the previous name.
 * SetObjectData fills the pair in place and creates either entity only when it is missing, so a
 * subclass can put its own entity types in first. If the new settings cannot be read, the pair's
 * new entity is cleared, matching a pair that was written without one. Both methods are virtual,
 * and SPDWorkflowAssociationSurrogate calls them before handling its own keys.
 */
using System.Collections;
using System.Runtime.Serialization;
using System.Text;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.EntityMappers;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Lorvevex.Replicator.ReplicationMaps;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	internal class WorkflowAssociationPairSurrogate : ISerializationSurrogate
	{
		private const string BASETEMPLATENAME = "WorkflowAssociation+_templateName";

		private const string NAME = "WorkflowAssociation+_name";

		private const string PREVIOUSNAME = "WorkflowAssociation+_previousName";

		private const string ASSOCIATIONDATA = "WorkflowAssociation+_associationData";

		private const string TASKLISTTITLE = "WorkflowAssociation+_taskListTitle";

		private const string HISTORYLISTTITLE = "WorkflowAssociation+_historyListTitle";

		private const string ALLOWMANUAL = "WorkflowAssociation+_allowManual";

		private const string AUTOSTARTCREATE = "WorkflowAssociation+_autoStartCreate";

		private const string AUTOSTARTCHANGE = "WorkflowAssociation+_autoStartChange";

		private const string ENABLED = "WorkflowAssociation+_enabled";

		private const string ISDECLARATIVE = "WorkflowAssociation+_isDeclarative";

		private const string USERS = "WorkflowAssociation+_users";

		private const string USER1 = "WorkflowAssociation+user1";

		private const string USER2 = "WorkflowAssociation+user2";

		private const string CONTENTTYPEPUSHDOWN = "WorkflowAssociation+_contentTypePushDown";

		public virtual void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			WorkflowAssociationEntityPair workflowAssociationEntityPair = (WorkflowAssociationEntityPair)obj;
			WorkflowAssociationEntity newWorkflowAssociationEntity = workflowAssociationEntityPair.NewWorkflowAssociationEntity;
			// When there is no new entity, none of its keys are written and only the previous name
			// goes out.
			if (newWorkflowAssociationEntity != null)
			{
				info.AddValue("WorkflowAssociation+_templateName", newWorkflowAssociationEntity.BaseTemplateName);
				info.AddValue("WorkflowAssociation+_name", newWorkflowAssociationEntity.EntityName);
				info.AddValue("WorkflowAssociation+_associationData", newWorkflowAssociationEntity.AssociationData);
				info.AddValue("WorkflowAssociation+_taskListTitle", newWorkflowAssociationEntity.TaskListTitle);
				info.AddValue("WorkflowAssociation+_historyListTitle", newWorkflowAssociationEntity.HistoryListTitle);
				info.AddValue("WorkflowAssociation+_allowManual", newWorkflowAssociationEntity.AllowManual);
				info.AddValue("WorkflowAssociation+_autoStartCreate", newWorkflowAssociationEntity.AutoStartCreate);
				info.AddValue("WorkflowAssociation+_autoStartChange", newWorkflowAssociationEntity.AutoStartChange);
				info.AddValue("WorkflowAssociation+_enabled", newWorkflowAssociationEntity.Enabled);
				info.AddValue("WorkflowAssociation+_isDeclarative", newWorkflowAssociationEntity.IsDeclarative);
				// Users is stored as an ArrayList copy, and SetObjectData hands it back through
				// UsersArrayList.
				ArrayList value = new ArrayList(newWorkflowAssociationEntity.Users);
				info.AddValue("WorkflowAssociation+_users", value);
				info.AddValue("WorkflowAssociation+user1", newWorkflowAssociationEntity.User1);
				info.AddValue("WorkflowAssociation+user2", newWorkflowAssociationEntity.User2);
				info.AddValue("WorkflowAssociation+_contentTypePushDown", newWorkflowAssociationEntity.ContentTypePushDown);
			}
			// Written in every case, so the old entity must not be null here.
			info.AddValue("WorkflowAssociation+_previousName", workflowAssociationEntityPair.OldWorkflowAssociationEntity.EntityName);
		}

		public virtual object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			WorkflowAssociationEntityPair workflowAssociationEntityPair = (WorkflowAssociationEntityPair)obj;
			// Missing entities are created, and existing ones, such as SPD entities placed by a
			// subclass, are kept.
			if (workflowAssociationEntityPair.OldWorkflowAssociationEntity == null)
			{
				workflowAssociationEntityPair.OldWorkflowAssociationEntity = new WorkflowAssociationEntity();
			}
			if (workflowAssociationEntityPair.NewWorkflowAssociationEntity == null)
			{
				workflowAssociationEntityPair.NewWorkflowAssociationEntity = new WorkflowAssociationEntity();
			}
			WorkflowAssociationEntity oldWorkflowAssociationEntity = workflowAssociationEntityPair.OldWorkflowAssociationEntity;
			WorkflowAssociationEntity newWorkflowAssociationEntity = workflowAssociationEntityPair.NewWorkflowAssociationEntity;
			// Read outside the try, so a missing previous name throws to the caller instead of
			// clearing the new entity.
			oldWorkflowAssociationEntity.EntityName = info.GetString("WorkflowAssociation+_previousName");
			try
			{
				// A pair written with no new entity has only the previous name, so this first read
				// throws SerializationException. The catch then sets the new entity to null,
				// restoring that shape. Values read before a later missing key are lost with the
				// discarded entity.
				newWorkflowAssociationEntity.BaseTemplateName = info.GetString("WorkflowAssociation+_templateName");
				newWorkflowAssociationEntity.EntityName = info.GetString("WorkflowAssociation+_name");
				newWorkflowAssociationEntity.AssociationData = info.GetString("WorkflowAssociation+_associationData");
				newWorkflowAssociationEntity.TaskListTitle = info.GetString("WorkflowAssociation+_taskListTitle");
				newWorkflowAssociationEntity.HistoryListTitle = info.GetString("WorkflowAssociation+_historyListTitle");
				newWorkflowAssociationEntity.AllowManual = info.GetBoolean("WorkflowAssociation+_allowManual");
				newWorkflowAssociationEntity.AutoStartCreate = info.GetBoolean("WorkflowAssociation+_autoStartCreate");
				newWorkflowAssociationEntity.AutoStartChange = info.GetBoolean("WorkflowAssociation+_autoStartChange");
				newWorkflowAssociationEntity.Enabled = info.GetBoolean("WorkflowAssociation+_enabled");
				newWorkflowAssociationEntity.IsDeclarative = info.GetBoolean("WorkflowAssociation+_isDeclarative");
				newWorkflowAssociationEntity.UsersArrayList = (ArrayList)info.GetValue("WorkflowAssociation+_users", typeof(ArrayList));
				// Both users are cast to ReplicatorUserEntity. A value of another type throws
				// InvalidCastException, which the catch below does not handle.
				newWorkflowAssociationEntity.User1 = (ReplicatorUserEntity)info.GetValue("WorkflowAssociation+user1", typeof(ReplicatorUserEntity));
				newWorkflowAssociationEntity.User2 = (ReplicatorUserEntity)info.GetValue("WorkflowAssociation+user2", typeof(ReplicatorUserEntity));
				newWorkflowAssociationEntity.ContentTypePushDown = info.GetBoolean("WorkflowAssociation+_contentTypePushDown");
			}
			catch (SerializationException)
			{
				// Only SerializationException is handled here; other exceptions pass on to the
				// caller.
				workflowAssociationEntityPair.NewWorkflowAssociationEntity = null;
			}
			return workflowAssociationEntityPair;
		}
	}
}
