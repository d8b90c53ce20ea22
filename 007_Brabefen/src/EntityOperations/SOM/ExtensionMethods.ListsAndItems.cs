using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Meetings;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Brabefen.Entities;

namespace Brabefen.EntityOperations.SOM
{
	/// <summary>
	/// Contains a collection of extension methods for Farm Level SharePoint controls, and wrapper methods for setting/retrieving platform objects from replicator entities.
	/// </summary>
	public static partial class ExtensionMethods
	{
		#region SPContentType Extensions

		/// <summary>
		/// Refreshes the current content type from the source system.
		/// </summary>
		/// <param name="ContentTypeEntity">The current content type to refresh.</param>
		public static void Refresh(this IContentTypeEntity ContentTypeEntity)
		{
			if (ContentTypeEntity.ParentEntity != null)
			{
				// Any parent that is not a list is cast to a web entity, and other parent types
				// throw InvalidCastException. A null parent leaves the content type unchanged.
				if (ContentTypeEntity.ParentEntity is ReplicatorListEntity)
				{
					ReplicatorListEntity ParentList = (ReplicatorListEntity)ContentTypeEntity.ParentEntity;
					// List content types are looked up by EntityName, while web content types are
					// looked up by the name of the current platform content type.
					ContentTypeEntity.PlatformEntity = ParentList.GetSPList().ContentTypes[ContentTypeEntity.EntityName];
				}
				else
				{
					ReplicatorWebEntity ParentWeb = (ReplicatorWebEntity)ContentTypeEntity.ParentEntity;
					ContentTypeEntity.PlatformEntity = ParentWeb.GetSPWeb().ContentTypes[ContentTypeEntity.GetSPContentType().Name];
				}
			}
		}
		#endregion

		#region SPListItem Extensions

		/// <summary>
		/// Gets the list item object associated with this Replicator List Item entity.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		public static SPListItem GetSPListItem(this ReplicatorListItemEntity ListItemEntity)
		{
			SPListItem NewSPListItem = null;
			if (ListItemEntity.PlatformEntity != null)
			{
				// A version resolves to the item it belongs to. Any other platform type, such as
				// SPFile or SPRecycleBinItem, throws InvalidCastException, and no platform entity
				// returns null.
				if (ListItemEntity.PlatformEntity is SPListItem)
					NewSPListItem = (SPListItem)ListItemEntity.PlatformEntity;
				else
                    if (ListItemEntity.PlatformEntity is SPListItemVersion)
					NewSPListItem = ((SPListItemVersion)ListItemEntity.PlatformEntity).ListItem;
				else
					throw new InvalidCastException();
			}
			return NewSPListItem;
		}

		/// <summary>
		/// Gets the list item version object associated with this Replicator List Item entity.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		public static SPListItemVersion GetSPListItemVersion(this ReplicatorListItemEntity ListItemEntity)
		{
			SPListItemVersion NewSPListItemVersion = null;
			if (ListItemEntity.PlatformEntity != null)
			{
				if (ListItemEntity.PlatformEntity is SPListItemVersion)
					NewSPListItemVersion = (SPListItemVersion)ListItemEntity.PlatformEntity;
				else
					if (ListItemEntity.PlatformEntity is SPListItem)
						NewSPListItemVersion = ((SPListItem)ListItemEntity.PlatformEntity).Versions[0];
				else
					throw new InvalidCastException();
			}
			return NewSPListItemVersion;
		}

		/// <summary>
		/// Gets the folder object associated with this Replicator List Item entity.
		/// </summary>
		/// <param name="FolderEntity">The List item entity.</param>
		public static SPFolder GetSPFolder(this ReplicatorFolderEntity FolderEntity)
		{
			SPFolder NewSPFolder = null;
			// Unlike the list and field getters, this one never throws. A null entity or a
			// platform entity of another type yields null.
			if (FolderEntity != null)
				if (FolderEntity.PlatformEntity != null)
					if (FolderEntity.PlatformEntity is SPFolder)
						NewSPFolder = (SPFolder)FolderEntity.PlatformEntity;
			return NewSPFolder;
		}

