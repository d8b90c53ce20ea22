/*
 * Declares what a SOM connection artifact adds to IConnectionArtifact: updates to items,
 * check-outs and files, lookups of list item ids and the recycle bin, and changes to workflows and
 * the event cache. Several workflow methods take a raw query string rather than entities.
 * SharePointWebPart hands out the ISPWebPart interface.
 */
using Brabefen.Replicator.Entities;
using System;

namespace Brabefen.Connections.SOM.Interfaces
{
	public interface ISOMConnectionArtifact : IConnectionArtifact
	{
		void AddIgnoreClone(ReplicatorListItemEntity ListItem, ReplicatorListEntity List);

		void RemoveIgnoreClone(ReplicatorListItemEntity ListItem, ReplicatorListEntity List);

		void UpdateListItem(ReplicatorListItemEntity ListItemEntity, int VersionId, DateTime CreatedDate, DateTime ModifiedDate, DateTime ModifiedFileDate, int Editor);

		/// <summary>
		/// This overload takes one new user and one new date. The overload below also takes the
		/// parent web and the old date and user alongside the new ones.
		/// </summary>
		void UpdateCheckOut(ReplicatorListItemEntity ListItemEntity, ReplicatorUserEntity CheckOutUser, DateTime NewCheckoutDate);

		void UpdateCheckOut(ReplicatorWebEntity ParentWeb, ReplicatorListItemEntity ListItemEntity, DateTime CheckOutDate, DateTime NewCheckoutDate, ReplicatorUserEntity OldUser, ReplicatorUserEntity NewUser);

		int GetNextAvailableId(ReplicatorListEntity List);

		bool CheckRecycleBinForItemId(Guid ListId, int ListItemId);

		/// <summary>
		/// Both ids come back through out parameters, so an implementation must assign each before
		/// it returns.
		/// </summary>
		void GetSurveyAuthorEditor(ReplicatorListItemEntity NewListItem, out int AuthorId, out int EditorId);

		void UpdateContentDatabaseEventCache(ReplicatorSiteEntity Site, ReplicatorListItemEntity WorkflowListItem, Guid WorkflowInstanceId);

		void UpdateEventCache(Guid TaskListId, int ItemId, string ItemName, string ItemFullUrl);

		DateTime GetWorkflowHistoryCreateDate(string Query);

		string GetWorkflowData(string Query);

		void UpdateWorkflowHistoryFlag(string Query);

		Brabefen.Entities.SOM.LookAndFeel.ISPWebPart SharePointWebPart
		{
			get;
		}

		Guid GetRecycleBinItemGuid(ReplicatorListItemEntity ListItemEntity, ReplicatorListEntity ParentListEntity);

		void UpdateWorkflowAssociation(Guid Id, DateTime Created, DateTime Modified);

		Guid GetPreviousWorkflowVersionId(string Query);

		void UpdateFile(ReplicatorListItemEntity FileEntity, ReplicatorListItemEntity OldFileEntity, ReplicatorListItemEntity NewFileEntity);
	}
}
