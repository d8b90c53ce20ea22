using System;
using Brabefen.Connections;
using Brabefen.EntityOperations.Interfaces;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator;
using Brabefen.Connections.SOM.Interfaces;
using Microsoft.SharePoint;
using Lorvevex.Replicator;


namespace Brabefen.EntityOperations.SOM
{
	/// <summary>
	/// List item operations for issue lists, where a cloned issue can exist on the list but still
	/// not be fetchable by the base item lookup.
	/// </summary>
	public class IssueListItemOperations : ListItemOperations
	{

		#region Constructors

		public IssueListItemOperations()
		{ }

		#endregion

		#region IEntityOperation Members

		public override bool CheckForConflict(int EventId, Brabefen.Entities.IEntity OldEntity, Brabefen.Entities.IEntity NewEntity, Brabefen.Entities.IEntity ParentEntity, Brabefen.Entities.IEntity Entity)
		{
			ReplicatorListItemEntity newItem = (ReplicatorListItemEntity)NewEntity;
			ReplicatorListItemEntity item = (ReplicatorListItemEntity)(Entity);
			bool hasConflict = false;

			hasConflict = base.CheckForConflict(EventId, OldEntity, NewEntity, ParentEntity, Entity);

			//If we could not fetch the underlying list item, but it exists, explicitly set a conflict to avoid index problems that can occur when cloning issues.
			if ((item == null) && !hasConflict)
			{
				try
				{
					if (ParentEntity != null && ((ReplicatorListEntity)ParentEntity).GetSPList().GetItemById(newItem.Id) != null)
						hasConflict = true;
				}
				catch
				{
				}
			}

			return hasConflict;
		}

		public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEnity, IEntity ParentEntity)
		{
			ReplicatorListItemEntity old = (ReplicatorListItemEntity)OldEntity;
			ReplicatorListItemEntity newListItemEntity = (ReplicatorListItemEntity)NewEnity;
			ReplicatorListItemEntity newListItem = null;
			ReplicatorListEntity parentList = (ReplicatorListEntity)ParentEntity;
			ReplicatorWebEntity parentWeb = parentList.ParentWeb;

			SPFolder folder = null;
			SPFileSystemObjectType spItemType = SPFileSystemObjectType.File;

			//Get the folder the list item is created in
			folder = createFolder(parentWeb, old, newListItemEntity.FolderPath, parentList, true, true);

			try
			{
				newListItem = CreateListItem(parentWeb, folder, parentList,
						   old, newListItemEntity, spItemType, newListItemEntity.Title, true, true);
			}
			catch (Exception ecx)
			{
				//Unlike the other list types. This one might be being created as a result of an attachment
				//so first thing to do is try to update it. If we do it will be because it was created because they had an
				//attachment so the updateunderlying may fix this.
				bool throwExc = true;
				// Only a COMException with this error code gets a second attempt, with the fifth
				// flag set to false. Any other exception is rethrown.
				if ((ecx.InnerException != null) && (ecx.InnerException is System.Runtime.InteropServices.COMException))
				{
					if (((System.Runtime.InteropServices.COMException)(ecx.InnerException)).ErrorCode == -2147217873)
					{
						// The result of the retry is returned.
						newListItem = CreateListItem(parentWeb, folder, parentList,
						   old, newListItemEntity, spItemType, newListItemEntity.Title, false, true);
						throwExc = false;
					}
				}
				if (throwExc)
					throw;

			}

			return newListItem;
		}

		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			if (!IsNew)
			{
				ReplicatorListItemEntity old = (ReplicatorListItemEntity)OldEntity;
				ReplicatorListItemEntity newListItem = (ReplicatorListItemEntity)NewEntity;
				ReplicatorListItemEntity target = (ReplicatorListItemEntity)TargetEntity;
				ReplicatorListEntity parentList = target.ParentList;
				ISOMConnectionArtifact si = (ISOMConnectionArtifact)OperationHost.Connection.FetchConnectionArtifactForEntity(parentList.ParentWeb.ParentSite);
				// Without a connection artifact for the site, an existing item is not updated at
				// all and the target is returned unchanged.
				if (si != null)
				{
					try
					{
						// The item is registered as an ignored clone only for the length of the
						// base update; finally removes it even when the update throws.
						si.AddIgnoreClone(target, parentList);
						TargetEntity = base.UpdateEntity(OldEntity, NewEntity, TargetEntity, IsNew);
					}
					finally
					{
						si.RemoveIgnoreClone(target, parentList);
					}
				}
			}
			else
			{
				TargetEntity = base.UpdateEntity(OldEntity, NewEntity, TargetEntity, IsNew);
			}
			return TargetEntity;
		}

		protected override ReplicatorListItemEntity updateUnderlyingSharePointItem(ReplicatorWebEntity ParentWeb, ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity FreshItem, bool ThrowExceptionOnMissingUsers, int OverrideListItemId, bool IsNew)
		{
			Exception exToThrow = null;

			//We want to update this list's attachments but catch any exceptions caused by it - After this object was cloned items in its list cant be indexed properly
			//Since it was created as a result of an issue we were moving (attached to the issue probably) it should be updated properly so catch the error
			//IE Missing issues attachments will cause exception because this issue cannot be indexed to find it. It should be properly indexed and update properly later.
			try
			{
				FreshItem = base.updateUnderlyingSharePointItem(ParentWeb, NewListItemEntity, FreshItem, ThrowExceptionOnMissingUsers, OverrideListItemId, IsNew);
			}
			catch (Exception ex)
			{
				exToThrow = ex;
			}

			// The item is refreshed even after a failure, so the caller sees current state before
			// the saved exception is rethrown. If the base call threw, FreshItem is still the
			// argument that was passed in.
			FreshItem.Refresh();

			// Rethrowing with "throw exToThrow" resets the exception's stack trace to this line.
			if (exToThrow != null)
				throw exToThrow;

			return FreshItem;
		}

		#endregion
	}
}