		/// <summary>
		/// Sets the folder object for this Replicator List Item entity.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		/// <param name="ParentList">The parent replicator list entity.</param>
		/// <param name="Folder">The folder object.</param>
		public static void SetSPFolder(this ReplicatorFolderEntity ListItemEntity, ReplicatorListEntity ParentList, SPFolder Folder)
		{
			// The platform entity is replaced even when Folder is null. In that case every other
			// field keeps its earlier value.
			ListItemEntity.PlatformEntity = Folder;
			if (Folder != null)
			{
				ListItemEntity.ListName = ParentList.Title;
				ListItemEntity.ListId = ParentList.EntityId;
                // The list's root folder, and every folder in a list with EnableFolderCreation
                // off, takes the list itself as parent. Only nested folders in folder-enabled
                // lists get a parent folder entity.
                if (!Folder.ServerRelativeUrl.Equals(ParentList?.GetSPList()?.RootFolder.ServerRelativeUrl) && ParentList.GetSPList().EnableFolderCreation)
                {
                    ReplicatorFolderEntity PropertyBagEntity = new ReplicatorFolderEntity();
                    // The parent folder gets its own entity by calling this method on
                    // Folder.ParentFolder. That call repeats until it reaches the list's root
                    // folder, so each folder entity carries a chain of folder entities that ends
                    // at the list.
                    PropertyBagEntity.SetSPFolder(ParentList, Folder.ParentFolder);

                    ListItemEntity.ParentEntity = PropertyBagEntity;
                }
                else
                    ListItemEntity.ParentEntity = ParentList;

                // This must come after ParentEntity is assigned. It then holds the parent folder's
                // four-part ID or the list's three-part ID.
                ListItemEntity.ParentRepositoryId = ListItemEntity.ParentEntity?.RepositoryId;
				ListItemEntity.EntityName = Folder.Name;
				ListItemEntity.EntityId = Folder.UniqueId;				
				// With host-header site URLs the web URL is joined to the folder's web-relative
				// Url. Otherwise the server-relative URL is kept.
				if (ParentList.ParentWeb.ParentSite.HostHeaderUrl)
					ListItemEntity.Url = StringHelpers.Combine(ParentList.ParentWeb.Url, Folder.Url);
				else
					ListItemEntity.Url = Folder.ServerRelativeUrl;
				// The four GUIDs are joined with semicolons as
				// "siteId;webId;listId;folderUniqueId". Lists use the three-part
				// "siteId;webId;listId", so a folder ID always begins with its list's ID.
				ListItemEntity.RepositoryId = string.Format("{0};{1};{2};{3}"
					, Folder.ParentWeb.Site.ID
					, Folder.ParentWeb.ID
					, ParentList.GetSPList().ID
					, Folder.UniqueId);			
			}
		}

		/// <summary>
		/// Sets the list item object for this Replicator List Item entity.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		/// <param name="ParentList">The parent replicator list entity.</param>
		/// <param name="ListItem">The list item object.</param>
		public static void SetSPListItem(this ReplicatorListItemEntity ListItemEntity, ReplicatorListEntity ParentList, SPListItem ListItem)
		{
			ListItemEntity.PlatformEntity = ListItem;
			if (ListItem != null)
			{
				// The list name and ID come from the replicator list when one is given, otherwise
				// from the item's own parent list.
				if (ParentList != null)
				{
					ListItemEntity.ListName = ParentList.Title;
					ListItemEntity.ListId = ParentList.EntityId;
				}
				else
				{
					ListItemEntity.ListName = ListItem.ParentList.Title;
					ListItemEntity.ListId = ListItem.ParentList.ID;
				}

				// ParentEntity is set even when ParentList is null.
				ListItemEntity.ParentEntity = ParentList;
				loadSPListItem(ListItemEntity, ListItem);
			}
		}

		/// <summary>
		/// Sets the list item object for this Replicator List Item entity.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		/// <param name="ParentList">The parent replicator list entity.</param>
		/// <param name="ListItemVersion">Version of the item.</param>
		public static void SetSPListItemVersion(this ReplicatorListItemEntity ListItemEntity, ReplicatorListEntity ParentList, SPListItemVersion ListItemVersion)
		{
			ListItemEntity.PlatformEntity = ListItemVersion;
			if (ListItemVersion != null)
			{
				if (ParentList != null)
				{
					ListItemEntity.ListName = ParentList.Title;
					ListItemEntity.ListId = ParentList.EntityId;
				}
				else
				{
					ListItemEntity.ListName = ListItemVersion.ListItem.ParentList.Title;
					ListItemEntity.ListId = ListItemVersion.ListItem.ParentList.ID;
				}

				ListItemEntity.ParentEntity = ParentList;
				// Only the version label comes from the version. Id, EntityId and Type are loaded
				// from the version's current list item.
				ListItemEntity.Version = ListItemVersion.VersionLabel;
				loadSPListItem(ListItemEntity, ListItemVersion.ListItem);
			}
		}


		/// <summary>
		/// Gets the SPRecycleBinItem object associated with this Recycle Bin Item entity.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		public static SPRecycleBinItem GetSPRecycleBinItem(this ReplicatorListItemEntity ListItemEntity)
		{
			if (ListItemEntity.PlatformEntity is SPRecycleBinItem)
				return (SPRecycleBinItem)ListItemEntity.PlatformEntity;
			else
				return null;
		}

		/// <summary>
		/// Sets the Recycle Bin Item entity contents using the specified SPRecycleBinItem object.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		/// <param name="Parent">The parent IEntity to set on this list item's ParentEntity property.</param>
		/// <param name="RecycledWeb">The SPRecyleBinItem to associate with this Recycle Bin Item entity.</param>
		public static void SetSPRecycleBinItem(this ReplicatorListItemEntity ListItemEntity, IEntity Parent, SPRecycleBinItem RecycledWeb)
		{
			ListItemEntity.PlatformEntity = RecycledWeb;
			if (RecycledWeb != null)
			{
				ListItemEntity.ParentEntity = Parent;
			}
		}

