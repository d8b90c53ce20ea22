using System;
using Brabefen.Entities;
using Brabefen.EntityOperations;
using Brabefen.EntityOperations.Interfaces;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Lorvevex.Replicator;
using System.Collections.Generic;

namespace Brabefen.EntityOperations.SOM
{
	public class ListClearOperations : ListOperations, IClearEntityOperation, IEntityOperation
	{
		public ListClearOperations()
		{
		}

		public IEntity ClearEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity)
		{
			bool deletedWithError = false;
			string errorMessage = string.Empty;

			ReplicatorListEntity targetList = (ReplicatorListEntity)TargetEntity;
			SPList list = targetList.GetSPList();
			SPDocumentLibrary docLib = null;

			try { docLib = (SPDocumentLibrary)list; }
			catch { }
			if (docLib != null)
			{
				foreach (SPCheckedOutFile checkedOutFile in docLib.CheckedOutFiles)
				{
					checkedOutFile.TakeOverCheckOut();
				}
			}

			ReplicatorWebEntity targetWeb = targetList.ParentWeb;

			#region Delete the Items
			for (int i = targetList.GetAllItems().Count - 1; i >= 0; i--)
			{
				bool deleted = false;
				SPListItem item = null;
				try
				{
					item = targetList.GetAllItems()[i];
					ReplicatorListItemEntity item_RepEntity = new ReplicatorListItemEntity();
					item_RepEntity.SetSPListItem(targetList, item);
					if (item.Folder == null)
					{
						string loggingKey = string.Empty;
						try { loggingKey = item_RepEntity.Id.ToString(); }
						catch { }
						OperationHost.LockEntity(OperationType.Delete, targetList.EntityId, loggingKey, true, false);
						OperationHost.LockEntity(OperationType.Export, targetList.EntityId, loggingKey, true, false);
						OperationHost.LockEntity(OperationType.Copy, targetList.EntityId, loggingKey, true, false);
						if (item_RepEntity.EntityName != null)
						{
							loggingKey = item_RepEntity.EntityName;
							OperationHost.LockEntity(OperationType.Delete, targetList.EntityId, loggingKey, true, false);
							OperationHost.LockEntity(OperationType.Export, targetList.EntityId, loggingKey, true, false);
							OperationHost.LockEntity(OperationType.Copy, targetList.EntityId, loggingKey, true, false);
						}
						try
						{
							if (item.File != null && item.File.CheckOutStatus != SPFile.SPCheckOutStatus.None)
								item.File.UndoCheckOut();
						}
						catch { }

						deleteItem(list, item);
						item.Delete();
						deleted = true;
					}
				}
				catch (Exception ex)
				{
					deletedWithError = true;
					errorMessage = ex.Message;
				}
				if (item != null && !deleted)
				{
					if (list.EnableVersioning)
					{
						try
						{
							item.Versions.DeleteAll();
						}
						catch
						{
						}
					}
				}
			}
			#endregion

			#region Delete the Folders
			for (int i = 0; i < list.Folders.Count; i++)
			{
				try
				{
					SPListItem folder = list.Folders[i];
					ReplicatorListItemEntity folder_RepEntity = new ReplicatorListItemEntity();
					folder_RepEntity.SetSPListItem(targetList, folder);
					string loggingKey = string.Empty;
					try { loggingKey = folder_RepEntity.Id.ToString(); }
					catch { }
					OperationHost.LockEntity(OperationType.Delete, targetList.EntityId, loggingKey, true, false);
					OperationHost.LockEntity(OperationType.Export, targetList.EntityId, loggingKey, true, false);
					if (folder_RepEntity.EntityName != null)
					{
						loggingKey = folder_RepEntity.EntityName;
						OperationHost.LockEntity(OperationType.Delete, targetList.EntityId, loggingKey, true, false);
						OperationHost.LockEntity(OperationType.Export, targetList.EntityId, loggingKey, true, false);
					}
				}
				catch (Exception ex)
				{
					deletedWithError = true;
					errorMessage = ex.Message;
				}
			}

			for (int i = list.Folders.Count - 1; i >= 0; i--)
			{
				if (i < list.Folders.Count)
				{
					try
					{
						list.Folders[i].Delete();
					}
					catch (Exception ex)
					{
						deletedWithError = true;
						errorMessage = ex.Message;
					}
				}
			}
			#endregion

			if (deletedWithError)
			{
				throw new ReplicatorException(errorMessage, ReplicatorException.Level.Error);
			}

			return TargetEntity;
		}

		protected virtual void deleteItem(SPList List, SPListItem ListItem)
		{
		}

		public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
		{
			ReplicatorListEntity pTargetEntity = (ReplicatorListEntity)TargetEntity;
			OperationHost.Unlock();
			OperationHost.LockEntity(OperationType.ClearItems, pTargetEntity.ParentEntity.EntityId, pTargetEntity.LockString, false, ForceAdd);
			OperationHost.AddEvent(OldEntity, TargetEntity, EventGroupIds.ListEvents, OperationType.ClearItems, string.Empty, ForceAdd, QueueSetName, ClassificationId);
		}
	}
}
