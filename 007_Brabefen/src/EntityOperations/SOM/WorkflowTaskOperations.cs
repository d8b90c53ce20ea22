using System;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;

namespace Brabefen.EntityOperations.SOM
{
	/// <summary>
	/// Operations on the task items of a workflow, and on the workflow's history list: when the
	/// workflow started, who approved it, and rewriting its history rows on the target. The
	/// history list is read and written through the content database, as for workflow instances.
	/// </summary>
	public class WorkflowTaskOperations : ListItemOperations
	{
		public WorkflowTaskOperations()
		{ }

		public WorkflowTaskOperations(IEntityOperationHost OperationHost)
			: base(OperationHost)
		{ }

		/// <summary>
		/// When the workflow instance was created, as its history list records it.
		/// </summary>
		public DateTime WorkflowHistoryCreateDate(SPSite Site, string HistorySchema, string HistoryListId, string ItemId, string WorkflowInstanceId)
		{
			return historyOperations().getWorkflowHistoryCreateDate(siteEntity(Site), HistorySchema, HistoryListId, ItemId, WorkflowInstanceId);
		}

		/// <summary>
		/// The user who last approved the workflow instance, or null.
		/// </summary>
		public ReplicatorUserEntity GetWorkflowApprover(ReplicatorSiteEntity Site, string HistorySchema, string HistoryListId, string ItemId, string WorkflowInstanceId)
		{
			return historyOperations().getWorkflowApprover(Site, HistorySchema, HistoryListId, ItemId, WorkflowInstanceId);
		}

		/// <summary>
		/// Marks the instance's history rows as seen, so that they are rewritten only once.
		/// </summary>
		public void UpdateWorkflowHistoryFlag(SPSite Site, string HistorySchema, string HistoryListId, string ItemId, string WorkflowInstanceId)
		{
			historyOperations().updateWorkflowHistoryFlag(siteEntity(Site), HistorySchema, HistoryListId, ItemId, WorkflowInstanceId);
		}

		/// <summary>
		/// Gives the instance's history rows the source's date and the target's user.
		/// </summary>
		public void UpdateWorkflowHistory(SPSite Site, string HistorySchema, string HistoryListId, string HistoryDate, string ItemId, string WorkflowInstanceId, string UserId, string SourceUser, string DestUser)
		{
			historyOperations().updateWorkflowHistory(null, siteEntity(Site), HistorySchema, HistoryListId, HistoryDate, ItemId, WorkflowInstanceId, UserId, SourceUser, DestUser);
		}

		private ListItemWorkflowInstanceOperations historyOperations()
		{
			return new ListItemWorkflowInstanceOperations() { OperationHost = this.OperationHost };
		}

		/// <summary>
		/// The site collection as an entity under the connection's repository.
		/// </summary>
		private ReplicatorSiteEntity siteEntity(SPSite Site)
		{
			ReplicatorSiteEntity site = new ReplicatorSiteEntity();
			site.SetSPSite(OperationHost.Connection.RepositoryEntity, Site);
			return site;
		}
	}
}