		/// <summary>
		/// Loads the <see cref="SPListItem"/> object into the Replicator List Item entity.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		/// <param name="ListItem">The list item object to load.</param>
		private static void loadSPListItem(ReplicatorListItemEntity ListItemEntity, SPListItem ListItem)
		{
			ListItemEntity.Id = ListItem.ID;
            // Items with ID 0 or below, such as ones not yet saved, get no EntityId, ReplicatorId
            // or Type. Those keep whatever values they had before.
            if (ListItemEntity.Id > 0)
            {
                try
                {
                    //we fail on this some times if the user was deleted but still has rights remaining in the authorization chain.
                    try
                    {
                        ListItemEntity.EntityId = ListItem.UniqueId;
                    }
                    catch (FormatException)
                    {
                        // An unreadable UniqueId leaves the entity with Guid.Empty as both
                        // EntityId and ReplicatorId, rather than failing the whole load.
                        ListItemEntity.EntityId = Guid.Empty;
                    }
                    ListItemEntity.ReplicatorId = ListItemEntity.EntityId;

                    // File is checked before Folder. An item with a file is a Document, one with a
                    // folder is a Folder, and anything else is ItemReadOnly.
                    if (ListItem.File != null)
                        ListItemEntity.Type = ListItemEntityType.File;
                    else if (ListItem.Folder != null)
                        ListItemEntity.Type = ListItemEntityType.Folder;
                    else
                        ListItemEntity.Type = ListItemEntityType.ListItem;
                }
                catch (NullReferenceException)
                {
                    // No need to log this - To avoid error while refreshing a null entity
                }
            }
		}

		/// <summary>
		/// Updates the current Replicator List Item entity.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		public static void Update(this ReplicatorListItemEntity ListItemEntity)
		{
			if (ListItemEntity.PlatformEntity is SPFile)
				(ListItemEntity.PlatformEntity as SPFile).Update();
			else if (ListItemEntity.PlatformEntity is SPListItem)
			{
                (ListItemEntity.PlatformEntity as SPListItem).Update();
				// The entity is reloaded after saving, so a newly added item picks up the ID and
				// UniqueId the save assigns. An SPFile platform entity is saved without reloading
				// any entity fields.
				loadSPListItem(ListItemEntity, (ListItemEntity.PlatformEntity as SPListItem));
			}
		}

		/// <summary>
		/// Updates the current Replicator List entity without modifying Modified/ModifiedBy/Version.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		public static void SystemUpdate(this ReplicatorListItemEntity ListItemEntity)
		{
			if (ListItemEntity.PlatformEntity is SPListItem)
			{
                (ListItemEntity.PlatformEntity as SPListItem).SystemUpdate();
				loadSPListItem(ListItemEntity, (ListItemEntity.PlatformEntity as SPListItem));
			}
		}

        /// <summary>
        /// Updates the current Replicator List entity overwriting the most recent version..
        /// </summary>
        /// <param name="ListItemEntity">The list item entity.</param>
        public static void UpdateOverwriteVersion(this ReplicatorListItemEntity ListItemEntity)
        {
            if (ListItemEntity.PlatformEntity is SPListItem)
            {
                (ListItemEntity.PlatformEntity as SPListItem).UpdateOverwriteVersion();
                loadSPListItem(ListItemEntity, (ListItemEntity.PlatformEntity as SPListItem));
            }
        }

		/// <summary>
		/// Updates the current Replicator List Entity, but controls whether version should be incremented.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		/// <param name="IncrementListItemVersion">Whether to increment list item version.</param>
		public static void SystemUpdate(this ReplicatorListItemEntity ListItemEntity, bool IncrementListItemVersion)
		{
			if (ListItemEntity.PlatformEntity is SPListItem)
			{
				(ListItemEntity.PlatformEntity as SPListItem).SystemUpdate(IncrementListItemVersion);                
				loadSPListItem(ListItemEntity, (ListItemEntity.PlatformEntity as SPListItem));
			}
		}

		/// <summary>
		/// Refreshes the current Replicator List Item entity.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		public static void Refresh(this ReplicatorListItemEntity ListItemEntity)
		{
			if (ListItemEntity.PlatformEntity is SPFile)
			{
				SPFile TheFile = ListItemEntity.PlatformEntity as SPFile;
				// An SPFile platform entity is only refreshable when ParentEntity is a
				// WebPartPageEntity. Any other parent makes this cast throw InvalidCastException.
				WebPartPageEntity ParentWebPartPage = (WebPartPageEntity)(ListItemEntity.ParentEntity);
				ListItemEntity.PlatformEntity = 
					ParentWebPartPage.ParentWeb.GetSPWeb().GetFile(TheFile.UniqueId);
			}
			else if (ListItemEntity.PlatformEntity is SPListItem)
			{
				SPListItem TheListItem = ListItemEntity.PlatformEntity as SPListItem;
				if (TheListItem.ID > 0 && TheListItem.UniqueId != Guid.Empty)
				{
					// The list is refreshed first so that the item is fetched from a fresh SPList,
					// and SetSPListItem re-runs the full load. Items with ID 0 or an empty
					// UniqueId keep their stale object.
					ListItemEntity.ParentList.Refresh();
					TheListItem = ListItemEntity.ParentList.GetSPList().GetItemByUniqueId(TheListItem.UniqueId);
					ListItemEntity.SetSPListItem(ListItemEntity.ParentList, TheListItem);
				}
			}
		}

		/// <summary>
		/// Recycles the current Replicator List Item on the source repository.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		public static void Recycle(this ReplicatorListItemEntity ListItemEntity)
		{
			if (ListItemEntity.PlatformEntity is SPListItem)
			{
				(ListItemEntity.PlatformEntity as SPListItem).Recycle();
				// The platform entity is cleared so that later getters return null instead of a
				// removed object. The other entity fields keep their values.
				ListItemEntity.PlatformEntity = null;
			}
		}

