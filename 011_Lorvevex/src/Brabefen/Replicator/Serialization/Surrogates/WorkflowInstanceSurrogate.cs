/*
 * Writes and reads a WorkflowInstanceEntity under fixed field names. GetObjectData stores the
 * scalar values, the initiator and a copy of Users as an ArrayList. SetObjectData fills the object
 * it is given in place and returns it, rebuilding Users as a new List<IEntity>. Both methods are
 * virtual.
 */
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	internal class WorkflowInstanceSurrogate : ISerializationSurrogate
	{
		private const string BASETEMPLATENAME = "_baseTemplateName";

		private const string NAME = "_workFlowAssociationName";

		private const string USERS = "_users";

		private const string WORKFLOWMODIFICATION = "_workFlowModification";

		private const string WORKFLOWCREATED = "_workflowCreated";

		private const string WORKFLOWINITIATOR = "_workflowInitiator";

		private const string BASEID = "_baseId";

		private const string ISDECLARATIVE = "_isDeclarative";

		public virtual void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			WorkflowInstanceEntity workflowInstanceEntity = (WorkflowInstanceEntity)obj;
			info.AddValue("_baseTemplateName", workflowInstanceEntity.BaseTemplateName);
			info.AddValue("_workFlowAssociationName", workflowInstanceEntity.WorkflowAssociationName);
			info.AddValue("_workFlowModification", workflowInstanceEntity.WorkflowModification);
			info.AddValue("_workflowCreated", workflowInstanceEntity.WorkflowCreated);
			info.AddValue("_workflowInitiator", workflowInstanceEntity.WorkflowInitiator);
			info.AddValue("_baseId", workflowInstanceEntity.BaseId);
			info.AddValue("_isDeclarative", workflowInstanceEntity.IsDeclarative);
			// The users are stored as an ArrayList, and SetObjectData expects that type back under
			// _users.
			ArrayList value = new ArrayList(workflowInstanceEntity.Users);
			info.AddValue("_users", value);
		}

		public virtual object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			WorkflowInstanceEntity workflowInstanceEntity = (WorkflowInstanceEntity)obj;
			workflowInstanceEntity.BaseTemplateName = info.GetString("_baseTemplateName");
			workflowInstanceEntity.WorkflowAssociationName = info.GetString("_workFlowAssociationName");
			ArrayList arrayList = new ArrayList();
			// A missing _users key throws SerializationException, and none of the fields that
			// follow get set.
			arrayList = (ArrayList)info.GetValue("_users", typeof(ArrayList));
			workflowInstanceEntity.Users = new List<IEntity>();
			// Each stored element is cast to IEntity, and an element of another type throws
			// InvalidCastException. A stored empty list yields an empty Users list rather than
			// null.
			for (int i = 0; i < arrayList.Count; i++)
			{
				workflowInstanceEntity.Users.Add((IEntity)arrayList[i]);
			}
			workflowInstanceEntity.WorkflowModification = info.GetString("_workFlowModification");
			workflowInstanceEntity.WorkflowCreated = info.GetDateTime("_workflowCreated");
			workflowInstanceEntity.BaseId = (Guid)info.GetValue("_baseId", typeof(Guid));
			workflowInstanceEntity.IsDeclarative = info.GetBoolean("_isDeclarative");
			// The initiator is read last and cast to ReplicatorUserEntity, the type
			// UserSurrogate's SetObjectData returns.
			workflowInstanceEntity.WorkflowInitiator = (ReplicatorUserEntity)info.GetValue("_workflowInitiator", typeof(ReplicatorUserEntity));
			return workflowInstanceEntity;
		}
	}
}