		/// <summary>
		/// Deletes the current Replicator List Item on the source repository.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		public static void Delete(this ReplicatorListItemEntity ListItemEntity)
		{
			if (ListItemEntity.PlatformEntity is SPListItem)
			{
				(ListItemEntity.PlatformEntity as SPListItem).Delete();
				ListItemEntity.PlatformEntity = null;
			}
		}

		/// <summary>
		/// Retrieves the specified field value from the current Replicator List Item entity.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		/// <param name="FieldName">The name of the field to retrieve.</param>
		public static object GetFieldValue(this ReplicatorListItemEntity ListItemEntity, string FieldName)
		{
			Object FieldValue = null;
			if (ListItemEntity != null)
			{
				// Any platform entity other than SPListItem is read as an SPListItemVersion.
				if (ListItemEntity.PlatformEntity is SPListItem)
					FieldValue = (ListItemEntity.PlatformEntity as SPListItem)[FieldName];
				else
					FieldValue = (ListItemEntity.PlatformEntity as SPListItemVersion)[FieldName];
			}
			return FieldValue;
		}

		/// <summary>
		/// Sets the specified field's value in the current Replicator List Item entity.
		/// </summary>
		/// <param name="ListItemEntity">The list item entity.</param>
		/// <param name="FieldName">The name of the field to set.</param>
		/// <param name="FieldValue">The value to set on the current list item's field.</param>
		public static void SetFieldValue(this ReplicatorListItemEntity ListItemEntity, string FieldName, object FieldValue)
		{
			if (ListItemEntity != null)
			{
				// Versions and other platform types are silently ignored. The value is only stored
				// on the item object until one of the update methods saves it.
				if (ListItemEntity.PlatformEntity is SPListItem)
					(ListItemEntity.PlatformEntity as SPListItem)[FieldName] = FieldValue;
			}			
		}
		#endregion

		#region SPList Extensions

		/// <summary>
		/// Gets the SPList object associated with this Replicator List Entity.
		/// </summary>
		/// <param name="ListEntity">The list entity.</param>
		public static SPList GetSPList(this ReplicatorListEntity ListEntity)
		{
			SPList NewSPList = null;
			if (ListEntity != null)
				if (ListEntity.PlatformEntity != null)
				{
					// Recycled list entities hold an SPRecycleBinItem and make this throw. Use
					// GetSPRecycleBinItem for those.
					if (ListEntity.PlatformEntity is SPList)
						NewSPList = (SPList)ListEntity.PlatformEntity;
					else
						throw new InvalidCastException();
				}
			return NewSPList;
		}

		/// <summary>
		/// Sets the list object for this Replicator List Entity.
		/// </summary>
		/// <param name="ListEntity">The list entity.</param>
		/// <param name="ParentWeb">The parent web entity.</param>
		/// <param name="List">The list object.</param>
		public static void SetSPList(this ReplicatorListEntity ListEntity, ReplicatorWebEntity ParentWeb, SPList List)
		{
			ListEntity.PlatformEntity = List;
			if (List != null)
			{
				ListEntity.ParentEntity = ParentWeb;
				ListEntity.ParentRepositoryId = ParentWeb?.RepositoryId;
				loadSPList(ListEntity, List);
			}
		}

        /// <summary>
        ///     Gets all items in the given list - Including items in subfolders
        /// </summary>
        /// <param name="List">The list entity.</param>
        public static SPListItemCollection GetAllItems(this ReplicatorListEntity List)
	    {
	        SPListItemCollection listItems;
	        // In meeting workspaces the list is queried from its root folder with RecursiveAll,
	        // which returns items and folders from all subfolders, and with MeetingInstanceId set.
	        // Other lists use Items.
	        if (SPMeeting.IsMeetingWorkspaceWeb(List.GetSPList().ParentWeb))
	        {
	            SPQuery spQuery = new SPQuery();

	            spQuery.MeetingInstanceId = -1;
	            spQuery.Folder = List.GetSPList().RootFolder;
	            spQuery.ViewAttributes = "Scope=\"RecursiveAll\"";
	            listItems = List.GetSPList().GetItems(spQuery);
	        }
	        else
	            listItems = List.GetSPList().Items;
	        return listItems;
	    }

		/// <summary>
		/// Gets the list item collection from the underlying SPList, using the specified query.
		/// </summary>
		/// <param name="List">The list entity.</param>
		/// <param name="Query">The <see cref="SPQuery"/> or <see cref="SPView.Query"/> to use when querying the list item collection.</param>
		public static SPListItemCollection GetItems(this ReplicatorListEntity List, SPQuery Query)
		{
			return List.GetSPList().GetItems(Query);
		}

		/// <summary>
		/// Gets the view collection from the underlying SPList.
		/// </summary>
		/// <param name="List">The list entity.</param>
		public static SPViewCollection GetViews(this ReplicatorListEntity List)
		{
			return List.GetSPList().Views;
		}

		/// <summary>
		/// Gets the folder collection from the underlying SPList.
		/// </summary>
		/// <param name="List">The list entity.</param>
		public static SPListItemCollection GetFolders(this ReplicatorListEntity List)
		{
			return List.GetSPList().Folders;
		}

		/// <summary>
		/// Gets the fields collection from the underlying SPList.
		/// </summary>
		/// <param name="List">The list entity.</param>
		public static SPFieldCollection GetFields(this ReplicatorListEntity List)
		{
			return List.GetSPList().Fields;
		}

		/// <summary>
		/// Gets the SPRecycleBinItem object associated with this Recycle Bin Item entity.
		/// </summary>
		/// <param name="ListEntity">The list entity.</param>
		public static SPRecycleBinItem GetSPRecycleBinItem(this ReplicatorListEntity ListEntity)
		{
			if (ListEntity.PlatformEntity is SPRecycleBinItem)
				return (SPRecycleBinItem)ListEntity.PlatformEntity;
			else
				return null;
		}

		/// <summary>
		/// Sets the Recycle Bin Item entity contents using the specified SPRecycleBinItem object.
		/// </summary>
		/// <param name="ListEntity">The list entity.</param>
		/// <param name="Parent">The parent IEntity to set on this list item's ParentEntity property.</param>
		/// <param name="RecycledWeb">The SPRecyleBinItem to associate with this Recycle Bin Item entity.</param>
		public static void SetSPRecycleBinItem(this ReplicatorListEntity ListEntity, IEntity Parent, SPRecycleBinItem RecycledWeb)
		{
			ListEntity.PlatformEntity = RecycledWeb;
			if (RecycledWeb != null)
			{
				ListEntity.ParentEntity = Parent;
			}
		}

		/// <summary>
		/// Loads the SPList object information into the entity.
		/// </summary>
		/// <param name="ListEntity">The list entity.</param>
		/// <param name="List">The list object.</param>
		private static void loadSPList(ReplicatorListEntity ListEntity, SPList List)
		{
			ListEntity.FillLevel = EntityFillLevel.Contents;
			ListEntity.EntityId = List.ID;
			// The three GUIDs are joined as "siteId;webId;listId". This is the prefix that folder
			// RepositoryIds extend.
			ListEntity.RepositoryId = string.Format("{0};{1};{2}", List.ParentWeb.Site.ID, List.ParentWeb.ID, List.ID);
			ListEntity.Title = List.Title;
			// This holds the root folder's web-relative URL, for example "Lists/Tasks". Url below
			// holds the server-relative one.
			ListEntity.RootFolderName = List.RootFolder.Url;
			ListEntity.Created = List.Created;
			ListEntity.Url = List.RootFolder.ServerRelativeUrl;
			ListEntity.EntityName = List.Title;

			// For host-header site URLs, Url becomes the web URL joined to the root folder URL.
			// Without a ParentWeb the server-relative form stays.
			if (ListEntity.ParentWeb != null && ListEntity.ParentWeb.ParentSite.HostHeaderUrl)
				ListEntity.Url = StringHelpers.Combine(List.ParentWeb.Url, List.RootFolder.Url);
		}

		/// <summary>
		/// Updates the current Replicator List entity.
		/// </summary>
		/// <param name="ListEntity">The list entity.</param>
		public static void Update(this ReplicatorListEntity ListEntity)
		{
			if (ListEntity.PlatformEntity is SPList)
			{
				(ListEntity.PlatformEntity as SPList).Update();
				loadSPList(ListEntity, ListEntity.PlatformEntity as SPList);
			}
		}

		/// <summary>
		/// Refreshes the current Replicator List entity from the source system.
		/// </summary>
		/// <param name="ListEntity">The list entity.</param>
		public static void Refresh(this ReplicatorListEntity ListEntity)
		{
			if (ListEntity.PlatformEntity is SPList)
			{
				SPList TheSPList = ListEntity.PlatformEntity as SPList;
				if (TheSPList.ID != Guid.Empty)
				{
					// The list is re-read from the parent web by ID, so a renamed list still
					// resolves. An empty ID leaves the entity as it is.
					TheSPList = ListEntity.ParentWeb.GetSPWeb().Lists[TheSPList.ID];
					ListEntity.SetSPList(ListEntity.ParentWeb, TheSPList);
				}
			}
		}

		/// <summary>
		/// Recycles the current Replicator List entity on the source repository.
		/// </summary>
		/// <param name="ListEntity">The list entity.</param>
		public static void Recycle(this ReplicatorListEntity ListEntity)
		{
			if (ListEntity.PlatformEntity is SPList)
			{
				(ListEntity.PlatformEntity as SPList).Recycle();
				ListEntity.PlatformEntity = null;
			}
		}

		/// <summary>
		/// Deletes the current Replicator List entity on the source repository.
		/// </summary>
		/// <param name="ListEntity">The list entity.</param>
		public static void Delete(this ReplicatorListEntity ListEntity)
		{

			if (ListEntity.PlatformEntity is SPList)
			{
				(ListEntity.PlatformEntity as SPList).Delete();
				ListEntity.PlatformEntity = null;
			}
		}

		/// <summary>
		/// Adds the Replicator List columns to the current Replicator List object on the destination repository.
		/// </summary>
		/// <param name="List">The list entity.</param>
		/// <param name="EventType">The current event type being executed.</param>
		/// <param name="ParentWeb">The parent web entity.</param>
		/// <param name="OperationsHost">The operations host.</param>
		/// <param name="AddLegacyColumn">if set to <c>true</c> [add legacy column].</param>
		public static void AddReplicatorListColumns(this ReplicatorListEntity List, int EventType, ReplicatorWebEntity ParentWeb, IEntityOperationHost OperationsHost, bool AddLegacyColumn)
		{
			SPList TargetList = List.GetSPList();
			// LockEntity goes through the host assigned here.
			ListOperations LO = new ListOperations();
			LO.OperationHost = OperationsHost;

			// Each call adds only one tracking column, either the legacy object-ID column or the
			// item-ID column. Nothing is done if that column already exists on the list.
			if (AddLegacyColumn)
			{
				if (!TargetList.Fields.ContainsField(REPLICATIONOBJECTIDFIELDNAME))
				{
					// The list is locked while the column is added. Here a lock failure
					// propagates, so the add and the unlock are never reached.
					LO.LockEntity(EventType, ParentWeb, null, null, List, true, false);
					try
					{
						Field.AddField(List, REPLICATIONOBJECTIDFIELDNAME, true, false, string.Empty);
					}
					catch (Exception ex)
					{
						// Failures to add the column are logged, not rethrown. Callers cannot tell
						// from this method whether the column now exists.
						ReplicatorException.LogException(ex, "AddReplicatorField");
					}
					finally
					{
						if (OperationsHost != null)
							OperationsHost.Unlock();
					}
				}
			}
			else
			{
				if (!TargetList.Fields.ContainsField(LISTITEMIDFIELDNAME))
				{
					try
					{
						// Here a failed lock is tolerated and the column is still added.
						LO.LockEntity(EventType, ParentWeb, null, null, List, true, false);
					}
					catch (ReplicatorException) 
					{
						//just means the list is already locked.
					}
					try
					{
						Field.AddField(List, LISTITEMIDFIELDNAME, true, false, string.Empty);
					}
					catch (Exception ex)
					{
						ReplicatorException.LogException(ex, "AddReplicatorField");
					}
					finally
					{
						if (OperationsHost != null)
							OperationsHost.Unlock(ParentWeb.EntityId);
					}
				}
			}
		}

		#endregion

		#region SPField Extensions

		/// <summary>
		/// Gets the SPField object associated with this Replicator Site Column Entity.
		/// </summary>
		/// <param name="SiteColumnEntity">The site column entity.</param>
		public static SPField GetSPField(this SiteColumnEntity SiteColumnEntity)
		{
			SPField NewSPField = null;
			if (SiteColumnEntity.PlatformEntity != null)
			{
				if (SiteColumnEntity.PlatformEntity is SPField)
					NewSPField = (SPField)SiteColumnEntity.PlatformEntity;
				else
					throw new InvalidCastException();
			}
			return NewSPField;
		}

		/// <summary>
		/// Sets the Replicator Site Column entity contents using the specified SPField object.
		/// </summary>
		/// <param name="SiteColumnEntity">The site column entity.</param>
		/// <param name="Parent">The parent IEntity to set on this site column's ParentEntity property.</param>
		/// <param name="Field">The SPField to associate with this Replicator Site Column entity.</param>
		public static void SetSPField(this SiteColumnEntity SiteColumnEntity, IEntity Parent, SPField Field)
		{
			SiteColumnEntity.PlatformEntity = Field;
			if (Field != null)
			{
				SiteColumnEntity.ParentEntity = Parent;
				loadSPField(SiteColumnEntity, Field);
			}
		}

		/// <summary>
		/// Loads the SPField object information into the Replicator Site Column entity.
		/// </summary>
		/// <param name="SiteColumnEntity">The site column entity.</param>
		/// <param name="Field">The SPField object to load.</param>
		private static void loadSPField(SiteColumnEntity SiteColumnEntity, SPField Field)
		{
			SiteColumnEntity.EntityId = Field.Id;
			// EntityName holds the display title. InternalName is kept separately because
			// refreshes look fields up by it.
			SiteColumnEntity.EntityName = Field.Title;
			SiteColumnEntity.InternalName = Field.InternalName;
		}

		/// <summary>
		/// Updates the current Replicator Site Column entity.
		/// </summary>
		public static void Update(this SiteColumnEntity SiteColumnEntity)
		{
			if (SiteColumnEntity.PlatformEntity is SPField)
			{
				(SiteColumnEntity.PlatformEntity as SPField).Update();
				loadSPField(SiteColumnEntity, (SiteColumnEntity.PlatformEntity as SPField));
			}
		}

		/// <summary>
		/// Refreshes the current Replicator Site Column entity from the source repository.
		/// </summary>
		/// <param name="SiteColumnEntity">The site column entity.</param>
		public static void Refresh(this SiteColumnEntity SiteColumnEntity)
		{
			if (SiteColumnEntity.PlatformEntity is SPField)
			{
				SPField TheSPField = SiteColumnEntity.PlatformEntity as SPField;
				if (!string.IsNullOrEmpty(TheSPField.InternalName))
				{
					// Site columns are re-read from the parent web's Fields by internal name,
					// which a title change does not affect. ParentEntity must be a
					// ReplicatorWebEntity for this cast to succeed.
					TheSPField = ((ReplicatorWebEntity)SiteColumnEntity.ParentEntity).GetSPWeb().Fields.GetFieldByInternalName(TheSPField.InternalName);
					SiteColumnEntity.SetSPField(SiteColumnEntity.ParentEntity, TheSPField);
				}
			}
		}

		/// <summary>
		/// Deletes the current Replicator Site Column entity from the source repository.
		/// </summary>
		public static void Delete(this SiteColumnEntity SiteColumnEntity)
		{
			if (SiteColumnEntity.PlatformEntity is SPField)
			{
				(SiteColumnEntity.PlatformEntity as SPField).Delete();
				SiteColumnEntity.PlatformEntity = null;
			}
		}

		#endregion

        #region SPListItem PropertyBag Extensions

        /// <summary>
        /// Loads the specified Replicator List Item entity's Property Bag from the list item object.
        /// </summary>
        /// <param name="PropertyBag">The property bag.</param>
        /// <param name="ListItem">The list item entity.</param>
        public static void LoadPropertyBag(this IPropertyBagEntity PropertyBag, ReplicatorListItemEntity ListItem)
        {
            Hashtable SPProps = null;
            
            // GetSPListItem throws rather than returning null when the platform entity is neither
            // an item nor a version.
            if (ListItem.GetSPListItem() != null) // setSPlist item within calling function was not sucessful so there is no item returned
                SPProps = ListItem.GetSPListItem().Properties;
            

            if (SPProps != null)
            {
                IDictionaryEnumerator Properties = SPProps.GetEnumerator();
                while (Properties.MoveNext())
                {
                    string PropertyName = Properties.Key.ToString();
                    string PropertyValue = Properties.Value.ToString();

                    // Item bags are filtered by the omit lists. List and web bags below are
                    // instead limited to prefixed or whitelisted names.
                    if (includeProperty(PropertyName))
                                PropertyBag.ItemProperties.Add(PropertyName, PropertyValue);
                    
                }
            }
        }

        /// <summary>
        /// Loads the specified Replicator List entity's Property Bag from the list object.
        /// </summary>
        /// <param name="PropertyBag">The property bag.</param>
        /// <param name="List">The List entity.</param>
        /// <param name="prefix">The prefix marker of custom properties.</param>
        /// <param name="whitelist">The whitelist of property names on the System Whitelist List that should be synchronized</param>
        public static void LoadPropertyBag(this IPropertyBagEntity PropertyBag, ReplicatorListEntity List, string prefix, List<string> whitelist)
        {
            Hashtable SPProps = null;

            // A list's property bag is stored on its root folder.
            if (List.GetSPList() != null)
                SPProps = List.GetSPList().RootFolder.Properties;


            if (SPProps != null)
            {
                IDictionaryEnumerator Properties = SPProps.GetEnumerator();
                while (Properties.MoveNext())
                {
                    string PropertyName = Properties.Key.ToString();
                    string PropertyValue = Properties.Value.ToString();

                    if (includeMarkedProperty(PropertyName, prefix, whitelist))
                        PropertyBag.ItemProperties.Add(PropertyName, PropertyValue);

                }
            }
        }

        /// <summary>
        /// Loads the specified Replicator List entity's Property Bag from the web object.
        /// </summary>
        /// <param name="PropertyBag">The property bag.</param>
        /// <param name="webEntity">The web entity.</param>
        /// <param name="prefix">The prefix marker of custom properties.</param>
        /// <param name="whitelist">The whitelist of property names on the System Whitelist List that should be synchronized</param>
        public static void LoadPropertyBag(this IPropertyBagEntity PropertyBag, ReplicatorWebEntity webEntity, string prefix, List<string> whitelist)
        {
            Hashtable SPProps = null;

            if (webEntity.GetSPWeb() != null)
                SPProps = webEntity.GetSPWeb().AllProperties;


            if (SPProps != null)
            {
                IDictionaryEnumerator Properties = SPProps.GetEnumerator();
                while (Properties.MoveNext())
                {
                    string PropertyName = Properties.Key.ToString();
                    string PropertyValue = Properties.Value.ToString();

                    if (includeMarkedProperty(PropertyName, prefix, whitelist))
                        PropertyBag.ItemProperties.Add(PropertyName, PropertyValue);

                }
            }
        }


        /// <summary>
        /// Updates the list item's property bag using the values pulled from the underlying object.
        /// </summary>
        /// <param name="PropertyBag">The property bag.</param>
        /// <param name="AddIfMissing">if set to <c>true</c> [add if missing].</param>
        public static void Update(this IPropertyBagEntity PropertyBag, bool AddIfMissing)
        {
            Hashtable SPProps = null;
			// The parent type decides which bag is written: an item's Properties, the list root
			// folder's Properties, or the web's AllProperties. Any other parent leaves SPProps
			// null, and nothing is written.
			if (PropertyBag.ParentEntity is ReplicatorListItemEntity)
			{
				SPProps = (PropertyBag.ParentEntity as ReplicatorListItemEntity).GetSPListItem().Properties;
			}
			else if (PropertyBag.ParentEntity is ReplicatorListEntity)
			{
				SPProps = (PropertyBag.ParentEntity as ReplicatorListEntity).GetSPList().RootFolder.Properties;
			}
			else if (PropertyBag.ParentEntity is ReplicatorWebEntity)
			{
				SPProps = (PropertyBag.ParentEntity as ReplicatorWebEntity).GetSPWeb().AllProperties;
			}

			// Nothing is saved here. The owning item, folder or web must be updated afterwards for
			// these values to persist.
			if (SPProps != null)
			{
				// Values flow from the entity into the platform bag. Existing keys are overwritten
				// and new keys are added. Keys missing from the entity are left untouched on the
				// platform side.
				IDictionaryEnumerator Properties = PropertyBag.ItemProperties.GetEnumerator();
				while (Properties.MoveNext())
				{
                    string PropertyName = Properties.Key.ToString();
				    string PropertyValue = Properties.Value.ToString();
                    // Writes use the item omit filter for every parent type, including lists and
                    // webs, whose loads used the prefix and whitelist instead.
                    if (includeProperty(PropertyName))
                    {
                        if (SPProps.ContainsKey(PropertyName))
                            SPProps[PropertyName] = PropertyValue;
                        else
                            SPProps.Add(PropertyName, PropertyValue);
                    }
				}
			}
        }


        /// <summary>
        /// Determines whether the property with the given name should be synchronized
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        private static bool includeProperty(string propertyName)
        {
            bool include = true;
            // Names are lowercased before the lookup, so _omitProperties must hold lowercase
            // entries.
            if (_omitProperties.Contains(propertyName.ToLower()))
            {
                include = false;
            }
            foreach (string propertyType in _omitPropertyType)
            {
                // This is a substring test. A property whose name contains any omitted type string
                // anywhere is skipped.
                if (propertyName.Contains(propertyType.ToLower()))
                {
                    include = false;
                    break;
                }
            }
            return include;
        }

    /// <summary>
    /// Determines whether the property should be included if it is manually identified.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    /// <param name="prefix">The prefix marker of custom properties.</param>
    /// <param name="whitelist">The whitelist of property names on the System Whitelist List that should be synchronized</param>
    private static bool includeMarkedProperty(string propertyName, string prefix, List<string> whitelist)
        {
            // A property is excluded unless it matches the prefix or the whitelist. With an empty
            // prefix and an empty or null whitelist, nothing is included. For example, prefix
            // "rep_" includes "rep_Owner" but not "Owner_rep_".
            bool include = false;
            if (!string.IsNullOrEmpty(prefix))
            {
                if (propertyName.StartsWith(prefix))
                    include = true;
            }
            if (whitelist != null && whitelist.Count > 0)
            {
                // The whitelist match is on the whole name and uses List.Contains, so case must
                // match exactly.
                if (whitelist.Contains(propertyName))
                    include = true;
            }
            return include;
        }


        #endregion

        #region SPUrlEntity Extensions
        /// <summary>
        /// Sets the url value of the SPUrlEntity
        /// </summary>
        public static void SetUrl(this SPUrlEntity UrlEntity, string Url)
        {
            UrlEntity.Url = Url;
            // An empty or null Url leaves the relative, absolute and alternate URLs and the source
            // values as they were. A non-empty Url requires ParentWeb to resolve to an SPWeb.
            if (!string.IsNullOrEmpty(UrlEntity.Url))
            {
                buildRelativeUrl(UrlEntity);
                updateAbsoluteUrl(UrlEntity);
                saveAlternateUrls(UrlEntity);
                // The source web's server-relative URL and its site's root web URL are stored with
                // the link.
                UrlEntity.SourceServerSiteRelativeUrl = UrlEntity.ParentWeb.GetSPWeb().ServerRelativeUrl;
                UrlEntity.SourceRootWebUrl = UrlEntity.ParentWeb.GetSPWeb().Site.RootWeb.Url;

            }
        }

        /// <summary>
        /// Sets the web context of the SPUrlEntity without changing the url value of it
        /// </summary>
        public static void SetContext(this SPUrlEntity UrlEntity, ReplicatorWebEntity Web)
        {
            // The parent is set first so that UpdateUrl recomputes the existing URLs against the
            // new web.
            UrlEntity.ParentEntity = Web;
            UpdateUrl(UrlEntity);
        }

        /// <summary>
        /// Sets the web context and the url value of the SPUrlEntity
        /// </summary>
        public static void SetContext(this SPUrlEntity UrlEntity, ReplicatorWebEntity Web, string Url)
        {
            UrlEntity.ParentEntity = Web;
            UrlEntity.Url = Url;
            if (!string.IsNullOrEmpty(Url))
            {
                buildRelativeUrl(UrlEntity);
                updateAbsoluteUrl(UrlEntity);
                saveAlternateUrls(UrlEntity);
                // The server-relative URL is taken from the web entity, while the root web URL
                // comes from the SPWeb.
                UrlEntity.SourceServerSiteRelativeUrl = Web.ServerRelativeUrl;
                UrlEntity.SourceRootWebUrl = Web.GetSPWeb().Site.RootWeb.Url;
            }
        }

        /// <summary>
        /// Updates the url of the SPUrlEntity
        /// </summary>
        public static void UpdateUrl(this SPUrlEntity UrlEntity)
        {
            // Only URL forms that are already set are recomputed. A null relative or absolute URL
            // stays null.
            if (UrlEntity.RelativeUrl != null)
                updateRelativeUrl(UrlEntity);
            if (UrlEntity.AbsoluteUrl != null)
                updateAbsoluteUrl(UrlEntity);
        }
        #endregion
    }
}
